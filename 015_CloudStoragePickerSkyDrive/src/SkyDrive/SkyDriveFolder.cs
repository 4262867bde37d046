/*
 * Represents one SkyDrive folder that can only be browsed. List asks SkyDriveAPI for the children
 * of the folder's id and turns each returned File into an entry whose parent is this folder.
 * Creating files or folders is refused with NotSupportedException.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.SkyDrive
{
    internal class SkyDriveFolder : SkyDriveEntry, ICloudFolder
    {
        public SkyDriveFolder(string folderId, string foldername, SkyDriveFolder parentFolder, SkyDriveService service)
            : base(folderId, foldername, parentFolder, service)
        {
        }

        public SkyDriveFolder(File directory, SkyDriveFolder parentFolder, SkyDriveService service)
            : base(directory.id, directory.name, parentFolder, service)
        {
            OnLoad(directory);
        }

        public override EntryCapability Capability
        {
            get
            {
                return EntryCapability.ReadFolder;
            }
        }

        /// <summary>
        /// Every entry gets this folder as its parent.
        /// </summary>
        public Task<ICloudEntry[]> List()
        {
            // A reply without data yields an empty array rather than null, and entry order follows
            // the reply.
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                SkyDriveAPI.List(_id, _service).ContinueWithTCS(tcs, list =>
                    tcs.SetResult((list.data ?? new File[0]).Select(file => (ICloudEntry)CreateSkyDriveEntry(file, this, _service)).ToArray()));
            });
        }

        /// <summary>
        /// Fits the ReadFolder capability, so no create request is ever sent.
        /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
    }
}
