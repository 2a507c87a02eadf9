/*
 * Hosts the tray application that turns chosen folders into desktop pet windows. Main sends
 * helper, preview and test modes to their handlers by argument, passes later launches to the
 * running instance through request files guarded by a named mutex, and otherwise starts App. Start
 * loads Preferences, spawns one FriendWindow per Friend and drives everything from dispatcher
 * timers: the 150 ms requests timer runs season checks, drag probing, encounters and request
 * files, while refresh and iconChanges rescan desktop icons into the obstacle list and grid that
 * IsFree queries. Settings go through a queued SettingsWriter that is flushed before quitting,
 * updating or registering shell verbs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using NuGet.Versioning;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace FileNyamNyam;

public sealed class App : System.Windows.Application
{
    /// <summary>
    /// Replaced by Store.Load in Start; the initial instance only keeps the property non-null
    /// before loading.
    /// </summary>
    public Preferences Settings { get; private set; } = new();
    /// <summary>
    /// Last user-facing message, overwritten by refreshes, failed saves and failed requests;
    /// ManagerWindow is told to redraw after most changes.
    /// </summary>
    public string Status { get; private set; } = "준비 중";
    public FileMeals Meals { get; } = new();
    /// <summary>
    /// Paths of the current drag payload; reset to empty whenever the buttons are released or
    /// Escape is held.
    /// </summary>
    private string[] dragFiles = [];
    /// <summary>
    /// One window per spawned friend. Spawn adds to it and Remove takes from it, so a friend whose
    /// spawn failed has no entry here.
    /// </summary>
    private readonly List<FriendWindow> pets = [];
    /// <summary>
    /// Desktop icon rectangles, each inflated by 4 units per side, rebuilt by RebuildObstacles
    /// after every scan or change in hidden friends.
    /// </summary>
    private readonly List<Rect> obstacles = [];
    /// <summary>
    /// Spatial buckets of 128-unit cells; a rectangle is stored in every cell it touches, so IsFree
    /// only has to scan cells under the queried bounds.
    /// </summary>
    private readonly Dictionary<(int x, int y), List<Rect>> obstacleGrid = [];
    /// <summary>
    /// Periodic full rescan of desktop icons, independent of change notifications.
    /// </summary>
    private readonly DispatcherTimer refresh = new(DispatcherPriority.Background)
    { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Main 150 ms heartbeat that Start wires to season checks, drag probing, encounters and
    /// request files.
    /// </summary>
    private readonly DispatcherTimer requests = new(DispatcherPriority.Background)
    { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Debounce timer: each icon change notice restarts it, so RefreshDesktop runs once, 500 ms
    /// after the last notice in a burst.
    /// </summary>
    private readonly DispatcherTimer iconChanges = new(DispatcherPriority.Background)
    { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer saveTimer = new()
    { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer paradeTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Folders whose friends can take every file of the current drag; case-insensitive to match
    /// Windows paths.
    /// </summary>
    private readonly HashSet<string> dragTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly SocialEncounters encounters = new();
    /// <summary>
    /// Sorted, pipe-joined folder list last written to the restore verb, so Save only touches the
    /// registry when the set of folders changes.
    /// </summary>
    private string shellFolders = "";
    /// <summary>
    /// Friends still being adopted by AddFolder; Edit and Remove ignore them until their settings
    /// are flushed and their window is shown.
    /// </summary>
    private readonly HashSet<Friend> pendingAdoptions = [];

    /// <summary>
    /// Lines cycled by ParadeTick while a downloaded update waits to be installed.
    /// </summary>
    private static readonly string[] updateLines =
    [
        "새 버전 도착했어!", "우리 업데이트할 시간이야!", "나 새로워질 수 있대!",
        "업데이트하고 다시 만날까?", "트레이 고양이를 눌러줘!",
        "새 버전으로 데려가 줘~"
    ];

    /// <summary>
    /// True while a downloaded update is waiting; it keeps pets awake and suppresses both kinds of
    /// encounter.
    /// </summary>
    public bool UpdateParade { get; private set; }

    /// <summary>
    /// Halloween runs from October 24 to the end of October. Christmas runs from December 18 to 25
    /// inclusive. All other dates give Normal.
    /// </summary>
    public static int SeasonFor(DateTime date) =>
        date.Month == 10 && date.Day >= 24 ? Season.Halloween :
        date.Month == 12 && date.Day is >= 18 and <= 25 ? Season.Christmas :
        Season.Normal;

    /// <summary>
    /// This runs at most once a minute, using UtcNow for the throttle and local time for the
    /// season. Basic appearance forces the normal season.
    /// </summary>
    public void CheckSeason()
    {
        if (DateTime.UtcNow < nextSeasonCheck) return;
        nextSeasonCheck = DateTime.UtcNow.AddMinutes(1);
        var season = Settings.BasicAppearance ? Season.Normal : SeasonFor(DateTime.Now);
        // Nothing to redraw when the atlas already shows this season; otherwise every pet reloads
        // its sprites and the manager refreshes.
        if (SpriteAtlas.Season == season) return;
        SpriteAtlas.SelectSeason(season);
        foreach (var p in pets) p.ChangeCharacter();
        manager?.Refresh();
    }

    public void ToggleBasicAppearance()
    {
        Settings.BasicAppearance = !Settings.BasicAppearance;
        // Resetting the throttle makes CheckSeason act at once instead of up to a minute later.
        nextSeasonCheck = DateTime.MinValue; CheckSeason(); Save(); manager?.Refresh();
    }

    /// <summary>
    /// Null when the friend has no window, for example after its spawn failed.
    /// </summary>
    public FriendWindow? FindPet(Friend f) => pets.FirstOrDefault(p => p.Model == f);

    public void SleepAll()
    {
        // Pets must stay awake during the parade so they can announce the update.
        if (UpdateParade) return;
        foreach (var pet in pets) pet.GoToSleep();
        manager?.UpdateStatus();
    }

    public void WakeAll()
    {
        foreach (var pet in pets) pet.Wake();
        manager?.UpdateStatus();
    }

    /// <summary>
    /// Both enabling and disabling wake every pet and clear parade speech, so turning it off leaves
    /// no stale bubbles.
    /// </summary>
    public void SetUpdateParade(bool enabled)
    {
        UpdateParade = enabled;
        paradeTimer.Stop();
        foreach (var p in pets) { p.Wake(); p.ClearParadeSpeech(); }
        if (enabled)
        {
            // Restart the rotation at the first active pet and the first line.
            speaker = line = 0;
            nextLine = DateTime.MinValue;
            // Removing before adding keeps exactly one handler even when the parade is enabled
            // twice.
            paradeTimer.Tick -= ParadeTick;
            paradeTimer.Tick += ParadeTick;
            paradeTimer.Start();
        }
        manager?.Refresh();
    }

    private void ParadeTick(object? sender, EventArgs e)
    {
        // The timer ticks every 150 ms, but a line is only spoken once nextLine has passed.
        if (DateTime.UtcNow < nextLine) return;
        var active = pets.Where(p => p.IsVisible && !p.Busy && !p.BeingDragged).ToArray();
        if (active.Length == 0) return;
        foreach (var p in pets) p.ClearParadeSpeech();
        // Both counters grow without bound and are reduced modulo the current sizes, so a changing
        // set of active pets still picks a valid speaker; with 3 active pets and speaker at 4,
        // active[1] speaks.
        active[speaker++ % active.Length].Announce(updateLines[line++ % updateLines.Length], 2.4);
        // A lone pet pauses 4.4 s between lines; with several, the next pet speaks 2.55 s later,
        // just after the 2.4 s bubble ends.
        nextLine = DateTime.UtcNow.AddSeconds(active.Length == 1 ? 4.4 : 2.55);
    }

    /// <summary>
    /// Smoke mode needs both variables, so it only runs against a separate data directory.
    /// </summary>
    internal static bool IsUpdateSmoke =>
        Environment.GetEnvironmentVariable("FILENYAMNYAM_UPDATE_SMOKE") == "1"
        && Environment.GetEnvironmentVariable("FILENYAMNYAM_DATA") != null;

    /// <summary>
    /// Builds its own App without Start: loads settings, starts the watchdog and the native menu
    /// host with a simulated blocked extension, then downloads and applies the feed's update,
    /// restarting into --update-smoke-verify. Any failure is logged as FAIL and exits with code 1.
    /// </summary>
    private static void RunUpdateSmoke(string feed, string log)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            try
            {
                // This branch runs after the bootstrap reaches Application startup.
                app.Settings = Store.Load();
                Directory.CreateDirectory(Store.Root); app.StartWatchdog();
                NativeMenuHost.SimulateBlockedExtension = true;
                NativeMenuHost.Show(Store.Root, null);
                await Task.Delay(700);
                File.AppendAllText(log, $"START {typeof(App).Assembly.GetName().Version}{Environment.NewLine}");
                var updater = new UpdateManager(feed);
                // Throwing here routes a missing update through the FAIL log path below.
                var update = await updater.CheckForUpdatesAsync()
                    ?? throw new InvalidOperationException("No newer smoke-test version");
                await updater.DownloadUpdatesAsync(update);
                // On success ApplyUpdate shuts this app down and Velopack restarts the new build
                // with the verify arguments.
                await app.ApplyUpdate(updater, update, ["--update-smoke-verify", log]);
            }
            catch (Exception error)
            {
                File.AppendAllText(log, $"FAIL {error}{Environment.NewLine}");
                NativeMenuHost.Shutdown(); app.Shutdown(1);
            }
        };
        app.Run();
    }

    /// <summary>
    /// Runs in the updated build after restart; any mismatch in the sentinel file or the expected
    /// settings throws out of Main, so only a fully preserved data set logs PASS.
    /// </summary>
    private static void VerifyUpdateSmoke(string log)
    {
        var settings = Store.Load();
        var sentinel = Path.Combine(Store.Root, "sentinel.txt");
        if (!File.Exists(sentinel) || File.ReadAllText(sentinel) != "preserve"
            || settings.Friends.Count != 1 || settings.Friends[0].Character != 2 || settings.AutoDownload)
            throw new InvalidOperationException("Update changed isolated user data");
        File.AppendAllText(log,
            $"PASS RESTART {typeof(App).Assembly.GetName().Version} settings and sentinel preserved{Environment.NewLine}");
    }

    /// <summary>
    /// Set while files are being moved, the app is quitting or an update is being applied; edits,
    /// removals, undo and encounters refuse to start while it is true.
    /// </summary>
    public bool FileBusy { get; set; }

    public bool DraggingFriend => pets.Any(p => p.BeingDragged);
    /// <summary>
    /// Compares model positions, not window bounds; another pet being dragged within 240 units
    /// counts as near.
    /// </summary>
    public bool NearDraggedFriend(FriendWindow target) =>
        pets.Any(p => !ReferenceEquals(p, target)
            && p.BeingDragged
            && (new Point(p.Model.X, p.Model.Y) - new Point(target.Model.X, target.Model.Y)).Length < 240);

    /// <summary>
    /// IsInside is called with the friend's folder as the path, so a payload also counts when a
    /// dragged folder contains an adopted folder; dragging C:\A while a friend owns C:\A\B is
    /// protected.
    /// </summary>
    public bool IsFriendPayload(string[] files) => files.Any(path =>
        Settings.Friends.Any(f => string.Equals(FileMeals.Normalize(path),
            FileMeals.Normalize(f.Folder), StringComparison.OrdinalIgnoreCase)
            || FileMeals.IsInside(f.Folder, path)));

    /// <summary>
    /// Only meaningful during an active drag: buttons held, Escape up, and the last accepted
    /// payload touched an adopted folder.
    /// </summary>
    public bool FileFriendDrag => Desktop.MouseButtonsDown && !Desktop.EscapeDown && protectedDrag;

    public bool CanFeedDragged(Friend f) =>
        Desktop.MouseButtonsDown && !Desktop.EscapeDown && dragTargets.Contains(f.Folder);

    /// <summary>
    /// Reads the shell selection at the drag origin and retries once after 250 ms when the first
    /// read is empty; the generation check discards results from a drag that ended or was replaced
    /// meanwhile.
    /// </summary>
    private async Task ProbePayload(int generation)
    {
        var files = await ShellDragSelection.Read(Desktop.DragOrigin);
        if (files.Length == 0 && generation == probeGeneration && Desktop.Dragging)
        {
            await Task.Delay(250);
            files = await ShellDragSelection.Read(Desktop.DragOrigin);
        }
        if (generation != probeGeneration || !Desktop.Dragging) return;
        await AcceptPayload(files, generation);
    }

    /// <summary>
    /// Validation runs on a worker thread and its result is applied only if the same drag is still
    /// current, so a late result cannot repopulate dragTargets after release.
    /// </summary>
    private async Task AcceptPayload(string[] files, int generation)
    {
        if (generation != probeGeneration || !Desktop.MouseButtonsDown) return;
        dragFiles = files;
        var folders = Settings.Friends.Select(f => f.Folder).ToArray();
        // Empty and protected payloads give no targets, so no friend can eat them.
        bool protectedFolder = files.Length > 0 && IsFriendPayload(files);
        // Set before validation finishes, so FileFriendDrag reacts at once while targets are still
        // being computed.
        protectedDrag = protectedFolder;
        // A folder qualifies only if Validate returns null for every file; with two files where
        // one is already in that folder, the folder is left out.
        var targets = await Task.Run(() => files.Length == 0 || protectedFolder
            ? Array.Empty<string>()
            : folders.Where(folder => files.All(file => FileMeals.Validate(file, folder) is null)).ToArray());
        if (generation != probeGeneration || !Desktop.MouseButtonsDown) return;
        // Clearing first drops targets from an earlier payload of the same gesture.
        dragTargets.Clear();
        foreach (var target in targets) dragTargets.Add(target);
    }

    /// <summary>
    /// Payload supplied from elsewhere: bumping the generation discards any probe in flight, and
    /// probeDrag stops UpdateDragProbe from starting its own.
    /// </summary>
    public void ObserveDragPayload(string[] files)
    {
        probeDrag = true;
        _ = AcceptPayload(files, ++probeGeneration);
    }

    /// <summary>
    /// Called on each requests tick. Release or Escape ends the drag state, and bumping the
    /// generation makes every pending probe discard its result.
    /// </summary>
    private void UpdateDragProbe()
    {
        // Escape also closes the native folder menu.
        if (Desktop.EscapeDown)
            NativeMenuHost.Cancel();
        if (!Desktop.MouseButtonsDown || Desktop.EscapeDown)
        {
            if (probeDrag || dragFiles.Length > 0)
            {
                probeGeneration++; probeDrag = false; dragFiles = [];
                protectedDrag = false; dragTargets.Clear();
            }
            return;
        }
        // Probes once per drag gesture, never for a friend being dragged, and never while the
        // previous probe task is still reading.
        if (!probeDrag && Desktop.Dragging && !DraggingFriend &&
            (probeTask is null || probeTask.IsCompleted))
        {
            probeDrag = true;
            int generation = ++probeGeneration;
            probeTask = ProbePayload(generation);
        }
    }

    /// <summary>
    /// Called when a friend is dropped. Picks the nearest other friend whose bounds overlap, finds
    /// a free spot beside it in each work area, moves to the closest such spot and starts a
    /// greeting; returns false when no encounter happened.
    /// </summary>
    public async Task<bool> TryDropEncounter(FriendWindow placed)
    {
        // Parade, file work, or a friend that cannot take part all skip the encounter.
        if (UpdateParade || FileBusy || !placed.CanDropSocial) return false;
        var other = pets.Where(p => !ReferenceEquals(p, placed) && p.CanDropSocial
            && SocialEncounters.Overlaps(placed.Bounds, p.Bounds))
            .OrderBy(p => (new Point(p.Model.X, p.Model.Y) - new Point(placed.Model.X, placed.Model.Y)).LengthSquared)
            .FirstOrDefault();
        if (other is null) return false;
        var original = new Point(placed.Model.X, placed.Model.Y);
        // Obstacles(placed) already leaves out the dropped friend; the partner's bounds are
        // removed too so FindDropPosition can place against it.
        var obstructions = Obstacles(placed).Where(r => r != other.Bounds).ToArray();
        Point? best = null;
        foreach (var area in Desktop.WorkAreas)
        {
            // Search space in collision-box coordinates: shifted by the collision offset on X and
            // reduced by 22 and 26 units, clamped at zero for tiny work areas.
            var usable = new Rect(area.Left + FriendWindow.CollisionOffset.X, area.Top,
                Math.Max(0, area.Width - 22), Math.Max(0, area.Height - 26));
            var dropped = SocialEncounters.FindDropPosition(
                original + FriendWindow.CollisionOffset, FriendWindow.CollisionSize,
                other.Bounds, obstructions, usable);
            if (dropped is { } found)
            {
                // Converts the collision-box position back to the friend's model position.
                var candidate = found - FriendWindow.CollisionOffset;
                // Among work areas, the candidate closest to where the friend was dropped wins.
                if (best is null || (candidate - original).Length < (best.Value - original).Length)
                    best = candidate;
            }
        }
        if (best is null) return false;
        // Holds the partner across the awaited move; if its reservation was lost meanwhile the
        // encounter is dropped, and finally releases it in every case.
        int reservation = other.ReserveEncounter();
        try
        {
            if (!await placed.MoveForEncounter(best.Value) || !other.HasEncounterReservation(reservation))
                return false;
            // A sleeping partner does not start a social action; it only answers with its sleeping
            // line.
            if (other.Sleeping)
            {
                var sleepingPair = SeasonalLines.SleepingPair();
                placed.BeginSocial(other, false, sleepingPair.Awake, 0);
                other.Say(sleepingPair.Asleep, 2.7);
                Save();
                return true;
            }
            // Outside the normal season, half of the drop encounters use a seasonal line pair,
            // never pushing.
            if (SpriteAtlas.Season != Season.Normal && Random.Shared.Next(2) == 0)
            {
                var pair = SeasonalLines.Pair(Random.Shared);
                placed.BeginSocial(other, false, pair.Left, 0);
                other.BeginSocial(placed, false, pair.Right, 650);
                Save();
                return true;
            }
            // One drop encounter in three is the pushing variant; the partner's reply starts 650
            // ms later.
            bool push = Random.Shared.Next(3) == 0;
            placed.BeginSocial(other, push, push ? "앗! 내 자리인데!" : "찾았다! 같이 놀자~", 0);
            other.BeginSocial(placed, push, push ? "조금만 같이 있자!" : "좋아! 반가워~", 650);
            Save();
            return true;
        }
        finally
        {
            other.ReleaseEncounterReservation(reservation);
        }
    }

    /// <summary>
    /// Spontaneous encounters, checked at most once a second and skipped during the parade, any
    /// drag or file work; encounters.TryMeet decides from ids, positions and time whether a pair
    /// meets now.
    /// </summary>
    private void ProcessEncounters()
    {
        var now = DateTime.UtcNow;
        if (UpdateParade || now < nextEncounter || Desktop.Dragging || FileBusy) return;
        nextEncounter = now.AddSeconds(1);
        var eligible = pets.Where(p => p.CanSocial).ToArray();
        for (int i = 0; i < eligible.Length; i++)
        for (int j = i + 1; j < eligible.Length; j++)
        {
            var a = eligible[i]; var b = eligible[j];
            // Rechecked because a pet started in an earlier pair of this pass may no longer be
            // free.
            if (!a.CanSocial || !b.CanSocial) continue;
            if (!encounters.TryMeet(a.Model.Id, b.Model.Id,
                new Point(a.Model.X, a.Model.Y), new Point(b.Model.X, b.Model.Y), now)) continue;
            int type = Random.Shared.Next(4);
            // Type 2 is the only pushing pair; seasonal lines replace it with a non-pushing
            // exchange.
            var (line1, line2) = type switch
            {
                0 => ("같이 놀자!", "좋아! 잡아봐~"),
                1 => ("나랑 산책할래?", "응! 같이 가자!"),
                2 => ("여긴 내 자리야!", "흥! 먼저 왔거든?"),
                _ => ("간식 나눠줘!", "한 입만이야!")
            };
            bool seasonal = SpriteAtlas.Season != Season.Normal && Random.Shared.Next(2) == 0;
            if (seasonal) (line1, line2) = SeasonalLines.Pair(Random.Shared);
            a.BeginSocial(b, !seasonal && type == 2, line1, 0);
            // The second pet answers 700 ms after the first.
            b.BeginSocial(a, !seasonal && type == 2, line2, 700);
        }
    }

    /// <summary>
    /// Becomes true after the first successful icon scan; before that, friends are hidden and their
    /// folders left visible.
    /// </summary>
    public bool NavigationReady { get; private set; }

    /// <summary>
    /// Registers each rectangle in every 128-unit cell it touches; a rectangle from 100 to 300 wide
    /// and 0 to 50 tall fills cells (0,0), (1,0) and (2,0). An edge lying exactly on a cell
    /// boundary adds one touching cell, which only costs an extra check.
    /// </summary>
    private void IndexObstacles()
    {
        obstacleGrid.Clear();
        foreach (var rect in obstacles)
        {
            for (int x = (int)Math.Floor(rect.Left / 128);
                 x <= (int)Math.Floor(rect.Right / 128); x++)
            for (int y = (int)Math.Floor(rect.Top / 128);
                 y <= (int)Math.Floor(rect.Bottom / 128); y++)
            {
                if (!obstacleGrid.TryGetValue((x, y), out var cell))
                    obstacleGrid[(x, y)] = cell = [];
                cell.Add(rect);
            }
        }
    }

    /// <summary>
    /// Bounds must lie fully inside the area, miss every indexed obstacle in the cells they touch,
    /// and miss every other pet that has space; pets are tested directly because they move between
    /// scans.
    /// </summary>
    public bool IsFree(FriendWindow except, Rect bounds, Rect area)
    {
        if (!area.Contains(bounds)) return false;
        for (int x = (int)Math.Floor(bounds.Left / 128);
             x <= (int)Math.Floor(bounds.Right / 128); x++)
        for (int y = (int)Math.Floor(bounds.Top / 128);
             y <= (int)Math.Floor(bounds.Bottom / 128); y++)
            if (obstacleGrid.TryGetValue((x, y), out var cell))
                foreach (var rect in cell)
                    if (rect.IntersectsWith(bounds)) return false;
        return !pets.Any(p => !ReferenceEquals(p, except) && p.HasSpace && p.Bounds.IntersectsWith(bounds));
    }

    /// <summary>
    /// Self-check comparing the grid lookup with Navigation.IsFree over a fixed-seed random scene
    /// of 231 rectangles and 10000 probes; it leaves the obstacle list and grid empty until the
    /// next RebuildObstacles.
    /// </summary>
    internal void VerifyObstacleIndex(FriendWindow pet)
    {
        var random = new Random(42);
        var area = new Rect(-500, -500, 2000, 2000);
        try
        {
            for (int i = 0; i < 231; i++)
                obstacles.Add(new Rect(random.Next(-400, 1200), random.Next(-400, 1200),
                    random.Next(20, 100), random.Next(20, 100)));
            IndexObstacles();
            for (int i = 0; i < 10000; i++)
            {
                var bounds = new Rect(new Point(random.Next(-600, 1600), random.Next(-600, 1600)), FriendWindow.CollisionSize);
                if (IsFree(pet, bounds, area) != Navigation.IsFree(bounds, obstacles, area))
                    throw new InvalidOperationException("Spatial collision index mismatch");
            }
        }
        finally { obstacles.Clear(); IndexObstacles(); }
    }

    private void StartWatchdog()
    {
        // The watchdog is this executable in --watch mode with Store.Root as working directory, so
        // it does not keep the install folder busy.
        watchdog = Process.Start(new ProcessStartInfo(RuntimePaths.Executable, $"--watch {Environment.ProcessId}")
        { UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Store.Root });
        // Kept so StopBackgroundProcesses can wait for the watchdog to exit.
        watchdogExit = watchdog?.WaitForExitAsync();
    }
    /// <summary>
    /// Releases helper processes before an update: prepares the native menu host, kills the
    /// watchdog and waits up to 8 s; WaitAsync throws on timeout and ApplyUpdate then treats the
    /// update as failed.
    /// </summary>
    private async Task StopBackgroundProcesses()
    {
        await NativeMenuHost.PrepareForUpdate();
        if (watchdog is { HasExited: false }) watchdog.Kill();
        if (watchdogExit is not null) await watchdogExit.WaitAsync(TimeSpan.FromSeconds(8));
        watchdog?.Dispose(); watchdog = null; watchdogExit = null;
    }
    private System.Windows.Forms.ToolStripMenuItem? updateMenu;
    /// <summary>
    /// Set once an update has been downloaded; the next CheckUpdates call runs it instead of
    /// checking again, and ApplyUpdate clears it.
    /// </summary>
    private Func<Task>? applyReadyUpdate;
    /// <summary>
    /// The single in-flight refresh shared by all RefreshDesktop callers.
    /// </summary>
    private Task? refreshTask;
    private double lastIconScanMs;
    private bool previousDrag;
    /// <summary>
    /// 0 or 1 flag set from the icon-change hook so a burst of notices posts only one dispatcher
    /// callback.
    /// </summary>
    private int iconNoticePending;
    private Process? watchdog;
    private Task? watchdogExit;
    private bool probeDrag, protectedDrag;
    /// <summary>
    /// Incremented for each new probe and on each drag end; async probe results compare against it
    /// and are discarded when stale.
    /// </summary>
    private int probeGeneration;
    private Task? probeTask;
    private DateTime nextEncounter;
    private DateTime nextSeasonCheck;
    private int speaker, line;
    private DateTime nextLine;
    private ManagerWindow? manager;
    private System.Windows.Forms.NotifyIcon? tray;
    /// <summary>
    /// Guards CheckUpdates against running twice at once and disables the update menu item
    /// meanwhile.
    /// </summary>
    private bool checking;
    private SettingsWriter? settingsWriter;

    /// <summary>
    /// Writes the version and state into the tray item, keeping it disabled while a check runs, and
    /// tells the manager to redraw its status.
    /// </summary>
    private void UpdateMenu(string text)
    {
        if (updateMenu is not null)
        {
            updateMenu.Text = $"현재 v{typeof(App).Assembly.GetName().Version!.ToString(3)} · {text}";
            updateMenu.Enabled = !checking;
        }
        manager?.UpdateStatus();
    }

    /// <summary>
    /// Argument modes are handled in order: child-process helpers first, then Velopack hooks,
    /// one-shot tools and previews, and only then the single-instance mutex, so those modes never
    /// count as the running instance.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Directory.CreateDirectory(Store.Root);
        // Shell commands use full target paths. Never let this process keep the
        // currently selected app/Velopack folder busy and block an update.
        Environment.CurrentDirectory = Store.Root;
        // Helper used to test that a process holding a folder as its current directory blocks an
        // update.
        if (args.Length == 3 && args[0] == "--test-directory-lock")
        {
            // Hold the given directory as the current directory until the given process exits.
            Environment.CurrentDirectory = args[1];
            // Errors here, such as the process having already exited, just end the helper at once.
            try { Process.GetProcessById(int.Parse(args[2])).WaitForExit(); } catch { }
            return;
        }
        if (args.Length >= 2 && args[0] == "--shell-menu-worker")
        {
            NativeMenuHost.RunWorker(int.Parse(args[1]), args.Contains("--test-block"));
            return;
        }
        if (args.Length == 2 && args[0] == "--watch")
        {
            Watch(int.Parse(args[1]));
            return;
        }
        // Install and update hooks re-register the shell verbs at the stable launcher path and
        // uninstall removes them; smoke runs skip all three to leave the registry alone.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => { if (!IsUpdateSmoke) RegisterShellAt(LauncherPath()); })
            .OnAfterUpdateFastCallback(_ => { if (!IsUpdateSmoke) RegisterShellAt(LauncherPath()); })
            .OnBeforeUninstallFastCallback(_ => { if (!IsUpdateSmoke) CleanupInstall(); })
            .Run();
        if (IsUpdateSmoke && args is ["--update-smoke", var smokeFeed, var smokeLog])
        { RunUpdateSmoke(smokeFeed, smokeLog); return; }
        if (IsUpdateSmoke && args is ["--update-smoke-verify", var verifyLog])
        { VerifyUpdateSmoke(verifyLog); return; }
        if (args is ["--native-menu-preview", var folder, var outDirectory])
        { NativeMenuPreview.Run(folder, outDirectory); return; }
        if (args is ["--export-icon", var icon]) { AppIcon.Export(icon); return; }
        if (args is ["--motion-preview", var output]) { MotionPreview.Save(output); return; }
        if (args is ["--picker-preview", var preview]) { CharacterPicker.SavePreview(preview); return; }
        if (args is ["--manager-preview", var managerPreview]) { ManagerWindow.SavePreview(managerPreview); return; }
        if (args is ["--menu-worker-benchmark", var workerBenchmarkPath, var workerOutputPath])
        { NativeMenuHost.Benchmark(workerBenchmarkPath, workerOutputPath); return; }
        if (args is ["--menu-benchmark", var benchmarkPath, var outputPath])
        { ShellFolderMenu.Benchmark(benchmarkPath, outputPath); return; }
        // The self-test result becomes the process exit code.
        if (args.Contains("--self-test")) { Environment.Exit(SelfTest.Run()); return; }
        if (args.Contains("--register-shell")) { RegisterShellAt(LauncherPath()); return; }
        // The log path is passed through an environment variable and the remaining arguments
        // continue through the checks below, so diagnostics can be combined with a normal launch.
        if (args is ["--diagnostics", var log, .. var rest])
        { Environment.SetEnvironmentVariable("FILENYAMNYAM_DIAGNOSTICS", log); args = rest.ToArray(); }
        if (args.Contains("--test-ui"))
        {
            Environment.SetEnvironmentVariable("FILENYAMNYAM_TEST_UI", "1");
            args = args.Where(a => a != "--test-ui").ToArray();
        }
        if (args is ["--open-folder", var openFolder]) { FolderLauncher.Open(openFolder); return; }
        using Mutex one = new(true, @"Local\FileNyamNyam.Desktop", out bool first);
        if (!first)
        {
            // A second invocation is a request for the running background
            // process. Queue it instead of silently exiting.
            Directory.CreateDirectory(Store.Root);
            // The GUID keeps simultaneous launches from overwriting each other's request; the
            // running instance picks these files up in ReadRequest, including --quit.
            File.WriteAllText(Path.Combine(Store.Root, $"request-{Guid.NewGuid():N}.json"),
                JsonSerializer.Serialize(args));
            return;
        }
        // With no running instance there is nothing to quit.
        if (args.Contains("--quit")) return;
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += (_, _) => app.Start(args);
        app.Run();
    }

    /// <summary>
    /// Chooses the executable path written into the registry. For an exe at
    /// ...\App\current\FileNyamNyam.exe, ...\App\FileNyamNyam.exe is returned when it exists;
    /// otherwise the running path.
    /// </summary>
    private static string LauncherPath()
    {
        string current = RuntimePaths.Executable;
        string host = Path.GetDirectoryName(current)!;
        // Velopack's apps-folder adapter can run exe/current. Register the
        // stable launcher path/icon above it so updates leave Explorer intact.
        if (Path.GetFileName(host).Equals("current", StringComparison.OrdinalIgnoreCase))
        {
            string stable = Path.Combine(Path.GetDirectoryName(host)!, "FileNyamNyam.exe");
            if (File.Exists(stable)) return RuntimePaths.ResolveFile(stable);
        }
        return current;
    }

    /// <summary>
    /// Writes the per-user folder verb that launches --add with the clicked folder, then rewrites
    /// the restore verb for the adopted folders.
    /// </summary>
    private static void RegisterShellAt(string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\Directory\shell\FileNyamNyam");
        key.SetValue("", "책상친구로 만들기");
        var icon = Path.Combine(Path.GetDirectoryName(exe)!, "Assets", "app.ico");
        if (!File.Exists(icon))
            // Adapter launch path only; stable filename.
            icon = Path.Combine(Path.GetDirectoryName(exe)!, "current", "Assets", "app.ico");
        // Falls back to the executable's own icon when neither icon file exists.
        key.SetValue("Icon", File.Exists(icon) ? $"\"{icon}\",0" : exe);
        using (var command = key.CreateSubKey("command"))
        {
            command.SetValue("", $"\"{exe}\" --add \"%1\"");
            command.Flush();
        }
        key.Flush();
        // Reads friends from disk, so callers that just changed Settings must flush them first, as
        // RegisterShell does.
        UpdateRestoreVerb(exe, Store.Load().Friends.Select(f => f.Folder));
        // Shell ownership changes; refresh directory folder badges too.
        RuntimePaths.NotifyAssociationsChanged();
    }

    /// <summary>
    /// Limits the restore verb to adopted folders through an AppliesTo expression; two folders give
    /// (System.ItemPathDisplay:="C:\A" OR System.ItemPathDisplay:="C:\B"). With no friends the
    /// expression compares with an empty path, which no folder has.
    /// </summary>
    private static void UpdateRestoreVerb(string exe, IEnumerable<string> folders)
    {
        var paths = folders.Select(p => $"System.ItemPathDisplay:=\"{p}\"").ToArray();
        var applies = paths.Length == 0
            ? "System.ItemPathDisplay:=\"\""
            : $"({string.Join(" OR ", paths)})";
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        // Removing AppliesTo from the add verb leaves it offered on every folder.
        using (var add = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\Directory\shell\FileNyamNyam"))
            // Legacy adapter state can outlive its producing update.
            add.DeleteValue("AppliesTo", false);
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\Directory\shell\FileNyamNyamRestore");
        key.SetValue("", "일반 폴더로 되돌리기");
        key.SetValue("Icon", $"\"{icon}\",0");
        key.SetValue("AppliesTo", applies);
        using var command = key.CreateSubKey("command");
        command.SetValue("", $"\"{exe}\" --restore \"%1\"");
    }

    /// <summary>
    /// Uninstall order: drop the restore verb, make hidden friend folders visible again, then
    /// remove the add verb and the startup Run entry.
    /// </summary>
    private static void CleanupInstall()
    {
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Classes\Directory\shell\FileNyamNyamRestore", false);
        // Leave every adopted folder visible so uninstalling the app can no
        // longer make a user's real folder disappear.
        foreach (var friend in Store.Load().Friends)
            if (friend.HideIcon) Store.SetHidden(friend, false);
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Classes\Directory\shell\FileNyamNyam", false);
        using var run = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", true);
        run?.DeleteValue("FileNyamNyam", false);
    }

    // When the main process is abruptly terminated (crash, power loss, etc.)
    // this watchdog restores hidden Desktop icons.
    private static void Watch(int pid)
    {
        // Waits for the watched process, then takes the single-instance mutex for up to 2 s; if a
        // new instance already holds it, that instance owns the icons and nothing is changed. An
        // abandoned mutex, left by a process that died holding it, still counts as acquired.
        try { Process.GetProcessById(pid).WaitForExit(); } catch (ArgumentException) { }
        using Mutex mutex = new(false, @"Local\FileNyamNyam.Desktop");
        bool locked = false;
        try
        {
            try { locked = mutex.WaitOne(2000); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) return;
            foreach (var friend in Store.Load().Friends)
                if (friend.HideIcon) Store.SetHidden(friend, false);
        }
        catch { }
        finally { if (locked) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Startup sequence for the normal instance; a settings load failure shows a message and shuts
    /// down before any window or hook exists.
    /// </summary>
    private async void Start(string[] args)
    {
        try { Settings = Store.Load();
            var bundledFeed = Path.Combine(AppContext.BaseDirectory, "update-feed.txt");
            // A bundled feed file overrides the saved feed on every start.
            if (File.Exists(bundledFeed)) Settings.UpdateFeed = File.ReadAllText(bundledFeed).Trim();
        }
        catch (Exception error) { System.Windows.MessageBox.Show(error.Message, "파일냠냠"); Shutdown(); return; }
        // Store.Load sets this flag only for brand-new settings; it is cleared after success, and
        // a failure leaves it for the next run.
        if (Settings.EnableStartupOnFirstRun)
        {
            try { SetStartup(true); Settings.EnableStartupOnFirstRun = false; Store.Save(Settings); }
            catch (Exception error) { Status = $"자동 시작을 설정하지 못했어요: {error.Message}"; }
        }
        CheckSeason();
        try { Meals.Recover(); } catch { Status = "지난 먹이 기록을 읽지 못했어요."; }
        Directory.CreateDirectory(Store.Root);
        // The watchdog starts before any folder gets hidden, so a crash after this point is still
        // covered.
        StartWatchdog();
        // Friends never placed, and the folder being re-added, are made visible first so Explorer
        // reports their icon positions for placement below.
        foreach(var f in Settings.Friends.Where(f=>f.HideIcon &&
            (f.LayoutVersion == 0 || (args.Length >= 2 && args[0] == "--add"
             && string.Equals(args[1], f.Folder, StringComparison.OrdinalIgnoreCase)))))
            await Task.Run(() => Store.SetHidden(f, false));
        // Let Explorer finish its own new-folder refresh before taking over.
        if (Settings.Friends.Any(f=>f.LayoutVersion==0)) await Task.Delay(500);
        tray = new()
        {
            Icon = new Icon(Path.Combine(AppContext.BaseDirectory,"Assets","app.ico"),System.Windows.Forms.SystemInformation.SmallIconSize),
            Text = "파일냠냠 · 책상친구들",
            Visible=true
        };
        iconChanges.Tick += async (_, _) => { iconChanges.Stop(); await RefreshDesktop(); };
        Desktop.IconsChanged += () =>
        {
            // IconsChanged comes from the WinEvent hook; the flag collapses a burst into one
            // BeginInvoke, which restarts the 500 ms debounce timer.
            if (Interlocked.Exchange(ref iconNoticePending, 1) == 0)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                { Interlocked.Exchange(ref iconNoticePending, 0);
                  iconChanges.Stop(); iconChanges.Start(); });
        };
        var trayMenu=new System.Windows.Forms.ContextMenuStrip();
        trayMenu.Items.Add("책상친구들 관리",null,(_,_)=>ShowManager());
        updateMenu = new($"업데이트 확인 · v{typeof(App).Assembly.GetName().Version!.ToString(3)}");
        updateMenu.Click += async (_, _) => await CheckUpdates(true);
        trayMenu.Items.Add(updateMenu);
        trayMenu.Items.Add("먹이 되돌리기",null,(_,_)=>Undo());
        trayMenu.Items.Add("종료",null,(_,_)=>Quit());
        tray.ContextMenuStrip=trayMenu; tray.DoubleClick += (_, _) => ShowManager();
        // The balloon only acts when a downloaded update is waiting.
        tray.BalloonTipClicked += async (_, _) => { if (applyReadyUpdate is not null) await CheckUpdates(true); };
        // The first scan runs before any friend spawns, so NavigationReady and icon positions are
        // known.
        await RefreshDesktop();
        // New or re-added friends start at their folder's icon when it sits on the desktop,
        // otherwise at the cursor, and are marked as placed. The re-added friend is not spawned
        // here; AddFolder below finds it as existing and sends it to Edit.
        foreach(var f in Settings.Friends)
        {
            bool target =args.Length>=2 && args[0]=="--add" &&
                string.Equals(Path.GetFullPath(args[1]),f.Folder,StringComparison.OrdinalIgnoreCase);
            if(f.LayoutVersion == 0 || target) {
                var p=(IsDesktopFolder(f.Folder)?Desktop.FolderPosition(f.Folder):null)
                    ??Desktop.Cursor();
                f.X=p.X;f.Y=p.Y;f.LayoutVersion=1;
            }
            if(!target) await Spawn(f);
        }
        // Persists the positions assigned above.
        Save();
        // Default diagnostics are opt-in. They record movement state, pose, and
        // timestamps only—never filenames or folder paths.
        string? log = Environment.GetEnvironmentVariable("FILENYAMNYAM_DIAGNOSTICS");
        if (log is not null)
        {
            // Diagnostics record pose and position every 100 ms; file writes run off the UI thread
            // and failures are ignored.
            var diag = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            diag.Tick += (_, _) =>
            {
                var now = DateTime.UtcNow;
                var line = now.ToString("O") + " " + string.Join(";", pets.Select(p =>
                    $"{p.CurrentMotion},{p.Model.X:F2},{p.Model.Y:F2}")) + Environment.NewLine;
                _ = Task.Run(() => { try { File.AppendAllText(log + ".motion", line); } catch { } });
            };
            diag.Start();
        }
        Desktop.StartInputWatching();
        refresh.Tick+=async (_, _) => await RefreshDesktop();
        refresh.Start();
        // Order per tick: season, drag probe, encounters, then a debounced rescan when a drag just
        // ended since icons may have moved, and request files only while no drag is in progress.
        requests.Tick += (_, _) => { CheckSeason(); UpdateDragProbe(); ProcessEncounters();
            bool dragging = Desktop.Dragging;
            if (previousDrag && !dragging) { iconChanges.Stop(); iconChanges.Start(); }
            previousDrag = dragging;
            if (!dragging) ReadRequest(); };
        requests.Start();
        saveTimer.Tick += (_, _) => Save();
        saveTimer.Start();

        // Acts on this launch's own command; a plain interactive launch registers the shell verbs
        // and shows the hint, while --background skips both.
        if (args.Length>=2 && args[0]=="--add") AddFolder(args[1]);
        else if (args.Length>=2 && args[0]=="--restore")
        {
            var f=Settings.Friends.FirstOrDefault(x=>string.Equals(x.Folder,args[1],StringComparison.OrdinalIgnoreCase));
            if(f!=null) Remove(f);
        }
        else if (args.Contains("--settings")) ShowManager();
        else if (!args.Contains("--background"))
        {
            RegisterShell();
            tray.ShowBalloonTip(5000,"파일냠냠","바탕화면 폴더를 우클릭하고 ‘책상친구로 만들기’를 선택하세요.",System.Windows.Forms.ToolTipIcon.Info);
        }
        SessionEnding += (_,e) => {
            // Logoff is cancelled while files are being moved or when settings cannot be flushed;
            // otherwise hidden folders are shown before the session ends.
            if (FileBusy || !FlushSettingsOnExit()) { e.Cancel = true; return; }
            RestoreIcons();
        };
        // Exit order: stop periodic saves, flush, stop the menu host and hooks, then restore icons
        // and remove the tray icon.
        Exit += (_, _) => {
            saveTimer.Stop();
            FlushSettingsOnExit();
            NativeMenuHost.Shutdown();
            Desktop.StopInputWatching();
            Desktop.StopWatching(); RestoreIcons(); tray.Dispose();
        };
        // An update receipt takes priority; without one, --updated-to is checked against the
        // running version, so --updated-to 1.2.0 with 1.2.0 running reports success.
        var receipt = UpdateReceipt.Check(typeof(App).Assembly.GetName().Version);
        if (receipt is not null)
            tray.ShowBalloonTip(6000, "업데이트 적용 결과", receipt,
                System.Windows.Forms.ToolTipIcon.Info);
        else if (args.Contains("--updated-to"))
        {
            int position = Array.IndexOf(args, "--updated-to");
            bool ok = position + 1 < args.Length && Version.TryParse(args[position + 1], out var target)
                && typeof(App).Assembly.GetName().Version >= target;
            tray.ShowBalloonTip(6000, ok ? "업데이트 완료" : "업데이트 확인 필요",
                ok ? $"파일냠냠 v{typeof(App).Assembly.GetName().Version!.ToString(3)}로 업데이트됐어요."
                   : $"설치 버전을 확인해 주세요. 현재 v{typeof(App).Assembly.GetName().Version!.ToString(3)}",
                System.Windows.Forms.ToolTipIcon.Info);
        }
        // Not awaited; the check runs in the background and only reports through the menu and
        // balloon.
        if (Settings.AutoDownload) _ = CheckUpdates(false);
    }

    /// <summary>
    /// Handles one queued request per tick. The file is deleted before acting, so a failing action
    /// is not retried; a restore is first offered to the native menu host, and anything
    /// unrecognised opens the manager.
    /// </summary>
    private void ReadRequest()
    {
        string? path=Directory.EnumerateFiles(Store.Root,"request*.json").FirstOrDefault();
        if(path==null) return;
        try
        {
            var args=JsonSerializer.Deserialize<string[]>(File.ReadAllText(path));
            File.Delete(path);
            if(args!=null && args.Length>=2 && args[0]=="--add") AddFolder(args[1]);
            else if(args!=null && args.Length>=2 && args[0]=="--restore")
            {
                var f=Settings.Friends.FirstOrDefault(x=>
                    string.Equals(x.Folder,args[1],StringComparison.OrdinalIgnoreCase));
                if(f!=null && !NativeMenuHost.RequestRestore(f.Folder)) Remove(f);
            }
            else if(args!=null && args.Length>=1 && args[0]=="--quit") Quit();
            else ShowManager();
        }
        catch(Exception e){Status=e.Message;}
    }

    /// <summary>
    /// Skipped while a drag or the native desktop menu is active; concurrent callers share the
    /// running refresh instead of starting another.
    /// </summary>
    private Task RefreshDesktop()
    {
        if (Desktop.Dragging || NativeMenuHost.DesktopMenuActive)
            return Task.CompletedTask;
        if (refreshTask is null || refreshTask.IsCompleted)
            refreshTask = RefreshDesktopCore();
        return refreshTask;
    }

    private async Task RefreshDesktopCore()
    {
        try
        {
            var previousHost=Desktop.Host;
            // Fails while Explorer's desktop windows cannot be found; the catch below reports it
            // and retries on the next tick.
            if (!Desktop.Refresh()) throw new InvalidOperationException("바탕화면을 기다리는 중이에요.");
            // Explorer's COM enumeration can block while new folders settle.
            // Keep the desktop animation independent from that file-system work.
            var clock = Stopwatch.StartNew();
            // Reading icons runs on a worker thread and its duration is kept for diagnostics.
            var icons=await Desktop.ReadIconsAsync();
            lastIconScanMs = clock.Elapsed.TotalMilliseconds;
            // Icons read before a drag or menu began would be stale, so the snapshot is dropped.
            if (Desktop.Dragging || NativeMenuHost.DesktopMenuActive) return;
            // Hide states are repaired on the first successful scan, after the desktop host
            // changes, or when any icon name or rectangle differs from the last snapshot.
            bool firstPublication = !NavigationReady
                || previousHost != Desktop.Host || !Desktop.Icons.SequenceEqual(icons);
            Desktop.Icons.Clear();
            Desktop.Icons.AddRange(icons);
            NavigationReady=true;
            Status="아이콘 주변을 피해 산책하고 있어요.";
            RebuildObstacles();
            // A full scan is also the ownership repair loop for friends that
            // arrived in native code after Refresh(). Hide only after at least
            // one verified snapshot is available: otherwise Explorer and our
            // friend disappear.
            if (firstPublication)
            {
                foreach (var p in pets.ToArray())
                {
                    // Friends still spawning are handled by Spawn itself.
                    if (p.Transitioning) continue;
                    p.EnsureFree();
                    // A folder is hidden only when the friend wants it, has free space and its
                    // window is actually visible.
                    bool hidden = p.Model.HideIcon && p.HasSpace && Desktop.IsDisplayed(p);
                    await Task.Run(() => Store.SetHidden(p.Model, hidden));
                }
            }
            if(pets.Any(p=>!p.HasSpace)) Status="빈 공간이 부족해 일부 친구는 원래 폴더로 표시하고 있어요.";
        }
        catch(Exception e)
        {
            Status="아이콘 위치 확인 재시도: "+e.Message;
            // Before any good scan, friends are hidden and their folders shown so neither
            // disappears from the desktop.
            if (!NavigationReady)
                foreach (var p in pets.ToArray()) { p.Hide(); await Task.Run(() => Store.SetHidden(p.Model, false)); }
        }
        manager?.UpdateStatus();
        string? diag=Environment.GetEnvironmentVariable("FILENYAMNYAM_DIAGNOSTICS");
        // With diagnostics enabled, writes a JSON snapshot of status, areas and per-friend state
        // after every refresh, ignoring write errors.
        if(!string.IsNullOrEmpty(diag)) try { File.WriteAllText(diag,JsonSerializer.Serialize(new {
            time=DateTime.UtcNow,Status,NavigationReady,
            iconScanMs=lastIconScanMs,
            icons=Desktop.Icons.Count,Area=Desktop.Area,Scale=Desktop.Scale,
            areas=Desktop.WorkAreas,friends=pets.Select(p=>new {
                X=p.Model.X,Y=p.Model.Y,Space=p.HasSpace,
                MaxFrameGapMs=p.MaxFrameGapMs,DragPausedFrames=p.DragPausedFrames,
                LastMenuPreparationMs=p.LastMenuPreparationMs,
                Icon=Desktop.Inspect(p) })})); } catch { }
    }

    /// <summary>
    /// Icons are matched to friends by folder name, and only for folders directly on a desktop.
    /// </summary>
    private void RebuildObstacles()
    {
        // Stop avoiding deliberately hidden favourites. Everything else stays
        // off limits so a restored icon cannot appear under the character.
        var hiddenHere=new HashSet<string>(pets.Where(p=>p.Model.HideIcon
            && IsDesktopFolder(p.Model.Folder) && (p.Transitioning || (p.HasSpace && p.IsVisible))
            ).Select(p=>Path.GetFileName(p.Model.Folder)),StringComparer.OrdinalIgnoreCase);
        obstacles.Clear();
        foreach(var icon in Desktop.Icons)
        {
            if(hiddenHere.Contains(icon.Name)) continue;
            var r=icon.Rect;
            // 4 units of margin on every side keeps friends from touching icons; a 64-wide icon
            // blocks 72.
            r.Inflate(4,4);
            obstacles.Add(r);
        }
        IndexObstacles();
    }

    /// <summary>
    /// Lazily yields icon obstacles, then the bounds of every friend with space except the given
    /// one.
    /// </summary>
    public IEnumerable<Rect> Obstacles(FriendWindow? except=null)
    {
        foreach(var r in obstacles) yield return r;
        foreach(var p in pets)
            // Placed friends are ordinary obstacles for later walks and drops.
            if(!ReferenceEquals(p,except) && p.HasSpace)
                yield return p.Bounds;
    }

    /// <summary>
    /// Creates the window invisible and marked Transitioning so RebuildObstacles treats its folder
    /// icon as hidden and refresh repair skips it. Returns true only when the friend is placed and
    /// visible; the folder is hidden only in that case.
    /// </summary>
    private async Task<bool> Spawn(Friend f)
    {
        bool displayed;
        FriendWindow? w=null;
        try
        {
            w=new FriendWindow(this,f){Opacity=0,Transitioning=true};
            pets.Add(w);
            RebuildObstacles();
            w.Show();
            if(NavigationReady) w.EnsureFree();
            else w.Hide();
            displayed=NavigationReady && w.HasSpace && Desktop.IsDisplayed(w);
            await Task.Run(() => Store.SetHidden(f, f.HideIcon && displayed));
            w.Opacity=1;
            return displayed;
        }
        catch(Exception e)
        {
            if(w!=null){pets.Remove(w);w.Close();}
            // On failure the window is discarded and the folder left visible.
            Store.SetHidden(f,false);
            System.Windows.MessageBox.Show("친구를 표시하지 못해 원래 폴더를 그대로 두었어요.\n"+e.Message,"파일냠냠");
            return false;
        }
        finally
        {
            if(w!=null){w.Transitioning=false;w.Opacity=1;}
            RebuildObstacles();
        }
    }

    /// <summary>
    /// Created on first use. The error callback may run off the UI thread, so it posts to the
    /// dispatcher and does nothing once shutdown has begun.
    /// </summary>
    private SettingsWriter SettingsSaver => settingsWriter ??= new SettingsWriter(Store.WriteJson, error =>
    {
        if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(() => { Status = $"설정 저장 실패: {error.Message}"; manager?.UpdateStatus(); });
    });

    /// <summary>
    /// Queues a settings write without waiting for it; callers that need the data on disk must
    /// await FlushAsync afterwards.
    /// </summary>
    public void Save()
    {
        try
        {
            SettingsSaver.Queue(Settings);
            // Most users never relaunch the app. Keep native folder actions
            // synchronized with adopted folders as Desktop-created folders are adopted.
            string folders = string.Join("|", Settings.Friends.Select(f => f.Folder).OrderBy(p => p));
            // The registry is left alone with a custom data directory or in smoke mode.
            if (Environment.GetEnvironmentVariable("FILENYAMNYAM_DATA") is null
                && !IsUpdateSmoke && folders != shellFolders)
            {
                UpdateRestoreVerb(LauncherPath(), Settings.Friends.Select(f => f.Folder));
                shellFolders = folders;
            }
        }
        catch(Exception e){Status="설정 저장 실패: "+e.Message;}
    }

    /// <summary>
    /// Blocks on the flush because SessionEnding and Exit handlers cannot await; returns false so
    /// SessionEnding can cancel logoff.
    /// </summary>
    private bool FlushSettingsOnExit()
    {
        try { Save(); SettingsSaver.FlushAsync().GetAwaiter().GetResult(); return true; }
        catch (Exception error)
        { Status = $"설정 저장 실패: {error.Message}"; return false; }
    }

    public void ShowManager()
    {
        manager ??= new ManagerWindow(this);
        manager.Refresh();
        manager.Show();
        manager.Activate();
    }

    /// <summary>
    /// Adopts a folder: picks one through a dialog when none is given, waits for Explorer to show
    /// its icon, asks for a character, writes settings to disk and only then spawns the friend.
    /// </summary>
    public async void AddFolder(string? folder=null)
    {
        if(folder==null)
        {
            using var d=new System.Windows.Forms.FolderBrowserDialog
            {
                Description="책상친구가 정리해 줄 폴더를 선택하세요",
                UseDescriptionForTitle=true
            };
            if(d.ShowDialog()!=System.Windows.Forms.DialogResult.OK) return;
            folder=d.SelectedPath;
        }
        folder=Path.GetFullPath(folder);
        if(!Directory.Exists(folder)){System.Windows.MessageBox.Show("폴더를 찾을 수 없어요.");return;}
        // A folder that is already a friend opens its editor instead of creating a duplicate.
        var existing=Settings.Friends.FirstOrDefault(f=>string.Equals(f.Folder,folder,StringComparison.OrdinalIgnoreCase));
        if(existing != null) { Edit(existing); return; }
        await RefreshDesktop();
        Point? found = IsDesktopFolder(folder) ? Desktop.FolderPosition(folder) : null;
        // Explorer owns the new-folder control. Give its inline label a moment
        // to settle before reading the persistent desktop position.
        for (int i = 0; found == null && IsDesktopFolder(folder) && i < 4; i++)
        {
            await Task.Delay(150); await RefreshDesktop();
            found = Desktop.FolderPosition(folder);
        }
        var p = found ?? Desktop.Cursor();
        var dialog=new CharacterPicker(0,true,IsDesktopFolder(folder));
        if(dialog.ShowDialog()!=true) return;
        // OriginallyHidden lets SetHidden(false) keep a folder hidden that was hidden before
        // adoption.
        var friend=new Friend{Folder=folder,Character=dialog.Selected,
            HideIcon=IsDesktopFolder(folder),
            OriginallyHidden=(File.GetAttributes(folder)&FileAttributes.Hidden)!=0,
            X=p.X,Y=p.Y,LayoutVersion=1};
        Settings.Friends.Add(friend);
        // Keep the new friend out of edits and removals until its settings
        // are written and it has been shown.
        pendingAdoptions.Add(friend);
        Save();
        try
        {
            try { await SettingsSaver.FlushAsync(); }
            catch (Exception error)
            {
                // If settings cannot be written, the new friend is dropped again so nothing
                // changes on disk.
                Settings.Friends.Remove(friend);
                Save();
                System.Windows.MessageBox.Show("친구 설정을 저장하지 못해 폴더를 그대로 두었어요.\n"+error.Message,"파일냠냠");
                return;
            }
            // The app may have shut down, or the friend been removed, while the flush was awaited.
            if (Dispatcher.HasShutdownStarted || !Settings.Friends.Contains(friend)) return;
            if(!await Spawn(friend)) tray?.ShowBalloonTip(5000,"친구가 나올 자리가 없어요",
                "원래 폴더를 표시해 두었어요. 바탕화면에 빈 공간을 만들어 주세요.",
                System.Windows.Forms.ToolTipIcon.Info);
            manager?.Refresh();
        }
        finally { pendingAdoptions.Remove(friend); }
    }

    /// <summary>
    /// True only for a folder directly inside the user's or the shared desktop directory; the
    /// trailing separator is trimmed first, so Desktop\Foo\ counts and Desktop\Foo\Bar does not.
    /// </summary>
    private static bool IsDesktopFolder(string path)
    {
        var dir=Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
        return string.Equals(dir,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),StringComparison.OrdinalIgnoreCase)
            || string.Equals(dir,Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),StringComparison.OrdinalIgnoreCase);
    }

    public async void Edit(Friend f)
    {
        if(FileBusy || pendingAdoptions.Contains(f)) return;
        var dialog=new CharacterPicker(f.Character,f.HideIcon,IsDesktopFolder(f.Folder));
        if(dialog.ShowDialog()!=true) return;
        f.Character=dialog.Selected;
        f.HideIcon=dialog.HideIcon;
        var w=pets.FirstOrDefault(p=>p.Model==f);
        // An existing window changes sprite and its folder's hidden state is recomputed; a friend
        // without a window gets a fresh spawn.
        if(w!=null){w.ChangeCharacter();bool hidden=f.HideIcon&&w.HasSpace&&Desktop.IsDisplayed(w);await Task.Run(()=>Store.SetHidden(f,hidden));RebuildObstacles();}else await Spawn(f);
        Save();manager?.Refresh();
    }

    /// <summary>
    /// The window hides at once; the friend is only removed after its folder is visible again, and
    /// a failure shows the window again.
    /// </summary>
    public async void Remove(Friend f)
    {
        if(FileBusy||pendingAdoptions.Contains(f)) return;
        // Hide immediately so the user's close request is visually handled.
        var w=pets.FirstOrDefault(p=>p.Model==f);w?.Hide();
        try
        {
            await Task.Run(() => Store.SetHidden(f, false));
            Settings.Friends.Remove(f);
            if(w!=null){pets.Remove(w);w.Close();}
            // The native menu host is stopped when no friends remain.
            if(pets.Count==0) NativeMenuHost.Shutdown();
            RebuildObstacles();Save();manager?.Refresh();
        }
        catch(Exception e){w?.Show();System.Windows.MessageBox.Show(e.Message,"파일냠냠");}
    }

    public void Undo()
    {
        if(FileBusy) return;
        // Meals.Undo reverses the last feeding; every pet confirms it.
        try{Meals.Undo();foreach(var p in pets)p.Say("되돌렸어요",2);}
        catch(Exception e){System.Windows.MessageBox.Show(e.Message,"되돌리기");}
    }

    /// <summary>
    /// Errors are ignored per friend so one failing folder does not keep the others hidden.
    /// </summary>
    private void RestoreIcons()
    {
        foreach(var f in Settings.Friends)
            if(f.HideIcon) try{Store.SetHidden(f,false);}catch{}
    }

    public async void Quit()
    {
        if(FileBusy)
        {
            System.Windows.MessageBox.Show("파일을 정리하고 있어요. 완료 후 종료해 주세요.",
                "파일냠냠");
            return;
        }
        // FileBusy blocks other actions while settings flush; if the flush fails the app keeps
        // running.
        FileBusy=true;
        try { Save(); await SettingsSaver.FlushAsync(); RestoreIcons(); Shutdown(); }
        catch (Exception error) { System.Windows.MessageBox.Show($"설정을 저장하지 못해 종료를 잠시 보류했어요.\n{error.Message}","파일냠냠"); }
        finally { FileBusy=false; }
    }

    public async void RegisterShell()
    {
        try
        {
            // Settings are flushed first because RegisterShellAt reads the friend list from disk.
            Save();
            await SettingsSaver.FlushAsync();
            RegisterShellAt(LauncherPath());
        }
        catch(Exception e)
        {
            System.Windows.MessageBox.Show("우클릭 메뉴를 등록하지 못했어요.\n"+e.Message,"파일냠냠");
        }
    }

    public bool StartupEnabled
    {
        get
        {
            try { using var k=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return k?.GetValue("FileNyamNyam")!=null; }
            catch { return false; }
        }
    }

    public void SetStartup(bool enabled)
    {
        using var k=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // Startup launches use --background, so they skip shell registration and the hint balloon.
        if(enabled) k.SetValue("FileNyamNyam",$"\"{LauncherPath()}\" --background");
        else k.DeleteValue("FileNyamNyam",false);
    }

    /// <summary>
    /// Checks the feed, downloads a newer release and prepares applyReadyUpdate. Manual checks show
    /// every result in message boxes; automatic ones only update the menu and show a balloon when
    /// an update is ready.
    /// </summary>
    public async Task CheckUpdates(bool manual)
    {
        if (checking)
        {
            return;
        }
        if (applyReadyUpdate is not null)
        {
            await applyReadyUpdate();
            return;
        }
        // Only absolute https feed addresses are used.
        if (!Uri.TryCreate(Settings.UpdateFeed, UriKind.Absolute, out var feed) || feed.Scheme != "https")
        {
            UpdateMenu("업데이트 서버 설정 필요");
            if (manual) System.Windows.MessageBox.Show("시험 버전입니다. 배포용 업데이트 서버가 아직 연결되지 않았어요.", "파일냠냠");
            return;
        }
        checking = true;
        UpdateMenu("업데이트 확인 중…");
        try
        {
            var updater = new UpdateManager(feed.AbsoluteUri);
            if (!updater.IsInstalled)
            {
                UpdateMenu("업데이트 확인 · 설치 버전 필요");
                if (manual) System.Windows.MessageBox.Show("업데이트는 설치 버전에서 사용할 수 있어요.");
                return;
            }
            var update = await updater.CheckForUpdatesAsync();
            if (update is null || (Version.TryParse(update.TargetFullRelease.Version.ToString(),
                out var parsed) && parsed <= typeof(App).Assembly.GetName().Version))
            {
                UpdateMenu($"최신 버전 · v{typeof(App).Assembly.GetName().Version!.ToString(3)} · 다시 확인");
                if (manual) System.Windows.MessageBox.Show("최신 버전이에요.");
                return;
            }
            UpdateMenu($"v{update.TargetFullRelease.Version} 다운로드 중…");
            await updater.DownloadUpdatesAsync(update);
            while (FileBusy) await Task.Delay(500);
            applyReadyUpdate = async () =>
            {
                if (FileBusy)
                {
                    System.Windows.MessageBox.Show("파일 정리가 끝난 뒤 다시 눌러 주세요.", "파일냠냠");
                    return;
                }
                // Asks before restarting; declining keeps the update ready for the next menu
                // click.
                if (System.Windows.MessageBox.Show(
                        $"새 버전이 준비됐어요. 현재 v{typeof(App).Assembly.GetName().Version!.ToString(3)}에서 v{update.TargetFullRelease.Version}로 다시 시작해 설치할까요?",
                        "파일냠냠", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                await ApplyUpdate(updater, update);
            };
            UpdateMenu($"v{update.TargetFullRelease.Version} 다운로드 완료 · 설치하기");
            SetUpdateParade(true);
            if (manual) await applyReadyUpdate();
            else tray?.ShowBalloonTip(6000,"새 버전이 준비됐어요",
                "트레이 메뉴에서 ‘새 버전 준비됨’을 눌러 업데이트하세요.",System.Windows.Forms.ToolTipIcon.Info);
        }
        catch (Exception error)
        {
            UpdateMenu("업데이트 확인 실패 · 다시 시도");
            if (manual) System.Windows.MessageBox.Show("업데이트를 확인하지 못했어요.\n" + error.Message, "파일냠냠");
        }
        finally
        {
            checking = false;
            if (updateMenu is not null) updateMenu.Enabled = true;
        }
    }

    /// <summary>
    /// Installs a downloaded update: flushes settings, stops helper processes, refuses while other
    /// processes use the install folder, records a receipt, hands off to Velopack and shuts down,
    /// which lets the update run.
    /// </summary>
    private async Task ApplyUpdate(UpdateManager updater, UpdateInfo update, string[]? restartArgs = null)
    {
        FileBusy = true;
        try
        {
            SetUpdateParade(false);
            applyReadyUpdate = null;
            UpdateMenu($"v{update.TargetFullRelease.Version} 설치 중 · 다시 시작합니다");
            Save();
            await SettingsSaver.FlushAsync();
            // Release every friend/native/helper before Velopack swaps folders.
            await StopBackgroundProcesses();
            // The current directory is moved off the install folder so it does not block the swap.
            Environment.CurrentDirectory = Store.Root;
            var activity = await UpdateGuard.Check(Path.GetDirectoryName(RuntimePaths.Executable)!);
            if (activity.Count > 0)
                throw new IOException("설치를 잠시 보류했어요. 설치 폴더를 사용 중인 "
                    + string.Join(", ", activity.Select(p => p.Name))
                    + "의 작업을 마치고 종료한 뒤 다시 눌러 주세요. 기존 버전과 파일은 그대로예요.");
            UpdateReceipt.Begin(update.TargetFullRelease.Version.ToString());
            // Velopack waits for this process to exit, applies the release and restarts with the
            // given arguments, by default --background with the target version for the success
            // balloon.
            updater.WaitExitThenApplyUpdates(update.TargetFullRelease, false, true,
                restartArgs ?? ["--background", "--updated-to", update.TargetFullRelease.Version.ToString()]);
            // Hidden folders are shown before exit, since the new build hides them again on start.
            RestoreIcons();
            Shutdown();
        }
        catch (Exception error)
        {
            UpdateMenu("설치 실패 · 다시 시도");
            SetUpdateParade(false);
            // Restarts what StopBackgroundProcesses stopped so the running version keeps working.
            NativeMenuHost.Resume();
            try { if (watchdog is null || watchdog.HasExited) StartWatchdog(); }
            catch { }
            // Smoke mode rethrows so RunUpdateSmoke logs FAIL.
            if (IsUpdateSmoke) throw;
            System.Windows.MessageBox.Show("업데이트를 적용하지 못했어요. 앱은 그대로 실행 중이에요.\n" + error.Message, "파일냠냠");
        }
        finally { FileBusy = false; }
    }
}
