namespace SelvaFen.Core.Reporting;

/// <summary>
/// Shortens a path that does not fit a cell, keeping both ends.
/// </summary>
public static class PathEllipsis
{
    public const string Ellipsis = "…";

    /// <remarks>
    /// When the path has no folder part, or no head of it fits beside the last
    /// segment, only the end of the path is kept.
    /// </remarks>
    public static string Fit(string path, Func<string, double> width, double available)
    {
        if (string.IsNullOrEmpty(path) || width(path) <= available) return path;

        // Only backslashes count. split > 0 keeps a leading backslash from being taken as a folder
        // part.
        var split = path.LastIndexOf('\\');
        if (split > 0)
        {
            var tail = path[split..];
            var head = Longest(split, n => width(path[..n] + Ellipsis + tail) <= available);
            if (head > 0) return path[..head] + Ellipsis + tail;
        }

        // keep can be 0, which leaves the ellipsis alone.
        var keep = Longest(path.Length, n => width(Ellipsis + path[^n..]) <= available);
        return Ellipsis + path[^keep..];
    }

    /// <summary>The greatest length in [0, max] that fits, by bisection.</summary>
    static int Longest(int max, Func<int, bool> fits)
    {
        var lo = 0;
        var hi = max;
        while (lo < hi)
        {
            // Rounding up ensures lo always advances. With lo 3 and hi 4, mid is 4, not 3, which
            // would loop forever. The search assumes fits stays true up to some length and false
            // beyond it.
            var mid = (lo + hi + 1) / 2;
            if (fits(mid)) lo = mid;
            else hi = mid - 1;
        }
        return lo;
    }
}
