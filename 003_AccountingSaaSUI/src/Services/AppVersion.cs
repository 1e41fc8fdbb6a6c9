namespace AccountingSaaS.UI.Services;

public static class AppVersion
{
    /// <summary>
    /// True when <paramref name="latest"/> is a higher version than <paramref name="current"/>
    /// (e.g. "1.2.0" over "1.1.0"); a leading "v" is ignored, and a value that does not parse
    /// counts as not newer.
    /// </summary>
    public static bool IsNewerVersion(string current, string? latest)
    {
        return TryParse(current, out var cur) && TryParse(latest, out var lat) && lat > cur;
    }

    private static bool TryParse(string? text, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim().TrimStart('v', 'V');
        if (!Version.TryParse(s, out var v)) return false;
        // Missing parts count as 0, so "1.1" equals "1.1.0".
        version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return true;
    }
}
