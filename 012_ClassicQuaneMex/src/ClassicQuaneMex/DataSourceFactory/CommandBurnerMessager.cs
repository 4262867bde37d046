/*
 * Passes a burn job to a separate burner process for one drive. SendNormalBurnCommand fills a
 * CommandBurnerJob with fixed values and has JobGenerator write it to an XML file. SendCommand
 * then looks for a top-level window whose class and title are built from the drive letter. If a
 * window is found, the job file path goes to it in a WM_COPYDATA message; otherwise the executable
 * next to this assembly is started with the drive and path as its arguments. The show and hide
 * methods use the same window lookup.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics; 
namespace ClassicQuaneMex.DataSourceFactory
{
    /// <summary>
    /// Hands a job file to the burner app. It uses WM_COPYDATA to a running window for the drive,
    /// or starts QuaneMex.exe if no window is found.
    /// </summary>
    internal class CommandBurnerMessager
    {

        /// <summary>
        /// Declared with a ref COPYDATASTRUCT so the struct is passed by address as the lParam that
        /// WM_COPYDATA expects.
        /// </summary>
        [DllImport("user32.dll", EntryPoint="SendMessage",CharSet=CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll",EntryPoint="ShowWindow")]
        private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

        private string burnJobFilePath;

        private JobGenerator jobGeneratorInstance;

        private const string QUANEMEX_APP = "QuaneMex.exe";


        private const string LAUNCH_MODE = "/CLASSICBURN";


        public const Int32 WM_COPYDATA = 0x004A;

        /// <summary>
        /// Goes into dwData so the receiving window can tell a burn command apart from other
        /// WM_COPYDATA messages.
        /// </summary>
        private const int COMMAND_BURN_COMMAND = 11112;   /* defined in jobrunner.h */

        private const string QUANEMEX_PROCESS_NAME = "QuaneMex";
        private const int SW_SHOW = 5; 
        private const int SW_HIDE = 0; 
        


        public CommandBurnerMessager()
        {
            jobGeneratorInstance = new JobGenerator();
        }

        /// <summary>
        /// Only type, disc-to-GI, disc type, burn number and source are set. Password and volume
        /// label stay null and are written as empty elements.
        /// </summary>
        private CommandBurnerJob createBurnJob(int burnNumber, String sourceFile)
        {
            CommandBurnerJob job = new CommandBurnerJob();
            job.DISCTOGI = 0;
            job.TYPE = "burn";
                job.DISCTYPE = 15;
            job.BurnNumber = burnNumber;
            job.SOURCE = sourceFile;
            

            return job;
        }

        public void SendNormalBurnCommand(String targetDevice, int burnNumber, String sourceFile)
        {
            //create job file
            CommandBurnerJob job = createBurnJob(burnNumber, sourceFile);
                // generateJob may replace SOURCE with the path of a backup copy, and it throws
                // ArgumentException when the source path does not end in .xml.
                burnJobFilePath = jobGeneratorInstance.generateJob(job);
     

            SendCommand(targetDevice, burnJobFilePath);

           

        }

        /// <summary>
        /// For drive "E" the window looked for has class "QuaneMex" and title "QuaneMex E:".
        /// </summary>
        public void SendCommand(String targetDevicePath, String jobFilePath)
        {
            //根据名称及类名找到已存在的实例的Handle
            IntPtr quaneMexInstanceHandle = FindTargetDeviceHandle(QUANEMEX_PROCESS_NAME, targetDevicePath, true);
            
            

            //如果已经存在实例
            if (quaneMexInstanceHandle != IntPtr.Zero )
            {
                //发送信息进行刻录
                COPYDATASTRUCT cds = COPYDATASTRUCT.CreateForString(
                    COMMAND_BURN_COMMAND,  // Application defined code for Copy Data message
                    jobFilePath   // Message string to send.
                    );
                SendMessage(quaneMexInstanceHandle, WM_COPYDATA, IntPtr.Zero, ref cds);
                // SendMessage does not return until the target window has handled the message, and
                // the system copies the data for the receiver, so the buffer can be freed right
                // away.
                cds.Dispose();

            }
            else
            {
                string ddtPath = GetDDTPath();
                Process proc = new Process();

                ProcessStartInfo startInfo = new ProcessStartInfo();
                // Example: drive "E" and job path C:\jobs\burn_1.xml give the arguments
                // "/CLASSICBURN E:C:\jobs\burn_1.xml". The drive letter and path are joined by one
                // colon without quoting.
                startInfo.Arguments = LAUNCH_MODE + " " + targetDevicePath + ":" + jobFilePath;
                startInfo.FileName = ddtPath;
                
                proc.StartInfo = startInfo;

                

                proc.Start();

            }
        }

        public void CallShowValletraWoindow(string name, string path, bool bDriver)
        {
            // The arguments go straight to FindTargetDeviceHandle, so when bDriver is true the
            // name argument is ignored and the drive-title rule applies. The lookup result is
            // passed to ShowWindow without being checked.
            IntPtr quaneMexInstanceHandle = FindTargetDeviceHandle(name, path, bDriver);
            ShowWindow(quaneMexInstanceHandle, SW_SHOW);
        }

        public void CallHideValletraWindow(string name, string path, bool bDriver)
        {
            IntPtr quaneMexInstanceHandle = FindTargetDeviceHandle(name, path, bDriver);
            ShowWindow(quaneMexInstanceHandle, SW_HIDE);
        }


        private IntPtr FindTargetDeviceHandle(string cname, string device, bool bDriver)
        {
            String name = device;

            // With bDriver set, both the class and the title are rebuilt from the process-name
            // constant and the drive. Otherwise cname is the class and device is used unchanged as
            // the window title.
            if (bDriver)
            {
                cname = QUANEMEX_PROCESS_NAME;

                name = QUANEMEX_PROCESS_NAME + " " + device + ":";
            }

            return FindWindow(cname, name);

        }


        private string GetDDTPath()
        {
            // The executable path is built from the folder of the running assembly, not from the
            // working directory. The file's existence is not checked here.
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + QUANEMEX_APP;

        }

        // Struct used for WM_COPYDATA Windows message.  It can be used to pass data between applications.

        public struct COPYDATASTRUCT : IDisposable
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;

            public void Dispose()
            {
                if (lpData != IntPtr.Zero)
                {
                    // lpData comes from StringToCoTaskMemUni, so it must be released with
                    // FreeCoTaskMem. Zeroing it afterwards makes a second Dispose on the same copy
                    // do nothing.
                    Marshal.FreeCoTaskMem(lpData);
                    lpData = IntPtr.Zero;
                    cbData = 0;
                }
            }

            /// <summary>
            /// cbData counts UTF-16 bytes including the terminating null. A 10-character path gives
            /// (10 + 1) * 2 = 22 bytes, which matches what StringToCoTaskMemUni allocates.
            /// </summary>
            public static COPYDATASTRUCT CreateForString(Int32 dwData, string value)
            {
                return new COPYDATASTRUCT
                {
                    dwData = (IntPtr)dwData,
                    lpData = Marshal.StringToCoTaskMemUni(value),
                    cbData = (value.Length + 1) * 2
                };
            }
        };
    }
}
