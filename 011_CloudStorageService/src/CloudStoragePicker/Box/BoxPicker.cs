/*
 * Plugs Box into the shared Picker base. PickerFactory.Create builds a BoxPicker and calls Init
 * before returning it. The constructor passes the caller's settings to the base, together with the
 * Box picker type, Box description and icon resources, and both registry keys. The base then gets
 * its cloud service through the CreateService override, which hands the auth handler to the Box
 * service factory.
 */
using CloudStorageService;

namespace CloudStoragePicker.Box
{
    internal class BoxPicker : Picker
    {
        public BoxPicker(IPickerCallback callback,
                         int id,
                         string name,
                         int maxIdLength,
                         int maxNameLength,
                         bool comboPicker,
                         ulong caps,
                         Microsoft.Win32.RegistryKey regKey,
                         Microsoft.Win32.RegistryKey globalKey) :
            base(callback,
                id,
                name,
                maxIdLength,
                maxNameLength,
                comboPicker,
                caps,
                PickerType.Box,
                Resources.BOX_SHORT_DESC,
                Resources.BOX_LONG_DESC,
                Resources.BOX_ICO,
                regKey,
                globalKey,
                false)
        {
        }

        /// <summary>
        /// The base calls this override to obtain its service. It passes the given auth handler
        /// straight to the Box ServiceFactory and returns the result unchanged.
        /// </summary>
        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.Box.ServiceFactory.Create(handler);
        }
    }

    public static class PickerFactory
    {
        public static Picker Create(Microsoft.Win32.RegistryKey regKey,
                        Microsoft.Win32.RegistryKey globalKey,
                        IPickerCallback callback,
                        int id,
                        string name,
                        int maxIdLength,
                        bool comboPicker,
                        ulong caps)
        {
            // Create has no name-length parameter, so every picker made here gets a maximum name
            // length of 255, while the id length comes from the caller.
            BoxPicker ret = new BoxPicker(callback,
                                          id,
                                          name,
                                          maxIdLength,
                                          255,
                                          comboPicker,
                                          caps,
                                          regKey,
                                          globalKey);
            // Init is called here, after construction, so callers receive a picker that is already
            // initialized and should not call Init again themselves.
            ret.Init();
            return ret;
        }

    }
}
