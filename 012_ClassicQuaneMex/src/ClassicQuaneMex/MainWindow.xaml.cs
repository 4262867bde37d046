/*
 * Builds the list of files and folders to write to a selected optical drive, or, when started with
 * /EditFileList2 (mode2), to a local secure-folder target. Selecting a device rebuilds a
 * per-device tree (_tempVolumeItem, held under _rootFileListDirectory) from lists kept by
 * FileListDataMgr. Add, drop, cloud-download and remove actions edit the current directory, push
 * invalid-name counts up the tree and save the lists through DeviceListMgr. Each action ends in
 * UpdateUI, which recomputes the capacity bar and enables or disables controls. Items in an
 * encrypted earlier session stay hidden until Unlock_Click opens the archive index, checks a
 * master key, group IDs or a typed password, and merges the decrypted listing with the recorded
 * removals. Registered window messages broadcast show and hide requests and receive per-drive
 * notices that fill selectDrivers, which blocks editing for the drives listed there.
 */
#region Using directives

using ClassicQuaneMex.DataSourceFactory;
using CloudStoragePicker;
using QuaneMex.Controls;
using QuaneMex.DataSourceFactory;
using QuaneMex.Interop;
using QuaneMex.Windows.Interop;
using MelsaZa;
using RxCertificatesDLL;
using Welrano.ManagedStorage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

#endregion Using directives

namespace ClassicQuaneMex
{
	public partial class MainWindow : Window, IPickerCallback
	{
		/// <summary>
		/// wParam value that marks a drive notice in WndProc. lParam then carries a drive index
		/// times 100, plus DROPORDRAGVALUE when the drive is to be added to selectDrivers rather
		/// than removed from it.
		/// </summary>
		private const int MESSAGE_DROPORDRAGMARK = 1111;
		private const int DROPORDRAGVALUE = 10000;
		private const int FILE_NAME_LENGTH_USB_DEFAULT = 200;

		/// <summary>
		/// In mode2 UpdateLocalBurnButton swaps between these two images to match
		/// burnButton.IsEnabled.
		/// </summary>
		private const String strLocalBurn = "pack://application:,,,/ClassicQuaneMex;component/Resources/Art/local_burn.PNG";
		private const String strLocalBurnDisable = "pack://application:,,,/ClassicQuaneMex;component/Resources/Art/local_burn_Disable.PNG";
		/// <summary>
		/// Sent as the lParam of the registered broadcast message by HideAllValletraWindow and
		/// ShowAllValletraWindow. HWND_BROADCAST addresses every top-level window, so any window
		/// that registered the same message can react.
		/// </summary>
		private const int WINDOW_HIDE = 0X22B;
		private const int WINDOW_SHOW = 0X1BC;
		private const int HWND_BROADCAST = 0xffff;

		/// <summary>
		/// IsGroupPermit probes this many group slots, and each group ID is read into a buffer of
		/// GROUP_ID_LENGTH characters.
		/// </summary>
		private const int GROUP_COUNT = 100;
		private const int GROUP_ID_LENGTH = 100;

		/// <summary>
		/// Password-check outcomes. SUCCESS is 0 because the archive setup calls return 0 on
		/// success and their results are stored straight into the same variable. INIT means no
		/// check has run yet and CANCEL means the password dialog was dismissed; Unlock_Click shows
		/// no error message for either.
		/// </summary>
		private const int RESTORE_PASSWORD_RESULT_INIT = 1;
		private const int RESTORE_PASSWORD_RESULT_SUCCESS = 0;
		private const int RESTORE_PASSWORD_RESULT_ERROR = -1;
		private const int RESTORE_PASSWORD_RESULT_CANCEL = -2;

		/// <summary>
		/// Static set of drive indexes reported through WndProc, where 1 stands for drive A.
		/// FindSelectDriver returns false for a drive in this set, which makes EnableControls
		/// disable editing and stops UpdateControlDataContext from carrying another drive's list
		/// over.
		/// </summary>
		private static List<int> selectDrivers = new List<int>();
		public static uint _nMsgDeviceBurnOrCopyNumberGet;
		private bool mode2 = false;
		/// <summary>
		/// Path pieces joined by isNeedDecrypt and Unlock_Click. A drive letter plus ":\" is
		/// followed in mode2 by the secure folder and its Data subfolder; on disc the archive files
		/// sit at the drive root.
		/// </summary>
		static String VALLETRA_DRIVER_INTERVAL_SYSMBOL = @":\";
		static String VALLETRA_LOCAL_FOLDER_PATH = @"Valletra Secure Folder\";
		static String VALLETRA_LOCAL_DATA_FOLDER = @"Data\";
		static String VALLETRA_DISC_ARCHIVE_FOLDER = @"QuaneMex\";
		static String VALLETRA_ARCHIVE_DATA_FILE = "Valletra.bin";
		static String VALLETRA_ARCHIVE_READER_FILE = "QuaneMexReader.exe";
		static String VALLETRA_ARCHIVE_INDEX_FILE = "QuaneMex.RBI";
		public static uint SendMessageID;
		/// <summary>
		/// Root node of the selected device's tree; it is replaced on every device switch. It is
		/// static so the static constructor can give it a placeholder before any device loads.
		/// </summary>
		private static DirectoryInfoItem _tempVolumeItem = null;

		/// <summary>
		/// Hidden root bound as VolumeDataTree's DataContext. Its list only ever holds the current
		/// _tempVolumeItem, refilled by UpdateControlDataContext and UpdateControlDataContext2.
		/// </summary>
		private static DirectoryInfoItem _rootFileListDirectory;

		private static DirectoryInfoItem _tempRemovalItem = null;
		/// <summary>
		/// Tree of encrypted items the user removed; AddRemovedItem builds it and
		/// UpdateRemoveFileList saves it. In disc mode it starts empty on each device switch, while
		/// in mode2 it is the saved removal list.
		/// </summary>
		private DirectoryInfoItem _removeFileListDirectory;

		private DirectoryInfoItem _currentSelectedDirectory;

		private CommandBurnerMessager _messageManager;
		private DeviceListMgr _deviceListMgr;

		/// <summary>
		/// Makes the command-line drive choice apply only to the first completed device load.
		/// </summary>
		private bool firstTimeLoading = true;
		/// <summary>
		/// Drive path of the last burnable device shown. UpdateControlDataContext uses it to carry
		/// that drive's file list over to a newly chosen drive that has no list of its own.
		/// </summary>
		private String _lastVolume = null;
		private bool _isSupportRemoveEncryptedDataDisc;
		private bool _isSupportRemoveEncryptedDataUSB;

		private Picker _picker;
		static String REG_DDT_PATH = @"Software\Valletra\Valletra Burn";

		/// <summary>
		/// Creates the shared root and a placeholder volume named from the current month and day,
		/// for example "March 7" under an English culture. The placeholder is expanded and selected
		/// so the tree and CurrentSelectedDirectory have a target before any device is loaded.
		/// </summary>
		static MainWindow()
		{
			if (_tempVolumeItem == null)
			{
				_rootFileListDirectory = new DirectoryInfoItem(string.Empty, FILE_NAME_LENGTH_USB_DEFAULT);
				string dateTime = System.DateTime.Now.ToString("MMMM", new CultureInfo(CultureInfo.CurrentCulture.Name)) + " " + System.DateTime.Now.Day.ToString();
				_tempVolumeItem = new DirectoryInfoItem(dateTime, FILE_NAME_LENGTH_USB_DEFAULT);
				_tempVolumeItem.IsExpanded = true;
				_tempVolumeItem.IsSelected = true;
			}
		}

		/// <summary>
		/// A DisplayName value under the product's HKCU key, when present, replaces the product
		/// label. All device work waits for the Loaded event, so the window is shown first.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			ShowCloudButton();
			Uri uri = new Uri(@"pack://application:,,,/Resources/Art/quanemex.ico", UriKind.RelativeOrAbsolute);
			Icon = BitmapFrame.Create(uri);
			String dispName = (String)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valletra\Valletra Burn", "DisplayName", null);
			if (dispName != null)
			{
				productNameLabel.Content = dispName;
			}

			this.Loaded += OnLoaded;
		}
		/// <summary>
		/// Order matters here. The message IDs are registered first so that WndProc and the show
		/// and hide broadcasts have them. The UpdateUI call runs while no device is selected, so
		/// EnableControls falls through to DisableAllControls. LoadDrivePathList then fills the
		/// drive list. The two native flags read at the end decide whether CanRemove lets encrypted
		/// items be removed.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			SendMessageID = RegisterWindowMessage("Valletra Burn Driver Message Deliver");
			_nMsgDeviceBurnOrCopyNumberGet = RegisterWindowMessage("DDT send Changed BurnOrCopy Number");
			QuaneMex.Windows.Interop.Win32.SendNotifyMessage((IntPtr)HWND_BROADCAST, SendMessageID, IntPtr.Zero, (IntPtr)WINDOW_HIDE);
			InitFileBurnListActions();
			InitVolumeDataTreeActions();
			UpdateUI();
			LoadDrivePathList();
			_isSupportRemoveEncryptedDataDisc = IsSupportRemoveEncryptedDataDisc();
			_isSupportRemoveEncryptedDataUSB = IsSupportRemoveEncryptedDataUSB();
		}

		/// <summary>
		/// Falls back to _tempVolumeItem when nothing has been chosen, so add and remove actions
		/// always have a target directory.
		/// </summary>
		public DirectoryInfoItem CurrentSelectedDirectory
		{
			get
			{
				if (_currentSelectedDirectory == null)
					_currentSelectedDirectory = _tempVolumeItem;
				return _currentSelectedDirectory;
			}
			set
			{
				if (_currentSelectedDirectory != value)
				{
					_currentSelectedDirectory = value;
				}
			}
		}

		/// <summary>
		/// The HwndSource only exists once the window handle has been created, so the message hook
		/// is added here rather than in the constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			source.AddHook(WndProc);
		}

		/// <summary>
		/// Returns zero and leaves handled false, so WPF still processes every message, including
		/// the ones recorded here.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == _nMsgDeviceBurnOrCopyNumberGet && wParam.ToInt32() == MESSAGE_DROPORDRAGMARK)
			{
				int driIndex;
				int lpar = lParam.ToInt32();
				// Example: lParam 10300 gives (10300 - 10000) / 100 = 3, so drive 3 is added;
				// lParam 300 gives 300 / 100 = 3, so drive 3 is removed. Integer division drops
				// any remainder below 100.
				if (lpar >= DROPORDRAGVALUE)
				{
					driIndex = (lpar - DROPORDRAGVALUE) / 100;
					if (!selectDrivers.Contains(driIndex))
					{
						selectDrivers.Add(driIndex);
					}
				}
				else
				{
					driIndex = lpar / 100;
					// Removing an index that is not in the list does nothing.
					selectDrivers.Remove(driIndex);
				}
			}
			return IntPtr.Zero;
		}
		private void InitFileBurnListActions()
		{
			FileBurnList.PreviewDrop += FileBurnList_Drop;
			FileBurnList.PreviewDragOver += FileBurnList_DragOver;
			FileBurnList.MouseDoubleClick += FileBurnList_MouseDoubleClick;
			FileBurnList.MouseDown += FileBurnList_MouseDown;
			FileBurnList.MouseLeftButtonDown += FileBurnList_LeftMouseDown;
			FileBurnList.SelectionChanged += FileBurnList_SelectionChanged;
		}

		private void InitVolumeDataTreeActions()
		{
			VolumeDataTree.MouseDown += VolumeDataTree_MouseDown;
			VolumeDataTree.KeyDown += VolumeDataTree_KeyDown;
			// The tree binds to the hidden root, so swapping _tempVolumeItem in the root's list
			// changes what the tree shows.
			VolumeDataTree.DataContext = _rootFileListDirectory;
		}

		/// <summary>
		/// Any click in the tree ends an open rename; F2 starts one on the selected node.
		/// </summary>
		private void VolumeDataTree_MouseDown(object sender, MouseEventArgs e)
		{
			SetCurrentItemInEditMode(false);
		}
		private void VolumeDataTree_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.F2)
				SetCurrentItemInEditMode(true);
		}
		/// <summary>
		/// Nodes marked as not editable are ignored. Directories and files each carry their own
		/// tree edit flag.
		/// </summary>
		private void SetCurrentItemInEditMode(bool EditMode)
		{
			if (VolumeDataTree.SelectedItem is FileSystemInfoItem &&
					((FileSystemInfoItem)VolumeDataTree.SelectedItem).IsEditable == false)
			{
				return;
			}
			else if (VolumeDataTree.SelectedItem is DirectoryInfoItem)
			{
				DirectoryInfoItem selected = (DirectoryInfoItem)VolumeDataTree.SelectedItem;
				selected.IsTreeViewInEditMode = EditMode;
			}
			else
			{
				((FileInfoItem)VolumeDataTree.SelectedItem).IsTreeViewInEditMode = EditMode;
			}
		}

		/// <summary>
		/// Runs only when the real combo is still empty. A placeholder combo then shows a localized
		/// "loading" entry in its place.
		/// </summary>
		public void onStartLoadingDeviceList()
		{
			if (DriverComboBox.Items.Count == 0)
			{
				DriverComboBox.Visibility = Visibility.Hidden;
				DummyWaitComboBox.Visibility = Visibility.Visible;
				DummyWaitComboBox.Items.Clear();
				DummyWaitComboBox.Items.Insert(0, Application.Current.FindResource("Loading_device").ToString());
				DummyWaitComboBox.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// When devices exist, the real combo is shown. On the first load only, a drive given as
		/// the second argument after the program path (args[0] is the executable) overrides
		/// selectedIndex. A negative index leaves the current selection as it is. With no devices,
		/// the placeholder combo switches to a "not found" text.
		/// </summary>
		public void onLoadingDeviceListComplete(int selectedIndex)
		{
			if (DriverComboBox.Items.Count > 0)
			{
				DriverComboBox.Visibility = Visibility.Visible;
				DummyWaitComboBox.Visibility = Visibility.Hidden;
				if (firstTimeLoading)
				{
					string[] args = Environment.GetCommandLineArgs();
					if (args.Length > 2)
					{
						selectedIndex = DeviceListMgr.GetDeviceListMgrInstance().GetDriverIndex(args[2]);
					}
					firstTimeLoading = false;
				}
				if (selectedIndex >= 0)
				{
					DriverComboBox.SelectedIndex = selectedIndex;
				}
			}
			else
			{
				DummyWaitComboBox.Items.Clear();
				DummyWaitComboBox.Items.Insert(0, Application.Current.FindResource("device_Not_Found").ToString());
				DummyWaitComboBox.SelectedIndex = 0;
			}
          
		}

		/// <summary>
		/// With "/EditFileList2 &lt;target&gt;" the window runs in mode2: the device manager is
		/// built for that one target, which is selected straight away, and the titles change to the
		/// local-compilation texts. Otherwise the shared device manager gets this window as its
		/// message handler and starts loading devices, and the combo is filled as they arrive. The
		/// burn-command sender is created last in both cases, and Burn_Click relies on it.
		/// </summary>
		private void LoadDrivePathList()
		{
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length >= 3
				&& args[1] == "/EditFileList2")
			{
				mode2 = true;
				_deviceListMgr = DeviceListMgr.GetDeviceListMgrInstance(args[2]);
				DriverComboBox.ItemsSource = _deviceListMgr.DeviceInfoItems;
				DriverComboBox.SelectedValuePath = "DriveIndex";
				DriverComboBox.DisplayMemberPath = "DisplayDirverName";
				DriverComboBox.SelectedIndex = 0;
				CompilationTitle.Content = Application.Current.FindResource("Disk_Compilation");
				burnTxt.Text = Application.Current.FindResource("Start_Now").ToString();
				UpdateLocalBurnButton();
			}
			else
			{
				_deviceListMgr = DeviceListMgr.GetDeviceListMgrInstance();
				_deviceListMgr.initMessageHandler(this);
				DriverComboBox.ItemsSource = _deviceListMgr.DeviceInfoItems;
				DriverComboBox.SelectedValuePath = "DriveIndex";
				DriverComboBox.DisplayMemberPath = "DisplayDirverName";
				_deviceListMgr.startLoadingDeviceList();
				UpdateControlDataContext();
			}
			_messageManager = new CommandBurnerMessager();
		}

		/// <summary>
		/// Only mode2 swaps the image. It has to be called after burnButton.IsEnabled changes, as
		/// DisableAllControls and EnableControls do.
		/// </summary>
		private void UpdateLocalBurnButton()
		{
			if (mode2)
			{
				if (burnButton.IsEnabled)
				{
					burnImage.Source = Util.GetBitmapImageAsUri(strLocalBurn, false);
				}
				else
				{
					burnImage.Source = Util.GetBitmapImageAsUri(strLocalBurnDisable, false);
				}
			}
		}

		private void DriverComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// workaround of DriverComboBox's selection null
			if (DriverComboBox.SelectedItem == null && DriverComboBox.Items.Count > 0)
			{
				DriverComboBox.SelectedIndex = 0;
			}

        	// Keeps the device list's collection view on the same position as the combo.
        	_deviceListMgr.View.MoveCurrentToPosition(DriverComboBox.SelectedIndex);
			if (mode2)
			{
				UpdateControlDataContext2();
			}
			else
			{
				// The lists are saved before UpdateControlDataContext reloads them from
				// FileListDataMgr and replaces _tempVolumeItem, so edits made for the previously
				// selected device are kept.
				_deviceListMgr.SaveFileListForEachDevice();
				UpdateControlDataContext();
			}
         
			UpdateUI();
		}

		/// <summary>
		/// Labels the capacity scale. The scale uses the media capacity, or the bytes in use when
		/// they exceed capacity, so an overfull list still fits on the scale. Without a known
		/// capacity it uses a fixed default size.
		/// </summary>
		private void AdjustIndicate()
		{
			DeviceInfoItem deviceInfo = DriverComboBox.SelectedItem as DeviceInfoItem;
			long maxSize = 4724464026;

			if (deviceInfo != null && deviceInfo.MediaCapacity != 0)
			{
				if (deviceInfo.MediaBytesUsed < deviceInfo.MediaCapacity)
					maxSize = (Int64)deviceInfo.MediaCapacity;
				else
					maxSize = (Int64)deviceInfo.MediaBytesUsed;
			}

			for (int i = 0; i < discIndicateLine.Children.Count; i++)
			{
				TextBlock txtBlkLine = discIndicateLine.Children[i] as TextBlock;
				// Each label shows one tenth of the scale, in MiB, times its grid column. Example:
				// a capacity of 734003200 bytes gives 734003200 / 1024 / 1024 / 10 = 70, so the
				// label in column 5 reads "350MB".
				long Volects = maxSize / 1024 / 1024 / 10;
				txtBlkLine.Text = Convert.ToString(Volects * Grid.GetColumn(txtBlkLine)) + "MB";
				if (i != 0)
				{
					// Every label but the first is shifted 20 units left.
					txtBlkLine.Margin = new Thickness(-20, 0, 0, 0);
				}
			}

		}

		/// <summary>
		/// Fills the selected device's used, free and percentage fields that the capacity bar binds
		/// to, then relabels the scale.
		/// </summary>
		private void UpdateAddedFileSizePercentage()
		{
			DeviceInfoItem deviceInfo = DriverComboBox.SelectedItem as DeviceInfoItem;
			if (deviceInfo != null)
			{
				if (deviceInfo.MediaCapacity != 0)
				{
					// In mode2, or while the disc's earlier session is still locked, the disc's
					// existing contents are not in the tree, so DiscVolumeSize is added to the
					// tree size. On an unlocked disc, UpdateControlDataContext has already merged
					// the disc contents into _tempVolumeItem through AddSubItems, so the tree size
					// alone is used.
					if (mode2 || isNeedDecrypt())
						deviceInfo.MediaBytesUsed = (UInt64)_tempVolumeItem.GetTotalSize() + deviceInfo.DiscVolumeSize;
					else
						deviceInfo.MediaBytesUsed = (UInt64)_tempVolumeItem.GetTotalSize();

					// Media that cannot take more data and has no original free space is shown as
					// full.
					if (deviceInfo.MediaBytesOriginalFree == 0 && !MediaCanBurn(deviceInfo.MediaState, deviceInfo.MediaType, deviceInfo.FormatType))
					{
						deviceInfo.MediaBytesUsed = deviceInfo.MediaCapacity;
						deviceInfo.AddedPercentage = 100;
						deviceInfo.OriginalPercentage = 1;
						deviceInfo.ExceedPercentage = 1;
					}
					else if (deviceInfo.MediaCapacity < deviceInfo.MediaBytesUsed)
					{
						deviceInfo.MediaBytesFree = 0;
						deviceInfo.OriginalPercentage = (double)deviceInfo.DiscVolumeSize / deviceInfo.MediaBytesUsed;
						deviceInfo.AddedPercentage = 100;
						deviceInfo.ExceedPercentage = (double)deviceInfo.MediaCapacity / deviceInfo.MediaBytesUsed;	
						
					}
					else
					{
						deviceInfo.MediaBytesFree = deviceInfo.MediaCapacity - deviceInfo.MediaBytesUsed;
						deviceInfo.OriginalPercentage = (deviceInfo.MediaBytesUsed > 0) ? (double)deviceInfo.DiscVolumeSize / deviceInfo.MediaBytesUsed : 0;
						deviceInfo.AddedPercentage = deviceInfo.MediaBytesUsed * 100.0 / deviceInfo.MediaCapacity;
						deviceInfo.ExceedPercentage = 1;
					}
				}
				else
				{
					// Without a known capacity, the percentage is taken against the same fixed
					// default size that AdjustIndicate uses.
					deviceInfo.AddedPercentage = _tempVolumeItem.GetTotalSize() * 100 / 4724464026;
					deviceInfo.OriginalPercentage = 0;
					deviceInfo.ExceedPercentage = 1;
				}
			}
			AdjustIndicate();
		}

		private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		/// <summary>
		/// Saves every device's list before closing, then asks the other windows to show again.
		/// </summary>
		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			if (_deviceListMgr != null)
			{
				_deviceListMgr.SaveFileListForEachDevice();
			}
			Close();
			ShowAllValletraWindow();
		}

		/// <summary>
		/// The selected files' sizes are summed so free space can be checked before anything is
		/// added. JudgeStart is given the number of incoming entries before that check runs.
		/// AddFiles receives the removal tree, and any change in invalid-name count is pushed up to
		/// the root before the list is saved.
		/// </summary>
		private void AddNewFile_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog dlgAddFile = new System.Windows.Forms.OpenFileDialog();

			dlgAddFile.Multiselect = true;
			if (dlgAddFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				List<FileInfo> files = new List<FileInfo>();
				CurrentSelectedDirectory.JudgeStart(dlgAddFile.FileNames.Length);
                 
				float totalSize = 0;
				foreach (string fileName in dlgAddFile.FileNames)
				{
					FileInfo file = new FileInfo(fileName);
					totalSize += file.Length;
					if (file != null)
					{
						files.Add(file);
					}
				}
                
				// If the files do not fit, the method returns before UpdateUI runs, so the
				// controls keep their previous state.
				bool ret = AddedFolderAndFilesSizeIsSuitable(totalSize);
				if (!ret)
				{
					return;
				}

				CurrentSelectedDirectory.AddFiles(files, false, _removeFileListDirectory);
				UpdateRemoveFileList();
				if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
				{
					UpUpdateInvalidFileCount(CurrentSelectedDirectory);
				}
				UpdateCurrentFileList();
			}
           
			UpdateUI();
		}

		/// <summary>
		/// The folder's size is measured by building a temporary DirectoryInfoItem over it. The
		/// folder then goes through the same fit check, JudgeStart, invalid-count update and save
		/// steps as added files.
		/// </summary>
		private void AddNewFolder_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog dlgAddFolder = new System.Windows.Forms.FolderBrowserDialog();
			if (dlgAddFolder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				DirectoryInfo folder = new DirectoryInfo(dlgAddFolder.SelectedPath);
				float totalSize = GetFolderTotalSize(dlgAddFolder.SelectedPath);

				bool ret = AddedFolderAndFilesSizeIsSuitable(totalSize);
				if (!ret)
				{
					return;
				}

				List<DirectoryInfo> folders = new List<DirectoryInfo>();
				CurrentSelectedDirectory.JudgeStart(1);
				folders.Add(folder);
				CurrentSelectedDirectory.AddFolders(folders, false, _removeFileListDirectory);
				if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
				{
					UpUpdateInvalidFileCount(CurrentSelectedDirectory);
				}
				UpdateCurrentFileList();
			}
			UpdateUI();
		}

		/// <summary>
		/// With compression on, the final size is not known, so the check is skipped. Otherwise it
		/// only rejects additions when the disc already holds data (MediaBytesOriginalUsed &gt; 0)
		/// and the new total exceeds MediaBytesFree. Example: 100 MB free and 150 MB to add shows
		/// the message and returns false. On media without earlier data, an overfull list is
		/// allowed and is shown as overflow on the bar.
		/// </summary>
		private bool AddedFolderAndFilesSizeIsSuitable(float totalSize)
		{
			if (IsCompress())
				return true;
			DeviceInfoItem deviceInfo = DriverComboBox.SelectedItem as DeviceInfoItem;
			if (deviceInfo != null &&
				deviceInfo.MediaBytesOriginalUsed > 0 &&
				deviceInfo.MediaBytesFree < totalSize)
			{
				MessageBox.Show(Application.Current.FindResource("MB_NOT_ENOUGH_FREE_SPACE").ToString(), "Valletra Burn", MessageBoxButton.OK);
				return false;
			}
            return true;
		}

		/// <summary>
		/// The button check also guards the Delete key, which calls this handler through
		/// Window_KeyDown. A selection in the file list takes priority over the tree selection.
		/// </summary>
		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			if (!deleteFileButton.IsEnabled)
				return;
			if (FileBurnList.SelectedItems.Count > 0)
			{
				FileBurnList_RemoveSelectedItems();
			}
			else
			{
				VolumeDataTree_RemoveSelectedItem();
			}
		}

		/// <summary>
		/// An encrypted item is first recorded in the removal tree so that the removal is saved.
		/// The parent falls back to the volume root for top-level nodes. A folder subtracts its
		/// whole InvalidNameFileCount and a file subtracts 1 only when its name is invalid. The
		/// change is pushed up before the node is removed from its parent.
		/// </summary>
		private void VolumeDataTree_RemoveSelectedItem()
		{
			FileSystemInfoItem removeItem = (VolumeDataTree.SelectedItem as FileSystemInfoItem);
			if (removeItem.IsEncryptedFile)
			{
				AddRemovedItem(removeItem);
				UpdateRemoveFileList();
			}

			DirectoryInfoItem parent;
			if (removeItem is DirectoryInfoItem)
			{
				parent = (removeItem as DirectoryInfoItem).ParentDirectory;
				if (parent == null)
				{
					parent = _tempVolumeItem;
				}
				parent.InvalidFileCountDifference -= (removeItem as DirectoryInfoItem).InvalidNameFileCount;
			}
			else
			{
				parent = (removeItem as FileInfoItem).ParentDirectory;
				if (parent == null)
				{
					parent = _tempVolumeItem;
				}
				parent.InvalidFileCountDifference -= (removeItem as FileInfoItem).IsInvalidName ? 1 : 0;
			}

			if (parent.InvalidFileCountDifference != 0)
			{
				UpUpdateInvalidFileCount(parent);
			}
			parent.FileSystemInfoItemList.Remove(removeItem);
            
			UpdateUI();
		}

		/// <summary>
		/// Copies an item's path into the removal tree, creating any missing folders along the way.
		/// Example: FileFullName "\a\b\c.txt" splits into "", "a", "b", "c.txt" and yields the
		/// prefixes "\a", "\a\b" and "\a\b\c.txt". Folder nodes "a" ("\a") and "b" ("\a\b") are
		/// found by full name or created, and the leaf is then placed under "b".
		/// </summary>
		private void AddRemovedItem(FileSystemInfoItem removeItem)
		{
			string fullName = removeItem.FileFullName;
			string[] separator = fullName.Split(new[] { '\\' });
			String[] res = fullName.Split(new[] { '\\' });
			String r = null;
			int i;
			// The leading empty segment comes from the path's initial backslash, so prefix
			// building starts at index 1 and each prefix begins with "\".
			for (i = 1; i < res.Length; i++)
			{
				r += @"\" + res[i];
				res[i] = r;
			}
			DirectoryInfoItem tmp = _removeFileListDirectory;

			// Only intermediate segments become folders; the last segment is the removed item
			// itself.
			for (int k = 1; k < res.Length - 1; k++)
			{
				if (res[k].Length <= 0)
				{
					continue;
				}
				bool exist = false;
				for (int o = 0; o < tmp.FileSystemInfoItemList.Count(); o++)
				{
					if (tmp.FileSystemInfoItemList[o].FileFullName == res[k])
					{
						tmp = (DirectoryInfoItem)tmp.FileSystemInfoItemList[o];
						exist = true;
						break;
					}
				}
				if (!exist)
				{
					DirectoryInfoItem d = new DirectoryInfoItem(separator[k], FILE_NAME_LENGTH_USB_DEFAULT);
					d.FileFullName = res[k];
                    
					tmp.FileSystemInfoItemList.Add(d);
					d.ParentDirectory = tmp;
					tmp = d;
				}
			}
            
			// For a removed folder whose node already exists, the node's children are cleared,
			// because the folder as a whole now stands for the removal. The lookup compares each
			// child's FileFullName with the removed folder's DisplayFileName.
			if (removeItem is DirectoryInfoItem)
			{
				DirectoryInfoItem item = (DirectoryInfoItem)removeItem;
				bool RemoveItemsExist = false;
				for (int i2 = 0; i2 < tmp.FileSystemInfoItemList.Count(); i2++)
				{
					if (tmp.FileSystemInfoItemList[i2].FileFullName == item.DisplayFileName)
					{
						tmp = (DirectoryInfoItem)tmp.FileSystemInfoItemList[i2];
						tmp.FileSystemInfoItemList.Clear();
						RemoveItemsExist = true;
						break;
					}

				}
				if (!RemoveItemsExist)
				{
					DirectoryInfoItem d = new DirectoryInfoItem(item.DisplayFileName, FILE_NAME_LENGTH_USB_DEFAULT);
					d.FileFullName = item.FileFullName;
					tmp.FileSystemInfoItemList.Add(d);
					d.ParentDirectory = tmp;
				}
			}
			else
			{
				// A removed file is always added as a new leaf, without a duplicate check.
				FileInfoItem item = (FileInfoItem)removeItem;
				FileInfoItem f = new FileInfoItem(new FileInfo(item.DisplayFileName), item.FileNameMaxLength);
				f.FileFullName = item.FileFullName;
				tmp.FileSystemInfoItemList.Add(f);
				f.ParentDirectory = tmp;
			}
		}

		/// <summary>
		/// Removable items are copied out of SelectedItems first, because removing them from the
		/// bound list changes SelectedItems during enumeration. Encrypted items go into the removal
		/// tree, and invalid-name counts are adjusted as in the tree removal.
		/// </summary>
		private void FileBurnList_RemoveSelectedItems()
		{
			FileSystemInfoItems deleteFileSystemInfoItems = new FileSystemInfoItems();
			int index = FileBurnList.SelectedIndex;
			foreach (FileSystemInfoItem item in FileBurnList.SelectedItems)
			{
				if (CanRemove(item))
				{
					deleteFileSystemInfoItems.Add(item);
				}
			}
			bool flag = false;
			foreach (FileSystemInfoItem item in deleteFileSystemInfoItems)
			{
				if (item.IsEncryptedFile)
				{
					AddRemovedItem(item);
					flag = true;
				}

				if (item is DirectoryInfoItem)
				{
					DirectoryInfoItem folder = (DirectoryInfoItem)item;
					CurrentSelectedDirectory.InvalidFileCountDifference -= folder.InvalidNameFileCount;
				}
				else
				{
					FileInfoItem file = (FileInfoItem)item;
					CurrentSelectedDirectory.InvalidFileCountDifference -= (file.IsInvalidName) ? 1 : 0;
				}
				CurrentSelectedDirectory.FileSystemInfoItemList.Remove(item);
			}
			if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
			{
				UpUpdateInvalidFileCount(CurrentSelectedDirectory);
			}
			UpdateCurrentFileList();
			if (flag)
				UpdateRemoveFileList();
			// Keeps the selection near where it was. Example: if index 3 was selected and only 3
			// items remain, item 2 is selected; an empty list gets -1, meaning no selection.
			if (index < FileBurnList.Items.Count)
				FileBurnList.SelectedIndex = index;
			else
				FileBurnList.SelectedIndex = FileBurnList.Items.Count - 1;
			UpdateUI();
		}

		/// <summary>
		/// Collects the removable items before removing any, since the loop would otherwise modify
		/// the list it enumerates. Non-removable items, such as data already on the disc, stay in
		/// place.
		/// </summary>
		private void RemoveAll_Click(object sender, RoutedEventArgs e)
		{
			FileSystemInfoItems deleteFileSystemInfoItems = new FileSystemInfoItems();
			if (CurrentSelectedDirectory.FileSystemInfoItemList.Count > 0)
			{
				foreach (FileSystemInfoItem item in CurrentSelectedDirectory.FileSystemInfoItemList)
				{
					if (CanRemove(item))
					{
						deleteFileSystemInfoItems.Add(item);
					}
				}

				bool flag = false;
				foreach (FileSystemInfoItem item in deleteFileSystemInfoItems)
				{
					if (item.IsEncryptedFile)
					{
						AddRemovedItem(item);
						flag = true;
					}

					if (item is DirectoryInfoItem)
					{
						DirectoryInfoItem folder = (DirectoryInfoItem)item;
						CurrentSelectedDirectory.InvalidFileCountDifference -= folder.InvalidNameFileCount;
					}
					else
					{
						FileInfoItem file = (FileInfoItem)item;
						if (file.IsInvalidName)
						{
							CurrentSelectedDirectory.InvalidFileCountDifference -= 1;
						}
					}
					CurrentSelectedDirectory.FileSystemInfoItemList.Remove(item);
				}
				if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
				{
					UpUpdateInvalidFileCount(CurrentSelectedDirectory);
				}
				if (flag)
					UpdateRemoveFileList();
				UpdateCurrentFileList();
			}
			UpdateUI();
		}

		private void Rename_Click(object sender, RoutedEventArgs e)
		{
			FileBurnList_RenameSelectedItems();
		}

		/// <summary>
		/// The volume root can always be renamed here. Items without a full name and encrypted
		/// items cannot. In mode2 every other item can be renamed; on disc, only items whose full
		/// name does not begin with the drive path can.
		/// </summary>
		private bool CanRename(FileSystemInfoItem item)
		{
			if (item == _tempVolumeItem)
				return true;
			String driver = CurrentSelectedDevice().DeviceDriverPath;

			if (item == null || item.FileFullName == null || item.FileFullName == string.Empty || item.IsEncryptedFile)
				return false;
			if (mode2)
				return true;

			// Example with drive "E": "C:\docs\a.txt" differs at the first character, so it
			// returns true (the file was added by the user); "E:\docs" matches, so it returns
			// false (the file is already on the disc).
			for (int i = 0; i < driver.Length; i++)
			{
				if (driver[i] != item.FileFullName[i])
					return true;
			}
			return false;
		}

		private void FileBurnList_RenameSelectedItems()
		{
			FileSystemInfoItem renameItem = FileBurnList.SelectedItem as FileSystemInfoItem;
			if (renameItem != null && CanRename(renameItem))
				renameItem.IsListBurnInEditMode = true;
			FileBurnList.Items.Refresh();
		}

		/// <summary>
		/// An encrypted earlier session is present when the archive data file exists. In USB mode
		/// it is looked for under the secure folder's Data subfolder, on disc under the drive root.
		/// valletraPath is built but not used for the check.
		/// </summary>
		private bool isNeedDecrypt()
		{
			String valletraPath = CurrentSelectedDevice().DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYSMBOL;
			String tempDeviceDriverPath = valletraPath;

			if (mode2)
			{
				valletraPath += VALLETRA_LOCAL_FOLDER_PATH;
				tempDeviceDriverPath = tempDeviceDriverPath + VALLETRA_LOCAL_FOLDER_PATH + VALLETRA_LOCAL_DATA_FOLDER;
			}
			else
			{
				valletraPath += VALLETRA_DISC_ARCHIVE_FOLDER;
			}

			bool NeedDecrypt = File.Exists(tempDeviceDriverPath + VALLETRA_ARCHIVE_DATA_FILE);

			return NeedDecrypt;
		}

		/// <summary>
		/// Depth-first search for the first visual whose exact type matches; subclasses do not
		/// count. ApplyTemplate is called first so that templated children exist before the visual
		/// tree is walked.
		/// </summary>
		public static Visual GetDescendantByType(Visual element, Type type)
		{
			if (element == null) return null;
			if (element.GetType() == type) return element;
			Visual foundElement = null;
			if (element is FrameworkElement)
			{
				(element as FrameworkElement).ApplyTemplate();
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
				{
					Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
					foundElement = GetDescendantByType(visual, type);
					if (foundElement != null)
						break;
				}
			}

			return foundElement;
		}

		/// <summary>
		/// Resizes the first column header found in FileBurnList. Callers add Unlock.Height while
		/// the Unlock button is shown.
		/// </summary>
		private void SetListViewHeaderHeight(double height)
		{
			GridViewColumnHeader header = GetDescendantByType(FileBurnList, typeof(GridViewColumnHeader)) as GridViewColumnHeader;
			header.Height = height;
			header.VerticalContentAlignment = VerticalAlignment.Top;
		}

		/// <summary>
		/// Turns each node of SourceItem back into file-system entries so that AddFiles and
		/// AddFolders read them again under ParenetItem. Files are rebuilt from SourceFilePath plus
		/// SourceFileName, and folders from SourceFilePath alone. The removal tree is saved
		/// afterwards.
		/// </summary>
		private void AddSubItems(DirectoryInfoItem ParenetItem, DirectoryInfoItem SourceItem)
		{
			List<FileInfo> f = new List<FileInfo>();
			List<DirectoryInfo> d = new List<DirectoryInfo>();
			foreach (FileSystemInfoItem item in SourceItem.FileSystemInfoItemList)
			{
				if (item is FileInfoItem)
				{
					f.Add(new FileInfo(item.SourceFilePath + item.SourceFileName));
				}
				if (item is DirectoryInfoItem)
				{
					d.Add(new DirectoryInfo(item.SourceFilePath));
				}
			}
			ParenetItem.JudgeStart(SourceItem.ContainerFileCount + SourceItem.ContainerFolderCount, true);
			ParenetItem.AddFiles(f, false, _removeFileListDirectory);
			ParenetItem.AddFolders(d, false, _removeFileListDirectory);
			UpdateRemoveFileList();
		}

		/// <summary>
		/// Sets up mode2. Drive selection, eject, copy count and unlock are hidden, and Unlock
		/// reappears only when an archive data file exists. The saved add and remove lists for the
		/// target become the volume and the removal tree, and the volume is placed as the only
		/// child of the hidden root.
		/// </summary>
		private void UpdateControlDataContext2()
		{
			DriverComboBox.Visibility = Visibility.Hidden;
			DummyWaitComboBox.Visibility = Visibility.Hidden;
			ejectButton.Visibility = Visibility.Hidden;
			Unlock.Visibility = Visibility.Hidden;

			BurnNumberSpinner.Visibility = Visibility.Hidden;
			CopyNumberText.Visibility = Visibility.Hidden;
			SetListViewHeaderHeight(22);
			if (isNeedDecrypt())
			{
				Unlock.Visibility = Visibility.Visible;
				SetListViewHeaderHeight(22 + Unlock.Height);
			}
			windowTitle.Text = GetLocalDisplayName();
			FileListDataMgr fileListDataMgr = FileListDataMgr.GetFileListDataMgrInstance();
			_tempVolumeItem = CurrentSelectedDevice().VolumeDirectory = fileListDataMgr.GetFileListAsDriverPath(CurrentSelectedDevice().DeviceDriverPath, true ,"Add");
			_tempRemovalItem = CurrentSelectedDevice().RemovalDirectory = fileListDataMgr.GetFileListAsDriverPath(CurrentSelectedDevice().DeviceDriverPath, true, "Remove");
			// While the archive is locked, IsAddedFileExistsChecked is false; it turns true once
			// no unlock is pending.
			_tempVolumeItem.IsAddedFileExistsChecked = (Unlock.Visibility == System.Windows.Visibility.Visible) ? false : true;
			_removeFileListDirectory = _tempRemovalItem;
			_rootFileListDirectory.FileSystemInfoItemList.Clear();
			_tempVolumeItem.IsExpanded = true;
			_tempVolumeItem.IsSelected = true;

			CurrentSelectedDirectory = _tempVolumeItem;


			_rootFileListDirectory.FileSystemInfoItemList.Add(_tempVolumeItem);

			AddedFileCountLabels.DataContext = _tempVolumeItem;
			DiscSpaceLabels.DataContext = CurrentSelectedDevice();
			AddedSizePercentageBar.DataContext = CurrentSelectedDevice();
		}

		/// <summary>
		/// Rebuilds the tree for the selected disc device. On media that cannot be written, the
		/// saved list is discarded and only a name is derived. On writable media, the saved list is
		/// loaded, or the last device's list is carried over when this drive has none. The disc's
		/// existing contents are then merged in, unless an encrypted session is found, in which
		/// case Unlock is shown.
		/// </summary>
		private void UpdateControlDataContext()
		{
			Unlock.Visibility = Visibility.Hidden;
			SetListViewHeaderHeight(22);
			string curDiscName = string.Empty;
			if (CurrentSelectedDevice() != null)
			{
				FileListDataMgr fileListDataMgr = FileListDataMgr.GetFileListDataMgrInstance();
				if (!MediaCanBurn(CurrentSelectedDevice().MediaState, CurrentSelectedDevice().MediaType,CurrentSelectedDevice().FormatType))
				{
					// The saved list of unwritable media is deleted so it is not reloaded later.
					String xmlName = fileListDataMgr.GetFileListXmlNameAsDirverPath(CurrentSelectedDevice().DeviceDriverPath);
					if (System.IO.File.Exists(xmlName))
					{
						System.IO.File.Delete(xmlName);
					}
					// GetDiscDisplayName also replaces the device's VolumeDirectory with a fresh
					// node named after the shell name. For audio discs the last three characters
					// are dropped; with no usable name, the current month and day are used.
					String toolTip = GetDiscDisplayName();
					if (toolTip != string.Empty)
					{
						if (IsAudio(CurrentSelectedDevice().FormatType))
						{
							curDiscName = toolTip.Substring(0, toolTip.Length - 3);
						}
						else
						{
							curDiscName = toolTip;
						}
					}
					else
					{
						string dateTime = System.DateTime.Now.ToString("MMMM", new CultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture.Name)) + " " + System.DateTime.Now.Day.ToString();
						curDiscName = dateTime;
					}
				}
				else
				{
					CurrentSelectedDevice().VolumeDirectory = fileListDataMgr.GetFileListAsDriverPath(CurrentSelectedDevice().DeviceDriverPath, false, "Add");
					// Applies when there is no saved list, the list is empty, or it holds only
					// disc or encrypted entries, and the drive differs from the last one shown.
					// The disc name then comes from the shell when no saved list file exists and
					// the media is not blank, or from the saved list's volume name when one does.
					if (CurrentSelectedDevice().VolumeDirectory == null || (CurrentSelectedDevice().VolumeDirectory.FileSystemInfoItemList.Count() == 0 || (!AddedFileExist(CurrentSelectedDevice().VolumeDirectory.FileSystemInfoItemList))))
					{
						if (_lastVolume != null && _lastVolume != CurrentSelectedDevice().DeviceDriverPath)
						{
							String checkXmlName = fileListDataMgr.GetFileListXmlNameAsDirverPath(CurrentSelectedDevice().DeviceDriverPath);
							if (!System.IO.File.Exists(checkXmlName))
							{
								if (!FlagIsSet(CurrentSelectedDevice().MediaState, Device.MediaIsBlank))
								{
									String displayName = GetDiscDisplayName();
									if (displayName != string.Empty)
									{
										curDiscName = displayName;
									}
								}
							}
							else
							{
								curDiscName = fileListDataMgr.GetFileListAsDriverPath(CurrentSelectedDevice().DeviceDriverPath, false, "Add").DisplayFileName;
							}

							// The previous drive's list is carried over only when this drive is
							// not in selectDrivers.
							if (FindSelectDriver(CurrentSelectedDevice().DeviceDriverPath))
							{
								CurrentSelectedDevice().VolumeDirectory = fileListDataMgr.GetFileListAsDriverPath(_lastVolume, false, "Add");
							}
						}
					}
					_lastVolume = CurrentSelectedDevice().DeviceDriverPath;
				}

				CurrentSelectedDevice().RemovalDirectory = fileListDataMgr.GetFileListAsDriverPath(CurrentSelectedDevice().DeviceDriverPath, false, "Remove");
				if (CurrentSelectedDevice().VolumeDirectory == null)
				{
					string dateTime = System.DateTime.Now.ToString("MMMM", new CultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture.Name)) + " " + System.DateTime.Now.Day.ToString();
					int maxLength = Util.GetFileNameMaxLength(CurrentSelectedDevice().DeviceDriverPath);
					var dirInfo = new DirectoryInfoItem(dateTime, maxLength);
					dirInfo.SmallIcon = Util.GetBitmapSourceAsFileFullName(CurrentSelectedDevice().DeviceDriverPath + ":");
					CurrentSelectedDevice().VolumeDirectory = dirInfo;
				}
				_tempVolumeItem = CurrentSelectedDevice().VolumeDirectory;
				_tempRemovalItem = CurrentSelectedDevice().RemovalDirectory;
				// Disc mode starts each device with an empty removal tree that carries the
				// volume's name and length limit.
				_removeFileListDirectory = new DirectoryInfoItem(_tempVolumeItem.DisplayFileName, _tempVolumeItem.FileNameMaxLength);
				// The size of the data already on the disc comes from scanning the drive root.
				CurrentSelectedDevice().DiscVolumeSize = (UInt64)new DirectoryInfoItem(new DirectoryInfo(CurrentSelectedDevice().DeviceDriverPath + ":"), _tempVolumeItem.FileNameMaxLength).GetTotalSize();
				if (CurrentSelectedDevice().MediaCapacity > 0)
				{
					// With an encrypted earlier session present, the disc's contents stay hidden
					// until unlocked. Otherwise they are merged into the volume so they appear
					// beside the user's additions.
					if (isNeedDecrypt())
					{
						Unlock.Visibility = Visibility.Visible;
						SetListViewHeaderHeight(22 + Unlock.Height);
					}
					else
					{
						DirectoryInfoItem volumeDataDirectory = new DirectoryInfoItem(new DirectoryInfo(CurrentSelectedDevice().DeviceDriverPath + ":"), _tempVolumeItem.FileNameMaxLength);
						AddSubItems(_tempVolumeItem, volumeDataDirectory);

					}
				}
				CurrentSelectedDevice().VolumeDirectory.SmallIcon = Util.GetBitmapSourceAsFileFullName(CurrentSelectedDevice().DeviceDriverPath + ":");	
				DiscSpaceLabels.DataContext = CurrentSelectedDevice();
				AddedSizePercentageBar.DataContext = CurrentSelectedDevice();
				if (CurrentSelectedDevice().DeviceState != Device.State.READY)
				{
					windowTitle.Text = Application.Current.FindResource("Data_Disc").ToString() + " - " + Application.Current.FindResource("No_Disc").ToString();
				}
				else
				{
					windowTitle.Text = Application.Current.FindResource("Data_Disc").ToString() + " - " + DeviceUtil.GetStringFromMediaType(CurrentSelectedDevice().MediaType);
				}
				if (curDiscName != string.Empty)
					CurrentSelectedDevice().VolumeDirectory.DisplayFileName = curDiscName;

				// The volume name cannot be edited while the session is locked or when the media
				// cannot be written.
				_tempVolumeItem.IsEditable = VolumeNameCanEdit(CurrentSelectedDevice());
				_tempVolumeItem.IsAddedFileExistsChecked = (Unlock.Visibility == System.Windows.Visibility.Visible) ? false : true;
			}
			else
			{
				windowTitle.Text = Application.Current.FindResource("No_Support_Device").ToString();
				_tempVolumeItem.FileSystemInfoItemList.Clear();
			}

			_rootFileListDirectory.FileSystemInfoItemList.Clear();
			_tempVolumeItem.IsExpanded = true;
			_tempVolumeItem.IsSelected = true;

			CurrentSelectedDirectory = _tempVolumeItem;

			_rootFileListDirectory.FileSystemInfoItemList.Add(_tempVolumeItem);
            
			AddedFileCountLabels.DataContext = _tempVolumeItem;
		}

		/// <summary>
		/// Returns null while the combo has no selection.
		/// </summary>
		private DeviceInfoItem CurrentSelectedDevice()
		{
			if (DriverComboBox.SelectedItem != null)
				return DriverComboBox.SelectedItem as DeviceInfoItem;
			else
				return null;
		}

		/// <summary>
		/// Turns off every editing control and drop target, then syncs the burn image for mode2.
		/// </summary>
		private void DisableAllControls()
		{
			deleteFileButton.IsEnabled = false;
			addNewFileButton.IsEnabled = false;
			addNewFolderButton.IsEnabled = false;
			FileBurnList.AllowDrop = false;
			removeAllButton.IsEnabled = false;
			burnButton.IsEnabled = false;
			cloudButton.IsEnabled = false;
			UpdateLocalBurnButton();
		}

		/// <summary>
		/// Order matters. EnableControls runs last, and in ISO mode it overwrites the free, used
		/// and percentage values just computed.
		/// </summary>
		private void UpdateUI()
		{
			UpdateAddedFileSizePercentage();
			_tempVolumeItem.UpdateContainerSize();
			EnableControls();
		}

		/// <summary>
		/// ISO mode applies when the volume holds exactly one file and nothing else. A ".gi" file
		/// always qualifies; an ".iso" file qualifies only when its size fits the media capacity.
		/// Example: a single 3 GB image on 4.7 GB media returns true, and EnableControls then
		/// blocks further additions.
		/// </summary>
		private bool ISOMode()
		{
			if (_tempVolumeItem.ContainerFileCount == 1 && _tempVolumeItem.ContainerFolderCount == 0 && _tempVolumeItem.FileSystemInfoItemList.Count == 1)
			{
				FileInfoItem targetFile = _tempVolumeItem.FileSystemInfoItemList[0] as FileInfoItem;
				if (targetFile == null || targetFile.FileExtension == null)
					return false;
				else if (targetFile.FileExtension.ToLower() != ".iso" && targetFile.FileExtension.ToLower() != ".gi")
				{
					return false;
				}
				else if (targetFile.FileExtension.ToLower() == ".gi")
				{
					return true;
				}
				return (UInt64)targetFile.FileSize <= CurrentSelectedDevice().MediaCapacity;
			}
			return false;
		}
		/// <summary>
		/// Returns false when the drive letter matching an entry of selectDrivers equals curPath.
		/// Example: entry 5 gives 65 + 5 - 1 = 69, which is "E", so a curPath of "E" returns false.
		/// </summary>
		private bool FindSelectDriver(String curPath)
		{
			foreach (int dri in selectDrivers)
			{
				String driver = Char.ConvertFromUtf32(65 + dri - 1);
				if (driver == curPath)
					return false;
			}
			return true;
		}
		/// <summary>
		/// Editing is allowed only for a selected, writable device with known capacity, when the
		/// current directory is the volume root or a removable node and the drive is not in
		/// selectDrivers. Every other case disables all controls.
		/// </summary>
		private void EnableControls()
		{
			if (CurrentSelectedDevice() != null && CurrentSelectedDevice().MediaCapacity > 0 && MediaCanBurn(CurrentSelectedDevice().MediaState, CurrentSelectedDevice().MediaType, CurrentSelectedDevice().FormatType)
				&& (CurrentSelectedDirectory == _tempVolumeItem || CanRemove(CurrentSelectedDirectory)))
			{
				if (FindSelectDriver(CurrentSelectedDevice().DeviceDriverPath))
				{
					EnableBurnBtn();
					UpdateLocalBurnButton();
					EnableDeleteBtn();
					EnableRemoveAllAndBurnBtn();
					EnbaleEditCopyNumber();
					// With a lone image file, adding more is blocked and the media is shown as
					// full.
					bool isEnable = !ISOMode();
					if (!isEnable)
					{
						CurrentSelectedDevice().MediaBytesFree = 0;
						CurrentSelectedDevice().MediaBytesUsed = CurrentSelectedDevice().MediaCapacity;
						CurrentSelectedDevice().AddedPercentage = 100;
					}
					FileBurnList.AllowDrop = isEnable;
					addNewFileButton.IsEnabled = isEnable;
					addNewFolderButton.IsEnabled = isEnable;
					cloudButton.IsEnabled = isEnable;
					return;
				}
			}
			DisableAllControls();
		}
		/// <summary>
		/// True when any bit of Flag is set in State.
		/// </summary>
		private bool FlagIsSet(UInt32 State, UInt32 Flag)
		{
			return ((Flag & State) != 0) ? true : false;
		}

		/// <summary>
		/// Audio and video formats are never treated as writable. Appendable media, or DVD-RAM,
		/// DVD+RW and BD-RE types, are writable; otherwise only blank media is.
		/// </summary>
		private bool MediaCanBurn(UInt32 State, UInt64 Type, Volume.FormatType vft)
		{
			if ((IsAudio(vft)) || IsVideo(vft))
			{
				return false;
			}
			else if (FlagIsSet(State, Device.MediaIsAppendable) || (Type & Device.MediaIsDvdRam) != 0 || (Type & Device.MediaIsDvdprw) != 0 || (Type & Device.MediaIsBdre) != 0)
			{
				return true;
			}

			else if (FlagIsSet(State, Device.MediaIsBlank))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private bool IsAudio(Volume.FormatType type)
		{
			return (type == Volume.FormatType.AUDIO_CD);
		}

		private bool IsVideo(Volume.FormatType type)
		{
			return (type == Volume.FormatType.BLU_RAY || type == Volume.FormatType.HD_DVD
					|| type == Volume.FormatType.UHD_BD || type == Volume.FormatType.VCD || type == Volume.FormatType.SVCD
					|| type == Volume.FormatType.DVD_VIDEO || type == Volume.FormatType.DVD
					|| type == Volume.FormatType.DVD_VR || type == Volume.FormatType.AVCHD);
		}
		/// <summary>
		/// The volume name can be edited only on writable media without a pending encrypted
		/// session.
		/// </summary>
		private bool VolumeNameCanEdit(DeviceInfoItem t)
		{
			if (!MediaCanBurn(t.MediaState, t.MediaType, t.FormatType))
			{
				return false;
			}
			else if (isNeedDecrypt())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// An item counts as user-added when it is not encrypted and CanRemove accepts it, which on
		/// disc excludes data already on the drive.
		/// </summary>
		private bool AddedFileExist(FileSystemInfoItems List)
		{
			foreach (FileSystemInfoItem item in List)
			{
				if (!item.IsEncryptedFile && CanRemove(item))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Burning needs known capacity and no invalid names. It also needs at least one removal to
		/// record or one user-added item.
		/// </summary>
		private void EnableBurnBtn()
		{
			if (CurrentSelectedDevice() == null || CurrentSelectedDevice().MediaCapacity == 0)
			{
				burnButton.IsEnabled = false;
				return;
			}
            
			if (CurrentSelectedDevice().VolumeDirectory.InvalidNameFileCount > 0)
			{
				burnButton.IsEnabled = false;
				return;
			}

			if (_removeFileListDirectory.FileSystemInfoItemList.Count < 1 && !AddedFileExist(_tempVolumeItem.FileSystemInfoItemList))
			{
				burnButton.IsEnabled = false;
				return;
			}
			burnButton.IsEnabled = true;
		}

		/// <summary>
		/// The volume root and items without a full name cannot be removed. In mode2, encrypted
		/// items follow the native USB setting and all other items are allowed. On disc, encrypted
		/// items need the native disc setting, and any item whose full name begins with the drive
		/// path is refused, using the same prefix rule as CanRename.
		/// </summary>
		private bool CanRemove(FileSystemInfoItem item)
		{
			if (item == _tempVolumeItem)
				return false;
			String driver = CurrentSelectedDevice().DeviceDriverPath;
			if (item == null || item.FileFullName == null || item.FileFullName == string.Empty)
				return false;
			if (mode2)
				return item.IsEncryptedFile ? _isSupportRemoveEncryptedDataUSB : true;
			else if (item.IsEncryptedFile && !_isSupportRemoveEncryptedDataDisc)
				return false;
			for (int i = 0; i < driver.Length; i++)
			{
				if (driver[i] != item.FileFullName[i])
					return true;
			}
			return false;
		}

		/// <summary>
		/// Enabled by any list selection, or by a tree selection that CanRemove accepts.
		/// </summary>
		private void EnableDeleteBtn()
		{
			if (FileBurnList.SelectedItems.Count > 0 ||
				(VolumeDataTree.SelectedItem != null &&
				CanRemove(VolumeDataTree.SelectedItem as FileSystemInfoItem)))
			{
				deleteFileButton.IsEnabled = true;
			}
			else
			{
				deleteFileButton.IsEnabled = false;
			}
		}

		private bool ExistRemovableFile(DirectoryInfoItem di)
		{
			foreach (FileSystemInfoItem item in di.FileSystemInfoItemList)
			{
				if (CanRemove(item))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Remove-all needs at least one listed item and at least one removable item in the current
		/// directory.
		/// </summary>
		private void EnableRemoveAllAndBurnBtn()
		{
            
			if (FileBurnList.HasItems && ExistRemovableFile(CurrentSelectedDirectory))
			{
				removeAllButton.IsEnabled = true;
			}
			else
			{
				removeAllButton.IsEnabled = false;
			}
		}

		/// <summary>
		/// Preview events reach the handler before the list changes its selection. A single click
		/// therefore starts a rename only when the clicked row was already selected. A double click
		/// instead leaves edit mode and opens the folder.
		/// </summary>
		private void FileBurnList_Filename_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2)
			{
				(FileBurnList.SelectedItem as FileSystemInfoItem).IsListBurnInEditMode = false;
				FileBurnList_OpenSelectedItem();
				FileBurnList.Items.Refresh();
			}
			else if (FileBurnList.SelectedItem != null)
			{
				ListBoxItem lbItem = (FileBurnList.ItemContainerGenerator.ContainerFromItem(FileBurnList.SelectedItem) as ListBoxItem);
				if (lbItem.IsMouseOver && FileBurnList.SelectedItem is FileSystemInfoItem
				&& CanRename(FileBurnList.SelectedItem as FileSystemInfoItem))
				{
					(FileBurnList.SelectedItem as FileSystemInfoItem).IsListBurnInEditMode = true;
					FileBurnList.Items.Refresh();
				}
			}
		}

		/// <summary>
		/// Focuses the rename box as soon as it is created and selects its text, so typing replaces
		/// the name.
		/// </summary>
		private void ItemRenameTextbox_OnLoaded(object sender, RoutedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			tb.Focus();
			tb.SelectAll();
		}

		private void ItemRenameTextbox_OnKeyDown(object sender, KeyEventArgs e)
		{
			// commit change on Hitting Return
			if (e.Key == Key.Return)
			{
				FileBurnList_HandleRename(FileBurnList.SelectedItem as FileSystemInfoItem);
			}
		}
		/// <summary>
		/// Adds the pending difference to this directory's count, updates its invalid flag, hands
		/// the same difference to the parent and recurses, then clears it. Example: a difference of
		/// +2 turns a count of 1 into 3, the parent receives +2 in turn, and every difference along
		/// the path ends at 0.
		/// </summary>
		private void UpUpdateInvalidFileCount(DirectoryInfoItem item)
		{
			item.InvalidNameFileCount += item.InvalidFileCountDifference;
			item.setInvalidFileType(item.InvalidNameFileCount > 0);
			if (item.ParentDirectory != null)
			{
				item.ParentDirectory.InvalidFileCountDifference += item.InvalidFileCountDifference;
				UpUpdateInvalidFileCount(item.ParentDirectory);
			}
			item.InvalidFileCountDifference = 0;
		}
		/// <summary>
		/// Characters that are not allowed in file names are stripped as the user types, and the
		/// caret moves back by the number removed. Example: "ab?c" with the caret at 4 becomes
		/// "abc" with the caret at 3. The name is then written to the selected item.
		/// </summary>
		private void FileBurnList_NameChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (Util.TrimBadFileNameChars(tb.Text) != tb.Text)
			{
				int ci = tb.CaretIndex;
				String after = Util.TrimBadFileNameChars(tb.Text);
				int couldTrim = tb.Text.Length - after.Length;
				tb.Text = after;
				tb.CaretIndex = ci - couldTrim;
			}
			FileSystemInfoItem item = FileBurnList.SelectedItem as FileSystemInfoItem;
			if (item != null)
			{
				item.DisplayFileName = tb.Text;
				// A nonzero difference after the name is set means the name's validity changed. A
				// folder pushes the difference up itself; a file passes it to its parent first.
				if (item.InvalidFileCountDifference != 0)
				{
					if (item is DirectoryInfoItem)
					{
						DirectoryInfoItem pi = (DirectoryInfoItem)item;
						UpUpdateInvalidFileCount(pi);
					}
					else
					{
						FileInfoItem fi = (FileInfoItem)item;
						fi.setInvalidFileType(fi.IsInvalidName);
						if (fi.ParentDirectory != null)
						{
							fi.ParentDirectory.InvalidFileCountDifference += fi.InvalidFileCountDifference;
							fi.InvalidFileCountDifference = 0;
							UpUpdateInvalidFileCount(fi.ParentDirectory);
						}
					}
				}
			}
		}

		/// <summary>
		/// Items that lose selection while in rename mode have their rename committed.
		/// </summary>
		private void FileBurnList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (FileBurnList.Items.Count > 0)
			{
				foreach (FileSystemInfoItem item in e.RemovedItems)
				{
					if (item.IsListBurnInEditMode)
					{
						FileBurnList_HandleRename(item);
					}
				}
			}
			EnableControls();
		}

		/// <summary>
		/// Only leaves edit mode; the new name was already written by FileBurnList_NameChanged. The
		/// refresh makes the row template show the name again.
		/// </summary>
		private void FileBurnList_HandleRename(FileSystemInfoItem info)
		{
			if (info != null)
			{
				info.IsListBurnInEditMode = false;
			}
			FileBurnList.Items.Refresh();
		}

		private void Eject_Click(object sender, RoutedEventArgs e)
		{
			if (CurrentSelectedDevice() == null)
				return;
			int ret = StorageError.None;
			DeviceManager Dmgr = new DeviceManager();
			ret = (int)Dmgr.trayConrol(CurrentSelectedDevice().DriveIndex);
		}

		private void Burn_Click(object sender, RoutedEventArgs e)
		{

			int ret = StorageError.None;
			// -1 when no drive is selected.
			int driveIndex = DriverComboBox.SelectedIndex;
			if (driveIndex < 0)
			{
				return;
			}
			else
			{

				string DriverPath = _deviceListMgr.DeviceInfoItems[DriverComboBox.SelectedIndex].DeviceDriverPath;
				// Every device's list is saved before the list file's path is looked up, so the
				// burn command refers to the current edits. The window closes and the other
				// windows are shown after the command is sent.
				_deviceListMgr.SaveFileListForEachDevice();
				FileListDataMgr fileListDataMgr = FileListDataMgr.GetFileListDataMgrInstance();
				string xmlFile = fileListDataMgr.GetFileListXmlNameAsDirverPath(DriverPath);

				int copyNumber = (int)BurnNumberSpinner.Value;
				_messageManager.SendNormalBurnCommand(DriverPath, copyNumber, xmlFile);
			}
			Close();
			ShowAllValletraWindow();
		}

		private void OnDriverSystemExpanded(object sender, System.Windows.RoutedEventArgs e)
		{
			TreeViewItem item = (TreeViewItem)e.OriginalSource;
		}

		/// <summary>
		/// Selecting a directory in the tree makes it the target for add and remove actions and
		/// expands it. Editability is then set: the volume root follows VolumeNameCanEdit and other
		/// nodes follow CanRename.
		/// </summary>
		private void OnItemSelected(object sender, System.Windows.RoutedEventArgs e)
		{
			TreeViewItem item = (TreeViewItem)e.OriginalSource;
			FileSystemInfoItem fileSystemInfoItem = (FileSystemInfoItem)item.Header;
			if(fileSystemInfoItem is DirectoryInfoItem)
			{
				CurrentSelectedDirectory = (DirectoryInfoItem)fileSystemInfoItem;

				item.IsExpanded = true;
			}
			if(fileSystemInfoItem != null && CurrentSelectedDevice() != null)
				fileSystemInfoItem.IsEditable = ((fileSystemInfoItem == _tempVolumeItem)? VolumeNameCanEdit(CurrentSelectedDevice()) : CanRename(fileSystemInfoItem));

			EnableControls();
		}

		/// <summary>
		/// Measures a folder by building a DirectoryInfoItem over it with the default name length.
		/// </summary>
		private float GetFolderTotalSize(string folderName)
		{
			DirectoryInfo testFolder = new DirectoryInfo(folderName);
			DirectoryInfoItem item = new DirectoryInfoItem(testFolder, FILE_NAME_LENGTH_USB_DEFAULT);
			return item.GetTotalSize();
		}

		/// <summary>
		/// Same steps as the add buttons, but the dropped paths are split into files and folders by
		/// File.Exists. The invalid-name difference is reset before counting, entries already in
		/// the list or in the removal tree are skipped through JudgeIsAlreadyInList, and both lists
		/// are saved after each entry.
		/// </summary>
		private void FileBurnList_Drop(object sender, DragEventArgs e)
		{
			String[] fileStrings = e.Data.GetData(System.Windows.DataFormats.FileDrop) as String[];
			CurrentSelectedDirectory.JudgeStart(fileStrings.Length,false);
            
			float totalSize = 0;
			foreach (string fileString in fileStrings)
			{
				if (File.Exists(fileString))
				{
					FileInfo file = new FileInfo(fileString);
					totalSize += file.Length;
				}
				else
				{
					totalSize += GetFolderTotalSize(fileString);
				}
			}
			bool ret = AddedFolderAndFilesSizeIsSuitable(totalSize);
			if (!ret)
			{
				return;
			}

			CurrentSelectedDirectory.InvalidFileCountDifference = 0;
			foreach (string fileString in fileStrings)
			{
				if (File.Exists(fileString))
				{
					FileInfo _file = new FileInfo(fileString);
					FileInfoItem file = new FileInfoItem(_file, CurrentSelectedDirectory.FileNameMaxLength);
					if (CurrentSelectedDirectory.JudgeIsAlreadyInList(file, false, _removeFileListDirectory))
						continue;
					CurrentSelectedDirectory.FileSystemInfoItemList.Add(file);
					file.InvalidFileCountDifference = 0;
					if (file.IsInvalidName)
					{
						CurrentSelectedDirectory.InvalidFileCountDifference += 1;
						file.setInvalidFileType(true);
					}
					else
					{
						file.setInvalidFileType(false);
					}
					file.ParentDirectory = CurrentSelectedDirectory;
				}
				else
				{
					DirectoryInfo _folder = new DirectoryInfo(fileString);
					DirectoryInfoItem folder = new DirectoryInfoItem(_folder, CurrentSelectedDirectory.FileNameMaxLength);
					if (CurrentSelectedDirectory.JudgeIsAlreadyInList(folder, false, _removeFileListDirectory))
						continue;
					CurrentSelectedDirectory.FileSystemInfoItemList.Add(folder);
					CurrentSelectedDirectory.InvalidFileCountDifference += folder.InvalidNameFileCount;
					folder.ParentDirectory = CurrentSelectedDirectory;
				}
				UpdateRemoveFileList();
				UpdateCurrentFileList();
			}
			if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
			{
				UpUpdateInvalidFileCount(CurrentSelectedDirectory);
			}
			UpdateUI();
		}

		/// <summary>
		/// Only file drops are accepted, and they are shown as a copy. Marking the event handled
		/// keeps the list's default drag handling from overriding this.
		/// </summary>
		private void FileBurnList_DragOver(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
			{
				e.Effects = System.Windows.DragDropEffects.Copy;
			}
			else
			{
				e.Effects = System.Windows.DragDropEffects.None;
			}
			e.Handled = true;
		}


		/// <summary>
		/// Opens the selected row only when the pointer is over it, so double-clicks on empty space
		/// are ignored.
		/// </summary>
		private void FileBurnList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (FileBurnList.SelectedItem != null)
			{
				ListBoxItem lbItem = (FileBurnList.ItemContainerGenerator.ContainerFromItem(FileBurnList.SelectedItem) as ListBoxItem);
				if (lbItem != null && lbItem.IsMouseOver)
				{
					FileBurnList_OpenSelectedItem();
				}
			}
		}

		private void FileBurnList_MouseDown(object sender, MouseButtonEventArgs e)
		{
		}

		private void FileBurnList_LeftMouseDown(object sender, MouseButtonEventArgs e)
		{

		}

		/// <summary>
		/// Opening a folder sets its expanded and selected flags; files are ignored.
		/// </summary>
		private void FileBurnList_OpenSelectedItem()
		{
			DirectoryInfoItem item = FileBurnList.SelectedItem as DirectoryInfoItem;
			if (item != null)
			{
				item.IsExpanded = true;
				item.IsSelected = true;

			}
		}

		/// <summary>
		/// With nothing selected, the menu offers the add commands, enabled to match the add-file
		/// button. With a selection it offers remove and rename; rename is hidden for multiple
		/// selections, and both follow CanRemove and CanRename for the first selected item.
		/// </summary>
		private void FileBurnList_ContextMenu_Opened_1(object sender, RoutedEventArgs e)
		{
			if (FileBurnList.SelectedItem == null)
			{
				AddContextMenuItem.Visibility = Visibility.Visible;
				if (addNewFileButton.IsEnabled)
				{
					AddContextMenuItem.IsEnabled = true;
				}
				else
				{
					AddContextMenuItem.IsEnabled = false;
				}
				AddFilesContextMenuItem.Visibility = Visibility.Visible;
				AddFolderContextMenuItem.Visibility = Visibility.Visible;
				RemoveContextMenuItem.Visibility = Visibility.Collapsed;
				RenameContextMenuItem.Visibility = Visibility.Collapsed;
			}
			else
			{
				AddContextMenuItem.Visibility = Visibility.Collapsed;
				AddFilesContextMenuItem.Visibility = Visibility.Collapsed;
				AddFolderContextMenuItem.Visibility = Visibility.Collapsed;
				RemoveContextMenuItem.Visibility = Visibility.Visible;
				RenameContextMenuItem.Visibility = FileBurnList.SelectedItems.Count > 1 ? Visibility.Collapsed : Visibility.Visible;
            
				if (!CanRemove(FileBurnList.SelectedItem as FileSystemInfoItem))
				{
					RemoveContextMenuItem.IsEnabled = false;
				}
				else
				{
					RemoveContextMenuItem.IsEnabled = true;
				}

				if (CanRename(FileBurnList.SelectedItem as FileSystemInfoItem))
				{
					RenameContextMenuItem.IsEnabled = true;
				}
				else
				{
					RenameContextMenuItem.IsEnabled = false;
				}
			}
		}
        
		private void HideAllValletraWindow()
		{
			QuaneMex.Windows.Interop.Win32.SendNotifyMessage((IntPtr)HWND_BROADCAST, SendMessageID, IntPtr.Zero, (IntPtr)WINDOW_HIDE);
		}

		private void ShowAllValletraWindow()
		{
			QuaneMex.Windows.Interop.Win32.SendNotifyMessage((IntPtr)HWND_BROADCAST, SendMessageID, IntPtr.Zero, (IntPtr)WINDOW_SHOW);
		}

		private void treeDriverSystem_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			EnableControls();  
		}

		/// <summary>
		/// Maps the localized header text to a property: "Name" maps to DisplayFileName, "Size" to
		/// FileSize, and any other column uses its binding path. Clicking the column that is
		/// already sorted ascending switches it to descending; every other click sorts ascending.
		/// Only one sort key is kept.
		/// </summary>
		private void ColumnHeader_MouseClick(object sender, RoutedEventArgs e)
		{
			// Get the ICollectionView; we can use this to sort
			GridViewColumnHeader element = e.OriginalSource as GridViewColumnHeader;
			ICollectionView view = CollectionViewSource.GetDefaultView(FileBurnList.ItemsSource);
			if (view == null || element.Column == null)
				return;
			string propertyName;
			if (Application.Current.FindResource("Name").ToString().Equals(element.Column.Header))
			{
				propertyName = "DisplayFileName";
			}
			else if (Application.Current.FindResource("Size").ToString().Equals(element.Column.Header))
			{
				propertyName = "FileSize";
			}
			else
			{
				Binding binding = element.Column.DisplayMemberBinding as Binding;
				propertyName = binding.Path.Path;
			}
			ListSortDirection sortDirection;
			if (view.SortDescriptions.Count != 0 && view.SortDescriptions[0].PropertyName == propertyName && view.SortDescriptions[0].Direction == ListSortDirection.Ascending)
			{
				sortDirection = ListSortDirection.Descending;
			}
			else
			{
				sortDirection = ListSortDirection.Ascending;
			}
			view.SortDescriptions.Clear();
			view.SortDescriptions.Add(new SortDescription(propertyName, sortDirection));
		}

		/// <summary>
		/// Native configuration calls: settings for removing encrypted data, group permissions and
		/// IDs, compression, master password support, master key storage and stored-password
		/// decryption.
		/// </summary>
		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "IsSupportRemoveEncryptedDataUSB")]
		private static extern bool IsSupportRemoveEncryptedDataUSB();
		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "IsSupportRemoveEncryptedDataDisc")]
		private static extern bool IsSupportRemoveEncryptedDataDisc();
		[DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern uint RegisterWindowMessage(String lpString);
		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "GetPMFGorupReadPermission")]
		private static extern bool GetPMFGorupReadPermission(int index);
		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "GetPMFGorupID")]
		private static extern bool GetPMFGorupID(
			int index,
			[MarshalAs(UnmanagedType.LPWStr)]
			StringBuilder groupID);
		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "IsCompress")]
		private static extern bool IsCompress();

		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "IsEnableMasterPassword")]
		private static extern bool IsEnableMasterPassword();
		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "SetMasterKeyToReg")]
		private static extern bool SetMasterKeyToReg(
			[MarshalAs(UnmanagedType.LPWStr)]
			StringBuilder masterName,
			[MarshalAs(UnmanagedType.LPWStr)]
			StringBuilder masterKey,
			bool checkExisted);

		[DllImport("DDTConfigMix.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, EntryPoint = "DecryptPassword")]
		private static extern bool DecryptPassword(Byte[] pbData, [MarshalAs(UnmanagedType.LPStr)]
		StringBuilder pdwDecrypt, ref int pdwDataLen);

		/// <summary>
		/// Adds one archive entry to the tree as an encrypted node. Directories recurse through
		/// EnumFile. A directory gets its own node only when it is marked shown and its root
		/// already contains a backslash past position 0, so with root "" the entries under "\X" and
		/// "\X\Y" are placed flat into the parent. MergeRemovalFile skips the same two levels.
		/// </summary>
		private void InsertItemToList(IntPtr hRestore, AS_Archive_FindData fd, bool isDirectory, DirectoryInfoItem parent, String root)
		{
			FileSystemInfoItem item = new FileSystemInfoItem();

			if (isDirectory)
			{
				DirectoryInfoItem folder = new DirectoryInfoItem(fd.strFileName, parent.FileNameMaxLength);
				folder.FileFullName = root + @"\" + folder.SourceFileName;

				if (fd.bIsShow != 0 && root.LastIndexOf(@"\") > 0)
				{
					EnumFile(hRestore, folder.FileFullName, folder);
				}
				else
				{
					EnumFile(hRestore, folder.FileFullName, parent);
					return;
				}
				StringBuilder SystemDiskPath = new StringBuilder(260);
				Win32.GetWindowsDirectory(SystemDiskPath, 260);
				folder.SmallIcon = Util.GetBitmapSourceAsFileFullName(SystemDiskPath.ToString());
				(folder as DirectoryInfoItem).ParentDirectory = parent;

				item = folder;
			}
			else
			{
				// If FileInfo rejects the archive name, a plain node carrying only the name is
				// used.
				try
				{
					item = new FileInfoItem(new FileInfo(fd.strFileName), parent.FileNameMaxLength);
				}
				catch (Exception)
				{
					item.SourceFileName = fd.strFileName;
					item.DisplayFileName = fd.strFileName;
				}
				item.FileFullName = root + @"\" + fd.strFileName;
				String image = @"pack://application:,,,/ClassicQuaneMex;component/Resources/Art/FileIcon.PNG";
				(item as FileInfoItem).ParentDirectory = parent;
				item.SmallIcon = Util.GetBitmapImageAsUri(image, true);
				item.FileSize = (long)fd.nFileSize;
				item.FileType = Application.Current.FindResource("Crypt_File").ToString();

			}
			item.IsEncryptedFile = true;
			// Archive times are FILETIME ticks counted from 1601, while DateTime ticks count from
			// year 1. Adding 1600 years lines the two epochs up.
			item.LastWriteTime = new DateTime((Int64)fd.nLastWriteTime).AddYears(1600);
			parent.FileSystemInfoItemList.Add(item);
		}

		/// <summary>
		/// Looks only among encrypted children and matches by display name.
		/// </summary>
		private FileSystemInfoItem find(DirectoryInfoItem parent, string fileName)
		{
			foreach (FileSystemInfoItem item in parent.FileSystemInfoItemList)
			{
				if (item.DisplayFileName == fileName && item.IsEncryptedFile)
				{
					return item;
				}
			}
			return null;
		}
		/// <summary>
		/// When a user-added item and an encrypted item in the same directory share a display name,
		/// MergeFileNodeWithDiffrentEncryptedMode decides which one goes. A dropped encrypted item
		/// is recorded in the removal tree, and invalid counts are updated. A copy of the dropped
		/// item is queued, because the list cannot change while it is enumerated.
		/// </summary>
		private void CheckDuplicate(DirectoryInfoItem parent)
		{
			List<FileSystemInfoItem> removelist = new List<FileSystemInfoItem>();

			foreach (FileSystemInfoItem item in parent.FileSystemInfoItemList)
			{
				if (!item.IsEncryptedFile)
					foreach (FileSystemInfoItem eItem in parent.FileSystemInfoItemList)
					{
						if (eItem.IsEncryptedFile && item.DisplayFileName == eItem.DisplayFileName)
						{
							FileSystemInfoItem removeItem;
							if (parent.MergeFileNodeWithDiffrentEncryptedMode(item, eItem))
							{
								removeItem = item;
							}
							else
							{
								removeItem = eItem;
							}
							if (removeItem.IsEncryptedFile)
							{
								AddRemovedItem(removeItem);
								UpdateRemoveFileList();
							}

							if (removeItem is DirectoryInfoItem)
							{
								// parent is reassigned here to the dropped item's parent, or to
								// the volume root, and the removal loop below uses that value.
								parent = (removeItem as DirectoryInfoItem).ParentDirectory;
							}
							else
							{
								parent = (removeItem as FileInfoItem).ParentDirectory;
							}
							if (parent == null)
							{
								parent = _tempVolumeItem;
							}
							parent.InvalidFileCountDifference -= removeItem is DirectoryInfoItem ? (removeItem as DirectoryInfoItem).InvalidNameFileCount : ((removeItem as FileInfoItem).IsInvalidName ? 1 : 0);


							if (parent.InvalidFileCountDifference != 0)
							{
								UpUpdateInvalidFileCount(parent);
							}
							FileSystemInfoItem p = new FileSystemInfoItem();
							p.ReInitialize(removeItem);
							removelist.Add(p);

							break;
						}
					}
			}

			// Queued items are removed by matching full name and encryption state, so the other
			// item of the pair stays.
			foreach (FileSystemInfoItem item in removelist)
				foreach (FileSystemInfoItem eItem in parent.FileSystemInfoItemList)
				{
					if (item.FileFullName == eItem.FileFullName && eItem.IsEncryptedFile == item.IsEncryptedFile)
					{
						parent.FileSystemInfoItemList.Remove(eItem);
						break;
					}
				}

			UpdateUI();
		}
		/// <summary>
		/// The first two levels of the removal tree are only walked, which matches the two archive
		/// levels that InsertItemToList places flat into the volume. From depth 2 on, each removal
		/// entry is matched by display name against encrypted nodes of mainTree. A folder with
		/// children recurses, while a file or an empty folder deletes the match.
		/// </summary>
		private void MergeRemovalFile(DirectoryInfoItem mainTree , DirectoryInfoItem removalTree, int depth)
		{
			if (depth < 2){
				foreach (FileSystemInfoItem item in removalTree.FileSystemInfoItemList)
				{
					if (item is DirectoryInfoItem)
					{
						DirectoryInfoItem d = (DirectoryInfoItem)item;
						if(d.FileSystemInfoItemList.Count > 0)
							MergeRemovalFile(mainTree, d, depth + 1);
					}
				}
			}
			else
			{
				foreach (FileSystemInfoItem item in removalTree.FileSystemInfoItemList)
				{
					FileSystemInfoItem dst = find(mainTree, item.DisplayFileName);
					if (dst != null)
					{
						if (item is DirectoryInfoItem)
						{
							DirectoryInfoItem dirItem = (DirectoryInfoItem)item;
							if (dirItem.FileSystemInfoItemList.Count > 0)
								MergeRemovalFile((DirectoryInfoItem)dst, dirItem, depth+ 1);
							else
								mainTree.FileSystemInfoItemList.Remove((DirectoryInfoItem)dst);
						}
						else
						{
							mainTree.FileSystemInfoItemList.Remove((FileInfoItem)dst);
						}
					}
				}
			}
		}
		/// <summary>
		/// Lists the archive entries under root with a "*.*" pattern and inserts each one. The loop
		/// continues while the next-entry call returns 0, and an empty first handle means nothing
		/// is listed.
		/// </summary>
		private void EnumFile(IntPtr hRestore, string root,DirectoryInfoItem parent)
		{
			AS_Archive_FindData fd = new AS_Archive_FindData();
			var szFindBuffer = new StringBuilder(root + @"\*.*");
			IntPtr hFind = AS_Archive.AS_Archive_FindFirstFile(hRestore, szFindBuffer, out fd);

			if (hFind == IntPtr.Zero)
				return;
			do
			{
				bool bIsDirectory = false;
				bIsDirectory = ((fd.nFileAttributes & Welrano.ManagedStorage.Folder.Attribute.Directory) != 0);
				InsertItemToList(hRestore, fd, bIsDirectory, parent, root);
			} while (AS_Archive.AS_Archive_FindNextFile(hFind, out fd) == 0);
		}

		/// <summary>
		/// Without the archive index file, the user is told that this is not the most recent disc.
		/// Otherwise the archive engine and a restore handle are opened on the index. The state is
		/// polled every 100 ms until parsing completes or the query fails. Access checks follow,
		/// and the decrypted listing is merged on success.
		/// </summary>
		private void Unlock_Click(object sender, RoutedEventArgs e)
		{
			String valletraPath = CurrentSelectedDevice().DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYSMBOL;
			if (mode2)
			{
				valletraPath += VALLETRA_LOCAL_FOLDER_PATH;
				valletraPath += VALLETRA_LOCAL_DATA_FOLDER;
			}
			String indexFilerPath = valletraPath + VALLETRA_ARCHIVE_INDEX_FILE;
			if (!File.Exists(indexFilerPath))
			{
				MessageBox.Show(Application.Current.FindResource("MB_NOT_LAST_DISC").ToString());
				return;
			}
			IntPtr pHandleEngine = IntPtr.Zero;
			IntPtr pHandleRestore = IntPtr.Zero;

			int result = RESTORE_PASSWORD_RESULT_INIT;
			AS_Archive.AS_Archive_OpenEngine(out pHandleEngine);
			AS_Archive.AS_Archive_OpenRestore(pHandleEngine, out pHandleRestore);
			AS_Archive.AS_Archive_SetupRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.AS_Archive_AddCallback, Marshal.StringToHGlobalUni(indexFilerPath));
			
			AS_Archive_ParseState parseState = new AS_Archive_ParseState();
			UInt32 value = 0;
			do
			{
				if (AS_Archive.AS_Archive_QueryRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreData.AS_Archive_OperationState, out parseState) != 0)
				{
					break;
				}
				Thread.Sleep(100);
			} while (parseState.bIsComplete == 0);

			if (AS_Archive.AS_Archive_QueryRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreData.AS_Archive_IsEncrypted, out value) == 0 && value != 0)
			{
				uint value2;
				AS_Archive.AS_Archive_QueryRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreData.AS_Archive_IsGroupEncrypted, out value2);
				bool isGroupEncrypted = (value2 == 0) ? false : true;

				AS_Archive.AS_Archive_QueryRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreData.AS_Archive_IsPasswordEncrypted, out value2);
				bool isPasswordEncrypted = (value2 == 0) ? false : true;

				AS_Archive.AS_Archive_QueryRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreData.AS_Archive_IsMasterKeyEncrypted, out value2);
				bool isMasterKeyEncrypted = (value2 == 0) ? false : true;
				// A stored master key is tried first. Failing that: group-only encryption tries
				// the permitted group IDs. Master-key-only encryption without master password
				// support shows a warning. In every other case the group IDs are tried, then the
				// user is asked for a password.
				result = VerifyMasterPassword(pHandleRestore);

				if (result != RESTORE_PASSWORD_RESULT_SUCCESS)
				{
					if (isGroupEncrypted && !isPasswordEncrypted && !isMasterKeyEncrypted)// Disk is encrypted by group, not include master key and password.
					{
						result = IsGroupPermit(pHandleRestore);
					}
					else if (!isGroupEncrypted && !isPasswordEncrypted && isMasterKeyEncrypted && !IsEnableMasterPassword())
					{
						System.Windows.MessageBox.Show(Application.Current.FindResource("MB_INCORRECT_GROUPID").ToString(), "Valletra Burn", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
					}
					else
					{
						if (isPasswordEncrypted || isMasterKeyEncrypted)
						{
							result = IsGroupPermit(pHandleRestore);
						}

						if (result != RESTORE_PASSWORD_RESULT_SUCCESS)
						{
							RBPWBox rbpwBox = new RBPWBox();
							if ((bool)rbpwBox.ShowDialog())
							{
								var password = rbpwBox.passwordBox.Password;
								if (password != string.Empty)
								{
									// A typed password is checked as the master password first,
									// when that is supported. Otherwise it is set as the archive
									// password for password-encrypted archives, or compared as a
									// plain check. A master password that passes is stored under
									// the archive's master key name.
									if (IsEnableMasterPassword())// include master password
									{
										result = AS_Archive.AS_Archive_SetupRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.AS_Archive_MasterPasswordCheck, Marshal.StringToHGlobalAnsi(password));
									}

									if (result != RESTORE_PASSWORD_RESULT_SUCCESS)
									{
										if (isPasswordEncrypted)
										{
											result = AS_Archive.AS_Archive_SetupRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.AS_Archive_SetPasswordString, Marshal.StringToHGlobalAnsi(password));
										}
										else
										{
											result = ComparePassword(pHandleRestore, password);
										}
									}
									else
									{
										StringBuilder masterName = new StringBuilder(51);
										AS_Archive.AS_Archive_QueryRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreData.AS_Archive_GetMasterKeyName, masterName);
										StringBuilder masterKey = new StringBuilder(password);
										SetMasterKeyToReg(masterName, masterKey, true);
									}
								}
							}
							else
							{
								result = RESTORE_PASSWORD_RESULT_CANCEL;
							}
						}
					}
				}

				// Errors are reported only when a check actually ran and was not cancelled.
				// Group-encrypted archives without a password get the group message; all others
				// get the password message.
				if (result != RESTORE_PASSWORD_RESULT_INIT && result != RESTORE_PASSWORD_RESULT_CANCEL)
				{
					if (result != RESTORE_PASSWORD_RESULT_SUCCESS)
					{
						if (isGroupEncrypted && !isPasswordEncrypted)
						{
							System.Windows.MessageBox.Show(Application.Current.FindResource("MB_INCORRECT_GROUPID").ToString(), "Valletra Burn", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
						}
						else
						{
							System.Windows.MessageBox.Show(Application.Current.FindResource("MB_INCORRECT_PASSWORD").ToString(), "Valletra Burn", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
						}
					}
					else
					{
						// The decrypted entries are added to the volume, entries the user removed
						// earlier are taken out, and name clashes with user-added items are
						// resolved before Unlock is hidden.
						String s = string.Empty;
						EnumFile(pHandleRestore, s, CurrentSelectedDevice().VolumeDirectory);
						MergeRemovalFile(CurrentSelectedDevice().VolumeDirectory, CurrentSelectedDevice().RemovalDirectory, 0);
						CheckDuplicate(CurrentSelectedDevice().VolumeDirectory);
						Unlock.Visibility = Visibility.Hidden;
						SetListViewHeaderHeight(22);
						UpdateUI();
					}
				}
			}
			else if (value == 0)
			{
				String s = string.Empty;
				EnumFile(pHandleRestore, s, CurrentSelectedDevice().VolumeDirectory);
				MergeRemovalFile(CurrentSelectedDevice().VolumeDirectory, CurrentSelectedDevice().RemovalDirectory, 0);
				CheckDuplicate(CurrentSelectedDevice().VolumeDirectory);
				Unlock.Visibility = Visibility.Hidden;
				SetListViewHeaderHeight(22);
				UpdateUI();
			}
			CurrentSelectedDevice().VolumeDirectory.IsAddedFileExistsChecked = (Unlock.Visibility == System.Windows.Visibility.Visible) ? false : true;

			CloseHandleForASEngineRestore(pHandleEngine, pHandleRestore);
		}
		/// <summary>
		/// Tries each group slot with read permission, passing its ID as the password. It returns
		/// on the first success; otherwise it returns the last check's result, or -1 if no slot was
		/// tried.
		/// </summary>
		private int IsGroupPermit(IntPtr pHandleRestore)
		{
			int result = -1;
			for (int index = 0; index < GROUP_COUNT; index++)
			{
				if (GetPMFGorupReadPermission(index))
				{
					StringBuilder groupID = new StringBuilder(GROUP_ID_LENGTH);
					if (GetPMFGorupID(index, groupID))
					{
						result = ComparePassword(pHandleRestore, groupID.ToString());
						if (result == RESTORE_PASSWORD_RESULT_SUCCESS)
							return result;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Empty or null passwords are refused without calling the archive.
		/// </summary>
		private int ComparePassword(IntPtr pHandleRestore, string password)
		{
			if (password != null && password.Length > 0)
			{
				return AS_Archive.AS_Archive_SetupRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.AS_Archive_PasswordCheck, Marshal.StringToHGlobalAnsi(password));
			}
			return RESTORE_PASSWORD_RESULT_ERROR;
		}
		/// <summary>
		/// The restore handle is closed before the engine that created it.
		/// </summary>
		private void CloseHandleForASEngineRestore(IntPtr pHandleEngine, IntPtr pHandleRestore)
		{
			if (pHandleRestore != IntPtr.Zero)
			{
				AS_Archive.AS_Archive_CloseRestore(pHandleRestore);
			}
			if (pHandleEngine != IntPtr.Zero)
			{
				AS_Archive.AS_Archive_CloseEngine(pHandleEngine);
			}
		}

		/// <summary>
		/// On the first click, the desktop extension is installed and a picker is created for each
		/// provider, each with its own registry subkey. Only the last factory result is kept in
		/// _picker. Later clicks reuse that picker.
		/// </summary>
		private void Cloud_Click(object sender, RoutedEventArgs e)
		{
			if (_picker == null)
			{
				CloudStorageService.DesktopExtension.DesktopExtension.Install();
				CloudStoragePicker.Dropbox.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("Dropbox"),
							System.Windows.Forms.Application.UserAppDataRegistry,
							this as IPickerCallback,
						(int)Picker.Providers.DROPBOX, "DROPBOX", int.MaxValue, true, 0);

				CloudStoragePicker.GoogleDrive.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("GoogleDrive"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.GOOGLEDRIVE, "GOOGLEDRIVE", int.MaxValue, true, 0);

				CloudStoragePicker.SkyDrive.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("SkyDrive"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.SKYDRIVE, "SKYDRIVE", int.MaxValue, true, 0);

				CloudStoragePicker.Box.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("Box"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.BOX, "BOX", int.MaxValue, true, 0);

				CloudStoragePicker.SugarSync.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("SugarSync"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.SUGARSYNC, "SUGARSYNC", int.MaxValue, true, 0);

				CloudStoragePicker.CloudMe.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("CloudMe"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.CLOUDME, "CLOUDME", int.MaxValue, true, 0);

				CloudStoragePicker.FTP.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("FTP"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.FTP, "FTP", int.MaxValue, true, 0);

				CloudStoragePicker.AmazonS3.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("AmazonS3"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.AMAZONS3, "AMAZONS3", int.MaxValue, true, 0);

				CloudStoragePicker.SharePoint.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("SharePoint"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.SHAREPOINT, "SHAREPOINT", int.MaxValue, true, 0);

				_picker = CloudStoragePicker.MediaFire.PickerFactory.Create(
						System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("MediaFire"),
						System.Windows.Forms.Application.UserAppDataRegistry,
						this as IPickerCallback,
						(int)Picker.Providers.MEDIAFIRE, "MEDIAFIRE", int.MaxValue, true, 0);

			}
			String provider = Application.Current.FindResource("Cloud_Name").ToString();
			ShowForm(_picker, provider);

		}

		/// <summary>
		/// Shows the inner exception's message when there is one, otherwise the exception's own
		/// message.
		/// </summary>
		private void ShowForm(Picker picker, string pickername)
		{
			try
			{
				this.OpenPicker(picker, pickername);
			}
			catch (Exception ex)
			{
				Exception inner = ex.InnerException;
				if (inner == null)
				{
					MessageBox.Show(this, ex.Message);
				}
				else
				{
					MessageBox.Show(this, inner.Message);
				}
			}
		}

		/// <summary>
		/// Opens the picker for multiple files and folders. A null result, which also covers a
		/// swallowed exception, ends without changes. Downloads go to
		/// "&lt;TempPath&gt;\CloudDownload\&lt;tick count&gt;"; without a TempPath value the path
		/// is relative, "CloudDownload\&lt;ticks&gt;". The top-level downloaded files and folders
		/// are then added to the current directory, with the same duplicate and invalid-name
		/// handling as a drop.
		/// </summary>
		private void OpenPicker(Picker picker, string pickername)
		{
			string relativePath = null;
			PickerOpenFlags openFlags = PickerOpenFlags.ALLOW_MULTISELECT
							| PickerOpenFlags.ALLOW_FILE
							| PickerOpenFlags.ALLOW_FOLDER;

			int maxDownloadSize_B = Convert.ToInt32("0");
			int pickerResult;

			DownloadList downloads = null;
			try
			{
				downloads = picker.Open(
					IntPtr.Zero,
					pickername,
					Application.Current.FindResource("MB_OK").ToString(),
					"Download 2",
					openFlags,
					Application.Current.FindResource("AnyFile").ToString() + "(*.*)|*.*",
					ref maxDownloadSize_B,
					out pickerResult,
					ref relativePath,
					"Valletra Burn",
					PickerDisplayLocations.Desktop
					| PickerDisplayLocations.ExplorerNameSpace
					| PickerDisplayLocations.TitleBar
					| PickerDisplayLocations.WindowsShell
					| PickerDisplayLocations.LeftNavigationPanel
					| PickerDisplayLocations.WindowsExplorerToolBar
					| PickerDisplayLocations.MapNetworkDriveMenu
					| PickerDisplayLocations.InternetExplorerToolBar
					| PickerDisplayLocations.SaveAsFileMenu,
					0
					);
			}
			catch (Exception ie)
			{
				if (ie is System.UnauthorizedAccessException)
				{
					Exception inner = ie.InnerException;
				}
			}

			if (downloads == null)
			{
				return;        // not an error, the user just clicked cancel
			}

			PickerDownloadAndUploadFlags downloadFlags =
				   PickerDownloadAndUploadFlags.SHOW_UI_ONLY_IF_NEEDED |
					PickerDownloadAndUploadFlags.NEARBY_PARENT_MUST_BE_ACCESSIBLE;

			String path = (String)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valletra\Valletra Burn", "TempPath", null);
			if (path != null && path != string.Empty)
				path += "\\";
			path += @"CloudDownload\";
			path += System.Environment.TickCount.ToString();
			System.IO.Directory.CreateDirectory(path);
			// Download the files from the cloud.
			if (picker.Download(
				IntPtr.Zero,
				Application.Current.FindResource("MB_DOWNLOADING").ToString(),
				Application.Current.FindResource("MB_CANCEL").ToString(),
				downloadFlags,
				path,
				downloads,
				null,
				null
			))
			{
				DirectoryInfo cloudRoot = new DirectoryInfo(path + @"\" + relativePath);
				FileInfo[] files = cloudRoot.GetFiles();
				DirectoryInfo[] folders = cloudRoot.GetDirectories();
				CurrentSelectedDirectory.JudgeStart(files.Length + folders.Length,false);
				CurrentSelectedDirectory.InvalidFileCountDifference = 0;
				foreach (FileInfo file in files)
				{
					FileInfoItem fiInfoItem = new FileInfoItem(file, CurrentSelectedDirectory.FileNameMaxLength);
					if (CurrentSelectedDirectory.JudgeIsAlreadyInList(fiInfoItem, false, _removeFileListDirectory))
						continue;
					if (fiInfoItem.IsInvalidName)
					{
						CurrentSelectedDirectory.InvalidFileCountDifference += 1;
						fiInfoItem.setInvalidFileType(true);
					}
					else
					{
						fiInfoItem.setInvalidFileType(false);
					}
					CurrentSelectedDirectory.FileSystemInfoItemList.Add(fiInfoItem);
					fiInfoItem.ParentDirectory = CurrentSelectedDirectory;
				}
				foreach (DirectoryInfo folder in folders)
				{
					DirectoryInfoItem doInfoItem = new DirectoryInfoItem(folder, CurrentSelectedDirectory.FileNameMaxLength);
					if (CurrentSelectedDirectory.JudgeIsAlreadyInList(doInfoItem, false, _removeFileListDirectory))
						continue;
					CurrentSelectedDirectory.InvalidFileCountDifference += doInfoItem.InvalidNameFileCount;
					CurrentSelectedDirectory.FileSystemInfoItemList.Add(doInfoItem);
					doInfoItem.ParentDirectory = CurrentSelectedDirectory;
				}
				if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
				{
					UpUpdateInvalidFileCount(CurrentSelectedDirectory);
				}
				UpdateRemoveFileList();
				UpdateUI();
			}
		}

		/// <summary>
		/// IPickerCallback members: no help, no user abort, no restricted providers. Progress and
		/// log reports are ignored.
		/// </summary>
		public bool OnHelp()
		{
			return false;
		}
		public bool IsAbortByUser()
		{
			return false;
		}
		public void OnProgressValue(int value)
		{
		}
		public void OnProgressText(string text)
		{
		}
		public bool IsRestrictedProvider(int provider_id)
		{
			return false;
		}
		public void RunLogText(int opcode, int error, String name)
		{
		}

		private void ShowOptions_Click(object sender, RoutedEventArgs e)
		{
			MelsaZa.OptionsWindow dlg = new MelsaZa.OptionsWindow();
			dlg.Owner = this;
			dlg.ShowOptionsDlg(false);
		}
		/// <summary>
		/// Reads the drive's shell display name and keeps what follows the first ") ". Example:
		/// "DVD RW Drive (E:) Backup" loses its colons, becomes "DVD RW Drive (E) Backup" and
		/// yields "Backup"; without ") " the result is empty. It also replaces the device's
		/// VolumeDirectory with a new node named after the full shell name.
		/// </summary>
		public String GetDiscDisplayName(bool USBMode = false)
		{
			String curDiscName = string.Empty;
			SHFILEINFO info = new SHFILEINFO();         
			Win32.SHGetFileInfo((CurrentSelectedDevice().DeviceDriverPath + ":"), 0, out info, (uint)Marshal.SizeOf(info), Win32.SHGFI.SHGFI_DISPLAYNAME);
            
			int maxLength = 0;
			if (USBMode)
				maxLength = FILE_NAME_LENGTH_USB_DEFAULT;
			else
				maxLength = Util.GetFileNameMaxLength(CurrentSelectedDevice().DeviceDriverPath);


			CurrentSelectedDevice().VolumeDirectory = new DirectoryInfoItem(info.szDisplayName, maxLength);
                        
            
			String discName = CurrentSelectedDevice().VolumeDirectory.DisplayFileName.Replace(":", string.Empty);
			int index = discName.IndexOf(") ", 0);
			if (index > 0)
			{
				curDiscName = discName.Substring(index + 2, discName.Length - (index + 2));
			}
			return curDiscName;
		}
		/// <summary>
		/// Returns the drive's shell display name unchanged; mode2 uses it as the window title.
		/// </summary>
		public String GetLocalDisplayName()
		{
			SHFILEINFO info = new SHFILEINFO();
			Win32.SHGetFileInfo((CurrentSelectedDevice().DeviceDriverPath + ":"), 0, out info, (uint)Marshal.SizeOf(info), Win32.SHGFI.SHGFI_DISPLAYNAME);
			return info.szDisplayName;
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Delete)
			{
				Remove_Click(null,null);
			}
		}

		/// <summary>
		/// A disc that already holds data is limited to one copy, and the spinner is locked at 1.
		/// </summary>
		private void EnbaleEditCopyNumber()
		{
			if (CurrentSelectedDevice().MediaBytesOriginalUsed > 0)
			{
				BurnNumberSpinner.TextBoxReadOnly = true;
				BurnNumberSpinner.EnableButton = false;
				BurnNumberSpinner.Value = (1);
			}
			else
			{
				BurnNumberSpinner.TextBoxReadOnly = false;
				BurnNumberSpinner.EnableButton = true;
			}
		}

		/// <summary>
		/// Both methods save the selected device's lists through the device manager; the second
		/// saves the current removal tree.
		/// </summary>
		private void UpdateCurrentFileList()
		{
			_deviceListMgr.SaveFileListForDevice(CurrentSelectedDevice());
		}
		private void UpdateRemoveFileList()
		{
			_deviceListMgr.SaveFileRemoveListForDevice(CurrentSelectedDevice(), _removeFileListDirectory);
		}

		public String GetCloudPermission()
		{
			return RxCertificates.GetCertificateString("CloudPermission", string.Empty);
		}
		/// <summary>
		/// When the license feature is valid, a "False" cloud permission hides the cloud button and
		/// any other value shows it. Without a valid feature, the visibility set in the markup
		/// stays.
		/// </summary>
		public void ShowCloudButton()
		{
			if (RxCertificates.IsFeatureNameValid())
			{
				if (GetCloudPermission().Equals("False"))
				{
					cloudButton.Visibility = Visibility.Collapsed;
				}
				else
				{
					cloudButton.Visibility = Visibility.Visible;
				}
			}
		}
		/// <summary>
		/// Returns INIT when master passwords are not enabled. Otherwise each value name under the
		/// MasterKey registry key is checked as the archive's master key name. For a matching name,
		/// the stored bytes are decrypted into a 256-character buffer and checked as the master
		/// password, stopping at the first success. The result is that of the last check made.
		/// </summary>
		private int VerifyMasterPassword(IntPtr pHandleRestore)
		{
			int result = RESTORE_PASSWORD_RESULT_INIT;

			if (!IsEnableMasterPassword())
			{
				return result;
			}

			Microsoft.Win32.RegistryKey rootKey = Microsoft.Win32.Registry.CurrentUser;
			using (Microsoft.Win32.RegistryKey key = rootKey.OpenSubKey(REG_DDT_PATH + @"\MasterKey"))
			{
				if (key != null)
				{
					string[] hack = key.GetValueNames();
					foreach (string name in hack)
					{
						result = AS_Archive.AS_Archive_SetupRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.AS_Archive_MasterKeyNameCheck, Marshal.StringToHGlobalUni(name));
						if (result == 0)//RESTORE_PASSWORD_RESULT_SUCCESS
						{
							// It's the valid master key.
							// Then get the master password.
							object objEx = key.GetValue(name);
							byte[] b = (byte[])objEx;
							StringBuilder pdwDecryptMaster = new StringBuilder(256);
							int dataLen = b.Length;
							DecryptPassword(b, pdwDecryptMaster, ref dataLen);
							result = AS_Archive.AS_Archive_SetupRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.AS_Archive_MasterPasswordCheck, Marshal.StringToHGlobalAnsi(pdwDecryptMaster.ToString()));

							if (result == 0)//RESTORE_PASSWORD_RESULT_SUCCESS
							{
								break;
							}
						}
					}
				}
			}

			return result;
		}
	}
}
