/*
 * Holds the settings for one burn job as plain mutable state: burn count, source file, password,
 * target devices and whether the default password is in use. No member checks or derives values;
 * callers fill and read them.
 */
using System.Collections.Generic;

namespace MultipleCopy
{
    public class MultipleBurnJob
    {
        #region field
        private int _burnCount;
        private string _filePath;
        private string _password;
        private List<string> _targetDevices;
        private bool _defaultPasswordUsed;
        #endregion // field

        public MultipleBurnJob()
        {
            // Starts with an empty device list so callers can Add without a null check; the setter
            // can still replace it, even with null.
            _targetDevices = new List<string>();
            _defaultPasswordUsed = false;
        }

        #region property
        public int BurnCount
        {
            get { return _burnCount; }
            set { _burnCount = value; }
        }
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }
        public List<string> TargetDevices
        {
            get { return _targetDevices; }
            set { _targetDevices = value; }
        }
        public bool IsDefaultPasswordUsed
        {
            get { return _defaultPasswordUsed; }
            set { _defaultPasswordUsed = value; }
        }
        #endregion // property
    }
}
