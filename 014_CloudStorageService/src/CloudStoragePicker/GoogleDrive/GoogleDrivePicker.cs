/*
 * Connects the Google Drive backend to the generic Picker base. The constructor forwards the
 * caller's settings along with the fixed Google Drive type, descriptions and icon, and
 * CreateService returns the service that ServiceFactory builds.
 */
using CloudStoragePicker.GoogleDrive;
using Microsoft.Win32;
using CloudStorageService;
using CloudStorageService.GoogleDrive;

namespace CloudStoragePicker.GoogleDrive
{
	internal class GoogleDrivePicker : Picker
	{
        /// <summary>
        /// Callers pass no type or branding: the type is always ptGoogleDrive, and the descriptions
        /// and icon are read from Resources when the picker is constructed.
        /// </summary>
        public GoogleDrivePicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.ptGoogleDrive, Resources.GOOGLEDRIVE_SHORT_DESC, Resources.GOOGLEDRIVE_LONG_DESC, Resources.GOOGLEDRIVE_ICO, regKey, globalKey, false)
        {
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return ServiceFactory.Create(handler);
        }
    }
}
