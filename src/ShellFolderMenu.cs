/*
 * Builds a folder's shell context menu through the Windows Shell COM interfaces and shows it with
 * TrackPopupMenuEx, owned by a host window's handle. Warmup parses the path to an ID list, binds
 * to the parent folder, asks it for the item's IContextMenu, fills a new popup with the shell's
 * items in IDs 1–0x7FFE, then appends a separator and the restore item at 0x7FFF. ShowAt prepares
 * if needed, reports, tracks the popup, then calls the restore callback or invokes the shell
 * command. It then always releases the popup and COM object, so the next ShowAt prepares again.
 * While the menu is tracked, the window hook passes menu messages to IContextMenu3 or
 * IContextMenu2.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FileNyamNyam;

/// <summary>
/// A folder's own Explorer context menu, prepared ahead of time in the menu worker and shown from
/// its hidden host window, with the item that turns the friend back into a plain folder.
/// </summary>
public sealed class ShellFolderMenu : IDisposable
{
    /// <summary>
    /// Shell items get IDs 1 to 0x7FFE and the restore item sits just above that range, so a
    /// returned ID is never mistaken for a shell verb; TrackPopupMenuEx gives 0 for no choice,
    /// which is below FirstCommand.
    /// </summary>
    const int FirstCommand = 1, LastCommand = 0x7FFE, RestoreCommand = 0x7FFF;
    const uint CMF_NORMAL = 0, MF_STRING = 0, MF_SEPARATOR = 0x800, TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;
    /// <summary>
    /// These are the menu messages the hook passes on, which owner-drawn and late-filled shell
    /// submenus depend on.
    /// </summary>
    const int WM_DRAWITEM = 0x2B, WM_MEASUREITEM = 0x2C, WM_INITMENUPOPUP = 0x117, WM_MENUCHAR = 0x120, SW_SHOWNORMAL = 1;

    readonly string folder;
    readonly Action restore;
    /// <summary>
    /// The host's handle owns the menu and receives the messages Hook forwards.
    /// </summary>
    readonly HwndSource source;
    /// <summary>
    /// 0 means no menu is prepared; Warmup tests this and Release restores it.
    /// </summary>
    nint popup;
    IContextMenu? contextMenu;
    /// <summary>
    /// Set only while ShowAt tracks the menu, so the hook forwards nothing at other times.
    /// </summary>
    IContextMenu2? shown2;
    IContextMenu3? shown3;

    public ShellFolderMenu(Window host, string folder, Action restore)
    {
        this.folder = folder;
        this.restore = restore;
        // The host must already be shown; for a window without a handle FromVisual gives null and
        // AddHook fails.
        source = (HwndSource)PresentationSource.FromVisual(host);
        source.AddHook(Hook);
    }

    /// <summary>Prepares the folder's context menu unless one is ready.</summary>
    public void Warmup()
    {
        // A prepared menu is reused, so a ShowAt after Warmup skips the shell work.
        if (popup != 0) return;
        // The absolute ID list is owned here and freed in the outer finally whether binding
        // succeeds or throws.
        Marshal.ThrowExceptionForHR(SHParseDisplayName(folder, 0, out var pidl, 0, out _));
        try
        {
            var folderId = typeof(IShellFolder).GUID;
            // The child ID points into pidl itself, so only pidl is freed.
            Marshal.ThrowExceptionForHR(SHBindToParent(pidl, ref folderId, out var parentObject, out var child));
            var parent = (IShellFolder)parentObject;
            try
            {
                var menuId = typeof(IContextMenu).GUID;
                // The menu is requested for exactly one child, with the host window as owner of
                // any UI the shell shows.
                parent.GetUIObjectOf(source.Handle, 1, [child], ref menuId, 0, out var menuObject);
                contextMenu = (IContextMenu)menuObject;
            }
            finally { Marshal.ReleaseComObject(parent); }
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
        // The popup is created only after binding succeeds, so a failed bind leaves popup at 0 and
        // the next Warmup starts over.
        popup = CreatePopupMenu();
        // A negative HRESULT is a failure; on success the items fill from index 0 with IDs between
        // FirstCommand and LastCommand.
        var result = contextMenu.QueryContextMenu(popup, 0, FirstCommand, LastCommand, CMF_NORMAL);
        // Release runs before the throw so the half-built popup and COM object are dropped and
        // popup is 0 again.
        if (result < 0) { Release(); Marshal.ThrowExceptionForHR(result); }
        // The separator and restore item go after all shell items, at the bottom of the menu.
        AppendMenu(popup, MF_SEPARATOR, 0, null);
        AppendMenu(popup, MF_STRING, RestoreCommand, "일반 폴더로 되돌리기");
    }

    /// <summary>
    /// Shows the menu at the screen point and runs the chosen item. "shown" is reported, with the
    /// preparation time, before the menu's modal loop starts. A shown menu is spent.
    /// </summary>
    public void ShowAt(int x, int y, Action<string, double> report)
    {
        // The clock covers only Warmup, so the reported time is near zero when the menu was
        // prepared ahead and the full cost otherwise.
        var clock = Stopwatch.StartNew();
        Warmup();
        report("shown", clock.Elapsed.TotalMilliseconds);
        // The finally releases everything however tracking or invoking ends, which is what makes a
        // shown menu spent.
        try
        {
            // Submenus that the shell fills late get their messages through these, from Hook.
            shown2 = contextMenu as IContextMenu2;
            shown3 = contextMenu as IContextMenu3;
            // The owner is brought to the foreground first; otherwise the popup may not close when
            // the user clicks elsewhere.
            SetForegroundWindow(source.Handle);
            // With TPM_RETURNCMD the call blocks until the menu closes and returns the chosen ID
            // rather than posting WM_COMMAND.
            var command = TrackPopupMenuEx(popup, TPM_RETURNCMD | TPM_RIGHTBUTTON, x, y, source.Handle, 0);
            // The restore ID is tested first so it never reaches the shell; 0 matches neither
            // branch and nothing runs.
            if (command == RestoreCommand) restore();
            else if (command >= FirstCommand)
            {
                report("invoking", 0);
                // The verb is the offset from FirstCommand given as a number, e.g. ID 5 becomes
                // verb 4.
                var info = new CommandInfo
                {
                    Size = Marshal.SizeOf<CommandInfo>(), Window = source.Handle,
                    Verb = command - FirstCommand, Show = SW_SHOWNORMAL
                };
                contextMenu!.InvokeCommand(ref info);
            }
        }
        finally { Release(); }
    }

    /// <summary>
    /// Hook sees every message of the host window and acts only on the four menu messages while a
    /// menu is shown.
    /// </summary>
    nint Hook(nint hwnd, int message, nint w, nint l, ref bool handled)
    {
        if (message is not (WM_INITMENUPOPUP or WM_DRAWITEM or WM_MEASUREITEM or WM_MENUCHAR)) return 0;
        // IContextMenu3 is tried first because it returns a result, which WM_MENUCHAR needs;
        // success marks the message handled.
        if (shown3 is { } menu3 && menu3.HandleMenuMsg2((uint)message, w, l, out var result) >= 0)
        {
            handled = true;
            return result;
        }
        // IContextMenu2 gives no result value, so 0 is returned for messages it handles.
        if (shown2 is { } menu2 && menu2.HandleMenuMsg((uint)message, w, l) >= 0) handled = true;
        return 0;
    }

    /// <summary>
    /// Each field is checked and cleared, so Release can run more than once: after a failed Warmup,
    /// after ShowAt and in Dispose.
    /// </summary>
    void Release()
    {
        shown2 = null;
        shown3 = null;
        if (popup != 0) DestroyMenu(popup);
        popup = 0;
        // ReleaseComObject frees the shell object now instead of at a later collection.
        if (contextMenu is not null) Marshal.ReleaseComObject(contextMenu);
        contextMenu = null;
    }

    public void Dispose()
    {
        Release();
        // The hook stays on a spent menu's window until Dispose, but with shown2 and shown3 null
        // it forwards nothing.
        source.RemoveHook(Hook);
    }

    /// <summary>Times the preparation of a fresh menu for the folder 8 times and writes the CSV.</summary>
    public static void Benchmark(string folder, string output)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += (_, _) =>
        {
            // An invisible 1×1 window far off-screen gives the menu an owner handle without
            // showing anything.
            var host = new Window { Width = 1, Height = 1, Left = -32000, Top = -32000, WindowStyle = WindowStyle.None,
                ShowInTaskbar = false, ShowActivated = false, AllowsTransparency = true, Opacity = 0 };
            try
            {
                // Show must come before the first ShellFolderMenu, whose constructor reads the
                // window's HwndSource.
                host.Show();
                var lines = new List<string> { "iteration,prepare_ms" };
                for (int i = 0; i < 8; i++)
                {
                    // A new menu each iteration makes every Warmup do the full preparation.
                    using var menu = new ShellFolderMenu(host, folder, () => { });
                    var clock = Stopwatch.StartNew();
                    menu.Warmup();
                    // Invariant culture with three decimals keeps a dot in the CSV whatever the
                    // locale, e.g. 12.345.
                    lines.Add(i + "," + clock.Elapsed.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(output, lines);
            }
            finally { host.Close(); app.Shutdown(); }
        };
        app.Run();
    }

    /// <summary>
    /// Sequential layout matches the shell's command-info structure field by field; Size tells the
    /// shell which structure it got and Mask stays 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CommandInfo
    {
        public int Size;
        public uint Mask;
        public nint Window;
        public nint Verb;
        public nint Parameters;
        public nint Directory;
        public int Show;
        public uint HotKey;
        public nint Icon;
    }

    // Only the vtable slots up to the called method are declared; the ones before it are never called.
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        /// <summary>
        /// COM calls go by slot position, so this order must follow the native interface; dropping
        /// or moving a placeholder shifts GetUIObjectOf into the wrong slot.
        /// </summary>
        void ParseDisplayName();
        void EnumObjects();
        void BindToObject();
        void BindToStorage();
        void CompareIDs();
        void CreateViewObject();
        void GetAttributesOf();
        void GetUIObjectOf(nint owner, uint count, [MarshalAs(UnmanagedType.LPArray)] nint[] children,
            ref Guid riid, nint reserved, [MarshalAs(UnmanagedType.Interface)] out object result);
    }

    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as a return value, so Warmup can release before throwing.
        /// </summary>
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        void InvokeCommand(ref CommandInfo info);
    }

    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu2
    {
        /// <summary>
        /// IContextMenu's methods are repeated as placeholders because the derived interface's
        /// slots start with them.
        /// </summary>
        void QueryContextMenu();
        void InvokeCommand();
        void GetCommandString();
        /// <summary>
        /// PreserveSig lets the hook test the HRESULT instead of catching an exception for messages
        /// the shell does not handle.
        /// </summary>
        [PreserveSig] int HandleMenuMsg(uint message, nint w, nint l);
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu3
    {
        void QueryContextMenu();
        void InvokeCommand();
        void GetCommandString();
        void HandleMenuMsg();
        [PreserveSig] int HandleMenuMsg2(uint message, nint w, nint l, out nint result);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHParseDisplayName(string name, nint bindContext, out nint pidl, uint attributes, out uint found);
    [DllImport("shell32.dll")]
    static extern int SHBindToParent(nint pidl, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object folder, out nint child);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);
    /// <summary>
    /// Because TPM_RETURNCMD is passed, the return value is the chosen command ID.
    /// </summary>
    [DllImport("user32.dll")] static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint parameters);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);
}
