/*
 * Returns the file system paths selected in an Explorer window when a drag starts at a screen
 * point, or an empty array otherwise. Read captures a window handle, then works on a background
 * STA thread. The thread checks that the window belongs to explorer, confirms with UI Automation
 * that the point is on a list item, finds the matching shell window and reads its selection.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace FileNyamNyam;

/// Reads a desktop drag selection through COM.
public static class ShellDragSelection
{
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint process);
    /// Reads the selection on an STA thread. The drag source HWND wins when supplied.
    public static Task<string[]> Read(System.Windows.Point origin)
    {
        // The handle is taken on the calling thread before the worker starts.
        var active = Desktop.DragSource != IntPtr.Zero ? Desktop.DragSource : GetForegroundWindow();
        // RunContinuationsAsynchronously keeps code awaiting the task from running inline on the
        // STA thread when TrySetResult is called.
        var completion = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            var refs = new List<object>();
            void Keep(object o) => refs.Add(o);
            try
            {
                GetWindowThreadProcessId(active, out var pid);
                if (Process.GetProcessById((int)pid).ProcessName != "explorer") { completion.TrySetResult([]); return; }
                var hit = AutomationElement.FromPoint(origin);
                bool list = false;
                // Climbs at most eight ancestors from the element under the point, so a hit on a
                // child of a list item still counts.
                for (int n = 0; hit != null && n < 8; n++)
                {
                    if (hit.Current.ControlType == ControlType.ListItem) { list = true; break; }
                    hit = TreeWalker.RawViewWalker.GetParent(hit);
                }
                // If the walk found nothing, every ListItem in the window is scanned for a
                // bounding rectangle that contains the point.
                if (!list && AutomationElement.FromHandle(active)
                        .FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem)) is { } items)
                    foreach (AutomationElement item in items)
                        if (item.Current.BoundingRectangle.Contains(origin)) { list = true; break; }
                if (!list) { completion.TrySetResult([]); return; }

                dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!; Keep(app);
                dynamic windows = app.Windows(); Keep(windows);
                dynamic? match = null;
                for (int i = 0; i < (int)windows.Count; i++)
                {
                    dynamic w = windows.Item(i); Keep(w);
                    if (new IntPtr((long)w.HWND) == active) { match = w; break; }
                }
                // When no shell window's HWND equals the handle, FindWindowSW supplies one
                // instead.
                if (match == null)
                {
                    int hwnd = 0;
                    object location = 0, root = 0;
                    match = windows.FindWindowSW(ref location, ref root, 8, out hwnd, 1);
                    if (match != null) Keep(match);
                }
                if (match == null) { completion.TrySetResult([]); return; }
                dynamic document = match.Document; Keep(document);
                dynamic selected = document.SelectedItems(); Keep(selected);
                var output = new List<string>();
                for (int i = 0; i < (int)selected.Count; i++)
                {
                    dynamic item = selected.Item(i); Keep(item);
                    // Items that are not file system objects are skipped, so the result can be
                    // shorter than the selection.
                    if ((bool)item.IsFileSystem) output.Add((string)item.Path);
                }
                completion.TrySetResult(output.ToArray());
            }
            catch { completion.TrySetResult([]); }
            finally
            {
                // Every COM object is released in reverse order of creation, so objects obtained
                // later go first, and release errors are ignored.
                for (int i = refs.Count - 1; i >= 0; i--)
                    try { if (Marshal.IsComObject(refs[i])) Marshal.ReleaseComObject(refs[i]); } catch { }
            }
        }){IsBackground = true};
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
