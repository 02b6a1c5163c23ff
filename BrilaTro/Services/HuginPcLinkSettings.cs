/*
 * Holds device connection settings stored in the INI "Hugin" section. Load reads the raw keys and
 * runs Finalize. FromFields starts from the loaded values and overlays form input, and Save/Apply
 * merge a source into what is stored before writing every key back. Finalize repairs the port,
 * timeouts and host and ensures a hardware id; TryCreateBaseUri and Validate build and check the
 * https base address from the result.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace BrilaTro.Services
{
    /// <summary>
    /// Hugin PC-Link settings, validation and base address helpers.
    /// </summary>
    public sealed class HuginPcLinkSettings
    {
        /// <summary>
        /// Used whenever a stored or entered port is missing, non-numeric or outside 1 to 65535.
        /// </summary>
        public const int DefaultPort = 4443;
        public const int DefaultConnectionTimeoutMs = 10000;
        public const int DefaultOperationTimeoutMs = 90000;

        /// <summary>
        /// DEVICEIP may be IPv4 / IPv6 host only (NOT "https://IP:4443").
        /// </summary>
        public string DeviceIp { get; set; }
        public int Port { get; set; }
        public string SoftwareId { get; set; }
        public string HardwareId { get; set; }
        public string SerialNo { get; set; }
        public int ConnectionTimeoutMs { get; set; }
        public int OperationTimeoutMs { get; set; }
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Strings start as "" rather than null. Apply treats "" in SoftwareId, SerialNo or
        /// CertificateThumbprint as a value to write, so a fresh instance clears those keys.
        /// </summary>
        public HuginPcLinkSettings()
        {
            DeviceIp = "";
            Port = DefaultPort;
            SoftwareId = "";
            HardwareId = "";
            SerialNo = "";
            ConnectionTimeoutMs = DefaultConnectionTimeoutMs;
            OperationTimeoutMs = DefaultOperationTimeoutMs;
            CertificateThumbprint = "";
        }

        public static HuginPcLinkSettings Load()
        {
            // Reads the INI and returns a finalized settings object.
            return Finalize(ReadRaw(YazarkasaIniStore.Open()));
        }

        /// <summary>
        /// Settings built from the currently visible Hugin settings form fields.
        /// Missing advanced fields are kept from the existing INI instead of silently
        /// overwriting values with defaults on save.
        /// </summary>
        public static HuginPcLinkSettings FromFields(string ip, string portText, string softwareId, string hardwareId, string serialNo)
        {
            // Starting from Load keeps timeouts and the thumbprint from the INI; only the five
            // form values are replaced.
            HuginPcLinkSettings raw = Load();
            raw.DeviceIp = (ip ?? "").Trim();
            raw.SoftwareId = (softwareId ?? "").Trim();
            raw.SerialNo = (serialNo ?? "").Trim();

            int p;
            // Text such as "abc", "" or "0" becomes 4443. A value above 65535 passes here but is
            // reset by Finalize during Apply.
            if (!int.TryParse((portText ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out p) || p <= 0)
                p = DefaultPort;
            raw.Port = p;
            // A blank field resolves a fresh MAC or machine-name id instead of keeping the one
            // loaded from the INI.
            raw.HardwareId = HuginPcLinkHardwareId.ResolveOrCreate(hardwareId);
            return raw;
        }

        public static void Save(HuginPcLinkSettings source)
        {
            if (source == null)
                return;

            IniFile ini = YazarkasaIniStore.Open();
            // Apply only writes into the INI object; the Save call on the next line persists it.
            Apply(ini, source);
            ini.Save();
        }

        public static void Apply(IniFile ini, HuginPcLinkSettings source)
        {
            if (ini == null || source == null)
                return;

            // Stored values are finalized first, so every fallback below is already normalized.
            HuginPcLinkSettings existing = Finalize(ReadRaw(ini));
            // Blank DeviceIp, non-positive Port and non-positive timeouts keep stored values. For
            // SoftwareId, SerialNo and the thumbprint, only null keeps the stored value, while ""
            // clears it. HardwareId falls back to the stored id and then to ResolveOrCreate.
            HuginPcLinkSettings merged = new HuginPcLinkSettings
            {
                DeviceIp = string.IsNullOrWhiteSpace(source.DeviceIp) ? existing.DeviceIp : source.DeviceIp.Trim(),
                Port = source.Port > 0 ? source.Port : existing.Port,
                SoftwareId = source.SoftwareId != null ? source.SoftwareId.Trim() : existing.SoftwareId,
                HardwareId = HuginPcLinkHardwareId.ResolveOrCreate(!string.IsNullOrWhiteSpace(source.HardwareId) ? source.HardwareId : existing.HardwareId),
                SerialNo = source.SerialNo != null ? source.SerialNo.Trim() : existing.SerialNo,
                ConnectionTimeoutMs = source.ConnectionTimeoutMs > 0 ? source.ConnectionTimeoutMs : existing.ConnectionTimeoutMs,
                OperationTimeoutMs = source.OperationTimeoutMs > 0 ? source.OperationTimeoutMs : existing.OperationTimeoutMs,
                CertificateThumbprint = source.CertificateThumbprint != null ? source.CertificateThumbprint.Trim() : existing.CertificateThumbprint
            };
            merged = Finalize(merged);

            const string s = "Hugin";
            ini.Write(s, "DEVICEIP", merged.DeviceIp ?? "");
            ini.Write(s, "PORT", merged.Port.ToString(CultureInfo.InvariantCulture));
            ini.Write(s, "SOFTWAREID", merged.SoftwareId ?? "");
            ini.Write(s, "HARDWAREID", merged.HardwareId ?? "");
            ini.Write(s, "SERIALNO", merged.SerialNo ?? "");
            ini.Write(s, "CONNECTIONTIMEOUT", merged.ConnectionTimeoutMs.ToString(CultureInfo.InvariantCulture));
            ini.Write(s, "OPERATIONTIMEOUT", merged.OperationTimeoutMs.ToString(CultureInfo.InvariantCulture));
            ini.Write(s, "CERTTHUMBPRINT", merged.CertificateThumbprint ?? "");
        }

        public static HuginPcLinkSettings Finalize(HuginPcLinkSettings s)
        {
            // Mutates and returns the same instance; null yields a new instance with defaults.
            if (s == null)
                s = new HuginPcLinkSettings();
            if (s.Port <= 0 || s.Port > 65535)
                s.Port = DefaultPort;
            if (s.ConnectionTimeoutMs <= 0)
                s.ConnectionTimeoutMs = DefaultConnectionTimeoutMs;
            if (s.OperationTimeoutMs <= 0)
                s.OperationTimeoutMs = DefaultOperationTimeoutMs;
            s.DeviceIp = SanitizeHost(s.DeviceIp);
            s.HardwareId = HuginPcLinkHardwareId.ResolveOrCreate(s.HardwareId);
            return s;
        }

        public static bool TryCreateBaseUri(HuginPcLinkSettings s, out Uri uri)
        {
            uri = null;
            if (s == null)
                return false;

            string host = SanitizeHost(s.DeviceIp);
            if (!IsValidHost(host))
                return false;

            // An out-of-range port falls back silently here, so Validate checks the port
            // separately.
            int port = s.Port > 0 && s.Port <= 65535 ? s.Port : DefaultPort;
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
                host = "[" + ip.ToString() + "]";

            string baseText = "https://" + host + ":" + port.ToString(CultureInfo.InvariantCulture) + "/";
            Uri u;
            if (!Uri.TryCreate(baseText, UriKind.Absolute, out u))
                return false;
            // The scheme and host are rechecked after parsing, so a malformed host cannot produce
            // an accepted URI.
            if (!u.IsAbsoluteUri || u.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(u.Host))
                return false;

            uri = u;
            return true;
        }

        public static string SanitizeHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return "";

            host = host.Trim().Trim('"', '\'');
            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                host = host.Substring(8);
            else if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                host = host.Substring(7);

            int slash = host.IndexOf('/');
            if (slash >= 0)
                host = host.Substring(0, slash);

            host = host.Trim();
            if (host.Length == 0)
                return "";

            // IPv6 bracket form
            IPAddress ip;
            // Any parseable IP literal, bracketed or not, comes back in canonical form without
            // brackets.
            if (IPAddress.TryParse(host.Trim('[', ']'), out ip))
                return ip.ToString();

            // Strip port suffix only for host:port (not IPv6 without brackets)
            int colon = host.LastIndexOf(':');
            int portPart;
            // The suffix is removed only when the host has exactly one colon followed by an
            // integer, e.g. "printer.local:4443" becomes "printer.local".
            if (colon > 0 && host.IndexOf(':') == colon && int.TryParse(host.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out portPart))
                host = host.Substring(0, colon);

            return host.Trim();
        }

        /// <summary>
        /// requireMerchantBranch, requireFolyo and requireScenario name what a caller's flow asks
        /// of the device; the [Hugin] settings hold none of those values, so only the connection
        /// settings and (unless requireSerial is false) the pairing serial are checked here.
        /// </summary>
        public static string Validate(HuginPcLinkSettings s, bool requireSerial = true, bool requireMerchantBranch = false, bool requireFolyo = false, bool requireScenario = false)
        {
            if (s == null)
                return "Hugin ayarları yok.";

            // This side effect stores the sanitized host back into s. Checks run in order and the
            // first failing message is returned; null means every check passed.
            s.DeviceIp = SanitizeHost(s.DeviceIp);
            if (string.IsNullOrWhiteSpace(s.DeviceIp))
                return "Hugin cihaz IP adresi gerekli. Hugin sekmesine IP yazıp kaydedin.";
            if (!IsValidHost(s.DeviceIp))
                return "Hugin cihaz IP adresi geçersiz.";

            Uri uri;
            if (!TryCreateBaseUri(s, out uri))
                return "Hugin cihaz adresi geçersiz.";
            // Needed because TryCreateBaseUri accepts an out-of-range port by substituting the
            // default.
            if (s.Port <= 0 || s.Port > 65535)
                return "Hugin port geçersiz.";
            if (string.IsNullOrWhiteSpace(s.SoftwareId))
                return "Hugin SoftwareId / VKN gerekli.";
            if (string.IsNullOrWhiteSpace(s.HardwareId))
                return "Hugin HardwareId gerekli.";
            if (requireSerial && string.IsNullOrWhiteSpace(s.SerialNo))
                return "Hugin SerialNo yok. Önce eşleştirme yapın.";
            return null;
        }

        public static bool IsValidHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;
            host = host.Trim();

            IPAddress ip;
            // IP literals pass with or without brackets.
            if (IPAddress.TryParse(host.Trim('[', ']'), out ip))
                return true;

            // Any other host must be one bare name; slashes, spaces and colons reject forms like
            // "host:4443" or URLs.
            if (host.IndexOfAny(new[] { '/', '\\', ' ', ':' }) >= 0)
                return false;

            UriHostNameType type = Uri.CheckHostName(host);
            // Both DNS names and Basic names accepted by Uri.CheckHostName count as valid.
            return type == UriHostNameType.Dns || type == UriHostNameType.Basic;
        }

        private static HuginPcLinkSettings ReadRaw(IniFile ini)
        {
            HuginPcLinkSettings s = new HuginPcLinkSettings();
            // A null INI yields the constructor defaults.
            if (ini == null)
                return s;

            const string sec = "Hugin";
            s.DeviceIp = ini.Read(sec, "DEVICEIP", "") ?? "";

            int p;
            // Unparseable or out-of-range ports leave the default 4443 in place; the timeouts
            // below follow the same rule for non-positive values.
            if (int.TryParse(ini.Read(sec, "PORT", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out p) && p > 0 && p <= 65535)
                s.Port = p;

            s.SoftwareId = ini.Read(sec, "SOFTWAREID", "") ?? "";
            s.HardwareId = ini.Read(sec, "HARDWAREID", "") ?? "";
            s.SerialNo = ini.Read(sec, "SERIALNO", "") ?? "";

            int ct;
            if (int.TryParse(ini.Read(sec, "CONNECTIONTIMEOUT", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out ct) && ct > 0)
                s.ConnectionTimeoutMs = ct;

            int ot;
            if (int.TryParse(ini.Read(sec, "OPERATIONTIMEOUT", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out ot) && ot > 0)
                s.OperationTimeoutMs = ot;

            // The raw text is returned unfinalized; callers run Finalize on it.
            s.CertificateThumbprint = ini.Read(sec, "CERTTHUMBPRINT", "") ?? "";
            return s;
        }
    }
}
