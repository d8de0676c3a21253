/*
 * Decides whether a license string restricts use. A blank string counts as restricted, as does
 * noncommercial, no-derivatives, editorial or "standard" wording, or anything not naming CC0,
 * public domain or attribution. All matching is lowercase substring search.
 */
namespace AssetLibrary.Sources;

public static class Licenses
{
    public static bool IsRestricted(string? license)
    {
        if (string.IsNullOrWhiteSpace(license)) return true;
        string l = license.ToLowerInvariant();
        if (l.Contains("noncommercial") || l.Contains("non-commercial") || l.Contains("-nc") || l.Contains(" nc")
            || l.Contains("noderiv") || l.Contains("-nd") || l.Contains(" nd")
            || l.Contains("editorial") || l.Contains("standard"))
            return true;
        return !(l.Contains("cc0") || l.Contains("public domain")
            || l.Contains("attribution") || l.Contains("cc-by") || l.Contains("cc by"));
    }
}
