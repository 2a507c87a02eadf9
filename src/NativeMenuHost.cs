/*
 * Runs a folder's shell context menu in a child copy of the executable and drives it with
 * line-delimited JSON: the parent writes Request lines to the worker's stdin and reads Reply lines
 * from its stdout. Prewarm and Show start or reuse one worker through EnsureWorker. Replies are
 * marshalled onto the WPF dispatcher, where Accept resolves the single pending Show task. Cancel
 * either posts a cancel message to the worker's menu owner window, which keeps the worker warm, or
 * kills the worker when no menu window is known yet. RunWorker is the child side, and the Verify
 * and Benchmark methods drive the same path for tests and timing.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FileNyamNyam;

public static class NativeMenuHost
{
    /// <summary>
    /// Holds the exit task of each started worker, removed on the dispatcher once it exits;
    /// PrepareForUpdate waits on a snapshot of it.
    /// </summary>
    static readonly HashSet<Task> processExits = [];
    static Process? worker;
    /// <summary>
    /// The one Show in flight. While it is non-null, DesktopMenuActive is true and Prewarm and
    /// further Show calls return early.
    /// </summary>
    static TaskCompletionSource<Result>? pending;
    static bool stopping;
    /// <summary>
    /// Maps a folder, case-insensitively, to the TickCount64 of its last prepare request. It is
    /// cleared whenever a new worker starts.
    /// </summary>
    static readonly Dictionary<string, long> warmed = new(StringComparer.OrdinalIgnoreCase);
    static long lastActivity;
    static long openStarted;
    /// <summary>
    /// The worker's host window handle from the "shown" reply. It stays zero until the menu is on
    /// screen, and that decides which path Cancel takes.
    /// </summary>
    static IntPtr menuOwner;
    static TaskCompletionSource<double>? measuring;
    /// <summary>
    /// True from Show until the worker reports invoking, restore, error or closed. Once it is
    /// false, Cancel and PointerDown do nothing, so a chosen command runs to its end.
    /// </summary>
    static bool cancellable;
    static double preparation;
    static bool restore;
    /// <summary>
    /// Makes new workers start with --test-block, so they reply "blocked" and then hang.
    /// </summary>
    internal static bool SimulateBlockedExtension;
    static bool testBlockEntered;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr w, IntPtr l);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(uint process);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Desktop.NativePoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, System.Text.StringBuilder name, int count);
    public static double LastOpenLatencyMs { get; private set; }
    public static bool DesktopMenuActive => pending != null;

    public static void PrewarmFirst(string folder) { if (worker == null) Prewarm(folder); }

    /// <summary>
    /// Asks the worker to build a folder's menu before any Show. A repeat for the same folder
    /// within 5000 ms is skipped: warmed at 10000 and called at 13000 gives 3000 &lt; 5000, so
    /// nothing is sent. Every failure is swallowed.
    /// </summary>
    public static void Prewarm(string folder)
    {
        if (stopping || pending != null) return;
        try
        {
            EnsureWorker();
            lastActivity = Environment.TickCount64;
            if (warmed.TryGetValue(folder, out var warmedAt) && lastActivity - warmedAt < 5000) return;
            warmed[folder] = lastActivity;
            worker!.StandardInput.WriteLine(System.Text.Json.JsonSerializer.Serialize(new Request(folder, 0, 0, PrepareOnly: true)));
        }
        catch { }
    }

    /// <summary>
    /// Reuses the worker while it is running; otherwise starts one and passes it this process id so
    /// it can watch for the parent's exit. Application.Current must exist, because replies are
    /// dispatched through it.
    /// </summary>
    static void EnsureWorker()
    {
        if (worker is { HasExited: false }) return;
        var startInfo = new ProcessStartInfo(RuntimePaths.Executable, "--shell-menu-worker " + Environment.ProcessId + (SimulateBlockedExtension ? " --test-block" : "")) { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden, WorkingDirectory=Store.Root, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true };
        var process = new Process { StartInfo = startInfo }; process.Start(); process.StandardInput.AutoFlush = true;
        worker = process; warmed.Clear(); lastActivity = Environment.TickCount64;
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        var exited = process.WaitForExitAsync();
        processExits.Add(exited);
        exited.ContinueWith(_ => { try { dispatcher.BeginInvoke(() => processExits.Remove(exited)); } catch { } });
        // Reads replies until stdout closes. Then, once the process has exited and if it is still
        // the current worker, the state is reset and any pending Show gets an empty Result so it
        // cannot wait forever.
        _ = Task.Run(async () => { try { while (await process.StandardOutput.ReadLineAsync() is { } line) { if (SimulateBlockedExtension) debugWorker = "reply: " + line; if (System.Text.Json.JsonSerializer.Deserialize<Reply>(line) is { } reply) await dispatcher.InvokeAsync(() => Accept(process, reply)); } } catch (Exception ex) { if (SimulateBlockedExtension) debugWorker = ex.ToString(); } finally { try { await exited; } catch { } try { await dispatcher.InvokeAsync(() => { if (worker != process) return; worker=null; cancellable=false; var waiting=pending; pending=null; waiting?.TrySetResult(new Result()); }); } catch { } process.Dispose(); } });
        // Stderr is read to its end so the child cannot stall on a full pipe; the text is kept
        // only in test mode.
        _ = Task.Run(async () => { var error = await process.StandardError.ReadToEndAsync(); if (SimulateBlockedExtension && error.Length > 0) debugWorker = error; });
    }

    /// <summary>
    /// Replies from a worker that has since been replaced are dropped. A "measured" reply is
    /// handled even when no Show is pending.
    /// </summary>
    static void Accept(Process process, Reply reply)
    {
        if (worker != process) return;
        if (reply.Kind == "measured") { measuring?.TrySetResult(requestClock.Elapsed.TotalMilliseconds); return; }
        if (pending == null) return;
        // Tracing happens only when both environment variables are set; each reply kind and its
        // milliseconds are appended to the file named by the first.
        if (Environment.GetEnvironmentVariable("FILENYAMNYAM_MENU_TRACE") is { } trace && Environment.GetEnvironmentVariable("FILENYAMNYAM_DATA") != null) File.AppendAllText(trace, $"{reply.Kind} {reply.Milliseconds}{Environment.NewLine}");
        switch (reply.Kind)
        {
            case "blocked": testBlockEntered = true; break;
            // Latency is measured from the timestamp Show took before starting or reusing the
            // worker.
            case "shown": LastOpenLatencyMs = Stopwatch.GetElapsedTime(openStarted).TotalMilliseconds; preparation = reply.Milliseconds; menuOwner = new IntPtr(reply.Window); break;
            case "invoking": cancellable=false; break;
            case "restore": restore=true; cancellable=false; break;
            // Pending is cleared before the task completes. The worker still sends "closed" after
            // an error, and Accept then drops it at the pending check.
            case "error": cancellable=false; { var waiting=pending; pending=null; waiting?.TrySetException(new InvalidOperationException(reply.Error)); } break;
            case "closed": cancellable=false; { var waiting=pending; pending=null; waiting?.TrySetResult(new Result(restore, preparation)); lastActivity=Environment.TickCount64; } break;
        }
    }

    /// <summary>
    /// Returns an empty Result at once while stopping or while another menu is open. Otherwise it
    /// sends the folder and the cursor position and waits for Accept to complete the task.
    /// </summary>
    public static async Task<Result> Show(string folder, Action<bool>? onEditing = null)
    {
        if (stopping || pending != null) return new Result();
        openStarted = Stopwatch.GetTimestamp();
        EnsureWorker(); lastActivity = Environment.TickCount64;
        Desktop.GetCursorPos(out var cursor);
        var task = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending = task; menuOwner = IntPtr.Zero;
        restore=false; preparation=0; cancellable=true;
        // AllowSetForegroundWindow lets the worker bring its menu to the front. Deleted is checked
        // after the menu closes, so a folder removed by a menu command reports true. Any failure
        // cancels and rethrows.
        try { AllowSetForegroundWindow((uint)worker!.Id); await worker.StandardInput.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(new Request(folder, cursor.X, cursor.Y))); return (await task.Task) with { Deleted = !Directory.Exists(folder) }; }
        catch { Cancel(); throw; }
    }

    public static void QueuePointerDown(Desktop.NativePoint point)
    {
        // The request is captured so that a click queued for a menu that has already closed cannot
        // cancel the next one.
        var request = pending; if (request == null) return;
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() => { if (pending == request) PointerDown(point); });
    }

    public static void PointerDown(Desktop.NativePoint point)
    {
        if (!cancellable || pending == null) return;
        var windowClass = new StringBuilder(64);
        GetClassName(WindowFromPoint(point), windowClass, windowClass.Capacity);
        // "#32768" is the system class of popup menu windows. A press on the menu itself leaves it
        // open; a press anywhere else cancels it.
        if (windowClass.ToString() != "#32768") Cancel();
    }

    /// <summary>
    /// When a menu window is known, it posts a cancel and keeps the worker. Before that, it drops
    /// the worker, completes the pending Show with an empty Result and kills the process on a pool
    /// thread.
    /// </summary>
    public static void Cancel()
    {
        if (!cancellable) return;
        // 0x001f is WM_CANCELMODE. The worker's menu closes, the worker sends "closed", and it
        // stays alive for the next open.
        if (menuOwner != IntPtr.Zero) { PostMessage(menuOwner, 0x001f, IntPtr.Zero, IntPtr.Zero); return; }
        cancellable = false;
        var process = worker; worker = null;
        var request = pending; pending = null;
        request?.TrySetResult(new Result());
        if (process != null) _ = Task.Run(() => { try { if (!process.HasExited) process.Kill(); } catch { } });
    }

    public static bool RequestRestore(string folder) => false;

    /// <summary>
    /// With a cancellable menu, the owner handle is zeroed so Cancel takes the kill path. Otherwise
    /// closing stdin ends the worker's read loop after its current request, and the worker then
    /// exits itself.
    /// </summary>
    public static void Shutdown()
    {
        if (cancellable) { menuOwner=IntPtr.Zero; Cancel(); return; }
        try { worker?.StandardInput.Close(); } catch { }
        worker = null;
    }

    /// <summary>
    /// Refuses while a menu command is being carried out. It sets stopping, which holds off Prewarm
    /// and Show until Resume, and forces Cancel onto the kill path. WaitAsync throws a
    /// TimeoutException if the workers take longer than 8 s to exit.
    /// </summary>
    public static async Task PrepareForUpdate()
    {
        if (pending != null && !cancellable)
        throw new InvalidOperationException("폴더 작업이 끝난 뒤 다시 업데이트해 주세요.");
        stopping = true;
        var exits = processExits.ToArray();
        cancellable = true; menuOwner = IntPtr.Zero;
        Cancel();
        await Task.WhenAll(exits).WaitAsync(TimeSpan.FromSeconds(8));
    }

    public static void Resume() => stopping = false;

    /// <summary>
    /// Opens the menu twice. Each time it waits up to 8 s for "shown", records the latency row,
    /// dismisses through Cancel, and checks that the same worker process is still running. The rows
    /// are then written to a CSV file.
    /// </summary>
    internal static async Task VerifyWarmReopen(string folder)
    {
        var timings=new List<string>{"open,end_to_end_prepared_ms,shell_prepare_ms"};
        try
        {
            for (var i=0; i<2; i++)
            {
            var shown=Show(folder);
            // Show runs synchronously up to its first await, so the worker has been started by
            // this point.
            var pid=worker!.Id;
            var deadline=DateTime.UtcNow.AddSeconds(8);
            while (menuOwner==IntPtr.Zero && pending!=null && DateTime.UtcNow<deadline) await Task.Delay(10);
            if (menuOwner==IntPtr.Zero) throw new Exception("Native menu preparation did not complete");
            timings.Add($"{i},{LastOpenLatencyMs:F3},{preparation:F3}");
            Cancel(); await shown.WaitAsync(TimeSpan.FromSeconds(2));
            if (worker==null || worker.Id!=pid || worker.HasExited) throw new Exception("Normal menu dismissal discarded warm worker");
            }
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"menu-open-metrics.csv"),timings);
        }
        finally { await PrepareForUpdate(); Resume(); }
    }

    internal static async Task VerifyCancellation(string folder)
    {
        SimulateBlockedExtension=true;
        try
        {
            // Each pass times a DispatcherTimer while the worker is blocked, then cancels through
            // a queued outside click.
            for (int pass=0; pass<2; pass++)
            {
            int ticks=0;
            var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(25)};
            timer.Tick += (_,_) => ticks++;
            timer.Start();
            testBlockEntered=false;
            var shown=Show(folder);
            var deadline=DateTime.UtcNow.AddSeconds(8);
            while (!testBlockEntered && DateTime.UtcNow<deadline) await Task.Delay(25);
            if (!testBlockEntered) throw new InvalidOperationException("Blocked shell test worker did not start: " + debugWorker);
            await Task.Delay(350);
            timer.Stop();
            // At a 25 ms interval, the 350 ms wait alone allows about 14 ticks, so fewer than 4
            // means this dispatcher was stalled.
            if (ticks < 4) throw new InvalidOperationException("Blocked shell extension stalled the pet dispatcher");
            // A point this far off screen is not a menu window. Because a blocked worker never
            // sends "shown", menuOwner is zero and Cancel kills the worker, so the next pass
            // starts a fresh one.
            QueuePointerDown(new Desktop.NativePoint { X=-30000, Y=-30000 });
            await shown.WaitAsync(TimeSpan.FromSeconds(2));
            if (pending != null || worker != null) throw new InvalidOperationException("Outside click failed to cancel blocked shell menu");
            }
            testBlockEntered=false;
            var closing=Show(folder);
            var limit=DateTime.UtcNow.AddSeconds(8);
            while (!testBlockEntered && DateTime.UtcNow<limit) await Task.Delay(25);
            if (!testBlockEntered) throw new InvalidOperationException("Update cleanup test worker did not start");
            // The last open checks that PrepareForUpdate kills a blocked worker and that every
            // exit task then completes.
            await PrepareForUpdate();
            await closing.WaitAsync(TimeSpan.FromSeconds(2));
            if (processExits.Any(t => !t.IsCompleted)) throw new InvalidOperationException("Update cleanup left a child process running");
        }
        finally { Cancel(); Resume(); SimulateBlockedExtension=false; }
    }

    /// <summary>
    /// Runs its own WPF application for 8 iterations. The clock restarts before EnsureWorker, so
    /// the first row includes process start-up, while later rows reuse the worker and its cached
    /// menu.
    /// </summary>
    public static void Benchmark(string folder, string output)
    {
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            try
            {
                var lines=new List<string>{"iteration,worker_start_bind_prepare_roundtrip_ms"};
                for (int i=0; i<8; i++)
                {
                    requestClock.Restart();
                    EnsureWorker();
                    measuring=new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
                    await worker!.StandardInput.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(new Request(folder,0,0,PrepareOnly:true,Measure:true)));
                    var roundtrip=await measuring.Task.WaitAsync(TimeSpan.FromSeconds(10));
                    lines.Add(i+","+roundtrip.ToString("F3",System.Globalization.CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(output,lines);
            }
            finally { measuring=null; await PrepareForUpdate(); app.Shutdown(); }
        };
        app.Run();
    }

    /// <summary>
    /// Child side. It reads requests from stdin, runs each on its own dispatcher and writes replies
    /// to stdout.
    /// </summary>
    public static void RunWorker(int parent, bool block = false)
    {
        // AutoFlush sends each reply to the parent as soon as it is written.
        using var output=new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true};
        void send(string kind,double milliseconds=0,string? error=null,long window=0) => output.WriteLine(System.Text.Json.JsonSerializer.Serialize(new Reply(kind,milliseconds,error,window)));
        var invoking=false;
        // Exits once the parent process ends, but first waits while a menu command is being
        // invoked.
        _ = Task.Run(async () => {
            try { await Process.GetProcessById(parent).WaitForExitAsync(); } catch { }
            while (invoking) await Task.Delay(100);
            Environment.Exit(0);
        });
        var app=new System.Windows.Application{ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown};
        System.Windows.Window? host=null; ShellFolderMenu? menu=null;
        var menus=new OrderedDictionary<string,ShellFolderMenu>(StringComparer.OrdinalIgnoreCase);
        // An invisible 1×1 window far off screen owns the menus. Its handle goes out with "shown"
        // so the parent can post a cancel to it.
        app.Startup += (_,_) => { host=new System.Windows.Window{Width=1,Height=1,Left=-32000,Top=-32000,WindowStyle=System.Windows.WindowStyle.None,ShowInTaskbar=false,ShowActivated=false,AllowsTransparency=true,Background=System.Windows.Media.Brushes.Transparent,Opacity=0}; host.Show();
        _ = Task.Run(async () => {
            using var input=new StreamReader(Console.OpenStandardInput());
            while (await input.ReadLineAsync() is { } line)
            {
                var request=System.Text.Json.JsonSerializer.Deserialize<Request>(line);
                if (request == null) continue;
                // Awaiting InvokeAsync handles requests one at a time, in order, on the UI thread.
                await app.Dispatcher.InvokeAsync(() => {
                try
                {
                    // In test mode, the UI thread hangs after reporting "blocked".
                    if (block) { send("blocked"); Thread.Sleep(Timeout.Infinite); }
                    if (!menus.TryGetValue(request.Folder, out menu!))
                    {
                        // At most six folder menus are cached; the oldest one, first in insertion
                        // order, is disposed to make room.
                        if (menus.Count>=6)
                        {
                            var oldest=menus.First(); oldest.Value.Dispose(); menus.Remove(oldest.Key);
                        }
                        menu=new ShellFolderMenu(host,request.Folder,()=>send("restore"));
                        menus.Add(request.Folder,menu);
                    }
                    // A prepare request builds the menu without showing it and sends no "closed"
                    // reply.
                    if (request.PrepareOnly)
                    {
                        menu.Warmup();
                        if (request.Measure) send("measured");
                        return;
                    }
                    // After ShowAt returns, the finally block sends "closed", even after an error,
                    // and warms the menu again for the next open.
                    menu.ShowAt(request.X,request.Y,(kind,ms)=> { if (kind=="invoking") invoking=true; send(kind,ms,null,kind=="shown"?new System.Windows.Interop.WindowInteropHelper(host).Handle.ToInt64():0); });
                }
                catch (Exception ex) { if (!request.PrepareOnly) send("error",0,ex.Message); }
                finally { invoking=false; if (!request.PrepareOnly) { send("closed"); try { menu?.Warmup(); } catch { } } }
                });
            }
            // Stdin closing, for example after Shutdown closes it, ends the worker.
            Environment.Exit(0);
        }); };
        app.Run();
        foreach (var item in menus.Values) item.Dispose();
    }

    /// <summary>
    /// One stdin line. X and Y are screen coordinates; Measure asks for a "measured" reply after
    /// the warmup.
    /// </summary>
    sealed record Request(string Folder,int X,int Y,bool PrepareOnly=false,bool Measure=false);
    static readonly Stopwatch requestClock=new();
    /// <summary>
    /// One stdout line. Window carries the host handle, but only on "shown".
    /// </summary>
    sealed record Reply(string Kind,double Milliseconds=0,string? Error=null,long Window=0);
    static string debugWorker="";
    /// <summary>
    /// PreparationMs is the worker's reported time for "shown". Deleted is true when the folder no
    /// longer exists after the menu closed.
    /// </summary>
    public sealed record Result(bool Restore=false,double PreparationMs=0,string? Folder=null,bool Deleted=false);
}
