/*
 * Represents one file in the file list model, built either from a FileInfo read from disk or from
 * just a name. FileListDataMgr uses the name-only form for Remove entries, which are not looked up
 * on disk. The class adds a parent directory link and a read-only flag to FileSystemInfoItem. Each
 * of them raises a property change notification only when the stored value actually changes.
 */
using System.IO;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// 文件信息
    /// </summary>
    public class FileInfoItem : FileSystemInfoItem
    {
        /// <summary>
        /// 所在目录
        /// </summary>
        private DirectoryInfoItem _parentDirectory;

        /// <summary>
        /// 只读
        /// </summary>
        private bool _isReadOnly;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <param name="fileNameMaxLength"></param>
        public FileInfoItem(System.IO.FileInfo fileInfo, int fileNameMaxLength)
        {
            // Properties are copied in order, so when one throws, the fields assigned before it
            // keep their values and the rest stay at their defaults. The half-filled item is still
            // returned to the caller.
            try
            {
                this.FileNameMaxLength = fileNameMaxLength;
                this.SourceFileName = fileInfo.Name;
                this.DisplayFileName = this.SourceFileName;
                this.SourceFilePath = fileInfo.DirectoryName;
                this.FileFullName = fileInfo.FullName;
                this.FileExtension = fileInfo.Extension;
                this.LastWriteTime = fileInfo.LastWriteTime;
                this.FileSize = fileInfo.Length;
                this.IsReadOnly = fileInfo.IsReadOnly;
            }
            catch (System.Exception)
            {
                //追加 Directory.GetFiles かき出したファイルの中に、
                //FileInfoをnewするとSytemUnauthorizedAccessExceptionにひっかかるものがある
                //なので、ひとまず例外無視しておく
            }
        }

        /// <summary>
        /// Sets only the length limit and the two name fields. Path, size, time and read-only stay
        /// at their defaults, so callers set FileFullName themselves when they need it.
        /// </summary>
        public FileInfoItem(string sourceName, int fileNameMaxLength)
        {
            this.FileNameMaxLength = fileNameMaxLength;
            this.SourceFileName = sourceName;
            this.DisplayFileName = this.SourceFileName;
        }

        /// <summary>
        /// 親ディレクトリ
        /// </summary>
        public DirectoryInfoItem ParentDirectory
        {
            get
            {
                return this._parentDirectory;
            }
            set
            {
                // Parents are compared by reference, so assigning the same parent again raises no
                // notification.
                if (this._parentDirectory != value)
                {
                    this._parentDirectory = value;
                    this.OnPropertyChanged("ParentDirectory");
                }
            }
        }

        /// <summary>
        /// ファイルが読み取り専用か
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return this._isReadOnly;
            }
            set
            {
                if (this.IsReadOnly != value)
                {
                    this._isReadOnly = value;
                    OnPropertyChanged("IsReadOnly");
                }
            }
        }
    }
}
