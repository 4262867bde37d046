/*
 * Adapts the generic Picker to Dropbox. The constructor hands the Dropbox type, resource texts and
 * icon to the base class, and CreateService builds the cloud service the picker talks to.
 */
using CloudStoragePicker.Graphics;
using Microsoft.Win32;
using System.Globalization;

namespace CloudStoragePicker.Dropbox {
    internal class DropboxPicker : Picker {
        public DropboxPicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey) :
            base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.Dropbox,
            Resources.DROPBOX_SHORT_DESC, Resources.DROPBOX_LONG_DESC, Resources.DROPBOX_ICO, regKey, globalKey, false) {
        }

        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler) {
            // Passes the UI culture's two-letter language code along with the resource language
            // string used for the auth callback.
            return CloudStorageService.Dropbox.ServiceFactory.Create(handler, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, Resources.AUTH_CALLBACK_LANG);
        }
    }
}
