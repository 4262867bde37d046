/*
 * Builds a SugarSyncPicker from the caller's settings, fixing the maximum name length at 255, and
 * runs Init on it before returning it.
 */
using Microsoft.Win32;

using CloudStoragePicker;

namespace CloudStoragePicker.SugarSync {
    public static class PickerFactory {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps) {
            Picker picker = new SugarSyncPicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
