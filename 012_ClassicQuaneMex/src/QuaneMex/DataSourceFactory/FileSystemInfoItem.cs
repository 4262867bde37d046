/*
 * Models one file or folder node as a bindable view-model item that raises property-change
 * notifications through its base class. Nodes form a tree through FileSystemInfoItemList.
 * GetFileAndFolderCount and GetTotalSize walk that tree recursively, and UpdateContainerSize
 * copies their results into the container properties. The DisplayFileName setter handles renames:
 * it rejects characters that Windows forbids in names, refuses names that clash with a sibling,
 * records the attempted name, and tracks whether the name exceeds FileNameMaxLength.
 * IsListBurnInEditMode snapshots the name when editing starts and reports a rejected name when
 * editing ends. Icons and type descriptions are fetched lazily from the shell or taken from shared
 * images loaded once in the static constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Permissions;
using QuaneMex.Windows.Interop;

using System.Windows.Media.Imaging;
using System.Windows;
using QuaneMex.DataSourceFactory;
using System.Runtime.InteropServices;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// File System information Class
    /// </summary>
    public class FileSystemInfoItem : RbNotifyPropertyChanged
    {
        /// <summary>
        /// Holds this node's children. Null means no children, and the counting and sizing methods
        /// treat null as empty.
        /// </summary>
        private FileSystemInfoItems _fileSystemInfoItemList;
        private bool _isEditable;
        private bool _isTreeViewInEditMode;
        private bool _isListBurnInEditMode;

        private bool _isSelected;
        private bool _isInvalidName;
        private bool _isEncryptedFile;
        /// <summary>
        /// Holds the name to fall back to while list edit mode is on. IsListBurnInEditMode
        /// overwrites it when edit mode turns on. Until then it keeps this placeholder text.
        /// </summary>
        private string _tempDisplayFileName = "Invalid Name";
        /// <summary>
        /// This text is shown until UpdateContainerSize first runs.
        /// </summary>
        private string _containerFileSizeText = "0 KB";
        private string _tips;
        private string _displayFileName;
        /// <summary>
        /// Holds the last name the user entered, after trimming. It is recorded even when the name
        /// is rejected as a duplicate, and it is an empty string when the user cleared the name.
        /// When list edit mode ends, it is compared with the displayed name to decide whether to
        /// show the "exists" message.
        /// </summary>
        private string _changedName;
        private string _sourceFileName;
        private string _sourceFilePath;
        private string _fileFullName;
        private string _fileExtension;
        /// <summary>
        /// Caches the type description. Null means FileType has not computed it yet.
        /// </summary>
        private string _TypeDescription;
        private long _fileSize;
        /// <summary>
        /// Set to +1, -1 or 0 by each DisplayFileName assignment, according to whether that
        /// assignment made the name too long, fixed it, or changed neither.
        /// </summary>
        private long _invalidFileCountDifference = 0;
        /// <summary>
        /// Must be set before names are assigned: at its default of 0, every non-empty name fails
        /// the length check.
        /// </summary>
        private int _fileNameMaxLength;

        private DateTime _lastWriteTime;
        private DateTime _lastAccessTime;
        private DateTime _creationTime;

        /// <summary>
        /// Per-instance icon cache, filled lazily by SmallIcon.
        /// </summary>
        private BitmapSource _smallIcon;
        /// <summary>
        /// These three images are shared by every instance and are loaded once by the static
        /// constructor.
        /// </summary>
        private static BitmapSource _DataDiscIcon;
        private static BitmapSource _FolderIcon;
        private static BitmapSource _FileIcon;

        private int _containerFileCount;
        private int _containerFolderCount;

        /// <summary>
        /// The static constructor runs once before the type is first used. Any exception is
        /// swallowed, so a failed load leaves that image null and SmallIcon may then return null.
        /// </summary>
        static FileSystemInfoItem()
        {
            try
            {
                if (_FolderIcon == null)
                {
                    // Uses a 260-character buffer for the Windows directory path. That path is
                    // passed to Util.GetBitmapSourceAsFileFullName to obtain a folder image.
                    StringBuilder defaultFolder = new StringBuilder(260);
                    Win32.GetWindowsDirectory(defaultFolder, 260);
                    _FolderIcon = Util.GetBitmapSourceAsFileFullName(defaultFolder.ToString());
                }
                if (_FileIcon == null)
                {
                    // A pack URI that points to an image resource in the ClassicQuaneMex assembly.
                    string uri = "pack://application:,,,/ClassicQuaneMex;component/Resources/Art/FileIcon.PNG";
                    _FileIcon = Util.GetBitmapImageAsUri(uri, true);
                }
                if (_DataDiscIcon == null)
                {
                    string uri = "pack://application:,,,/ClassicQuaneMex;component/Resources/Art/diskdrive.png";
                    _DataDiscIcon = Util.GetBitmapImageAsUri(uri, true);
                }
            }
            catch (System.Exception)
            { }
        }

        /// <summary>
        /// Copies only the path and the encryption flag from the other node. Display name, size,
        /// children and the cached type description and icon are left as they are, so those caches
        /// still hold the values computed for the earlier path.
        /// </summary>
        public void ReInitialize(FileSystemInfoItem fileNode)
        {
            this.FileFullName = fileNode.FileFullName;
            this.IsEncryptedFile = fileNode.IsEncryptedFile;
        }
        public string DisplayFileName
        {
            get
            {
                return _displayFileName;
            }

            set
            {
                // The old name is kept so that the length-validity change can be measured once the
                // new name is settled. The value is trimmed first, so a null value throws.
                string oldName = _displayFileName;
                //userinpunt the name is empty
                value = value.Trim();
                // A name that is empty after trimming is recorded as the attempted name, which
                // suppresses the "exists" message when editing ends. The display name is left
                // unchanged.
                if (value == string.Empty)
                {
                    _changedName=value;
                }
                //userInput the name is changed
                if (_displayFileName != value&&!value.Equals(string.Empty))
                {
                    // Matches any character Windows forbids in file names: backslash, slash,
                    // colon, asterisk, question mark, double quote, angle brackets and pipe. For
                    // example, "a:b" matches.
                    string regStr = @"[\\/:\*\?""<>\|]";
                    Regex reg = new Regex(regStr);
                    System.Text.RegularExpressions.Match mas = reg.Match(value);

                    // A name with no forbidden characters is always recorded as the attempted
                    // name. It becomes the display name, with a notification, only when no sibling
                    // already has it, compared case-insensitively.
                    if (!mas.Success)
                    {
                        _changedName = value;
                        //duplciat name
                        if (!Duplicate(value))
                        {
                            _displayFileName = value;
                            OnPropertyChanged("DisplayFileName");
                        }
                    }
                    //Invalid Name
                    else if (_displayFileName == null)
                    {
                        // An invalid name is accepted only on the first assignment, while the
                        // display name is still null, and its forbidden characters are stripped,
                        // so "a?b" becomes "ab". Later invalid names leave the display name
                        // unchanged.
                        _displayFileName = reg.Replace(value, string.Empty);
                        OnPropertyChanged("DisplayFileName");
                    }
                }
                 //when the displayname is empty after insert,Reassume the name
                if (value != _displayFileName&&IsListBurnInEditMode)
                {
                       
                        // In list edit mode, any value that did not become the display name
                        // (empty, invalid or duplicate) reverts the name to the snapshot taken
                        // when editing began. This assignment raises no change notification by
                        // itself.
                        _displayFileName = _tempDisplayFileName;
                }
                // Both values are recomputed on every set. For example, with a maximum of 10,
                // renaming "short" to "averylongname" gives +1 and sets the tip, and renaming it
                // back gives -1 and clears the tip. A change between two valid names, or between
                // two invalid names, leaves the value at 0.
                _invalidFileCountDifference = 0;
                _isInvalidName = !isLengthOfFileNameValid(_displayFileName);
                if (oldName != _displayFileName)
                {
                    if (!isLengthOfFileNameValid(oldName) && isLengthOfFileNameValid(_displayFileName))
                    {
                        _invalidFileCountDifference = -1;
                        this.Tips = null;
                        return;
                    }
                    else if (isLengthOfFileNameValid(oldName) && !isLengthOfFileNameValid(_displayFileName))
                    {
                        _invalidFileCountDifference = 1;
                        // Reads the tip text from application resources. FindResource throws if
                        // the key is missing.
                        this.Tips = Application.Current.FindResource(
                                 "Invalid_File_Tips").ToString();
                    }
                }
            }
        }
        /// <summary>
        /// A null name counts as valid, so the first assignment, when the old name is null, is
        /// never treated as a change from invalid to valid.
        /// </summary>
        public bool isLengthOfFileNameValid(string fileName)
        {
            if (fileName == null) return true;
            return fileName.Length <= FileNameMaxLength ? true : false;
        }
        /// <summary>
        /// Finds the siblings through the ParentDirectory of a FileInfoItem or DirectoryInfoItem.
        /// Items of any other type, and items with no parent, never count as duplicates. Both names
        /// are lowercased before comparing, so "A.txt" and "a.TXT" clash.
        /// </summary>
        private bool Duplicate(string name)
        {
            if (this is FileInfoItem)
            {
                if ((this as FileInfoItem).ParentDirectory == null) return false;
                foreach (FileSystemInfoItem Items in (this as FileInfoItem).ParentDirectory.FileSystemInfoItemList)
                {
                    if (Items.DisplayFileName.ToLower() == name.ToLower())
                    {
                        return true;
                    }

                }
            }
            else
            {
                if (this as DirectoryInfoItem == null || (this as DirectoryInfoItem).ParentDirectory == null) return false;
                foreach (FileSystemInfoItem Items in (this as DirectoryInfoItem).ParentDirectory.FileSystemInfoItemList)
                {
                    if (Items.DisplayFileName.ToLower() == name.ToLower())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public string SourceFileName
        {
            get
            {
                return _sourceFileName;
            }

            set
            {
                if (_sourceFileName != value)
                {
                    _sourceFileName = value;
                    OnPropertyChanged("SourceFileName");
                }
            }
        }

        public string SourceFilePath
        {
            get
            {
                return _sourceFilePath;
            }

            set
            {
                if (_sourceFilePath != value)
                {
                    _sourceFilePath = value;
                    OnPropertyChanged("SourceFilePath");
                }
            }
        }

        public string FileFullName
        {
            get
            {
                return _fileFullName;
            }
            set
            {
                if (_fileFullName != value)
                {
                    _fileFullName = value;
                    OnPropertyChanged("FileFullName");
                }
            }
        }

        public string FileExtension
        {
            get
            {
                return _fileExtension;
            }

            set
            {
                if (_fileExtension != value)
                {
                    _fileExtension = value;
                    OnPropertyChanged("FileExtension");
                }
            }

        }

        /// <summary>
        /// Computed once and then cached. It first asks the shell for the type name of
        /// FileFullName. If that fails and there is no extension, it uses the Windows directory's
        /// type name. Otherwise it builds "&lt;extension without dot&gt; &lt;File resource&gt;",
        /// for example ".iso" gives "iso" followed by the resource text. The setter replaces the
        /// cache and raises a notification, and setting null makes the next get recompute.
        /// </summary>
        public string FileType
        {
            get
            {

                if (_TypeDescription == null)
                {
                    SHFILEINFO shinfo = new SHFILEINFO();

                    // SHGetFileInfo returns nonzero on success. The TYPENAME flag asks it to fill
                    // szTypeName.
                    if (Win32.SHGetFileInfo(this.FileFullName, 0,
                         out shinfo, (uint)Marshal.SizeOf(shinfo),
                          Win32.SHGFI.TYPENAME) != 0)
                    {
                        _TypeDescription = shinfo.szTypeName;
                    }
                    else if (FileExtension == null)
                    {
                        StringBuilder defaultFolder = new StringBuilder(260);
                        Win32.GetWindowsDirectory(defaultFolder, 260);

                        if (Win32.SHGetFileInfo(defaultFolder.ToString(), 0,
                        out shinfo, (uint)Marshal.SizeOf(shinfo),
                         Win32.SHGFI.TYPENAME) != 0)
                        {
                            _TypeDescription = shinfo.szTypeName;
                        }
                        else
                        {
                            _TypeDescription = string.Empty;
                        }
                    }
                    else
                    {
                        // The extension is assumed to begin with a dot, which Substring(1)
                        // removes. An extension of length 1, or an empty extension, gives just the
                        // resource word.
                        if (FileExtension.Length > 1)
                        {
                            System.Text.StringBuilder type = new StringBuilder();
                            type.AppendFormat("{0} {1}", FileExtension.Substring(1),
                                Application.Current.FindResource("File").ToString());
                            _TypeDescription = type.ToString();
                        }
                        else
                        {
                            _TypeDescription = Application.Current.FindResource("File").ToString();
                        }
                    }
                }
                return _TypeDescription;
            }

            set
            {
                if (_TypeDescription != value)
                {
                    _TypeDescription = value;
                    OnPropertyChanged("FileType");
                }
            }
        }

        /// <summary>
        /// Passing true sets the "Invalid_File" resource text through the FileType setter, which
        /// raises a notification. Passing false repeats the getter's shell lookup and fallbacks,
        /// but writes the field directly, so the restored description raises no change
        /// notification.
        /// </summary>
        public void setInvalidFileType(bool isSetInvalid)
        {
            if (isSetInvalid)
            {
                FileType = Application.Current.FindResource(
                                "Invalid_File").ToString();
            }
            else
            {
                SHFILEINFO shinfo = new SHFILEINFO();

                if (Win32.SHGetFileInfo(this.FileFullName, 0,
                     out shinfo, (uint)Marshal.SizeOf(shinfo),
                      Win32.SHGFI.TYPENAME) != 0)
                {
                    _TypeDescription = shinfo.szTypeName;
                }
                else if (FileExtension == null)
                {
                    StringBuilder defaultFolder = new StringBuilder(260);
                    Win32.GetWindowsDirectory(defaultFolder, 260);

                    if (Win32.SHGetFileInfo(defaultFolder.ToString(), 0,
                    out shinfo, (uint)Marshal.SizeOf(shinfo),
                     Win32.SHGFI.TYPENAME) != 0)
                    {
                        _TypeDescription = shinfo.szTypeName;
                    }
                    else
                    {
                        _TypeDescription = string.Empty;
                    }
                }
                else
                {
                    if (FileExtension.Length > 1)
                    {
                        System.Text.StringBuilder type = new StringBuilder();
                        type.AppendFormat("{0} {1}", FileExtension.Substring(1),
                            Application.Current.FindResource("File").ToString());
                        _TypeDescription = type.ToString();
                    }
                    else
                    {
                        _TypeDescription = Application.Current.FindResource("File").ToString();
                    }
                }
                
            }
        }

        public long FileSize
        {
            get
            {
                return _fileSize;
            }

            set
            {
                if (_fileSize != value)
                {
                    _fileSize = value; OnPropertyChanged("FileSize");
                }
            }

        }

        /// <summary>
        /// A size of zero displays as blank, so folders and empty files both show no size text.
        /// </summary>
        public string FileSizeText
        {
            get
            {
                if (FileSize != 0)
                {
                    return Util.BitToStringFormat(FileSize);
                }
                else
                {
                    return string.Empty;
                }   
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                return _lastWriteTime;
            }

            set
            {
                if (_lastWriteTime != value)
                {
                    _lastWriteTime = value;
                    OnPropertyChanged("LastWriteTime");
                }
            }
        }

        public string Tips
        {
            get
            {
                return _tips;
            }

            set
            {
                if (_tips != value)
                {
                    _tips = value;
                    OnPropertyChanged("Tips");
                }
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                return _lastAccessTime;
            }

            set
            {
                if (_lastAccessTime != value)
                {
                    _lastAccessTime = value;
                    OnPropertyChanged("LastAccessTime");
                }
            }
        }

        public DateTime CreationTime
        {
            get
            {
                return _creationTime;
            }

            set
            {
                if (_creationTime != value)
                {
                    _creationTime = value;
                    OnPropertyChanged("CreationTime");
                }
            }
        }

        public int ContainerFileCount
        {
            get
            {
                return _containerFileCount;
            }

            set
            {
                if (_containerFileCount != value)
                {
                    _containerFileCount = value;
                    OnPropertyChanged("ContainerFileCount");
                }
            }
        }

        public int ContainerFolderCount
        {
            get
            {
                return _containerFolderCount;
            }

            set
            {
                if (_containerFolderCount != value)
                {
                    _containerFolderCount = value;
                    OnPropertyChanged("ContainerFolderCount");
                }
            }
        }

        /// <summary>
        /// Counts recursively, excluding this node itself. Each FileInfoItem child adds one file,
        /// and each DirectoryInfoItem child adds one folder plus its own nested counts. Children of
        /// any other type are ignored. For example, a folder holding two files and a subfolder that
        /// holds one file yields three files and one folder.
        /// </summary>
        public void GetFileAndFolderCount(out int fileCount, out int folderCount)
        {
            fileCount = folderCount = 0;
            if (this.FileSystemInfoItemList != null)
            {
                foreach (FileSystemInfoItem Items in this.FileSystemInfoItemList)
                {
                    if (Items is FileInfoItem)
                    {
                        fileCount++;
                    }
                    else if (Items is DirectoryInfoItem)
                    {
                        int nestedFileCount, nestedFolderCount;
                        Items.GetFileAndFolderCount(out nestedFileCount, out nestedFolderCount);
                        fileCount += nestedFileCount;
                        folderCount += nestedFolderCount + 1;
                    }
                }
            }

        }

        public string ContainerTotalSizeText
        {
            get
            {
                return _containerFileSizeText;
            }

            set
            {
                if (_containerFileSizeText != value)
                {
                    _containerFileSizeText = value;
                    OnPropertyChanged("ContainerTotalSizeText");
                }
            }
        }

        /// <summary>
        /// Adds up the FileSize of file descendants recursively. A folder's own FileSize is never
        /// added.
        /// </summary>
        public long GetTotalSize()
        {
            long fileSize = 0;
            if (this.FileSystemInfoItemList != null)
            {
                foreach (FileSystemInfoItem Items in this.FileSystemInfoItemList)
                {
                    // Skips any child whose FileFullName starts with exactly one backslash, such
                    // as "\foo", together with that child's whole subtree. A UNC path such as
                    // "\\server\share" is still counted.
                    if (Items != null && Items.FileFullName != null && Items.FileFullName.Length > 1 && Items.FileFullName[0] == '\\' && Items.FileFullName[1] != '\\')
                    {
                        continue;
                    }
                    {
                        if (Items is FileInfoItem)
                        {
                            fileSize += Items.FileSize;
                        }
                        else if (Items is DirectoryInfoItem)
                        {
                            fileSize += Items.GetTotalSize();
                        }
                    }
                }
            }
            return fileSize;
        }

        /// <summary>
        /// Picks an icon lazily on first get: the shell image for a real path; the data-disc image
        /// when there is no path and no extension; otherwise the generic file image. A null result
        /// is not cached, so the lookup runs again on the next get. Only the setter raises a
        /// notification.
        /// </summary>
        public BitmapSource SmallIcon
        {
            get
            {
               
                if (_smallIcon == null)
                {
                    if (!string.IsNullOrEmpty(FileFullName))
                    {
                        _smallIcon = Util.GetBitmapSourceAsFileFullName(FileFullName);
                    }
                    else if (FileExtension == null)
                    {
                        _smallIcon = _DataDiscIcon;
                    }
                    else
                    {
                        _smallIcon = _FileIcon;
                    }
                }
                return _smallIcon;
            }
            set
            {
                if (_smallIcon != value)
                {
                    _smallIcon = value;
                    OnPropertyChanged("SmallIcon");
                }
            }
        }

        public bool IsEditable
        {
            get
            {
                return _isEditable;
            }
            set
            {
                if (_isEditable != value)
                {
                    _isEditable = value;
                    OnPropertyChanged("IsEditable");
                }
            }
        }

        public bool IsTreeViewInEditMode
        {
            get
            {
                return _isTreeViewInEditMode;
            }

            set
            {
                if (_isTreeViewInEditMode != value)
                {
                    _isTreeViewInEditMode = value;
                    OnPropertyChanged("IsTreeViewInEditMode");
                }
            }
        }

        /// <summary>
        /// Turning edit mode on snapshots the current display name so that DisplayFileName can
        /// revert to it. Turning it off re-announces DisplayFileName, so bound editors show the
        /// settled name. The flag field is written last, so any code reacting to that notification
        /// still sees edit mode as on.
        /// </summary>
        public bool IsListBurnInEditMode
        {
            get
            {
                return _isListBurnInEditMode;
            }

            set
            {
                if (_isListBurnInEditMode != value)
                {
                    if (value)
                    {
                        _tempDisplayFileName = DisplayFileName;
                    }
                    //Invalid Name Prompt
                    else
                    {
                        OnPropertyChanged("DisplayFileName");
                        // The message is shown only when the last attempted name is not empty and
                        // did not become the display name. Its text is the "MB_EXIST" resource,
                        // formatted with that attempted name.
                        if (_changedName!=string.Empty&&_changedName != _displayFileName)
                        {
                            MessageBox.Show(string.Format(Application.Current.FindResource(
                                "MB_EXIST").ToString(), _changedName), "QuaneMex",
                           MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                    }
                    _isListBurnInEditMode = value;
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public FileSystemInfoItems FileSystemInfoItemList
        {
            get
            {
                return _fileSystemInfoItemList;
            }

            set
            {
                if (_fileSystemInfoItemList != value)
                {
                    _fileSystemInfoItemList = value;
                    OnPropertyChanged("FileSystemInfoItemList");
                }
            }

        }

        /// <summary>
        /// The container properties change only when this method runs. Adding or removing children
        /// does not update them within this class. Each value goes through its notifying setter.
        /// </summary>
        public void UpdateContainerSize()
        {
            int folderCount = 0;
            int fileCount = 0;
            long fileTotalSize = 0;
            GetFileAndFolderCount(out fileCount, out folderCount);
            fileTotalSize = GetTotalSize();
            ContainerFileCount = fileCount;
            ContainerFolderCount = folderCount;
            ContainerTotalSizeText = Util.BitToStringFormat(fileTotalSize);
        }

        /// <summary>
        /// The value reflects only the most recent DisplayFileName assignment and raises no
        /// notification, so any reader must take it after each set.
        /// </summary>
        public long InvalidFileCountDifference
        {
            get
            {
                return _invalidFileCountDifference;
            }
            set
            {
                _invalidFileCountDifference = value;
            }
        }

        /// <summary>
        /// Changing this value raises no notification and does not re-check the current name.
        /// IsInvalidName is only refreshed by the next DisplayFileName assignment.
        /// </summary>
        public int FileNameMaxLength
        {
            get
            {
                return _fileNameMaxLength;
            }
            set
            {
                _fileNameMaxLength = value;
            }
        }

        /// <summary>
        /// The setter is plain and raises no notification. The value is recomputed on each
        /// DisplayFileName assignment, which overwrites any value set here.
        /// </summary>
        public bool IsInvalidName
        {

            get
            {
                return _isInvalidName;
            }
            set
            {
                _isInvalidName = value;
            }

        }

        public bool IsEncryptedFile
        {
            get
            {
                return _isEncryptedFile;
            }
            set
            {
                if (_isEncryptedFile != value)
                {
                    _isEncryptedFile = value;
                    OnPropertyChanged("IsEncryptedFile");
                }
            }
        }
    }

    /// <summary>
    /// FileSystemInfoItems.
    /// </summary>
    public class FileSystemInfoItems : ObservableCollection<FileSystemInfoItem>
    {
        /// <summary>
        /// As an ObservableCollection, the list raises CollectionChanged when items are added or
        /// removed, and bound views update from that event.
        /// </summary>
        public FileSystemInfoItems() : base() { }
    }
}
