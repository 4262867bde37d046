/*
 * Builds a picker with a 255-character name limit and runs Init before returning it, so its
 * service exists and a combo picker is already listed.
 */
using Microsoft.Win32;

namespace CloudStoragePicker.CloudMe
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            CloudMePicker picker = new CloudMePicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
