using System.IO;
using System.Windows;

namespace FileNyamNyam;

/// <summary>
/// Opens a folder's menu through the real worker path once and saves a screenshot of the screen
/// around the cursor while the menu is up.
/// </summary>
public static class NativeMenuPreview
{
    public static void Run(string folder, string outDirectory)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            try
            {
                Directory.CreateDirectory(outDirectory);
                var menu = NativeMenuHost.Show(folder);
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (NativeMenuHost.LastOpenLatencyMs == 0 && !menu.IsCompleted && DateTime.UtcNow < deadline)
                    await Task.Delay(25);
                if (NativeMenuHost.LastOpenLatencyMs == 0) throw new InvalidOperationException("Native menu did not open");
                // The "shown" reply comes just before the menu's modal loop; give it time to paint.
                await Task.Delay(500);
                Desktop.GetCursorPos(out var cursor);
                using (var shot = new System.Drawing.Bitmap(1000, 1000))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(shot))
                        graphics.CopyFromScreen(cursor.X - 500, cursor.Y - 500, 0, 0, shot.Size);
                    shot.Save(Path.Combine(outDirectory, "native-menu.png"), System.Drawing.Imaging.ImageFormat.Png);
                }
                NativeMenuHost.Cancel();
                await menu.WaitAsync(TimeSpan.FromSeconds(2));
            }
            finally
            {
                await NativeMenuHost.PrepareForUpdate();
                app.Shutdown();
            }
        };
        app.Run();
    }
}
