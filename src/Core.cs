/*
 * Moves dropped files into friend folders and keeps a journal so the last feeding can be undone,
 * and holds the Friend and Preferences records. Store saves them as JSON by writing a temporary
 * file and swapping it in, and toggles a folder's Hidden attribute while telling Explorer to
 * redraw. FileMeals.Validate decides whether a move may happen; Move records each step before the
 * next, and Undo walks the journal backwards.
 */
using System;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace FileNyamNyam
{
    public sealed record MoveRecord(string Source, string Destination);

    /// <summary>
    /// With no journal root, the journal lives in Store.Root.
    /// </summary>
    public sealed class FileMeals(string? journalRoot = null)
    {
        readonly string? journalRoot = journalRoot;
        public List<MoveRecord> LastMeal { get; } = [];

        string Journal => Path.Combine(journalRoot ?? Store.Root, "last-meal.json");

        /// <summary>
        /// Appends the saved journal after a restart so the previous feeding can still be undone.
        /// </summary>
        public void Recover()
        {
            if (File.Exists(Journal))
                LastMeal.AddRange(JsonSerializer.Deserialize<List<MoveRecord>>(File.ReadAllText(Journal)) ?? []);
        }

        /// <summary>
        /// Writes a temporary file and moves it over the journal, so a crash never leaves a
        /// half-written journal.
        /// </summary>
        void SaveJournal()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Journal)!);
            string temporary = Journal + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(LastMeal));
            File.Move(temporary, Journal, overwrite: true);
        }

        public static string Normalize(string s) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(s));
        /// <summary>
        /// The appended separator keeps C:\AB from counting as inside C:\A; equal paths are not
        /// inside each other.
        /// </summary>
        public static bool IsInside(string path, string parent) => Normalize(path).StartsWith(Normalize(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        /// <summary>바탕화면 목록 폴링과 무관한 최종 이동 안전성 확인. 반환값이 null이면 이동 가능.</summary>
        public static string? Validate(string source, string folder)
        {
            // Both paths are normalized so trailing separators and relative parts do not change
            // the comparisons.
            source = Normalize(source);
            folder = Normalize(folder);
            if (!Directory.Exists(folder))
                return "연결된 폴더를 찾을 수 없어요.";
            if (!File.Exists(source) && !Directory.Exists(source))
                return "파일이 이동되었거나 사라졌어요.";
            // Refuses eating the friend's own folder or any folder that contains it.
            if (string.Equals(source, folder, StringComparison.OrdinalIgnoreCase) || IsInside(folder, source))
                return "자기 자신이나 상위 폴더는 먹을 수 없어요.";
            // A file already directly in the folder would only be renamed, so it is refused.
            if (string.Equals(Path.GetDirectoryName(source), folder, StringComparison.OrdinalIgnoreCase))
                return "이미 이 친구의 폴더에 있어요.";
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                return "연결 파일과 연결 폴더는 아직 먹을 수 없어요.";
            // Directory.Move cannot cross volumes, so folders from another drive are refused;
            // files may still move across drives.
            if (Directory.Exists(source) && !string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(folder), StringComparison.OrdinalIgnoreCase))
                return "다른 드라이브의 폴더는 탐색기에서 이동해 주세요.";
            return null;
        }

        /// <summary>
        /// Returns the name as is when free; otherwise tries report (2).txt, report (3).txt and so
        /// on until neither a file nor a folder has that name.
        /// </summary>
        public static string UniqueDestination(string folder, string name)
        {
            string destination = Path.Combine(folder, name);
            if (!File.Exists(destination) && !Directory.Exists(destination))
                return destination;
            string extension = Path.GetExtension(name), baseName = Path.GetFileNameWithoutExtension(name);
            for (int i = 2; ; i++)
            {
                destination = Path.Combine(folder, $"{baseName} ({i}){extension}");
                if (!File.Exists(destination) && !Directory.Exists(destination)) return destination;
            }
        }

        /// <summary>
        /// Starting a feeding forgets the previous one, so only the last feeding can be undone.
        /// </summary>
        public void BeginMeal()
        {
            LastMeal.Clear();
            SaveJournal();
        }

        public void Move(string source, string folder)
        {
            string? invalid = Validate(source, folder);
            if (invalid != null) throw new IOException(invalid);
            string destination = UniqueDestination(folder, Path.GetFileName(Normalize(source)));
            // Each move is journaled right after it succeeds, so a failure midway leaves an exact
            // record of the moves already made.
            if (Directory.Exists(source)) Directory.Move(source, destination); else File.Move(source, destination);
            LastMeal.Add(new(source, destination)); SaveJournal();
        }

        public void Undo()
        {
            // 다수 파일 이동 중 하나라도 실패할 수 있으므로 전체 이동이 엉키지 않게 역순으로 되돌린다.
            for (int i = LastMeal.Count - 1; i >= 0; i--)
            {
                var meal = LastMeal[i];
                // Stops when something now occupies the original path; entries already reverted
                // stay reverted.
                if (File.Exists(meal.Source) || Directory.Exists(meal.Source))
                    throw new IOException("원래 위치에 같은 이름이 있어 되돌릴 수 없어요.");
                if (Directory.Exists(meal.Destination)) Directory.Move(meal.Destination, meal.Source);
                else File.Move(meal.Destination, meal.Source);
                // Each reverted entry is removed and the journal saved at once, so a later failure
                // leaves only the remaining entries to undo.
                LastMeal.RemoveAt(i); SaveJournal();
            }
        }
    }

    public static class FolderLauncher
    {
        public static void Open(string folder)
        {
            string full = Path.GetFullPath(folder);
            if (!Directory.Exists(full)) throw new DirectoryNotFoundException("연결된 폴더를 찾을 수 없어요.");
            // Opens the folder through the shell after checking that it exists.
            Process.Start(new ProcessStartInfo(full) { UseShellExecute = true, Verb = "open" });
        }
    }

    public sealed class Friend
    {
        /// <summary>
        /// A fresh random id for each new friend; loaded friends keep their saved id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Folder { get; set; } = "";
        public double X { get; set; } = 500;
        public double Y { get; set; } = 300;
        public int Character { get; set; }
        public bool Paused { get; set; }
        public bool HideIcon { get; set; }
        public bool OriginallyHidden { get; set; }
        /// <summary>
        /// 0 means the friend has never been placed; Start and AddFolder set it to 1 once a
        /// position is chosen.
        /// </summary>
        public int LayoutVersion { get; set; }
    }

    public sealed class Preferences
    {
        public bool BasicAppearance { get; set; }
        public bool EnableStartupOnFirstRun { get; set; }
        /// <summary>
        /// Defaults on, so Start checks for updates when the saved file does not set it.
        /// </summary>
        public bool AutoDownload { get; set; } = true;
        public string UpdateFeed { get; set; } = "";
        public List<Friend> Friends { get; set; } = new();
    }

    public static class Store
    {
        public static readonly string Root = RuntimePaths.DataDirectory();

        public static readonly string FileName = Path.Combine(Root, "settings.json");
        static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        /// <summary>
        /// A missing settings file is migrated from the old local application data path unless a
        /// custom data directory is set; with nothing to migrate, fresh settings that ask for
        /// startup registration are returned. An unreadable file throws and stays untouched.
        /// </summary>
        public static Preferences Load()
        {
            if (!File.Exists(FileName))
            {
                // 특수 실행 환경 전용 데이터 경로에서는 기본 경로의 기존 인스턴스 데이터를 절대 읽기/이전하지 않는다.
                string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileNyamNyam", "settings.json");
                if (Environment.GetEnvironmentVariable("FILENYAMNYAM_DATA") == null && File.Exists(legacy))
                {
                    var old = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(legacy)) ?? new();
                    // The migrated copy is written to the current location so later loads read it
                    // directly.
                    Save(old); return old;
                }
                return new() { EnableStartupOnFirstRun = true };
            }
            try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FileName)) ?? new(); }
            catch (Exception e) { throw new InvalidDataException("설정 파일을 읽지 못했습니다. 원본 설정은 보존됩니다.", e); }
        }
        internal static string Serialize(Preferences p) => JsonSerializer.Serialize(p, JsonOptions);
        public static void Save(Preferences p) => WriteJson(Serialize(p));
        internal static void WriteJson(string json) => WriteJson(FileName, json);
        /// <summary>
        /// Writes a temporary file, then replaces the target and keeps the previous version as
        /// .bak; the first write just moves the temporary file into place.
        /// </summary>
        internal static void WriteJson(string fileName, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
            string temporary = fileName + ".tmp";
            File.WriteAllText(temporary, json);
            if (File.Exists(fileName)) File.Replace(temporary, fileName, fileName + ".bak");
            else File.Move(temporary, fileName);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern void SHChangeNotify(uint eventId, uint flags, string item, nint extra);

        /// <summary>
        /// Does nothing for a missing folder or when the attribute already matches. Unhiding leaves
        /// the Hidden flag set on a folder that was hidden before adoption.
        /// </summary>
        public static void SetHidden(Friend f, bool hidden)
        {
            if (!Directory.Exists(f.Folder)) return;
            var old = File.GetAttributes(f.Folder);
            var attrs = hidden ? old | FileAttributes.Hidden
                : f.OriginallyHidden ? old : old & ~FileAttributes.Hidden;
            if (attrs != old)
            {
                File.SetAttributes(f.Folder, attrs);
                // After a change, Explorer is notified about the folder and its parent so the
                // desktop redraws without a manual refresh.
                SHChangeNotify(0x0800, 0x2005, f.Folder, 0);
                if (!hidden) SHChangeNotify(0x2000, 0x2005, f.Folder, 0);
                SHChangeNotify(0x1000, 0x2005, Path.GetDirectoryName(f.Folder)!, 0);
            }
        }
    }
}
