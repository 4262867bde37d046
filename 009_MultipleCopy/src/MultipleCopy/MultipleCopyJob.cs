/*
 * Describes one copy job: a source drive, target drives, two file paths, a count and a per-slot
 * burn or copy tally. The class is plain state with no validation; other code fills and reads it.
 */
using System.Collections.Generic;

namespace MultipleCopy
{
    public class MultipleCopyJob
    {
        #region field
        private int _count;

        private string _sourceDriver;

        private List<string> _targetDriverList;

        private string _giFilePath;

        private string _jobFilePath;

        private int[] _burnOrCopyCountList;
        #endregion

        #region property
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        public string SourceDriver
        {
            get { return _sourceDriver; }
            set { _sourceDriver = value; }
        }

        public List<string> TargetDriverList
        {
            get { return _targetDriverList; }
            set { _targetDriverList = value; }
        }

        public string GiFilePath
        {
            get { return _giFilePath; }
            set { _giFilePath = value; }
        }

        public string JobFilePath
        {
            get { return _jobFilePath; }
            set { _jobFilePath = value; }
        }

        public int[] BurnOrCopyCountList
        {
            get { return _burnOrCopyCountList; }
            set { _burnOrCopyCountList = value; }
        }
        #endregion

        public MultipleCopyJob()
        {
            Count = 0;
            TargetDriverList = new List<string>();
            // The array has a fixed 26 slots, all zero at start, so valid indexes run from 0 to 25
            // and any other index throws IndexOutOfRangeException. Assigning BurnOrCopyCountList
            // can replace it with an array of another length.
            _burnOrCopyCountList = new int[26];
        }
    }
}
