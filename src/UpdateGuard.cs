/*
 * Finds which other processes hold open handles to an install folder or its subdirectories, by
 * taking a system-wide handle snapshot from ntdll, copying each candidate handle into this process
 * and resolving its final path. Check runs one scan at a time on the thread pool under a time
 * limit. Verify exercises the whole path by starting a child process whose working directory is
 * inside the folder and checking that it is reported, then no longer reported once it has exited.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FileNyamNyam;

static class UpdateGuard
{
    /// <summary>
    /// Sequential layout must match one record of the native snapshot; its size is the stride used
    /// when walking the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Entry
    {
        public nint Object;

        public nuint Pid;
        public nuint Handle;
        public uint Access;
        public ushort Trace;
        public ushort Type;
        public uint Attributes;
        public uint Reserved;
    }

    /// <summary>
    /// The last started scan; Check reads it to refuse overlapping scans.
    /// </summary>
    static Task<List<Holder>>? scan;

    [DllImport("ntdll.dll")]
    static extern int NtQuerySystemInformation(int cls, nint buffer, int length, out int needed);

    [DllImport("kernel32.dll")]
    static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    static extern bool DuplicateHandle(nint source, nint handle, nint target, out nint duplicate, uint access, bool inherit, uint options);

    [DllImport("kernel32.dll")]
    static extern uint GetFileType(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern uint GetFinalPathNameByHandle(nint h, StringBuilder b, uint n, uint flags);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);

    internal static async Task<List<Holder>> Check(string directory)
    {
        var current = scan;
        // A scan that timed out keeps running in the background, so a new call made before it ends
        // throws here.
        if (current is { IsCompleted: false })
            throw new IOException("설치 폴더 잠금 확인이 아직 진행 중이에요. 잠시 뒤 다시 시도해 주세요.");
        scan = Task.Run(() => Find(directory));
        // WaitAsync throws TimeoutException after 6 seconds but does not stop Find.
        return await scan.WaitAsync(TimeSpan.FromSeconds(6));
    }

    static List<Holder> Find(string directory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // Only the root and its subdirectories are matched; a handle to a file inside the folder
        // has a different path and isn't reported.
        var paths = new HashSet<string>(
            Directory.GetDirectories(root, "*", SearchOption.AllDirectories),
            StringComparer.OrdinalIgnoreCase) { root };
        var holders = new Dictionary<int, Holder>();
        // Starts at 8 MiB; capacity grows to the larger of double or needed plus 64 KiB, so 8, 16,
        // 32, 64 and 128 MiB can be tried and the next growth throws.
        var capacity = 8 << 20;
        nint buffer = 0;
        var processes = new Dictionary<uint, nint>();
        try
        {
            int result;
            do
            {
                if (buffer != 0) Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(capacity);
                result = NtQuerySystemInformation(0x40, buffer, capacity, out var needed);
                if (result < 0) capacity = Math.Max(capacity * 2, needed + (64 << 10));
                if (capacity > 128 << 20) throw new IOException("잠금 목록이 너무 커요. 잠시 뒤 다시 시도해 주세요.");
            } while (result == unchecked((int)0xC0000004));
            if (result < 0) throw new IOException("설치 폴더 잠금을 확인하지 못했어요.");

            // The buffer begins with the entry count, and entries start after two pointer-sized
            // fields.
            var count = Marshal.ReadIntPtr(buffer).ToInt64();
            var size = Marshal.SizeOf<Entry>();
            var deadline = System.Diagnostics.Stopwatch.StartNew();
            var nameBuffer = new StringBuilder(32768);
            for (long index = 0; index < count; index++)
            {
                if (deadline.Elapsed.TotalSeconds > 5)
                    throw new IOException("잠금 확인이 오래 걸려 설치를 보류했어요. 잠시 뒤 다시 시도해 주세요.");
                var entry = Marshal.PtrToStructure<Entry>(buffer + IntPtr.Size * 2 + (int)(index * size));
                // Process ids 0 and 4, this process, entries with that exact access value and
                // processes already recorded are all skipped, so each process is reported once.
                if (entry.Pid.ToUInt64() is 0 or 4) continue;
                var pid = (uint)entry.Pid.ToUInt64();
                if (pid == Environment.ProcessId || entry.Access == 0x11019F || holders.ContainsKey((int)pid)) continue;
                // Process handles are cached, including zero results, so each pid is opened at
                // most once; the outer finally closes them all.
                if (!processes.TryGetValue(pid, out var process)) processes[pid] = process = OpenProcess(0x40, false, pid);
                if (process == 0) continue;
                // The handle is copied into this process so it can be queried here; the inner
                // finally closes the copy even when a check below continues.
                if (!DuplicateHandle(process, (nint)entry.Handle.ToUInt64(), new(-1), out var handle, 0, false, 2)) continue;
                try
                {
                    if (GetFileType(handle) != 1) continue;
                    nameBuffer.Clear();
                    if (GetFinalPathNameByHandle(handle, nameBuffer, 32768, 0) == 0) continue;
                    var path = nameBuffer.ToString();
                    // Strips the extended-length prefix so the path compares with the set built
                    // from Path.GetFullPath.
                    if (path.StartsWith(@"\\?\")) path = path[4..];
                    if (!paths.Contains(Path.TrimEndingDirectorySeparator(path))) continue;
                    string name;
                    // The process may have exited since the snapshot, so a generic name is used if
                    // it can't be looked up.
                    try { name = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; }
                    catch { name = "다른 프로그램"; }
                    holders[(int)pid] = new((int)pid, name);
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
            return new(holders.Values);
        }
        finally
        {
            foreach (var process in processes.Values)
                if (process != 0) CloseHandle(process);
            if (buffer != 0) Marshal.FreeHGlobal(buffer);
        }
    }

    internal static async Task Verify(string directory)
    {
        // The child's working directory is a nested folder, so the scan has to catch subdirectory
        // locks and not just the root.
        var target = Path.Combine(directory, "nested-working-directory");
        Directory.CreateDirectory(target);
        var info = new System.Diagnostics.ProcessStartInfo(RuntimePaths.Executable,
                $"--test-directory-lock \"{target}\" {Environment.ProcessId}")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = target };
        var child = System.Diagnostics.Process.Start(info)!;
        try
        {
            // Gives the child time to start before the first scan.
            await Task.Delay(700);
            if (!(await Check(directory)).Exists(p => p.ProcessId == child.Id))
                throw new("Update preflight missed a working-directory lock");
            child.Kill();
            await child.WaitForExitAsync();
            // After the child has exited, a second scan must no longer list its id.
            if ((await Check(directory)).Exists(p => p.ProcessId == child.Id))
                throw new("Update preflight retained released lock");
        }
        finally
        {
            // Kills the child if a failed check left it running; errors here are ignored.
            try { if (!child.HasExited) child.Kill(); } catch { }
            child.Dispose();
        }
    }

    internal sealed record Holder(int ProcessId, string Name);

}
