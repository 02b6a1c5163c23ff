/*
 * Reads and writes the [PAVO] section of a shared INI file into a settings object, checks and
 * repairs its values, and builds the device's base URL from host, port and scheme. Load parses the
 * section and always passes the result through Finalize; the Save methods re-run Load, overlay new
 * values, and rewrite only that section, leaving other sections of the file in place. Password and
 * PIN are stored encrypted with Windows DPAPI through PavoRestProtectedText. PavoRestSequence
 * keeps the transaction counter in the same file and uses a lock so that read-increment-write
 * steps within one process do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// Mutable settings bag; its static helpers do all loading, validation and saving, and most of
    /// them accept a null instance and report failure instead of throwing.
    /// </summary>
    internal sealed class PavoRestIniSettings
    {
        /// <summary>
        /// Fallback port chosen by Finalize when the stored port is missing or outside 1–65535; the
        /// HTTP value is used when UseHttps is false.
        /// </summary>
        public const int SuggestedHttpsPort = 4567;
        public const int SuggestedHttpPort = 4568;
        /// <summary>
        /// Timeouts are in milliseconds: 10 s to connect and 120 s for an operation; any value of
        /// zero or below is replaced by these.
        /// </summary>
        public const int DefaultConnectionTimeoutMs = 10000;
        public const int DefaultOperationTimeoutMs = 120000;

        /// <summary>
        /// The file is owned by YazarkasaIniStore and may hold other sections, so WriteSection
        /// edits only the [PAVO] block.
        /// </summary>
        public static string ConfigPath
        {
            get { return YazarkasaIniStore.FilePath; }
        }

        public string DeviceIp { get; set; } = "";
        public int Port { get; set; }
        public bool UseHttps { get; set; } = true;
        public string SerialNumber { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public string DeviceFingerprint { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string Pin { get; set; } = "";
        public bool EnabledOtpVerification { get; set; }
        public string MainDocumentType { get; set; } = "";
        public string TaxGroup0 { get; set; } = "";
        public string TaxGroup1 { get; set; } = "";
        public string TaxGroup8 { get; set; } = "";
        public string TaxGroup10 { get; set; } = "";
        public string TaxGroup18 { get; set; } = "";
        public string TaxGroup20 { get; set; } = "";
        /// <summary>
        /// Kept at zero or above; PavoRestSequence.Next reads and advances it.
        /// </summary>
        public int TransactionSequence { get; set; }
        public string LastTransactionDate { get; set; } = "";
        public bool IsPaired { get; set; }
        public string MediatorNakit { get; set; } = "";
        public string MediatorKrediKarti { get; set; } = "";
        public string MediatorYemekKarti { get; set; } = "";
        public int ConnectionTimeoutMs { get; set; } = DefaultConnectionTimeoutMs;
        public int OperationTimeoutMs { get; set; } = DefaultOperationTimeoutMs;
        public string CertificateThumbprint { get; set; } = "";

        public string BaseUrl
        {
            get
            {
                Uri uri;
                if (TryCreateBaseUri(this, out uri)) return uri.GetLeftPart(UriPartial.Authority);
                return "";
            }
        }

        /// <summary>
        /// Missing file, unknown keys, unparsable numbers and read errors all leave defaults in
        /// place instead of throwing; the returned object has always been through Finalize.
        /// </summary>
        public static PavoRestIniSettings Load()
        {
            var s = new PavoRestIniSettings();
            try
            {
                if (!File.Exists(ConfigPath)) return Finalize(s);

                // Keys count only while inside a [PAVO] header; any other section header switches
                // reading off until the next [PAVO], and a repeated key takes its last value.
                bool inPavo = false;
                // Both password forms are collected first and resolved after the loop, so their
                // order in the file does not matter.
                string encPwd = null, plainPwd = null;
                foreach (string raw in File.ReadAllLines(ConfigPath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    // Lines starting with ';' are comments; lines without '=' or with '=' in first
                    // position are skipped below.
                    if (line.Length == 0 || line.StartsWith(";")) continue;
                    if (line.StartsWith("["))
                    {
                        inPavo = line.Equals("[PAVO]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inPavo) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();

                    if (key.Equals("DEVICEIP", StringComparison.OrdinalIgnoreCase)) s.DeviceIp = val;
                    else if (key.Equals("PORT", StringComparison.OrdinalIgnoreCase))
                    {
                        int port;
                        // An out-of-range port is ignored here and Port stays 0, which Finalize
                        // then turns into 4567 or 4568 depending on USEHTTPS.
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
                            && port > 0 && port <= 65535)
                        {
                            s.Port = port;
                        }
                    }
                    else if (key.Equals("USEHTTPS", StringComparison.OrdinalIgnoreCase)) s.UseHttps = ParseBool(val, true);
                    else if (key.Equals("SERIALNUMBER", StringComparison.OrdinalIgnoreCase)) s.SerialNumber = val;
                    else if (key.Equals("FINGERPRINT", StringComparison.OrdinalIgnoreCase)) s.Fingerprint = val;
                    else if (key.Equals("DEVICEFINGERPRINT", StringComparison.OrdinalIgnoreCase)) s.DeviceFingerprint = val;
                    else if (key.Equals("USERNAME", StringComparison.OrdinalIgnoreCase)) s.UserName = val;
                    else if (key.Equals("PASSWORDENC", StringComparison.OrdinalIgnoreCase)) encPwd = val;
                    else if (key.Equals("PASSWORD", StringComparison.OrdinalIgnoreCase)) plainPwd = val;
                    else if (key.Equals("PINENC", StringComparison.OrdinalIgnoreCase))
                        s.Pin = PavoRestProtectedText.Unprotect(val);
                    else if (key.Equals("ENABLEDOTP", StringComparison.OrdinalIgnoreCase)) s.EnabledOtpVerification = ParseBool(val, false);
                    else if (key.Equals("MAINDOCUMENTTYPE", StringComparison.OrdinalIgnoreCase)) s.MainDocumentType = val;
                    else if (key.Equals("TAXGROUP_0", StringComparison.OrdinalIgnoreCase)) s.TaxGroup0 = val;
                    else if (key.Equals("TAXGROUP_1", StringComparison.OrdinalIgnoreCase)) s.TaxGroup1 = val;
                    else if (key.Equals("TAXGROUP_8", StringComparison.OrdinalIgnoreCase)) s.TaxGroup8 = val;
                    else if (key.Equals("TAXGROUP_10", StringComparison.OrdinalIgnoreCase)) s.TaxGroup10 = val;
                    else if (key.Equals("TAXGROUP_18", StringComparison.OrdinalIgnoreCase)) s.TaxGroup18 = val;
                    else if (key.Equals("TAXGROUP_20", StringComparison.OrdinalIgnoreCase)) s.TaxGroup20 = val;
                    else if (key.Equals("TRANSACTIONSEQUENCE", StringComparison.OrdinalIgnoreCase))
                    {
                        int seq;
                        // Negative sequence values are ignored, so the counter keeps its default
                        // of 0.
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out seq) && seq >= 0)
                            s.TransactionSequence = seq;
                    }
                    else if (key.Equals("LASTTRANSACTIONDATE", StringComparison.OrdinalIgnoreCase)) s.LastTransactionDate = val;
                    else if (key.Equals("ISPAIRED", StringComparison.OrdinalIgnoreCase)) s.IsPaired = ParseBool(val, false);
                    else if (key.Equals("MEDIATOR_NAKIT", StringComparison.OrdinalIgnoreCase)) s.MediatorNakit = val;
                    else if (key.Equals("MEDIATOR_KREDI_KARTI", StringComparison.OrdinalIgnoreCase)) s.MediatorKrediKarti = val;
                    else if (key.Equals("MEDIATOR_YEMEK_KARTI", StringComparison.OrdinalIgnoreCase)) s.MediatorYemekKarti = val;
                    else if (key.Equals("CONNECTIONTIMEOUT", StringComparison.OrdinalIgnoreCase))
                    {
                        int ct;
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out ct) && ct > 0)
                            s.ConnectionTimeoutMs = ct;
                    }
                    else if (key.Equals("OPERATIONTIMEOUT", StringComparison.OrdinalIgnoreCase))
                    {
                        int ot;
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out ot) && ot > 0)
                            s.OperationTimeoutMs = ot;
                    }
                    else if (key.Equals("CERTTHUMBPRINT", StringComparison.OrdinalIgnoreCase)) s.CertificateThumbprint = val;
                }

                // A non-blank PASSWORDENC takes precedence over a plaintext PASSWORD line even
                // when it decrypts to an empty string; the plaintext form is read only when no
                // encrypted value is present.
                if (!string.IsNullOrWhiteSpace(encPwd)) s.Password = PavoRestProtectedText.Unprotect(encPwd);
                else if (!string.IsNullOrEmpty(plainPwd)) s.Password = plainPwd;
            }
            catch
            {
                /* uses defaults */
            }
            // Also reached after a swallowed exception, in which case fields read before the
            // failure are kept.
            return Finalize(s);
        }

        /// <summary>
        /// Normalizes in place and returns the same instance (or a new one for null): ports and
        /// timeouts get defaults, the host is reduced by SanitizeHost, strings are trimmed with
        /// null turned into "", and a blank Fingerprint becomes "dev". Password and Pin are not
        /// trimmed.
        /// </summary>
        public static PavoRestIniSettings Finalize(PavoRestIniSettings s)
        {
            if (s == null) s = new PavoRestIniSettings();
            if (s.Port <= 0 || s.Port > 65535)
                s.Port = s.UseHttps ? SuggestedHttpsPort : SuggestedHttpPort;
            if (s.ConnectionTimeoutMs <= 0) s.ConnectionTimeoutMs = DefaultConnectionTimeoutMs;
            if (s.OperationTimeoutMs <= 0) s.OperationTimeoutMs = DefaultOperationTimeoutMs;
            if (s.TransactionSequence < 0) s.TransactionSequence = 0;
            s.DeviceIp = SanitizeHost(s.DeviceIp);
            s.SerialNumber = (s.SerialNumber ?? "").Trim();
            s.Fingerprint = (s.Fingerprint ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s.Fingerprint)) s.Fingerprint = "dev";
            s.DeviceFingerprint = (s.DeviceFingerprint ?? "").Trim();
            s.LastTransactionDate = (s.LastTransactionDate ?? "").Trim();
            s.UserName = (s.UserName ?? "").Trim();
            s.MainDocumentType = (s.MainDocumentType ?? "").Trim();
            s.TaxGroup0 = (s.TaxGroup0 ?? "").Trim();
            s.TaxGroup1 = (s.TaxGroup1 ?? "").Trim();
            s.TaxGroup8 = (s.TaxGroup8 ?? "").Trim();
            s.TaxGroup10 = (s.TaxGroup10 ?? "").Trim();
            s.TaxGroup18 = (s.TaxGroup18 ?? "").Trim();
            s.TaxGroup20 = (s.TaxGroup20 ?? "").Trim();
            s.MediatorNakit = (s.MediatorNakit ?? "").Trim();
            s.MediatorKrediKarti = (s.MediatorKrediKarti ?? "").Trim();
            s.MediatorYemekKarti = (s.MediatorYemekKarti ?? "").Trim();
            s.CertificateThumbprint = (s.CertificateThumbprint ?? "").Trim();
            return s;
        }

        public static bool TryCreateBaseUri(PavoRestIniSettings s, out Uri uri)
        {
            uri = null;
            if (s == null) return false;
            // Sanitized again here so a settings object that skipped Finalize still yields a bare
            // host.
            string host = SanitizeHost(s.DeviceIp);
            if (!IsValidHost(host)) return false;
            if (s.Port <= 0 || s.Port > 65535) return false;

            IPAddress parsed;
            // IPv6 literals must be bracketed in a URI, e.g. fe80::1 becomes [fe80::1], otherwise
            // their colons would be read as a port separator.
            if (IPAddress.TryParse(host, out parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                host = "[" + parsed.ToString() + "]";

            string scheme = s.UseHttps ? "https" : "http";
            Uri candidate;
            if (!Uri.TryCreate(scheme + "://" + host + ":" + s.Port.ToString(CultureInfo.InvariantCulture) + "/", UriKind.Absolute, out candidate))
                return false;
            // Extra checks on the parsed result; the scheme comparisons reject any result whose
            // scheme differs from the one requested.
            if (!candidate.IsAbsoluteUri || string.IsNullOrWhiteSpace(candidate.Host)) return false;
            if (s.UseHttps && candidate.Scheme != Uri.UriSchemeHttps) return false;
            if (!s.UseHttps && candidate.Scheme != Uri.UriSchemeHttp) return false;
            uri = candidate;
            return true;
        }

        public static string SanitizeHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return "";
            host = host.Trim().Trim('"', '\'');
            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                host = host.Substring(8);
            }
            else if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                host = host.Substring(7);
            }
            // The scheme prefix has already been removed, so the first '/' begins the path.
            int pathIdx = host.IndexOf('/');
            if (pathIdx >= 0)
                host = host.Substring(0, pathIdx);
            host = host.Trim();
            if (host.Length == 0) return "";

            IPAddress ip;
            // IP literals are returned in their normalized text form, with brackets removed from
            // IPv6 input such as "[fe80::1]".
            if (IPAddress.TryParse(host.Trim('[', ']'), out ip))
                return ip.ToString();

            // A port suffix is removed only when the host has exactly one colon followed by an
            // integer, so unbracketed IPv6 text with several colons is never cut.
            int lastColon = host.LastIndexOf(':');
            int port;
            if (lastColon > 0 && host.IndexOf(':') == lastColon
                && int.TryParse(host.Substring(lastColon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                host = host.Substring(0, lastColon);
            }
            return host.Trim();
        }

        /// <summary>
        /// Returns null when the connection settings are usable, otherwise a user-facing message;
        /// the other Validate methods call this first, so its message wins over theirs.
        /// </summary>
        public static string ValidateConnection(PavoRestIniSettings s)
        {
            if (s == null) return "PAVO ayarları yok.";
            // Writes the sanitized host back into the caller's object, so validation also changes
            // DeviceIp.
            s.DeviceIp = SanitizeHost(s.DeviceIp);
            if (string.IsNullOrWhiteSpace(s.DeviceIp)) return "PAVO cihaz IP adresi gerekli.";
            if (!IsValidHost(s.DeviceIp)) return "PAVO cihaz IP adresi geçersiz.";
            if (s.Port <= 0 || s.Port > 65535)
                return "PAVO port gerekli. Cihaz portunu girin (öneri: HTTPS 4567 / HTTP 4568).";
            Uri uri;
            if (!TryCreateBaseUri(s, out uri)) return "PAVO cihaz adresi geçersiz.";
            return null;
        }

        /// <summary>
        /// Requires serial number, fingerprint, user name and password on top of a valid
        /// connection; the password is not trimmed, so spaces alone count as set.
        /// </summary>
        public static string ValidateLogin(PavoRestIniSettings s)
        {
            string err = ValidateConnection(s);
            if (!string.IsNullOrEmpty(err)) return err;
            if (string.IsNullOrWhiteSpace(s.SerialNumber)) return "PAVO SerialNumber gerekli.";
            if (string.IsNullOrWhiteSpace(s.Fingerprint)) return "PAVO Fingerprint gerekli.";
            if (string.IsNullOrWhiteSpace(s.UserName)) return "PAVO Login UserName gerekli.";
            if (string.IsNullOrEmpty(s.Password)) return "PAVO Login Password gerekli.";
            return null;
        }

        /// <summary>
        /// Checks connection, serial number and fingerprint only, and is the base for
        /// ValidateLoginPin.
        /// </summary>
        public static string ValidateHandle(PavoRestIniSettings s)
        {
            string err = ValidateConnection(s);
            if (!string.IsNullOrEmpty(err)) return err;
            if (string.IsNullOrWhiteSpace(s.SerialNumber)) return "PAVO SerialNumber gerekli.";
            if (string.IsNullOrWhiteSpace(s.Fingerprint)) return "PAVO Fingerprint gerekli. Önce eşleştirme yapın.";
            return null;
        }

        /// <summary>
        /// Pairing needs only the connection and serial number, since the fingerprint is not
        /// required at that stage.
        /// </summary>
        public static string ValidatePairing(PavoRestIniSettings s)
        {
            string err = ValidateConnection(s);
            if (!string.IsNullOrEmpty(err)) return err;
            if (string.IsNullOrWhiteSpace(s.SerialNumber)) return "PAVO SerialNumber gerekli.";
            return null;
        }

        /// <summary>
        /// Same as ValidateHandle plus a user name and a non-empty PIN; the checks run in that
        /// order and the first failure is returned.
        /// </summary>
        public static string ValidateLoginPin(PavoRestIniSettings s)
        {
            string err = ValidateHandle(s);
            if (!string.IsNullOrEmpty(err)) return err;
            if (string.IsNullOrWhiteSpace(s.UserName)) return "PAVO Login UserName gerekli.";
            if (string.IsNullOrEmpty(s.Pin)) return "PAVO Login PIN gerekli.";
            return null;
        }

        /// <summary>
        /// Maps a VAT percentage to a device tax group code, preferring the configured value for
        /// that rate and trimming the result.
        /// </summary>
        public static bool TryMapTaxGroup(PavoRestIniSettings s, int vatRate, out string taxGroupCode)
        {
            taxGroupCode = null;
            if (s == null) return false;
            string mapped = null;
            switch (vatRate)
            {
                case 0: mapped = s.TaxGroup0; break;
                case 1: mapped = s.TaxGroup1; break;
                case 8: mapped = s.TaxGroup8; break;
                case 10: mapped = s.TaxGroup10; break;
                case 18: mapped = s.TaxGroup18; break;
                case 20: mapped = s.TaxGroup20; break;
            }
            // Fallback codes exist only for 1, 8, 10, 18 and 20; example: rate 18 with TaxGroup18
            // blank gives "KDV18". Rate 0 has no fallback, and any other rate (e.g. 5) is never
            // mapped.
            if (string.IsNullOrWhiteSpace(mapped))
            {
                switch (vatRate)
                {
                    case 1: mapped = "KDV1"; break;
                    case 8: mapped = "KDV8"; break;
                    case 10: mapped = "KDV10"; break;
                    case 18: mapped = "KDV18"; break;
                    case 20: mapped = "KDV20"; break;
                }
            }
            if (string.IsNullOrWhiteSpace(mapped)) return false;
            taxGroupCode = mapped.Trim();
            return true;
        }

        /// <summary>
        /// Accepts any IP literal, with or without brackets, or a DNS-style or basic host name; for
        /// non-IP input, slashes, backslashes, spaces and colons all fail.
        /// </summary>
        public static bool IsValidHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            host = host.Trim();
            IPAddress ip;
            if (IPAddress.TryParse(host.Trim('[', ']'), out ip)) return true;
            // The colon is rejected for names because a port must already have been removed by
            // SanitizeHost.
            if (host.IndexOfAny(new[] { '/', '\\', ' ', ':' }) >= 0) return false;
            var type = Uri.CheckHostName(host);
            return type == UriHostNameType.Dns || type == UriHostNameType.Basic;
        }

        /// <summary>
        /// Merges the given values with the stored ones and writes only the [PAVO] section (UTF-8 without BOM).
        /// </summary>
        public static void Save(PavoRestIniSettings source)
        {
            // A null source writes nothing; any other failure in load, merge or write is
            // swallowed, so the caller gets no signal that the file was not written.
            if (source == null) return;
            try
            {
                // The current file contents are the base, so fields the source leaves unset keep
                // their stored values.
                PavoRestIniSettings existing = Load();
                PavoRestIniSettings merged = Merge(source, existing);
                WriteSection(merged);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites only the counter, clamping negatives to 0; all other stored values are
        /// written back as Load returned them.
        /// </summary>
        public static void SaveSequence(int sequence)
        {
            try
            {
                // Negative values are clamped to 0 before the settings are loaded.
                if (sequence < 0) sequence = 0;
                PavoRestIniSettings existing = Load();
                existing.TransactionSequence = sequence;
                WriteSection(existing);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blank input is ignored so an empty value cannot erase a stored pairing fingerprint.
        /// </summary>
        public static void SaveFingerprint(string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint)) return;
            try
            {
                PavoRestIniSettings existing = Load();
                existing.Fingerprint = fingerprint.Trim();
                WriteSection(existing);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same load-modify-write pattern as SaveFingerprint but for DeviceFingerprint;
        /// PavoRestSequence.SyncFingerprint calls it under its lock.
        /// </summary>
        public static void SaveDeviceFingerprint(string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint)) return;
            try
            {
                PavoRestIniSettings existing = Load();
                existing.DeviceFingerprint = fingerprint.Trim();
                WriteSection(existing);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Field by field, null strings in source keep the current value while any non-null string,
        /// even "", replaces it. New instances start with "" rather than null, so a source built
        /// with new keeps a stored string only where the caller sets that field to null. Password
        /// and Pin are kept unless source has a non-empty value; Port and timeouts are kept unless
        /// positive.
        /// </summary>
        private static PavoRestIniSettings Merge(PavoRestIniSettings source, PavoRestIniSettings current)
        {
            // The three booleans always come from source, and TransactionSequence takes the larger
            // value so a save cannot lower the counter (e.g. source 0, stored 57 gives 57).
            return Finalize(new PavoRestIniSettings
            {
                DeviceIp = source.DeviceIp != null ? source.DeviceIp.Trim() : current.DeviceIp,
                Port = source.Port > 0 ? source.Port : current.Port,
                UseHttps = source.UseHttps,
                SerialNumber = source.SerialNumber != null ? source.SerialNumber.Trim() : current.SerialNumber,
                Fingerprint = source.Fingerprint != null ? source.Fingerprint.Trim() : current.Fingerprint,
                DeviceFingerprint = source.DeviceFingerprint != null ? source.DeviceFingerprint.Trim() : current.DeviceFingerprint,
                UserName = source.UserName != null ? source.UserName.Trim() : current.UserName,
                Password = !string.IsNullOrEmpty(source.Password) ? source.Password : current.Password,
                Pin = !string.IsNullOrEmpty(source.Pin) ? source.Pin : current.Pin,
                EnabledOtpVerification = source.EnabledOtpVerification,
                TransactionSequence = Math.Max(source.TransactionSequence, current.TransactionSequence),
                LastTransactionDate = source.LastTransactionDate != null ? source.LastTransactionDate.Trim() : current.LastTransactionDate,
                IsPaired = source.IsPaired,
                MediatorNakit = source.MediatorNakit != null ? source.MediatorNakit.Trim() : current.MediatorNakit,
                MediatorKrediKarti = source.MediatorKrediKarti != null ? source.MediatorKrediKarti.Trim() : current.MediatorKrediKarti,
                MediatorYemekKarti = source.MediatorYemekKarti != null ? source.MediatorYemekKarti.Trim() : current.MediatorYemekKarti,
                MainDocumentType = source.MainDocumentType != null ? source.MainDocumentType.Trim() : current.MainDocumentType,
                TaxGroup0 = source.TaxGroup0 != null ? source.TaxGroup0.Trim() : current.TaxGroup0,
                TaxGroup1 = source.TaxGroup1 != null ? source.TaxGroup1.Trim() : current.TaxGroup1,
                TaxGroup8 = source.TaxGroup8 != null ? source.TaxGroup8.Trim() : current.TaxGroup8,
                TaxGroup10 = source.TaxGroup10 != null ? source.TaxGroup10.Trim() : current.TaxGroup10,
                TaxGroup18 = source.TaxGroup18 != null ? source.TaxGroup18.Trim() : current.TaxGroup18,
                TaxGroup20 = source.TaxGroup20 != null ? source.TaxGroup20.Trim() : current.TaxGroup20,
                ConnectionTimeoutMs = source.ConnectionTimeoutMs > 0 ? source.ConnectionTimeoutMs : current.ConnectionTimeoutMs,
                OperationTimeoutMs = source.OperationTimeoutMs > 0 ? source.OperationTimeoutMs : current.OperationTimeoutMs,
                CertificateThumbprint = source.CertificateThumbprint != null ? source.CertificateThumbprint.Trim() : current.CertificateThumbprint
            });
        }

        /// <summary>
        /// Rewrites the [PAVO] block in the file's line list and leaves the lines of every other
        /// section in place; only the first [PAVO] header is edited.
        /// </summary>
        private static void WriteSection(PavoRestIniSettings merged)
        {
            var lines = File.Exists(ConfigPath)
                ? File.ReadAllLines(ConfigPath, Encoding.UTF8).ToList()
                : new List<string>();

            int sectionIndex = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals("[PAVO]", StringComparison.OrdinalIgnoreCase))
                {
                    sectionIndex = i;
                    break;
                }
            }
            // With no section present, a header is appended, separated by a blank line when the
            // file does not already end with one.
            if (sectionIndex < 0)
            {
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1])) lines.Add("");
                lines.Add("[PAVO]");
                sectionIndex = lines.Count - 1;
            }

            // Cleanup pass: within the section, key lines not in ValidKeys and any plaintext
            // PASSWORD line are deleted; comments, blank lines and lines without '=' stay.
            int end = sectionIndex + 1;
            while (end < lines.Count)
            {
                string t = lines[end].Trim();
                if (t.StartsWith("[")) break;
                int eq = t.IndexOf('=');
                string key = eq > 0 ? t.Substring(0, eq).Trim() : "";
                // RemoveAt shifts the next line into the same index, so end is not advanced after
                // a removal.
                if (eq > 0 && (!ValidKeys.Contains(key) || key.Equals("PASSWORD", StringComparison.OrdinalIgnoreCase)))
                {
                    lines.RemoveAt(end);
                    continue;
                }
                end++;
            }

            // Sets one key: replaces its first line inside the section, or inserts it directly
            // after the header.
            void S(string key, string value)
            {
                bool replaced = false;
                for (int i = sectionIndex + 1; i < lines.Count; i++)
                {
                    string t = lines[i].Trim();
                    if (t.StartsWith("[")) break;
                    // Matches the trimmed key before '=', the same way Load and the cleanup loop
                    // above read it, so a hand-edited "KEY = v" line is replaced in place.
                    int eq = t.IndexOf('=');
                    if (eq > 0 && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + value;
                        replaced = true;
                        break;
                    }
                }
                // Because every insert goes directly under the header, keys new to the file end up
                // in reverse call order, with CERTTHUMBPRINT first and DEVICEIP last.
                if (!replaced) lines.Insert(sectionIndex + 1, key + "=" + value);
            }

            S("DEVICEIP", merged.DeviceIp ?? "");
            S("PORT", merged.Port > 0 ? merged.Port.ToString(CultureInfo.InvariantCulture) : "");
            S("USEHTTPS", merged.UseHttps ? "1" : "0");
            S("SERIALNUMBER", merged.SerialNumber ?? "");
            S("FINGERPRINT", merged.Fingerprint ?? "");
            S("DEVICEFINGERPRINT", merged.DeviceFingerprint ?? "");
            S("USERNAME", merged.UserName ?? "");
            // Only encrypted forms of the password and PIN are written; an empty secret is written
            // as an empty value.
            S("PASSWORDENC", PavoRestProtectedText.Protect(merged.Password));
            S("PINENC", PavoRestProtectedText.Protect(merged.Pin));
            S("ENABLEDOTP", merged.EnabledOtpVerification ? "1" : "0");
            S("TRANSACTIONSEQUENCE", merged.TransactionSequence.ToString(CultureInfo.InvariantCulture));
            S("LASTTRANSACTIONDATE", merged.LastTransactionDate ?? "");
            S("ISPAIRED", merged.IsPaired ? "1" : "0");
            S("MEDIATOR_NAKIT", merged.MediatorNakit ?? "");
            S("MEDIATOR_KREDI_KARTI", merged.MediatorKrediKarti ?? "");
            S("MEDIATOR_YEMEK_KARTI", merged.MediatorYemekKarti ?? "");
            S("MAINDOCUMENTTYPE", merged.MainDocumentType ?? "");
            S("TAXGROUP_0", merged.TaxGroup0 ?? "");
            S("TAXGROUP_1", merged.TaxGroup1 ?? "");
            S("TAXGROUP_8", merged.TaxGroup8 ?? "");
            S("TAXGROUP_10", merged.TaxGroup10 ?? "");
            S("TAXGROUP_18", merged.TaxGroup18 ?? "");
            S("TAXGROUP_20", merged.TaxGroup20 ?? "");
            S("CONNECTIONTIMEOUT", merged.ConnectionTimeoutMs.ToString(CultureInfo.InvariantCulture));
            S("OPERATIONTIMEOUT", merged.OperationTimeoutMs.ToString(CultureInfo.InvariantCulture));
            S("CERTTHUMBPRINT", merged.CertificateThumbprint ?? "");

            // Written without a byte order mark; Load reads with Encoding.UTF8, which accepts
            // files with or without one.
            File.WriteAllLines(ConfigPath, lines, new UTF8Encoding(false));
        }

        /// <summary>
        /// Case-insensitive whitelist of keys that the cleanup pass in WriteSection keeps inside
        /// the section.
        /// </summary>
        private static readonly HashSet<string> ValidKeys = new HashSet<string>(
            new[]
            {
                "DEVICEIP", "PORT", "USEHTTPS", "SERIALNUMBER", "FINGERPRINT", "DEVICEFINGERPRINT", "USERNAME",
                "PASSWORDENC", "PINENC", "ENABLEDOTP", "TRANSACTIONSEQUENCE", "LASTTRANSACTIONDATE", "ISPAIRED",
                "MEDIATOR_NAKIT", "MEDIATOR_KREDI_KARTI", "MEDIATOR_YEMEK_KARTI", "MAINDOCUMENTTYPE",
                "TAXGROUP_0", "TAXGROUP_1", "TAXGROUP_8", "TAXGROUP_10", "TAXGROUP_18", "TAXGROUP_20",
                "CONNECTIONTIMEOUT", "OPERATIONTIMEOUT", "CERTTHUMBPRINT"
            },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts 1/true/yes and 0/false/no (words case-insensitive); any other text, including
        /// blank, returns the caller's fallback, which is true for USEHTTPS and false for the other
        /// flags.
        /// </summary>
        private static bool ParseBool(string val, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(val)) return fallback;
            if (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase) || val.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (val == "0" || val.Equals("false", StringComparison.OrdinalIgnoreCase) || val.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }
    }

    /// <summary>
    /// Encrypts and decrypts short secrets with Windows DPAPI in CurrentUser scope and stores the
    /// ciphertext as Base64, so a value can be read back only under the same Windows user account.
    /// </summary>
    internal static class PavoRestProtectedText
    {
        /// <summary>
        /// Fixed additional entropy that must be identical on Protect and Unprotect, or decryption
        /// fails.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OKCWebSocket.PAVO.v1");

        /// <summary>
        /// Returns "" for empty input or any encryption failure instead of throwing.
        /// </summary>
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] enc = System.Security.Cryptography.ProtectedData.Protect(
                    data, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(enc);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Bad Base64, data protected for another user or with other entropy, and any other failure
        /// all give "", which callers treat as an unset secret.
        /// </summary>
        public static string Unprotect(string encoded)
        {
            if (string.IsNullOrWhiteSpace(encoded)) return "";
            try
            {
                byte[] raw = Convert.FromBase64String(encoded.Trim());
                byte[] dec = System.Security.Cryptography.ProtectedData.Unprotect(
                    raw, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Transaction counter kept in the INI file; the lock covers this process only, not other
    /// processes writing the same file.
    /// </summary>
    internal static class PavoRestSequence
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Returns the next value and persists it before returning. Example: stored 41 gives 42;
        /// stored 0 gives 1.
        /// </summary>
        public static int Next()
        {
            lock (Gate)
            {
                PavoRestIniSettings s = PavoRestIniSettings.Load();
                // Computed as long so that adding 1 to int.MaxValue cannot overflow before the
                // wrap check.
                long next = s.TransactionSequence <= 0 ? 1 : s.TransactionSequence + 1L;
                // Wraps to 1 rather than 0 or a negative number, e.g. stored 2147483647 gives 1.
                if (next > int.MaxValue) next = 1;
                int value = (int)next;
                // SaveSequence swallows write errors, so the value is returned even if it was not
                // stored.
                PavoRestIniSettings.SaveSequence(value);
                return value;
            }
        }

        /// <summary>Cihazdan gelen sequence değeriyle yerel sayacı senkronize eder.</summary>
        public static void SyncFromResponse(int deviceSequence)
        {
            // Device values of zero or below are ignored; any positive value replaces the stored
            // counter, lower or higher, and Next continues from it.
            if (deviceSequence <= 0) return;
            lock (Gate)
            {
                PavoRestIniSettings.SaveSequence(deviceSequence);
            }
        }

        /// <summary>
        /// Stores the fingerprint in DeviceFingerprint, not Fingerprint; blank input is ignored.
        /// </summary>
        public static void SyncFingerprint(string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint)) return;
            lock (Gate)
            {
                PavoRestIniSettings.SaveDeviceFingerprint(fingerprint);
            }
        }
    }
}
