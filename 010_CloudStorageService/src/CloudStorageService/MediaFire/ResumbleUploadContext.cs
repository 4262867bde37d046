/*
 * Tracks the progress of a resumable upload that is split into fixed-size units, using a bitmap of
 * finished units. The constructor takes the first unset bit as the current unit and counts the set
 * bits. NextUnitId marks the current unit done and moves to the next unset one. Byte offsets are
 * unit counts multiplied by the unit length. A current id equal to UnitCount means no unit
 * remains.
 */
using System.Collections;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Web;

 
namespace CloudStorageService.MediaFire
{
    internal class ResumbleUploadContext
    {
       
        /// <summary>
        /// BitArray(int[]) takes 32 bits from each int, so the loops index past its length when
        /// bitmap holds fewer than unitCount bits. Example: bitmap {5} (binary 101) with unitCount
        /// 3 gives current unit 1 and finished count 2.
        /// </summary>
        public ResumbleUploadContext(string uploadUrl, string fileName, string fileHash, long resumbleLength, long unitCount, int[] bitmap)
        {
            _uploadUrl = uploadUrl;
            _uploadFileName = fileName;
            _uploadFileHash = fileHash;
            _resumbleLength = resumbleLength;
            _unitCount = unitCount;
            // When every bit is set, the loop finds nothing and this sentinel stays, meaning no
            // unit is left.
            _currentUnitId = _unitCount;
            _uploadBitMap = new BitArray(bitmap);
            for (int i = 0; i < unitCount; i++)
            {
                if (!_uploadBitMap[i])
                {
                    _currentUnitId = i;
                    break;
                }
            }
            _finishedCount = 0;
            for (int i = 0; i < unitCount; i++)
            {
                if (_uploadBitMap[i])
                {
                    _finishedCount++;
                }
            }
        }

        internal string UploadURL
        {
            get
            {
                return _uploadUrl;
            }
        }

        internal string UploadFileName
        {
            get
            {
                return _uploadFileName;
            }
        }

        internal string UploadFileHash
        {
            get
            {
                return _uploadFileHash;
            }
        }

        internal long ResumbleLength
        {
            get
            {
                return _resumbleLength;
            }
        }

        internal long UnitCount
        {
            get
            {
                return _unitCount;
            }
        }

        internal long CurrentTotalLength
        {
            get
            {
                // This is the start offset of the current unit; for example, unit 1 with a length
                // of 1024 starts at 1024.
                return _currentUnitId * _resumbleLength;
            }
        }

        internal long FinishedTotalLength
        {
            get
            {
                return _finishedCount * _resumbleLength;
            }
        }

        internal long CurrentUnitId
        {
            get
            {
                return _currentUnitId;
            }
        }

        internal void NextUnitId()
        {
            _uploadBitMap.Set((int)_currentUnitId, true);
            _currentUnitId = _unitCount;
            for (int i = 0; i < _unitCount; i++)
            {
                if (!_uploadBitMap[i])
                {
                    _currentUnitId = i;
                    break;
                }
            }
            // _finishedCount rises only when another unset unit is found, so marking the last
            // remaining unit leaves it unchanged.
            if (_currentUnitId != _unitCount)
            {
                _finishedCount++;
            }
        }

        private readonly string _uploadUrl;
        private readonly string _uploadFileName;
        private readonly string _uploadFileHash;
        private readonly long _resumbleLength;
        private readonly long _unitCount;
        private long _finishedCount;
        /// <summary>
        /// Bit i set means unit i is uploaded; only NextUnitId changes it after construction.
        /// </summary>
        private BitArray _uploadBitMap;
        private long _currentUnitId;
    }
}
