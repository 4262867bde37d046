/*
 * Turns burn and copy requests into job files and delivers each one to a drive's burner window
 * with Win32 messages. The public Do… methods store the source path, password and disc settings in
 * fields, then call the Send… methods. Each Send… method builds a MultipleBurnerJob through a
 * create… helper, has JobGenerator write it to a file, and passes that file's path to the window
 * with WM_COPYDATA. A disc copy is split over two calls: DoCopyJobs sends the source drive a job
 * that reads the disc into an image file and notifies the target windows, and DoCopytoDisc later
 * sends each target a job that writes that image.
 */
namespace QuaneMex.Global.Controls
{
    using MultipleCopy;
    using QuaneMex.Tools;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml;

    /// <summary>
    /// Builds job files for burner windows and hands each one its job over window messages. Each
    /// drive's window is found by class "QuaneMex" and a title built from its drive letter. Copy
    /// counts are kept per drive letter, A to Z.
    /// </summary>
    internal class MultipleBurnerMessageManager
    {
        public const int BURN_OR_COPY_CAMCEL = 0xc9;
        public const int BURN_OR_COPY_FAILURE = 0xca;
        public const int BURN_SUCCESS = 200;
        public const int COPY_DISC_TO_GI_SUCCESS = 0xcc;
        public const int COPY_GI_TO_DISC_SUCCESS = 0xcb;
        private const string COPY_GI_TO_DISC_DISC_FORMAT = "discformat";
        private const string COPY_GI_TO_DISC_DISC_TYPE = "disctype";
        public const int DEMO_BURN = 0x6f;
        public const int DEMO_COPY = 0x70;
        private const int MULTIPLE_BURN_COMMAND = 0x2b67;
        public const int MULTIPLE_COPY_TARGET_COMMAND = 0x2eec;
        private const string QUANEMEX_PROCESS_NAME = "QuaneMex";
        public const int WM_COPYDATA = 0x4a;

        private int discBurnOrCopyTotalNumber;
        /// <summary>
        /// Image path used as the source of write-to-disc jobs. SendDiscToGICommand sets it from
        /// the read job's SOURCE, and DoCopytoDisc sets it from the job's GiFilePath.
        /// </summary>
        private string discToGIFilePath;
        private string burnJobFilePath;
        private string burnJobSourceFilePath;
        private string burnJobSourcePassword;
        private string copyDiscToGiJobFilePath;
        private string copyGIToDiscFilePath;
        private int burnJobHasDefaultPassword;
        private JobGenerator jobGeneratorInstance;
        /// <summary>
        /// Disc type given to the next read-to-image job. SendGiToDiscCommand copies _discType into
        /// it, so until one write job has been sent it holds the int default 0.
        /// </summary>
        private int _srcDiscType;
        /// <summary>
        /// _discFormat and _discType come from the "discformat" and "disctype" elements of the job
        /// file in DoCopytoDisc, and are -1 when the file, element or number is missing.
        /// </summary>
        private int _discFormat;
        private int _discType;
        /// <summary>
        /// Targets whose window accepted a write-to-disc job in the last DoCopytoDisc call. It is
        /// replaced with a new list, not appended to.
        /// </summary>
        private List<string> _copyGIToDiscDevices;
        /// <summary>
        /// One count per drive letter, from index 0 for A to 25 for Z. The setter accepts any
        /// array, but a lookup by letter needs an entry at that letter's index.
        /// </summary>
        private int[] _burnOrCopyCountList;

        [DllImport("user32.dll", CharSet=CharSet.Auto, EntryPoint="SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
        [DllImport("user32.dll", EntryPoint="PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, int lParam);
        [DllImport("user32.dll", SetLastError=true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public int DiscBurnOrCopyNumber
        {
            get => 
                this.discBurnOrCopyTotalNumber;
            set => 
                this.discBurnOrCopyTotalNumber = value;
        }

        public List<string> CopyGIToDiscDevices =>
            this._copyGIToDiscDevices;

        public string DiscToGIFilePath =>
            this.discToGIFilePath;

        public string CopyDiscToGiJobFilePath =>
            this.copyDiscToGiJobFilePath;

        public int[] BurnOrCopyCountList
        {
            get => 
                this._burnOrCopyCountList;
            set => 
                this._burnOrCopyCountList = value;
        }

        public MultipleBurnerMessageManager()
        {
            this.jobGeneratorInstance = new JobGenerator();
            this._copyGIToDiscDevices = new List<string>();
            // 0x1a is 26, one slot per letter A to Z.
            this._burnOrCopyCountList = new int[0x1a];
            Array.Clear(this._burnOrCopyCountList, 0, this._burnOrCopyCountList.Length);
        }

        /// <summary>
        /// Reads burnJobSourceFilePath, so the caller must store the source path before building
        /// the job.
        /// </summary>
        private MultipleBurnerJob createBurnISOJob(string targetDevice, int burnNumber) => 
            new MultipleBurnerJob { 
                DISCTOGI = 0,
                TYPE = "burn",
                DISCTYPE = 15,
                BurnNumber = burnNumber,
                SOURCE = this.burnJobSourceFilePath,
                Path = targetDevice
            };

        private MultipleBurnerJob createBurnJob(string targetDevice, int burnNumber) => 
            new MultipleBurnerJob { 
                DISCTOGI = 0,
                TYPE = "burn",
                DISCTYPE = 15,
                BurnNumber = burnNumber,
                SOURCE = this.burnJobSourceFilePath,
                Path = targetDevice
            };

        /// <summary>
        /// Read-to-image job: DISCTOGI is 1, and SOURCE is a file name JobGenerator derives from
        /// the device. SendDiscToGICommand then keeps that name as the image path.
        /// </summary>
        private MultipleBurnerJob createDiscToGIJob(string tagetDevice, int burnNumber, int type) => 
            new MultipleBurnerJob { 
                DISCTOGI = 1,
                TYPE = "copy",
                DISCTYPE = type,
                BurnNumber = burnNumber,
                SOURCE = this.jobGeneratorInstance.generateDiscToGIFileName(tagetDevice),
                Path = tagetDevice
            };

        /// <summary>
        /// Write job that takes discToGIFilePath as its source and carries _discFormat and the
        /// source drive, so both fields must be set first.
        /// </summary>
        private MultipleBurnerJob createGiTODiscJob(string sourceDevice, string targetDevice, int burnNumber, int type) => 
            new MultipleBurnerJob { 
                DISCTOGI = 0,
                TYPE = "copy",
                DISCTYPE = type,
                BurnNumber = burnNumber,
                SOURCE = this.discToGIFilePath,
                Format = this._discFormat,
                Path = targetDevice,
                SourceDrive = sourceDevice
            };

        /// <summary>
        /// Drive-to-drive copy job with BurnNumber 1 and no disc type or format set.
        /// </summary>
        private MultipleBurnerJob createLocalCopyJob(string sourceDevice, string targetDevice, int burnNumber) => 
            new MultipleBurnerJob { 
                SourceDrive = sourceDevice,
                Path = targetDevice,
                TYPE = "copy",
                BurnNumber = 1
            };

        /// <summary>
        /// Only the first target is sent the job. Every other target becomes bit (letter − 'A') of
        /// a mask: for targets C, D and F, D gives 1&lt;&lt;3 = 8 and F gives 1&lt;&lt;5 = 32, so C
        /// gets flags 40. Each other target is first sent its copy count. A null FilePath does
        /// nothing.
        /// </summary>
        public void DoCommandBurnJobs(MultipleCopy.MultipleBurnJob job)
        {
            if (job.FilePath != null)
            {
                int count = job.TargetDevices.Count;
                this.burnJobSourceFilePath = job.FilePath;
                this.burnJobSourcePassword = job.Password;
                this.burnJobHasDefaultPassword = job.IsDefaultPasswordUsed ? 1 : 0;
                int targetDeviceFlags = 0;
                // Starts at 1 because index 0 is the device that receives the job itself.
                for (int i = 1; i < count; i++)
                {
                    int deviceFlag = 1 << (job.TargetDevices[i][0] - 'A');
                    targetDeviceFlags |= deviceFlag;
                    this.SendBurnOrCopyCount(job.TargetDevices[i]);
                }
                this.SendMultipleBurnCommand(job.TargetDevices[0], targetDeviceFlags, 1);
            }
        }

        /// <summary>
        /// Same mask as DoCommandBurnJobs, but without the FilePath null check and without sending
        /// per-device counts.
        /// </summary>
        public void DoCommandLocalBurnJobs(MultipleCopy.MultipleBurnJob job)
        {
            int count = job.TargetDevices.Count;
            this.burnJobSourceFilePath = job.FilePath;
            this.burnJobSourcePassword = job.Password;
            this.burnJobHasDefaultPassword = job.IsDefaultPasswordUsed ? 1 : 0;
            int targetDeviceFlags = 0;
            for (int i = 1; i < count; i++)
            {
                int deviceFlag = 1 << (job.TargetDevices[i][0] - 'A');
                targetDeviceFlags |= deviceFlag;
            }
            this.SendMultipleBurnCommand(job.TargetDevices[0], targetDeviceFlags, 1);
        }

        /// <summary>
        /// Sends every target its own copy job from sourceDevice, each with number 1.
        /// </summary>
        public void DoCommandLocalCopyJobs(string sourceDevice, MultipleCopy.MultipleBurnJob job)
        {
            int count = job.TargetDevices.Count;
            for (int i = 0; i < count; i++)
            {
                this.SendMultipleCopyCommand(sourceDevice, job.TargetDevices[i], 1);
            }
        }

        /// <summary>
        /// Stores the targets' per-letter counts in the job, in list order, for DoCopytoDisc to
        /// pair by index. It then sends the source drive the read job with number 1 and posts the
        /// copy-target notification to every target.
        /// </summary>
        public void DoCopyJobs(MultipleCopy.MultipleCopyJob job)
        {
            if (job.SourceDriver != null)
            {
                job.BurnOrCopyCountList = this.AllocCountList(job.TargetDriverList);
                int burnNumber = 1;
                this.SendDiscToGICommand(job.SourceDriver, burnNumber);
                this.SendMultipleCopyTargetCommand(job.TargetDriverList);
            }
        }

        public void DoCopytoDisc(MultipleCopy.MultipleCopyJob job)
        {
            if (job.TargetDriverList.Count > 0)
            {
                List<string> list = new List<string>();
                int[] burnOrCopyCountList = job.BurnOrCopyCountList;
                // Both values are read before the file is deleted, because ReadDiscFormat returns
                // -1 for a missing file.
                this._discFormat = this.ReadDiscFormat(job.JobFilePath, "discformat");
                this._discType = this.ReadDiscFormat(job.JobFilePath, "disctype");
                if (File.Exists(job.JobFilePath))
                {
                    File.Delete(job.JobFilePath);
                }
                this.discToGIFilePath = job.GiFilePath;
                // Counts pair with TargetDriverList by index, as AllocCountList built them. An
                // array shorter than the list throws IndexOutOfRangeException.
                for (int i = 0; i < job.TargetDriverList.Count; i++)
                {
                    string targetDevice = job.TargetDriverList[i];
                    int count = burnOrCopyCountList[i];
                    // Keeps only targets whose window was found.
                    if (this.SendGiToDiscCommand(job.SourceDriver, targetDevice, count))
                    {
                        list.Add(targetDevice);
                    }
                }
                this._copyGIToDiscDevices = list;
            }
        }

        /// <summary>
        /// Looks up every target's count before the loop, then sends each target its own ISO burn
        /// job carrying that count.
        /// </summary>
        public void DoISOBurnJobs(MultipleCopy.MultipleBurnJob job)
        {
            if (job.FilePath != null)
            {
                int count = job.TargetDevices.Count;
                int[] burnOrCopyCountList = this.AllocCountList(job.TargetDevices);
                this.burnJobSourceFilePath = job.FilePath;
                for (int i = 0; i < count; i++)
                {
                    this.SendMultipleBurnISOCommand(job.TargetDevices[i], burnOrCopyCountList[i]);
                }
            }
        }

        /// <summary>
        /// Maps each drive string to the count at its first letter, for example "E:" to index 4. A
        /// lowercase or non-letter first character falls outside 0–25 and throws. An empty list
        /// returns an empty array.
        /// </summary>
        private int[] AllocCountList(List<string> targetDriverList)
        {
            int count = Enumerable.Count<string>(targetDriverList);
            int[] countList = new int[count];
            if (count != 0)
            {
                for (int i = 0; i < count; i++)
                {
                    int index = targetDriverList[i][0] - 'A';
                    countList[i] = this._burnOrCopyCountList[index];
                }
            }
            return countList;
        }

        /// <summary>
        /// For example, "D" gives the title "QuaneMex D:", which must match the burner window's
        /// title exactly.
        /// </summary>
        private string buildWindowTitle(string targetDevice) => 
            ("QuaneMex " + targetDevice + ":");

        /// <summary>
        /// Looks for a window of class "QuaneMex" with the title built for the drive, and returns
        /// IntPtr.Zero when none matches.
        /// </summary>
        private IntPtr FindTargetDeviceHandle(string targetDevice) => 
            FindWindow("QuaneMex", this.buildWindowTitle(targetDevice));

        /// <summary>
        /// Returns the integer text of the child element `name` under the root. It returns -1 when
        /// the file or element is missing or when loading or parsing throws.
        /// </summary>
        private int ReadDiscFormat(string path, string name)
        {
            int value = -1;
            if (File.Exists(path))
            {
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(path);
                    XmlElement documentElement = document.DocumentElement;
                    XmlNode node = documentElement.SelectSingleNode(name);
                    if (node != null)
                    {
                        value = int.Parse(node.InnerText);
                    }
                }
                catch
                {
                    return value;
                }
            }
            return value;
        }

        /// <summary>
        /// Sends the path as a null-terminated UTF-16 string in WM_COPYDATA, with dwData 0x2b67,
        /// the MULTIPLE_BURN_COMMAND value. SendMessage waits until the window has handled the
        /// message, so the buffer is freed only afterwards. Returns true whenever the window is
        /// found, whatever the reply.
        /// </summary>
        public bool SendCommand(string targetDevice, string jobFilePath)
        {
            bool flag = false;
            IntPtr hWnd = this.FindTargetDeviceHandle(targetDevice);
            if (hWnd != IntPtr.Zero)
            {
                COPYDATASTRUCT lParam = COPYDATASTRUCT.CreateForString(0x2b67, jobFilePath);
                SendMessage(hWnd, 0x4a, IntPtr.Zero, ref lParam);
                lParam.Dispose();
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Sends the drive letter's count as wParam and the drive string as copy data, using the
        /// message number in MainWindow._nMsgDeviceBurnOrCopyNumberChange. If no window is found
        /// nothing is sent, but the buffer is still freed.
        /// </summary>
        public void SendBurnOrCopyCount(string targetDevice)
        {
            IntPtr hWnd = this.FindTargetDeviceHandle(targetDevice);
            // Indexes by letter before the window check, so an out-of-range letter throws even
            // when no window exists.
            int count = this.BurnOrCopyCountList[targetDevice[0] - 'A'];
            IntPtr wParam = (IntPtr) count;
            COPYDATASTRUCT lParam = COPYDATASTRUCT.CreateForString(0x2b67, targetDevice);
            if (hWnd != IntPtr.Zero)
            {
                SendMessage(hWnd, Convert.ToUInt32(MainWindow._nMsgDeviceBurnOrCopyNumberChange), wParam, ref lParam);
            }
            lParam.Dispose();
        }

        /// <summary>
        /// Stores the image path and the job file path, which DiscToGIFilePath and
        /// CopyDiscToGiJobFilePath expose after the call.
        /// </summary>
        public void SendDiscToGICommand(string targetDevice, int count)
        {
            MultipleBurnerJob job = this.createDiscToGIJob(targetDevice, count, this._srcDiscType);
            this.discToGIFilePath = job.SOURCE;
            this.copyDiscToGiJobFilePath = this.jobGeneratorInstance.generateJob(job);
            this.SendCommand(targetDevice, this.copyDiscToGiJobFilePath);
        }

        /// <summary>
        /// Copying _discType into _srcDiscType first means the next SendDiscToGICommand reuses this
        /// type.
        /// </summary>
        public bool SendGiToDiscCommand(string sourceDevice, string targetDevice, int count)
        {
            this._srcDiscType = this._discType;
            MultipleBurnerJob job = this.createGiTODiscJob(sourceDevice, targetDevice, count, this._srcDiscType);
            this.copyGIToDiscFilePath = this.jobGeneratorInstance.generateJob(job);
            return this.SendCommand(targetDevice, this.copyGIToDiscFilePath);
        }

        public void SendMultipleBurnCommand(string targetDevice, int burnNumber)
        {
            MultipleBurnerJob job = this.createBurnJob(targetDevice, burnNumber);
            this.burnJobFilePath = this.jobGeneratorInstance.generateJob(job);
            this.SendCommand(targetDevice, this.burnJobFilePath);
        }

        /// <summary>
        /// Unlike the two-argument overload, puts the target bit mask on the job before it is
        /// written.
        /// </summary>
        public void SendMultipleBurnCommand(string targetDevice, int targetDeviceFlags, int burnNumber)
        {
            MultipleBurnerJob job = this.createBurnJob(targetDevice, burnNumber);
            job.TargetDevicesFlags = targetDeviceFlags;
            this.burnJobFilePath = this.jobGeneratorInstance.generateJob(job);
            this.SendCommand(targetDevice, this.burnJobFilePath);
        }

        public void SendMultipleBurnISOCommand(string targetDevice, int burnNumber)
        {
            MultipleBurnerJob job = this.createBurnISOJob(targetDevice, burnNumber);
            this.burnJobFilePath = this.jobGeneratorInstance.generateJob(job);
            this.SendCommand(targetDevice, this.burnJobFilePath);
        }

        public void SendMultipleCopyCommand(string sourceDevice, string targetDevice, int burnNumber)
        {
            MultipleBurnerJob job = this.createLocalCopyJob(sourceDevice, targetDevice, burnNumber);
            this.burnJobFilePath = this.jobGeneratorInstance.generateJob(job);
            this.SendCommand(targetDevice, this.burnJobFilePath);
        }

        /// <summary>
        /// PostMessage queues the notification without waiting. lParam is 0x2eec, the
        /// MULTIPLE_COPY_TARGET_COMMAND value, and the message number comes from
        /// MainWindow._nMessageID. Windows that are not found are skipped.
        /// </summary>
        private void SendMultipleCopyTargetCommand(List<string> targetDevices)
        {
            IntPtr hWnd;
            foreach (string targetDevice in targetDevices)
            {
                hWnd = this.FindTargetDeviceHandle(targetDevice);
                if (hWnd != IntPtr.Zero)
                {
                    PostMessage(hWnd, Convert.ToUInt32(MainWindow._nMessageID), IntPtr.Zero, 0x2eec);
                }
            }
        }

        public void UpdateJobFilePath()
        {
            this.jobGeneratorInstance.UpdateTempFilePath();
        }

        /// <summary>
        /// Fields follow the order of the Win32 COPYDATASTRUCT: tag, byte count, data pointer.
        /// Dispose frees the unmanaged buffer and zeroes the pointer, so a second call does
        /// nothing. Because this is a struct, a copy keeps the old pointer after the original is
        /// disposed.
        /// </summary>
        public struct COPYDATASTRUCT : IDisposable
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
            public void Dispose()
            {
                if (this.lpData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this.lpData);
                    this.lpData = IntPtr.Zero;
                    this.cbData = 0;
                }
            }

            /// <summary>
            /// cbData counts UTF-16 bytes, including the terminating null: "D" gives (1+1)*2 = 4. A
            /// null value throws at value.Length.
            /// </summary>
            public static MultipleBurnerMessageManager.COPYDATASTRUCT CreateForString(int dwData, string value) => 
                new MultipleBurnerMessageManager.COPYDATASTRUCT { 
                    dwData = (IntPtr) dwData,
                    lpData = Marshal.StringToHGlobalUni(value),
                    cbData = (value.Length + 1) * 2
                };
        }
    }
}
