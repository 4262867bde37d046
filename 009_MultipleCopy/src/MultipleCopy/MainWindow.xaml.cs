/*
 * Runs a small always-on-top panel that lets the user pick one source drive and several target
 * drives and start multi-drive copy, burn or local jobs. Per-drive helper windows report their
 * state through registered broadcast window messages; WndProc decodes them and updates the shared
 * device list, the target check boxes and the spinner that holds the total burn or copy count.
 * Copy jobs run in two phases. Disc-to-image jobs are polled by one timer. When a finish message
 * arrives they become image-to-disc jobs, which a second timer follows. When the panel is hidden
 * and no jobs or helper windows remain, the application closes itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System;
using System.Windows.Threading;
using QuaneMex.Global.Controls;
using System.IO;
using Microsoft.Win32;
using System.Windows.Media;

namespace MultipleCopy
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Command codes carried in the lParam of the _nMessageID message and handled by
        /// HandleGetMessage; REPLY_WINDOW_HANDLE goes out in the answer to QUERY_WINDOW_HANDLE.
        /// </summary>
        const int QUERY_WINDOW_HANDLE = 553;
        const int REPLY_WINDOW_HANDLE = 554;
        const int WINDOW_HIDE = 555;
        const int WINDOW_SHOW = 444;
        const int WINDOW_START = 505;
        const int WINDOW_REFRESH = 506;
        /// <summary>
        /// Codes carried in wParam of the _nMessageID message; each one selects how lParam is
        /// unpacked into a drive letter and a value.
        /// </summary>
        const int MULTIPLE_BURN_OR_COPY_SIGN = 12001;
        const int MULTIPLE_SOURCE_OR_TARGET_SIGN = 12002;
        const int MULTIPLE_COPY_GI_TO_DISC_SIGN = 12003;
        /// <summary>
        /// Divisors used to split packed message values into decimal digits: a tens digit, two low
        /// digits, or three low digits.
        /// </summary>
        const int DEFAULT_SOURCE_RO_TARGET_SIGNAL_FIRST = 10;
        const int DEFAULT_SOURCE_RO_TARGET_SIGNAL_SECOND = 100;
        const int DEFAULT_SOURCE_RO_TARGET_SIGNAL_THIRD = 1000;

        /// <summary>
        /// Registry subkey under HKEY_CURRENT_USER read by ReadRegistryKey; the DriversSecurity
        /// value holds one character per drive letter.
        /// </summary>
        const string REG_KEY_QUANEMEX = @"Software\Valletra\Valletra Burn";
        const string REG_KEY_DRIVERSSECURITY = "DriversSecurity";
        /// <summary>
        /// One slot per drive letter A to Z; used as the loop bound when counting helper windows.
        /// </summary>
        const int DEFAULT_DRIVER_COUNT = 26;
        /// <summary>
        /// Used as the window class name in FindWindow calls, since FindWindow takes the class name
        /// first and the title second.
        /// </summary>
        const string DEFAULT_DRIVER_WINDOW_NAME = "Valletra Burn";
        /// <summary>
        /// Appended to a copy job's SourceDriver once its image phase ends, so the job no longer
        /// matches the bare drive path.
        /// </summary>
        const string MULTIPLECOPY_SOURCE_DRIVER_FINISH = "\\CopyToGiFinish";

        /// <summary>
        /// Both intervals are in milliseconds: 200 for polling disc-to-image jobs, 5000 for polling
        /// image-to-disc starts.
        /// </summary>
        public const int DEFAULT_INTERVAL_TIME = 200;
        public const int DEFAULT_COPY_GI_INTERVAL_TIME = 5000;

        public const int OWN_WINDOW_CHECK = 445;
        /// <summary>
        /// The Win32 broadcast handle, so PostMessage sends the registered message to every
        /// top-level window.
        /// </summary>
        public const int HWND_BROADCAST = 0xFFFF;

        private const int WM_MOVE = 3;
        private const int WM_ACTIVATEAPP = 0x1C;
        private const int WM_SHOWWINDOW = 24;
        private const int WM_WINDOWPOSCHANGED = 0x0047;
        private const int WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// The system command for moving a window; WndProc swallows it so the panel moves only
        /// through its own drag code.
        /// </summary>
        private const int SC_MOVE = 0xF010;

        private const string HYDRA_ENCRYPTION = "Encryption";
        private const string HYDRA_VALUE_FORCED = "FORCED";
        private const string HYDRA_SECURITYLEVEL = "SecurityLevel";
        private const string HYDRA_VALUE_SECURITYLEVEL_NONE = "NONE";

        /// <summary>
        /// A point of (-1, -1) means no drag is in progress; OnMouseMove moves the window only when
        /// both coordinates are non-negative.
        /// </summary>
        private Point _dragMovePos = new Point(-1, -1);
        /// <summary>
        /// Static, so every MainWindow instance sends commands through the same message manager.
        /// </summary>
        private static MultipleBurnerMessageManager messageManager = new MultipleBurnerMessageManager();
        private static DeviceListMgr deviceListMgr;

        [DllImport("User32.dll", SetLastError = false)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, Int32 lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool ReplyMessage(bool lResult);

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool GetPMFSettings();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool IsPMFEnablePassword();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool IsPMFEnableNoSecureBurn();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool IsDefaultPasswordExist();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool GetPackWindowTitle([MarshalAs(UnmanagedType.LPWStr)] StringBuilder title);

        /// <summary>
        /// Capacity of the buffer filled by GetPackWindowTitle, which is 100 characters through the
        /// SECOND divisor constant.
        /// </summary>
        public static int PackWindowTitleMaxLength = DEFAULT_SOURCE_RO_TARGET_SIGNAL_SECOND;
        public static StringBuilder packWindowTitle = new StringBuilder(PackWindowTitleMaxLength);

        /// <summary>
        /// Registered message ids, filled in the constructor and compared against msg in WndProc.
        /// </summary>
        public static int _nMessageID;
        public static int _nMsgDeviceBurnOrCopyNumberChange;
        public static int _nMsgDeviceBurnOrCopyNumberGet;
        public static int _nMsgResetBurnOrCopyCountList;
        public static int _nMsgAskForBurnOrCopyNumber;
        public static UInt32 _nOptionsChangedMessage;
        /// <summary>
        /// Set when a WINDOW_HIDE command arrives; while true, JudegWindowVisibility leaves the
        /// window hidden whatever drives are present.
        /// </summary>
        private bool _bHide;
        /// <summary>
        /// Disc-to-image copy jobs still running; a job leaves this list when its source helper
        /// window disappears or a finish message arrives for it.
        /// </summary>
        private List<MultipleCopyJob> _multipleCopyJobList;
        private string _lastSelectedSource;
        private DispatcherTimer _copyToGiintervalTimer;
        /// <summary>
        /// True only after the user or code replaces one source selection with another; while
        /// false, UpdateDeviceState keeps snapping the combo box back to its first item.
        /// </summary>
        private bool _sourceSelected;
        private bool showOtherDriversMenu = false;

        /// <summary>
        /// Image-to-disc jobs built from finished copy jobs; each tracks the targets not yet
        /// started and the targets not yet finished.
        /// </summary>
        public List<MultipleCopyGiToDiscJob> _copyGiToDiscJob;
        private DispatcherTimer _copyToDiscIntervalTimer;
        /// <summary>
        /// Drive letters reported as having begun an image-to-disc copy that are not yet matched to
        /// a job in _copyGiToDiscJob.
        /// </summary>
        private List<string> _copyGiToDiscBeginDrivers;

        /// <summary>
        /// True while the panel is collapsed to its narrow offset strip; WM_MOVE then moves the
        /// 120-pixel margin to match the side.
        /// </summary>
        private bool _isShrink;
        private DispatcherTimer _shrinkTimer;

        /// <summary>
        /// True only during a WINDOW_SHOW command, so OnVisibilityChanged passes it to the position
        /// manager for that one show.
        /// </summary>
        private bool _fixShow;
        public bool _enablePassword;

        static MainWindow()
        {
            // Overrides the Visibility metadata for this type so that every visibility change,
            // including the ones set from code here, is routed to OnVisibilityChanged.
            Window.VisibilityProperty.OverrideMetadata(typeof(MainWindow),
                            new FrameworkPropertyMetadata(
                                new PropertyChangedCallback(VisibilityPropertyChangedCallback)));
        }

        public MainWindow()
        {
            InitializeComponent();
            // The device list manager must exist before the combo box and target panel are bound
            // to it in the two Init calls that follow.
            deviceListMgr = DeviceListMgr.GetDeviceListMgrInstance();
            deviceListMgr.ResetBurnOrCopyCountList();
            InitSourceDrives();
            InitTargetDrives();
            InitShrinkTimer();

            // RegisterWindowMessage returns the same id for the same string across processes, so
            // these strings act as shared channel names with the helper windows.
            _nMessageID = Convert.ToInt32(RegisterWindowMessage("Valletra Burn Driver Message Deliver"));
            _nMsgDeviceBurnOrCopyNumberChange = Convert.ToInt32(RegisterWindowMessage("Valletra Burn Driver Change BurnOrCopy Number"));
            _nMsgDeviceBurnOrCopyNumberGet = Convert.ToInt32(RegisterWindowMessage("DDT send Changed BurnOrCopy Number"));
            _nMsgResetBurnOrCopyCountList = Convert.ToInt32(RegisterWindowMessage("Valletra Burn Driver Reset BurnOrCopy Number"));
            _nMsgAskForBurnOrCopyNumber = Convert.ToInt32(RegisterWindowMessage("Global Manager ask for BurnOrCopy Number"));
            _nOptionsChangedMessage = RegisterWindowMessage("Valletra Burn Setting Changed.");
            // Hands the reset message id to the spinner control, which can then post it when its
            // value changes.
            MultipleCopySpinner.MsgResetBurnOrCopyNumber = _nMsgResetBurnOrCopyCountList;
            _bHide = false;
            InitMultipleCopyJob();
            LoadPackwindowTitle();
        }

        private void LoadPackwindowTitle()
        {
            // Fills the shared static buffer; WndProc and ShrinkWindow later look up the window
            // with this title.
            GetPackWindowTitle(packWindowTitle);
        }

        private void InitMultipleCopyJob() {
            _multipleCopyJobList = new List<MultipleCopyJob>();
            _copyGiToDiscJob = new List<MultipleCopyGiToDiscJob>();
            _copyGiToDiscBeginDrivers = new List<string>();
            // Both timers are created stopped; RemoveCopyTarget, DoCopyToGIFinish and
            // HandleGetMessage start them when work arrives.
            _copyToGiintervalTimer = new DispatcherTimer();
            _copyToGiintervalTimer.Interval = new TimeSpan(0, 0, 0, 0, DEFAULT_INTERVAL_TIME);
            _copyToGiintervalTimer.Tick += new EventHandler(OnTimer);

            _copyToDiscIntervalTimer = new DispatcherTimer();
            _copyToDiscIntervalTimer.Interval = new TimeSpan(0, 0, 0, 0, DEFAULT_COPY_GI_INTERVAL_TIME);
            _copyToDiscIntervalTimer.Tick += new EventHandler(CopyToDiscOnTimer);
        }

        private void InitSourceDrives()
        {
            ComboBox_SourceDevice.DataContext = deviceListMgr;
            ComboBox_SourceDevice.DisplayMemberPath = "DeviceDriverPath";
            // Preselects the first source; if the list is empty, SelectedItem stays null and only
            // SelectedDeviceChanged runs.
            ComboBox_SourceDevice.SelectedIndex = 0;
            _sourceSelected = false;
            DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            _lastSelectedSource = string.Empty;
            if (currentSource != null)
            {
                // Checks the source drive in the target list as well, and remembers it so a later
                // source change can uncheck it again.
                UpdateTargetSelected(currentSource.DeviceDriverPath);
                _lastSelectedSource = currentSource.DeviceDriverPath;
            }
            SelectedDeviceChanged();
        }

        private void InitTargetDrives()
        {
            TargetDevicePanel.DataContext = deviceListMgr;
        }

        private void InitShrinkTimer()
        {
            _shrinkTimer = new DispatcherTimer();
            _shrinkTimer.Tick += new EventHandler(ShrinkTimerEventProcessor);
            // The panel shrinks after 15 seconds without the mouse over it; OnMouseLeave restarts
            // this countdown.
            _shrinkTimer.Interval = new TimeSpan(0, 0, 15);
            _shrinkTimer.Start();
        }

        private void ShrinkTimerEventProcessor(Object obj, EventArgs args)
        {
            // Stopped first so the shrink runs once per countdown rather than every 15 seconds.
            _shrinkTimer.Stop();
            ShrinkWindow();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from this point on, so the hook and the handles handed
            // to other objects are set here and not in the constructor.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
            deviceListMgr.MainHandle = source.Handle;
            MultipleCopySpinner.MainHandle = source.Handle;

            // Starts hidden; it becomes visible only when JudegWindowVisibility finds enough
            // drives after helper messages arrive.
            Visibility = Visibility.Hidden;
            // Announces startup to every top-level window, passing this window's handle as wParam
            // and WINDOW_START as lParam.
            PostMessage(new IntPtr(HWND_BROADCAST), Convert.ToUInt32(_nMessageID), source.Handle, WINDOW_START);
        }

        private static void VisibilityPropertyChangedCallback(DependencyObject d,
                                                              DependencyPropertyChangedEventArgs e)
        {
            ((MainWindow)d).OnVisibilityChanged(e);
        }

        private void OnVisibilityChanged(DependencyPropertyChangedEventArgs e)
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Visibility can change before OnSourceInitialized creates the handle; the position
            // manager is not called until a handle exists.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var visibility = (Visibility)e.NewValue;
            if (Visibility == Visibility.Visible)
            {
                // _fixShow is true here only when the change comes from a WINDOW_SHOW command.
                QuaneMexPositionManager.Show(handle, _fixShow);
            }
            else
            {
                QuaneMexPositionManager.Hide();
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The position manager's own message is answered and marked handled, and no other
            // check below runs for it.
            if(msg == QuaneMexPositionManager.PositionMessage)
            {
                var ret = QuaneMexPositionManager.HandlePositionMessage(wParam, lParam);
                handled = true;
                return ret;
            }

            if (msg == WM_MOVE && _isShrink)
            {
                // WM_MOVE packs the new x position in the low word of lParam; at x = 0 the
                // 120-pixel margin moves to the right side.
                if (lParam.LOWORD() != 0)
                {
                    MainBorder.Margin = new Thickness(120, 0, 0, 0);
                }
                else
                {
                    MainBorder.Margin = new Thickness(0, 0, 120, 0);
                }
            }

            if (msg == WM_SHOWWINDOW)
            {
                if (FindWindow(DEFAULT_DRIVER_WINDOW_NAME, packWindowTitle.ToString()) != IntPtr.Zero)//判断源驱动是否存在
                {
                    // For WM_SHOWWINDOW, a nonzero wParam means the window is being shown.
                    if (wParam != IntPtr.Zero) //show = true
                    {
                        GrowWindow();
                    }
                    else    //show = false
                    {
                        QuaneMexPositionManager.AdjustQuaneMexPosition('\0', '\0', 0, 0);
                    }
                
                }

            }

            if (msg == WM_WINDOWPOSCHANGED)
            {
                QuaneMexPositionManager.BringAllQuaneMexToTop(lParam);
            }

            if (msg == WM_ACTIVATEAPP)
            {
                QuaneMexPositionManager.BringPackWindowActivate(wParam);
            }

            if (msg == WM_SYSCOMMAND)
            {
                // The low four bits of a WM_SYSCOMMAND wParam are used by the system, so they are
                // masked off before comparing with SC_MOVE.
                int result = (int)wParam & 0xFFF0;
                if (result == SC_MOVE)
                {
                    handled = true;
                }
            }

            if (msg == _nMessageID)
            {
                int thisWparam = (wParam).ToInt32();
                int thisLparam = (lParam).ToInt32();
                // Releases a sender that used SendMessage before the slower handling below runs.
                ReplyMessage(true);

                if(thisWparam == MULTIPLE_BURN_OR_COPY_SIGN)
                {
                    // Example: lParam 2201 gives num 2, so the source drive is "C", and the result
                    // code is 201.
                    int num = thisLparam / DEFAULT_SOURCE_RO_TARGET_SIGNAL_THIRD;
                    int result = thisLparam % DEFAULT_SOURCE_RO_TARGET_SIGNAL_THIRD;
                    char temChar = 'A';
                    string sourceDriver = char.ConvertFromUtf32(temChar + num);

                    DoCopyToGIFinish(sourceDriver, result);
                }
                else
                {
                    HandleGetMessage(thisWparam, thisLparam);
                }
                // After each driver message, broadcasts a request for the per-drive counts,
                // passing this window's handle as wParam.
                PostMessage(new IntPtr(HWND_BROADCAST), Convert.ToUInt32(_nMsgAskForBurnOrCopyNumber), deviceListMgr.MainHandle, 0);
            }

            if (msg == _nOptionsChangedMessage)
            {
                messageManager.UpdateJobFilePath();
            }

            if (msg == _nMsgDeviceBurnOrCopyNumberGet)
            {
                // wParam carries the character code of the drive letter; for example 69 becomes
                // "E". lParam is that drive's new count.
                int wparamInt = ((IntPtr)wParam).ToInt32();
                char wparamChar = (char)wparamInt;
                string driverOperateOn = wparamChar.ToString();
                int burnOrCopyCount = lParam.ToInt32();
                DeviceItem currentDeviceItem = GetDeviceItemFromDriverPath(driverOperateOn);
                SetDeviceBurnOrCopyNumber(currentDeviceItem, burnOrCopyCount);
                this.UpdateBurnOrCopyCountWithCheckedTargetDevices();
            }

            if (msg == _nMsgResetBurnOrCopyCountList)
            {
                int totalBurnCount = (int)((IntPtr)wParam);
                int burnMaximum = (int)this.MultipleCopySpinner.Maximum;

                // A total above the spinner maximum is not split; the current per-drive counts are
                // sent back out unchanged.
                if (totalBurnCount > burnMaximum)
                {
                    KeepBurnOrCopyCountList();
                }
                else
                {
                    this.ResetBurnOrCopyCountList(totalBurnCount);
                }
            }
            return IntPtr.Zero;
        }

        public void HandleGetMessage(int wParam, int lParam)
        {
            int thisLparam = lParam;

            // The lParam command codes are checked before the wParam signs, so a matching lParam
            // code takes precedence over any sign.
            if (thisLparam == WINDOW_HIDE)
            {
                _bHide = true;
                Visibility = Visibility.Hidden;
            }
            else if (thisLparam == WINDOW_SHOW)
            {
                _bHide = false;
                _fixShow = true;
                try
                {
                    // The try/finally makes sure _fixShow returns to false even if showing the
                    // window throws.
                    JudegWindowVisibility();
                }
                finally
                {
                    _fixShow = false;
                }
            }
            else if (thisLparam == OWN_WINDOW_CHECK)
            {
                JudegWindowVisibility();
            }
            else if (thisLparam == QUERY_WINDOW_HANDLE)
            {
                HwndSource hs = PresentationSource.FromVisual(this) as HwndSource;
                IntPtr targetHwnd = (IntPtr)wParam;
                // Answers a handle query by posting this window's handle back to the window named
                // in wParam, tagged REPLY_WINDOW_HANDLE.
                PostMessage(targetHwnd, Convert.ToUInt32(_nMessageID), hs.Handle,
                            REPLY_WINDOW_HANDLE);
            }
            else if (wParam == MULTIPLE_SOURCE_OR_TARGET_SIGN)
            {
                // Example: lParam 311 gives mode 11 and num 3, so drive "D" is updated with mode
                // 11.
                int mode = thisLparam % DEFAULT_SOURCE_RO_TARGET_SIGNAL_SECOND;
                int num = thisLparam / DEFAULT_SOURCE_RO_TARGET_SIGNAL_SECOND;
                char temChar = 'A';
                string strTemp = char.ConvertFromUtf32(temChar + num);
                UpdateDeviceState(strTemp, mode);
            }
            else if (wParam == MULTIPLE_COPY_GI_TO_DISC_SIGN)
            {
                // lParam is a zero-based drive index, so 4 becomes "E"; 65 is the character code
                // of 'A'.
                string targetDevice = char.ConvertFromUtf32(65 + lParam);
                _copyGiToDiscBeginDrivers.Add(targetDevice);
                if (!_copyToDiscIntervalTimer.IsEnabled)
                {
                    _copyToDiscIntervalTimer.Start();
                }
            }
            // Runs after every command: the other-drivers menu is greyed and its popup closed when
            // no extra target drives exist.
            if (deviceListMgr.OtherTargetDrivers.Count == 0)
            {
                System.Windows.Media.Color disabledColor = System.Windows.Media.Color.FromArgb(0xFF, 0xa8, 0xa8, 0xa8);
                this.OtherDriversMenu.Foreground = new System.Windows.Media.SolidColorBrush(disabledColor);
                this.OtherDriversContextMenu.IsOpen = false;
            }
            else
            {
                System.Windows.Media.Color enabledColor = System.Windows.Media.Color.FromArgb(0xFF, 255, 255, 255);
                this.OtherDriversMenu.Foreground = new System.Windows.Media.SolidColorBrush(enabledColor);
            }
        }

        /// <summary>
        /// Decides visibility from the drive lists. At least one source and two targets show the
        /// panel; otherwise it is shown if any source can be auto-selected. If neither holds, it
        /// hides and may close the application.
        /// </summary>
        private void JudegWindowVisibility()
        {
            if (_bHide)
            {
                return;
            }

            int sourceCount = deviceListMgr.SourceDrivers.Count;
            int targetCount = deviceListMgr.TargetDrivers.Count;

            if (sourceCount > 0 && targetCount > 1)
            {
                Visibility = Visibility.Visible;
                return;
            }

            if (AutoSelectSourceToShow())
            {
                Visibility = Visibility.Visible;
                return;
            }

            Visibility = Visibility.Hidden;
            JudegWindowRetreat();
        }

        private void JudegWindowRetreat()
        {
            // Finished image-to-disc jobs are pruned first, so the job counts below reflect only
            // work still pending.
            UpdateCopyGiToDiscJob();
            if(_multipleCopyJobList.Count > 0 || _copyGiToDiscJob.Count > 0)
            {
                return;
            }
            // The application quits only when no copy jobs remain and no helper window exists for
            // any drive letter.
            int processNumber = GetCurrentProcessNumber();
            if(processNumber < 1)//退出
            {
                // Close is queued on the dispatcher rather than called directly, so it runs after
                // the current message handling returns.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }), new object[0]);
            }
            else
            {
                return;
            }

        }

        /// <summary>
        /// Counts the drive letters A to Z that have a helper window, found by class name and the
        /// title the device list manager gives for that letter.
        /// </summary>
        private int GetCurrentProcessNumber()
        {
            int number = 0;
            for (int i = 0; i < DEFAULT_DRIVER_COUNT; i++)
            {
                string driverPath = char.ConvertFromUtf32(65 + i);
                IntPtr tem = FindWindow(DEFAULT_DRIVER_WINDOW_NAME, deviceListMgr.WindowName(driverPath));
                if (tem != IntPtr.Zero)
                {
                    number++;
                }
            }
            return number;
        }

        private void OtherDriversMenu_Initialized(object sender, EventArgs e)
        {
            // The menu's default context menu is removed, so right-clicking does not open it; only
            // a click opens the popup.
            this.OtherDriversMenu.ContextMenu = null;
        }

        private void OtherDriversMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Resetting the flag when the popup closes by any means lets the next click open it
            // again instead of closing an already closed menu.
            showOtherDriversMenu = false;
        }

        private void OtherDriversMenu_Click(object sender, RoutedEventArgs e)
        {
            if (showOtherDriversMenu == false)
            {
                OtherDriversContextMenu.PlacementTarget = OtherDriversMenu;
                OtherDriversContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                OtherDriversContextMenu.IsOpen = true;
                showOtherDriversMenu = true;
            }
            else
            {
                OtherDriversContextMenu.IsOpen = false;
                showOtherDriversMenu = false;
            }
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            DoCopy();
        }

        private void BurnBtn_Click(object sender, RoutedEventArgs e)
        {
            DoBurn();
        }

        private void LocalBurnBtn_Click(object sender, RoutedEventArgs e)
        {
            DoLocalBurn();
        }

        private void LocalCopyBtn_Click(object sender, RoutedEventArgs e)
        {
            DoLocalCopy();
        }

        private void DoLocalCopy()
        {
            MultipleBurnJob MultipleBurnJob = new MultipleBurnJob();
            DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;

            MultipleBurnJob.TargetDevices = GetCheckedTargetDevices();
            // The local-copy command is sent only when at least one target is checked and the
            // source is in local-disc mode; the spinner is reset either way.
            if (MultipleBurnJob.TargetDevices.Count != 0
                && currentSource.OperationMode == MultiMode.MULTIPLE_COPY_LocalDisc)
            {
                messageManager.DoCommandLocalCopyJobs(currentSource.DeviceDriverPath, MultipleBurnJob);
            }
            UpdateSpinnerMinimum();
            MultipleCopySpinner.Value = MultipleCopySpinner.Minimum;
        }

        private void DoLocalBurn()
        {
            MultipleBurnJob MultipleBurnJob = new MultipleBurnJob();
            DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            MultipleBurnJob.FilePath = new FileListDataMgr().GetFileListXmlNameAsDirverPath(currentSource.DeviceDriverPath);
            MultipleBurnJob.TargetDevices = GetCheckedTargetDevices();
            // Local burns write one copy per checked drive, so the count is the number of targets
            // rather than the spinner value.
            MultipleBurnJob.BurnCount = MultipleBurnJob.TargetDevices.Count();
            if (MultipleBurnJob.FilePath != null
                && MultipleBurnJob.TargetDevices.Count != 0
                && currentSource.OperationMode == MultiMode.MULTIPLE_COPY_LocalDisc_AVFileData)
            {
                messageManager.DoCommandLocalBurnJobs(MultipleBurnJob);
            }
            UpdateSpinnerMinimum();
            MultipleCopySpinner.Value = MultipleCopySpinner.Minimum;
        }

        private void DoCopy()
        {
            MultipleCopyJob job = new MultipleCopyJob();
            DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            // The spinner holds the total number of copies across all checked targets.
            job.Count = (int)MultipleCopySpinner.Value;
            job.SourceDriver = currentSource.DeviceDrvierPath;

            job.TargetDriverList = GetCheckedTargetDevices();
            // The per-drive counts must be set before DoCopyJobs runs, and the image and job file
            // paths are read from the manager only after it returns.
            messageManager.BurnOrCopyCountList = GetCheckedTargetDeviceBurnOrCopyCountList();
            messageManager.DoCopyJobs(job);
            job.GiFilePath = messageManager.DiscToGIFilePath;
            job.JobFilePath = messageManager.CopyDiscToGiJobFilePath;
            RemoveCopyTarget(job);
            UpdateSpinnerMinimum();
            MultipleCopySpinner.Value = MultipleCopySpinner.Minimum;
        }

        /// <summary>
        /// Marks the source and every target with mode 1 in both drive lists so they leave the free
        /// pool. It then records the job, re-evaluates visibility and starts the 200 ms poll that
        /// watches the source helper window.
        /// </summary>
        private void RemoveCopyTarget(MultipleCopyJob job)
        {
            deviceListMgr.UpdateTargetDriverList(job.SourceDriver, 1);
            deviceListMgr.UpdateSourceDriverList(job.SourceDriver, 1);

            foreach (string target in job.TargetDriverList)
            {
                deviceListMgr.UpdateTargetDriverList(target, 1);
                deviceListMgr.UpdateSourceDriverList(target, 1);
            }
            _multipleCopyJobList.Add(job);
            JudegWindowVisibility();
            if (!_copyToGiintervalTimer.IsEnabled)
            {
                _copyToGiintervalTimer.Start();
            }
        }

        public string GetHydraValue(string HydraParameter)
        {
            return RxCertificatesDLL.RxCertificates.GetCertificateString(HydraParameter, String.Empty);
        }

        private bool IsHydraValueSuitable(string HydraParam, string HydraValue)
        {
            // The value is upper-cased before comparison, so the expected value must be given in
            // upper case, as the constants above are.
            return (RxCertificatesDLL.RxCertificates.IsFeatureNameValid())
                   && GetHydraValue(HydraParam).ToUpper().Equals(HydraValue);
        }

        private void DoBurn()
        {
            MultipleBurnJob MultipleBurnJob = new MultipleBurnJob();

            DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            MultipleBurnJob.FilePath = new FileListDataMgr().GetFileListXmlNameAsDirverPath(currentSource.DeviceDriverPath);
            MultipleBurnJob.TargetDevices = GetCheckedTargetDevices();
            // Unlike local burns, the count comes from the spinner total.
            MultipleBurnJob.BurnCount = (int)MultipleCopySpinner.Value;
            if (MultipleBurnJob.FilePath != null && MultipleBurnJob.TargetDevices.Count != 0)
            {
                // MULTIPLE_BURN sources use the command burn path; any other mode with a file list
                // goes through DoISOBurnJobs.
                if (currentSource.OperationMode == MultiMode.MULTIPLE_BURN)
                {
                    messageManager.DoCommandBurnJobs(MultipleBurnJob);
                }
                else
                {
                    messageManager.DoISOBurnJobs(MultipleBurnJob);
                }
            }
            UpdateSpinnerMinimum();
            MultipleCopySpinner.Value = MultipleCopySpinner.Minimum;
        }

        /// <summary>
        /// Returns true if any listed drive has '1' at its letter's position in the DriversSecurity
        /// string; for example "D:" checks index 3.
        /// </summary>
        private bool IsPasswordEncrypted(List<string> drives)
        {
            string DriversSecurity;
            object temp = ReadRegistryKey(REG_KEY_DRIVERSSECURITY);
            if (temp != null)
            {
                DriversSecurity = temp.ToString();
            }
            else
            {
                // When the value is absent, all 26 drive letters are treated as flagged.
                DriversSecurity = "11111111111111111111111111";
            }
            foreach (string driver in drives)
            {
                int index = driver[0] - 'A';
                if (DriversSecurity[index] == '1')
                {
                    return true;
                }
            }
            return false;
        }

        private object ReadRegistryKey(string KeyName)
        {
            // Returns null both when the subkey is missing and when reading the value throws.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY_QUANEMEX);
            if (key == null)
            {
                return null;
            }
            try
            {
                return key.GetValue(KeyName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches on the drive letter only, so "E" and "E:" find the same item; main targets are
        /// searched before the other targets. Returns null when no drive matches.
        /// </summary>
        private DeviceItem GetDeviceItemFromDriverPath(string driverPath)
        {
            foreach (DeviceItem deviceItem in deviceListMgr.TargetDrivers)
            {
                if (deviceItem.DeviceDriverPath[0] == driverPath[0])
                {
                    return deviceItem;
                }
            }
            foreach (DeviceItem deviceItem in deviceListMgr.OtherTargetDrivers)
            {
                if (deviceItem.DeviceDriverPath[0] == driverPath[0])
                {
                    return deviceItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies a new count to one drive, then rolls it back if the total of all checked drives
        /// exceeds the spinner maximum. Example: maximum 10, other drives totalling 8, new value 3
        /// gives 11, so the old value is restored and the current counts are sent out again.
        /// </summary>
        private void SetDeviceBurnOrCopyNumber(DeviceItem currentDeviceItem, int burnOrCopyCount)
        {
            if (currentDeviceItem == null)
            {
                return ;
            }

            int burnMaximum = (int)this.MultipleCopySpinner.Maximum;
            var driverOperateOn = currentDeviceItem.DeviceDriverPath[0];
            int oldBurnOrCopyCount = currentDeviceItem.DriverBurnOrCopyCount;
            currentDeviceItem.DriverBurnOrCopyCount = burnOrCopyCount;

            // Rebuilds the shared count list from the checked drives so that the sum below
            // includes the value just set.
            this.GetCheckedTargetDeviceBurnOrCopyCountList();
            int burnOrCopySum = deviceListMgr.BurnOrCopyCountList.Sum();
            if (burnOrCopySum > burnMaximum)
            {
                currentDeviceItem.DriverBurnOrCopyCount = oldBurnOrCopyCount;
                this.GetCheckedTargetDeviceBurnOrCopyCountList();
                this.KeepBurnOrCopyCountList();
            }
        }

        /// <summary>
        /// Main targets come before other targets; ResetBurnOrCopyCountList relies on this order
        /// when it hands out the remainder.
        /// </summary>
        private List<string> GetCheckedTargetDevices()
        {
            List<string> driveList = new List<string>();
            foreach (DeviceItem deviceItem in deviceListMgr.TargetDrivers)
            {
                if (deviceItem.IsChecked)
                {
                    driveList.Add(deviceItem.DeviceDriverPath);
                }
            }
            foreach (DeviceItem deviceItem in deviceListMgr.OtherTargetDrivers)
            {
                if (deviceItem.IsChecked)
                {
                    driveList.Add(deviceItem.DeviceDriverPath);
                }
            }
            return driveList;
        }

        private void UpdateBurnOrCopyCountWithCheckedTargetDevices()
        {
            List<string> checkedTargetDevices = this.GetCheckedTargetDevices();
            var checkedBurnOrCopyCountList = this.GetCheckedTargetDeviceBurnOrCopyCountList();
            var burnOrCopySum = deviceListMgr.BurnOrCopyCountList.Sum();
            // The spinner never shows fewer copies than checked drives. Example: sum 1 with 3
            // checked shows 3; with none checked the floor is 1.
            var checkedNumber = checkedTargetDevices.Count == 0 ? 1 : checkedTargetDevices.Count;
            this.MultipleCopySpinner.Value = burnOrCopySum < checkedNumber ? checkedNumber : burnOrCopySum;
        }

        private void ResetBurnOrCopyCountList(int totalBurnCount)
        {
            deviceListMgr.ResetBurnOrCopyCountList();
            List<string> checkedTargetDevices = this.GetCheckedTargetDevices();
            int checkedTargetDeviceCount = checkedTargetDevices.Count;
            // The total is raised to at least one copy per checked drive before it is split.
            totalBurnCount = totalBurnCount < checkedTargetDeviceCount ? checkedTargetDeviceCount : totalBurnCount;
            this.MultipleCopySpinner.Value = totalBurnCount;
            if (checkedTargetDeviceCount != 0)
            {
                // Example: total 7 over 3 drives gives 2 each with remainder 1, so the first drive
                // gets 3 and the counts are 3, 2, 2.
                int burnOrCopyCount = totalBurnCount / checkedTargetDeviceCount;
                int burnOrCopyOverplus = totalBurnCount % checkedTargetDeviceCount;
                for (int i = 0; i < checkedTargetDeviceCount; i++)
                {
                    var tem = checkedTargetDevices[i][0];
                    DeviceItem deviceItem = GetDeviceItemFromDriverPath(checkedTargetDevices[i]);
                    if (i < burnOrCopyOverplus)
                    {
                        SetDeviceBurnOrCopyNumber(deviceItem, burnOrCopyCount + 1);
                    }
                    else
                    {
                        SetDeviceBurnOrCopyNumber(deviceItem, burnOrCopyCount);
                    }
                }
            }
            this.SynchronousBurnOrCopyNumber();
        }

        /// <summary>
        /// Rebuilds the count list from the checked drives, then asks the message manager to send a
        /// count for every target drive in both lists, checked or not.
        /// </summary>
        private void SynchronousBurnOrCopyNumber()
        {
            messageManager.BurnOrCopyCountList = this.GetCheckedTargetDeviceBurnOrCopyCountList();
            foreach (DeviceItem deviceItem in deviceListMgr.TargetDrivers)
            {
                if(deviceItem.IsChecked)
                {
                    messageManager.SendBurnOrCopyCount(deviceItem.DeviceDriverPath);
                }
                else
                {
                    messageManager.SendBurnOrCopyCount(deviceItem.DeviceDriverPath);
                }
            }
            foreach (DeviceItem deviceItem in deviceListMgr.OtherTargetDrivers)
            {
                if (deviceItem.IsChecked)
                {
                    messageManager.SendBurnOrCopyCount(deviceItem.DeviceDriverPath);
                }
                else
                {
                    messageManager.SendBurnOrCopyCount(deviceItem.DeviceDriverPath);
                }
            }
        }

        /// <summary>
        /// Clears the shared count array through the device list manager, then writes each checked
        /// drive's count at its letter's index ("A" is 0) and returns that array.
        /// </summary>
        private int[] GetCheckedTargetDeviceBurnOrCopyCountList()
        {
            deviceListMgr.ResetBurnOrCopyCountList();
            List<string> checkedTargetDevices = this.GetCheckedTargetDevices();
            DeviceItem deviceItem;
            int index;
            foreach (string driver in checkedTargetDevices)
            {
                deviceItem = this.GetDeviceItemFromDriverPath(driver);
                index = driver[0] - 'A';
                deviceListMgr.BurnOrCopyCountList[index] = deviceItem.DriverBurnOrCopyCount;
            }
            return deviceListMgr.BurnOrCopyCountList;
        }

        private void KeepBurnOrCopyCountList()
        {
            this.SynchronousBurnOrCopyNumber();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Capturing the mouse keeps move events arriving while the pointer is outside the
            // small window during a drag.
            CaptureMouse();
            _dragMovePos = Mouse.GetPosition(this);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragMovePos.X >= 0 && _dragMovePos.Y >= 0)
            {
                Point temPos = e.GetPosition(this);
                // The offset is measured from the point grabbed at mouse-down, so the window
                // follows the pointer by the distance moved.
                temPos.X -= _dragMovePos.X;
                temPos.Y -= _dragMovePos.Y;

                // 把设备无关单位坐标 转化为 设备相关单位
                Matrix matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
                temPos = matrix.Transform(temPos);

                int posX = (int)temPos.X;
                int posY = (int)temPos.Y;

                // The offset is converted to device pixels; the window moves whenever either part
                // is nonzero.
                if(posX != 0 || posY != 0)
                {
                    QuaneMexPositionManager.AdjustQuaneMexPosition('\0', '\0', posX, posY);
                }
            }
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Releasing capture raises LostMouseCapture, which clears the drag start point in
            // OnLostMouseCapture.
            ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Resetting to (-1, -1) stops OnMouseMove from moving the window until the next
            // mouse-down.
            _dragMovePos = new Point(-1, -1);
            e.Handled = true;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateSpinnerMinimum();

            CheckBox sel = (CheckBox)sender;
            // Passes the clicked drive's label so SelectedDeviceChanged can uncheck it again if it
            // pushes the total over the maximum.
            SelectedDeviceChanged((string)sel.Content);
        }

        private void CheckBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateSpinnerMinimum();
            SelectedDeviceChanged();
        }

        private void ComboBox_SourceDevice_SelectionChanged(object sender,
                                                            SelectionChangedEventArgs e)
        {
            // When the current item vanishes from a non-empty list, the first item is selected
            // again.
            if (ComboBox_SourceDevice.SelectedItem == null
               && ComboBox_SourceDevice.Items.Count > 0)
            {
                ComboBox_SourceDevice.SelectedIndex = 0;
            }

            if (ComboBox_SourceDevice.Items.Count < 1)
            {
                _sourceSelected = false;
            }
            else if (e.AddedItems.Count > 0 && e.RemovedItems.Count > 0)
            {
                _sourceSelected = true;
            }

            DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            string driverSel = string.Empty;
            if (currentSource != null)
            {
                driverSel = currentSource.DeviceDriverPath;
                deviceListMgr.UpdateTargetDriver(currentSource);
            }

            // Called with an empty string when nothing is selected, which unchecks the previous
            // source drive among the targets.
            UpdateTargetSelected(driverSel);
            SelectedDeviceChanged();
            MultipleCopySpinner.Minimum = GetCheckedTargetDevices().Count > 0 ? GetCheckedTargetDevices().Count : 1;
        }

        /// <summary>
        /// Hides all four action buttons, then shows the one that fits the source's operation mode.
        /// The spinner is editable only for burn and copy modes. A drive label passed in is
        /// unchecked again if checking it pushed the total over the maximum.
        /// </summary>
        private void SelectedDeviceChanged(string deviceCheckedThisTime = "")
        {
            CopyBtn.Visibility = Visibility.Collapsed;
            BurnBtn.Visibility = Visibility.Collapsed;
            LocalBurnBtn.Visibility = Visibility.Collapsed;
            LocalCopyBtn.Visibility = Visibility.Collapsed;
            MultipleCopySpinner.EditCapability = false;

            // With no source or no checked target, every action button stays hidden.
            if (ComboBox_SourceDevice.Items.Count > 0
               && GetCheckedTargetDevices().Count > 0)
            {
                DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;

                if (currentSource.OperationMode == MultiMode.MULTIPLE_BURN
                   || currentSource.OperationMode == MultiMode.MULTIPLE_COPY5_1)
                {
                    BurnBtn.Visibility = Visibility.Visible;
                    this.MultipleCopySpinner.EditCapability = true;
                }
                else if (currentSource.OperationMode == MultiMode.MULTIPLE_COPY)
                {
                    CopyBtn.Visibility = Visibility.Visible;
                    this.MultipleCopySpinner.EditCapability = true;
                }
                else if (currentSource.OperationMode == MultiMode.MULTIPLE_COPY_LocalDisc_AVFileData)
                {
                    LocalBurnBtn.Visibility = Visibility.Visible;
                }
                else if (currentSource.OperationMode == MultiMode.MULTIPLE_COPY_LocalDisc)
                {
                    LocalCopyBtn.Visibility = Visibility.Visible;
                }
            }
            DeviceItem sourceitem = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            if (sourceitem != null)
            {
                deviceListMgr.UpdateTargetDriver(sourceitem);
            }
            UpdateBurnOrCopyCountWithCheckedTargetDevices();
            // An empty label means the call did not come from a check box click, so the maximum
            // check and the count broadcast are skipped.
            if (deviceCheckedThisTime == string.Empty)
            {
                return;
            }
            int burnMaximum = (int)this.MultipleCopySpinner.Maximum;
            int burnOrCopySum = deviceListMgr.BurnOrCopyCountList.Sum();
            if (burnOrCopySum > burnMaximum)
            {
                DeviceItem deviceItem = GetDeviceItemFromDriverPath(deviceCheckedThisTime);
                deviceItem.IsChecked = false;
                UpdateBurnOrCopyCountWithCheckedTargetDevices();
            }
            this.SynchronousBurnOrCopyNumber();
        }

        /// <summary>
        /// Moves the automatic check from the previously selected source to the new one in both
        /// target lists. Nothing changes when the source is unchanged.
        /// </summary>
        private void UpdateTargetSelected(string selectedSource)
        {
            if (selectedSource == _lastSelectedSource)
            {
                return;
            }

            foreach (DeviceItem deviceItem in deviceListMgr.TargetDrivers)
            {
                if (deviceItem.DeviceDriverPath == _lastSelectedSource)
                {
                    deviceItem.IsChecked = false;
                }
                else if (deviceItem.DeviceDriverPath == selectedSource)
                {
                    deviceItem.IsChecked = true;
                }
            }
            foreach (DeviceItem deviceItem in deviceListMgr.OtherTargetDrivers)
            {
                if (deviceItem.DeviceDriverPath == _lastSelectedSource)
                {
                    deviceItem.IsChecked = false;
                }
                else if (deviceItem.DeviceDriverPath == selectedSource)
                {
                    deviceItem.IsChecked = true;
                }
            }
            _lastSelectedSource = selectedSource;
        }

        /// <summary>
        /// Keeps the current source if the device list manager allows it, otherwise selects the
        /// first allowed one. It repeats the selection-change steps and returns false only when no
        /// source qualifies.
        /// </summary>
        private bool AutoSelectSourceToShow()
        {
            DeviceItem current = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            if (current != null && deviceListMgr.canShowInMultiTask((DeviceItem)current))
            {
                return true;
            }

            int newIndex = -1;
            for (int i = 0; i < ComboBox_SourceDevice.Items.Count; i++)
            {
                var source = ComboBox_SourceDevice.Items[i] as DeviceItem;
                if (deviceListMgr.canShowInMultiTask(source))
                {
                    newIndex = i;
                    break;
                }
            }

            if (newIndex == -1)
            {
                return false;
            }

            // Setting the index also raises SelectionChanged; the steps below still run here.
            ComboBox_SourceDevice.SelectedIndex = newIndex;
            DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            string driverSel = string.Empty;
            if (currentSource != null)
            {
                driverSel = currentSource.DeviceDriverPath;
                deviceListMgr.UpdateTargetDriver(currentSource);
            }

            UpdateTargetSelected(driverSel);
            SelectedDeviceChanged();
            MultipleCopySpinner.Minimum = GetCheckedTargetDevices().Count > 0 ? GetCheckedTargetDevices().Count : 1;
            return true;
        }
        /// <summary>
        /// Returns the index of the first job with this exact source path, or -1; a source marked
        /// with the finish suffix no longer matches.
        /// </summary>
        private int CheckMultipleCopyJobSourceIndex(string path)
        {
            for (int i = 0; i < _multipleCopyJobList.Count; i++)
            {
                if (_multipleCopyJobList[i].SourceDriver == path)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True when the path is the source or any target of a running copy job; UpdateDeviceState
        /// then leaves that drive's list entries alone.
        /// </summary>
        private bool CheckDriverInMultipleCopyJob(string path)
        {
            foreach (MultipleCopyJob job in _multipleCopyJobList)
            {
                if (job.SourceDriver == path)
                {
                    return true;
                }
                foreach (string driver in job.TargetDriverList)
                {
                    if (driver == path)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected void OnTimer(Object sender, EventArgs e)
        {
            // The timer is stopped during the check and restarted only while copy jobs remain, so
            // polling ends by itself.
            _copyToGiintervalTimer.Stop();
            if (CheckMultipleCopyJobSourceExist())
            {
                _copyToGiintervalTimer.Start();
            }
        }
        
        private bool CheckMultipleCopyJobSourceExist()
        {
            if (_multipleCopyJobList.Count < 0)
            {
                return false;
            }
            int tem = _multipleCopyJobList.Count;
            // Walks backward so that removing a job does not shift the jobs still to be visited.
            for (int i = tem - 1; i >= 0; i--)
            {
                IntPtr jobHWnd = FindWindow(DEFAULT_DRIVER_WINDOW_NAME, WindowName(_multipleCopyJobList[i].SourceDriver));
                // A job is dropped once its source helper window no longer exists, and a refresh
                // command is broadcast.
                if (jobHWnd == IntPtr.Zero)
                {
                    _multipleCopyJobList.Remove(_multipleCopyJobList[i]);
                    PostMessage(new IntPtr(HWND_BROADCAST), Convert.ToUInt32(_nMessageID), deviceListMgr.MainHandle, WINDOW_REFRESH);
                    PostMessage(new IntPtr(HWND_BROADCAST), Convert.ToUInt32(_nMessageID), deviceListMgr.MainHandle, WINDOW_REFRESH);
                }
            }
            if (_multipleCopyJobList.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the helper window title from the fixed prefix, the drive letter and a colon; for
        /// example "D" ends in "D:".
        /// </summary>
        private string WindowName(string targetDevice)
        {
            return "Valletra Burn " + targetDevice + ":";
        }

        private void UpdateSpinnerMinimum()
        {
            int checkedDeviceCount = GetCheckedTargetDevices().Count;
            // At least one copy per checked drive, and never below 1.
            MultipleCopySpinner.Minimum = (checkedDeviceCount > 0 ? checkedDeviceCount : 1);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // The mouse handlers do nothing unless the shrink timer exists.
            if (_shrinkTimer == null)
            {
                return;
            }
            _shrinkTimer.Stop();
            // Entering the window cancels the pending shrink and expands a collapsed panel at
            // once.
            if (_isShrink)
            {
                GrowWindow();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (_shrinkTimer == null)
            {
                return;
            }
            _shrinkTimer.Start();
        }

        private void GrowWindow()
        {
            _isShrink = false;
            MainBorder.Margin = new Thickness(0, 0, 0, 0);
            OffsetPanel.Visibility = Visibility.Collapsed;
            SourceControlPanel.Visibility = Visibility.Visible;
            TargetDevicePanel.Visibility = Visibility.Visible;
            SeparateLineImg.Visibility = Visibility.Visible;
        }

        private void ShrinkWindow()
        {
            var sourceHandle = FindWindow(DEFAULT_DRIVER_WINDOW_NAME, packWindowTitle.ToString());
            // The panel does not shrink while the window with the pack title is visible.
            if(sourceHandle != IntPtr.Zero && QuaneMexPositionManager.NativeMethods.IsWindowVisible(sourceHandle))
            {
                return;
            }

            _isShrink = true;
            // A window at the left edge keeps its strip on the left; anywhere else the 120-pixel
            // margin goes to the left side.
            if (this.Left != 0)
            {
                MainBorder.Margin = new Thickness(120, 0, 0, 0);
            }
            else
            {
                MainBorder.Margin = new Thickness(0, 0, 120, 0);
            }
            OffsetPanel.Visibility = Visibility.Visible;
            SourceControlPanel.Visibility = Visibility.Collapsed;
            TargetDevicePanel.Visibility = Visibility.Collapsed;
            SeparateLineImg.Visibility = Visibility.Collapsed;
        }

        #region Copy to disc command relative method and data structure

        /// <summary>
        /// Matches each drive that reported a start against the first job still waiting for it,
        /// removes it from that job's targets, and starts the job's own timer once no targets
        /// remain. Unmatched drives stay queued for the next tick. Jobs flagged JobFinish are then
        /// dropped.
        /// </summary>
        private void UpdateCopyGiToDiscJob()
        {
            int tempcount = _copyGiToDiscBeginDrivers.Count;
            for (int i = tempcount - 1; i >= 0; i--)
            {
                bool removeflag = false;
                foreach (MultipleCopyGiToDiscJob j in _copyGiToDiscJob)
                {
                    foreach (string driver in j.TargetDevices)
                    {
                        if (driver == _copyGiToDiscBeginDrivers[i])
                        {
                            j.TargetDevices.Remove(driver);
                            if (j.TargetDevices.Count < 1)
                            {
                                j.IntervalTimer.Start();
                            }
                            removeflag = true;
                            // Breaking right after the removal leaves the foreach over
                            // TargetDevices before the changed list is enumerated again.
                            break;
                        }
                    }

                    if (removeflag)
                    {
                        break;
                    }
                }

                if (removeflag)
                {
                    _copyGiToDiscBeginDrivers.Remove(_copyGiToDiscBeginDrivers[i]);
                }
            }

            int jobCount = _copyGiToDiscJob.Count;
            for (int i = jobCount - 1; i >= 0; i--)
            {
                if (_copyGiToDiscJob[i].JobFinish)
                {
                    _copyGiToDiscJob.Remove(_copyGiToDiscJob[i]);
                }
            }
        }

        /// <summary>
        /// Removes a finished drive from a job whose targets have all started; once no finish
        /// devices remain and the job is flagged finished, the job is removed.
        /// </summary>
        private void UpdateCopyGiToDiscJobFinishDriver(string path)
        {
            foreach (MultipleCopyGiToDiscJob job in _copyGiToDiscJob)
            {
                if (job.TargetDevices.Count == 0 && job.FinishDevices.Contains(path))
                {
                    job.FinishDevices.Remove(path);
                    if ((job.FinishDevices.Count < 1) && job.JobFinish)
                    {
                        if (!job.IntervalTimer.IsEnabled)
                        {
                            job.IntervalTimer.Stop();
                        }
                        _copyGiToDiscJob.Remove(job);
                        // Returns right after removing the job, since the foreach over
                        // _copyGiToDiscJob cannot continue once the list has changed.
                        return;
                    }
                }
            }
        }

        protected void CopyToDiscOnTimer(Object sender, EventArgs e)
        {
            _copyToDiscIntervalTimer.Stop();
            UpdateCopyGiToDiscJob();
            // Polls every five seconds only while reported start drives are still unmatched.
            if (_copyGiToDiscBeginDrivers.Count > 0)
            {
                _copyToDiscIntervalTimer.Start();
            }
        }

        /// <summary>
        /// Handles the end of a copy job's image phase. For result 201 or 202, the job and image
        /// files are deleted and the job ends. For any other result, the image is sent to the
        /// targets as a new image-to-disc job. A drive with no running copy job is treated as a
        /// target finishing its disc copy.
        /// </summary>
        private void DoCopyToGIFinish(string device, int result)
        {
            int sourceIndex = CheckMultipleCopyJobSourceIndex(device);
            if (sourceIndex >= 0)
            {
                // The finish suffix is applied before either branch, so the job object passed to
                // DoCopytoDisc carries the marked source path.
                _multipleCopyJobList[sourceIndex].SourceDriver += MULTIPLECOPY_SOURCE_DRIVER_FINISH;
                MultipleCopyJob temCopyJob = _multipleCopyJobList[sourceIndex];
                if ((result == 202) || (result == 201))
                {
                    if (File.Exists(temCopyJob.JobFilePath))
                    {
                        File.Delete(temCopyJob.JobFilePath);
                    }
                    if (File.Exists(temCopyJob.GiFilePath))
                    {
                        File.Delete(temCopyJob.GiFilePath);
                    }
                    _multipleCopyJobList.Remove(temCopyJob);
                    PostMessage(new IntPtr(HWND_BROADCAST), Convert.ToUInt32(_nMessageID), deviceListMgr.MainHandle, WINDOW_REFRESH);
                }
                else
                {
                    messageManager.BurnOrCopyCountList = this.GetCheckedTargetDeviceBurnOrCopyCountList();
                    messageManager.DoCopytoDisc(temCopyJob);
                    MultipleCopyGiToDiscJob newCopyGiToDiscJob = new MultipleCopyGiToDiscJob();
                    // The targets and finish devices start as two separate copies of the same
                    // drive list, so each can shrink on its own.
                    newCopyGiToDiscJob.TargetDevices = new List<string>(messageManager.CopyGIToDiscDevices);
                    newCopyGiToDiscJob.FinishDevices = new List<string>(messageManager.CopyGIToDiscDevices);
                    newCopyGiToDiscJob.FilePath = temCopyJob.GiFilePath;
                    _copyGiToDiscJob.Add(newCopyGiToDiscJob);
                    _multipleCopyJobList.Remove(temCopyJob);
                    if (!_copyToDiscIntervalTimer.IsEnabled)
                    {
                        _copyToDiscIntervalTimer.Start();
                    }
                }
            }
            else
            {
                if(_copyGiToDiscJob.Count > 0)
                {
                    UpdateCopyGiToDiscJobFinishDriver(device);
                }
            }
        }
        #endregion

        private void UpdateDeviceState(string path, int mode)
        {
            bool inMultipleCopyJob = CheckDriverInMultipleCopyJob(path);
            if (inMultipleCopyJob)
            {
                JudegWindowVisibility();
                return;
            }
            // The mode's tens digit updates the target list and its units digit the source list;
            // mode 11 puts the drive in both with value 1.
            deviceListMgr.UpdateTargetDriverList(path, mode / DEFAULT_SOURCE_RO_TARGET_SIGNAL_FIRST);
            deviceListMgr.UpdateSourceDriverList(path, mode % DEFAULT_SOURCE_RO_TARGET_SIGNAL_FIRST);

            if (!_sourceSelected && ComboBox_SourceDevice.Items.Count > 0)
            {
                // Clearing the index first makes selecting item 0 raise SelectionChanged even if
                // item 0 was already selected.
                ComboBox_SourceDevice.SelectedIndex = -1;
                ComboBox_SourceDevice.SelectedIndex = 0;

                DeviceItem currentSource = ComboBox_SourceDevice.SelectedItem as DeviceItem;
                UpdateTargetSelected(currentSource.DeviceDriverPath);
              
                SelectedDeviceChanged();
            }

            DeviceItem currentSource2 = ComboBox_SourceDevice.SelectedItem as DeviceItem;
            if (currentSource2 != null)
            {
                deviceListMgr.UpdateTargetDriver(currentSource2);
            }
            JudegWindowVisibility();
        }
    }
}
