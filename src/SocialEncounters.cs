/*
 * Places a dropped character beside a companion without overlapping other rectangles, and
 * rate-limits meetings between pairs of characters by distance and a random per-pair cooldown.
 */
using System.Windows;

namespace FileNyamNyam;

public sealed class SocialEncounters
{
    readonly Dictionary<string, DateTime> cooldowns = new(StringComparer.Ordinal);
    public const double DropGap = 34;

    public static bool Overlaps(Rect a, Rect b)
    {
        var intersection = Rect.Intersect(a, b);
        // Rectangles that only share an edge intersect with zero width or height and don't count.
        return !intersection.IsEmpty && intersection.Width > 0 && intersection.Height > 0;
    }


    public static Point? FindDropPosition(Point preferred, Size size, Rect companion, IEnumerable<Rect> obstacles, Rect area)
    {
        var blocked = new List<Rect>(obstacles);
        // The companion is a value copy, so growing it 34 sideways and 12 vertically leaves the
        // caller's rectangle alone; 100–150 becomes 66–184.
        companion.Inflate(DropGap, 12);
        blocked.Add(companion);
        var candidates = new[]
        {
            new Point(companion.Left - size.Width - 1, preferred.Y),
            new Point(companion.Right + 1, preferred.Y)
        };
        Point? side = null;
        foreach (var candidate in candidates)
        {
            // Each side must lie within 220 of the preferred point and be free; the nearer valid
            // side wins.
            if ((candidate - preferred).Length > 220 || !Navigation.IsFree(new Rect(candidate, size), blocked, area))
                continue;
            if (side is null || (candidate - preferred).Length < (side.Value - preferred).Length)
                side = candidate;
        }

        if (side is not null)
            return side;
        var fallback = Navigation.FindFree(preferred, size, blocked, area);
        // The general search result is also rejected when farther than 220, which gives null.
        return fallback is { } fallbackPoint && (fallbackPoint - preferred).Length <= 220 ? fallback : null;
    }

    public bool TryMeet(string a, string b, Point pa, Point pb, DateTime now)
    {
        if (a == b || (pa - pb).Length > 170) return false;
        // The key ignores argument order, so ("b", "a") and ("a", "b") share one cooldown.
        var key = string.CompareOrdinal(a, b) < 0 ? $"{a}:{b}" : $"{b}:{a}";
        if (cooldowns.TryGetValue(key, out var until) && now < until) return false;
        // Next's upper bound is exclusive, giving 45 to 75 seconds before the same pair can meet
        // again.
        cooldowns[key] = now.AddSeconds(Random.Shared.Next(45, 76));
        return true;
    }

}
