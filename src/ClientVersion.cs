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
        int appMajor, appMinor, appDay, serverMajor, serverMinor, serverDay;
        if (!tryParse(Current, out appMajor, out appMinor, out appDay) ||
            !tryParse(serverVersion, out serverMajor, out serverMinor, out serverDay))
            return false;
        // Parts compare numerically from major down, so "26.9.1" is older than "26.11.0" even
        // though it sorts later as text.
        if (appMajor != serverMajor) return appMajor < serverMajor;
        if (appMinor != serverMinor) return appMinor < serverMinor;
        return appDay < serverDay;
    }
}
