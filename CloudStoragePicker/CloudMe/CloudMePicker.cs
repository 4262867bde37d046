/*
 * Ties the shared Picker logic to one provider: the constructor gives the base the cloud picker
 * type and this provider's descriptions and icon from Resources, and Picker calls the two
 * overrides.
 */
using System;

using Microsoft.Win32;

namespace CloudStoragePicker.CloudMe
{
    /// <summary>
    /// The CloudMe picker: its login form and its service. Everything else comes from Picker.
    /// </summary>
    internal class CloudMePicker : Picker
    {
        public CloudMePicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps,
                   PickerType.Cloud, Resources.CLOUDME_SHORT_DESC, Resources.CLOUDME_LONG_DESC, Resources.CLOUDME_ICO, regKey, globalKey, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
        {
            // A new form each time; Picker's DialogLogin disposes it after ShowDialog returns.
            return new CloudMeLoginForm(loginAction);
        }

        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            // Init calls this once, and the handler passed in is the picker itself.
            return global::CloudStorageService.CloudMe.ServiceFactory.Create(handler);
        }
    }
}
