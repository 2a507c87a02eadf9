/*
 * Checks that Store treats a missing file as a first run, round-trips saved Preferences, keeps the
 * previous save as a .bak copy, and throws on an unreadable file without overwriting it.
 */
using System.IO;
using Xunit;

namespace FileNyamNyam.Tests;

public class SettingsTests
{
    public SettingsTests()
    {
        // xUnit creates a fresh instance for each test, so clearing both files here gives every
        // fact a first-run state.
        File.Delete(Store.FileName);
        File.Delete(Store.FileName + ".bak");
    }

    [Fact]
    public void AFirstRunStartsWithWindowsAndSavedSettingsLoadBackWithABackup()
    {
        Assert.True(Store.Load().EnableStartupOnFirstRun);
        var settings = new Preferences { AutoDownload = false, Friends = { new Friend { Folder = "friend", Character = 3 } } };
        Store.Save(settings);
        var loaded = Store.Load();
        Assert.False(loaded.EnableStartupOnFirstRun);
        Assert.False(loaded.AutoDownload);
        Assert.Equal(3, Assert.Single(loaded.Friends).Character);
        settings.Friends.Clear();
        Store.Save(settings);
        Assert.Empty(Store.Load().Friends);
        // The backup still holds the friend that was removed before the second save, so it is the
        // file as it was before that save.
        Assert.Contains("\"friend\"", File.ReadAllText(Store.FileName + ".bak"));
    }

    [Fact]
    public void ACorruptSettingsFileThrowsAndIsLeftUntouched()
    {
        File.WriteAllText(Store.FileName, "{ not json");
        Assert.Throws<InvalidDataException>(Store.Load);
        Assert.Equal("{ not json", File.ReadAllText(Store.FileName));
    }
}
