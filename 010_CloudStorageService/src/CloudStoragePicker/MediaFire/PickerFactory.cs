/*
 * Builds a picker for this service with the maximum name length fixed at 255, and calls Init
 * before returning, so callers receive a picker that has already been initialized.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using CloudStorageService;
using CloudStorageService.MediaFire;
using Microsoft.Win32;

namespace CloudStoragePicker.MediaFire
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            var picker = new MediaFirePicker(callback, (int)id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
