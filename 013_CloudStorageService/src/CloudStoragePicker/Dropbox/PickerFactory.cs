/*
 * Builds a Dropbox picker with Int32.MaxValue as the name-length limit and runs Init before
 * returning it, so callers receive an initialized picker.
 */
using Microsoft.Win32;
using System;

namespace CloudStoragePicker.Dropbox {
    public static class PickerFactory {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps) {
            var picker = new DropboxPicker(callback, id, name, maxIdLength, Int32.MaxValue, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
