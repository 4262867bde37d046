using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace QuaneMex.Global.Controls
{
    /// <summary>
    /// Reads the compilation editor's index of file lists, jobdata\jobfile.xml in the app data
    /// folder: a Root with one DriverPath element (Name, SourcePath, Operation) per drive and
    /// operation. Each instance reads it once, when it is made.
    /// </summary>
    public class FileListDataMgr
    {
        private const string jobFilePath = "\\jobdata\\jobfile.xml";
        private const string OPERATION_ADD = "Add";

        /// <summary>
        /// Drive path to its Add list file; the first entry for a drive wins.
        /// </summary>
        private Dictionary<string, string> _fileListxmlNamesDic = new Dictionary<string, string>();

        public FileListDataMgr()
        {
            string jobFileName = Utils.GetAppDataPath() + jobFilePath;
            if (!File.Exists(jobFileName))
            {
                return;
            }
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(jobFileName);
            }
            catch (System.Exception)
            {
                return;
            }
            foreach (XmlNode xmlNodeDevice in xmlDoc.DocumentElement.GetElementsByTagName("DriverPath"))
            {
                string driverPath = xmlNodeDevice.SelectSingleNode("Name").InnerText;
                if (xmlNodeDevice.SelectSingleNode("Operation").InnerText == OPERATION_ADD
                    && !_fileListxmlNamesDic.ContainsKey(driverPath))
                {
                    _fileListxmlNamesDic.Add(driverPath, xmlNodeDevice.SelectSingleNode("SourcePath").InnerText);
                }
            }
        }

        /// <summary>
        /// The file list to burn from the drive, or null when the editor has none for it.
        /// </summary>
        public string GetFileListXmlNameAsDirverPath(string deviceDriverPath)
        {
            string fileListXmlFullName;
            return _fileListxmlNamesDic.TryGetValue(deviceDriverPath, out fileListXmlFullName) ? fileListXmlFullName : null;
        }
    }
}
