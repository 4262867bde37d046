/*
 * Plugs SugarSync into the generic Picker. The constructor fixes the picker type to folders only
 * and supplies SugarSync's descriptions and icon. The two overrides give the base the SugarSync
 * login dialog and the cloud service that ServiceFactory builds from the auth handler.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CloudStorageService;
using CloudStorageService.SugarSync;
using Microsoft.Win32;

namespace CloudStoragePicker.SugarSync {
    class SugarSyncPicker : Picker {
        public SugarSyncPicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.FOLDERONLY, Resources.SUGARSYNC_SHORT_DESC, Resources.SUGARSYNC_LONG_DESC, Resources.SUGARSYNC_ICO, regKey, globalKey, false) {
        }

        #region implements Picker

        /// <summary>
        /// Hands the login action it receives from the base unchanged to the form.
        /// </summary>
        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction) {
            return new SugarSyncLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler) {
            return ServiceFactory.Create(handler);
        }

        #endregion
    }
}
