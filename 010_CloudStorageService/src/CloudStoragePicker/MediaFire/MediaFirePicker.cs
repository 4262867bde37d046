/*
 * Plugs the storage service into the picker framework. The constructor passes its settings to
 * Picker as a Combined picker, adding the short and long descriptions and the icon from Resources.
 * The two overrides supply this service's login dialog and service object.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using CloudStorageService;
using CloudStorageService.MediaFire;

namespace CloudStoragePicker.MediaFire
{
    internal class MediaFirePicker : Picker
    {
        public MediaFirePicker(IPickerCallback callback, int id, string name,
            int maxIdLength, int maxNameLength, bool comboPicker, ulong caps,
            RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.Combined,
                Resources.MEDIAFIRE_SHORT_DESC, Resources.MEDIAFIRE_LONG_DESC, Resources.MEDIAFIRE_ICO, regKey, globalKey, false)
        {
        }

        /// <summary>
        /// Passes the login delegate through unchanged, so the dialog runs the caller's action.
        /// </summary>
        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
        {
            return new MediaFireLoginForm(loginAction);
        }

        /// <summary>
        /// Service creation is left entirely to ServiceFactory, using the supplied auth handler.
        /// </summary>
        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return ServiceFactory.Create(handler);
        }
    }
}
