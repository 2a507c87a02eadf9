/*
 * Records the requested update version on disk before installing, and on the next start compares
 * it with the running version to report success or failure once.
 */
using System.IO;
using System.Text.Json;

namespace FileNyamNyam;

static class UpdateReceipt
{
    static string FileName => Path.Combine(Store.Root, "update-attempt.json");

    internal static void Begin(string target) => File.WriteAllText(FileName,
            JsonSerializer.Serialize(new Attempt(target, DateTime.UtcNow)));

    internal static string? Check(Version current)
    {
        if (!File.Exists(FileName)) return null;
        var attempt = JsonSerializer.Deserialize<Attempt>(File.ReadAllText(FileName));
        // An unreadable target returns null and leaves the file in place.
        if (attempt is null || !Version.TryParse(attempt.Target, out var target)) return null;
        // The receipt is deleted so the message appears only once.
        File.Delete(FileName);
        // Target 1.4.0 with current 1.3.2 reports the unfinished install; otherwise the current
        // version is shown with three parts.
        return current < target
            ? $"v{attempt.Target} 설치가 완료되지 않아 이전 버전으로 실행됐어요. 설치 폴더를 사용하는 프로그램을 닫고 다시 시도해 주세요."
            : $"v{current.ToString(3)}로 업데이트됐어요.";
    }

    internal sealed record Attempt(string Target, DateTime Requested);
}
