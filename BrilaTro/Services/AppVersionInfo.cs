/*
 * Works out the running application's version as a three-part "major.minor.build" string and
 * compares version labels given in that form or with a "V." prefix. Canonical walks a chain of
 * version sources and returns the first that TryNormalize accepts, and Display prefixes it with
 * "V.". TryParse and Compare both go through TryNormalize, so every path shares one normalization.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace BrilaTro.Services
{
    public static class AppVersionInfo
    {
        public static string Canonical
        {
            get
            {
                // Sources are tried in order: the informational version attribute, the file's
                // ProductVersion, its FileVersion, then the assembly version. Any exception in the
                // chain is swallowed and "0.0.0" is returned.
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    var informational = assembly
                        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
                        .InformationalVersion;
                    if (TryNormalize(informational, out var normalized))
                    {
                        return normalized;
                    }

                    var executable = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                    if (TryNormalize(executable.ProductVersion, out normalized))
                    {
                        return normalized;
                    }

                    if (TryNormalize(executable.FileVersion, out normalized))
                    {
                        return normalized;
                    }

                    var version = assembly.GetName().Version;
                    if (version != null)
                    {
                        // Revision is dropped so the result matches TryNormalize's three-part
                        // form.
                        return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", version.Major, version.Minor, version.Build);
                    }
                }
                catch
                {
                }

                return "0.0.0";
            }
        }

        public static string Display => $"V.{Canonical}";

        /// <summary>Etiket veya ham versiyon dizesinden (ör. "V.1.1.2", "1.2.3.4") sıralanabilir <see cref="Version"/> çıkarır.</summary>
        public static bool TryParse(string? raw, out Version? version)
        {
            version = null;
            if (!TryNormalize(raw, out var canonical))
            {
                return false;
            }

            // The canonical form always has three parts, so the resulting Version carries Build
            // but no Revision. A fourth part in the label therefore plays no role in ordering.
            return System.Version.TryParse(canonical, out version)
                   || System.Version.TryParse(canonical + ".0", out version);
        }

        /// <param name="left">Cloud veya yerel (V.x.y.z veya x.y.z)</param>
        /// <param name="right">Karşı taraf</param>
        /// <returns>&lt;0 left daha eski, 0 eşit, &gt;0 left daha yeni</returns>
        public static int Compare(string? left, string? right)
        {
            var lOk = TryParse(left, out var lv);
            var rOk = TryParse(right, out var rv);
            if (!lOk && !rOk)
            {
                return string.Compare(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            if (!lOk)
            {
                return -1;
            }

            if (!rOk)
            {
                return 1;
            }

            return lv!.CompareTo(rv!);
        }

        /// <summary>Cloud veya yerel sürüm etiketini standart "1.1.2" biçimine çevirir.</summary>
        public static bool TryNormalize(string? raw, out string? canonical)
        {
            // Example: "V.1.1.2+abc" becomes "1.1.2", "v2.0" becomes "2.0.0". A two-part
            // value parses with Build = -1, which is written as 0.
            canonical = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var value = raw!.Trim();
            var plus = value.IndexOf('+');
            if (plus >= 0)
            {
                value = value.Substring(0, plus).Trim();
            }

            if (value.StartsWith("V.", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(2).Trim();
            }
            else if (value.Length > 0 && (value[0] == 'v' || value[0] == 'V') && value.Length > 1 && char.IsDigit(value[1]))
            {
                value = value.Substring(1).Trim();
            }

            // The ".0" retry lets a bare number parse: "5" becomes "5.0" and then canonical
            // "5.0.0".
            if (!System.Version.TryParse(value, out var parsed)
                && !System.Version.TryParse(value + ".0", out parsed))
            {
                return false;
            }

            canonical = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
            return true;
        }
    }
}
