/*
 * Runs one desktop folder friend in a borderless, transparent window. It animates the character,
 * wanders across the work areas, reacts to clicks, drags and menus, and moves files dropped on it
 * into its folder. A DispatcherTimer calls Tick, which picks one Motion from a priority chain of
 * flags and deadlines, drives the persistent speech lines and steps the walk through TryPlace
 * collision checks. The mouse handlers set pressed and dragging and then hand off to FinishDrag
 * and SettleAfterDrag, which ease the window into free space. Counters for speech, placement, drag
 * and social tokens let async continuations see that newer work has replaced them and stop.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace FileNyamNyam;

public sealed class FriendWindow : Window
{
    readonly App app;
    /// <summary>
    /// Tick rewrites this interval on every frame: 125 ms while walking or sleeping, 33 ms for
    /// every other motion.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(125) };
    readonly Random random = new();
    readonly Grid root = new();
    readonly TextBlock label = new()
    {
        FontSize = 10,
        FontWeight = FontWeights.Bold,
        TextAlignment = TextAlignment.Center
    };
    readonly Border bubble = new()
    {
        Background = new SolidColorBrush(Color.FromArgb(230, 255, 250, 235)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(236, 183, 92)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(6, 2, 6, 3),
        Visibility = Visibility.Hidden
    };
    readonly RotateTransform rotate = new();
    readonly TranslateTransform bob = new();
    readonly Viewbox art;
    /// <summary>
    /// Replaced whenever ChangeCharacter runs, so it is not readonly.
    /// </summary>
    CharacterMotion animation;
    /// <summary>
    /// Set 1.8 s ahead after a successful meal; until then Tick shows Eat and does not walk.
    /// </summary>
    DateTime chewUntil = DateTime.MinValue;
    bool opening;
    bool feedCancelled;
    /// <summary>
    /// True while the bubble holds a Tick-driven line (ready or protect) rather than a timed Say
    /// line. Say, CancelMealHover and Tick clear it.
    /// </summary>
    bool readySpeech;
    /// <summary>
    /// Bumped by every bubble change. A Say timer hides the bubble only if its captured value is
    /// still current, so a newer line is not cut short.
    /// </summary>
    int speechGeneration;
    DateTime socialUntil = DateTime.MinValue;
    DateTime nextSocial = DateTime.MinValue;
    Motion socialMotion;
    /// <summary>
    /// Bumped by ReserveEncounter, BeginSocial and CancelSocial. A holder of an older token (a
    /// delayed BeginSocial or an encounter reservation) sees the mismatch and does nothing.
    /// </summary>
    int socialToken;
    /// <summary>
    /// Records speechGeneration when the social line was shown, so CancelSocial hides the bubble
    /// only if nothing has spoken since.
    /// </summary>
    int socialCaptionToken;
    bool socialCaption;
    readonly ClickSequence clicks = new();
    SpeechWindow? speech;
    bool menuOpen;
    DateTime nextTalk;
    DateTime nextRest;
    DateTime restUntil = DateTime.MinValue;
    Vector heading = new(1, 0);
    readonly Ellipse mouth = new()
    {
        Width = 12,
        Height = 12,
        Fill = new SolidColorBrush(Color.FromArgb(140, 33, 211, 150)),
        Stroke = new SolidColorBrush(Color.FromRgb(20, 184, 166)),
        StrokeThickness = 3,
        Visibility = Visibility.Hidden
    };
    Point? destination;
    Vector dragOffset;
    Point down;
    bool dragging;
    bool pressed;
    bool hoverFriend;
    bool hoverMeal;
    bool settling;
    /// <summary>
    /// Bumped by Down, FinishDrag and SettleAfterDrag. Each async movement loop compares it with
    /// the value it captured and quits once it has changed.
    /// </summary>
    int placementGeneration;
    /// <summary>
    /// Bumped by EnterMeal and CancelMealHover so that a slow validation result from an earlier
    /// drag is thrown away.
    /// </summary>
    int dragGeneration;
    bool dragCanEat;
    int clickStreak;
    DateTime lastClick = DateTime.MinValue;
    double phase;
    DateTime reactUntil = DateTime.MinValue;
    DateTime followUntil = DateTime.MinValue;
    /// <summary>
    /// Stopwatch timestamp of the previous Tick. Zero means no frame has run yet.
    /// </summary>
    long lastFrame;
    /// <summary>
    /// Last Desktop.InputVersion seen; any change counts as new external input in UpdatePauseCue.
    /// </summary>
    long seenInput;
    bool announcing;
    DateTime surprisedAt = DateTime.MinValue;
    DateTime surprisedUntil = DateTime.MinValue;
    /// <summary>
    /// Kept for edge detection, so only the frame where input pausing starts triggers a surprise.
    /// </summary>
    bool wasInputPaused;

    public bool Sleeping { get; private set; }
    DateTime nextSleep;
    public event EventHandler? SleepingChanged;

    /// <summary>
    /// Refuses while eating, being dragged or during the update parade. It enlarges the window to
    /// 128×140 for the sleep art and drops the label to match, then ends social, meal hover, bubble
    /// and walk target. SleepingChanged fires only on an actual transition.
    /// </summary>
    public void GoToSleep()
    {
        if (Busy || BeingDragged || app.UpdateParade) return;
        var changed = !Sleeping;
        Sleeping = true;
        Width = 128;
        Height = 140;
        label.Margin = new Thickness(0, 112, 0, 0);
        CancelSocial();
        CancelMealHover();
        HideBubble();
        destination = null;
        if (changed) SleepingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Restores the 76×100 awake size and the label position. Every call pushes the next sleep
    /// check five minutes out, so any click, menu or meal postpones sleep. It also clears the
    /// surprise cue so a stale surprise does not play on waking.
    /// </summary>
    public void Wake()
    {
        var changed = Sleeping;
        Sleeping = false;
        Width = 76;
        Height = 100;
        label.Margin = new Thickness(0, 72, 0, 0);
        nextSleep = DateTime.UtcNow.AddMinutes(5);
        surprisedAt = surprisedUntil = DateTime.MinValue;
        if (changed) SleepingChanged?.Invoke(this, EventArgs.Empty);
    }

    void CheckSleep(DateTime now)
    {
        // When a blocking condition holds, nextSleep is left unchanged, so the check retries on
        // every frame until the friend is idle.
        if (now < nextSleep || Sleeping || app.UpdateParade) return;
        if (Busy || pressed || dragging || menuOpen || hoverMeal || now < socialUntil || Desktop.Dragging)
            return;
        // Once idle after five minutes, random.Next(10) == 0 gives a one-in-ten chance; a miss
        // waits another five minutes.
        nextSleep = now.AddMinutes(5);
        if (random.Next(10) == 0) GoToSleep();
    }

    /// <summary>
    /// Say is muted during the update parade unless announcing is set. The finally clears the flag
    /// even if Say throws.
    /// </summary>
    public void Announce(string line, double seconds)
    {
        announcing = true;
        try { Say(line, seconds); }
        finally { announcing = false; }
    }

    /// <summary>
    /// Bumping the generation turns any pending Say hide timer into a no-op.
    /// </summary>
    public void ClearParadeSpeech() { speechGeneration++; readySpeech = false; HideBubble(); }

    /// <summary>
    /// Checks four things: sleep survives an external-input surprise cue and a Tick (Tick returns
    /// early while sleeping), Say does not wake the friend, and Wake works.
    /// </summary>
    internal void VerifySleep()
    {
        GoToSleep();
        if (!Sleeping) throw new Exception("Manual sleep failed");
        UpdatePauseCue(true, 1, DateTime.UtcNow);
        Tick();
        if (!Sleeping || CurrentMotion != Motion.Sleep)
            throw new Exception("External input woke sleeper");
        Say("으응… 조금만 더…", 2);
        if (!Sleeping) throw new Exception("Sleep interaction woke friend");
        Wake();
        if (Sleeping) throw new Exception("Direct wake failed");
    }

    public FriendWindow(App app, Friend model)
    {
        Model = model;
        this.app = app;
        Title = "책상친구 · " + Path.GetFileName(model.Folder);
        Width = 76;
        Height = 100;
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = false;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        AllowDrop = true;
        art = new Viewbox();
        Content = root;
        // Later children draw on top, so the mouth and the label overlay the art, and the
        // in-window bubble sits underneath.
        root.Children.Add(bubble);
        root.Children.Add(art);
        root.Children.Add(mouth);
        root.Children.Add(label);
        bubble.HorizontalAlignment = HorizontalAlignment.Center;
        bubble.VerticalAlignment = VerticalAlignment.Top;
        bubble.Margin = new Thickness(0, 40, 0, 0);
        art.Width = 76;
        art.Height = 100;
        art.Stretch = Stretch.Fill;
        // The pivot sits near the feet (82% of the height), so rotation sways from the bottom.
        art.RenderTransformOrigin = new Point(.5, .82);
        art.RenderTransform = new TransformGroup { Children = { rotate, bob } };
        animation = new CharacterMotion(art, model.Character);
        mouth.HorizontalAlignment = HorizontalAlignment.Center;
        mouth.VerticalAlignment = VerticalAlignment.Top;
        mouth.Margin = new Thickness(0, 72, 0, 0);
        label.Margin = new Thickness(0, 72, 0, 0);
        label.Text = Path.GetFileName(model.Folder);
        DesktopCaption.Apply(label);
        DragEnter += EnterMeal;
        DragOver += OverMeal;
        Drop += Eat;
        DragLeave += (_, _) => CancelMealHover();
        MouseLeftButtonDown += Down;
        MouseMove += Drag;
        MouseLeftButtonUp += Up;
        // Waking comes first. A second right-click while the menu is open is ignored. Resetting
        // clicks stops a right-click from being paired into a left double-click.
        MouseRightButtonDown += async (_, e) =>
        {
            e.Handled = true;
            Wake();
            if (menuOpen) return;
            clicks.Reset();
            menuOpen = true;
            try
            {
                var choice = await NativeMenuHost.Show(Model.Folder,
                    editing => { if (editing) Hide(); else if (IsLoaded) Show(); });
                LastMenuPreparationMs = choice.PreparationMs;
                if (choice.Folder is { } folder)
                {
                    Model.Folder = folder;
                    label.Text = Path.GetFileName(folder);
                    Title = "책상친구 · " + label.Text;
                    app.Save();
                }
                // Restore and Deleted both remove this friend through the app; the IsLoaded check
                // skips a window that has already closed.
                if ((choice.Restore || choice.Deleted) && IsLoaded) app.Remove(Model);
            }
            catch (Exception error)
            {
                MessageBox.Show("폴더 메뉴를 열지 못했어요.\n" + error.Message, "파일냠냠");
            }
            finally
            {
                menuOpen = false;
                // Restarting the frame clock keeps the time spent in the menu from arriving in
                // Tick as one huge frame delta.
                lastFrame = Stopwatch.GetTimestamp();
            }
        };
        // Desktop.Attach runs at SourceInitialized because the window handle exists from that
        // point. Loaded then places the window at the saved position and starts the timer.
        SourceInitialized += (_, _) => Desktop.Attach(this);
        Loaded += (_, _) => { Desktop.Place(this, Model.X, Model.Y); timer.Start(); NativeMenuHost.PrewarmFirst(Model.Folder); };
        MouseEnter += (_, _) => NativeMenuHost.Prewarm(Model.Folder);
        Closed += (_, _) => { timer.Stop(); speech?.Close(); };
        timer.Tick += (_, _) => Tick();
        MouseLeave += (_, _) =>
        {
            // A press that leaves the window ends here without FinishDrag, so no settling or
            // encounter check runs; the current position is just saved.
            if (pressed) { pressed = dragging = false; app.Save(); }
        };
    }

    public Friend Model { get; }
    public bool Busy { get; private set; }
    /// <summary>
    /// The collision box is 54×74, offset 11 px right inside the 76×100 window. For example, Model
    /// at (100, 200) gives Bounds (111, 200, 54, 74).
    /// </summary>
    public static Size CollisionSize => new(54, 74);
    public static Vector CollisionOffset => new(11, 0);
    public Rect Bounds => new(new Point(Model.X, Model.Y) + CollisionOffset, CollisionSize);

    /// <summary>
    /// Shifts a work area by the collision offset and shrinks it by the window-minus-box margin
    /// (22×26 while awake). A box that fits inside the result therefore means the whole window
    /// fits. Example: a 1920×1080 area at the origin becomes (11, 0, 1898, 1054); sizes never go
    /// below zero.
    /// </summary>
    Rect CollisionArea(Rect area) =>
        new(area.Left + CollisionOffset.X, area.Top + CollisionOffset.Y,
            Math.Max(0, area.Width - (Width - CollisionSize.Width)),
            Math.Max(0, area.Height - (Height - CollisionSize.Height)));
    public bool HasSpace { get; private set; } = true;
    public bool Transitioning { get; set; }
    public double MaxFrameGapMs { get; private set; }
    public double LastMenuPreparationMs { get; private set; }
    public long DragPausedFrames { get; private set; }
    public bool BeingDragged => dragging;
    public Motion CurrentMotion { get; private set; } = Motion.Walk;
    /// <summary>
    /// CanSocial also requires being awake, the nextSocial cooldown having passed and walking;
    /// CanDropSocial skips those three conditions.
    /// </summary>
    public bool CanSocial => !Sleeping && IsVisible && HasSpace && !Transitioning &&
        !settling && !Busy && !pressed && !menuOpen && !hoverMeal &&
        DateTime.UtcNow >= socialUntil && DateTime.UtcNow >= nextSocial &&
        CurrentMotion == Motion.Walk;
    public bool CanDropSocial => IsVisible && HasSpace && !Transitioning && !settling &&
        !Busy && !pressed && !menuOpen && !hoverMeal && DateTime.UtcNow >= socialUntil;

    /// <summary>
    /// Rebuilds the animator for the model's current character and shows Rest at phase 0, so the
    /// new art appears at once.
    /// </summary>
    public void ChangeCharacter()
    {
        animation = new CharacterMotion(art, Model.Character);
        animation.Show(Motion.Rest, 0, null);
    }

    /// <summary>
    /// The opening flag drops repeated double-clicks while a launch is still running. The launch
    /// runs on a pool thread, and its errors go to a message box.
    /// </summary>
    public async void OpenFolder()
    {
        if (opening) return;
        opening = true;
        try { await Task.Run(() => FolderLauncher.Open(Model.Folder)); }
        catch (Exception error) { MessageBox.Show("폴더를 열지 못했어요.\n" + error.Message, "파일냠냠"); }
        finally { opening = false; }
    }

    void Down(object? sender, MouseButtonEventArgs e)
    {
        Wake();
        // Bumping placementGeneration stops any running settle or encounter glide so the grab
        // takes over.
        placementGeneration++;
        settling = false;
        CancelSocial();
        var cursor = Desktop.Cursor();
        var size = System.Windows.Forms.SystemInformation.DoubleClickSize;
        // Uses the system double-click time and size. A second click within them opens the folder
        // instead of starting a press.
        if (clicks.TakeDouble(cursor, Environment.TickCount64,
                System.Windows.Forms.SystemInformation.DoubleClickTime, new Size(size.Width, size.Height)))
        {
            pressed = false;
            ReleaseMouseCapture();
            e.Handled = true;
            OpenFolder();
            return;
        }
        pressed = true;
        dragging = false;
        down = cursor;
        // Keeps the cursor's offset from the window origin, so the window does not jump to the
        // cursor during a drag.
        dragOffset = down - new Point(Model.X, Model.Y);
        CaptureMouse();
        e.Handled = true;
    }

    void Drag(object? sender, MouseEventArgs e)
    {
        if (!pressed || Busy) return;
        var cursor = Desktop.Cursor();
        // Movement must first exceed 5 px from the press point. Once dragging is set, it stays set
        // until release, even if the cursor comes back near that point.
        if ((cursor - down).Length > 5) dragging = true;
        if (!dragging) return;
        var position = cursor - dragOffset;
        Model.X = position.X;
        Model.Y = position.Y;
        Desktop.Place(this, position.X, position.Y);
        destination = null;
    }

    void Up(object? sender, MouseButtonEventArgs e)
    {
        if (!pressed) return;
        var wasDragging = dragging;
        pressed = dragging = false;
        ReleaseMouseCapture();
        // A drag release resets the click sequence so it cannot count toward a double-click, then
        // starts FinishDrag without awaiting it. A plain click is recorded for double-click
        // detection, reacted to and saved.
        if (wasDragging) { clicks.Reset(); _ = FinishDrag(); }
        else { clicks.Complete(Desktop.Cursor(), Environment.TickCount64); ReactToClick(); app.Save(); }
    }

    /// <summary>
    /// Pauses 180 ms, then lets the app try a drop encounter. If that ate something, it holds still
    /// for 4.2 s before SettleAfterDrag. Each await rechecks the generation, so a new press
    /// abandons the sequence.
    /// </summary>
    async Task FinishDrag()
    {
        var generation = ++placementGeneration;
        settling = true;
        try
        {
            await Task.Delay(180);
            if (generation != placementGeneration || !IsLoaded) return;
            // settling is cleared before the encounter because CanDropSocial requires it to be
            // false.
            settling = false;
            var ate = await app.TryDropEncounter(this);
            if (generation != placementGeneration || !IsLoaded) return;
            if (ate)
            {
                settling = true;
                await Task.Delay(4_200);
                if (generation != placementGeneration || !IsLoaded) return;
            }
            settling = false;
            await SettleAfterDrag();
        }
        finally { if (generation == placementGeneration) settling = false; }
    }

    async Task SettleAfterDrag()
    {
        // Takes its own generation, so a later press or settle cancels this glide.
        var generation = ++placementGeneration;
        settling = true;
        var start = new Point(Model.X, Model.Y);
        var size = CollisionSize;
        // Obstacles and work areas are copied on the UI thread before Task.Run, so the background
        // search reads only the snapshots.
        var obstacles = app.Obstacles(this).ToArray();
        var areas = Desktop.WorkAreas.Select(CollisionArea).ToArray();
        try
        {
            var free = await Task.Run(() =>
            {
                // Tries the nearest work area first, by squared distance from the start to the
                // closest point of each area. An area containing the start scores zero.
                foreach (var area in areas.OrderBy(a => (new Point(Math.Clamp(start.X, a.Left, a.Right),
                    Math.Clamp(start.Y, a.Top, a.Bottom)) - start).LengthSquared))
                    if (Navigation.FindFree(start + CollisionOffset, size, obstacles, area) is { } point)
                        return point - CollisionOffset;
                return (Point?)null;
            });
            if (generation != placementGeneration || !IsLoaded) return;
            if (free is { } destination)
            {
                var clock = Stopwatch.StartNew();
                var delta = destination - start;
                // 1.5 ms per pixel, clamped to 120–260 ms. For example, 50 px takes 120 ms, 100 px
                // takes 150 ms and 300 px takes 260 ms.
                var duration = Math.Clamp(delta.Length * 1.5, 120, 260);
                while (clock.Elapsed.TotalMilliseconds < duration)
                {
                    if (generation != placementGeneration || !IsLoaded) return;
                    var linear = Math.Clamp(clock.Elapsed.TotalMilliseconds / duration, 0, 1);
                    // Cubic ease-out, fast at first and then slowing: at linear 0.5, eased is
                    // 0.875.
                    var eased = 1 - Math.Pow(1 - linear, 3);
                    var value = start + (destination - start) * eased;
                    Model.X = value.X;
                    Model.Y = value.Y;
                    Desktop.Place(this, value.X, value.Y);
                    await Task.Delay(16);
                }
                // The loop stops short of t = 1, so the final position is set exactly here.
                Model.X = destination.X;
                Model.Y = destination.Y;
                Desktop.Place(this, destination.X, destination.Y);
                HasSpace = true;
            }
            else
            {
                // With no free spot in any area, the friend is hidden and HasSpace blocks walking
                // and socials until EnsureFree finds room.
                HasSpace = false;
                Hide();
                await Task.Run(() => Store.SetHidden(Model, false));
            }
            app.Save();
        }
        finally { if (generation == placementGeneration) settling = false; }
    }

    /// <summary>
    /// Ends any current social, holds the friend in Surprised for 2 s and returns a fresh token.
    /// HasEncounterReservation accepts that token only while the window lasts and the friend is
    /// idle and visible.
    /// </summary>
    public int ReserveEncounter()
    {
        CancelSocial();
        socialUntil = DateTime.UtcNow.AddSeconds(2);
        socialMotion = Motion.Surprised;
        return ++socialToken;
    }

    public bool HasEncounterReservation(int token) => socialToken == token &&
        DateTime.UtcNow < socialUntil && !pressed && !Busy && !menuOpen && IsVisible;

    public void ReleaseEncounterReservation(int token)
    {
        // A stale token leaves a newer social untouched.
        if (socialToken == token) CancelSocial();
    }

    /// <summary>
    /// Glides to the target over 240 ms with the same cubic ease as SettleAfterDrag. It captures
    /// the generation without bumping it, so a press or a new settle aborts it with false, and so
    /// does hiding. settling keeps Tick from walking during the glide.
    /// </summary>
    public async Task<bool> MoveForEncounter(Point target)
    {
        var generation = placementGeneration;
        settling = true;
        var start = new Point(Model.X, Model.Y);
        var clock = Stopwatch.StartNew();
        try
        {
            while (clock.Elapsed.TotalMilliseconds < 240)
            {
                if (generation != placementGeneration || !IsLoaded || !IsVisible)
                    return false;
                var linear = Math.Clamp(clock.Elapsed.TotalMilliseconds / 240, 0, 1);
                var value = start + (target - start) * (1 - Math.Pow(1 - linear, 3));
                Model.X = value.X;
                Model.Y = value.Y;
                Desktop.Place(this, value.X, value.Y);
                await Task.Delay(16);
            }
            if (generation != placementGeneration || !IsLoaded) return false;
            Model.X = target.X;
            Model.Y = target.Y;
            Desktop.Place(this, target.X, target.Y);
            return true;
        }
        finally { if (generation == placementGeneration) settling = false; }
    }

    /// <summary>
    /// Bumping dragGeneration discards any pending EnterMeal validation. Only the persistent ready
    /// line is hidden; a timed Say bubble is left to expire.
    /// </summary>
    void CancelMealHover()
    {
        hoverMeal = hoverFriend = dragCanEat = false;
        mouth.Visibility = Visibility.Collapsed;
        dragGeneration++;
        if (readySpeech)
        {
            readySpeech = false;
            speechGeneration++;
            HideBubble();
        }
    }

    /// <summary>
    /// Polled by Tick. Releasing all buttons ends the hover and re-arms feeding for the next drag.
    /// Pressing Escape with a button held cancels feeding for the rest of this drag, because
    /// feedCancelled blocks Ready.
    /// </summary>
    void UpdateMealContact(bool buttonsDown, bool escapeDown)
    {
        if (!buttonsDown) feedCancelled = false;
        if (!buttonsDown && hoverMeal) CancelMealHover();
        else if (buttonsDown && escapeDown) { feedCancelled = true; CancelMealHover(); }
    }

    /// <summary>
    /// Besides the hover resets, it checks three things: a registered friend's folder and its
    /// parent both count as friend payload, a window drag without files is not food, and seven
    /// quick clicks reach the top streak line.
    /// </summary>
    internal void VerifyInteractionReset()
    {
        hoverMeal = dragCanEat = readySpeech = true;
        UpdateMealContact(false, false);
        if (hoverMeal || dragCanEat || readySpeech)
            throw new InvalidOperationException("Released drag kept feeding state");
        hoverMeal = dragCanEat = readySpeech = true;
        UpdateMealContact(true, true);
        if (hoverMeal || dragCanEat || readySpeech || !feedCancelled)
            throw new InvalidOperationException("Escape kept feeding state");
        UpdateMealContact(false, false);
        if (feedCancelled) throw new InvalidOperationException("Next drag still cancelled");

        app.Settings.Friends.Add(Model);
        if (!app.IsFriendPayload(new[] { Model.Folder }) ||
            !app.IsFriendPayload(new[] { Path.GetDirectoryName(Model.Folder)! }))
            throw new InvalidOperationException("Friend folder not protected");
        app.Settings.Friends.Remove(Model);
        if (app.CanFeedDragged(Model))
            throw new InvalidOperationException("Window drag treated as food without payload");
        for (var i = 0; i < 7; i++) ReactToClick();
        if (clickStreak != 7 || ((TextBlock)bubble.Child).Text != "이제 빨리 일이나 해!")
            throw new InvalidOperationException("Repeated click response missing");
    }

    void ReactToClick()
    {
        CancelSocial();
        var now = DateTime.UtcNow;
        // Each click within 3 s of the previous one extends the streak, and a longer gap restarts
        // it at 1. For example, clicks at 0, 2 and 4 s give 1, 2, 3, and the third shows the
        // streak-3 line. From 5 the motion turns Angry and the reaction lasts 2.5 s.
        clickStreak = (now - lastClick).TotalSeconds <= 3 ? clickStreak + 1 : 1;
        lastClick = now;
        reactUntil = now.AddSeconds(clickStreak >= 5 ? 2.5 : 1.3);
        // For three seconds Tick steers toward the cursor when it is within 380 px.
        followUntil = now.AddSeconds(3);
        Say(clickStreak >= 7 ? "이제 빨리 일이나 해!" :
            clickStreak >= 5 ? "그만 콕콕! 일해야지!" :
            clickStreak >= 3 ? "간지러워~!" :
            new[] { "헤헤, 좋아!", "나 불렀어?", "같이 놀자!" }[random.Next(3)],
            clickStreak >= 5 ? 2.5 : 1.5);
    }

    void CancelSocial()
    {
        // MinValue marks that no social is active, so repeated cancels are no-ops.
        if (socialUntil == DateTime.MinValue) return;
        socialUntil = DateTime.MinValue;
        socialToken++;
        // Hides the social line only if no later speech has replaced it.
        if (socialCaption && speechGeneration == socialCaptionToken) HideBubble();
        socialCaption = false;
    }

    /// <summary>
    /// Opens a 4 s social window with Angry for a quarrel or React otherwise, faces the other
    /// friend, and sets a 25–40 s cooldown (Next excludes its upper bound). Idle talk is pushed to
    /// 12–20 s after the window ends. After the delay it speaks only if the token is unchanged, the
    /// window is still open and nobody is interacting.
    /// </summary>
    public async void BeginSocial(FriendWindow other, bool quarrel, string line, int delay)
    {
        var token = ++socialToken;
        socialUntil = DateTime.UtcNow.AddSeconds(4);
        nextSocial = DateTime.UtcNow.AddSeconds(random.Next(25, 41));
        socialMotion = quarrel ? Motion.Angry : Motion.React;
        destination = null;
        nextTalk = socialUntil.AddSeconds(random.Next(12, 21));
        animation.FaceLeft(other.Model.X < Model.X);
        if (delay > 0) await Task.Delay(delay);
        if (token != socialToken || DateTime.UtcNow >= socialUntil || Desktop.Dragging ||
            Busy || pressed || !IsVisible) return;
        Say(line, 2.7);
        socialCaption = true;
        socialCaptionToken = speechGeneration;
    }

    /// <summary>
    /// Hides both the in-window bubble and the separate speech window.
    /// </summary>
    void HideBubble() { bubble.Visibility = Visibility.Collapsed; speech?.Hide(); }
    void ShowBubble(string text)
    {
        bubble.Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(105, 84, 66)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        bubble.Visibility = Visibility.Visible;
        if (IsLoaded)
        {
            // The separate speech window is created lazily on the first bubble after load and is
            // positioned over this friend on every show.
            speech ??= new SpeechWindow(bubble);
            speech.Show();
            speech.Follow(this);
        }
    }

    /// <summary>
    /// Each call takes a new generation and starts its own one-shot timer. If a second line starts
    /// 1 s into a 2 s line, the first timer sees a stale generation and leaves the second line up.
    /// </summary>
    public void Say(string text, double seconds = 2)
    {
        if (app.UpdateParade && !announcing) return;
        readySpeech = false;
        var generation = ++speechGeneration;
        ShowBubble(text);
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        t.Tick += (_, _) => { t.Stop(); if (generation == speechGeneration) HideBubble(); };
        t.Start();
    }

    bool TryPlace(Point p)
    {
        // Refuses until the app's navigation is ready. Otherwise the collision box at p must be
        // free, by app.IsFree, within at least one shrunk work area.
        if (!app.NavigationReady || !Desktop.WorkAreas.Any(a =>
            app.IsFree(this, new Rect(p + CollisionOffset, CollisionSize),
                CollisionArea(a))))
            return false;
        Model.X = p.X; Model.Y = p.Y; Desktop.Place(this, p.X, p.Y); return true;
    }

    /// <summary>
    /// Skipped while eating, dragging or settling. If the current spot is free in any area, the
    /// friend is shown and placed where it is. Otherwise the nearest area with room wins, and with
    /// none the friend is hidden. Unlike SettleAfterDrag, it runs synchronously and does not save.
    /// </summary>
    public void EnsureFree()
    {
        if (Busy || dragging || settling) return;
        var origin = new Point(Model.X, Model.Y);
        var size = CollisionSize;
        var obstacles = app.Obstacles(this).ToArray();
        if (Desktop.WorkAreas.Any(a => Navigation.IsFree(new Rect(origin + CollisionOffset,
                size), obstacles, CollisionArea(a))))
        {
            HasSpace = true;
            Visibility = Visibility.Visible;
            Desktop.Place(this, origin.X, origin.Y);
            return;
        }
        Point? free = null;
        foreach (var area in Desktop.WorkAreas.OrderBy(a =>
        {
            var inside = new Point(Math.Clamp(origin.X, a.Left, a.Right),
                Math.Clamp(origin.Y, a.Top, a.Bottom));
            return (inside - origin).LengthSquared;
        }))
        {
            if (Navigation.FindFree(origin + CollisionOffset, size, obstacles, CollisionArea(area)) is { } found)
            {
                free = found - CollisionOffset;
                break;
            }
        }
        HasSpace = free != null;
        if (free is { } point) TryPlace(point);
        Visibility = HasSpace ? Visibility.Visible : Visibility.Hidden;
    }

    void UpdatePauseCue(bool inputPaused, long input, DateTime now)
    {
        // Starts a 650 ms surprise when external input changes while the friend itself is not
        // pressed, or when input pausing begins. A held button leaves the version unchanged, so
        // the cue does not restart every frame.
        if ((input != seenInput && !pressed && !dragging) ||
            (inputPaused && !wasInputPaused))
        {
            surprisedAt = now;
            surprisedUntil = now.AddMilliseconds(650);
        }
        seenInput = input;
        wasInputPaused = inputPaused;
    }

    /// <summary>
    /// Covers four cases: a new external click starts the cue, a held input does not restart it,
    /// the cue ends after release, and a click on the friend itself does not trigger it.
    /// </summary>
    internal void VerifyPauseCue()
    {
        var now = DateTime.UtcNow;
        UpdatePauseCue(true, seenInput + 1, now);
        if (surprisedAt != now || surprisedUntil != now.AddMilliseconds(650))
            throw new InvalidOperationException(
                "External click did not start surprise cue");
        UpdatePauseCue(true, seenInput, now.AddMilliseconds(250));
        if (surprisedAt != now)
            throw new InvalidOperationException(
                "Held mouse restarted surprise every frame");
        UpdatePauseCue(false, seenInput, now.AddSeconds(1));
        if (surprisedUntil > now.AddSeconds(1))
            throw new InvalidOperationException(
                "Surprise persisted after input released");
        pressed = true;
        UpdatePauseCue(false, seenInput + 1, now.AddSeconds(2));
        pressed = false;
        if (surprisedAt != now)
            throw new InvalidOperationException(
                "Pet click was replaced by external surprise");
        surprisedAt = surprisedUntil = DateTime.MinValue;
    }

    void Tick()
    {
        var frameTime = Stopwatch.GetTimestamp();
        // The first frame assumes 16 ms because there is no previous timestamp.
        var deltaSeconds = lastFrame == 0 ? .016 :
            Stopwatch.GetElapsedTime(lastFrame, frameTime).TotalSeconds;
        // Records the worst gap between frames, ignoring transitions and open menus.
        if (lastFrame != 0 && !Transitioning && !menuOpen)
            MaxFrameGapMs = Math.Max(MaxFrameGapMs, deltaSeconds * 1000);
        lastFrame = frameTime;
        // Movement uses a delta capped at 50 ms, so a 1 s stall moves about 2 px instead of 39.
        // The phase still advances by the real elapsed time and wraps every hour.
        var delta = Math.Min(deltaSeconds, .05);
        phase = (phase + deltaSeconds) % 3600;
        var now = DateTime.UtcNow;
        if (speech?.IsVisible == true)
        {
            if (IsVisible) speech.Follow(this);
            else speech.Hide();
        }
        CheckSleep(now);
        // Sleep short-circuits everything else, including input cues, speech and walking.
        if (Sleeping)
        {
            CurrentMotion = Motion.Sleep;
            animation.Show(Motion.Sleep, phase, null);
            timer.Interval = TimeSpan.FromMilliseconds(125);
            return;
        }
        // During the parade, resting is cancelled and pushed back a minute on every frame.
        if (app.UpdateParade) { restUntil = now.AddSeconds(-1); nextRest = now.AddMinutes(1); }
        var cursorDragging = Desktop.Dragging;
        // Outside the parade, mouse buttons held anywhere but on this friend pause it, as do any
        // desktop drag and an open menu.
        var inputPaused = app.UpdateParade ? cursorDragging || menuOpen :
            (Desktop.MouseButtonsDown && !pressed && !dragging) || cursorDragging || menuOpen;
        UpdatePauseCue(inputPaused, Desktop.InputVersion, now);
        UpdateMealContact(Desktop.MouseButtonsDown, Desktop.EscapeDown);
        if (socialUntil != DateTime.MinValue &&
            (now >= socialUntil || cursorDragging || Busy || pressed || menuOpen ||
             hoverMeal || app.CanFeedDragged(Model)))
            CancelSocial();
        // A rest lasts 2–3 s, and the next one comes 5–10 s after it ends.
        if (now >= nextRest && !cursorDragging && !pressed && !Busy && !menuOpen)
        {
            restUntil = now.AddMilliseconds(random.Next(2000, 3001));
            nextRest = restUntil.AddSeconds(random.Next(5, 11));
        }

        var targetDragging = hoverFriend || app.DraggingFriend || app.FileFriendDrag;
        // The first matching rule wins. For example, a valid file hover gives Ready, but dragging
        // a friend's own folder gives Protect instead; surprise only applies once clicks and
        // socials have expired.
        var motion = dragging ? Motion.Held :
            Busy ? Motion.Eat :
            now < chewUntil ? Motion.Eat :
            !targetDragging && !feedCancelled &&
            ((hoverMeal && dragCanEat) || app.CanFeedDragged(Model)) ? Motion.Ready :
            targetDragging && !dragging ? Motion.Protect :
            now < reactUntil ? (clickStreak >= 5 ? Motion.Angry : Motion.React) :
            now < socialUntil ? socialMotion :
            inputPaused || (!app.UpdateParade && now < surprisedUntil) ? Motion.Surprised :
            !targetDragging && !pressed && now >= restUntil && HasSpace ? Motion.Rest :
            Motion.Walk;
        timer.Interval = TimeSpan.FromMilliseconds(
            motion == Motion.Walk ? 125 : 33);
        CurrentMotion = motion;
        // Surprised gets the time since the cue, capped at 0.62 s, so it plays once and holds; the
        // other motions loop on phase.
        animation.Show(motion, motion == Motion.Surprised
            ? Math.Clamp((now - surprisedAt).TotalSeconds, 0, .62) : phase, null);
        var speechText = app.UpdateParade ? null :
            targetDragging && !dragging ? "내 친구야! 놔줘~" :
            motion == Motion.Ready ? "먹여줘!" : null;
        if (speechText != null)
        {
            // The bubble is re-shown only when the line is new or has changed. The generation bump
            // keeps any pending Say timer from hiding it.
            if (!readySpeech || ((TextBlock)bubble.Child).Text != speechText)
            {
                ShowBubble(speechText);
                readySpeech = true;
                speechGeneration++;
            }
        }
        else if (readySpeech)
        {
            readySpeech = false;
            speechGeneration++;
            HideBubble();
        }

        if (motion is Motion.Ready or Motion.Protect)
        {
            var cursor = Desktop.Cursor();
            animation.FaceLeft(cursor.X < Model.X + Width / 2);
        }
        else if (motion == Motion.Walk) animation.FaceLeft(heading.X < 0);

        if (!app.UpdateParade && motion == Motion.Walk && now >= nextTalk)
        {
            Say(SeasonalLines.Idle(random));
            nextTalk = now.AddSeconds(random.Next(12, 21));
        }

        // While anything is dragged on the desktop, movement freezes and the paused frame is
        // counted.
        if (cursorDragging) { DragPausedFrames++; return; }

        if (!app.NavigationReady || !HasSpace || Transitioning || pressed || settling || Busy ||
            hoverMeal || menuOpen || (!app.UpdateParade && now < restUntil) ||
            now < chewUntil || now < reactUntil || now < socialUntil ||
            inputPaused || (!app.UpdateParade && now < surprisedUntil)) return;

        var position = new Point(Model.X, Model.Y);
        // After a click, a cursor within 380 px becomes the target, aimed so the window's centre
        // meets it.
        if (DateTime.UtcNow < followUntil)
        {
            var cursor = Desktop.Cursor();
            if ((cursor - position).Length < 380)
                destination = cursor - new Vector(Width / 2, Height / 2);
        }
        // A new wander target turns the heading by up to ±45° and lies 160–320 px away.
        if (destination == null || (destination.Value - position).Length < 4)
        {
            var turn = (random.NextDouble() - .5) * Math.PI / 2;
            heading = Turn(heading, turn);
            destination = position + heading * random.Next(160, 321);
        }

        var direction = destination.Value - position;
        if (direction.Length < .01) return;
        direction.Normalize();
        // 39 px per second, doubled during the parade; at a 0.125 s delta that is about 4.9 px per
        // step.
        var step = 39 * delta * (app.UpdateParade ? 2 : 1);
        if (TryPlace(position + direction * step)) { heading = direction; return; }
        // When the straight step is blocked, it tries wider turns, alternating sides, up to a full
        // reversal. The first free one becomes the heading with a new target; if all fail, the
        // next frame picks a fresh target.
        foreach (var angle in new[] { .35, -.35, .7, -.7, 1.1, -1.1,
                                      1.57, -1.57,
                                      2.1, -2.1, Math.PI })
        {
            var candidate = Turn(direction, angle);
            if (!TryPlace(position + candidate * step)) continue;
            heading = candidate;
            destination = position + candidate * random.Next(160, 321);
            return;
        }
        destination = null;
    }

    /// <summary>
    /// Standard 2D rotation; the result is renormalised so step lengths stay exact.
    /// </summary>
    static Vector Turn(Vector v, double angle)
    {
        var result = new Vector(
            v.X * Math.Cos(angle) - v.Y * Math.Sin(angle),
            v.X * Math.Sin(angle) + v.Y * Math.Cos(angle));
        result.Normalize();
        return result;
    }

    string[]? Dropped(DragEventArgs e) => e.Data.GetDataPresent(DataFormats.FileDrop)
        ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;

    /// <summary>
    /// Runs as async void on DragEnter. The effect stays None until the files have been checked.
    /// Validation runs on a pool thread and is applied only if the hover is still on and no newer
    /// drag has started. The mouth stays hidden while asleep.
    /// </summary>
    async void EnterMeal(object sender, DragEventArgs e)
    {
        hoverMeal = true;
        dragCanEat = false;
        destination = null;
        var generation = ++dragGeneration;
        var files = Dropped(e);
        hoverFriend = files is { Length: > 0 } && app.IsFriendPayload(files);
        if (files is { Length: > 0 }) app.ObserveDragPayload(files);
        e.Effects = DragDropEffects.None;
        e.Handled = true;
        if (files is not { Length: > 0 } || hoverFriend || Busy || app.FileBusy) return;
        var valid = await Task.Run(() => files.All(p =>
            FileMeals.Validate(p, Model.Folder) == null));
        if (hoverMeal && generation == dragGeneration)
        {
            dragCanEat = valid;
            mouth.Visibility = valid && !Sleeping ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    void OverMeal(object sender, DragEventArgs e)
    {
        // Offers Move only after validation has passed and while no meal is in progress here or
        // app-wide.
        var ready = dragCanEat && !Busy && !app.FileBusy;
        e.Effects = ready ? DragDropEffects.Move : DragDropEffects.None;
        mouth.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    /// <summary>
    /// The app-wide FileBusy flag and this friend's Busy flag both block a second meal until the
    /// finally clears them. Validation and the name-conflict check run off the UI thread, the first
    /// rejection is spoken, and cancelling the conflict prompt eats nothing. The files are then
    /// moved one by one after BeginMeal, followed by a chew and a count line.
    /// </summary>
    async void Eat(object sender, DragEventArgs e)
    {
        CancelMealHover();
        var payload = Dropped(e);
        e.Handled = true;
        if (payload == null || Busy || app.FileBusy) return;
        if (app.IsFriendPayload(payload)) { Say("내 친구야! 놔줘~"); e.Effects = DragDropEffects.None; return; }
        Busy = true;
        app.FileBusy = true;
        try
        {
            var (rejection, conflicts) = await Task.Run(() =>
            {
                var reason = payload.Select(p => FileMeals.Validate(p, Model.Folder))
                    .FirstOrDefault(x => x != null);
                var existing = reason == null && payload.Any(p =>
                    File.Exists(Path.Combine(Model.Folder, Path.GetFileName(p))) ||
                    Directory.Exists(Path.Combine(Model.Folder, Path.GetFileName(p))));
                return (reason, existing);
            });
            if (rejection != null) { Say(rejection, 3); return; }
            if (conflicts && MessageBox.Show("같은 이름이 있어요. 번호를 붙여 모두 보관할까요?",
                "파일냠냠", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            Wake();
            await Task.Run(() =>
            {
                app.Meals.BeginMeal();
                foreach (var path in payload) app.Meals.Move(path, Model.Folder);
            });
            chewUntil = DateTime.UtcNow.AddSeconds(1.8);
            Say($"냠냠! {payload.Length}개 정리했어요");
        }
        catch (Exception error)
        {
            MessageBox.Show("일부 파일을 먹지 못했어요. 완료한 파일은 되돌릴 수 있어요.\n" + error.Message, "파일냠냠");
        }
        finally { Busy = false; app.FileBusy = false; }
    }
}
