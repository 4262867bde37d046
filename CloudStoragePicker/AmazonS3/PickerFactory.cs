/*
 * Builds an Amazon S3 picker with 255 as its maximum name length and calls Init before returning
 * it, so callers receive it already initialised.
 */
using Microsoft.Win32;

namespace CloudStoragePicker.AmazonS3
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            AmazonS3Picker picker = new AmazonS3Picker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
