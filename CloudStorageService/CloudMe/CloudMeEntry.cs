using System;

namespace CloudStorageService.CloudMe
{
    /// <summary>
    /// A WebDAV collection or file, addressed by its path (see CloudMeAPI).
    /// </summary>
    internal class CloudMeEntry : PathEntry
    {
        protected readonly CloudMeService _service;

        public CloudMeEntry(string id, DateTime modifiedDate, CloudMeService service)
            : base(id, modifiedDate)
        {
            _service = service;
        }

        protected override ICloudFolder Folder(string id)
        {
            return new CloudMeFolder(id, default(DateTime), _service);
        }
    }
}
