/*
 * Tests SettingsWriter with fake write delegates: snapshots queued while a write is blocked
 * coalesce, an unchanged snapshot is not written twice, and a failed write is reported, kept,
 * thrown by a flush while still failing, and written by a later flush.
 */
using System.IO;
using Xunit;

namespace FileNyamNyam.Tests;

public class SavingTests
{
    [Fact]
    public async Task SnapshotsQueuedDuringASlowWriteCoalesceToTheNewest()
    {
        var disk = new SemaphoreSlim(0);
        var written = new List<string>();
        // Each write waits on the semaphore, so the later Queue calls arrive while the first write
        // is blocked; the failure callback rethrows.
        var writer = new SettingsWriter(json => { disk.Wait(); lock (written) written.Add(json); }, error => throw error);
        var settings = new Preferences { UpdateFeed = "first" };
        writer.Queue(settings);
        settings.UpdateFeed = "second";
        writer.Queue(settings);
        settings.UpdateFeed = "third";
        writer.Queue(settings);
        settings.UpdateFeed = "live edit";
        // Ten permits cover every write that could still start; the last written snapshot must
        // hold "third", and none holds "second" or the edit made after the last Queue.
        disk.Release(10);
        await writer.FlushAsync();
        Assert.Contains("\"third\"", written[^1]);
        Assert.DoesNotContain(written, json => json.Contains("\"second\"") || json.Contains("live edit"));
    }

    [Fact]
    public async Task AnUnchangedSnapshotIsNotWrittenAgain()
    {
        var writes = 0;
        var writer = new SettingsWriter(_ => Interlocked.Increment(ref writes), error => throw error);
        var settings = new Preferences();
        writer.Queue(settings);
        await writer.FlushAsync();
        // The second snapshot serializes to the same text as the written one, so the count stays
        // 1.
        writer.Queue(settings);
        await writer.FlushAsync();
        Assert.Equal(1, writes);
    }

    [Fact]
    public async Task AFailedWriteIsReportedKeptRetriedByFlushAndThrownWhenItFailsAgain()
    {
        var failing = true;
        var written = new List<string>();
        var reported = new TaskCompletionSource<Exception>();
        var writer = new SettingsWriter(json =>
        {
            if (failing) throw new IOException("disk full");
            written.Add(json);
        }, error => reported.TrySetResult(error));
        writer.Queue(new Preferences { UpdateFeed = "kept" });
        Assert.IsType<IOException>(await reported.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The failed snapshot is still pending, so this flush retries it and, failing again,
        // throws to the caller.
        await Assert.ThrowsAsync<IOException>(writer.FlushAsync);
        failing = false;
        await writer.FlushAsync();
        // Single confirms the only successful write is the kept snapshot.
        Assert.Contains("\"kept\"", Assert.Single(written));
    }
}
