using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Result type of every TaskCompletionSource that backs a plain Task. It stands in this
    /// namespace so that it wins over mscorlib's internal type of the same name.
    /// </summary>
    public struct VoidTaskResult
    {
    }

    #region Enums

    /// <summary>
    /// What an entry allows. Each service names its own flags; the names of one action share a
    /// value, so a host can test one name for every service (nothing switches on these).
    /// </summary>
    [Flags]
    public enum EntryCapability
    {
        None = 0,
        Move = 1 << 0, Movable = Move, LocationMove = Move, MoveableFile = Move, WriteMove = Move,
        Rename = 1 << 1, Renamable = Rename, NameRename = Rename, RenameableFile = Rename, WriteName = Rename,
        RenameRecursively = 1 << 2,
        Delete = 1 << 3, Deletable = Delete, DeletePermenant = Delete,
        MoveToRecycleBin = 1 << 4, WriteRecycle = MoveToRecycleBin,
        Share = 1 << 5, Sharing = Share, ShareLink = Share,
        CreateFolder = 1 << 6, WriteFolder = CreateFolder,
        Write = 1 << 7, CreatableFileUpload = Write,
        Read = 1 << 8, ReadStream = Read, Download = Read,
        ReadFolder = 1 << 9,
        Copy = 1 << 10,
    }

    /// <summary>
    /// What a service offers, as returned by ICloudService.GetCapability.
    /// </summary>
    [Flags]
    public enum CloudCapability
    {
        None = 0,
        FileGetById = 1 << 0, FolderGetById = 1 << 1, LimitedRename = 1 << 2, FileSizeLimit = 1 << 3,
        DownloadFile = 1 << 4, UploadFile = 1 << 5, CreateFolder = 1 << 6, SelectFolder = 1 << 7,
        Download = 1 << 8, Upload = 1 << 9, Folder = 1 << 10, SyncRoot = 1 << 11, QuotaInfo = 1 << 12,
        ReadFolderMetaData = 1 << 13, CreateNewFolder = 1 << 14, ReadWrite = 1 << 15, ResumeDownload = 1 << 16,
    }

    /// <summary>
    /// Known folders. Names used in one switch keep their own values. GoogleDrive sets some names
    /// and tests others, so those pairs share a value: RecycleBin = Trash, MyFiles = MyDocuments
    /// = My, Recents = AllDocuments.
    /// </summary>
    [Flags]
    public enum KnownFolderKey
    {
        None = 0,
        Root = 1 << 0, RootFolder = 1 << 1, TopFolder = 1 << 2, UserRoot = 1 << 3, MyFolder = 1 << 4, TempFolder = 1 << 5,
        MyComputer = 1 << 6, Desktop = 1 << 7, Workspace = 1 << 8, Public = 1 << 9,
        Documents = 1 << 10, Libraries = 1 << 11, MagicBriefcase = 1 << 12, MobilePhotos = 1 << 13, WebArchive = 1 << 14,
        RubbishBin = 1 << 15, RecycleBin = 1 << 16, Trash = RecycleBin,
        Pictures = 1 << 17, Videos = 1 << 18, Music = 1 << 19, SharedFiles = 1 << 20,
        My = 1 << 21, MyFiles = My, MyDocuments = My,
        SharedWithMe = 1 << 22, Recents = 1 << 23, AllDocuments = Recents,
        NonKnownFolder = 1 << 24,
    }

    /// <summary>
    /// The browser kinds a host offers for web sign-in. InternalWebViewNoAccess is a web view
    /// whose pages cannot be read, so only its URLs are seen.
    /// </summary>
    [Flags]
    public enum WebAuthenticationMode
    {
        None = 0,
        ExternalBrowser = 1,
        InternalWebView = 2,
        InternalWebViewNoAccess = 4,
    }

    #endregion

    #region Value types

    public struct CloudAccountInfo
    {
        public string userName;
        public string email;
        public string countryId;
        public string groupName;
        public string accountType;
        public string userId;
    }

    public struct CloudQuota
    {
        public long available;
        public long total;
    }

    #endregion

    #region Entries and services

    public interface ICloudEntry
    {
        string Id { get; }
        bool Loaded { get; }
        string Name { get; }
        ICloudFolder Parent { get; }
        DateTime CreateDate { get; }
        DateTime ModifiedDate { get; }
        EntryCapability Capability { get; }
        Task Load();
        Task<ICloudEntry> Rename(string name);
        Task<ICloudEntry> Move(ICloudFolder folder);
        Task Delete();
        Task MoveToRecycleBin(IntPtr owner);
        Task<Uri> GetSharedLink();
    }

    public interface ICloudEntryFullPath
    {
        string[] FullPath { get; }
    }

    public interface ICloudFile : ICloudEntry
    {
        long FileSize { get; }
    }

    /// <summary>
    /// The actions get (content length, stream): the response stream to read, or the request
    /// stream to write.
    /// </summary>
    public interface ICloudFileReadWrite : ICloudFile
    {
        Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken);
        Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    /// <summary>
    /// progress gets the number of bytes moved so far.
    /// </summary>
    public interface ICloudFileDownloadUpload : ICloudFileReadWrite
    {
        Task Download(Stream stream, CancellationToken cancellationToken, Action<long> progress);
        Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    /// <summary>
    /// Like ICloudFileDownloadUpload, through ExternalManager.ExternalTransfer.
    /// </summary>
    public interface ICloudFileDownloadUploadExternal : ICloudFile
    {
        Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress);
        Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    public interface ICloudFolder : ICloudEntry
    {
        Task<ICloudEntry[]> List();
        Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken);
        Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken);
    }

    public interface ICloudFolderCreateFileWrite : ICloudFolder
    {
        Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    public interface ICloudFolderCreateFileUpload : ICloudFolderCreateFileWrite
    {
        Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    public interface ICloudFolderCreateFileUploadExternal : ICloudFolder
    {
        Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    public interface ICloudFolderFind : ICloudFolder
    {
        Task<ICloudEntry[]> Find(string name);
    }

    public interface ICloudService
    {
        Task Login();
        Task Logout();
        CloudCapability GetCapability();
        KnownFolderKey SupportedFolders { get; }
        Task<CloudAccountInfo> GetAccountInfo();
        Task<ICloudFolder> GetKnownFolder(KnownFolderKey key);
        ICloudFile GetFileById(string fileId, string filename = null);
        ICloudFolder GetFolderById(string folderId, string foldername = null);
        Task<CloudQuota> GetQuota();
        Task<long> GetMaxUploadSize();
    }

    #endregion

    #region Host side

    /// <summary>
    /// Data shared by every holder of one account (e.g. across processes), under a lock taken
    /// shared or exclusive. Dispose releases the lock.
    /// </summary>
    public interface IShareData : IDisposable
    {
        /// <summary>
        /// null leaves the holder's fields as they are; an empty array means logged out.
        /// </summary>
        byte[] Data { get; set; }

        /// <summary>
        /// Upgrades a shared lock to exclusive. Completes with true if the lock was kept
        /// throughout, false if it was released and taken again (Data must then be read again).
        /// </summary>
        Task<bool> LockExclusive();

        /// <summary>
        /// Downgrades an exclusive lock to shared.
        /// </summary>
        void UnlockExclusive();
    }

    /// <summary>
    /// What a service asks of its host: the stored credential, the login dialog, shared data and
    /// the browser step of web sign-in.
    /// </summary>
    public interface IAuthHandler
    {
        /// <summary>
        /// The per-account credential the service keeps; null when logged out.
        /// </summary>
        string RefreshToken { get; set; }

        WebAuthenticationMode SupportedWebAuthenticationMode { get; }

        /// <summary>
        /// Shows the login form and hands the typed fields to loginAction. Completes with
        /// loginAction's result; cancelled if the user cancels.
        /// </summary>
        Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction);

        /// <summary>
        /// Takes the account's shared data with a shared (false) or exclusive (true) lock. The
        /// result may be null when the host shares nothing.
        /// </summary>
        Task<IShareData> AcquireShareData(bool exclusive);

        /// <summary>
        /// The browser step of OAuth sign-in. Opens startUri in a window of width x height and
        /// completes with the first URL navigation reaches that starts with callbackUri or with
        /// denyUri (null: none). OAuth passes its deny page as denyUri; OAuth2 passes its
        /// out-of-band approval page. flag is the config's flag, passed on as given. Cancelled
        /// when the window is closed. Called on the context that called Login.
        /// </summary>
        Task<Uri> WebAuthenticate(Uri startUri, Uri callbackUri, Uri denyUri, int width, int height, bool flag);
    }

    #endregion
}
