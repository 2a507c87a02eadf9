/*
 * Runs an in-process regression suite and returns 0 when every check passes or 1 on the first
 * failure, writing a PASS summary or FAIL plus the exception text to self-test-result.txt beside
 * the executable. Each check calls Expect, which throws, so the outer catch turns the first
 * failure into the result. The checks cover settings writing, per-season sprite DPI caching, click
 * timing, collision and free-space search, file moves with undo, social encounters, SVG poses,
 * rendered breathing, window helpers, season dates, sleep sprite bounds, and native menu and
 * update helpers. All file work happens in a per-run scratch folder under Store.Root, which is
 * deleted in the final block. Display scale and sprite season are global state changed along the
 * way and put back.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace FileNyamNyam;

public static class SelfTest
{
    public static int Run()
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own scratch
        // folder.
        var folder = Path.Combine(Store.Root, "test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            SettingsWriterTests.Run(folder);
            // Desktop.Scale is static, so the reflection SetValue calls below pass null as the
            // target.
            var scaleProperty = typeof(Desktop).GetProperty(nameof(Desktop.Scale))!;
            // Kept so the finally block can restore the real scale after the DPI checks.
            var originalScale = Desktop.Scale;
            try
            {
                foreach (var season in new[] { Season.Normal, Season.Halloween, Season.Christmas })
                {
                    SpriteAtlas.SelectSeason(season);
                    scaleProperty.SetValue(null, 1.0);
                    // At scale 1.0 the sleep frame is 192 pixels wide, and a second request must
                    // return the same bitmap instance from the cache.
                    var oneX = SpriteAtlas.SleepFrame(0, 0);
                    Expect(oneX.PixelWidth == 192 && ReferenceEquals(oneX, SpriteAtlas.SleepFrame(0, 0)),
                        "Sleep decode cache did not reuse the current DPI");
                    scaleProperty.SetValue(null, 1.5);
                    // At 1.5 the frame must be rebuilt at 192 × 1.5 = 288 pixels.
                    var onePointFive = SpriteAtlas.SleepFrame(0, 0);
                    Expect(onePointFive.PixelWidth == 288 && !ReferenceEquals(oneX, onePointFive),
                        "Sleep atlas did not refresh after display scaling increased");
                    scaleProperty.SetValue(null, 1.0);
                    // Returning to 1.0 must yield a new 192-pixel bitmap rather than the first
                    // instance, showing the cache kept only the latest scale.
                    var restored = SpriteAtlas.SleepFrame(0, 0);
                    Expect(restored.PixelWidth == 192 && !ReferenceEquals(oneX, restored),
                        "Sleep atlas did not release its higher DPI cache");
                }
            }
            finally
            {
                scaleProperty.SetValue(null, originalScale);
                SpriteAtlas.SelectSeason(Season.Normal);
            }
            // Click times are in milliseconds, with a 500 ms double-click window and a 4 × 4
            // movement tolerance.
            var clicks = new ClickSequence();
            var pointerPoint = new Point(50, 50);
            var dragSize = new Size(4, 4);
            // A lone first click never counts as a double click.
            Expect(!clicks.TakeDouble(pointerPoint, 10, 500, dragSize), "first character click opened folder");
            // The completed click at 20 ms is followed by one at 100 ms, 80 ms later and in the
            // same spot, so it is a double click.
            clicks.Complete(pointerPoint, 20);
            Expect(clicks.TakeDouble(pointerPoint, 100, 500, dragSize), "real character double click missed");
            // Once taken, the double click is consumed, so a third click at 110 ms does not count
            // again.
            Expect(!clicks.TakeDouble(pointerPoint, 110, 500, dragSize), "double click was reused");
            clicks.Complete(pointerPoint, 200);
            // 800 − 200 = 600 ms exceeds the 500 ms window.
            Expect(!clicks.TakeDouble(pointerPoint, 800, 500, dragSize), "expired click opened folder");
            clicks.Complete(pointerPoint, 900);
            // This click is 30 pixels from the last one, far beyond the 4-pixel tolerance.
            Expect(!clicks.TakeDouble(new Point(80, 50), 950, 500, dragSize), "distant click opened folder");
            clicks.Complete(pointerPoint, 1000);
            // Reset forgets the click completed at 1000 ms, so one 50 ms later still does not pair
            // with it.
            clicks.Reset();
            Expect(!clicks.TakeDouble(pointerPoint, 1050, 500, dragSize), "drag or menu click leaked into double click");
            Expect(SocialEncounters.Overlaps(new Rect(0, 0, 54, 74), new Rect(20, 20, 54, 74)), "overlapping friends missed");
            // These rectangles only share the edge at x = 54, which must not count as overlap.
            Expect(!SocialEncounters.Overlaps(new Rect(0, 0, 54, 74), new Rect(54, 0, 54, 74)), "touching friends treated as overlap");
            // Runs only when this environment variable is set and no settings file exists yet, so
            // an existing settings file is never replaced by these checks.
            if (Environment.GetEnvironmentVariable("FILENYAMNYAM_DATA") != null &&
                !File.Exists(Store.FileName))
            {
                // With no settings file, the first-run startup default is on.
                Expect(Store.Load().EnableStartupOnFirstRun, "fresh install startup default missing");
                // A settings file without the startup field loads with the flag off, so existing
                // installs keep their startup choice.
                File.WriteAllText(Store.FileName, "{\"Friends\":[],\"AutoDownload\":true}");
                Expect(!Store.Load().EnableStartupOnFirstRun,
                    "legacy startup choice would be overwritten");
                // Check returns a message once, then null. A receipt begun for 9.0.0 but checked
                // from 0.2.14 is reported as not completed.
                UpdateReceipt.Begin("9.0.0");
                Expect(UpdateReceipt.Check(new Version(0, 2, 14))!.Contains("완료되지"),
                    "Failed update reported as applied");
                Expect(UpdateReceipt.Check(new Version(0, 2, 14)) == null,
                    "Failed update notice repeated");
                // A receipt whose version matches the running one is reported as updated.
                UpdateReceipt.Begin("0.2.14");
                Expect(UpdateReceipt.Check(new Version(0, 2, 14))!.Contains("업데이트됐어요"),
                    "Applied update receipt not confirmed");
                Store.Save(new Preferences { EnableStartupOnFirstRun = false });
                Expect(!Store.Load().EnableStartupOnFirstRun,
                    "disabled startup reset on subsequent launch");
            }
            var desktop = new Rect(0, 0, 800, 600);
            var obstacles = new[] { new Rect(0, 0, 150, 200) };
            // The test footprint sums to 112 × 156 at (40, 50), which overlaps the 150 × 200
            // obstacle in the top-left corner.
            Expect(!Navigation.IsFree(new Rect(40, 50, 76 + 32 + 4, 96 + 36 + 24), obstacles, desktop), "icon collision");
            // FindFree must return a spot where the same 112 × 156 footprint passes IsFree.
            var free = Navigation.FindFree(new Point(40, 50), new Size(112, 156), obstacles, desktop);
            Expect(free != null && Navigation.IsFree(new Rect(free.Value, new Size(112, 156)), obstacles, desktop), "relocate");
            // An obstacle covering the whole desktop leaves no place, so the result is null.
            Expect(Navigation.FindFree(new Point(0, 0), new Size(112, 156), new[] { desktop }, desktop) == null, "crowded desktop");
            // The scratch folder gets hello.txt and a subfolder that already holds a different
            // hello.txt, to force a name collision.
            var source = Path.Combine(folder, "hello.txt");
            var nested = Path.Combine(folder, "folder");
            Directory.CreateDirectory(nested);
            File.WriteAllText(source, "original");
            File.WriteAllText(Path.Combine(nested, "hello.txt"), "existing");
            var meals = new FileMeals(folder);
            // The move must keep the existing file and store the moved one as "hello (2).txt".
            meals.Move(source, nested);
            Expect(!File.Exists(source), "move source");
            Expect(File.ReadAllText(Path.Combine(nested, "hello.txt")) == "existing", "no overwrite");
            Expect(File.ReadAllText(Path.Combine(nested, "hello (2).txt")) == "original", "rename collision");
            // Undo returns the moved file to its original path with its original content.
            meals.Undo();
            Expect(File.ReadAllText(source) == "original", "undo");
            // Validate returns non-null for a folder paired with its own subfolder and for a
            // folder paired with itself.
            Expect(FileMeals.Validate(folder, nested) != null, "ancestor rejected");
            Expect(FileMeals.Validate(nested, nested) != null, "self rejected");
            meals.Move(source, nested);
            // A new file now sits at the undo target, so Undo must fail with IOException and leave
            // it alone.
            File.WriteAllText(source, "new");
            // The thrown Exception is not an IOException, so it escapes the catch and fails the
            // run if Undo returns normally.
            try { meals.Undo(); throw new Exception("undo overwrite"); }
            catch (IOException) { }
            Expect(File.ReadAllText(source) == "new", "undo conflict preservation");
            var encounters = new SocialEncounters();
            var at = DateTime.UtcNow;
            // 500 pixels apart is too far to meet, while 120 pixels is close enough.
            Expect(!encounters.TryMeet("a", "b", new Point(0, 0), new Point(500, 0), at), "distant social interaction");
            Expect(encounters.TryMeet("a", "b", new Point(0, 0), new Point(120, 0), at), "nearby social interaction");
            // The same pair in reverse order, one second later, must still be on cooldown, so the
            // cooldown does not depend on which friend comes first.
            Expect(!encounters.TryMeet("b", "a", new Point(120, 0), new Point(0, 0), at.AddSeconds(1)), "social cooldown across pair order");
            foreach (var file in CharacterArt.Files)
            {
                // Each fallback SVG's outline is the path whose d starts with "M9 45". First
                // throws if none exists, which fails the run.
                var original = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Assets", file + ".svg"));
                var outline = original.Elements().First(e => (e.Attribute("d")?.Value ?? "").StartsWith("M9 45"))
                    .Attribute("d")!.Value;
                foreach (Motion motion in Enum.GetValues<Motion>())
                    for (var phase = 0; phase < 6; phase++)
                    {
                        // The XElement copy constructor copies the whole tree, so each pose starts
                        // from the unposed original.
                        var testDocument = new XElement(original);
                        CharacterMotion.Pose(testDocument, motion, phase);
                        Expect(testDocument.Elements().Any(e => e.Attribute("d")?.Value == outline),
                            "original mascot outline changed: " + file + " " + motion);
                    }
            }
            // The obstacles leave one free cell from x 83 to 150 (67 wide) and y 107 to 199 (92
            // tall). A 76 × 96 box is too tall for it, but CollisionSize must fit.
            var altPage = new Rect(0, 0, 240, 300);
            var altObstacles = new[] { new Rect(0, 0, 83, 300), new Rect(150, 0, 90, 300),
                new Rect(83, 0, 67, 107), new Rect(83, 199, 67, 101) };
            Expect(Navigation.FindFree(new Point(90, 100), new Size(76, 96), altObstacles, altPage) == null,
                "old label-sized area unexpectedly fits");
            var minimal = Navigation.FindFree(new Point(90, 100), FriendWindow.CollisionSize, altObstacles, altPage);
            Expect(minimal != null && Navigation.IsFree(new Rect(minimal.Value, FriendWindow.CollisionSize), altObstacles, altPage),
                "single desktop cell enclosure rejected");
            // Every character type, motion and frame 0 to 5 must produce a drawable child.
            for (var type = 0; type < 6; type++)
                foreach (Motion motion in Enum.GetValues<Motion>())
                    for (var frame = 0; frame < 6; frame++)
                        Expect(CharacterArt.Create(type, 60, motion, frame).Child != null,
                            "sprite frame missing");
            SpriteAtlas.VerifyAlpha();
            var injectedScale = CharacterArt.Create(0, 60);
            var originalRoot = injectedScale.Child;
            // Show across every motion and wobble must animate the existing visual tree without
            // replacing the Border's child.
            var injectedMotion = new CharacterMotion(injectedScale, 0);
            foreach (Motion motion in Enum.GetValues<Motion>())
                for (var wobble = 0; wobble < 6; wobble++)
                {
                    injectedMotion.Show(motion, wobble / 8.0);
                    Expect(ReferenceEquals(originalRoot, injectedScale.Child),
                        "animation rebuilt visual tree");
                }
            var overlap = new Rect(311, 200, 54, 74);
            // With no obstacles, the offered drop spot must clear the overlapped friend and sit at
            // least 88 pixels away horizontally.
            var spaced = SocialEncounters.FindDropPosition(overlap.TopLeft, overlap.Size, overlap,
                Array.Empty<Rect>(), new Rect(0, 0, 1000, 800));
            Expect(spaced is { } offered && !new Rect(offered, overlap.Size).IntersectsWith(overlap) &&
                 Math.Abs(offered.X - overlap.X) >= 88,
                "overlap drop did not leave readable spacing");
            // If an obstacle fills the whole area, no drop position is offered.
            Expect(SocialEncounters.FindDropPosition(overlap.TopLeft, overlap.Size, overlap,
                [new Rect(0, 0, 1000, 800)], new Rect(0, 0, 1000, 800)) == null,
                "crowded social drop ignored obstacles");
            // The third Show argument is a time. The second child of the TransformGroup is the
            // breathing offset, which must move more than 0.2 between times 0 and 0.9 and stay
            // within 2.1 pixels.
            injectedMotion.Show(Motion.Surprised, 0.62, 0);
            var group = (TransformGroup)injectedScale.RenderTransform;
            var firstY = ((TranslateTransform)group.Children[1]).Y;
            injectedMotion.Show(Motion.Surprised, 0.62, 0.9);
            var secondY = ((TranslateTransform)group.Children[1]).Y;
            Expect(Math.Abs(secondY - firstY) > 0.2 && Math.Abs(secondY) <= 2.1,
                "Paused surprise breathing stopped or excessive");
            // Turning to face left must keep the same TransformGroup, so breathing is not reset.
            injectedMotion.FaceLeft(true);
            Expect(ReferenceEquals(group, injectedScale.RenderTransform),
                "Facing reset breathing transform");
            // Renders a real character into a 100 × 120 canvas at (20, 20), with pixel snapping
            // and layout rounding off so sub-pixel breathing shifts reach the pixels.
            var breathingStage = new Canvas { Width = 100, Height = 120 };
            var breathing = CharacterArt.Create(2, 60);
            breathing.SnapsToDevicePixels = false;
            breathing.UseLayoutRounding = false;
            Canvas.SetLeft(breathing, 20);
            Canvas.SetTop(breathing, 20);
            breathingStage.Children.Add(breathing);
            var breathingMotion = new CharacterMotion(breathing, 2);
            // Renders at 96 DPI into Pbgra32 and returns the alpha-weighted mean row, the vertical
            // centre of the drawn pixels; equal alpha on rows 40 and 42 only would give 41.
            double renderedBreathing(Motion state, double t)
            {
                breathingMotion.Show(state, 0.62, t);
                breathingStage.Measure(new Size(100, 120)); breathingStage.Arrange(new Rect(0, 0, 100, 120));
                breathingStage.UpdateLayout();
                var bitmap = new RenderTargetBitmap(100, 120, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(breathingStage);
                var bytes = new byte[100 * 120 * 4];
                // The stride is 100 pixels × 4 bytes, and byte 3 of each pixel is alpha.
                bitmap.CopyPixels(bytes, 100 * 4, 0);
                double mass = 0, weighted = 0;
                for (var y = 0; y < 120; y++)
                    for (var x = 0; x < 100; x++)
                    {
                        var a = bytes[(y * 100 + x) * 4 + 3];
                        mass += a;
                        weighted += a * y;
                    }
                Expect(mass > 0, "Breathing render was empty");
                return weighted / mass;
            }
            foreach (Motion state in new[] { Motion.Rest, Motion.Surprised, Motion.Ready,
                         Motion.React, Motion.Angry })
            {
                // Between breathing times 0 and 1 the rendered centre must shift by more than 2
                // but less than 3.5 pixels in each idle state.
                var delta = Math.Abs(renderedBreathing(state, 0) - renderedBreathing(state, 1));
                Expect(delta > 2.0 && delta < 3.5, "Rendered breathing missing or excessive in " + state + ": " + delta);
            }
            // A null time leaves breathing to run on its own. The DispatcherFrame then pumps the
            // message loop for 700 ms until the timer clears Continue, letting the animation
            // advance with no further Show calls.
            breathingMotion.Show(Motion.Surprised, 0.62, null);
            var breathingTransform = (TranslateTransform)((TransformGroup)breathing.RenderTransform).Children[1];
            var testPump = new DispatcherFrame();
            var stop = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            stop.Tick += (_, _) => { stop.Stop(); testPump.Continue = false; };
            stop.Start(); Dispatcher.PushFrame(testPump);
            // The transform must still carry a running animation and have risen above −0.4 on its
            // own.
            Expect(((System.Windows.Media.Animation.Animatable)breathingTransform).HasAnimatedProperties &&
                 breathingTransform.Y < -0.4, "Held surprise did not breathe without another sprite tick");
            var breathingY = breathingTransform.Y;
            // Showing the same held pose again must not restart the animation, so Y stays within
            // 0.05.
            breathingMotion.Show(Motion.Surprised, 0.62, null);
            Expect(Math.Abs(breathingTransform.Y - breathingY) < 0.05, "Same held pose restarted breathing");
            breathingMotion.FaceLeft(true);
            Expect(((System.Windows.Media.Animation.Animatable)breathingTransform).HasAnimatedProperties,
                "Facing cancelled breathing");
            // Switching to Walk must remove the breathing animation and return Y to exactly 0.
            breathingMotion.Show(Motion.Walk, 0);
            Expect(!((System.Windows.Media.Animation.Animatable)breathingTransform).HasAnimatedProperties &&
                 breathingTransform.Y == 0, "Walking retained idle breathing clock");
            // OnExplicitShutdown keeps the application running when the test window closes.
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var friend = new FriendWindow(app, new Friend { Folder = nested, Character = 2 });
            // The pet window must fit within an 80 × 100 icon-sized footprint.
            Expect(friend.Width <= 80 && friend.Height <= 100, "pet footprint exceeds desktop icon size");
            app.VerifyObstacleIndex(friend);
            friend.VerifyInteractionReset();
            friend.VerifyPauseCue();
            friend.VerifySleep();
            ManagerWindow.VerifySleepRowSynchronization(friend);
            friend.Close();
            // Each case pairs a date just inside or just outside a seasonal range, including the
            // last second of a final day, with the code App.SeasonFor must return.
            var cases = new[] { (new DateTime(2026, 10, 23), 0), (new DateTime(2026, 10, 24), 1),
                (new DateTime(2026, 10, 31, 23, 59, 59), 1), (new DateTime(2026, 11, 1), 0),
                (new DateTime(2026, 12, 17), 0), (new DateTime(2026, 12, 18), 2),
                (new DateTime(2026, 12, 25, 23, 59, 59), 2), (new DateTime(2026, 12, 26), 0),
                (new DateTime(2027, 1, 1), 0) };
            foreach (var test in cases)
                Expect(App.SeasonFor(test.Item1) == test.Item2, "Season date boundary: " + test.Item1);
            // For every season, type and facing, two sleep poses must fit in a 110 × 110 drawing,
            // and waking to Rest must restore 60 × 74.
            foreach (var season in new[] { Season.Normal, Season.Halloween, Season.Christmas })
            {
                SpriteAtlas.SelectSeason(season);
                SpriteAtlas.VerifyAlpha();
                for (var type = 0; type < 6; type++)
                {
                    var sleeper = CharacterArt.Create(type, 60);
                    var motion = new CharacterMotion(sleeper, type);
                    foreach (var left in new[] { false, true })
                    {
                        motion.FaceLeft(left);
                        for (var wobble = 0; wobble < 2; wobble++)
                        {
                            motion.Show(Motion.Sleep, wobble * 0.81);
                            Expect(sleeper.Width == 110 && sleeper.Height == 110, "Sleep drawing bounds incomplete");
                            var canvasLayer = (Canvas)sleeper.Child;
                            // The first child of the sleep canvas is the sleeping image, which
                            // must lie inside the canvas.
                            var rest = (Image)canvasLayer.Children[0];
                            Expect(Canvas.GetLeft(rest) >= 0 && rest.Width <= canvasLayer.Width &&
                                 rest.Height <= canvasLayer.Height, "Sleep sprite outside drawing bounds");
                            // The 0.01 margin allows rounding in the mirrored transform's bounds.
                            Expect(sleeper.RenderTransform
                                     .TransformBounds(new Rect(0, 0, 110, 110)).Width <= 110.01,
                                "Mirrored sleep expanded bounds");
                        }
                        motion.Show(Motion.Rest, 0);
                        Expect(sleeper.Width == 60 && sleeper.Height == 74,
                            "Wake did not restore drawing size");
                    }
                    // Seed 1 makes the idle line choice repeatable.
                    Expect(!string.IsNullOrEmpty(SeasonalLines.Idle(new Random(1))) &&
                         !string.IsNullOrEmpty(SeasonalLines.SleepingPair().Asleep), "Season dialogue missing");
                }
            }
            SpriteAtlas.SelectSeason(Season.Normal);
            // Awaits in CheckNativeMenuAsync resume through this dispatcher context on the current
            // thread. That thread is kept pumping by the frame below until the task ends and
            // BeginInvoke clears Continue.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherSynchronizationContext(app.Dispatcher));
            var nativeMenu = CheckNativeMenuAsync(nested);
            var menuFrame = new DispatcherFrame();
            nativeMenu.ContinueWith(_ => app.Dispatcher.BeginInvoke(new Action(() => menuFrame.Continue = false)));
            Dispatcher.PushFrame(menuFrame);
            // GetResult rethrows any failure from the async checks, so it reaches the outer catch.
            nativeMenu.GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test-result.txt"),
                "PASS: slow-disk UI dispatch, immutable/coalesced settings snapshots, unchanged-write skip, atomic backup and failed-write retry/flush; live manager sleep/wake rows with subscription cleanup; 3-season DPI cache scaling/reuse; seasonal boundary dates, 36 sleep sprite bounds including left/right mirror, wake drawing size, manual sleep retention/wake; first-click/double-click/drag reset, normal popup cancellation preserves warm worker twice + external working-directory lock detection/release + autonomous held-surprise breathing without sprite ticks + rendered breathing pixels in five idle states + amplitude/mirror continuity; blocked native menu helper dispatcher responsiveness + outside-click cancellation + reopen twice, 10000 indexed collision comparisons, single-cell enclosure including off-grid placement, 324 sprite frames load + surprise cue input/release/own-click checks + overlap-drop minimum spacing/crowded-area checks, atlas background strips fully transparent, fallback SVG outlines remain intact, icon-sized footprint, social proximity/cooldown, drag release/Escape reset, repeated click escalation, icon avoidance, crowded desktop, file movement, collision preservation, undo, ancestor/self rejection, undo conflict.");
            return 0;
        }
        catch (Exception ex)
        {
            // The exception's full text follows "FAIL: ", and the run returns 1.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test-result.txt"), "FAIL: " + ex);
            return 1;
        }
        finally { Directory.Delete(folder, true); }
    }
    /// <summary>
    /// Throws a plain Exception carrying the label, which Run records as the failure reason.
    /// </summary>
    internal static void Expect(bool ok, string label) { if (!ok) throw new Exception(label); }
    /// <summary>
    /// Runs the menu checks and then the update guard one after another, each awaited before the
    /// next starts.
    /// </summary>
    private static async Task CheckNativeMenuAsync(string folder)
    {
        await NativeMenuHost.VerifyWarmReopen(folder);
        await NativeMenuHost.VerifyCancellation(folder);
        await UpdateGuard.Verify(folder);
    }
}
