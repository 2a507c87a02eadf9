/*
 * Wraps the Win32 calls behind the desktop: Refresh finds Explorer's desktop host and icon view,
 * records DPI scale, client origin and monitor work areas, and hooks window events so icon changes
 * raise IconsChanged. Coordinates are kept in device-independent units relative to the host's
 * client origin; Place and Cursor convert between those and screen pixels. Mouse state comes from
 * a low-level hook installed by StartInputWatching plus GetAsyncKeyState polling in Dragging, and
 * ReadIconsAsync reads icon names and rectangles through UI Automation on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.IO;

namespace FileNyamNyam
{
    /// <summary>
    /// Detects a second click close in time and place to the last completed one.
    /// </summary>
    public sealed class ClickSequence
    {
        bool armed;
        long previous;
        Point position;
        public void Complete(Point point, long timestamp)
        {
            armed = true;
            previous = timestamp;
            position = point;
        }
        public void Reset() => armed = false;
        public bool TakeDouble(Point point, long timestamp, int milliseconds, Size tolerance)
        {
            // A second click counts when it comes no earlier than the first, within the given
            // milliseconds, and within half the tolerance on each axis; with a 4x4 tolerance, 2
            // units in each direction.
            bool isDouble = armed && timestamp >= previous && timestamp - previous <= milliseconds
                && Math.Abs(point.X - position.X) <= tolerance.Width / 2
                && Math.Abs(point.Y - position.Y) <= tolerance.Height / 2;
            // Always disarms, so a third click needs a new Complete before it can form another
            // double.
            armed = false;
            return isDouble;
        }
    }

    public static class Desktop
    {
        const long WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000, WS_EX_NOACTIVATE = 0x08000000;
        const uint GW_HWNDPREV = 3;
        const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10,
            SWP_NOOWNERZORDER = 0x200, SWP_NOSENDCHANGING = 0x400;
        const uint LVM_GETITEMCOUNT = 0x1004;

        /// <summary>
        /// Incremented on every button press seen by the hook.
        /// </summary>
        public static long InputVersion { get; private set; }
        /// <summary>
        /// Top-level window under the pressed point.
        /// </summary>
        public static nint DragSource { get; private set; }
        static bool mouseHeld;
        static bool dragging;
        static NativePoint mouseDown;
        static nint mouseHook;
        /// <summary>
        /// Kept in a static field so the delegate is not garbage collected while the native hook
        /// still calls it.
        /// </summary>
        static MouseProc? mouseCallback;
        /// <summary>
        /// Installs the mouse hook once. Press messages record the screen position, notify the
        /// native menu host and start a new gesture; release messages end it.
        /// </summary>
        public static void StartInputWatching()
        {
            if (mouseHook != 0) return;
            mouseCallback = (code, message, data) =>
            {
                if (code >= 0)
                {
                    int msg = message.ToInt32();
                    if (msg == 0x201 || msg == 0x204)
                    {
                        InputVersion++;
                        mouseDown = Marshal.PtrToStructure<NativePoint>(data);
                        NativeMenuHost.QueuePointerDown(mouseDown);
                        mouseHeld = true;
                        dragging = false;
                        DragSource = GetAncestor(WindowFromPoint(mouseDown), 2);
                    }
                    else if (msg == 0x202 || msg == 0x205)
                    {
                        mouseHeld = false;
                        dragging = false;
                    }
                }
                // Every event is passed on so other hooks and applications still receive input.
                return CallNextHookEx(mouseHook, code, message, data);
            };
            mouseHook = SetWindowsHookEx(14, mouseCallback, GetModuleHandle(null), 0);
        }
        public static void StopInputWatching()
        {
            if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
            mouseHook = 0;
        }
        static nint changeHook;
        static nint watchedView;
        static WinEventProc? changeCallback;
        /// <summary>
        /// Screen position of the host's client origin, cached by Refresh and used by Place.
        /// </summary>
        static NativePoint desktopOrigin;

        public static event Action? IconsChanged;
        public static void StopWatching()
        {
            if (changeHook != 0) UnhookWinEvent(changeHook);
            changeHook = 0;
            watchedView = 0;
        }
        public static nint Host { get; private set; }
        public static nint IconView { get; private set; }
        public static Rect Area { get; private set; }
        public static double Scale { get; private set; } = 1;

        /// <summary>Windows 기본 구조: 배경 창 안에 아이콘을 그리는 창이 들어 있다.</summary>
        public static bool Refresh()
        {
            // The first top-level window that contains a SHELLDLL_DefView is taken as the host,
            // and the SysListView32 inside it as the icon view.
            nint view = 0, host = 0;
            EnumWindows((h, _) =>
            {
                var shell = FindWindowEx(h, 0, "SHELLDLL_DefView", null);
                if (shell != 0) { host = h; view = FindWindowEx(shell, 0, "SysListView32", null); return false; }
                return true;
            }, 0);
            if (host == 0 || view == 0) return false;
            Host = host; IconView = view;
            // 144 DPI gives a scale of 1.5.
            Scale = GetDpiForWindow(host) / 96.0;
            // The event hook is reinstalled only when Explorer created a new icon view, and covers
            // only the process that owns it.
            if (watchedView != view)
            {
                StopWatching();
                watchedView = view;
                GetWindowThreadProcessId(view, out uint process);
                changeCallback = (_, _, hwnd, _, _, _, _) =>
                {
                    // Only events from the icon view, and none during a drag, raise IconsChanged.
                    if (hwnd == IconView && !Dragging)
                        IconsChanged?.Invoke();
                };
                changeHook = SetWinEventHook(0x8000, 0x800B, 0, changeCallback, process, 0, 0x0002);
            }
            GetClientRect(host, out var area);
            Area = new Rect(0, 0, (area.Right - area.Left) / Scale, (area.Bottom - area.Top) / Scale);
            NativePoint origin = default;
            ClientToScreen(host, ref origin);
            desktopOrigin = origin;
            WorkAreas.Clear();
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var monitor = screen.WorkingArea;
                // Monitors are offset to the host origin and scaled; a monitor at x 1920 with
                // origin 0 and scale 1.5 starts at 1280.
                WorkAreas.Add(new Rect((monitor.X - origin.X) / Scale,
                    (monitor.Y - origin.Y) / Scale,
                    monitor.Width / Scale, monitor.Height / Scale));
            }
            return true;
        }

        public static void Attach(Window w)
        {
            if (!IsWindow(Host) && !Refresh())
                throw new InvalidOperationException("윈도우 바탕화면을 찾지 못했어요.");
            nint h = new WindowInteropHelper(w).Handle;
            long style = GetStyle(h, -20).ToInt64();
            // Test UI mode shows the window in the taskbar; normally it is a tool window, and
            // either way it never takes activation.
            style = Environment.GetEnvironmentVariable("FILENYAMNYAM_TEST_UI") == "1"
                ? (style & ~WS_EX_TOOLWINDOW) | WS_EX_APPWINDOW
                : (style | WS_EX_TOOLWINDOW);
            SetStyle(h, -20, new nint(style | WS_EX_NOACTIVATE));
            OrderAboveDesktop(h);
        }
        public static void MakeClickThrough(Window w)
        {
            nint h = new WindowInteropHelper(w).Handle;
            SetStyle(h, -20, new nint(GetStyle(h, -20).ToInt64() | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE));
        }
        /// <summary>
        /// Inserts the window directly above the desktop host in the z-order, behind ordinary
        /// application windows.
        /// </summary>
        static void OrderAboveDesktop(nint h)
        {
            nint below = GetWindow(Host, GW_HWNDPREV);
            if (below == h) return;
            SetWindowPos(h, below, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
        /// <summary>
        /// Weak keys let entries vanish together with their windows.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Placement> placements = new();
        class Placement { public int X = int.MinValue, Y = int.MinValue; public long Order; }
        /// <summary>
        /// Converts device-independent coordinates to screen pixels; with origin (0,0) and scale
        /// 1.5, x 100.4 becomes 151. The window only moves when the pixel position changes, and
        /// z-order is re-asserted at most every 500 ms, restoring a minimized window.
        /// </summary>
        public static void Place(Window w, double x, double y)
        {
            nint h = new WindowInteropHelper(w).Handle;
            var placement = placements.GetOrCreateValue(w);
            int screenX = desktopOrigin.X + (int)double.Round(x * Scale);
            int screenY = desktopOrigin.Y + (int)double.Round(y * Scale);
            if (placement.X != screenX || placement.Y != screenY)
            {
                SetWindowPos(h, 0, screenX, screenY,
                    (int)double.Ceiling(w.Width * Scale), (int)double.Ceiling(w.Height * Scale),
                    SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_NOSENDCHANGING);
                placement.X = screenX; placement.Y = screenY;
            }
            if (Environment.TickCount64 - placement.Order >= 500)
            {
                OrderAboveDesktop(h);
                if (IsIconic(h)) ShowWindow(h, 4);
                placement.Order = Environment.TickCount64;
            }
        }
        public static bool IsDisplayed(Window w) => IsWindowVisible(new WindowInteropHelper(w).Handle);
        /// <summary>
        /// Diagnostic snapshot; Desktop is true when the pet comes before the desktop host in
        /// EnumWindows order, meaning it lies above it.
        /// </summary>
        public static object Inspect(Window w)
        {
            nint h = new WindowInteropHelper(w).Handle;
            GetWindowRect(h, out var r);
            int index = 0, petIndex = -1, desktopIndex = -1;
            EnumWindows((item, _) =>
            {
                if (item == h) petIndex = index;
                if (item == Host) desktopIndex = index;
                index++;
                return true;
            }, 0);
            return new
            {
                Hwnd = h.ToInt64(), Parent = GetParent(h).ToInt64(), Visible = IsWindowVisible(h),
                Desktop = petIndex >= 0 && petIndex < desktopIndex,
                r.Left, r.Top, Width = r.Right - r.Left, Height = r.Bottom - r.Top
            };
        }
        public static Point? FolderPosition(string folder)
        {
            // Matches the first icon whose name equals the folder's last path segment, ignoring
            // case, and returns its top-left corner or null.
            string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            foreach (var icon in Icons)
                if (string.Equals(icon.Name, name, StringComparison.OrdinalIgnoreCase)) return new Point(icon.Rect.Left, icon.Rect.Top);
            return null;
        }
        public static Point Cursor()
        {
            GetCursorPos(out var p);
            // Screen cursor converted to host client coordinates, then to device-independent
            // units.
            ScreenToClient(Host, ref p);
            return new Point(p.X / Scale, p.Y / Scale);
        }
        public static Task<List<(string Name, Rect Rect)>> ReadIconsAsync()
        {
            // View, scale and origin are captured here because the worker thread must not read the
            // static state while Refresh may change it.
            if (!IsWindow(IconView)) throw new InvalidOperationException("바탕화면 아이콘 정보가 아직 준비되지 않았어요.");
            nint view = IconView;
            double scale = Scale;
            NativePoint origin = default;
            ClientToScreen(Host, ref origin);
            return Task.Run(() =>
            {
                // The cache request fetches name and bounding rectangle for all items in one batch
                // instead of a cross-process call per property.
                var request = new CacheRequest { TreeScope = System.Windows.Automation.TreeScope.Element, AutomationElementMode = AutomationElementMode.None };
                request.Add(AutomationElement.NameProperty);
                request.Add(AutomationElement.BoundingRectangleProperty);
                var listView = AutomationElement.FromHandle(view);
                AutomationElementCollection icons;
                using (request.Activate())
                    icons = listView.FindAll(System.Windows.Automation.TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
                // The list view reporting items while UI Automation found none is treated as
                // transient and thrown, so the caller retries later.
                if (SendMessage(view, LVM_GETITEMCOUNT, 0, 0).ToInt32() > 0 && icons.Count == 0)
                    throw new InvalidOperationException("아이콘 위치를 확인하고 있어요.");
                var result = new List<(string, Rect)>();
                foreach (AutomationElement icon in icons)
                {
                    var r = icon.Cached.BoundingRectangle;
                    // Icons without a usable rectangle are skipped.
                    if (r.IsEmpty || r.Width <= 0) continue;
                    result.Add((icon.Cached.Name, new Rect((r.X - origin.X) / scale, (r.Y - origin.Y) / scale,
                        r.Width / scale, r.Height / scale)));
                }
                return result;
            });
        }
        public static List<Rect> WorkAreas { get; } = new();
        public static List<(string Name, Rect Rect)> Icons { get; } = new();
        /// <summary>
        /// GetAsyncKeyState returns a negative value while the key or button is down.
        /// </summary>
        public static bool MouseButtonsDown => GetAsyncKeyState(1) < 0 || GetAsyncKeyState(2) < 0;
        public static bool EscapeDown => GetAsyncKeyState(0x1b) < 0;
        /// <summary>
        /// A file drag is a pointer drag while the shell's drag image window is visible.
        /// </summary>
        public static bool FileDragging {
            get
            {
                nint ghost = FindWindow("SysDragImage", null);
                return Dragging && ghost != 0 && IsWindowVisible(ghost);
            }
        }
        /// <summary>
        /// Polling fallback for the hook: with no button down the gesture resets; otherwise the
        /// first poll records the press point, and moving more than 4 pixels on either axis marks a
        /// drag that lasts until release, so 5 pixels to the right counts.
        /// </summary>
        public static bool Dragging
        {
            get
            {
                if (GetAsyncKeyState(1) >= 0 && GetAsyncKeyState(2) >= 0)
                {
                    mouseHeld = false; dragging = false;
                    return false;
                }
                GetCursorPos(out var p);
                if (!mouseHeld) { mouseHeld = true; mouseDown = p; }
                if (Math.Abs(p.X - mouseDown.X) > 4 || Math.Abs(p.Y - mouseDown.Y) > 4) dragging = true;
                return dragging;
            }
        }
        /// <summary>
        /// Press point in screen pixels, as read by the hook or by Dragging.
        /// </summary>
        public static Point DragOrigin => new(mouseDown.X, mouseDown.Y);

        delegate bool EnumProc(nint h, nint l);
        [DllImport("user32.dll")] static extern nint FindWindow(string cls, string? title);
        [DllImport("user32.dll")] static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, nint param);
        [DllImport("user32.dll")] static extern nint GetParent(nint h);
        [DllImport("user32.dll")] static extern nint GetWindow(nint h, uint command);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
        [DllImport("user32.dll")] static extern bool IsIconic(nint h);
        [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int command);
        [DllImport("user32.dll")] static extern nint SetParent(nint h, nint parent);
        /// <summary>
        /// The pointer-sized variants read and write full window long values on 64-bit processes.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetStyle(nint h, int n);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetStyle(nint h, int n, nint value);
        [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool IsWindow(nint h);
        [DllImport("user32.dll")] static extern bool GetClientRect(nint h, out NativeRect r);
        [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out NativeRect r);
        [DllImport("user32.dll")] static extern bool ScreenToClient(nint h, ref NativePoint p);
        [DllImport("user32.dll")] static extern bool ClientToScreen(nint h, ref NativePoint p);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out NativePoint p);
        public struct NativePoint { public int X, Y; }
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint h);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        delegate nint MouseProc(int code, nint message, nint data);
        [DllImport("user32.dll")] static extern nint SetWindowsHookEx(int id, MouseProc callback, nint module, uint thread);
        [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
        [DllImport("kernel32.dll")] static extern nint GetModuleHandle(string? name);
        [DllImport("user32.dll")] static extern nint WindowFromPoint(NativePoint point);
        [DllImport("user32.dll")] static extern nint GetAncestor(nint window, uint flags);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
        struct NativeRect { public int Left, Top, Right, Bottom; }
        delegate void WinEventProc(nint hook, uint evt, nint hwnd, int obj, int child, uint thread, uint time);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
        [DllImport("user32.dll")] static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc callback, uint process, uint thread, uint flags);
        [DllImport("user32.dll")] static extern bool UnhookWinEvent(nint hook);
        [DllImport("user32.dll")] static extern nint SendMessage(nint h, uint msg, nint w, nint l);
    }
}
