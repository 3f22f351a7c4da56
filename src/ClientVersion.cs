using System;

public static class ClientVersion
{
    public const string Current = "26.11.04";

    public const string HeaderName = "X-Client-Version";

    public static bool UpdateRequired;

    static bool tryParse(string s, out int major, out int minor, out int day)
    {
        major = minor = day = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var p = s.Trim().Split('.');
        // Accepts "major.minor" or "major.minor.day"; a missing third part reads as day 0, so
        // "26.11" equals "26.11.0".
        if (p.Length != 2 && p.Length != 3) return false;
        return int.TryParse(p[0], out major) && int.TryParse(p[1], out minor) &&
               (p.Length == 2 || int.TryParse(p[2], out day));
    }

    // True when the server reports a build newer than this app. Unparseable on
    // either side reads as "not older", so a malformed header never locks
    // someone out of the game.
    public static bool IsOlderThan(string serverVersion)
    {
        int m1, n1, d1, m2, n2, d2;
        if (!tryParse(Current, out m1, out n1, out d1) ||
            !tryParse(serverVersion, out m2, out n2, out d2))
            return false;
        // Parts compare numerically from major down, so "26.9.1" is older than "26.11.0" even
        // though it sorts later as text.
        if (m1 != m2) return m1 < m2;
        if (n1 != n2) return n1 < n2;
        return d1 < d2;
    }
}
