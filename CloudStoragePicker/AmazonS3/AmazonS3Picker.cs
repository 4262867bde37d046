/*
 * Plugs Amazon S3 into the shared Picker by fixing its type, descriptions and icon. It also
 * supplies the two factory overrides the base calls to make its login dialog and its service.
 */
using System;

using Microsoft.Win32;

namespace CloudStoragePicker.AmazonS3
{
    /// <summary>
    /// The Amazon S3 picker: its login form and its service. Everything else comes from Picker.
    /// </summary>
    internal class AmazonS3Picker : Picker
    {
        public AmazonS3Picker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps,
                   PickerType.Cloud, Resources.AMAZONS3_SHORT_DESC, Resources.AMAZONS3_LONG_DESC, Resources.AMAZONS3_ICO, regKey, globalKey, false)
        {
        }

        /// <summary>
        /// Each call makes a new form around the login action it is given.
        /// </summary>
        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
        {
            return new AmazonS3LoginForm(loginAction);
        }

        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            // The service itself comes from the storage library's S3 factory.
            return global::CloudStorageService.AmazonS3.ServiceFactory.Create(handler);
        }
    }
}
