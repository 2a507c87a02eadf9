using System.Diagnostics;
using System.IO;

namespace FileNyamNyam;

/// <summary>
/// Saves settings off the UI thread. Each Queue takes a snapshot at once; writes run one at a time
/// in the background, and a write always takes the newest snapshot, so snapshots queued during a
/// slow write coalesce into one.
/// </summary>
public sealed class SettingsWriter(Action<string> write, Action<Exception> failed)
{
    readonly object gate = new();
    readonly SemaphoreSlim turn = new(1, 1);
    string? pending;
    string? written;

    public void Queue(Preferences settings)
    {
        var snapshot = Store.Serialize(settings);
        lock (gate) pending = snapshot;
        _ = Task.Run(() => WriteNewest(false));
    }

    /// <summary>
    /// Writes the newest snapshot if it is not on disk yet, retrying one whose write failed; a
    /// failure here reaches the caller. Nothing inside waits for the calling thread.
    /// </summary>
    public Task FlushAsync() => Task.Run(() => WriteNewest(true));

    async Task WriteNewest(bool flushing)
    {
        await turn.WaitAsync().ConfigureAwait(false);
        try
        {
            string? snapshot;
            lock (gate) snapshot = pending;
            if (snapshot is null) return;
            // A snapshot equal to the one on disk is not written again.
            if (snapshot != written)
            {
                try { write(snapshot); }
                catch (Exception error)
                {
                    // The snapshot stays pending for the next write or flush.
                    if (flushing) throw;
                    failed(error);
                    return;
                }
                written = snapshot;
            }
            lock (gate) if (pending == snapshot) pending = null;
        }
        finally { turn.Release(); }
    }
}

/// <summary>The self-test's checks of SettingsWriter, writing into the scratch folder.</summary>
internal static class SettingsWriterTests
{
    public static void Run(string folder)
    {
        var file = Path.Combine(folder, "settings-writer.json");
        var writes = new List<string>();
        var disk = new ManualResetEventSlim(false);
        var failures = 0;
        var failing = false;
        var writer = new SettingsWriter(json =>
        {
            disk.Wait(TimeSpan.FromSeconds(10));
            if (failing) throw new IOException("disk full");
            Store.WriteJson(file, json);
            lock (writes) writes.Add(json);
        }, _ => Interlocked.Increment(ref failures));
        var settings = new Preferences { UpdateFeed = "first" };
        var clock = Stopwatch.StartNew();
        writer.Queue(settings);
        settings.UpdateFeed = "second";
        writer.Queue(settings);
        settings.UpdateFeed = "third";
        writer.Queue(settings);
        SelfTest.Expect(clock.ElapsedMilliseconds < 500, "settings save blocked the UI thread on a slow disk");
        // The live settings change after the last Queue; the snapshot must not.
        settings.UpdateFeed = "live edit";
        disk.Set();
        writer.FlushAsync().GetAwaiter().GetResult();
        SelfTest.Expect(File.ReadAllText(file).Contains("\"third\""), "settings snapshot was not immutable");
        SelfTest.Expect(writes.Count <= 2 && !writes.Any(json => json.Contains("\"second\"")),
            "queued settings snapshots were not coalesced");
        var count = writes.Count;
        settings.UpdateFeed = "third";
        writer.Queue(settings);
        writer.FlushAsync().GetAwaiter().GetResult();
        SelfTest.Expect(writes.Count == count, "unchanged settings were written again");
        settings.UpdateFeed = "fourth";
        writer.Queue(settings);
        writer.FlushAsync().GetAwaiter().GetResult();
        SelfTest.Expect(File.ReadAllText(file).Contains("\"fourth\"") && File.ReadAllText(file + ".bak").Contains("\"third\""),
            "atomic settings write kept no backup");
        failing = true;
        settings.UpdateFeed = "fifth";
        writer.Queue(settings);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Volatile.Read(ref failures) == 0 && DateTime.UtcNow < deadline) Thread.Sleep(10);
        SelfTest.Expect(failures > 0, "failed settings write was not reported");
        try { writer.FlushAsync().GetAwaiter().GetResult(); throw new Exception("failed settings flush did not throw"); }
        catch (IOException) { }
        failing = false;
        writer.FlushAsync().GetAwaiter().GetResult();
        SelfTest.Expect(File.ReadAllText(file).Contains("\"fifth\""), "failed settings write was not retried by flush");
    }
}
