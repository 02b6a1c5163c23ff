/*
 * Writes daily fiscal-device diagnostic files named Yazarkasa-yyyy-MM-dd.log in a Log folder
 * beside the executable, one pipe-separated line per event with level, brand, operation,
 * correlation id, outcome and data. Initialize resolves the folder, reads the debug switch,
 * deletes files past the retention window, then logs a start line and a configuration summary;
 * Write calls it lazily, so it also runs on first use. BeginSale and EndSale set and clear the
 * correlation id stamped on each line and reset the partial piece counter. SetPendingPosAccount
 * and ConsumePendingPosAccount pass one account string from one call to the next. Shared state
 * sits behind a single lock, text fields pass through Sanitize, and public methods swallow their
 * own exceptions.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BrilaTro.Services
{
    /// <summary>Yazar kasa işlemleri için adet/satış tanısal logu (mali kayıt değil).</summary>
    public static class FiscalDiagnosticLog
    {
        /// <summary>
        /// Single lock guarding the folder, correlation id, pending account, piece counter and the
        /// file append itself.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Matches only names of the form Write produces; group 1 is the date that the retention
        /// purge parses.
        /// </summary>
        private static readonly Regex FileNameRx = new Regex(
            @"^Yazarkasa-(\d{4}-\d{2}-\d{2})\.log$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Any standalone run of 15 to 19 digits is masked by Sanitize, whatever field it appears
        /// in.
        /// </summary>
        private static readonly Regex PanLikeRx = new Regex(@"\b\d{15,19}\b", RegexOptions.Compiled);

        private static string _logDir = string.Empty;
        /// <summary>
        /// "-" means no sale is active; BeginSale replaces it and EndSale restores it.
        /// </summary>
        private static string _correlationId = "-";
        private static string _pendingPosAccount = string.Empty;
        /// <summary>
        /// Files whose name date is earlier than today minus this many days are deleted at
        /// initialization: with today as day D, the file for D-30 is kept and the one for D-31 is
        /// removed.
        /// </summary>
        private const int RetentionDays = 30;

        /// <summary>
        /// Set only after the folder exists and the purge has run; while it is false, every Write
        /// retries Initialize.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Read once at initialization; it gates Debug lines and the stack traces added by
        /// Exception.
        /// </summary>
        private static bool _debugEnabled;
        /// <summary>
        /// Counter behind NextPartialPieceNo, reset to zero by BeginSale, EndSale and
        /// ResetPartialPieces.
        /// </summary>
        private static int _partialPieceNo;

        public const string BrandInpos = "INPOS";
        public const string BrandPaygo = "PAYGO";
        public const string BrandTortador = "TORTADOR";
        public const string BrandNone = "NONE";

        public static string LogDirectory
        {
            get
            {
                lock (Sync)
                    return _logDir ?? string.Empty;
            }
        }

        public static string CorrelationId
        {
            get
            {
                lock (Sync)
                    return string.IsNullOrEmpty(_correlationId) ? "-" : _correlationId;
            }
        }

        /// <summary>Program.cs başlangıcında bir kez — her zaman yazar.</summary>
        public static void Initialize()
        {
            try
            {
                // Setup runs under the lock so concurrent first calls initialize only once; the
                // start and config lines are written after release through the normal Write path.
                lock (Sync)
                {
                    if (_initialized)
                        return;

                    _debugEnabled = ReadDebugEnabled();
                    var exeDir = ResolveExeLogDirectory();
                    // With no usable folder, _initialized stays false, so later writes retry and
                    // drop their lines until a folder resolves.
                    if (string.IsNullOrEmpty(exeDir))
                        return;

                    Directory.CreateDirectory(exeDir);
                    _logDir = exeDir;
                    // The purge runs only on the first successful initialization in the process,
                    // not again when the date changes.
                    PurgeOldFilesUnsafe(exeDir);
                    _initialized = true;
                }

                Info(BrandTortador, "LOG", "START",
                    "Path=" + CurrentFilePath() + "; Debug=" + (_debugEnabled ? "1" : "0"));
                LogActiveFiscalConfig();
            }
            catch
            {
                // Tanı logu asla uygulamayı düşürmez.
            }
        }

        public static string BeginSale()
        {
            try
            {
                // Id shape is FS-yyyyMMdd-XXXXXX: the local date plus the first six hex digits of
                // a new GUID, upper-cased.
                var id = "FS-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                         + "-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
                lock (Sync)
                {
                    _correlationId = id;
                    _partialPieceNo = 0;
                }
                return id;
            }
            catch
            {
                // Same placeholder that Write stamps when no sale is active.
                return "-";
            }
        }

        public static void EndSale()
        {
            try
            {
                lock (Sync)
                {
                    _correlationId = "-";
                    _partialPieceNo = 0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 1, 2, 3 and so on within a sale; the first call after BeginSale or
        /// ResetPartialPieces returns 1.
        /// </summary>
        public static int NextPartialPieceNo()
        {
            try
            {
                lock (Sync)
                    return ++_partialPieceNo;
            }
            catch
            {
                return 0;
            }
        }

        public static void ResetPartialPieces()
        {
            try
            {
                lock (Sync)
                    _partialPieceNo = 0;
            }
            catch
            {
            }
        }

        /// <summary>TL onay sırasında okunan hesap kimliği — TSE hatası anında log korelasyonu.</summary>
        public static void SetPendingPosAccount(string posAccountId, string posAccountName)
        {
            try
            {
                // Only non-blank values are kept, trimmed and sanitized: id " 42 " with a blank
                // name stores "PosAccountId=42", and two blanks store an empty string.
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(posAccountId))
                    parts.Add("PosAccountId=" + Sanitize(posAccountId.Trim()));
                if (!string.IsNullOrWhiteSpace(posAccountName))
                    parts.Add("PosAccountName=" + Sanitize(posAccountName.Trim()));

                lock (Sync)
                    _pendingPosAccount = parts.Count == 0 ? string.Empty : string.Join("; ", parts.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Read-and-clear, so a second call returns empty until SetPendingPosAccount runs again and
        /// a stored account is reported at most once.
        /// </summary>
        public static string ConsumePendingPosAccount()
        {
            try
            {
                lock (Sync)
                {
                    var v = _pendingPosAccount;
                    _pendingPosAccount = string.Empty;
                    return v ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        public static void Info(string brand, string operation, string outcome, string data = null)
        {
            Write("INFO", brand, operation, outcome, data);
        }

        public static void Warn(string brand, string operation, string outcome, string data = null)
        {
            Write("WARN", brand, operation, outcome, data);
        }

        public static void Error(string brand, string operation, string outcome, string data = null)
        {
            Write("ERROR", brand, operation, outcome, data);
        }

        /// <summary>Yerel FiscalService ile teşhis edilmiş operasyonlar (SDK Exit/AccessViolation).</summary>
        public static void Critical(string brand, string operation, string outcome, string data = null)
        {
            Write("CRITICAL", brand, operation, outcome, data);
        }

        public static void Debug(string brand, string operation, string outcome, string data = null)
        {
            // Stays false until Initialize has run, so a Debug call made before the first write of
            // any kind is dropped.
            if (!_debugEnabled)
                return;
            Write("DEBUG", brand, operation, outcome, data);
        }

        public static void Exception(string brand, string operation, Exception ex, string data = null)
        {
            try
            {
                if (ex == null)
                    return;
                // Access violations and SEH exceptions are raised to CRITICAL, and everything else
                // is logged as ERROR; both use outcome FAIL.
                var isNative = ex is AccessViolationException
                               || ex is System.Runtime.InteropServices.SEHException;
                // Only the message of the first inner exception is included. Caller data is
                // appended as given here, but the whole detail is sanitized again in Write.
                var detail = "ExceptionType=" + ex.GetType().Name
                             + "; Message=" + Sanitize(ex.Message)
                             + (ex.InnerException != null ? "; Inner=" + Sanitize(ex.InnerException.Message) : string.Empty)
                             + (string.IsNullOrEmpty(data) ? string.Empty : "; " + data);

                // Line breaks are flattened so the trace stays on one log line; Sanitize in Write
                // then caps the whole detail at 1200 characters.
                if (_debugEnabled && !string.IsNullOrEmpty(ex.StackTrace))
                    detail += "; Stack=" + Sanitize(ex.StackTrace.Replace("\r", " ").Replace("\n", " "));

                if (isNative)
                    Critical(brand, operation, "FAIL", detail);
                else
                    Error(brand, operation, "FAIL", detail);
            }
            catch
            {
            }
        }

        public static string Money(decimal tl)
        {
            // Rounds half away from zero, so 12.345 gives AmountKurus=1235 and -0.005 gives
            // AmountKurus=-1.
            var kurus = (long)Math.Round(tl * 100m, 0, MidpointRounding.AwayFromZero);
            return "AmountTL=" + tl.ToString("0.00", CultureInfo.InvariantCulture)
                   + "; AmountKurus=" + kurus.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>UI tutarını iki kez 100 ile büyütmeden kuruş değeriyle aynı kanonik görünüme çevirir.</summary>
        public static string MoneyPair(string labelTl, decimal tl)
        {
            // Same conversion as Money but with a caller-chosen prefix: label "Total" with 7.5
            // gives "TotalTL=7.50; TotalKurus=750".
            var kurus = (long)Math.Round(tl * 100m, 0, MidpointRounding.AwayFromZero);
            return labelTl + "TL=" + tl.ToString("0.00", CultureInfo.InvariantCulture)
                   + "; " + labelTl + "Kurus=" + kurus.ToString(CultureInfo.InvariantCulture);
        }

        public static string FromKurus(string label, ulong kurus)
        {
            // Reverse direction: kuruş divided by 100m, so 1999 with label "Paid" gives
            // "PaidTL=19.99; PaidKurus=1999".
            var tl = kurus / 100m;
            return label + "TL=" + tl.ToString("0.00", CultureInfo.InvariantCulture)
                   + "; " + label + "Kurus=" + kurus.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Tek satır konfigürasyon özeti — kanal seçimi wire loglarından önce görünür.</summary>
        public static void LogActiveFiscalConfig()
        {
            try
            {
                // Cases are tested in order: disabled, then INPOS, then PAYGO, then any other
                // active brand, which is reported with Model=NotConfigured.
                if (!YazarkasaIniStore.IsYazarkasaEnabled())
                {
                    Info(BrandNone, "CONFIG", "START", "Brand=NONE; FiscalEnabled=false");
                    return;
                }

                if (YazarkasaIniStore.IsInposYazarkasaActive())
                {
                    string ip;
                    ushort port;
                    string serial;
                    uint appNo;
                    string err;
                    // The return value is ignored; whatever the out values hold is logged, and a
                    // non-empty err is appended as ConfigError.
                    YazarkasaIniStore.TryReadInposConnection(out ip, out port, out serial, out appNo, out err);
                    var model = ReadOptionalIni("InPOS", "Model");
                    if (string.IsNullOrWhiteSpace(model))
                        model = "NotConfigured";
                    Info(BrandInpos, "CONFIG", "START",
                        "Brand=INPOS; Model=" + Sanitize(model)
                        + "; FiscalEnabled=true; IP=" + Sanitize(ip)
                        + "; Port=" + port.ToString(CultureInfo.InvariantCulture)
                        + "; Serial=" + Sanitize(serial)
                        + "; ApplicationNo=" + appNo.ToString(CultureInfo.InvariantCulture)
                        + (string.IsNullOrEmpty(err) ? string.Empty : "; ConfigError=" + Sanitize(err)));
                    return;
                }

                if (YazarkasaIniStore.IsPaygoYazarkasaActive())
                {
                    bool isSerial;
                    string serialPort, ip, port;
                    // Connection values come from the PAYGO communicate config file, while the
                    // model comes from the ini.
                    PaygoFiscalService.TryReadCommunicateConfigFile(out isSerial, out serialPort, out ip, out port);
                    var model = ReadOptionalIni("Paygo", "Model");
                    if (string.IsNullOrWhiteSpace(model))
                        model = "NotConfigured";
                    Info(BrandPaygo, "CONFIG", "START",
                        "Brand=PAYGO; Model=" + Sanitize(model)
                        + "; FiscalEnabled=true; ConnectionType="
                        + (isSerial ? "SERIAL" : "TCP")
                        + "; SerialPort=" + Sanitize(serialPort)
                        + "; IP=" + Sanitize(ip)
                        + "; Port=" + Sanitize(port));
                    return;
                }

                var brand = YazarkasaIniStore.GetActiveBrand();
                // An empty brand falls back to NONE but still reports FiscalEnabled=true.
                Info(string.IsNullOrEmpty(brand) ? BrandNone : brand, "CONFIG", "START",
                    "Brand=" + (string.IsNullOrEmpty(brand) ? BrandNone : brand) + "; FiscalEnabled=true; Model=NotConfigured");
            }
            catch (Exception ex)
            {
                try
                {
                    // Only the exception type is logged here, not its message.
                    Info(BrandTortador, "CONFIG", "FAIL",
                        "ExceptionType=" + ex.GetType().Name);
                }
                catch
                {
                }
            }
        }

        public static void Write(string level, string brand, string operation, string outcome, string data)
        {
            try
            {
                // Lazy initialization lets logging work even when Initialize was never called
                // explicitly.
                if (!_initialized)
                    Initialize();

                string logDir;
                string corr;
                lock (Sync)
                {
                    logDir = _logDir;
                    corr = string.IsNullOrEmpty(_correlationId) ? "-" : _correlationId;
                }

                // Without a resolved folder the line is dropped silently.
                if (string.IsNullOrEmpty(logDir))
                    return;

                // Level, brand and operation are written as given; only outcome and data are
                // sanitized, which turns pipes and line breaks into safe characters so the column
                // layout holds.
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                           + " | " + (level ?? "INFO")
                           + " | " + (brand ?? "-")
                           + " | " + (operation ?? "-")
                           + " | " + corr
                           + " | " + Sanitize(outcome ?? string.Empty)
                           + " | " + Sanitize(data ?? string.Empty);

                lock (Sync)
                {
                    // The file name comes from the local date at each write, so lines roll into a
                    // new file after midnight without a restart.
                    var path = Path.Combine(logDir, "Yazarkasa-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
                    // Each line opens, appends and closes the file under the lock;
                    // FileShare.ReadWrite lets other readers keep it open, and the encoding is
                    // UTF-8 without a byte order mark.
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                        writer.WriteLine(line);
                }
            }
            catch
            {
                // Tanı logu ödeme akışını asla bozmaz.
            }
        }

        private static string CurrentFilePath()
        {
            try
            {
                if (string.IsNullOrEmpty(_logDir))
                    return string.Empty;
                return Path.Combine(_logDir,
                    "Yazarkasa-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries the assembly location, then Application.ExecutablePath, then the AppDomain base
        /// directory, and uses the first non-blank result plus "Log". Returns null when all three
        /// fail.
        /// </summary>
        private static string ResolveExeLogDirectory()
        {
            string dir = null;

            try
            {
                dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(dir))
            {
                try
                {
                    dir = Path.GetDirectoryName(Application.ExecutablePath);
                }
                catch
                {
                }
            }

            if (string.IsNullOrWhiteSpace(dir))
            {
                try
                {
                    dir = AppDomain.CurrentDomain.BaseDirectory;
                }
                catch
                {
                }
            }

            if (string.IsNullOrWhiteSpace(dir))
                return null;

            // Trailing separators are trimmed first, so C:\App\ and C:\App both give C:\App\Log.
            return Path.Combine(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "Log");
        }

        /// <summary>
        /// Takes no lock of its own; Initialize calls it while Sync is held.
        /// </summary>
        private static void PurgeOldFilesUnsafe(string dir)
        {
            FileInfo[] files;
            try
            {
                // The wildcard can match names the regex rejects, such as Yazarkasa-old.log; those
                // are skipped below, not deleted.
                files = new DirectoryInfo(dir).GetFiles("Yazarkasa-*.log", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return;
            }

            var cutoff = DateTime.Today.AddDays(-RetentionDays);
            foreach (var f in files)
            {
                // A per-file try lets one locked or undeletable file leave the rest of the purge
                // running.
                try
                {
                    var m = FileNameRx.Match(f.Name);
                    if (!m.Success)
                        continue;
                    DateTime fileDate;
                    if (!DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out fileDate))
                        continue;
                    if (fileDate.Date < cutoff)
                        f.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The app.config key FiscalDiagnosticDebug is checked first, then General/FiscalLogDebug
        /// in the ini; "1", or "true" in any letter case, in either source turns debug on.
        /// </summary>
        private static bool ReadDebugEnabled()
        {
            try
            {
                var v = ConfigurationManager.AppSettings["FiscalDiagnosticDebug"];
                if (string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1")
                    return true;
            }
            catch
            {
            }

            try
            {
                var v = (YazarkasaIniStore.Open().Read("General", "FiscalLogDebug", "") ?? string.Empty).Trim();
                if (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        private static string ReadOptionalIni(string section, string key)
        {
            try
            {
                return (YazarkasaIniStore.Open().Read(section, key, "") ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Used on outcome and data in Write and on single values elsewhere; redaction runs before
        /// truncation.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Pipes become slashes so values cannot add columns, and line breaks become spaces so
            // each event stays on one line.
            var s = value.Replace("\r", " ").Replace("\n", " ").Replace("|", "/");
            s = PanLikeRx.Replace(s, "[REDACTED]");
            // Masks the value after key=value or key:value for the listed keys, up to the next
            // semicolon or whitespace: "pin: 1234; x=1" becomes "pin=[REDACTED]; x=1". With no
            // word boundary, a key that merely ends in one of these words is masked too, so
            // "spin=5" becomes "spin=[REDACTED]".
            s = Regex.Replace(s,
                @"(?i)(password|pwd|pin|cvv|track\s*[12]|pan|secret|token|apikey|api.key)\s*[=:]\s*[^;\s]+",
                "$1=[REDACTED]");
            // Capped at 1200 characters, followed by an ellipsis.
            if (s.Length > 1200)
                s = s.Substring(0, 1200) + "...";
            return s;
        }
    }
}
