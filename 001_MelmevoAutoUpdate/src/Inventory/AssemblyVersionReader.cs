/*
 * Reads a version from an assembly by trying three sources in order: the informational version,
 * then the file version, then the assembly name's version. The first two are strings, so each is
 * cut at the first '-' or '+' and any '*' is turned into 0 before parsing. The third is already a
 * Version and may itself be null.
 */
using System.Reflection;

namespace Melmevo.AutoUpdate.Inventory;

/// <summary>
/// Plain <see cref="Version"/> from an assembly's strongly-typed version attributes.
/// </summary>
internal static class AssemblyVersionReader
{
    public static Version? Read(Assembly assembly)
    {
        // <PackageVersion> lands in InformationalVersion with SemVer build metadata
        // (1.2.3+abc1234); Version.TryParse does not accept the "+sha" suffix.
        if (TryParseTrimmed(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, out var v))
        {
            return v;
        }

        if (TryParseTrimmed(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out v))
        {
            return v;
        }

        return assembly.GetName().Version;
    }

    /// <summary>
    /// Null or empty input returns false with a null version, so the caller moves on to the next
    /// source.
    /// </summary>
    private static bool TryParseTrimmed(string? raw, out Version? version)
    {
        if (!string.IsNullOrEmpty(raw))
        {
            var trimmed = TrimSemVerSuffix(raw);
            // A wildcard part (e.g. "8.9.1.*") is not accepted by Version.TryParse,
            // so map "*" to 0.
            trimmed = trimmed.Replace('*', '0');
            if (Version.TryParse(trimmed, out var v))
            {
                version = v;
                return true;
            }
        }

        version = null;
        return false;
    }

    /// <summary>
    /// Cuts at whichever of '-' or '+' comes first, so "1.2.3-rc+abc" becomes "1.2.3".
    /// </summary>
    private static string TrimSemVerSuffix(string s)
    {
        var i = s.IndexOfAny(['-', '+']);
        return i >= 0 ? s.Substring(0, i) : s;
    }
}
