/*
 * Finds a top-left point where a rectangle of the given size fits inside an area without
 * overlapping any obstacle, as near as possible to a preferred point. FindFree first drops
 * obstacles outside the area and tries the preferred point clamped into the area. It then builds
 * candidate X and Y values from the area edges and from positions just beyond each obstacle edge.
 * It walks the grid of those values in order of squared distance from the preferred point,
 * checking each with IsFree.
 */
using System.Windows;

namespace FileNyamNyam;

/// <summary>
/// Pick a free spot of a given size inside an area, as close as possible to a
/// preferred spot, but never on top of an obstacle.
/// </summary>
public static class Navigation
{
    public static bool IsFree(Rect candidate, IEnumerable<Rect> obstacles, Rect area)
    {
        if (!area.Contains(candidate)) return false;
        foreach (var ob in obstacles)
            if (ob.IntersectsWith(candidate)) return false;
        return true;
    }

    /// <summary>
    /// Search outward from the preferred spot instead of only walking along its row/column.
    /// </summary>
    public static Point? FindFree(Point preferred, Size size, IEnumerable<Rect> obstacles, Rect area)
    {
        // A rectangle larger than the area can never fit.
        if (area.Width < size.Width || area.Height < size.Height) return null;

        var obs = new List<Rect>();
        foreach (var ob in obstacles)
        {
            if (!ob.IntersectsWith(area)) continue;
            // An obstacle covering the whole area leaves no free spot.
            if (ob.Contains(area)) return null;
            obs.Add(ob);
        }

        // Clamping keeps the rectangle inside the area: with an area spanning 0 to 100, a width of
        // 20 and a preferred X of 95, X becomes 80.
        var first = new Point(
            Math.Clamp(preferred.X, area.Left, area.Right - size.Width),
            Math.Clamp(preferred.Y, area.Top, area.Bottom - size.Height));
        if (IsFree(new Rect(first, size), obs, area)) return first;

        var xs = new HashSet<double> { first.X, area.Left, area.Right - size.Width };
        var ys = new HashSet<double> { first.Y, area.Top, area.Bottom - size.Height };
        foreach (var ob in obs)
        {
            // The one-unit gap keeps candidates off the obstacle edge, since IntersectsWith counts
            // touching edges as overlap; an obstacle Left of 50 with width 20 gives X 29.
            xs.Add(Math.Clamp(ob.Left - size.Width - 1, area.Left, area.Right - size.Width));
            xs.Add(Math.Clamp(ob.Right + 1, area.Left, area.Right - size.Width));
            ys.Add(Math.Clamp(ob.Top - size.Height - 1, area.Top, area.Bottom - size.Height));
            ys.Add(Math.Clamp(ob.Bottom + 1, area.Top, area.Bottom - size.Height));
        }

        var sortedXs = new List<double>(xs);
        var sortedYs = new List<double>(ys);
        // Each axis is ordered by distance from the preferred coordinate, so a higher index never
        // lies closer on that axis.
        sortedXs.Sort((a, b) => Math.Abs(a - preferred.X).CompareTo(Math.Abs(b - preferred.X)));
        sortedYs.Sort((a, b) => Math.Abs(a - preferred.Y).CompareTo(Math.Abs(b - preferred.Y)));

        var visited = new HashSet<(int X, int Y)>();
        // A cell is a pair of indices into the sorted lists, with its squared distance from the
        // preferred point as priority.
        var queue = new PriorityQueue<(int X, int Y), double>();
        void Enqueue(int x, int y)
        {
            if (x >= sortedXs.Count || y >= sortedYs.Count) return;
            if (!visited.Add((x, y))) return;
            var dx = sortedXs[x] - preferred.X;
            var dy = sortedYs[y] - preferred.Y;
            queue.Enqueue((x, y), dx * dx + dy * dy);
        }

        Enqueue(0, 0);
        while (queue.TryDequeue(out var cell, out _))
        {
            var candidate = new Point(sortedXs[cell.X], sortedYs[cell.Y]);
            if (IsFree(new Rect(candidate, size), obs, area)) return candidate;
            // Moving one index further never lowers the distance, so cells leave the queue in
            // nondecreasing distance and the first free one is the nearest grid candidate.
            Enqueue(cell.X + 1, cell.Y);
            Enqueue(cell.X, cell.Y + 1);
        }

        // Every grid combination overlaps an obstacle.
        return null;
    }
}
