/*
 * Builds a Google Drive picker with no name-length limit (Int32.MaxValue) and runs its Init before
 * returning it.
 */
using System;
using Microsoft.Win32;

namespace CloudStoragePicker.GoogleDrive
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback,
						int id, string name, int maxIdLength, 
						bool comboPicker, ulong caps)
        {
            GoogleDrivePicker gdPicker = new GoogleDrivePicker(callback, id, name, maxIdLength, Int32.MaxValue, comboPicker, caps, regKey, globalKey);
            // Init runs here, so callers of Create get a picker they do not have to initialize
            // themselves.
            gdPicker.Init();
            return gdPicker;
        }
    }
}
