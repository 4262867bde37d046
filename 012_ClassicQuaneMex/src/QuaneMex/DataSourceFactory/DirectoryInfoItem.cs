/*
 * Builds an in-memory tree of a folder's files and subfolders, scanning the disk recursively when
 * built from a DirectoryInfo, and keeps a count of invalid names for each node and everything
 * below it. AddFiles and AddFolders check each new entry against existing children by display
 * name. A clash is settled by a replace dialog, and an answer given as "always" is reused until
 * JudgeStart opens the next batch. Replaced encrypted entries can be copied, with their folder
 * path, into a separate removal tree. InvalidFileCountDifference collects child counts; the scan
 * folds it into InvalidNameFileCount and then zeroes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClassicQuaneMex;
using System.Windows;

namespace QuaneMex.DataSourceFactory
{
    public class DirectoryInfoItem : FileSystemInfoItem
    {
        /// <summary>
        /// Prompt state shared by JudgeIsAlreadyInList and MergeFileNodeWithDiffrentEncryptedMode:
        /// once _isAlways is set, no further dialog is shown and _isCover keeps the last answer;
        /// JudgeStart clears _isAlways and sets _judgeCount and _judgeOpp for a new batch.
        /// </summary>
        private bool _isAlways;
        private bool _isCover;
        private int _judgeCount;
        private DirectoryInfo _directoryInfo;
        private DirectoryInfoItem _parentDirectory = null;
        /// <summary>
        /// Sum of invalid names in this node and its whole subtree, fixed at the end of the
        /// scanning constructor.
        /// </summary>
        private long _invalidNameFileCount;
        private bool _isExpanded;
	    private bool _judgeOpp = false;
        private bool _isAddedFileExistsChecked;

        /// <summary>
        /// Builds a bare node with no DirectoryInfo behind it, so nothing is scanned;
        /// AddRemovalFileNode uses it for the folders it creates in the removal tree.
        /// </summary>
        public DirectoryInfoItem(string sourceName, int fileNameMaxLength = 256)
        {
            this.FileNameMaxLength = fileNameMaxLength;
            this.SourceFileName = sourceName;
            this.DisplayFileName = this.SourceFileName;
            this.FileSystemInfoItemList = new FileSystemInfoItems();
        }

        /// <summary>
        /// The whole subtree is scanned before this returns, because each subfolder is built with
        /// this same constructor.
        /// </summary>
        public DirectoryInfoItem(DirectoryInfo dirFileInfo, int fileNameMaxLength = 256)
        {
            this.FileNameMaxLength = fileNameMaxLength;

            this._directoryInfo = dirFileInfo;
            this.SourceFileName = dirFileInfo.Name;
            this.DisplayFileName = this.SourceFileName;
            this.FileFullName = dirFileInfo.FullName;
            this.SourceFilePath = dirFileInfo.FullName;
            this.FileExtension = dirFileInfo.Extension;
            try
            {
                // If reading the time throws IOException, LastWriteTime keeps its default value.
                this.LastWriteTime = dirFileInfo.LastWriteTime;
            }
            catch (IOException)
            {
                
            }            

            this.FileSystemInfoItemList = new FileSystemInfoItems();

            AddSubFilesAndDirectories();
            // Children have already added their counts into InvalidFileCountDifference, so the
            // total is that sum plus one if this folder's own name is invalid; two bad files plus
            // a subfolder holding three gives 5. Zeroing the accumulator afterwards keeps the
            // parent, which adds InvalidNameFileCount, from counting them twice.
            this.InvalidNameFileCount = this.InvalidFileCountDifference + (this.IsInvalidName ? 1 : 0);
            this.setInvalidFileType( this.InvalidNameFileCount > 0 );
            this.InvalidFileCountDifference = 0;
        }

        /// <summary>
        /// Any exception, such as an unreadable folder, is swallowed: entries added before it stay,
        /// and if listing the files throws, subfolders are not scanned at all.
        /// </summary>
        private bool AddSubFilesAndDirectories()
        {
            bool result = true;
            try
            {
                result &= this.AddSubFiles();

                result &= this.AddSubDirectories();
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Each file's invalid-name state is set on the item and counted once into this node's
        /// accumulator, and the file's own accumulator is zeroed.
        /// </summary>
        private bool AddSubFiles()
        {
            FileInfo[] fInfos = this._directoryInfo.GetFiles();

            foreach (FileInfo fi in fInfos)
            {
                FileInfoItem item = new FileInfoItem(fi, this.FileNameMaxLength);
                this.FileSystemInfoItemList.Add(item);

                // for calc invalid file count.
                item.InvalidFileCountDifference = 0;
                if (item.IsInvalidName)
                {
                    this.InvalidFileCountDifference += 1;
                    item.setInvalidFileType(true);
                }
                else
                {
                    item.setInvalidFileType(false);
                }

                item.ParentDirectory = this;
            }
            return true;
        }

        private bool AddSubDirectories()
        {
            DirectoryInfo[] fInfos = this._directoryInfo.GetDirectories();

            foreach (DirectoryInfo fi in fInfos)
            {
                DirectoryInfoItem item = new DirectoryInfoItem(fi, this.FileNameMaxLength);

                // The child's constructor has already summed its subtree, so adding its
                // InvalidNameFileCount covers every nested invalid name.
                this.FileSystemInfoItemList.Add(item);

                //calcurate invalid name file count
                this.InvalidFileCountDifference += item.InvalidNameFileCount;

                // The field is set directly, so no ParentDirectory change notification is raised
                // for scanned subfolders, unlike for files.
                item._parentDirectory = this;
            }
            return true;
        }

        /// <summary>
        /// True when both are FileInfoItem, or when ItemA is not a FileInfoItem and ItemB is a
        /// DirectoryInfoItem.
        /// </summary>
        private bool SameType(FileSystemInfoItem ItemA, FileSystemInfoItem ItemB)
        {
            if (ItemA is FileInfoItem)
            {
                if (ItemB is FileInfoItem)
                {
                    return true;
                }
                return false;
            }
            else
            {
                if (ItemB is DirectoryInfoItem)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true when a child with the same DisplayFileName exists and is kept, so the
        /// caller drops newItem; returns false when there is no clash or the old child was removed,
        /// so the caller adds newItem. Names are compared exactly, whatever the file or folder
        /// type, and only the first match is handled.
        /// </summary>
        public bool JudgeIsAlreadyInList(FileSystemInfoItem newItem, bool ignore = false, DirectoryInfoItem removalFileList = null)
        {
            foreach (FileSystemInfoItem oldItem in this.FileSystemInfoItemList)
            {
                if (oldItem.DisplayFileName == newItem.DisplayFileName)
                {
                    // With ignore (AddFiles' and AddFolders' AlwaysCover) set, no prompt appears and
                    // the new item replaces the old one. With _isAlways set, no prompt appears and
                    // the last _isCover decides.
                    if (!ignore && !_isAlways)
                    {
                        RBMessageBox replaceBox = new RBMessageBox(oldItem.DisplayFileName, oldItem is DirectoryInfoItem, oldItem.SmallIcon,_judgeCount);
                        replaceBox.ShowDialog();
                        // ^ binds tighter than ?:, so _isCover is true when _judgeOpp equals
                        // "Value is even". With _judgeOpp false, Value 3 sets _isAlways and gives
                        // _isCover true; Value 2 gives false and leaves _isAlways unset.
                        _isAlways |= (replaceBox.Value > 2) ? true : false;
                        _isCover = _judgeOpp ^ ((replaceBox.Value & 1) == 0) ? false : true;
                    }

                    // The old entry's invalid count is taken off the accumulator before removal,
                    // so it stays right once the caller adds the new item's count.
                    if (ignore || _isCover)
                    {
                        //update invalidNameFileCount
                        if (oldItem is DirectoryInfoItem)
                        {
                            InvalidFileCountDifference -= (oldItem as DirectoryInfoItem).InvalidNameFileCount;
                        }
                        else
                        {
                            InvalidFileCountDifference -= (oldItem as FileInfoItem).IsInvalidName ? 1 : 0;
                        }
                        if (removalFileList != null && oldItem.IsEncryptedFile)
                        {
                            AddRemovalFileNode(oldItem, removalFileList);
                        }
                        FileSystemInfoItemList.Remove(oldItem);
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Copies removeItem into the removal tree under folder nodes mirroring its FileFullName.
        /// The path is split on backslashes and each element from index 1 becomes the running
        /// prefix, so C:\a\b\f.txt yields \a, \a\b and \a\b\f.txt. The middle prefixes are walked,
        /// reusing a child whose FileFullName matches, else creating a bare node named by that
        /// segment.
        /// </summary>
        private void AddRemovalFileNode(FileSystemInfoItem removeItem, DirectoryInfoItem removalFileList)
        {
            var fileFullName = removeItem.FileFullName;
            var removeFilesDirectoryNames = fileFullName.Split('\\').ToArray();
            var FileFullNames = fileFullName.Split('\\').ToArray();
            string path = null;
            for (int i = 1; i < FileFullNames.Length; i++)
            {
                path += ("\\" + FileFullNames[i]);
                FileFullNames[i] = path;
            }
            var targetDirectoryItem = removalFileList;
            for (int i = 1; i < FileFullNames.Length - 1; i++)
            {
                if (FileFullNames[i].Length > 0)
                {
                    bool created = false;
                    for (int j = 0; j < targetDirectoryItem.FileSystemInfoItemList.Count(); j++)
                    {
                        if (targetDirectoryItem.FileSystemInfoItemList[j].FileFullName == FileFullNames[i])
                        {
                            targetDirectoryItem = (DirectoryInfoItem)targetDirectoryItem.FileSystemInfoItemList[j];
                            created = true;
                            break;
                        }
                    }
                    if (!created)
                    {
                        var newDirectory = new DirectoryInfoItem(removeFilesDirectoryNames[i]);
                        newDirectory.FileFullName = FileFullNames[i];
                        targetDirectoryItem.FileSystemInfoItemList.Add(newDirectory);
                        newDirectory.ParentDirectory = targetDirectoryItem;
                        targetDirectoryItem = newDirectory;
                    }
                }
            }
            // A removed folder clears the children of a matching node or is added as an empty bare
            // node; a removed file is added as a new FileInfoItem that keeps the old full name.
            if (removeItem is DirectoryInfoItem)
            {
                var removeDirectory = (DirectoryInfoItem)removeItem; 
                bool created = false;
                for (int j = 0; j < targetDirectoryItem.FileSystemInfoItemList.Count(); j++)
                {
                    if (targetDirectoryItem.FileSystemInfoItemList[j].FileFullName == removeDirectory.DisplayFileName)
                    {
                        targetDirectoryItem = (DirectoryInfoItem)targetDirectoryItem.FileSystemInfoItemList[j];
                        targetDirectoryItem.FileSystemInfoItemList.Clear();
                        created = true;
                        break;
                    }
                }
                if (!created)
                {
                    var newDirectory = new DirectoryInfoItem(removeDirectory.DisplayFileName);
                    newDirectory.FileFullName = removeDirectory.FileFullName;
                    targetDirectoryItem.FileSystemInfoItemList.Add(newDirectory);
                    newDirectory.ParentDirectory = targetDirectoryItem;
                }
            }
            else
            {
                var removeFile = (FileInfoItem)removeItem;
                var newFile = new FileInfoItem(new FileInfo(removeFile.DisplayFileName), removeFile.FileNameMaxLength);
                newFile.FileFullName = removeFile.FileFullName;
                targetDirectoryItem.FileSystemInfoItemList.Add(newFile);
                newFile.ParentDirectory = targetDirectoryItem;
            }
        }
        /// <summary>
        /// Uses the same prompt logic to choose between an added entry and an existing one of a
        /// different encryption mode, but leaves the list untouched. ignore only suppresses the
        /// dialog; the outcome still comes from _isCover. Returns false when the encrypted entry is
        /// replaced, subtracting its invalid count, and true when it is kept, subtracting the added
        /// entry's count instead.
        /// </summary>
        public bool MergeFileNodeWithDiffrentEncryptedMode(FileSystemInfoItem addedFile, FileSystemInfoItem encryptedFile, bool ignore=false)
        {
            if (!ignore && !_isAlways)
            {
                RBMessageBox replaceBox = new RBMessageBox(encryptedFile.DisplayFileName, encryptedFile is DirectoryInfoItem, encryptedFile.SmallIcon, _judgeCount);
                replaceBox.ShowDialog();
                _isAlways |= (replaceBox.Value > 2) ? true : false;
                _isCover = _judgeOpp ^ ((replaceBox.Value & 1) == 0) ? false : true;
            }

            if (_isCover)
            {
                //update invalidNameFileCount
                if (encryptedFile is DirectoryInfoItem)
                {
                    InvalidFileCountDifference -= (encryptedFile as DirectoryInfoItem).InvalidNameFileCount;
                }
                else
                {
                    InvalidFileCountDifference -= (encryptedFile as FileInfoItem).IsInvalidName ? 1 : 0;
                }               
                return false;
            }
            else
            {
                if (addedFile is DirectoryInfoItem)
                {
                    InvalidFileCountDifference -= (addedFile as DirectoryInfoItem).InvalidNameFileCount;
                }
                else
                {
                    InvalidFileCountDifference -= (addedFile as FileInfoItem).IsInvalidName ? 1 : 0;
                }
                return true;
            }

        }
        /// <summary>
        /// Opens a batch of clash checks: clears any remembered "always" answer, passes count to
        /// each dialog, and with opposite set reverses which answers mean replace. Without this
        /// call, an earlier batch's remembered answer keeps applying.
        /// </summary>
        public void JudgeStart(int count,bool opposite=false)
        {
            _isAlways=false;
            _judgeCount = count;
            _judgeOpp = opposite;
        }
        /// <summary>
        /// Files that do not exist are skipped. A file is added only when JudgeIsAlreadyInList
        /// reports no kept duplicate, and an invalid name adds one to this node's accumulator.
        /// UpdateContainerSize runs once, after the whole list.
        /// </summary>
        public void AddFiles(List<FileInfo> fileInfoList, bool AlwaysCover = false, DirectoryInfoItem removalFileList=null)
        {
            foreach (FileInfo file in fileInfoList)
            {
                if (file.Exists)
                {
                    FileInfoItem item = new FileInfoItem(file, FileNameMaxLength);

                    if (!this.JudgeIsAlreadyInList(item, AlwaysCover, removalFileList))
                    {
                        this.FileSystemInfoItemList.Add(item);
                        // for calc invalid file count.
                        item.InvalidFileCountDifference = 0;
                        if (item.IsInvalidName)
                        {
                            this.InvalidFileCountDifference += 1;
                            item.setInvalidFileType(true);
                        }
                        else
                        {
                            item.setInvalidFileType(false);
                        }
                        item.ParentDirectory = this;
                    }
                }
            }
            
            UpdateContainerSize();
        }
        public void AddFolders(List<DirectoryInfo> dirInfoList, bool AlwaysCover = false, DirectoryInfoItem removalFileList=null)
        {
            foreach (DirectoryInfo dir in dirInfoList)
            {
                if (dir.Exists)
                {
                    // Each folder is scanned in full before the duplicate check, so even a
                    // rejected folder is read from disk; an accepted one adds its subtree's
                    // invalid count to this node's accumulator.
                    DirectoryInfoItem item = new DirectoryInfoItem(dir, FileNameMaxLength);

                    if (!this.JudgeIsAlreadyInList(item, AlwaysCover, removalFileList))
                    {
                        //calcurate invalid name file count
                        this.InvalidFileCountDifference += item.InvalidNameFileCount;
                        this.FileSystemInfoItemList.Add(item);
                        item.ParentDirectory = this;
                    }
                }
            }
            
            UpdateContainerSize();
        }

        /// <summary>
        /// A notification is raised only when the parent actually changes.
        /// </summary>
        public DirectoryInfoItem ParentDirectory
        {
            get
            {
                return _parentDirectory;
            }
            set
            {
                if (this._parentDirectory != value)
                {
                    _parentDirectory = value;
                    this.OnPropertyChanged("ParentDirectory");
                }
            }
        }
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// Unlike the other properties, setting this raises no change notification.
        /// </summary>
        public long InvalidNameFileCount
        {
            get { return _invalidNameFileCount; }
            set
            {
                _invalidNameFileCount = value;
            }
        }
        /// <summary>
        /// No change notification is raised here either.
        /// </summary>
        public bool IsAddedFileExistsChecked
        {
            get { return _isAddedFileExistsChecked; }
            set
            {
                if (_isAddedFileExistsChecked != value)
                {
                    _isAddedFileExistsChecked = value;
                }
            }
        }
    }
}
