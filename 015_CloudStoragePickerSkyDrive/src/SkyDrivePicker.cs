/*
 * Builds the cloud storage picker and defines the shapes its service data is read into.
 * PickerFactory constructs a SkyDrivePicker and calls Init on it before returning it.
 * SkyDrivePicker passes fixed descriptions, an icon and the Cloud type to the base Picker, and
 * supplies the backend service through CreateService. The data contract classes map JSON keys onto
 * fields for user accounts and file listings.
 */
using System;
using Microsoft.Win32;
using System.Runtime.Serialization;
using CloudStorageService.SkyDrive.Properties;

namespace CloudStoragePicker.SkyDrive {

    public static class PickerFactory {

        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps) {
            // The name length limit is fixed at 246, while the id length limit comes from the
            // caller; Init runs before the picker is handed out.
            SkyDrivePicker picker = new SkyDrivePicker(callback, id, name, maxIdLength, 246, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }

    internal class SkyDrivePicker : Picker {

        public SkyDrivePicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.Cloud,
                Resources.SKYDRIVE_SHORT_DESC, Resources.SKYDRIVE_LONG_DESC, Resources.SKYDRIVE_ICO, regKey, globalKey, false) {
        }

        /// <summary>
        /// The base class supplies the auth handler, and this factory call is the only
        /// backend-specific step.
        /// </summary>
        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler) {
            return CloudStorageService.SkyDrive.ServiceFactory.Create(handler);
        }
    }
}

namespace CloudStorageService.SkyDrive {

    #region Account information classes

    /// <summary>
    /// Each DataMember Name is the JSON key, so "emails" fills the nested UserEmails object.
    /// </summary>
    [DataContract]
    class User {
        [DataMember(Name = "id")]
        public string userId;
        [DataMember(Name = "locale")]
        public string locale;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "emails")]
        public UserEmails emails;
    }

    [DataContract]
    class UserEmails {
        [DataMember(Name = "account")]
        public string account;
    }
    #endregion

    #region SkyDrive file data classes

    [DataContract]
    class File {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "type")]
        public string type;
        [DataMember(Name = "name")]
        public string name;
        /// <summary>
        /// Snake-case keys map onto camel-case fields here, for example "parent_id" fills parentId.
        /// </summary>
        [DataMember(Name = "parent_id")]
        public string parentId;
        [DataMember(Name = "created_time")]
        public string createdTime;
        [DataMember(Name = "updated_time")]
        public string updatedTime;
        [DataMember(Name = "size")]
        public long size;
        [DataMember(Name = "source")]
        public Uri source;
    }

    /// <summary>
    /// A listing response holds its entries in a JSON array under the "data" key.
    /// </summary>
    [DataContract]
    class FileList {
        [DataMember(Name = "data")]
        public File[] data;
    }
    #endregion
}
