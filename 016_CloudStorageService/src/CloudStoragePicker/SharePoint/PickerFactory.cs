/*
 * Builds a SharePoint picker from the caller's settings and registry keys, caps its name length at
 * 255, and initializes it before returning it.
 */
using Microsoft.Win32;

namespace CloudStoragePicker.SharePoint
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            SharePointPicker picker = new SharePointPicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
