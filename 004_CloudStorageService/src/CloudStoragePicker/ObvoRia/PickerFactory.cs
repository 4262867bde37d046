/*
 * Builds an ObvoRia picker with the maximum name length fixed at 255 and calls Init before
 * returning it.
 */
using Microsoft.Win32;

namespace CloudStoragePicker.ObvoRia
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            ObvoRiaPicker picker = new ObvoRiaPicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
