/*
 * A CloudMe folder whose listing is a Depth 1 PROPFIND through CloudMeAPI; creating files or
 * folders in it throws NotSupportedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.CloudMe
{
    class CloudMeFolder : CloudMeEntry, ICloudFolder
    {
        public CloudMeFolder(string id, DateTime modifiedDate, CloudMeService service)
            : base(id, modifiedDate, service)
        {
            // The empty id is the WebDAV root, which has no path segment to name it.
            if (id == string.Empty)
                _name = "CloudMe";
        }

        public override EntryCapability Capability
        {
            get { return EntryCapability.ReadFolder; }
        }

        #region ICloudFolder Members

        public Task<ICloudEntry[]> List()
        {
            return CloudMeAPI.List(_id, _service);
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
