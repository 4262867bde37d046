/*
 * Keeps, for each drive, the files and folders queued to be added or removed, as XML list files in
 * the jobdata folder under the application data path. An index file, jobfile.xml, maps each drive
 * and operation to its list file, and the single instance reads it once into two dictionaries.
 * SaveFileListAsXmlDocForDevices writes a DirectoryInfoItem tree to the drive's list file, then
 * records that file in the dictionary and the index. GetFileListAsDriverPath reads a list file
 * back into a tree, and for Add lists it drops entries missing on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Globalization;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// 文件列表数据管理器（单例模式）
    /// </summary>
    public class FileListDataMgr
    {
        #region Consts

        /// <summary>
        /// Tag of each per-drive entry in the index file. It is the same text as
        /// JOBFILE_DRIVERPATHNODE, and the index code uses this constant.
        /// </summary>
        private const string driverPathName = "DriverPath";
        /// <summary>Job文件目录</summary>
        private const string jobDirectPath = "\\jobdata\\";
        /// <summary>Job文件名称</summary>
        private const string jobFileName = "jobfile.xml";

        /// <summary>USB刻录文件列表最大长度</summary>
        private const int FILE_NAME_LENGTH_USB_DEFAULT = 200;
        #endregion

        #region 文件列表xml文档对应的节点名和属性名

        private const string FILELIST_ROOTNODE = "FileList";
        private const string FILELIST_VOLUMENODE = "Volume";
        private const string FILELIST_FOLDERNODE = "Folder";
        private const string FILELIST_FILENODE = "File";
        private const string FILELISTATTR_SOURCENAME = "SourcePath";
        private const string FILELISTATTR_DISPLAYNAME = "DisplayName";
        /// <summary>
        /// Set on the volume's DisplayName element so that XML readers treat whitespace in the
        /// volume name as significant.
        /// </summary>
        private const string FILELISTATTR_VOLUME_SPACE = "xml:space";
        private const string FILELISTATTR_VOLUME_SPACE_DEFAULT = "preserve";

        #endregion

        #region 序列文件xml文档对应的节点名和属性名

        /// <summary>
        /// Index layout: a Root element holding DriverPath elements. Each DriverPath has Name,
        /// SourcePath and Operation child elements, and Add entries also have
        /// AddedFileExistsChecked.
        /// </summary>
        private const string JOBFILE_ROOTNODE = "Root";
        private const string JOBFILE_DRIVERPATHNODE = "DriverPath";
        private const string JOBFILE_DRIVERPATHATTR_DRIVERNAME = "Name";
        private const string JOBFILE_DRIVERPATHELE_FILELISTXMLFULLNAMENODE = "SourcePath";
        private const string JOBFILE_DRIVERPATHELE_OPERATION = "Operation";
        private const string JOBFILE_DRIVERPATHELE_ADDEDFILEEXISTSCHECKED = "AddedFileExistsChecked";

        /// <summary>
        /// Operation values are compared by exact, case-sensitive string equality. Any other value
        /// matches neither the Add branch nor the Remove branch.
        /// </summary>
        public const string OPERATION_ADD = "Add";
        public const string OPERATION_REMOVE = "Remove";

        public const string EXISTSCHECKED_YES = "Yes";
        public const string EXISTSCHECKED_NO = "No";

        #endregion

        #region Private members

        /// <summary>类成员：唯一类实例</summary>
        private static FileListDataMgr fileListDataMgrInstance;

        //用于处理Mode2的标志
        private bool mode2 = false;

        //用于处理当前插入的Volume路径
        private string currentVolume;

        private Dictionary<string, string> _fileListxmlNamesDic;        //用于存储连接的设备与列表文件名称

        private Dictionary<string, string> _fileRemoveListxmlNamesDic;        //用于存储连接的设备与列表文件名称

        #endregion


        #region 构造函数

        /// <summary>构造函数</summary>
        private FileListDataMgr()
        {
            LoadFileListXMLNames();
        }

        /// <summary>GetFileListDataMgrInstance</summary>
        /// <returns>FileListDataMgr object</returns>
        public static FileListDataMgr GetFileListDataMgrInstance()
        {
            // The instance is created on first call without any locking, so the first call must
            // come from a single thread for only one instance to exist.
            if (fileListDataMgrInstance == null)
            {
                fileListDataMgrInstance = new FileListDataMgr();
            }
            return fileListDataMgrInstance;
        }

        #endregion

        #region public method

        /// <summary>保存要刻录的媒体数据信息</summary>
        /// <param name="deviceDriverPath">驱动器名称</param>
        /// <param name="itemDir">要刻录的驱动器信息</param>
        /// <param name="mode2">Mode2标志</param>
        /// <param name="Operation">操作类型</param>
        /// <returns>保存是否成功，true:成功，false:不成功</returns>
        public bool SaveFileListAsXmlDocForDevices(string deviceDriverPath, DirectoryInfoItem itemDir, bool mode2, string Operation)
        {
            //保存数据文件名的xml文件
            string fileListXmlFullName = "";

            // Reuses the list file already recorded for the drive, so repeated saves overwrite one
            // file. A new name is made only when the drive has no entry yet.
            if (Operation == FileListDataMgr.OPERATION_ADD)
            {
                fileListXmlFullName = GetFileListXmlNameAsDirverPath(deviceDriverPath);
                if (fileListXmlFullName == null)
                {
                    // The name is the drive path followed by year, month, day, 12-hour hour,
                    // minute and second. A save at 2:05:09 PM ends in 020509.xml, the same as one
                    // at 2:05:09 AM.
                    string fileListXmlName = deviceDriverPath + DateTime.Now.ToString("yyyyMMddhhmmss") + ".xml";
                    fileListXmlFullName = Util.GetAppDataPath() + jobDirectPath + fileListXmlName;
                }
            }
            else if (Operation == FileListDataMgr.OPERATION_REMOVE)
            {
                fileListXmlFullName = GetFileRemoveListXmlNameAsDirverPath(deviceDriverPath);
                if (fileListXmlFullName == null)
                {
                    // Same scheme for Remove lists, with "Remove.xml" in place of ".xml".
                    string fileListXmlName = deviceDriverPath + DateTime.Now.ToString("yyyyMMddhhmmss") + "Remove.xml";
                    fileListXmlFullName = Util.GetAppDataPath() + jobDirectPath + fileListXmlName;
                }
            }
            

            // The file name is worked out before this test, but nothing is written or recorded
            // when itemDir is null. With an operation that is neither Add nor Remove, the name
            // stays empty, the save below throws inside SaveFileListToXml, and the method returns
            // false.
            if (itemDir == null)
            {
                return false;
            }
            else
            {
                // mode2 and currentVolume steer IsMediaData during the SaveFileListToXml call just
                // below, so they must be set before it. They keep the values from the last save.
                this.mode2 = mode2;
                this.currentVolume = deviceDriverPath;

                // Cuts the volume name on the caller's own object, so the shortened name is
                // visible to the caller as well as written to the file. A 20-character name keeps
                // its first 16 characters.
                if (itemDir.DisplayFileName.Length > 16)
                {
                    itemDir.DisplayFileName = itemDir.DisplayFileName.Substring(0, 16);
                }
                bool result = SaveFileListToXml(fileListXmlFullName, itemDir, Operation);

                if (result)
                {

                    // Add: the dictionary keeps the first file recorded for a drive. The index
                    // entry is rewritten on every successful save so the AddedFileExistsChecked
                    // flag stays current, and the method returns the result of that index save.
                    if ((Operation == FileListDataMgr.OPERATION_ADD) && (_fileListxmlNamesDic != null))
                    {
                        //SourcePath节点，用于存储设备刻录的数据路径
                        if (!_fileListxmlNamesDic.ContainsKey(deviceDriverPath))
                        {
                            _fileListxmlNamesDic.Add(deviceDriverPath, fileListXmlFullName);
                        }

                        return SaveFileListXmlName(deviceDriverPath, fileListXmlFullName, Operation, itemDir.IsAddedFileExistsChecked);

                    }
                    else if ((Operation == FileListDataMgr.OPERATION_REMOVE) && (_fileRemoveListxmlNamesDic != null))
                    {
                        // Remove: the index is updated only the first time this instance sees the
                        // drive. Later saves rewrite the list file and return true without
                        // touching the index.
                        if (!_fileRemoveListxmlNamesDic.ContainsKey(deviceDriverPath))
                        {
                            _fileRemoveListxmlNamesDic.Add(deviceDriverPath, fileListXmlFullName);
                            return SaveFileListXmlName(deviceDriverPath, fileListXmlFullName, Operation);
                        }
                    }

                    return true;
                }
                return false;
            }
        }

        /// <summary>保存数据文件列表名称（文件全名）</summary>
        /// <param name="deviceDriverPath">设备盘符</param>
        /// <param name="fileListXmlFullName">数据文件列表名称（文件全名）</param>
        /// <returns>true:成功，false:失败</returns>
        private bool SaveFileListXmlName(string deviceDriverPath, string fileListXmlFullName, string Operation, bool isAddedFileExistsChecked = false)
        {
            //加载序列文件  
            XmlDocument xmlDoc = LoadJobFileDoc();

            //如果序列文件不存在，创建序列文件
            if (xmlDoc == null)
            {
                // CreateJobFileDoc returns a document holding only the Root element. It reaches
                // disk through the Save at the end of the try block.
                xmlDoc = CreateJobFileDoc();
            }

            // The new entry is built in full before the search, so it can either replace a
            // matching entry or be appended.
            try
            {
                //创建DriverPath结点，存储数据
                XmlElement xmlEleDiverPath = xmlDoc.CreateElement(driverPathName);

                //驱动器结点
                XmlElement xmlEleDriveLetter = xmlDoc.CreateElement(JOBFILE_DRIVERPATHATTR_DRIVERNAME);
                xmlEleDriveLetter.InnerText = deviceDriverPath;
                xmlEleDiverPath.AppendChild(xmlEleDriveLetter);

                //数据文件列表结点
                XmlElement xmlEleFileListXmlFullNode = xmlDoc.CreateElement(JOBFILE_DRIVERPATHELE_FILELISTXMLFULLNAMENODE);
                xmlEleFileListXmlFullNode.InnerText = fileListXmlFullName;
                xmlEleDiverPath.AppendChild(xmlEleFileListXmlFullNode);

                //操作类型，Add新增，Remove删除
                XmlElement xmlEleOperation = xmlDoc.CreateElement(JOBFILE_DRIVERPATHELE_OPERATION);
                xmlEleOperation.InnerText = Operation;
                xmlEleDiverPath.AppendChild(xmlEleOperation);

                // Only Add entries carry the exists-checked flag, so Remove entries have three
                // child elements.
                if (Operation == FileListDataMgr.OPERATION_ADD)
                {
                    //数据文件是否重复标志
                    XmlElement xmlElFileExistsChecked = xmlDoc.CreateElement(JOBFILE_DRIVERPATHELE_ADDEDFILEEXISTSCHECKED);
                    xmlElFileExistsChecked.InnerText = isAddedFileExistsChecked ? FileListDataMgr.EXISTSCHECKED_YES : FileListDataMgr.EXISTSCHECKED_NO;
                    xmlEleDiverPath.AppendChild(xmlElFileExistsChecked);
                }

                bool isDevicesLetterExisted = false;
                XmlElement xmlRootNode = xmlDoc.DocumentElement;
                if (xmlRootNode != null)
                {
                    XmlNodeList xmlNodeList_drivers = xmlRootNode.GetElementsByTagName(driverPathName);

                    foreach (XmlNode xmlNodeDevice in xmlNodeList_drivers)
                    {
                        // Every existing entry must have Name and Operation children. A missing
                        // one makes SelectSingleNode return null, the InnerText access throws, and
                        // the catch below turns that into false.
                        string oldDeviceDriverPath = xmlNodeDevice.SelectSingleNode(JOBFILE_DRIVERPATHATTR_DRIVERNAME).InnerText;
                        string oldOperation = xmlNodeDevice.SelectSingleNode(JOBFILE_DRIVERPATHELE_OPERATION).InnerText;         //操作类型，Add新增，Remove删除

                        // Only an Add entry for the same drive is replaced. Remove entries never
                        // match, so each Remove entry written here is appended.
                        if ((oldDeviceDriverPath == deviceDriverPath) && (oldOperation == FileListDataMgr.OPERATION_ADD))
                        {
                            // The loop breaks right after the replacement, so the live node list
                            // is not walked again after it changes.
                            xmlDoc.DocumentElement.ReplaceChild(xmlEleDiverPath, xmlNodeDevice);
                            isDevicesLetterExisted = true;
                            break;
                        }

                    }
                }

                if (!isDevicesLetterExisted)
                {
                    xmlDoc.DocumentElement.AppendChild(xmlEleDiverPath);
                }

                // The jobdata folder exists at this point because LoadJobFileDoc created it at the
                // start of this method.
                xmlDoc.Save(Util.GetAppDataPath() + "\\jobdata\\" + jobFileName);
            }
            catch (Exception)
            {
                // On failure, the dictionary entry the caller added before calling this method
                // stays in place. Later lookups in this instance still find it even though the
                // index was not saved.
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns true for an item that must be left out of an Add list. That covers a null item,
        /// an empty or null full name, a full name starting with one backslash not followed by
        /// another, and, when mode2 is off, a full name beginning with currentVolume.
        /// </summary>
        private bool IsMediaData(FileSystemInfoItem item)
        {
            if (item == null || item.FileFullName == null || item.FileFullName == string.Empty)
            {
                return true;
            }
            //如果是网路驱动器
            else if (item.FileFullName.Length > 1 && item.FileFullName[0] == '\\' && item.FileFullName[1] != '\\')
            {
                return true;
            }

            //如果是本地插着的Volume，新加入列表中不能含有本地路径（Mode2文件夹除外）
            if (mode2)
            {
                // The mode2 test comes before the prefix test, so in Mode2 local paths are kept
                // even when they lie on the current volume.
                return false;
            }

            // The prefix comparison is case-sensitive, character by character. With currentVolume
            // "E", "E:\a.txt" is skipped, while "C:\a.txt" and "e:\a.txt" are kept.
            for (int i = 0; i < currentVolume.Length; i++)
            {
                if (currentVolume[i] != item.FileFullName[i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>保存文件列表</summary>
        /// <param name="fileListXmlFullName">数据文件名文件名全名</param>
        /// <param name="volumeItemDir">驱动器信息对象</param>
        /// <param name="Operation">操作类型</param>
        /// <returns>true:成功，false:失败</returns>
        private bool SaveFileListToXml(string fileListXmlFullName, DirectoryInfoItem volumeItemDir, string Operation)
        {
           

            // Builds the whole document in memory and writes it with one Save, so the file is
            // replaced only after the tree is built.
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // Layout: a FileList root holding one Volume element. Volume's children are the
                // Folder and File elements first, then the volume's SourcePath and DisplayName.
                // The loader finds these by name, so their order does not matter when reading.
                XmlElement rootElement = xmlDoc.CreateElement(FILELIST_ROOTNODE);
                XmlElement volumeElement = xmlDoc.CreateElement(FILELIST_VOLUMENODE);
                XmlElement volumeSourcePath = xmlDoc.CreateElement(FILELISTATTR_SOURCENAME);
                XmlElement volumeDisplayName = xmlDoc.CreateElement(FILELISTATTR_DISPLAYNAME);
                // The volume stores SourceFileName, not FileFullName, and LoadFileListFromXML
                // builds the volume item back from this value.
                volumeSourcePath.InnerText = volumeItemDir.SourceFileName;
                volumeDisplayName.InnerText = volumeItemDir.DisplayFileName;
                volumeDisplayName.SetAttribute(FILELISTATTR_VOLUME_SPACE, FILELISTATTR_VOLUME_SPACE_DEFAULT);

                volumeElement = CreateSubFilesAndFolders(xmlDoc, volumeElement, volumeItemDir.FileSystemInfoItemList, Operation);
                volumeElement.AppendChild(volumeSourcePath);
                volumeElement.AppendChild(volumeDisplayName);
                rootElement.AppendChild(volumeElement);

                xmlDoc.AppendChild(rootElement);

                xmlDoc.Save(fileListXmlFullName);

            }
            catch (Exception)
            {
                // Any exception, including a missing folder or an empty path, gives false. Nothing
                // in this class has changed at that point.
                return false;
            }

            
            return true;
        }

        /// <summary>创建其中文件和文件夹的XML节点</summary>
        /// <param name="xmlDoc">xml文档</param>
        /// <param name="currentElement">当前节点</param>
        /// <param name="fileSystemInfoItemList">磁盘文件系统列表</param>
        /// <returns>创建后的XML节点</returns>
        private XmlElement CreateSubFilesAndFolders(XmlDocument xmlDoc, XmlElement currentElement, FileSystemInfoItems fileSystemInfoItemList, string Operation)
        {
            // Filtering applies only to Add lists. Remove lists keep every item, including those
            // IsMediaData would skip.
            foreach (FileSystemInfoItem item in fileSystemInfoItemList)
            {
                // Skipping a folder also skips its whole subtree, because the recursion below is
                // never reached for it.
                if ((Operation == FileListDataMgr.OPERATION_ADD) && (IsMediaData(item)))
                {
                    continue;
                }

                // 创建文件夹
                if (item is DirectoryInfoItem)
                {
                    DirectoryInfoItem directoryInfoItem = (DirectoryInfoItem)item;
                    XmlElement directoryElement = xmlDoc.CreateElement(FILELIST_FOLDERNODE);
                    XmlElement directorySourceName = xmlDoc.CreateElement(FILELISTATTR_DISPLAYNAME);
                    XmlElement directorySourcePath = xmlDoc.CreateElement(FILELISTATTR_SOURCENAME);
                    directorySourceName.InnerText = item.DisplayFileName;
                    directorySourcePath.InnerText = item.FileFullName;
                    // Recursion runs before the folder's own name elements are appended, so a
                    // Folder element lists its children first, then DisplayName and SourcePath.
                    directoryElement = CreateSubFilesAndFolders(xmlDoc, directoryElement, directoryInfoItem.FileSystemInfoItemList, Operation);
                    directoryElement.AppendChild(directorySourceName);
                    directoryElement.AppendChild(directorySourcePath);
                    currentElement.AppendChild(directoryElement);
                }
                // 创建文件
                else if (item is FileInfoItem)
                {
                    FileInfoItem fileInfoItem = (FileInfoItem)item;
                    XmlElement fileElement = xmlDoc.CreateElement(FILELIST_FILENODE);
                    XmlElement fileSourceName = xmlDoc.CreateElement(FILELISTATTR_DISPLAYNAME);
                    XmlElement fileSourcePath = xmlDoc.CreateElement(FILELISTATTR_SOURCENAME);
                    fileSourceName.InnerText = item.DisplayFileName;
                    fileSourcePath.InnerText = item.FileFullName;
                    fileElement.AppendChild(fileSourceName);
                    fileElement.AppendChild(fileSourcePath);
                    currentElement.AppendChild(fileElement);
                }
                // 其他
                else
                {
                    // Items that are neither DirectoryInfoItem nor FileInfoItem are dropped
                    // without notice.
                    continue;
                }
            }
            return currentElement;
        }

        /// <summary>根据设备盘符名称，获取要刻录的列表数据对象</summary>
        /// <param name="deviceDriverPath">设备盘符名称</param>
        /// <returns>要刻录的列表数据对象</returns>
        public DirectoryInfoItem GetFileListAsDriverPath(string deviceDriverPath, bool USBMode = false,string operation = FileListDataMgr.OPERATION_ADD)
        {
            // Any operation value other than Add is looked up in the Remove dictionary.
            string fileListXmlFullName;
            if (operation == FileListDataMgr.OPERATION_ADD)
            {
                fileListXmlFullName = GetFileListXmlNameAsDirverPath(deviceDriverPath);
            }
            else
            {
                fileListXmlFullName = GetFileRemoveListXmlNameAsDirverPath(deviceDriverPath);
            }
            
            // USB mode uses the fixed limit of 200; otherwise Util works out the limit from the
            // drive. The limit is passed down to every item loaded from the list.
            int fileNameMaxLength = (USBMode) ? FILE_NAME_LENGTH_USB_DEFAULT : Util.GetFileNameMaxLength(deviceDriverPath);
            if (fileListXmlFullName != null)
            {
                // Returns null when the recorded file is missing, cannot be parsed, or does not
                // hold exactly one Volume element.
                DirectoryInfoItem volumeInfoItem = LoadFileListFromXML(fileListXmlFullName, fileNameMaxLength, operation);

                return volumeInfoItem;
            }
            else
            {

                // With no recorded list, the method returns a new, empty tree. In USB mode it is
                // named after the drive path. Otherwise it is named with the current month name in
                // the current culture plus the day number, and it gets the drive's icon.
                if (USBMode) {
                    DirectoryInfoItem dii = new DirectoryInfoItem(deviceDriverPath, fileNameMaxLength);
                    dii.DisplayFileName = deviceDriverPath;
                    dii.InvalidFileCountDifference = 0;
                    return dii;
                }
                else {
                    
                    string cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
                    string discMonth = DateTime.Now.ToString("MMMM", new System.Globalization.CultureInfo(cultureName));
                    string discDay = DateTime.Now.Day.ToString();
                    DirectoryInfoItem dii = new DirectoryInfoItem(discMonth + " " + discDay, fileNameMaxLength);
                    // The icon is looked up for the drive root, for example "E:" for the drive
                    // path "E".
                    dii.SmallIcon = Util.GetBitmapSourceAsFileFullName(deviceDriverPath + ":");
                    return dii;
                
                
                }
                
            }
        }

        /// <summary>获取数据文件或数据删除文件</summary>
        /// <param name="deviceDriverPath">设备盘符</param>
        /// <returns>数据文件或数据删除文件全名</returns>
        public string GetFileListXmlNameAsDirverPath(string deviceDriverPath)
        {
            // Returns the recorded Add list path, or null when the drive has none. Keys compare
            // case-sensitively, so "e" and "E" are different drives.
            string tEmpDriverPath;
            if (_fileListxmlNamesDic != null)
            {
                if (_fileListxmlNamesDic.ContainsKey(deviceDriverPath))
                {
                    if (_fileListxmlNamesDic.TryGetValue(deviceDriverPath, out tEmpDriverPath))
                    {
                        return _fileListxmlNamesDic[deviceDriverPath];
                    }
                }
            }
            return null;
        }

        /// <summary>获取数据文件或数据删除文件</summary>
        /// <param name="deviceDriverPath">设备盘符</param>
        /// <returns>数据文件或数据删除文件全名</returns>
        public string GetFileRemoveListXmlNameAsDirverPath(string deviceDriverPath)
        {
            // Same lookup as above, made against the Remove dictionary.
            string tEmpDriverPath;
            if (_fileRemoveListxmlNamesDic != null)
            {
                if (_fileRemoveListxmlNamesDic.ContainsKey(deviceDriverPath))
                {
                    if (_fileRemoveListxmlNamesDic.TryGetValue(deviceDriverPath, out tEmpDriverPath))
                    {
                        return tEmpDriverPath;
                    }
                }
            }
            return null;
        }


        #endregion

        #region private method

        /// <summary>
        /// 加载文件列表
        /// </summary>
        /// <param name="fileListXmlFullName">文件列表数据保存文件名全名</param>
        /// <param name="fileNameMaxLength">文件名或文件夹名最大长度，ISO:64 UDF:251</param>
        /// <returns>文件列表数据对象</returns>
        private DirectoryInfoItem LoadFileListFromXML(string fileListXmlFullName, int fileNameMaxLength, string  Operation = "Add")
        {
            // A missing or unparsable file gives null from LoadXmlDocAsFileFullName, and therefore
            // null from this method.
            XmlDocument xmlDoc = LoadXmlDocAsFileFullName(fileListXmlFullName);
            if (xmlDoc != null)
            {

                DirectoryInfoItem volumeInfoItem = null;

                XmlElement xmlRootNode = xmlDoc.DocumentElement;
                if (xmlRootNode != null)
                {
                    XmlNodeList xmlNodeList = xmlRootNode.GetElementsByTagName(FILELIST_VOLUMENODE);
                    // GetElementsByTagName searches all descendants, so exactly one Volume element
                    // anywhere in the document is required. With zero or several, volumeInfoItem
                    // stays null.
                    if (xmlNodeList.Count == 1)
                    {
                        XmlElement xmlElementDrive = (XmlElement)xmlNodeList[0];
                        // SelectSingleNode with a plain name finds direct children only. A missing
                        // SourcePath or DisplayName leads to a NullReferenceException on
                        // InnerText, which this method does not catch.
                        XmlNode xmlNodeSourceName = xmlElementDrive.SelectSingleNode(FILELISTATTR_SOURCENAME);
                        XmlNode xmlNodeDisplayName = xmlElementDrive.SelectSingleNode(FILELISTATTR_DISPLAYNAME);
                        string sourceFileFullName = xmlNodeSourceName.InnerText;
                        string displayFileName = xmlNodeDisplayName.InnerText;
                        volumeInfoItem = new DirectoryInfoItem(sourceFileFullName, fileNameMaxLength);
                        volumeInfoItem.DisplayFileName = displayFileName;
                        volumeInfoItem.InvalidFileCountDifference = 0;
                        // The child loader also sets InvalidNameFileCount and the invalid flag on
                        // the volume item it receives, so those are final once this call returns.
                        volumeInfoItem.FileSystemInfoItemList = LoadFilesAndFoldersAsXmlElement(xmlElementDrive, volumeInfoItem, Operation);
                    }
                }

                return volumeInfoItem;
            }

            return null;

        }


        /// <summary>
        /// 加载列表文件与文件夹
        /// </summary>
        /// <param name="currentElement">XML结点</param>
        /// <param name="parent">上一层的文件列表</param>
        /// <returns>文件列表中每一个数据的对象</returns>
        private FileSystemInfoItems LoadFilesAndFoldersAsXmlElement(XmlElement currentElement, DirectoryInfoItem parent, string operation = "Add")
        {
            // Builds one level of the tree. Each folder recurses into its own element, and the
            // invalid-name counts are summed on the way back up.
            FileSystemInfoItems items = new FileSystemInfoItems();
            XmlNodeList childElements = currentElement.ChildNodes;

            long subInvalidNameFileCount = 0;
            
            // foreach casts every child node to XmlElement, so a comment or text node directly
            // under a Volume or Folder element throws here. SourcePath and DisplayName children
            // match neither branch and are ignored.
            foreach (XmlElement element in childElements)
            {
                if (element.Name == FILELIST_FOLDERNODE)
                {

                   

                    DirectoryInfoItem directoryItem = null;

                    XmlNode xmlNodeSourcePath = element.SelectSingleNode(FILELISTATTR_SOURCENAME);
                    XmlNode xmlNodeDisplayName = element.SelectSingleNode(FILELISTATTR_DISPLAYNAME);
                    string sourceFullPath = xmlNodeSourcePath.InnerText;
                    // An empty DisplayName falls back to the full source path.
                    string displayName = (xmlNodeDisplayName.InnerText != string.Empty) ? xmlNodeDisplayName.InnerText : sourceFullPath;

                    // For Add, a folder missing on disk is dropped together with its subtree. The
                    // item is rebuilt from the DirectoryInfo, and its display name is restored
                    // from the file.
                    if ((operation == FileListDataMgr.OPERATION_ADD) && (Directory.Exists(sourceFullPath)))            //操作类型为新增
                    {
                        DirectoryInfo dir = new DirectoryInfo(sourceFullPath);
                        directoryItem = new DirectoryInfoItem(dir, parent.FileNameMaxLength);
                        directoryItem.DisplayFileName = displayName;
                    }
                    else if (operation == FileListDataMgr.OPERATION_REMOVE)     //操作类型为删除
                    {
                        // For Remove, nothing is checked on disk. The name-only constructor is
                        // used and the stored path is put into FileFullName. With any other
                        // operation, neither branch runs, and no folder or file is loaded.
                        directoryItem = new DirectoryInfoItem(displayName, parent.FileNameMaxLength);
                        directoryItem.FileFullName = sourceFullPath;
                    }

                    if (directoryItem != null)
                    {
                        // The recursion replaces any child list the constructor built with the one
                        // read from the XML. It also sets this folder's InvalidNameFileCount, so
                        // the sum two lines below sees the final value.
                        directoryItem.FileSystemInfoItemList = LoadFilesAndFoldersAsXmlElement(element, directoryItem, operation);
                        items.Add(directoryItem);
                        // The folder is linked to its parent after its own children were linked to
                        // it inside the recursive call.
                        directoryItem.ParentDirectory = parent;
                        directoryItem.InvalidFileCountDifference = 0;
                        subInvalidNameFileCount += directoryItem.InvalidNameFileCount;
                    }
                }
                else if (element.Name == FILELIST_FILENODE)
                {
                    FileInfoItem fileItem = null;

                    XmlNode xmlNodeSourcePath = element.SelectSingleNode(FILELISTATTR_SOURCENAME);
                    XmlNode xmlNodeDisplayName = element.SelectSingleNode(FILELISTATTR_DISPLAYNAME);
                    string sourceFullPath = xmlNodeSourcePath.InnerText;
                    string displayName = (xmlNodeDisplayName.InnerText != string.Empty) ? xmlNodeDisplayName.InnerText : sourceFullPath;

                    if ((operation == FileListDataMgr.OPERATION_ADD) && (File.Exists(sourceFullPath)))            //操作类型为新增
                    {
                        FileInfo fileInfo = new FileInfo(sourceFullPath);
                        fileItem = new FileInfoItem(fileInfo, parent.FileNameMaxLength);
                        fileItem.DisplayFileName = displayName;
                    }
                    else if (operation == FileListDataMgr.OPERATION_REMOVE)     //操作类型为删除
                    {
                        fileItem = new FileInfoItem(displayName, parent.FileNameMaxLength);
                        fileItem.FileFullName = sourceFullPath;
                    }

                    if (fileItem != null)
                    {
                        fileItem.ParentDirectory = parent;
                        fileItem.InvalidFileCountDifference = 0;
                        // Each file with an invalid name adds one to the running count. Valid
                        // files are flagged false explicitly.
                        if (fileItem.IsInvalidName)
                        {
                            fileItem.setInvalidFileType(true);
                            subInvalidNameFileCount++;
                        }
                        else
                        {
                            fileItem.setInvalidFileType(false);
                        }

                        items.Add(fileItem);
                    }
                }
            }

            // A folder's count is 1 if its own name is invalid, plus the totals of its subtree. A
            // valid folder holding two invalid files and a subfolder whose count is 1 gets 0 + 2 +
            // 1 = 3, and is flagged invalid.
            parent.InvalidNameFileCount = (parent.IsInvalidName ? 1 : 0) + subInvalidNameFileCount;
            parent.setInvalidFileType(parent.InvalidNameFileCount > 0 ? true : false);
         
            return items;
        }

        /// <summary>加载数据文件列表文件名结果</summary>
        private void LoadFileListXMLNames()
        {
            // Both dictionaries are created before the index is read, so they are empty, never
            // null, when no index exists.
            _fileListxmlNamesDic = new Dictionary<string, string>();
            _fileRemoveListxmlNamesDic = new Dictionary<string, string>();
            XmlDocument xmlDoc = LoadJobFileDoc();
            if (xmlDoc != null)
            {
                XmlElement xmlRootNode = xmlDoc.DocumentElement;
                if (xmlRootNode != null)
                {
                    XmlNodeList xmlNodeList_drivers = xmlRootNode.GetElementsByTagName(driverPathName);


                    foreach (XmlNode xmlNodeDevice in xmlNodeList_drivers)
                    {
                        // A DriverPath entry missing Name, SourcePath or Operation makes
                        // SelectSingleNode return null and the InnerText access throw. Nothing
                        // here catches it, so the constructor and GetFileListDataMgrInstance throw
                        // too.
                        string tDriverPath = xmlNodeDevice.SelectSingleNode(FileListDataMgr.JOBFILE_DRIVERPATHATTR_DRIVERNAME).InnerText;
                        if (tDriverPath != null)
                        {
                            string tFileListXmlFullname = xmlNodeDevice.SelectSingleNode(FileListDataMgr.JOBFILE_DRIVERPATHELE_FILELISTXMLFULLNAMENODE).InnerText;
                            string tOperation = xmlNodeDevice.SelectSingleNode(FileListDataMgr.JOBFILE_DRIVERPATHELE_OPERATION).InnerText;   //操作类型，Add新增，Remove删除

                            if (tOperation == OPERATION_ADD)
                            {
                                // When the index holds several entries for one drive and
                                // operation, the first in document order wins.
                                if (!_fileListxmlNamesDic.ContainsKey(tDriverPath))
                                {
                                    _fileListxmlNamesDic.Add(tDriverPath, tFileListXmlFullname);
                                }
                            }
                            else if (tOperation == OPERATION_REMOVE)
                            {
                                if (!_fileRemoveListxmlNamesDic.ContainsKey(tDriverPath))
                                {
                                    _fileRemoveListxmlNamesDic.Add(tDriverPath, tFileListXmlFullname);
                                }
                            }
                        }
                    
                    }
                }
            }
        
        }

        /// <summary>加载序列文件</summary>
        /// <returns>序列文件XML</returns>
        private XmlDocument LoadJobFileDoc()
        {

            // Creates the jobdata folder if it is missing, which the later saves of list files and
            // the index depend on.
            string jobDirectPath = Util.GetAppDataPath() + FileListDataMgr.jobDirectPath;
            if (!Directory.Exists(jobDirectPath))
            {
                Directory.CreateDirectory(jobDirectPath);
            }
            
            //序列文件
            string jobFileName = jobDirectPath + FileListDataMgr.jobFileName;
            // Returns null when jobfile.xml is absent or cannot be parsed.
            return LoadXmlDocAsFileFullName(jobFileName);
        }

        /// <summary>创建序列文件</summary>
        /// <returns>序列文件XML</returns>
        private XmlDocument CreateJobFileDoc()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlRootNode = xmlDoc.CreateElement(JOBFILE_ROOTNODE);
            xmlDoc.AppendChild(xmlRootNode);

            return xmlDoc;
        }

        /// <summary>以文件全名的方式加载XML文件（不建议直接使用）</summary>
        /// <param name="fileFullName">文件全名</param>
        /// <returns>XML文档格式</returns>
        private XmlDocument LoadXmlDocAsFileFullName(string fileFullName)
        {
            // Returns null when the file is absent, before any parsing is tried.
            if (File.Exists(fileFullName) == false)
            {
                return null;
            }

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With XmlResolver set to null, external DTDs and entities are not fetched during
                // the load.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(fileFullName);
                return xmlDoc;
            }
            catch (Exception)
            {
                // Parse and IO errors give null, just like a missing file, so callers cannot tell
                // the cases apart. SaveFileListXmlName then starts a fresh index, which replaces
                // the unreadable file when saved.
                return null;
            }
        }
        
        /// <summary>
        /// Creates the jobdata folder when it is missing. Returns false only when that creation
        /// throws, and true otherwise.
        /// </summary>
        private bool IsJobDataFolderExist()
        {
            string jobDirectPath = Util.GetAppDataPath() + FileListDataMgr.jobDirectPath;
            if (!Directory.Exists(jobDirectPath))
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(jobDirectPath);
                    di.Create();
                }
                catch (Exception)
                {
                    return false;
                }

                
            } 

            return true;
        }

        #endregion
    }
}
