using System.IO;
using System.Runtime.CompilerServices;

namespace FileNyamNyam.Tests;

static class TestData
{
    /// <summary>Store.Root reads FILENYAMNYAM_DATA once, so it points at a scratch folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void UseScratchData() =>
        Environment.SetEnvironmentVariable("FILENYAMNYAM_DATA", NewFolder());

    internal static string NewFolder() => Directory.CreateTempSubdirectory("filenyamnyam-").FullName;
}
