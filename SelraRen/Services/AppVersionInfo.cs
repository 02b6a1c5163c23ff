/*
 * Produces, parses and compares versions in a fixed Major.Minor.Build form. Canonical tries the
 * informational version, then the file's product version, then its file version, then the assembly
 * version. Each candidate goes through TryNormalize, and "0.0.0" is the result when none succeeds
 * or an exception is thrown. TryParse and Compare use the same normalisation, so "V.1.2" and
 * "1.2.0+abc" compare as equal.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace BrilaTro.Services
{
    /// <summary>
    /// Reads the version from AssemblyInformationalVersion (e.g. "1.0.1+abc1234"),
    /// falling back to the file and assembly versions.
    /// </summary>
    public static class AppVersionInfo
    {
        public static string Canonical
        {
            get
            {
                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                    // The null check only narrows nullability; a true return always sets
                    // canonical.
                    if (TryNormalize(info?.InformationalVersion, out var canonical) && canonical != null)
                        return canonical;

                    var fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                    if (TryNormalize(fvi.ProductVersion, out canonical) && canonical != null)
                        return canonical;
                    if (TryNormalize(fvi.FileVersion, out canonical) && canonical != null)
                        return canonical;

                    var v = asm.GetName().Version;
                    if (v != null)
                        return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", v.Major, v.Minor, v.Build);
                }
                catch { }

                return "0.0.0";
            }
        }

        public static string Display => "V." + Canonical;

        public static bool TryParse(string? raw, out Version? version)
        {
            version = null;
            if (!TryNormalize(raw, out var canonical) || canonical == null)
                return false;

            // TryNormalize always returns three parts, so the first parse normally succeeds and
            // gives a Version whose Revision is -1.
            return Version.TryParse(canonical, out version)
                   || Version.TryParse(canonical + ".0", out version);
        }

        /// <summary>
        /// If neither side parses, the raw strings are compared ordinally without case. If only one
        /// parses, it ranks higher, so Compare("abc", "1.0") is -1 and Compare("v1.2", "1.2.0") is
        /// 0.
        /// </summary>
        public static int Compare(string? left, string? right)
        {
            var hasLeft = TryParse(left, out var l);
            var hasRight = TryParse(right, out var r);

            if (!hasLeft && !hasRight)
                return string.Compare(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            if (!hasLeft)
                return -1;
            if (!hasRight)
                return 1;

            return l!.CompareTo(r);
        }

        /// <summary>Strip +sha, V. / v prefix; returns Major.Minor.Build.</summary>
        public static bool TryNormalize(string? raw, out string? canonical)
        {
            canonical = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var s = raw.Trim();
            // Build metadata is cut off, for example "1.0.1+abc1234" becomes "1.0.1".
            var plus = s.IndexOf('+');
            if (plus >= 0)
                s = s.Substring(0, plus).Trim();

            // "V." is removed in any letter case. A bare v or V is removed only when a digit
            // follows, so "v2.1" becomes "2.1" but "version" is left alone and fails to parse.
            if (s.StartsWith("V.", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(2).Trim();
            else if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V') && s.Length > 1 && char.IsDigit(s[1]))
                s = s.Substring(1).Trim();

            // Appending ".0" accepts a one-part input: "5" parses as 5.0. The Build of such a
            // version is -1, so it is written as 0 and the result becomes "5.0.0".
            if (!Version.TryParse(s, out var v) && !Version.TryParse(s + ".0", out v))
                return false;

            canonical = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", v.Major, v.Minor, Math.Max(v.Build, 0));
            return true;
        }
    }
}
