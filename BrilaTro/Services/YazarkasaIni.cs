/*
 * Keeps fiscal device settings in an INI file and answers which device brand is enabled, whether
 * it is online and how to reach it. IniFile loads the whole file into a case-insensitive section,
 * key and value map on construction, edits that map in memory and rewrites the file only on Save.
 * YazarkasaIniStore resolves the file path and opens a fresh IniFile on every call, so each read
 * sees what is on disk at that moment. It also maps free-text brand names onto its brand
 * constants. Many store methods catch every exception and return a fixed default, while Open and
 * SavePaygoDepartmentLimit let file errors reach the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services
{
    /// <summary>
    /// yazarkasa.ini okuma/yazma.
    /// </summary>
    public sealed class IniFile
    {
        private readonly string _path;
        /// <summary>
        /// Sections and keys both compare case-insensitively. As a result, "[general]" and
        /// "[General]" in the file merge into one section, and a later duplicate key overwrites an
        /// earlier one.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
            _data = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(
                StringComparer.OrdinalIgnoreCase);

        public IniFile(string path)
        {
            // A path that does not exist yet gives an empty map; nothing is created on disk until
            // Save.
            _path = path ?? throw new ArgumentNullException(nameof(path));
            if (File.Exists(_path))
            {
                Load();
            }
        }

        public string FilePath => _path;

        /// <summary>
        /// A missing section or key returns the fallback, and a null fallback becomes the empty
        /// string. A key present with an empty value returns that empty value, not the fallback.
        /// </summary>
        public string Read(string section, string key, string fallback = "")
        {
            System.Collections.Generic.Dictionary<string, string> sec;
            if (_data.TryGetValue(section, out sec) && sec.TryGetValue(key, out var value))
            {
                return value ?? fallback;
            }

            return fallback ?? string.Empty;
        }

        /// <summary>
        /// Unlike Read, this tells a key stored with an empty value apart from an absent key, which
        /// EnsureDefaultsIfMissing relies on.
        /// </summary>
        public bool HasKey(string section, string key)
        {
            System.Collections.Generic.Dictionary<string, string> sec;
            return _data.TryGetValue(section, out sec) && sec.ContainsKey(key);
        }

        /// <summary>
        /// Only the in-memory map changes. A null value is stored as empty, and nothing reaches
        /// disk until Save.
        /// </summary>
        public void Write(string section, string key, string value)
        {
            System.Collections.Generic.Dictionary<string, string> sec;
            if (!_data.TryGetValue(section, out sec))
            {
                sec = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _data[section] = sec;
            }

            sec[key] = value ?? string.Empty;
        }

        /// <summary>
        /// Rewrites the whole file from the map with sections and keys sorted case-insensitively,
        /// so the file's original order and its comment lines are not kept. The folder is created
        /// first so that a first save into a new location works.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var sb = new StringBuilder();
            foreach (var sectionName in System.Linq.Enumerable.OrderBy(_data.Keys, s => s, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append('[').Append(sectionName).AppendLine("]");
                foreach (var kv in System.Linq.Enumerable.OrderBy(_data[sectionName], k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    sb.Append(kv.Key).Append('=').AppendLine(kv.Value ?? string.Empty);
                }

                sb.AppendLine();
            }

            // With Encoding.UTF8 the text starts with a UTF-8 byte order mark, which ReadAllLines
            // with the same encoding in Load reads past.
            File.WriteAllText(_path, sb.ToString(), Encoding.UTF8);
        }

        private void Load()
        {
            // Clearing first makes Load a full reload rather than a merge into earlier contents.
            _data.Clear();
            System.Collections.Generic.Dictionary<string, string> current = null;
            foreach (var rawLine in File.ReadAllLines(_path, Encoding.UTF8))
            {
                var line = (rawLine ?? string.Empty).Trim();
                // Lines are trimmed before any test, so indented comments, headers and keys are
                // still recognized.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                // A repeated header reopens the existing section instead of replacing it, so a
                // section split across the file is merged. "[]" yields a section with an empty
                // name.
                if (line.StartsWith("[") && line.EndsWith("]") && line.Length >= 2)
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!_data.ContainsKey(name))
                    {
                        _data[name] = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    current = _data[name];
                    continue;
                }

                // Key lines that appear before the first section header have no section to go into
                // and are dropped.
                if (current == null)
                {
                    continue;
                }

                // A line with no '=' is skipped, and so is a line starting with '=', because its
                // key would be empty.
                var eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                // Only the first '=' splits, so "Url=a=b" gives key "Url" and value "a=b". Spaces
                // around both parts are removed, and quotes are kept as part of the value.
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                current[key] = value;
            }
        }
    }

    /// <summary>
    /// No state is cached between calls: each method that reads builds a new IniFile through Open.
    /// IsBrandActive, for example, reads the file twice. ActiveBrand values are passed through
    /// NormalizeBrand whenever they are read.
    /// </summary>
    public static class YazarkasaIniStore
    {
        public const string SectionGeneral = "General";
        public const string SectionPaygo = "Paygo";
        public const string SectionInpos = "InPOS";
        public const string SectionBeko = "BekoX30";
        public const string SectionHugin = "Hugin";
        public const string SectionProPay = "PROPAY";
        public const string BrandPaygo = "PAYGO";
        public const string BrandInpos = "INPOS";
        public const string BrandBeko = "BEKOX30";
        public const string BrandHugin = "HUGIN";
        public const string BrandPavo = "PAVO";
        public const string BrandProPay = "PROPAY";
        public const string KeyActiveBrand = "ActiveBrand";
        public const string KeyEnabled = "Enabled";
        public const string KeyDepartmentLimit = "DepartmentLimit";
        /// <summary>Varsayılan Paygo departman sınırı (TL).</summary>
        public static readonly decimal DefaultDepartmentLimit = 12000m;

        // Yalnızca testlerde App kaynakları dışındaki klasörlere (ör. repo) yazmamak için.
        private static string? _filePathOverride;

        /// <summary>
        /// Blank input clears the override so that FilePath returns to the per-user location. Any
        /// other value is made absolute against the current directory at the time of this call.
        /// </summary>
        public static void ConfigureFilePathForTests(string? absoluteFilePath)
        {
            _filePathOverride = string.IsNullOrWhiteSpace(absoluteFilePath)
                ? null
                : Path.GetFullPath(absoluteFilePath);
        }

        /// <summary>
        /// When no test path is set, the file lives in the user's local application data folder
        /// under "BrilaTro".
        /// </summary>
        public static string FilePath => _filePathOverride
                                         ?? Path.Combine(
                                             Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                             "BrilaTro",
                                             "yazarkasa.ini");

        /// <summary>
        /// Reads the file as it is now, and a missing file yields an empty IniFile. Read errors
        /// propagate to the caller.
        /// </summary>
        public static IniFile Open()
        {
            return new IniFile(FilePath);
        }

        /// <summary>
        /// Matching is by containment and ignores case, so text with extra words around a
        /// recognized name still maps to that name's constant. The checks run in a fixed order, so
        /// text containing two names maps to the one tested first. Blank or unrecognized text
        /// yields the empty string, which each Is…Brand helper then treats as no match.
        /// </summary>
        public static string NormalizeBrand(string brand)
        {
            if (string.IsNullOrWhiteSpace(brand))
            {
                return string.Empty;
            }

            var trimmed = brand.Trim();
            if (trimmed.IndexOf("inpos", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return BrandInpos;
            }

            if (trimmed.IndexOf("beko", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return BrandBeko;
            }

            if (trimmed.IndexOf("hugin", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return BrandHugin;
            }

            if (trimmed.IndexOf("paygo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return BrandPaygo;
            }

            if (trimmed.IndexOf("pavo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return BrandPavo;
            }

            if (trimmed.IndexOf("propay", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return BrandProPay;
            }

            return string.Empty;
        }

        public static bool IsPaygoBrand(string brand)
        {
            return string.Equals(NormalizeBrand(brand), BrandPaygo, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsInposBrand(string brand)
        {
            return string.Equals(NormalizeBrand(brand), BrandInpos, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBekoBrand(string brand)
        {
            return string.Equals(NormalizeBrand(brand), BrandBeko, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsHuginBrand(string brand)
        {
            return string.Equals(NormalizeBrand(brand), BrandHugin, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPavoBrand(string brand)
        {
            return string.Equals(NormalizeBrand(brand), BrandPavo, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsProPayBrand(string brand)
        {
            return string.Equals(NormalizeBrand(brand), BrandProPay, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>İş modeli kartlarında gösterilecek ürün adı (ör. PAVO, Beko X30).</summary>
        public static string GetBrandDisplayName(string? brand)
        {
            var canonical = NormalizeBrand(brand);
            if (string.Equals(canonical, BrandInpos, StringComparison.OrdinalIgnoreCase))
            {
                return "INPOS";
            }

            if (string.Equals(canonical, BrandBeko, StringComparison.OrdinalIgnoreCase))
            {
                return "Beko X30";
            }

            if (string.Equals(canonical, BrandHugin, StringComparison.OrdinalIgnoreCase))
            {
                return "Hugin";
            }

            if (string.Equals(canonical, BrandPaygo, StringComparison.OrdinalIgnoreCase))
            {
                return "Paygo";
            }

            if (string.Equals(canonical, BrandPavo, StringComparison.OrdinalIgnoreCase))
            {
                return "PAVO";
            }

            if (string.Equals(canonical, BrandProPay, StringComparison.OrdinalIgnoreCase))
            {
                return "ProPay";
            }

            // Unrecognized, non-blank input is returned trimmed rather than emptied, so a label
            // can still be shown for a brand without a constant here.
            return string.IsNullOrWhiteSpace(brand) ? string.Empty : brand.Trim();
        }

        public static bool IsProPayYazarkasaActive()
        {
            return IsBrandActive(BrandProPay);
        }

        /// <summary>[General] Enabled değeri 1/true/yes/on ise yazarkasa etkindir.</summary>
        public static bool IsYazarkasaEnabled()
        {
            // A missing key, an unreadable file and any value other than the accepted tokens all
            // give false, so the device stays off unless it is explicitly enabled.
            try
            {
                var raw = (Open().Read(SectionGeneral, KeyEnabled, "") ?? string.Empty).Trim();
                return raw == "1"
                       || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Yazarkasa etkinse <c>[General] OnlineMode</c> değerini okur; değer yoksa online kabul edilir.
        /// </summary>
        public static bool IsFiscalOnline()
        {
            // A disabled device is never reported online. When the device is enabled, an exception
            // while reading OnlineMode also counts as online.
            try
            {
                if (!IsYazarkasaEnabled())
                {
                    return false;
                }

                var raw = (Open().Read(SectionGeneral, "OnlineMode", "") ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(raw))
                {
                    return true;
                }

                // These are the same tokens IsYazarkasaEnabled accepts; any other non-empty value,
                // such as "0", means offline.
                return raw == "1"
                       || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>[General] OnlineMode değerini yazar.</summary>
        public static void SetFiscalOnline(bool online)
        {
            // Writes "1" or "0", both of which IsFiscalOnline understands. The file is reloaded
            // before writing so that other keys survive. Any error is swallowed, so callers get no
            // signal that the write failed.
            try
            {
                var ini = Open();
                ini.Write(SectionGeneral, "OnlineMode", online ? "1" : "0");
                ini.Save();
            }
            catch
            {
            }
        }

        /// <summary>Yazarkasa etkin ve online ise true.</summary>
        public static bool UseFiscalDevice()
        {
            // The first test only short-circuits, because IsFiscalOnline also returns false when
            // the device is disabled.
            return IsYazarkasaEnabled() && IsFiscalOnline();
        }

        /// <summary>
        /// [General] Enabled / ActiveBrand yoksa varsayılanlarını yazar.
        /// </summary>
        public static void EnsureDefaultsIfMissing()
        {
            // Because HasKey is checked rather than Read, a key present with an empty value is
            // left as it is. The written defaults leave the device disabled with no brand.
            try
            {
                // Captured before Open so that the log can tell a new file ("new-file") from an
                // existing file that lacks a key ("missing-key").
                var existed = File.Exists(FilePath);
                var ini = Open();
                var wrote = false;

                if (!ini.HasKey(SectionGeneral, KeyEnabled))
                {
                    ini.Write(SectionGeneral, KeyEnabled, "0");
                    wrote = true;
                    LogBrand("DEFAULT_ENABLED", "0", null, existed ? "missing-key" : "new-file");
                }

                if (!ini.HasKey(SectionGeneral, KeyActiveBrand))
                {
                    ini.Write(SectionGeneral, KeyActiveBrand, string.Empty);
                    wrote = true;
                    LogBrand("DEFAULT_BRAND", string.Empty, null, existed ? "missing-key" : "new-file");
                }

                // A missing file has neither key, so it is always saved here and so created on
                // disk. An existing file that already has both keys is not rewritten.
                if (wrote || !existed)
                {
                    ini.Save();
                }
            }
            catch (Exception ex)
            {
                // LogBrand catches its own errors, so this handler cannot throw.
                LogBrand("DEFAULT_EX", null, null, ex.Message);
            }
        }

        public static string GetActiveBrand()
        {
            try
            {
                // The value is normalized, so an unrecognized brand in the file reads as the empty
                // string.
                return NormalizeBrand(Open().Read(SectionGeneral, KeyActiveBrand, ""));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// ActiveBrand + Enabled tek yazım; sonra disk'ten geri okuyup doğrula (ini-only truth).
        /// </summary>
        public static bool TrySaveActiveBrand(string? brand, bool enabled, out string savedCanonical, out string error)
        {
            // savedCanonical is set before any file access, so callers see the normalized brand
            // even when the save fails. Text that NormalizeBrand does not recognize is saved as an
            // empty ActiveBrand, and the call still returns true because the read-back is empty
            // too.
            var canonical = NormalizeBrand(brand);
            savedCanonical = canonical;
            error = null;
            try
            {
                var ini = Open();
                ini.Write(SectionGeneral, KeyActiveBrand, canonical);
                ini.Write(SectionGeneral, KeyEnabled, enabled ? "1" : "0");
                ini.Save();

                // A second IniFile is built straight from disk instead of reusing ini, so the
                // check sees what Save actually wrote. Only ActiveBrand is compared, not Enabled.
                var readBack = NormalizeBrand(new IniFile(FilePath).Read(SectionGeneral, KeyActiveBrand, ""));
                if (!string.Equals(readBack, canonical, StringComparison.OrdinalIgnoreCase))
                {
                    error = "ActiveBrand doğrulaması başarısız. Yazılan=" + canonical + " Okunan=" + readBack;
                    LogBrand("VERIFY_FAIL", canonical, readBack, error);
                    return false;
                }

                LogBrand("SAVE_OK", canonical, readBack, FilePath);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                LogBrand("SAVE_EX", canonical, null, ex.Message);
                return false;
            }
        }

        public static bool IsBrandActive(string brand)
        {
            try
            {
                if (!IsYazarkasaEnabled())
                {
                    return false;
                }

                // Both sides are normalized, so any two texts that map to the same constant count
                // as equal.
                return string.Equals(GetActiveBrand(), NormalizeBrand(brand), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsPaygoYazarkasaActive()
        {
            return IsBrandActive(BrandPaygo);
        }

        /// <summary>[Paygo] DepartmentLimit (TL); geçersizse varsayılan.</summary>
        public static decimal GetPaygoDepartmentLimit()
        {
            // Missing, unparsable, zero or negative values and read errors all give
            // DefaultDepartmentLimit, which is 12000.
            try
            {
                var raw = (Open().Read(SectionPaygo, KeyDepartmentLimit, "") ?? string.Empty).Trim();
                if (TryParseDepartmentLimit(raw, out var limit))
                {
                    return limit;
                }
            }
            catch
            {
            }

            return DefaultDepartmentLimit;
        }

        /// <summary>
        /// Non-positive input is replaced by the default before writing. File errors are not caught
        /// and reach the caller.
        /// </summary>
        public static void SavePaygoDepartmentLimit(decimal limitTl)
        {
            if (limitTl <= 0m)
            {
                limitTl = DefaultDepartmentLimit;
            }

            // The limit is rounded to a whole number, halves away from zero, so 12500.5 becomes
            // 12501. It is written with invariant culture and no separators, so
            // TryParseDepartmentLimit reads it back unchanged.
            var ini = Open();
            ini.Write(SectionPaygo, KeyDepartmentLimit,
                Math.Round(limitTl, 0, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture));
            ini.Save();
        }

        public static bool TryParseDepartmentLimit(string raw, out decimal limitTl)
        {
            limitTl = 0m;
            var s = (raw ?? string.Empty).Trim();
            if (s.Length == 0)
            {
                return false;
            }

            // Spaces are removed first. tr-TR uses '.' for thousands and ',' for decimals, so
            // "12.000" parses as 12000. With no ',' and a last '.' not followed by exactly three
            // characters, invariant culture is tried first, so "12000.50" also parses. Values of
            // zero or less are rejected.
            s = s.Replace(" ", string.Empty);
            var lastDot = s.LastIndexOf('.');
            if (s.IndexOf(',') < 0 && lastDot >= 0 && s.Length - lastDot - 1 != 3
                && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out limitTl) && limitTl > 0m)
            {
                return true;
            }

            // Reached for text with a comma, with no dot, or with exactly three characters after
            // the last dot, and also when the invariant attempt fails. Under tr-TR, "12.000" gives
            // 12000 and "12,5" gives 12.5.
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            if (decimal.TryParse(s, NumberStyles.Number, tr, out limitTl) && limitTl > 0m)
            {
                return true;
            }

            // Last try, for mixed forms that tr-TR rejects: "12,000.50" fails under tr-TR because
            // a dot follows its decimal comma, and here it parses as 12000.50.
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out limitTl) && limitTl > 0m)
            {
                return true;
            }

            return false;
        }

        public static bool IsInposYazarkasaActive()
        {
            return IsBrandActive(BrandInpos);
        }

        public static bool IsBekoYazarkasaActive()
        {
            return IsBrandActive(BrandBeko);
        }

        public static bool IsHuginYazarkasaActive()
        {
            return IsBrandActive(BrandHugin);
        }

        public static bool IsPavoYazarkasaActive()
        {
            return IsBrandActive(BrandPavo);
        }

        /// <summary>Beko etkin ve [BekoX30] Model boş ya da X30 ise true.</summary>
        public static bool IsBekoX30YazarkasaActive()
        {
            // The brand check comes first, and the model value only narrows it. An empty model
            // counts as a match, and so does an exception while reading it.
            if (!IsBekoYazarkasaActive())
            {
                return false;
            }

            try
            {
                var model = (Open().Read(SectionBeko, "Model", "") ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(model))
                {
                    return true;
                }

                // Spaces are removed before matching. The final containment test already covers
                // the three exact comparisons before it, so any model text containing that code
                // matches.
                var normalized = model.Replace(" ", string.Empty);
                return normalized.Equals("BEKOX30", StringComparison.OrdinalIgnoreCase)
                       || normalized.Equals("X30TR", StringComparison.OrdinalIgnoreCase)
                       || normalized.Equals("X30", StringComparison.OrdinalIgnoreCase)
                       || normalized.IndexOf("X30", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>SDK instance adı (ör. Guvensoft) ve yedek instance adı.</summary>
        public static void GetBekoInstanceNames(out string primary, out string fallback)
        {
            // The built-in names are assigned first so that they survive a read error. Each one is
            // replaced independently, and only by a non-blank ini value.
            primary = "Guvensoft";
            fallback = "TOKEN FINTECH";
            try
            {
                var ini = Open();
                var p = (ini.Read(SectionBeko, "InstanceName", "") ?? string.Empty).Trim();
                var f = (ini.Read(SectionBeko, "FallbackInstance", "") ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(p))
                {
                    primary = p;
                }

                if (!string.IsNullOrWhiteSpace(f))
                {
                    fallback = f;
                }
            }
            catch
            {
            }
        }

        /// <summary>Beko geri çağrı zaman aşımı (ms); varsayılan 60 sn.</summary>
        public static int GetBekoCallbackTimeoutMs()
        {
            try
            {
                var raw = (Open().Read(SectionBeko, "CallbackTimeoutMs", "") ?? string.Empty).Trim();
                // Zero, negative, non-numeric or missing values, and read errors, all give 60000
                // ms.
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms) && ms > 0)
                {
                    return ms;
                }
            }
            catch
            {
            }

            return 60000;
        }

        public static void SaveBekoLastDeviceId(string? deviceId)
        {
            try
            {
                var ini = Open();
                // Null is stored as empty, and write errors are swallowed.
                ini.Write(SectionBeko, "LastDeviceId", deviceId ?? string.Empty);
                ini.Save();
            }
            catch
            {
            }
        }

        public static string ReadBekoLastDeviceId()
        {
            try
            {
                // A missing key or a read error gives the empty string, and a stored value is
                // returned trimmed.
                return (Open().Read(SectionBeko, "LastDeviceId", "") ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>INPOS bağlantı ayarları (yazarkasa.ini [InPOS]).</summary>
        public static bool TryReadInposConnection(
            out string ip,
            out ushort port,
            out string sicil,
            out uint appNo,
            out string? error)
        {
            // Every out parameter gets a value before the try, so callers see defined values on
            // each return path. On failure, ip and sicil may already hold what was read.
            ip = string.Empty;
            port = 0;
            sicil = string.Empty;
            appNo = 0;
            error = null;

            try
            {
                var ini = Open();
                ip = (ini.Read(SectionInpos, "Ip", "") ?? string.Empty).Trim();
                var portRaw = (ini.Read(SectionInpos, "Port", "") ?? string.Empty).Trim();
                sicil = (ini.Read(SectionInpos, "SicilNo", "") ?? string.Empty).Trim();
                var appRaw = (ini.Read(SectionInpos, "AppNo", "") ?? string.Empty).Trim();

                // A blank port or application number falls back to 59000 or 1. The IP and sicil
                // have no default and are required.
                if (string.IsNullOrWhiteSpace(portRaw))
                {
                    portRaw = "59000";
                }

                if (string.IsNullOrWhiteSpace(appRaw))
                {
                    appRaw = "1";
                }

                if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(sicil))
                {
                    error = "INPOS ayarları eksik (IP, sicil no). yazarkasa.ini [InPOS] bölümünü kontrol edin.";
                    return false;
                }

                // The port must parse as an unsigned 16-bit number from 1 to 65535, so "0", "-1"
                // or "70000" fail, and the raw text appears in the error.
                if (!ushort.TryParse(portRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port == 0)
                {
                    error = "INPOS port geçersiz: " + portRaw;
                    return false;
                }

                // The application number must be a positive 32-bit unsigned integer.
                if (!uint.TryParse(appRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out appNo) || appNo == 0)
                {
                    error = "INPOS uygulama no geçersiz: " + appRaw;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "INPOS ayar okuma hatası: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends one tab-separated line: the local timestamp in round-trip format, the event
        /// name, the written value, the read-back value and the detail, with null parts printed
        /// empty. Every failure is swallowed, so logging never interrupts the calling method.
        /// </summary>
        public static void LogBrand(string eventName, string? written, string? readBack, string? detail)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "yazarkasa-brand.log");
                var line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:o}\t{1}\twritten={2}\tread={3}\tdetail={4}",
                    DateTime.Now,
                    eventName,
                    written,
                    readBack,
                    detail);
                SafeFileLogger.AppendText(path, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
