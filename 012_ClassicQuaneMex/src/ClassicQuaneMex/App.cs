/*
 * Starts the WPF application as a single instance that keeps running only when launched with one
 * of three recognized command-line switches. OnStartup first connects to a Filter Manager
 * communication port and then claims a named mutex. A second instance brings the running
 * instance's window forward and exits. The first instance goes through IsLaunchModeAllowed, which
 * loads the localized string dictionary, before normal startup continues.
 */
using System;
using System.Threading;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using QuaneMex.Windows.Interop;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ClassicQuaneMex  {
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Win32 ShowWindow command that restores a minimized window to its earlier size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;
        /// <summary>
        /// Named mutex taken in OnStartup. It is kept in a field so it stays open for as long as
        /// this instance runs.
        /// </summary>
        private System.Threading.Mutex mutex;
        /// <summary>
        /// Filter Manager user-mode call. It returns an HRESULT, so a non-negative value means the
        /// connection succeeded, and the port handle is written to the memory at portPtr.
        /// </summary>
        [DllImport("fltlib", CharSet = CharSet.Unicode)]
        public static extern int FilterConnectCommunicationPort(string portName, uint options, IntPtr context, uint sizeOfContext, IntPtr securityAttributes, IntPtr portPtr);

        private void AddToDriverClientList()
        {
            //Burn to DVD without the "Allow other volume listeners" checkbox unchecked
            //and then the driver loses its communication port and can not refresh the 
            //volume mounting pointer to use the temp data file to burn new DVD.
            IntPtr outPort = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
            string portName = @"\RSBFilterPort";

            int ret = FilterConnectCommunicationPort(portName, 0, IntPtr.Zero, 0, IntPtr.Zero, outPort);
            // The result is checked only in debug builds.
            Debug.Assert(ret >= 0);
        }

        private void LoadStrings(string Culture)
        {
            List<ResourceDictionary> dict = new List<ResourceDictionary>();
            // The merged dictionaries are copied into a list first, so the search below runs over
            // a separate list rather than the collection that is changed afterwards.
            foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
            {
                dict.Add(dictionary);
            }
            // For example, a UI culture of de-DE looks for a dictionary whose Source was given as
            // Resources\Strings\de-DE.xaml. The comparison is exact and case-sensitive.
            string requestedCulture = string.Format("Resources\\Strings\\{0}.xaml", Culture);
            ResourceDictionary resourceDictionary = dict.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            if (resourceDictionary == null)
            {
                // If the culture has no dictionary, en-US is used. If that is missing too, the
                // merged dictionaries are left unchanged.
                requestedCulture = @"Resources\Strings\en-US.xaml";
                resourceDictionary = dict.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            }
            if (resourceDictionary != null)
            {
                // Removing and re-adding moves the dictionary to the end of the list. WPF resolves
                // a duplicate key from the last merged dictionary, so these strings override the
                // others.
                Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }       
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // This runs before the single-instance check, so even an instance that is about to
            // exit makes this connection.
            AddToDriverClientList();

            bool isCreated;
            // isCreated is false when another process already created this named mutex, meaning an
            // instance is already running.
            mutex = new Mutex(true, "ClassicQuaneMex_App", out isCreated);
            if (!isCreated)
            {
                SetAlreadyRunningRbForeground();
                Environment.Exit(0);
            }
            else if (!IsLaunchModeAllowed())
            {
                Environment.Exit(0);
            }

            base.OnStartup(e);
        }

        private bool IsLaunchModeAllowed()
        {
            var args = System.Environment.GetCommandLineArgs();
            // Only the first argument is tested, against the three switches, exactly and
            // case-sensitively. Starting with no argument returns false, and OnStartup then exits.
            if (args.Length >= 2)
            {
                if (args[1] == "/STARTMENU")
                {
                    LoadStrings(CultureInfo.CurrentUICulture.Name);
                    return true;
                }
                else if (args[1] == "/EditFileList")
                {
                    LoadStrings(CultureInfo.CurrentUICulture.Name);
                    return true;
                }
                else if (args[1] == "/EditFileList2")
                {
                    LoadStrings(CultureInfo.CurrentUICulture.Name);
                    return true;
                }
            }
            return false;
        }

        private static void SetAlreadyRunningRbForeground()
        {
            // Other instances are matched by process name. The loop stops after the first one that
            // isn't this process, and if there is none, nothing happens.
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);

            IntPtr process;
            foreach (Process cur in processes)
            {
                if (cur.Id != Process.GetCurrentProcess().Id)
                {
                    process = cur.MainWindowHandle; // found

                    if (Win32.IsIconic(process))
                    {
                        Win32.ShowWindow(process, SW_RESTORE);
                    }
                    Win32.SetForegroundWindow(process);
                    return;
                }
            }
        }
    }
}
