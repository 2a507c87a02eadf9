/*
 * Resolves the running program's real path by opening it and asking Windows for the final path of
 * that handle. It chooses a data folder from an environment variable, a sibling of an install
 * folder, or local application data. It also sends a shell change notification.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FileNyamNyam;

/// <summary>Resolve the program's real path and the folder that holds its data.</summary>
public static class RuntimePaths
{
    /// <summary>
    /// Each read opens the executable again and resolves it anew.
    /// </summary>
    public static string Executable => ResolveFile(Environment.ProcessPath!);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint first, nint second);

    public static void NotifyAssociationsChanged() => SHChangeNotify(0x08000000, 0, 0, 0);

    public static string ResolveFile(string path)
    {
        // The broad sharing flags allow other processes to keep reading, writing or deleting the
        // file while the handle is open.
        using var handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        var builder = new System.Text.StringBuilder(32_768);
        var length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        // A zero length means the call failed, and a length at or above the capacity means the
        // buffer was too small.
        if (length == 0 || length >= builder.Capacity)
            throw new IOException("프로그램의 실제 경로를 확인하지 못했어요.");
        var resolved = builder.ToString();
        // A network path such as \\?\UNC\server\share becomes \\server\share.
        if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + resolved[8..];
        // A local path such as \\?\C:\app becomes C:\app.
        return resolved.StartsWith(@"\\?\", StringComparison.Ordinal) ? resolved[4..] : resolved;
    }

    /// <summary>Installed releases keep state beside FileNyamNyam, not under each versioned folder.</summary>
    public static string DataDirectory()
    {
        var explicitPath = Environment.GetEnvironmentVariable("FILENYAMNYAM_DATA");
        // Any value set in the variable takes precedence over the path rules below.
        if (explicitPath is not null) return explicitPath;

        var currentDirectory = Path.GetDirectoryName(Executable)!;
        // For X:\Apps\FileNyamNyam\current\app.exe, data goes to X:\Apps\FileNyamNyamData.
        if (Path.GetFileName(currentDirectory).Equals("current", StringComparison.OrdinalIgnoreCase))
        {
            var installRoot = Path.GetDirectoryName(currentDirectory)!;
            if (Path.GetFileName(installRoot).Equals("FileNyamNyam", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Path.GetDirectoryName(installRoot)!, "FileNyamNyamData");
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FileNyamNyamData");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(
        SafeFileHandle handle,
        System.Text.StringBuilder path,
        uint size,
        uint flags
    );
}
