/*
 * Keeps a group of cooperating top-level windows (an optional manager window, one window per drive
 * letter and a framing pack window) stacked in one vertical column. It also serves the registered
 * window message through which those windows ask each other to move, resize, check screen space
 * and reorder. HandlePositionMessage decodes a command from the low word of wParam and routes it
 * to the layout, space-check or z-order routines. Those routines find peer windows by class and
 * title and answer them with blocking sends of the same message. The public layout, space-check
 * and z-order wrappers take a mutex first. Show records the manager window and runs a layout pass
 * and then a z-order pass; Hide clears the handle so later passes leave the manager out.
 */
namespace MultipleCopy
{
    using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Threading;

    internal static class QuaneMexPositionManager
    {
        public const int WM_NCACTIVATE = 0x0086;
        /// <summary>
        /// Pixels left free above the bottom of the monitor work area when the whole column fits
        /// vertically; it is not applied when the column is taller than the work area.
        /// </summary>
        public const int RESERVEBOTTOMSPACE = 30;
        /// <summary>
        /// Named so that separate processes share one lock when creation succeeds; the public
        /// Adjust/Check wrappers hold it around each Do* routine, which assume it is already held.
        /// </summary>
        private readonly static Mutex _mutex;
        /// <summary>
        /// Id from RegisterWindowMessage for a fixed name, so every process registering that name
        /// gets the same id and can exchange commands with it.
        /// </summary>
        private readonly static int _positionMessage;
        /// <summary>
        /// Manager window handle while shown, zero after Hide; when non-zero it becomes index 0 of
        /// the layout list and so the top of the column.
        /// </summary>
        public static IntPtr _managerWindow;
        /// <summary>
        /// True only for the duration of the SetWindowPos call in command 9.
        /// </summary>
        private static bool _internalChangeZOrder;

        static QuaneMexPositionManager()
        {
            try
            {
                // If we can't grant the necessary access permission, we'll just create our mutex as a private one.
                _mutex = new Mutex(false, "Valletra Burn Position Mutex");
            }
            catch
            {
                // Unnamed fallback: it still serializes the routines inside this process but no
                // longer coordinates with other processes.
                _mutex = new Mutex();
            }
            _positionMessage = NativeMethods.RegisterWindowMessage("Valletra Burn Position");
        }

        public static int PositionMessage { get { return _positionMessage; } }

        /// <summary>
        /// The low word of wParam selects the command and the high word carries a drive letter;
        /// lParam often packs signed 16-bit x and y in its low and high words, as SetPos builds
        /// them. Unknown commands, including 5 and 7 which this class only sends, return zero. The
        /// space queries return 1 for enough room and 2 for too little, leaving zero to mean
        /// unhandled.
        /// </summary>
        public static IntPtr HandlePositionMessage(IntPtr wParam, IntPtr lParam)
        {
            switch (wParam.LOWORD())
            {
                case 0: // adjust position one
                    // The drive in the high word is the window that moved by (dx, dy); with no fix
                    // drive given, the layout picks its own anchor.
                    AdjustQuaneMexPosition((char)wParam.HIWORD(), '\0', lParam.LOWORD(), lParam.HIWORD());
                    return (IntPtr)1;
                case 1: // adjust position two
                    // Same move, but the drive in the high word is the anchor that the other
                    // windows are stacked around.
                    AdjustQuaneMexPosition('\0', (char)wParam.HIWORD(), lParam.LOWORD(), lParam.HIWORD());
                    return (IntPtr)1;
                case 2: // request whether enough space at top of RB window
                    // lParam carries the required number of pixels as a full 32-bit value.
                    return CheckQuaneMexTopSpace(lParam.DWORD()) ? (IntPtr)1 : (IntPtr)2;
                case 3: // request whether enough space at bottom of RB window
                    return CheckQuaneMexBottomSpace(lParam.DWORD()) ? (IntPtr)1 : (IntPtr)2;
                case 6: // set pos for RBManager
                    // LOWORD and HIWORD sign-extend, so negative coordinates, as on monitors left
                    // of or above the primary, survive the packing.
                    return NativeMethods.SetWindowPos(_managerWindow, IntPtr.Zero, lParam.LOWORD(), lParam.HIWORD(),
                        0, 0, NativeMethods.SWPFlags.NoSize | NativeMethods.SWPFlags.NoZorder | NativeMethods.SWPFlags.NoActivate)
                        ? (IntPtr)1 : IntPtr.Zero;
                case 8: // adjust ZOrder
                    // lParam is the reference window that the others should sit behind in z-order.
                    AdjustQuaneMexZOrder(lParam, (char)wParam.HIWORD());
                    return (IntPtr)1;
                case 9: // set ZOrder for RBManager window
                    // The flag stops BringAllQuaneMexToTop from reacting to this z-order
                    // change, which would start another round of z-order messages.
                    _internalChangeZOrder = true;
                    // lParam is the hWndInsertAfter handle, so the manager window is placed
                    // directly behind that window.
                    IntPtr result = NativeMethods.SetWindowPos(_managerWindow, lParam, 0, 0, 0, 0, 
                        NativeMethods.SWPFlags.NoSize | NativeMethods.SWPFlags.NoMove | NativeMethods.SWPFlags.NoActivate) ? (IntPtr)1 : IntPtr.Zero;
                    _internalChangeZOrder = false;
                    return result;
                default:
                    return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Blocks this thread until the receiver replies. With NoTimeoutIfNotHung the zero timeout
        /// is not enforced while the receiver keeps processing messages, and AbortIfHung returns
        /// early if it hangs. The return value of SendMessageTimeout is ignored; only the
        /// receiver's reply in result is passed back.
        /// </summary>
        private static IntPtr SendBlockMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            IntPtr result;
            NativeMethods.SendMessageTimeout(hWnd, msg, wParam, lParam,
                NativeMethods.SMTOFlags.AbortIfHung | NativeMethods.SMTOFlags.Block | NativeMethods.SMTOFlags.NoTimeoutIfNotHung | NativeMethods.SMTOFlags.ErrorOnExit,
                0, out result);
            return result;
        }

        private static int GetTipSize(IntPtr hWnd)
        {
            // Command 5 asks a peer for its tip height; the layout reads a positive value as space
            // above the window, a negative one as space below, and zero as none.
            IntPtr result = SendBlockMessage(hWnd, _positionMessage, (IntPtr)5, IntPtr.Zero);
            return result.DWORD();
        }

        private static void SetPos(IntPtr hWnd, int x, int y)
        {
            // Packs x into the low 16 bits and y into the high 16 bits; x = -5 and y = 10 give
            // 0x000AFFFB, which the receiver's LOWORD/HIWORD turn back into -5 and 10. Values
            // outside -32768..32767 do not survive.
            SendBlockMessage(hWnd, _positionMessage, (IntPtr)6, (IntPtr)((x & 0xffff) | ((y & 0xffff) << 16)));
        }

        private static void SetSize(IntPtr hWnd, int w, int h)
        {
            // Command 7, with the same packing as SetPos but carrying width and height.
            SendBlockMessage(hWnd, _positionMessage, (IntPtr)7, (IntPtr)(w & 0xffff | ((h & 0xffff) << 16)));
        }

        /// <summary>
        /// With fix true and no peer reporting a tip, the manager is the anchor and the others
        /// stack below it. With fix false the manager counts as the moved window, so with other
        /// windows present and no tip the first drive window is the anchor and the manager is
        /// stacked above it.
        /// </summary>
        public static void Show(IntPtr managerWindow, bool fix)
        {
            _managerWindow = managerWindow;
            if (fix)
                AdjustQuaneMexPosition('\0', '\0', 0, 0);
            else
                AdjustQuaneMexPosition('!', '\0', 0, 0);
            AdjustQuaneMexZOrder(IntPtr.Zero, '!');
        }

        public static void Hide()
        {
            // Only clears the handle; the manager window is neither moved nor reordered by this
            // call.
            _managerWindow = IntPtr.Zero;
        }

        /// <summary>
        /// A driver of '!' stands for the manager window and '\0' for none; dx and dy shift every
        /// window's current rectangle before restacking.
        /// </summary>
        public static void AdjustQuaneMexPosition(char currentDriver, char fixDriver, int dx, int dy)
        {
            // WaitOne blocks until the mutex is free; releasing in finally keeps the lock from
            // staying held if the layout call throws.
            _mutex.WaitOne();
            try
            {
                DoAdjustQuaneMexPosition(currentDriver, fixDriver, dx, dy);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Working copy of one window for a layout pass; rect is rewritten in place to the target
        /// position before any window is actually moved.
        /// </summary>
        private class WindowInfo
        {
            public IntPtr hwnd;
            public NativeMethods.RECT rect;
            /// <summary>
            /// Signed tip height from GetTipSize; set to zero for the manager window.
            /// </summary>
            public int tipSize;
        }

        /// <summary>
        /// Builds an ordered list (manager first, then visible drive windows A to Z) and picks an
        /// anchor index. It restacks the other windows above and below the anchor on its left edge,
        /// computes the column's bounding rectangle including tips and fits it to the nearest
        /// monitor's work area. It then moves every window by the same correction and resizes the
        /// pack window to frame the column.
        /// </summary>
        private static void DoAdjustQuaneMexPosition(char currentDriver, char fixDriver, int dx, int dy)
        {
            int currentIndex = -1;
            int fixIndex = -1;

            List<WindowInfo> list = new List<WindowInfo>();
            if (_managerWindow != IntPtr.Zero)
            {
                var info = new WindowInfo();
                info.hwnd = _managerWindow;
                NativeMethods.GetWindowRect(info.hwnd, out info.rect);
                // Every rectangle is shifted by dx, dy before restacking, so the anchor ends up
                // moved by that amount and the others are stacked around it.
                NativeMethods.OffsetRect(ref info.rect, dx, dy);
                info.tipSize = 0;
                if (currentDriver == '!')
                    currentIndex = 0;
                if (fixDriver == '!')
                    fixIndex = 0;
                list.Add(info);
            }
            // Drive windows are found by a fixed class name and a title containing the letter;
            // missing or hidden ones are left out of the layout.
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                WindowInfo info = new WindowInfo();
                var windowTitle = String.Format("Valletra Burn {0}:", drive);
                info.hwnd = NativeMethods.FindWindow("Valletra Burn", windowTitle);
                if (info.hwnd == IntPtr.Zero ||
                    !NativeMethods.IsWindowVisible(info.hwnd))
                    continue;

                NativeMethods.GetWindowRect(info.hwnd, out info.rect);
                NativeMethods.OffsetRect(ref info.rect, dx, dy);
                info.tipSize = GetTipSize(info.hwnd);
                if (drive == currentDriver)
                    currentIndex = list.Count;
                // An explicit fix drive overrides any earlier pick; otherwise the first window
                // reporting a nonzero tip becomes the anchor, unless an anchor is already set.
                if (drive == fixDriver || info.tipSize != 0 && fixIndex < 0)
                    fixIndex = list.Count;
                list.Add(info);
            }

            // No manager and no visible drive window: there is nothing to lay out.
            if (list.Count == 0)
                return;
            // At first, we (re)calculate the position of RB window.
            if (fixIndex < 0)
            {
                // When the manager itself moved, the next window stays put and the manager is
                // restacked around it.
                if (currentIndex == 0 && list.Count > 1)
                    fixIndex = 1;
                else
                    fixIndex = 0;
            }
            NativeMethods.RECT rcCluster = new NativeMethods.RECT();
            // Update position of window before fixIndex
            var fixInfo = list[fixIndex];
            rcCluster.Left = fixInfo.rect.Left;
            rcCluster.Right = fixInfo.rect.Right;
            // Walks upward from the anchor: each window keeps its size, takes the left edge of the
            // window below it, and ends above that window's upper tip and its own lower tip. With
            // the lower window's Top at 100 and tip 0, and this window 100 high with tip -10:
            // Bottom = 100 - 0 - 10 = 90, Top = -10.
            for (int i = fixIndex - 1; i >= 0; i--)
            {
                var nextInfo = list[i + 1];
                var currentInfo = list[i];
                var currentWidth = currentInfo.rect.Right - currentInfo.rect.Left;
                var currentHeight = currentInfo.rect.Bottom - currentInfo.rect.Top;
                currentInfo.rect.Left = nextInfo.rect.Left;
                currentInfo.rect.Right = currentInfo.rect.Left + currentWidth;
                currentInfo.rect.Bottom = nextInfo.rect.Top - Math.Max(0, nextInfo.tipSize) - Math.Max(0, -currentInfo.tipSize);
                currentInfo.rect.Top = currentInfo.rect.Bottom - currentHeight;

                rcCluster.Left = Math.Min(rcCluster.Left, currentInfo.rect.Left);
                rcCluster.Right = Math.Max(rcCluster.Right, currentInfo.rect.Right);
            }
            var firstInfo = list[0];
            // The column top includes the first window's upper tip, if it has one.
            rcCluster.Top = firstInfo.rect.Top - Math.Max(0, firstInfo.tipSize);
            // Update position of window itself and after.
            for (int i = fixIndex + 1; i < list.Count; i++)
            {
                // Walks downward: each window starts below the previous window's lower tip plus
                // its own upper tip. With the previous Bottom at 300 and tip 0, and this window's
                // tip 20 and height 150: Top = 300 + 0 + 20 = 320, Bottom = 470.
                var prevInfo = list[i - 1];
                var currentInfo = list[i];
                var currentWidth = currentInfo.rect.Right - currentInfo.rect.Left;
                var currentHeight = currentInfo.rect.Bottom - currentInfo.rect.Top;
                currentInfo.rect.Left = prevInfo.rect.Left;
                currentInfo.rect.Right = currentInfo.rect.Left + currentWidth;
                currentInfo.rect.Top = prevInfo.rect.Bottom + Math.Max(0, -prevInfo.tipSize) + Math.Max(0, currentInfo.tipSize);
                currentInfo.rect.Bottom = currentInfo.rect.Top + currentHeight;

                rcCluster.Left = Math.Min(rcCluster.Left, currentInfo.rect.Left);
                rcCluster.Right = Math.Max(rcCluster.Right, currentInfo.rect.Right);
            }
            var lastInfo = list[list.Count - 1];
            // The column bottom includes the last window's lower tip.
            rcCluster.Bottom = lastInfo.rect.Bottom + Math.Max(0, -lastInfo.tipSize);

            // The pack window is found by its title and frames the whole column.
            IntPtr hwndPack = NativeMethods.FindWindow("Valletra Burn", MainWindow.packWindowTitle.ToString());
            // AdjustWindowRectEx grows the column rectangle to the pack window's outer rectangle
            // for its current styles, so its frame counts when fitting to the monitor.
            if (hwndPack != IntPtr.Zero)
                NativeMethods.AdjustWindowRectEx(ref rcCluster,
                    NativeMethods.GetWindowLong(hwndPack, NativeMethods.GWL_STYLE),
                    false,
                    NativeMethods.GetWindowLong(hwndPack, NativeMethods.GWL_EXSTYLE));
            // Remember the unfitted origin; after fitting, dx and dy become the shift applied to
            // every window.
            dx = rcCluster.Left;
            dy = rcCluster.Top;

            // Move the window into its monitor if necessary.
            IntPtr monitor = NativeMethods.MonitorFromRect(ref rcCluster, NativeMethods.MonitorFlags.DefaultToNearest);
            var mi = new NativeMethods.MONITORINFO();
            mi.cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO));
            NativeMethods.GetMonitorInfo(monitor, ref mi);

            // Horizontal fit: shift left if past the right edge, then right if past the left edge,
            // so the left edge wins when the column is wider than the work area.
            if (rcCluster.Right > mi.rcWork.Right)
            {
                rcCluster.Left += mi.rcWork.Right - rcCluster.Right;
                rcCluster.Right = mi.rcWork.Right;
            }

            if (rcCluster.Left < mi.rcWork.Left)
            {
                rcCluster.Right += mi.rcWork.Left - rcCluster.Left;
                rcCluster.Left = mi.rcWork.Left;
            }

            // Taller than the work area, so only one edge can fit: the top is aligned if it lies
            // below the work top, otherwise the bottom is aligned if it lies above the work
            // bottom.
            if (rcCluster.Bottom - rcCluster.Top > (mi.rcWork.Bottom - mi.rcWork.Top))
            {
                if (rcCluster.Top > mi.rcWork.Top)
                {
                    rcCluster.Bottom += mi.rcWork.Top - rcCluster.Top;
                    rcCluster.Top = mi.rcWork.Top;
                }
                else if (rcCluster.Bottom < mi.rcWork.Bottom)
                {
                    rcCluster.Top += mi.rcWork.Bottom - rcCluster.Bottom;
                    rcCluster.Bottom = mi.rcWork.Bottom;
                }
            }
            else
            {
                // The column fits: clamp the top first, otherwise lift the bottom to
                // RESERVEBOTTOMSPACE above the work bottom. With the work bottom at 1040 and the
                // column bottom at 1030, 1030 exceeds 1010, so the column moves up by 20.
                if (rcCluster.Top < mi.rcWork.Top)
                {
                    rcCluster.Bottom += mi.rcWork.Top - rcCluster.Top;
                    rcCluster.Top = mi.rcWork.Top;
                }
                else if (rcCluster.Bottom > mi.rcWork.Bottom - RESERVEBOTTOMSPACE)
                {
                    rcCluster.Top += (mi.rcWork.Bottom - rcCluster.Bottom - RESERVEBOTTOMSPACE);
                    rcCluster.Bottom = mi.rcWork.Bottom - RESERVEBOTTOMSPACE;
                }            
            }
            // Shift = fitted origin minus unfitted origin; the windows already hold their stacked
            // positions, so one offset moves the column as a unit.
            dx = rcCluster.Left - dx;
            dy = rcCluster.Top - dy;

            // Set positions for every window first and the pack window last.
            for (int i = 0; i < list.Count; i++)
            {
                var curInfo = list[i];
                // Each window, the manager included, is sent command 6 and moves itself.
                SetPos(curInfo.hwnd, curInfo.rect.Left + dx, curInfo.rect.Top + dy);
            }

            if (hwndPack != IntPtr.Zero)
            {
                // Size before position, both taken from the fitted rectangle, which already
                // includes the frame added by AdjustWindowRectEx.
                SetSize(hwndPack, rcCluster.Right - rcCluster.Left, rcCluster.Bottom - rcCluster.Top);
                SetPos(hwndPack, rcCluster.Left, rcCluster.Top);
            }
        }

        /// <summary>
        /// Answers whether at least dy pixels are free between the top of the column and the top of
        /// its monitor's work area.
        /// </summary>
        public static bool CheckQuaneMexTopSpace(int dy)
        {
            _mutex.WaitOne();
            try
            {
                return DoCheckQuaneMexTopSpace(dy);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        private static bool DoCheckQuaneMexTopSpace(int dy)
        {
            // The manager, when present, is the top of the column, as it heads the layout list.
            if (_managerWindow != IntPtr.Zero)
            {
                NativeMethods.RECT rc;
                NativeMethods.GetWindowRect(_managerWindow, out rc);
                return DoCheckRectTopSpace(rc, dy);
            }
            // Otherwise the first visible drive window from A is the top, and its upper tip counts
            // as part of it.
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                var windowTitle = String.Format("Valletra Burn {0}:", drive);
                IntPtr window = NativeMethods.FindWindow("Valletra Burn", windowTitle);
                if (window != IntPtr.Zero && NativeMethods.IsWindowVisible(window))
                {
                    NativeMethods.RECT rc;
                    NativeMethods.GetWindowRect(window, out rc);
                    int tipSize = GetTipSize(window);
                    if (tipSize > 0)
                        rc.Top = rc.Top - tipSize;

                    return DoCheckRectTopSpace(rc, dy);
                }
            }
            // No window found: the space counts as available.
            return true;
        }

        private static bool DoCheckRectTopSpace(NativeMethods.RECT rc, int dy)
        {
            IntPtr monitor = NativeMethods.MonitorFromRect(ref rc, NativeMethods.MonitorFlags.DefaultToNearest);
            var mi = new NativeMethods.MONITORINFO();
            mi.cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO));
            NativeMethods.GetMonitorInfo(monitor, ref mi);
            // With rc.Top at 50, the work area top at 0 and dy 40: 50 - 0 >= 40, so true.
            return (rc.Top - mi.rcWork.Top >= dy);
        }

        public static bool CheckQuaneMexBottomSpace(int dy)
        {
            _mutex.WaitOne();
            try
            {
                return DoCheckQuaneMexBottomSpace(dy);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Mirrors the top check: the bottom of the column is the last visible drive window,
        /// searched from Z, with its lower tip added. The manager is used only when no drive window
        /// is visible, matching its place at the head of the layout list.
        /// </summary>
        private static bool DoCheckQuaneMexBottomSpace(int dy)
        {
            for (char drive = 'Z'; drive >= 'A'; drive--)
            {
                var windowTitle = String.Format("Valletra Burn {0}:", drive);
                IntPtr window = NativeMethods.FindWindow("Valletra Burn", windowTitle);
                if (window != IntPtr.Zero && NativeMethods.IsWindowVisible(window))
                {
                    NativeMethods.RECT rc;
                    NativeMethods.GetWindowRect(window, out rc);
                    int tipSize = GetTipSize(window);
                    // A negative tip lies below the window, so subtracting it extends Bottom by
                    // the tip's height.
                    if (tipSize < 0)
                        rc.Bottom = rc.Bottom - tipSize;
                    return DoCheckRectBottomSpace(rc, dy);
                }
            }
            if (_managerWindow != IntPtr.Zero)
            {
                NativeMethods.RECT rc;
                NativeMethods.GetWindowRect(_managerWindow, out rc);
                return DoCheckRectBottomSpace(rc, dy);
            }
            return true;
        }

        private static bool DoCheckRectBottomSpace(NativeMethods.RECT rc, int dy)
        {
            IntPtr monitor = NativeMethods.MonitorFromRect(ref rc, NativeMethods.MonitorFlags.DefaultToNearest);
            var mi = new NativeMethods.MONITORINFO();
            mi.cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO));
            NativeMethods.GetMonitorInfo(monitor, ref mi);
            // True when the work area reaches at least dy pixels below rc.
            return (mi.rcWork.Bottom - rc.Bottom >= dy);
        }

        /// <summary>
        /// hwnd is the reference window to order behind, or zero to let the routine pick one.
        /// </summary>
        private static void AdjustQuaneMexZOrder(IntPtr hwnd, char currentDriver)
        {
            _mutex.WaitOne();
            try
            {
                DoAdjustQuaneMexZOrder(hwnd, currentDriver);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// With a pack window, the pack goes behind hwnd when hwnd is given and distinct, then the
        /// manager and every drive window go behind the pack. Without one, a reference window is
        /// chosen if none was given, and the manager and the drive windows go behind it.
        /// </summary>
        private static void DoAdjustQuaneMexZOrder(IntPtr hwnd, char currentDriver)
        {
            // See if there's a pack window already. Adjust the zorder for pack window win which everyone else use as 
            // window hinter.
            IntPtr hwndPack = NativeMethods.FindWindow("Valletra Burn", MainWindow.packWindowTitle.ToString());
            if (hwndPack != IntPtr.Zero)
            {
                // Command 9 makes the receiver call SetWindowPos with lParam as the window to sit
                // behind.
                if (hwnd != IntPtr.Zero && hwndPack != hwnd)
                    SendBlockMessage(hwndPack, _positionMessage, (IntPtr)9, hwnd);
                if (_managerWindow != IntPtr.Zero)
                    SendBlockMessage(_managerWindow, _positionMessage, (IntPtr)9, hwndPack);
                // Drive windows are reordered here whether they are visible or not.
                for (char drive = 'A'; drive <= 'Z'; drive++)
                {
                    var windowTitle = String.Format("Valletra Burn {0}:", drive);
                    IntPtr window = NativeMethods.FindWindow("Valletra Burn", windowTitle);
                    if (window == IntPtr.Zero)
                        continue;

                    SendBlockMessage(window, _positionMessage, (IntPtr)9, hwndPack);
                }
                return;
            }
            // The manager is the reference unless it is the caller ('!'); otherwise the first
            // existing drive window other than the current one is used, and with none found
            // nothing is reordered.
            if (hwnd == IntPtr.Zero)
            {
                // This is the first >1 RB; pick one windows as the others' reference window.
                if (currentDriver != '!' && _managerWindow != IntPtr.Zero)
                    hwnd = _managerWindow;
                else
                {
                    for (char drive = 'A'; drive <= 'Z'; drive++)
                    {
                        if (drive == currentDriver)
                            continue;
                        var windowTitle = String.Format("Valletra Burn {0}:", drive);
                        IntPtr window = NativeMethods.FindWindow("Valletra Burn", windowTitle);
                        if (window != IntPtr.Zero)
                        {
                            hwnd = window;
                            break;
                        }
                    }
                    if (hwnd == IntPtr.Zero)
                        return;
                }
            }
            if (_managerWindow != IntPtr.Zero && hwnd != _managerWindow)
                SendBlockMessage(_managerWindow, _positionMessage, (IntPtr)9, hwnd);
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                var windowTitle = String.Format("Valletra Burn {0}:", drive);
                IntPtr window = NativeMethods.FindWindow("Valletra Burn", windowTitle);
                // The reference window itself is skipped, since it cannot be placed behind itself.
                if (window == IntPtr.Zero || window == hwnd)
                    continue;

                SendBlockMessage(window, _positionMessage, (IntPtr)9, hwnd);
            }
        }

        /// <summary>
        /// lParam must point to a WINDOWPOS structure; when its flags show a z-order change, the
        /// group is reordered behind the manager window.
        /// </summary>
        public static void BringAllQuaneMexToTop(IntPtr lParam)
        {
            if (_internalChangeZOrder)
                return;
            var windowPos = (NativeMethods.WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(NativeMethods.WINDOWPOS));
            if ((windowPos.flags & NativeMethods.SetWindowPosFlags.SWP_NOZORDER) == 0)
                AdjustQuaneMexZOrder(_managerWindow, '\0');
        }

        /// <summary>
        /// Forwards the activation state to the pack window as WM_NCACTIVATE, so its caption and
        /// frame are drawn in the state given by activate.
        /// </summary>
        public static void BringPackWindowActivate(IntPtr activate)
        {
            IntPtr hwndPack = NativeMethods.FindWindow("Valletra Burn", MainWindow.packWindowTitle.ToString());
            if (hwndPack != IntPtr.Zero)
                SendBlockMessage(hwndPack, WM_NCACTIVATE, activate, IntPtr.Zero);
        }

        /// <summary>
        /// Interop declarations for the User32 functions, constants and structures used above; the
        /// structs rely on the default sequential layout of C# structs to match the native ones.
        /// </summary>
        public static class NativeMethods
        {
            [Flags]
            public enum SWPFlags : int
            {
                NoSize = 0x0001,
                NoMove = 0x0002,
                NoZorder = 0x0004,
                NoRedraw = 0x0008,
                NoActivate = 0x0010
            }

            [DllImport("User32.dll")]
            public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            [DllImport("User32.dll")]
            public static extern IntPtr GetForegroundWindow();

            [DllImport("User32.dll")]
            public static extern bool IsWindowVisible(IntPtr hWnd);

            [DllImport("User32.dll")]
            public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

            [DllImport("User32.dll")]
            public static extern bool OffsetRect(ref RECT lprc, int dx, int dy);

            [DllImport("User32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("User32.dll")]
            public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, SMTOFlags flags, int timeout, out IntPtr result);

            [DllImport("User32.dll")]
            public static extern int RegisterWindowMessage(string lpString);

            [DllImport("User32.dll")]
            public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWPFlags flags);

            [DllImport("User32.dll")]
            public static extern IntPtr BeginDeferWindowPos(int num);

            [DllImport("User32.dll")]
            public static extern IntPtr DeferWindowPos(IntPtr hdwp, IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWPFlags flags);

            [DllImport("User32.dll")]
            public static extern bool EndDeferWindowPos(IntPtr hdwp);

            [DllImport("User32.dll")]
            public static extern IntPtr MonitorFromRect(ref RECT lprc, MonitorFlags flags);

            [DllImport("User32.dll")]
            public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO mi);

            [DllImport("User32.dll")]
            public static extern bool AdjustWindowRectEx(ref RECT lprc, int dwStyle, bool bMenu, int dwExStyle);

            [DllImport("User32.dll")]
            public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            /// <summary>
            /// Indexes for GetWindowLong that return the window style and extended style, as passed
            /// to AdjustWindowRectEx.
            /// </summary>
            public const int GWL_STYLE = -16;
            public const int GWL_EXSTYLE = -20;

            public enum MonitorFlags
            {
                DefaultToNull = 0,
                DefaultToPrimary = 1,
                DefaultToNearest = 2
            }

            /// <summary>
            /// cbSize must hold the structure size before GetMonitorInfo is called, as each caller
            /// above sets it.
            /// </summary>
            public struct MONITORINFO
            {
                public int cbSize;
                public RECT rcMonitor; // Total area
                public RECT rcWork;    // Working area
                public int dwFlags;     // see doc
            }

            public struct RECT
            {
                public int Left;        // x position of upper-left corner
                public int Top;         // y position of upper-left corner
                public int Right;       // x position of lower-right corner
                public int Bottom;      // y position of lower-right corner
            }
            
            /// <summary>Flags for the SendMessageTimeout function.</summary>
            [Flags]
            public enum SMTOFlags : int
            {
                /// <summary>
                /// The calling thread is not prevented from processing other requests while waiting for the function to return.
                /// </summary>
                Normal = 0x0,
                /// <summary>
                /// Prevents the calling thread from processing any other requests until the function returns.
                /// </summary>
                Block = 0x1,
                /// <summary>
                /// The function returns without waiting for the time-out period to elapse if the receiving thread appears to not respond or "hangs."
                /// </summary>
                AbortIfHung = 0x2,
                /// <summary>
                /// The function does not enforce the time-out period as long as the receiving thread is processing messages.
                /// </summary>
                NoTimeoutIfNotHung = 0x8,
                /// <summary>The function returns 0 if the receiving window is destroyed or its owning thread dies while the message is being processed.</summary>
                /// <remarks>Windows 2000/XP: Not supported.</remarks>
                ErrorOnExit = 0x20
            }
            
            /// <summary>
            /// Same bit values as SWPFlags, typed for the flags field of WINDOWPOS; some names
            /// share a value, such as SWP_FRAMECHANGED and SWP_DRAWFRAME.
            /// </summary>
            [type:System.FlagsAttribute]
            public enum SetWindowPosFlags : int {
                SWP_NOSIZE = 1,
                SWP_NOMOVE = 2,
                SWP_NOZORDER = 4,
                SWP_NOREDRAW = 8,
                SWP_NOACTIVATE = 16,
                SWP_FRAMECHANGED = 32,
                SWP_DRAWFRAME = 32,
                SWP_SHOWWINDOW = 64,
                SWP_HIDEWINDOW = 128,
                SWP_NOCOPYBITS = 256,
                SWP_NOOWNERZORDER = 512,
                SWP_NOREPOSITION = 512,
                SWP_NOSENDCHANGING = 1024,
                SWP_DEFERERASE = 8192,
                SWP_ASYNCWINDOWPOS = 16384,
            }
            
            /// <summary>
            /// Layout of the structure behind a WINDOWPOS pointer, read by BringAllQuaneMexToTop
            /// with Marshal.PtrToStructure.
            /// </summary>
            [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
            public struct WINDOWPOS {
                
                public System.IntPtr hWnd;
                
                public System.IntPtr hwndInsertAfter;
                
                public int x;
                
                public int y;
                
                public int cx;
                
                public int cy;
                
                public MultipleCopy.QuaneMexPositionManager.NativeMethods.SetWindowPosFlags flags;
            }
        }
    }

    /// <summary>
    /// Split a message parameter into its signed 32-bit value and two signed 16-bit halves.
    /// </summary>
    public static class IntPtrExtension
    {
        public static int DWORD(this IntPtr v)
        {
            // Keeps the low 32 bits; in a 64-bit process the upper half is dropped.
            return unchecked((int)v.ToInt64());
        }

        public static short LOWORD(this IntPtr v)
        {
            // Low 16 bits as a signed value, so 0xFFFB reads as -5.
            return unchecked((short)v.ToInt64());
        }

        public static short HIWORD(this IntPtr v)
        {
            // Arithmetic shift of the low 32 bits, then truncation to 16 bits; 0x000AFFFB yields
            // 10.
            return unchecked((short)((int)v.ToInt64() >> 16));
        }
    }
}
