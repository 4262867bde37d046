/*
 * Specializes the generic picker for SharePoint. The constructor gives the base class the
 * SharePoint type, descriptions and icon. The two overrides supply the SharePoint login dialog and
 * a SharePoint cloud service built around the given auth handler.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32;
using CloudStorageService;

namespace CloudStoragePicker.SharePoint
{
    internal class SharePointPicker : Picker
    {
        public SharePointPicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps,
                   PickerType.SharePoint, Resources.SHAREPOINT_SHORT_DESC, Resources.SHAREPOINT_LONG_DESC, Resources.SHAREPOINT_ICO, regKey, globalKey, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
        {
            return new SharePointLoginForm(loginAction);
        }

        /// <summary>
        /// No service is cached here; each call builds a new service bound to the handler passed
        /// in.
        /// </summary>
        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            return global::CloudStorageService.SharePoint.ServiceFactory.Create(handler);
        }
    }
}
