/*
 * Starts the WPF app as a single instance that runs only when launched with one command-line
 * switch. OnStartup first connects to a filter-manager communication port. It then takes a named
 * mutex and exits if another process already holds it. Finally it exits unless IsLaunchModeAllowed
 * finds the switch; that check also brings forward the string dictionary for the UI culture before
 * base startup runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace MultipleCopy
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const int SW_RESTORE = 9;
        /// <summary>
        /// Kept in a field so the named mutex stays owned and referenced while the app runs; a
        /// second process then sees createdNew as false.
        /// </summary>
        private System.Threading.Mutex mutex;
        /// <summary>
        /// P/Invoke into the filter manager user-mode library; it returns an HRESULT and writes the
        /// connected port handle to the memory portPtr points at.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fltlib")]
        public static extern int FilterConnectCommunicationPort([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string portName,
            uint options,
            IntPtr context,
            UInt32 sizeOfContext,
            IntPtr securityAttributes,
            IntPtr portPtr);


        private void AddToDriverClientList()
        {
            // Unmanaged buffer one pointer wide that receives the port handle from the call below.
            IntPtr connPort = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
            string portName = "\\RSBFilterPort";
            // Connects with no options, context or security attributes; startup goes on whatever
            // the call returns.
            FilterConnectCommunicationPort(portName, 0, IntPtr.Zero, 0, IntPtr.Zero, connPort);
        }

        #region Methods
        /// <summary>
        /// Moves the string dictionary for the culture to the end of the merged dictionaries, where
        /// WPF resource lookups find it ahead of earlier ones. Example: "fr-FR" with no matching
        /// dictionary falls back to en-US; if neither is merged, nothing changes.
        /// </summary>
        private void LoadStrings(string Culture)
        {
            // Searching a copy lets the live collection be changed below.
            List<ResourceDictionary> dictionaryList = new List<ResourceDictionary>();
            foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
            {
                dictionaryList.Add(dictionary);
            }
            string requestedCulture = string.Format("Resources\\Strings\\{0}.xaml", Culture);

            // The match is on the exact Source text, so the dictionary must have been merged under
            // this relative path.
            ResourceDictionary resourceDictionary = dictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            if (resourceDictionary == null)
            {
                requestedCulture = @"Resources\Strings\en-US.xaml";
                resourceDictionary = dictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            }
            if (resourceDictionary != null)
            {
                // Remove then Add moves the dictionary to the end instead of adding it twice.
                Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }
        }
        #endregion

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before the single-instance check, so a process that is about to exit also
            // connects.
            AddToDriverClientList();
            bool createdNew;

            // The mutex name must be unique to this aplication.
            this.mutex = new System.Threading.Mutex(true, "GlobalManager_App", out createdNew);

            // If the mutex was not acquired, then the application is already running
            if (!createdNew)
            {
                Environment.Exit(0);
            }
            else if(!IsLaunchModeAllowed())
            {
                Environment.Exit(0);
            }
            
            base.OnStartup(e);
        }


        /// <summary>
        /// GetCommandLineArgs puts the executable at index 0, so the switch must be the first real
        /// argument and match case exactly; "/multipleburncopy" is refused.
        /// </summary>
        private bool IsLaunchModeAllowed()
        {
            string[] arg = System.Environment.GetCommandLineArgs();
            if (arg.Length >= 2 && arg[1] == "/MULTIPLEBURNCOPY")
            {

                LoadStrings(CultureInfo.CurrentUICulture.Name);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
