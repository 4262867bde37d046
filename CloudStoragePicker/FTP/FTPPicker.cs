/*
 * Ties the shared Picker logic to FTP sites: the constructor gives the base the cloud picker type
 * and the FTP descriptions and icon, and Picker calls the overrides for the dialog sign-in and the
 * service.
 */
using System;

using Microsoft.Win32;

namespace CloudStoragePicker.FTP
{
    /// <summary>
    /// The FTP site's picker: its login form and 006's service. Everything else comes from Picker.
    /// </summary>
    internal class FTPPicker : Picker
    {
        public FTPPicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps,
                   PickerType.Cloud, Resources.FTP_SHORT_DESC, Resources.FTP_LONG_DESC, Resources.FTP_ICO, regKey, globalKey, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
        {
            // Picker's DialogLogin shows and disposes this form once for each dialog sign-in.
            return new FTPLoginForm(loginAction);
        }

        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            // Built once by Init, with the picker as its auth handler.
            return global::CloudStorageService.FTP.ServiceFactory.Create(handler);
        }
    }
}
