/*
 * Holds static helpers shared across the application. One helper picks the localized offline
 * content folder next to the entry assembly. Another reads the main window's device scale. A third
 * relays main-window size changes through a static event to any subscribers.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Globalization;
using System.Windows;
using System.Windows.Media;


namespace QuaneMex.Framework.Utils
{
    /// <summary>
    /// Util functions
    /// </summary>
    public class Functions
    {
        /// <summary>
        /// Listeners receive height first, then width.
        /// </summary>
        public delegate void MainWindowSizeChangedDelgate(Double mainWindowHeight, Double mainWindowWidth);

        /// <summary>
        /// A static event keeps each subscriber referenced until that subscriber removes its
        /// handler.
        /// </summary>
        public static event MainWindowSizeChangedDelgate OnMainWindowSizeChanged;

        /// <summary>
        /// Get offline content root path
        /// </summary>
        /// <returns>root path</returns>
        public static String GetOfflineContentPath()
        {
            // Get current ui culture
            CultureInfo     ci = Thread.CurrentThread.CurrentUICulture;
            String root = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            root = Path.Combine(root, "OfflineContent");
            // Falls back through parent cultures until a folder exists. For example, "fr-CA" tries
            // OfflineContent\fr-CA and then OfflineContent\fr. The invariant culture has an empty
            // name, which ends the loop, and the bare OfflineContent folder is used.
            while ((!String.IsNullOrEmpty(ci.Name) && (false == Directory.Exists(Path.Combine(root, ci.Name)))))
            {
                ci = ci.Parent;
            }

            if (!String.IsNullOrEmpty(ci.Name))
            {
                root = Path.Combine(root, ci.Name);
            }

            return root;
        }

        public static Double GetWindowScale()
        {
            Double scale = 1.0;
            // The source is null until the main window has been shown, and the method then returns
            // the default scale of 1.0.
            PresentationSource source = PresentationSource.FromVisual(Application.Current.MainWindow);

            if (source != null)
            {
                // M11 is the horizontal device scale, for example 1.5 when the display runs at 144
                // DPI against the 96 DPI baseline.
                scale = source.CompositionTarget.TransformToDevice.M11;
            }
              
            return scale;
        }

        public static void MainWindowSizeChanged(Double mainWindowHeight, Double mainWindowWidth)
        {
            // Does nothing when there are no subscribers.
            if (OnMainWindowSizeChanged != null)
            {
                OnMainWindowSizeChanged(mainWindowHeight, mainWindowWidth);
            }
        }
    }
}
