using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker
{
    /// <summary>
    /// Base of every provider's picker, and the IAuthHandler its service is built with: the
    /// refresh token lives in the picker's registry key, login forms and the web sign-in step show
    /// on the thread that called Open or Download. Pickers created with comboPicker join one
    /// combined picker: Open on any of them lets the user switch between all of them.
    /// </summary>
    public abstract class Picker : IAuthHandler
    {
        public enum Providers
        {
            DROPBOX,
            GOOGLEDRIVE,
            SKYDRIVE,
            BOX,
            SUGARSYNC,
            CLOUDME,
            FTP,
            AMAZONS3,
            SHAREPOINT,
            MEDIAFIRE,
            OBVORIA,
        }

        private const string RefreshTokenValue = "RefreshToken";

        // The folder Open starts in: each service accepts its own keys and throws for the others.
        private static readonly KnownFolderKey[] RootKeys =
        {
            KnownFolderKey.None, KnownFolderKey.Root, KnownFolderKey.UserRoot, KnownFolderKey.MyFolder,
            KnownFolderKey.TopFolder, KnownFolderKey.Documents, KnownFolderKey.MyComputer, KnownFolderKey.Workspace,
        };

        private static readonly List<Picker> ComboPickers = new List<Picker>();

        private readonly IPickerCallback _callback;
        private readonly int _id;
        private readonly int _maxIdLength;
        private readonly int _maxNameLength;
        private readonly bool _comboPicker;
        private readonly PickerType _type;
        private readonly string _shortDesc;
        private readonly string _longDesc;
        private readonly Icon _icon;
        private readonly RegistryKey _regKey;
        private ICloudService _service;

        // The account's share data: several holders share the lock, or one holds it exclusive (-1).
        private readonly object _shareLock = new object();
        private readonly Queue<Tuple<bool, TaskCompletionSource<bool>>> _shareWaiters = new Queue<Tuple<bool, TaskCompletionSource<bool>>>();
        private int _shareHolders;
        private byte[] _shareData;

        protected IntPtr _owner;
        protected string _hostAppId;

        protected Picker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, PickerType type,
                         string shortDesc, string longDesc, Icon icon, RegistryKey regKey, RegistryKey globalKey, bool flag)
        {
            _callback = callback;
            _id = id;
            _maxIdLength = maxIdLength;
            _maxNameLength = maxNameLength;
            _comboPicker = comboPicker;
            _type = type;
            _shortDesc = shortDesc;
            _longDesc = longDesc;
            _icon = icon;
            _regKey = regKey;
        }

        internal string ShortDescription { get { return _shortDesc; } }
        internal string LongDescription { get { return _longDesc; } }
        internal Icon Icon { get { return _icon; } }
        internal ICloudService Service { get { return _service; } }

        /// <summary>
        /// Builds the service; a combo picker replaces the one of the same id in the combined picker.
        /// </summary>
        public void Init()
        {
            _service = CreateService(this);
            if (_comboPicker)
                lock (ComboPickers)
                {
                    ComboPickers.RemoveAll(picker => picker._id == _id);
                    ComboPickers.Add(this);
                }
        }

        protected abstract ICloudService CreateService(IAuthHandler handler);

        protected virtual DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return null;
        }

        /// <summary>
        /// Shows the login form modally and completes tcs with its result; cancelled when the user
        /// closes it. A picker without a login form signs in on the web only.
        /// </summary>
        protected virtual void DialogLogin(TaskCompletionSource<string> tcs, Func<string[], CancellationToken, Task<string>> loginAction)
        {
            using (var form = CreateDialogLoginForm(loginAction))
            {
                if (form == null)
                    tcs.TrySetException(new NotSupportedException(_shortDesc + " signs in on the web only."));
                else if (form.ShowDialog(OwnerWindow) == DialogResult.OK)
                    tcs.TrySetResult(form.LoginResult);
                else
                    tcs.TrySetCanceled();
            }
        }

        private IWin32Window OwnerWindow
        {
            get { return Control.FromHandle(_owner); }
        }

        #region Host

        /// <summary>
        /// Shows the picker's window: the user chooses a provider (combo mode), signs in, browses
        /// and chooses files and folders as flags allow. Returns the choice, or null on cancel;
        /// Download puts it straight into its local folder (relativePath "").
        /// </summary>
        public DownloadList Open(IntPtr owner, string title, string okButtonText, string context, PickerOpenFlags flags, string filter, ref int maxDownloadSize,
                                 out int result, ref string relativePath, string hostAppId, PickerDisplayLocations displayLocations, int reserved)
        {
            _owner = owner;
            _hostAppId = hostAppId;
            var providers = new List<Picker> { this };
            if (_comboPicker)
                lock (ComboPickers)
                    providers = ComboPickers.Where(picker => !_callback.IsRestrictedProvider(picker._id)).ToList();
            using (var form = new PickerBrowseForm(this, providers, title, okButtonText, flags, filter, maxDownloadSize))
            {
                result = (int)form.ShowDialog(OwnerWindow);
                relativePath = string.Empty;
                return form.DialogResult == DialogResult.OK ? form.Selection : null;
            }
        }

        /// <summary>
        /// Writes the entries of list (folders with all they hold) into localFolder, with a
        /// progress window whose Cancel, like the host's IsAbortByUser, stops it. True when all
        /// are written, false when cancelled; a failure is thrown.
        /// </summary>
        public bool Download(IntPtr owner, string progressTitle, string cancelButtonText, PickerDownloadAndUploadFlags flags, string localFolder, DownloadList list,
                             object reserved1, object reserved2)
        {
            _owner = owner;
            if ((flags & PickerDownloadAndUploadFlags.NEARBY_PARENT_MUST_BE_ACCESSIBLE) != 0 && !Directory.Exists(localFolder))
                throw new DirectoryNotFoundException(localFolder);
            Directory.CreateDirectory(localFolder);
            using (var form = new PickerProgressForm(progressTitle, cancelButtonText, (flags & PickerDownloadAndUploadFlags.SHOW_UI_ONLY_IF_NEEDED) != 0, _callback,
                                                     (progress, token) => DownloadEntries(list, localFolder, progress, token)))
            {
                form.ShowDialog(OwnerWindow);
                if (form.Failure != null)
                    ExceptionDispatchInfo.Capture(form.Failure).Throw();
                return form.DialogResult == DialogResult.OK;
            }
        }

        /// <summary>
        /// Lists the chosen folders down to their files, then writes the files one by one; progress
        /// gets each file's name and the percentage of all bytes written.
        /// </summary>
        private async Task DownloadEntries(DownloadList list, string localFolder, Action<string, int> progress, CancellationToken token)
        {
            var files = new List<Tuple<ICloudFile, string>>();
            foreach (var entry in list)
                await Collect(entry, localFolder, files, token);
            long total = Math.Max(1, files.Sum(file => file.Item1.FileSize)), done = 0;
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                progress(file.Item1.Name, (int)(done * 100 / total));
                var written = new Progress<int>(bytes => progress(file.Item1.Name, (int)((done += bytes) * 100 / total)));
                using (var output = File.Create(file.Item2))
                {
                    var readWrite = file.Item1 as ICloudFileReadWrite;
                    if (readWrite != null)
                        await readWrite.ReadStream((length, stream) => Copy(stream, output, written, token), token);
                    else
                        await ((ICloudFileDownloadUploadExternal)file.Item1).DownloadExternal(output, token, null);
                }
                _callback.RunLogText(0, 0, file.Item2);
            }
            progress(null, 100);
        }

        private static async Task Collect(ICloudEntry entry, string localFolder, List<Tuple<ICloudFile, string>> files, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var path = Path.Combine(localFolder, entry.Name ?? "");
            var folder = entry as ICloudFolder;
            if (folder == null)
            {
                files.Add(Tuple.Create((ICloudFile)entry, path));
                return;
            }
            Directory.CreateDirectory(path);
            foreach (var child in await folder.List())
                await Collect(child, path, files, token);
        }

        private static async Task Copy(Stream input, Stream output, IProgress<int> written, CancellationToken token)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, token);
                written.Report(read);
            }
        }

        #endregion

        #region Browsing (PickerBrowseForm)

        internal bool IsCombo
        {
            get { return _comboPicker; }
        }

        internal IPickerCallback Callback
        {
            get { return _callback; }
        }

        /// <summary>
        /// The first of RootKeys the service accepts.
        /// </summary>
        internal Task<ICloudFolder> GetRootFolder()
        {
            for (var i = 0; ; i++)
                try
                {
                    return _service.GetKnownFolder(RootKeys[i]);
                }
                catch (Exception e) when (i + 1 < RootKeys.Length && (e is ArgumentOutOfRangeException || e is NotImplementedException || e is NotSupportedException))
                {
                }
        }

        /// <summary>
        /// Whether the list shows entry: folders only for a FOLDERONLY picker, files matching
        /// filter ("Name(*.a;*.b)|*.a;*.b"), names and ids within the picker's limits.
        /// </summary>
        internal bool Shows(ICloudEntry entry, string filter)
        {
            if (entry.Name.Length > _maxNameLength || (entry.Id ?? "").Length > _maxIdLength)
                return false;
            if (entry is ICloudFolder)
                return true;
            if (_type == PickerType.FOLDERONLY)
                return false;
            var patterns = (filter ?? "").Split('|');
            return patterns.Length < 2 || patterns[1].Split(';').Any(pattern => pattern.Trim() == "*.*" ||
                Regex.IsMatch(entry.Name, "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// The failure an AggregateException carries, or e itself.
        /// </summary>
        internal static Exception Unwrap(Exception e)
        {
            return e is AggregateException ? e.GetBaseException() : e;
        }

        #endregion

        #region IAuthHandler

        public string RefreshToken
        {
            get { return _regKey.GetValue(RefreshTokenValue) as string; }
            set
            {
                if (value == null)
                    _regKey.DeleteValue(RefreshTokenValue, false);
                else
                    _regKey.SetValue(RefreshTokenValue, value);
            }
        }

        public WebAuthenticationMode SupportedWebAuthenticationMode
        {
            get { return WebAuthenticationMode.ExternalBrowser; }
        }

        public Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return Task.Factory.StartNewTCS<string>(tcs => DialogLogin(tcs, loginAction));
        }

        public Task<IShareData> AcquireShareData(bool exclusive)
        {
            return LockShareData(exclusive).ContinueWith(task => (IShareData)new ShareData(this, exclusive), TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// The web sign-in in the user's web browser: listens on the callback's address, opens the
        /// browser on startUri and waits, in a small window whose closing cancels, for the first
        /// request that reaches the callback; completes with its URL.
        /// </summary>
        public Task<Uri> WebAuthenticate(Uri startUri, Uri callbackUri, Uri denyUri, int width, int height, bool flag)
        {
            var address = callbackUri.GetLeftPart(UriPartial.Path);
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(address.Substring(0, address.LastIndexOf('/') + 1));
                listener.Start();
                OpenBrowser(startUri.AbsoluteUri);
                using (var form = new PickerWebForm(_shortDesc, listener))
                    return form.ShowDialog(OwnerWindow) == DialogResult.OK ? Task.FromResult(form.Result) : Task.FromCanceled<Uri>(new CancellationToken(true));
            }
            catch (Exception e)
            {
                return Task<Uri>.Factory.FaultedTask(e);
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// Opens url in the user's web browser as a desktop program does: shell-execute of the
        /// URL; on Linux Mono's shell-execute runs no URL handler, so xdg-open is run.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            Process process;
            try
            {
                process = Process.Start(url);
            }
            catch (Win32Exception)
            {
                process = Process.Start("xdg-open", "\"" + url + "\"");
            }
            if (process != null)
                process.Dispose();
        }

        #endregion

        #region Share data

        /// <summary>
        /// Completes with true when the lock was free at once, false after waiting for it.
        /// </summary>
        private Task<bool> LockShareData(bool exclusive)
        {
            lock (_shareLock)
            {
                if (_shareWaiters.Count == 0 && (exclusive ? _shareHolders == 0 : _shareHolders >= 0))
                {
                    _shareHolders = exclusive ? -1 : _shareHolders + 1;
                    return Task.FromResult(true);
                }
                var waiter = Tuple.Create(exclusive, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
                _shareWaiters.Enqueue(waiter);
                return waiter.Item2.Task;
            }
        }

        /// <summary>
        /// Sets the holders after a release or a change of lock, then lets in the waiters that fit.
        /// </summary>
        private void SetShareHolders(Func<int, int> holders)
        {
            lock (_shareLock)
            {
                _shareHolders = holders(_shareHolders);
                while (_shareWaiters.Count > 0 && (_shareWaiters.Peek().Item1 ? _shareHolders == 0 : _shareHolders >= 0))
                {
                    var waiter = _shareWaiters.Dequeue();
                    _shareHolders = waiter.Item1 ? -1 : _shareHolders + 1;
                    waiter.Item2.SetResult(false);
                }
            }
        }

        private sealed class ShareData : IShareData
        {
            private readonly Picker _picker;
            private bool _exclusive;
            private bool _released;

            public ShareData(Picker picker, bool exclusive)
            {
                _picker = picker;
                _exclusive = exclusive;
            }

            public byte[] Data
            {
                get { lock (_picker._shareLock) return _picker._shareData; }
                set { lock (_picker._shareLock) _picker._shareData = value; }
            }

            public Task<bool> LockExclusive()
            {
                lock (_picker._shareLock)
                    if (_exclusive || _picker._shareHolders == 1)
                    {
                        _picker._shareHolders = -1;
                        _exclusive = true;
                        return Task.FromResult(true);
                    }
                _picker.SetShareHolders(holders => holders - 1);
                _exclusive = true;
                return _picker.LockShareData(true).ContinueWith(task => false, TaskContinuationOptions.ExecuteSynchronously);
            }

            public void UnlockExclusive()
            {
                if (!_exclusive)
                    return;
                _exclusive = false;
                _picker.SetShareHolders(holders => 1);
            }

            public void Dispose()
            {
                if (_released)
                    return;
                _released = true;
                _picker.SetShareHolders(holders => _exclusive ? 0 : holders - 1);
            }
        }

        #endregion
    }
}
