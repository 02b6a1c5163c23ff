/*
 * Support code for the ProPay terminal. It writes timestamped log lines, hands JSON work and text
 * protection to the PAVO helpers, and reads or writes the [PROPAY] ini section. It also checks and
 * finds a MAC address. Load reads each key, trims most values, checks the port and unprotects the
 * password. Save writes every key back, protecting the password, and then saves the file.
 * SynchronizeReconnectUrlHost moves the stored reconnect URL onto a newly typed host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using BrilaTro.Services.Pavo;

namespace BrilaTro.Services.ProPay
{
    /// <summary>The ProPay log (logs/propay.log under the app's data folder).</summary>
    internal static class ProPayLogger
    {
        public static string LogPath => Path.Combine(LocalAppDataBootstrap.LogsDirectory, "propay.log");

        public static void Log(string message)
        {
            // Local time with milliseconds; a null message is logged as empty, and each entry ends
            // with a newline.
            SafeFileLogger.AppendText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [PROPAY] " + (message ?? string.Empty) + Environment.NewLine);
        }
    }

    /// <summary>ProPay's JSON messages; the same serializer and readers as the PAVO client (PavoRestJson).</summary>
    internal static class ProPayJson
    {
        public static string Serialize(object value) => PavoRestJson.Serialize(value);

        /// <summary>The top-level object (keys ignore case), or null when the text is not a JSON object.</summary>
        public static Dictionary<string, object> Deserialize(string json)
        {
            var parsed = PavoRestJson.ParseObject(json);
            // Returns null only when the parse is empty and the trimmed text does not start with
            // "{". For example, "" gives null, while "{}" gives an empty dictionary.
            return parsed.Count == 0 && !(json ?? string.Empty).Trim().StartsWith("{") ? null : parsed;
        }

        public static string GetString(IDictionary<string, object> root, string key) => PavoRestJson.GetString(AsDict(root), key);

        public static bool? GetBool(IDictionary<string, object> root, string key) => PavoRestJson.GetBool(AsDict(root), key);

        public static Dictionary<string, object> GetDictionary(IDictionary<string, object> root, string key) => PavoRestJson.AsDictionary(PavoRestJson.Get(AsDict(root), key));

        private static Dictionary<string, object> AsDict(IDictionary<string, object> root)
        {
            // A Dictionary passes through unchanged and keeps its own comparer. Any other
            // IDictionary is copied into a case-insensitive Dictionary, and null stays null.
            return root == null ? null : root as Dictionary<string, object> ?? new Dictionary<string, object>(root, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>ProPay's DPAPI-protected values (the cashier password, the pinned root CA); the PAVO protection under ProPay's name.</summary>
    internal static class ProPayProtectedText
    {
        public static string Protect(string plain) => PavoRestProtectedText.Protect(plain);

        public static string Unprotect(string encoded) => PavoRestProtectedText.Unprotect(encoded);
    }

    /// <summary>The [PROPAY] section of yazarkasa.ini: the connection, the cashier and what pairing returned.</summary>
    internal sealed class ProPayIniSettings
    {
        private const string Section = YazarkasaIniStore.SectionProPay;

        public string Ip { get; set; }
        public int PairPort { get; set; } = ProPayWebSocketClient.PairPort;
        public string DeviceName { get; set; }
        public string MacAddress { get; set; }
        public string CashierName { get; set; }
        public string CashierPassword { get; set; }
        public string PairingId { get; set; }
        public string ReconnectUrl { get; set; }
        public string DeviceSerial { get; set; }
        /// <summary>
        /// Held in its protected form. Load does not unprotect it, and Save writes it back as is.
        /// </summary>
        public string RootCaEnc { get; set; }

        public static ProPayIniSettings Load()
        {
            var ini = YazarkasaIniStore.Open();
            // PAIR_PORT is kept only when it parses to 1–65535. For example, "0", "70000" or "abc"
            // all fall back to the default pair port.
            int port;
            return new ProPayIniSettings
            {
                Ip = ini.Read(Section, "IP").Trim(),
                PairPort = int.TryParse(ini.Read(Section, "PAIR_PORT"), out port) && port > 0 && port <= 65535 ? port : ProPayWebSocketClient.PairPort,
                DeviceName = ini.Read(Section, "DEVICE_NAME").Trim(),
                MacAddress = ini.Read(Section, "MAC_ADDRESS").Trim(),
                CashierName = ini.Read(Section, "CASHIER_NAME").Trim(),
                CashierPassword = ProPayProtectedText.Unprotect(ini.Read(Section, "CASHIER_PASSWORD_ENC")),
                PairingId = ini.Read(Section, "PAIRING_ID").Trim(),
                ReconnectUrl = ini.Read(Section, "RECONNECT_URL").Trim(),
                DeviceSerial = ini.Read(Section, "DEVICE_SERIAL").Trim(),
                RootCaEnc = ini.Read(Section, "ROOT_CA_ENC").Trim()
            };
        }

        /// <summary>Writes every field, blanks included, so saving an earlier Load restores it exactly.</summary>
        public static void Save(ProPayIniSettings s)
        {
            // A null settings object writes nothing.
            if (s == null)
                return;
            var ini = YazarkasaIniStore.Open();
            ini.Write(Section, "IP", s.Ip ?? string.Empty);
            ini.Write(Section, "PAIR_PORT", s.PairPort.ToString());
            ini.Write(Section, "DEVICE_NAME", s.DeviceName ?? string.Empty);
            ini.Write(Section, "MAC_ADDRESS", s.MacAddress ?? string.Empty);
            ini.Write(Section, "CASHIER_NAME", s.CashierName ?? string.Empty);
            // The cashier password is the only value that passes through Protect on the way out.
            ini.Write(Section, "CASHIER_PASSWORD_ENC", ProPayProtectedText.Protect(s.CashierPassword));
            ini.Write(Section, "PAIRING_ID", s.PairingId ?? string.Empty);
            ini.Write(Section, "RECONNECT_URL", s.ReconnectUrl ?? string.Empty);
            ini.Write(Section, "DEVICE_SERIAL", s.DeviceSerial ?? string.Empty);
            ini.Write(Section, "ROOT_CA_ENC", s.RootCaEnc ?? string.Empty);
            // None of the writes above are persisted until this call.
            ini.Save();
        }

        /// <summary>The reconnect URL with its host replaced by the device IP typed on the settings screen (scheme, port and path kept).</summary>
        public static string SynchronizeReconnectUrlHost(string reconnectUrl, string ip)
        {
            Uri uri;
            var host = (ip ?? string.Empty).Trim();
            // A blank IP, or a reconnect URL that is not an absolute URI, returns reconnectUrl
            // unchanged, including null.
            if (host.Length == 0 || !Uri.TryCreate((reconnectUrl ?? string.Empty).Trim(), UriKind.Absolute, out uri))
                return reconnectUrl;
            // Only the host is replaced; the scheme, port, path and query come from the parsed
            // URI.
            return new UriBuilder(uri) { Host = host }.Uri.ToString();
        }
    }

    /// <summary>The MAC address sent when pairing.</summary>
    internal static class ProPayMacHelper
    {
        /// <summary>
        /// Each separator may be ":" or "-" on its own, so a mixed form such as "AA-BB:CC-DD:EE-FF"
        /// also matches.
        /// </summary>
        private static readonly Regex MacPattern = new Regex("^([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}$");

        /// <summary>
        /// Null is invalid, and surrounding whitespace is ignored.
        /// </summary>
        public static bool IsValidMacAddress(string mac) => mac != null && MacPattern.IsMatch(mac.Trim());

        /// <summary>The first non-loopback, non-tunnel adapter's address as AA:BB:CC:DD:EE:FF (working adapters first); "" when none.</summary>
        public static string GetFirstPhysicalMacAddress()
        {
            try
            {
                // Only adapters with a 6-byte, not all-zero address are kept. Adapters that are Up
                // sort first; OrderBy is stable, so ties keep the enumeration order.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => new { n.OperationalStatus, Bytes = n.GetPhysicalAddress()?.GetAddressBytes() ?? new byte[0] })
                    .Where(n => n.Bytes.Length == 6 && n.Bytes.Any(b => b != 0))
                    .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                    .FirstOrDefault();
                // Each byte is written as two uppercase hex digits, joined with colons.
                return nic == null ? string.Empty : string.Join(":", nic.Bytes.Select(b => b.ToString("X2")));
            }
            catch
            {
                // Any exception while listing adapters also gives an empty string.
                return string.Empty;
            }
        }
    }
}
