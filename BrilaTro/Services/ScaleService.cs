/*
 * Reads weights from a serial-port scale for the whole application through one shared instance.
 * ApplySettings, under _gate, checks the stored settings and does one of three things: it stops
 * everything, it records port parameters for the on-demand I SCALE mode, or it starts a background
 * ListenLoop thread. That thread opens the port, splits the incoming bytes into lines on CR, LF or
 * ETX, and passes each line to OnRawLine. OnRawLine parses the line by brand and caches the last
 * stable kg with its UTC time under _stateLock. TryGetFreshStableWeightKg either reads that cache
 * while it is recent or does a one-shot I SCALE read, and returns a user-facing message when it
 * fails. TestConnection pauses the listener to read the port directly, then restores it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrilaTro.Services
{
    /// <summary>
    /// Terazi seri port: arka planda kararlı kg okur ve önbellekte tutar.
    /// </summary>
    public sealed class ScaleService : IDisposable
    {
        /// <summary>
        /// The single instance is created eagerly and the constructor is private, so every caller
        /// shares one listener thread and one cached weight.
        /// </summary>
        private static readonly ScaleService _instance = new ScaleService();
        /// <summary>
        /// Guards _worker, _port and the _active* fields; ListenLoop takes it briefly to snapshot
        /// them and to check that it is still the current worker.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keeps the weight and its timestamp consistent as a pair, so a reader never sees a new
        /// weight with an old time.
        /// </summary>
        private readonly object _stateLock = new object();
        private AppSettingsService _settings;
        private Thread _worker;
        /// <summary>
        /// Volatile so the worker thread sees stop and dispose requests without taking a lock.
        /// </summary>
        private volatile bool _stop;
        private volatile bool _disposed;
        private SerialPort _port;
        /// <summary>
        /// The _active* fields are copied from settings by ApplySettings and compared there to skip
        /// restarts; StopInternal resets them to empty or 0.
        /// </summary>
        private string _activePortName = string.Empty;
        private int _activeBaud;
        private int _activeTimeoutMs = 3000;
        private string _activeBrand = "Serial Terazi"; // 'Serial Terazi', 'SELES' veya 'I SCALE'
        /// <summary>
        /// Serves as the fallback freshness window, as the cap on the listener's port read and
        /// write timeouts, and as the I SCALE timeout when the given one is below 200 ms.
        /// </summary>
        public const int StableFreshnessMs = 2000;

        private volatile bool _isConnected;
        private decimal _lastStableWeightKg;
        /// <summary>
        /// Zero means no stable weight has been parsed since the last clear; OnRawLine uses this to
        /// limit parse-failure logging.
        /// </summary>
        private long _lastStableWeightAtUtcTicks;
        /// <summary>
        /// Stamped on every non-blank line, whether it parsed or not.
        /// </summary>
        private long _lastRxAtUtcTicks;
        /// <summary>
        /// Starts at -1, so the first parsed weight, even 0, differs from it and gets logged.
        /// </summary>
        private decimal _lastLoggedKg = decimal.MinusOne;
        private string _lastRawLine = string.Empty;
        private string _lastConnectionError;
        /// <summary>
        /// Serializes one-shot I SCALE reads, so two callers never try to open the same port at the
        /// same moment.
        /// </summary>
        private readonly object _iScaleGate = new object();

        public static ScaleService Instance => _instance;

        private ScaleService()
        {
        }

        public string ActiveBrand => _activeBrand;
        public bool IsConnected => _isConnected;
        public string LastRawLine => _lastRawLine;
        public string LastConnectionError => _lastConnectionError;

        /// <summary>Son kabul edilen stabil ağırlık (kg).</summary>
        public decimal LastStableWeightKg
        {
            get { lock (_stateLock) return _lastStableWeightKg; }
        }

        /// <summary>Son stabil paketin UTC zamanı.</summary>
        public DateTime LastStableWeightAtUtc
        {
            get
            {
                lock (_stateLock)
                {
                    var ticks = Interlocked.Read(ref _lastStableWeightAtUtcTicks);
                    // A zero or unset tick count is reported as DateTime.MinValue rather than as a
                    // real time.
                    return ticks <= 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc);
                }
            }
        }

        /// <summary>
        /// With no settings given, a new AppSettingsService instance is used instead.
        /// </summary>
        public void EnsureStarted(AppSettingsService settings = null)
        {
            if (_disposed) return;
            ApplySettings(settings ?? new AppSettingsService());
        }

        public void ApplySettings(AppSettingsService settings)
        {
            // Ignored after Dispose, so a disposed service is never restarted.
            if (_disposed || settings == null) return;

            lock (_gate)
            {
                _settings = settings;
                var enabled = settings.GetBool("ScaleEnabled", false);
                if (!enabled)
                {
                    StopInternal();
                    ClearStableWeight();
                    return;
                }

                var portName = (settings.GetValue("ScaleSerialPort", null) ?? string.Empty).Trim();
                var brandSetting = (settings.GetValue("ScaleBrand", null) ?? "Serial Terazi").Trim();

                var baud = settings.GetInt("ScaleBaudRate", 9600);
                // Out-of-range values fall back to defaults: a baud of 100 becomes 9600, and a
                // timeout of 50 ms or 200000 ms becomes 3000.
                if (baud < 300 || baud > 921600) baud = 9600;
                var timeoutMs = settings.GetInt("ScaleTimeoutMs", 3000);
                if (timeoutMs < 100 || timeoutMs > 120000) timeoutMs = 3000;

                // 'I SCALE' seçilmişse sürekli thread açmaz: okuma anında port açılıp tartı okunup hemen kapatılır
                if (string.Equals(brandSetting, "I SCALE", StringComparison.OrdinalIgnoreCase))
                {
                    // In I SCALE mode no worker runs and the cache is cleared; the stored values
                    // only record the mode, because TryGetFreshStableWeightKg rereads port, baud
                    // and timeout from settings.
                    StopInternal();
                    ClearStableWeight();
                    _activeBrand = "I SCALE";
                    _activePortName = portName;
                    _activeBaud = baud;
                    _activeTimeoutMs = timeoutMs;
                    return;
                }

                // Both "SELES" and "Ası Seles" become "SELES", and any other brand text becomes
                // "Serial Terazi", so only two parsers are ever chosen.
                var brand = string.Equals(brandSetting, "SELES", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(brandSetting, "Ası Seles", StringComparison.OrdinalIgnoreCase)
                    ? "SELES"
                    : "Serial Terazi";

                if (string.IsNullOrEmpty(portName))
                {
                    StopInternal();
                    ClearStableWeight();
                    return;
                }

                // A live worker with identical port, baud, brand and timeout is left running, so
                // saving unchanged settings does not reopen the port.
                if (_worker != null && _worker.IsAlive &&
                    string.Equals(_activePortName, portName, StringComparison.OrdinalIgnoreCase) &&
                    _activeBaud == baud &&
                    string.Equals(_activeBrand, brand, StringComparison.OrdinalIgnoreCase) &&
                    _activeTimeoutMs == timeoutMs)
                    return;

                // StopInternal clears the _active* fields, so they must be assigned after it and
                // before the new thread reads them.
                StopInternal();
                _activeBrand = brand;
                _activePortName = portName;
                _activeBaud = baud;
                _activeTimeoutMs = timeoutMs;
                // StopInternal left _stop true; it is cleared for the new worker, and the old
                // worker still exits because it is no longer the current _worker.
                _stop = false;
                // A background thread does not keep the process alive on exit.
                _worker = new Thread(ListenLoop) {IsBackground = true, Name = "OblaLia-ScaleService", Priority = ThreadPriority.BelowNormal};
                _worker.Start();
            }
        }

        public void Stop()
        {
            lock (_gate) StopInternal();
        }

        /// <summary>
        /// Taramada kullanılacak kararlı ağırlık; önbellekteki değer zaman aşımı süresi içindeyse kullanılır.
        /// Terazi ayarlarında kapalıysa açık hata mesajı döner.
        /// </summary>
        public bool TryGetFreshStableWeightKg(out decimal weightKg, out string errorMessage)
        {
            weightKg = 0;
            errorMessage = null;
            // Falls back to fresh settings when ApplySettings has never stored any, so the enabled
            // and brand checks still reflect saved configuration.
            var settings = _settings ?? new AppSettingsService();
            var enabled = settings.GetBool("ScaleEnabled", false);
            if (!enabled)
            {
                errorMessage = "Terazi ayarlarında 'Terazi Etkin' seçeneği işaretli değil.\nLütfen Tanımlamalar -> Terazi Ayarları ekranından teraziyi etkinleştirin.";
                return false;
            }

            var brandSetting = (settings.GetValue("ScaleBrand", null) ?? "Serial Terazi").Trim();
            if (string.Equals(brandSetting, "I SCALE", StringComparison.OrdinalIgnoreCase))
            {
                var portName = (settings.GetValue("ScaleSerialPort", null) ?? string.Empty).Trim();
                var baud = settings.GetInt("ScaleBaudRate", 9600);
                var timeoutMs = settings.GetInt("ScaleTimeoutMs", 3000);
                // Raw settings values go straight through; TryReadIScaleWeight itself replaces a
                // baud of 0 or less and a timeout under 200 ms.
                return TryReadIScaleWeight(portName, baud, timeoutMs, out weightKg, out errorMessage);
            }

            var portNameVal = (settings.GetValue("ScaleSerialPort", null) ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(portNameVal))
            {
                errorMessage = "Terazi seri portu (COM) seçilmemiş.\nLütfen Tanımlamalar -> Terazi Ayarları ekranından port seçiniz.";
                return false;
            }

            // Reports the port names the system lists, so the user can see what to pick when the
            // configured port is gone.
            if (!PortExists(portNameVal))
            {
                var mevcut = string.Join(", ", SerialPort.GetPortNames());
                errorMessage = string.IsNullOrWhiteSpace(mevcut)
                    ? $"Seçilen terazi portu ({portNameVal}) sistemde bulunamadı.\nBilgisayara bağlı COM portu tespit edilemedi."
                    : $"Seçilen terazi portu ({portNameVal}) sistemde bulunamadı.\nBilgisayarda mevcut portlar: {mevcut}\nLütfen Terazi Ayarları'ndan doğru portu seçiniz.";
                return false;
            }

            // Gives a worker that is still opening the port up to 1200 ms to connect, checking
            // every 50 ms and stopping early if the thread dies.
            if (!_isConnected && _worker != null && _worker.IsAlive)
            {
                var connWait = Stopwatch.StartNew();
                while (connWait.ElapsedMilliseconds < 1200 && !_isConnected && _worker.IsAlive)
                {
                    Thread.Sleep(50);
                }
            }

            if (!_isConnected)
            {
                // Shows the worker's last recorded failure when one exists, and generic cabling
                // advice otherwise.
                var reason = !string.IsNullOrWhiteSpace(_lastConnectionError) ? ":\n" + _lastConnectionError : ".\nKablo bağlantısını ve ayarları kontrol ediniz.";
                errorMessage = $"Terazi seri portuna ({portNameVal}) bağlanılamadı{reason}";
                return false;
            }

            // The freshness window comes from ScaleTimeoutMs, and anything under 1000 becomes
            // 2000: a setting of 3000 allows readings up to 3 s old, while 500 allows 2 s.
            var timeout = settings.GetInt("ScaleTimeoutMs", StableFreshnessMs);
            if (timeout < 1000) timeout = StableFreshnessMs;

            decimal w = 0;
            long tsTicks = 0;
            var sw = Stopwatch.StartNew();
            // Waits at most min(timeout, 1000) ms for a fresh reading; with the default 3000 that
            // is 1000 ms of 50 ms polls.
            var pollMs = Math.Min(timeout, 1000);
            while (true)
            {
                lock (_stateLock)
                {
                    w = _lastStableWeightKg;
                    tsTicks = _lastStableWeightAtUtcTicks;
                }

                // Only a positive, in-window weight ends the wait early; a fresh zero keeps
                // polling until pollMs runs out.
                if (tsTicks > 0 && w > 0)
                {
                    var age = (DateTime.UtcNow.Ticks - tsTicks) / TimeSpan.TicksPerMillisecond;
                    if (age >= 0 && age <= timeout)
                        break;
                }

                if (sw.ElapsedMilliseconds >= pollMs)
                    break;
                Thread.Sleep(50);
            }

            // No stable reading since the last clear; the message then depends on whether any raw
            // line has arrived at all.
            if (tsTicks <= 0)
            {
                if (!string.IsNullOrWhiteSpace(_lastRawLine))
                {
                    errorMessage =
                        $"Teraziden ({portNameVal}) veri alınıyor ('{_lastRawLine}') ancak stabil tartım verisi anlaşılamadı.\nLütfen terazi markasını ({brandSetting}) ve ağırlığın stabil olduğunu kontrol ediniz.";
                }
                else
                {
                    errorMessage =
                        $"Teraziden ({portNameVal}) henüz veri akışı alınamadı.\nTerazinin açık olduğunu, kablo bağlantısını ve Baud Rate ({settings.GetInt("ScaleBaudRate", 9600)}) ayarını kontrol ediniz.";
                }
                return false;
            }

            // The age is computed again after the loop. With a 2000 ms window, a reading 4500 ms
            // old reports "4 sn". A negative age, as after a clock change, reports 1.
            var staleMs = (DateTime.UtcNow.Ticks - tsTicks) / TimeSpan.TicksPerMillisecond;
            if (staleMs < 0 || staleMs > timeout)
            {
                var secAgo = Math.Max(1, staleMs / 1000);
                errorMessage = $"Teraziden ({portNameVal}) gelen tartım verisi zaman aşımına uğradı ({secAgo} sn önce kesildi).\nTerazinin açık ve kablonun bağlı olduğunu kontrol ediniz.";
                return false;
            }

            // A fresh reading of zero or less is reported as an empty scale rather than as a
            // timeout.
            if (w <= 0)
            {
                errorMessage = "Terazide ürün yok (ağırlık 0,000 kg).\nLütfen ürünü teraziye koyup tekrar deneyiniz.";
                return false;
            }

            weightKg = w;
            return true;
        }

        /// <summary>
        /// I SCALE tartım ekranındaki tek seferlik okuma: portu aç, tartıyı sorgula/oku, portu kapat.
        /// </summary>
        public bool TryReadIScaleWeight(string portName, int baud, int timeoutMs, out decimal weightKg, out string errorMessage)
        {
            weightKg = 0;
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(portName))
            {
                errorMessage = "Terazi seri portu (COM) seçilmemiş.";
                return false;
            }

            if (!PortExists(portName))
            {
                errorMessage = $"Seçilen terazi portu ({portName}) sistemde bulunamadı.";
                return false;
            }

            // Applies the same fallbacks TestConnection uses for a baud of 0 or less and a timeout
            // under 200 ms.
            if (baud <= 0) baud = 9600;
            if (timeoutMs < 200) timeoutMs = StableFreshnessMs;

            lock (_iScaleGate)
            {
                SerialPort port = null;
                try
                {
                    port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                    {
                        Handshake = Handshake.None,
                        Encoding = Encoding.ASCII,
                        NewLine = "\r\n",
                        ReadTimeout = timeoutMs,
                        WriteTimeout = timeoutMs,
                        DtrEnable = true,
                        RtsEnable = true
                    };
                    port.Open();
                    // Drops stale bytes in both directions, so the reply read below belongs to
                    // this query.
                    try { port.DiscardInBuffer(); port.DiscardOutBuffer(); } catch { }

                    var cmd = Encoding.ASCII.GetBytes("$\r\n");
                    // The scale is queried with "$" followed by CRLF and answers with a single
                    // line.
                    port.Write(cmd, 0, cmd.Length);

                    var sw = Stopwatch.StartNew();
                    var buffer = new StringBuilder(64);
                    // Polls every 20 ms until a CR or LF arrives or timeoutMs passes. After the
                    // terminator it waits 30 ms once more to pick up trailing bytes.
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        try
                        {
                            var chunk = port.ReadExisting();
                            if (!string.IsNullOrEmpty(chunk))
                            {
                                buffer.Append(chunk);
                                if (buffer.ToString().Contains("\n") || buffer.ToString().Contains("\r"))
                                {
                                    Thread.Sleep(30);
                                    var extra = port.ReadExisting();
                                    if (!string.IsNullOrEmpty(extra)) buffer.Append(extra);
                                    break;
                                }
                            }
                        }
                        catch (TimeoutException)
                        {
                            // A read timeout ends the loop with whatever is buffered, which is
                            // then judged as empty or as a reply to parse.
                            break;
                        }
                        Thread.Sleep(20);
                    }

                    var raw = buffer.ToString();
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        errorMessage = "Teraziden yanıt alınamadı (zaman aşımı).";
                        return false;
                    }

                    // The raw reply, including any terminator, goes to TryParseIScaleWeight, which
                    // trims it.
                    if (!TryParseIScaleWeight(raw, out var parsed))
                    {
                        errorMessage = $"Teraziden gelen tartım verisi anlaşılamadı: '{raw.Trim()}'.";
                        return false;
                    }

                    // Zero or negative weights count as failures, so callers only ever receive a
                    // positive kg.
                    if (parsed <= 0)
                    {
                        errorMessage = "Terazide geçerli ağırlık yok.";
                        return false;
                    }

                    weightKg = parsed;
                    SyncPerfLog.Write("[SCALE-ISCALE]", $"raw='{raw.Trim()}' kg={weightKg.ToString("0.###", CultureInfo.InvariantCulture)}");
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    errorMessage = $"Terazi portu ({portName}) kullanımda veya erişim izni yok.";
                    SyncPerfLog.Write("[SCALE-ISCALE-ERR]", ex.Message);
                    return false;
                }
                catch (System.IO.IOException ex)
                {
                    errorMessage = $"Terazi iletişim hatası ({portName}): {ex.Message}";
                    SyncPerfLog.Write("[SCALE-ISCALE-ERR]", ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    errorMessage = $"Terazi okuma hatası: {ex.Message}";
                    SyncPerfLog.Write("[SCALE-ISCALE-ERR]", ex.Message);
                    return false;
                }
                finally
                {
                    // Runs on every return and exception path, so the port is always released for
                    // the next one-shot read or for the listener.
                    SafeClose(port);
                }
            }
        }

        /// <summary>I SCALE cevabını parse eder (ham dijital sayı → kg = /1000).</summary>
        public static bool TryParseIScaleWeight(string raw, out decimal weightKg)
        {
            weightKg = 0;
            // Strips all dots and reads the rest as an integer gram count. "01250" and "1.250"
            // both give 1250, which becomes 1.25 kg.
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var s = raw.Trim();
            if (decimal.TryParse(s.Replace(".", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var grams))
            {
                weightKg = Math.Round(grams / 1000m, 3, MidpointRounding.AwayFromZero);
                return true;
            }
            // Fallback for replies with extra text: the first number is taken, with its dots
            // removed. "W 00500 g" yields 500, which becomes 0.5 kg.
            var match = System.Text.RegularExpressions.Regex.Match(s, @"[+-]?\d+(?:\.\d+)?");
            if (match.Success && decimal.TryParse(match.Value.Replace(".", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var firstNumberGrams))
            {
                weightKg = Math.Round(firstNumberGrams / 1000m, 3, MidpointRounding.AwayFromZero);
                return true;
            }
            return false;
        }

        // ---------- Parser'lar ----------
        private static readonly Regex StableKgLine = new Regex(
            @"^\s*S\s+([+-]?\d+(?:\.\d+)?)\s*kg\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Matches only lines starting with ST, then GS or NT, an optional separator, an optional
        /// sign, a number and an optional kg or g unit. Any other prefix is rejected, so only
        /// stable lines update the cache.
        /// </summary>
        private static readonly Regex SelesLine = new Regex(
            @"^\s*ST\s*,\s*(?:GS|NT)\s*[:;,]?\s*([+-]?)\s*(\d+(?:\.\d*)?|\.\d+)\s*(?<unit>kg|g)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <param name="weightKg">Satır bu formatta değilse false; kabul edilen kayıtlar için true.</param>
        public static bool TryParseStableKgLine(string line, out decimal weightKg)
        {
            // Accepts only the "S <number> kg" form, such as "S +1.234 kg", so any other line
            // fails here and leaves the cache alone.
            weightKg = 0;
            if (string.IsNullOrWhiteSpace(line)) return false;
            var m = StableKgLine.Match(line.Trim());
            if (!m.Success) return false;
            if (!decimal.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out weightKg))
                return false;
            // Rounds to grams with midpoints away from zero: 1.2345 becomes 1.235.
            weightKg = Math.Round(weightKg, 3, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>
        /// SELES ST protokolü: 'ST,GS,+0.100kg', 'ST,NT:+0.100 kg',
        /// 'ST,GS,+00.095g' gibi varyantları parse eder. STX/ETX ile sarılmış metin de kabul edilir.
        /// Satır 'g' birimindeyse kg'ye çevrilir.
        /// </summary>
        public static bool TryParseSelesLine(string line, out decimal weightKg)
        {
            weightKg = 0;
            if (string.IsNullOrWhiteSpace(line)) return false;
            // Strips NUL, the SOH to EOT framing bytes and whitespace, so lines passed in still
            // framed match the anchored pattern.
            var trimmed = line.Trim(new char[] { '\0', '\x01', '\x02', '\x03', '\x04', '\r', '\n', ' ', '\t' });
            var m = SelesLine.Match(trimmed);
            if (!m.Success) return false;
            var sign = m.Groups[1].Value.Trim();
            var numStr = m.Groups[2].Value.Trim();
            // The sign is rebuilt separately because the pattern allows spaces between it and the
            // digits; a "+" is simply dropped.
            if (!decimal.TryParse((sign == "-" ? "-" : "") + numStr,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out weightKg))
                return false;

            var unitCap = m.Groups["unit"];
            // A gram reading is divided by 1000: "ST,NT,+250g" gives 0.25 kg. With no unit or with
            // kg, the number is taken as kg.
            if (unitCap != null && unitCap.Success
                && string.Equals(unitCap.Value.Trim(), "g", StringComparison.OrdinalIgnoreCase))
                weightKg = weightKg / 1000m;

            weightKg = Math.Round(weightKg, 3, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>Geriye dönük uyumluluk için alias (ASCII Seles makine varyantı).</summary>
        public static bool TryParseAsiSelesLine(string line, out decimal weightKg)
        {
            return TryParseSelesLine(line, out weightKg);
        }

        // ---------- Background dinleyici ----------
        private void ListenLoop()
        {
            // The retry delay starts at 500 ms, grows by 500 after each failed or lost connection
            // up to 5000, and returns to 500 after a successful open.
            int backoffMs = 500;
            while (!_stop && !_disposed)
            {
                SerialPort port = null;
                try
                {
                    string portName;
                    int baud, timeoutMs;
                    // Snapshots the parameters under _gate, so a concurrent ApplySettings cannot
                    // change them halfway through opening the port.
                    lock (_gate)
                    {
                        portName = _activePortName;
                        baud = _activeBaud;
                        timeoutMs = _activeTimeoutMs > 0 ? _activeTimeoutMs : 3000;
                        // A worker that has been replaced or stopped ends here, even if _stop was reset.
                        if (!ReferenceEquals(_worker, Thread.CurrentThread)) break;
                    }
                    // A blank port name ends the thread instead of retrying.
                    if (string.IsNullOrWhiteSpace(portName))
                    {
                        break;
                    }

                    // A missing port is not an exception; the error is recorded and the loop
                    // retries after the backoff, in case the device is plugged in later.
                    if (!PortExists(portName))
                    {
                        SetConnected(false);
                        _lastConnectionError = $"Port '{portName}' sistemde bulunamadı. Mevcut: {string.Join(", ", SerialPort.GetPortNames())}";
                        SleepInterruptible(backoffMs);
                        backoffMs = Math.Min(backoffMs + 500, 5000);
                        continue;
                    }

                    // Read and write timeouts are capped at StableFreshnessMs: a 3000 ms setting
                    // gives 2000.
                    port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                    {
                        Handshake = Handshake.None,
                        Encoding = Encoding.ASCII,
                        NewLine = "\r\n",
                        ReadTimeout = Math.Min(timeoutMs, StableFreshnessMs),
                        WriteTimeout = Math.Min(timeoutMs, StableFreshnessMs),
                        DtrEnable = true,
                        RtsEnable = true
                    };
                    port.Open();
                    try
                    {
                        port.DiscardInBuffer();
                    }
                    catch
                    {
                        /* ignore */
                    }

                    // Checks again after the port opens, in case the worker was replaced
                    // meanwhile; the break then closes the new port in finally without publishing
                    // it.
                    lock (_gate)
                    {
                        if (!ReferenceEquals(_worker, Thread.CurrentThread)) break;
                        _port = port;
                    }
                    _lastConnectionError = null;
                    SetConnected(true);
                    backoffMs = 500;
                    // The connection log entry records the port, baud and active brand.
                    SyncPerfLog.Write("[SCALE-CONN]", $"port={portName} baud={baud} brand={_activeBrand} connected=true");

                    // Sürekli okuma: ReadLine()/DataReceived kullanılmıyor.
                    // ReadExisting() tamponu okur; satırlar CR/LF/ETX karakterlerinde aşağıda ayrılır.
                    // Seles gibi 'sürekli akış' terazilerde de aynı modele uyar.
                    var sbLine = new StringBuilder(64);

                    // Reads until a stop, dispose, or port close; an empty read sleeps 20 ms so
                    // the loop does not spin.
                    while (!_stop && !_disposed && port.IsOpen)
                    {
                        try
                        {
                            var chunk = port.ReadExisting();
                            if (string.IsNullOrEmpty(chunk))
                            {
                                Thread.Sleep(20);
                                continue;
                            }

                            for (var i = 0; i < chunk.Length; i++)
                            {
                                var ch = chunk[i];
                                // STX or SOH marks the start of a framed message, so any partial
                                // text before it is dropped.
                                if (ch == '\x02' || ch == '\x01')
                                {
                                    sbLine.Clear();
                                    continue;
                                }
                                // CR, LF and ETX each end a line; a CRLF pair therefore produces
                                // one line, because the empty second line is skipped.
                                if (ch == '\r' || ch == '\n' || ch == '\x03')
                                {
                                    if (sbLine.Length > 0)
                                    {
                                        var line = sbLine.ToString();
                                        sbLine.Clear();
                                        OnRawLine(line);
                                    }
                                    continue;
                                }
                                sbLine.Append(ch);
                                // Caps the buffer at 512 characters, so a stream with no
                                // terminators cannot grow it without limit.
                                if (sbLine.Length > 512) sbLine.Clear();
                            }
                        }
                        catch (TimeoutException)
                        {
                            // Ignore benign timeout
                        }
                        catch (InvalidOperationException)
                        {
                            // A closed port, as after StopInternal, or a device error leaves the
                            // read loop; finally closes the port, and the outer loop reconnects
                            // unless stopping.
                            break;
                        }
                        catch (System.IO.IOException)
                        {
                            break;
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Failures while opening or configuring the port are recorded in
                    // _lastConnectionError for TryGetFreshStableWeightKg to show, and the loop
                    // then retries after the backoff.
                    SetConnected(false);
                    _lastConnectionError = $"Port erişim engellendi: {ex.Message}";
                    SyncPerfLog.Write("[SCALE-ERR]", _lastConnectionError);
                }
                catch (System.IO.IOException ex)
                {
                    SetConnected(false);
                    _lastConnectionError = $"Port G/Ç hatası: {ex.Message}";
                    SyncPerfLog.Write("[SCALE-ERR]", _lastConnectionError);
                }
                catch (ArgumentException ex)
                {
                    SetConnected(false);
                    _lastConnectionError = $"Port parametre hatası: {ex.Message}";
                    SyncPerfLog.Write("[SCALE-ERR]", _lastConnectionError);
                }
                catch (Exception ex)
                {
                    SetConnected(false);
                    _lastConnectionError = $"Port genel hata: {ex.Message}";
                    SyncPerfLog.Write("[SCALE-ERR]", _lastConnectionError);
                }
                finally
                {
                    // Clears _port only if it still refers to this port, so a newer worker's port
                    // is never touched.
                    SetConnected(false);
                    lock (_gate)
                    {
                        if (ReferenceEquals(_port, port)) _port = null;
                    }

                    SafeClose(port);
                }

                // Stop or dispose skips the backoff; otherwise the next attempt waits the current
                // backoff, which then grows.
                if (_stop || _disposed) break;
                SleepInterruptible(backoffMs);
                backoffMs = Math.Min(backoffMs + 500, 5000);
            }

            SetConnected(false);
        }

        private void OnRawLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            // The raw line is kept even when it fails to parse, so error messages can show what
            // the scale actually sent.
            _lastRawLine = line.Trim();
            Interlocked.Exchange(ref _lastRxAtUtcTicks, DateTime.UtcNow.Ticks);

            // Seçilen markaya göre parse formatı
            bool parsed;
            decimal kg;
            // The parser is chosen from _activeBrand, which ApplySettings has already reduced to
            // "SELES" or "Serial Terazi".
            if (string.Equals(_activeBrand, "SELES", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_activeBrand, "Ası Seles", StringComparison.OrdinalIgnoreCase))
            {
                parsed = TryParseSelesLine(line, out kg);
            }
            else
            {
                parsed = TryParseStableKgLine(line, out kg);
            }

            if (!parsed)
            {
                // Parse failures are logged only until the first stable weight arrives, so a scale
                // that streams unstable lines does not flood the log.
                if (Interlocked.Read(ref _lastStableWeightAtUtcTicks) == 0)
                {
                    // Sadece henüz stabil ağırlık alınmamışsa logla
                    SyncPerfLog.Write("[SCALE-PARSE-FAIL]", $"brand={_activeBrand} raw='{line.Trim()}'");
                }
                return;
            }

            // Every successful parse refreshes the timestamp, even for an unchanged weight, which
            // keeps a steady reading fresh for TryGetFreshStableWeightKg.
            lock (_stateLock)
            {
                _lastStableWeightKg = kg;
                Interlocked.Exchange(ref _lastStableWeightAtUtcTicks, DateTime.UtcNow.Ticks);
            }

            // Logs only when the weight changes, not on every repeated line.
            if (kg != _lastLoggedKg)
            {
                _lastLoggedKg = kg;
                SyncPerfLog.Write("[SCALE-PARSE]", $"brand={_activeBrand} stable=true kg={kg.ToString("0.###", CultureInfo.InvariantCulture)}");
            }
        }

        private void StopInternal()
        {
            // The caller must hold _gate, as Stop and ApplySettings do. Closing the port makes the
            // worker's pending read fail, so the worker leaves its loop.
            _stop = true;
            SetConnected(false);
            try
            {
                _port?.Close();
            }
            catch
            {
                /* ignore */
            }

            _port = null;
            var w = _worker;
            _worker = null;
            // Waits at most 1500 ms and never joins the current thread. A worker that outlives the
            // join still exits at its next ReferenceEquals check, since _worker is now null.
            if (w != null && w.IsAlive && w.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                try
                {
                    w.Join(1500);
                }
                catch
                {
                    /* ignore */
                }
            }

            // Clearing the _active* fields ensures the next ApplySettings never mistakes them for
            // a live matching configuration.
            _activePortName = string.Empty;
            _activeBaud = 0;
            _activeTimeoutMs = 0;
        }

        private void ClearStableWeight()
        {
            lock (_stateLock)
            {
                // Zero ticks together with the reset _lastLoggedKg restore the state from before
                // any data, so parse failures are logged and the next weight is logged again.
                _lastStableWeightKg = 0;
                Interlocked.Exchange(ref _lastStableWeightAtUtcTicks, 0L);
            }

            _lastLoggedKg = decimal.MinusOne;
            _lastRawLine = string.Empty;
            Interlocked.Exchange(ref _lastRxAtUtcTicks, 0L);
        }

        public static bool TestConnection(string brand, string portName, int baud, int timeoutMs, out string message, out string rawReceived, out decimal parsedKg)
        {
            // A static test that works on its own port handle and reports the first parsed line,
            // or explains why none parsed.
            rawReceived = string.Empty;
            parsedKg = 0;
            if (string.IsNullOrWhiteSpace(portName))
            {
                message = "Seri Port (COM) girilmemiş veya seçilmemiş.";
                return false;
            }

            if (!PortExists(portName))
            {
                var ports = string.Join(", ", SerialPort.GetPortNames());
                message = string.IsNullOrWhiteSpace(ports)
                    ? $"Port '{portName}' bu bilgisayarda bulunamadı. Bilgisayara bağlı COM portu tespit edilemedi."
                    : $"Port '{portName}' bu bilgisayarda bulunamadı.\nBilgisayarda mevcut portlar: {ports}";
                return false;
            }

            if (baud <= 0) baud = 9600;
            // A timeout under 200 ms becomes 2500, and the listening window below is never shorter
            // than 2500 ms: 1000 gives 2500, while 4000 stays 4000.
            if (timeoutMs < 200) timeoutMs = 2500;

            // Mevcut arka plan dinleyiciyi durdur (porta test için erişim lazım)
            var wasRunning = Instance._worker != null && Instance._worker.IsAlive;
            var settings = Instance._settings;
            try
            {
                Instance.Stop();
                // Waits 150 ms after stopping before reopening the port.
                Thread.Sleep(150);

                if (string.Equals(brand, "I SCALE", StringComparison.OrdinalIgnoreCase))
                {
                    var okIScale = Instance.TryReadIScaleWeight(portName, baud, timeoutMs, out parsedKg, out var iMsg);
                    message = okIScale ? "I SCALE terazisinden başarıyla ağırlık okundu." : iMsg;
                    return okIScale;
                }

                // The using block disposes the test port on every return, including the early
                // success inside the loop.
                using (var port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    Encoding = Encoding.ASCII,
                    NewLine = "\r\n",
                    ReadTimeout = 500,
                    WriteTimeout = 500,
                    DtrEnable = true,
                    RtsEnable = true
                })
                {
                    port.Open();
                    try
                    {
                        port.DiscardInBuffer();
                    }
                    catch
                    {
                        /* ignore */
                    }

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var buffer = new StringBuilder(64);
                    string rawSeen = null;
                    var wait = Math.Max(timeoutMs, 2500);

                    while (sw.ElapsedMilliseconds < wait)
                    {
                        string chunk = null;
                        try
                        {
                            chunk = port.ReadExisting();
                        }
                        catch
                        {
                            /* ignore */
                        }

                        if (!string.IsNullOrEmpty(chunk))
                        {
                            for (var i = 0; i < chunk.Length; i++)
                            {
                                var ch = chunk[i];
                                if (ch == '\x02' || ch == '\x01')
                                {
                                    buffer.Clear();
                                    continue;
                                }
                                if (ch == '\r' || ch == '\n' || ch == '\x03')
                                {
                                    if (buffer.Length == 0) continue;
                                    var line = buffer.ToString().Trim();
                                    buffer.Clear();
                                    // The first non-empty line is kept even when it fails to
                                    // parse, so the failure message can show what arrived.
                                    if (string.IsNullOrEmpty(rawSeen)) rawSeen = line;

                                    var lineParsed = string.Equals(brand, "SELES", StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(brand, "Ası Seles", StringComparison.OrdinalIgnoreCase)
                                        ? TryParseSelesLine(line, out var lineKg)
                                        : TryParseStableKgLine(line, out lineKg);
                                    // An unparsed line is skipped and reading goes on, so mixed
                                    // streams still succeed once a stable line arrives.
                                    if (!lineParsed) continue;

                                    rawReceived = line;
                                    parsedKg = lineKg;
                                    message = "Bağlantı kuruldu ve stabil tartım verisi başarıyla alındı.";
                                    return true;
                                }
                                buffer.Append(ch);
                                if (buffer.Length > 512) buffer.Clear();
                            }
                        }

                        Thread.Sleep(30);
                    }

                    if (!string.IsNullOrEmpty(rawSeen))
                    {
                        rawReceived = rawSeen;
                        message = $"Port açıldı ve teraziden veri alındı ('{rawSeen}') ancak seçilen marka ({brand}) için stabil ağırlık formatı anlaşılamadı.";
                        return false;
                    }

                    message = $"Port ({portName}) başarıyla açıldı ancak {wait} ms boyunca teraziden hiç veri akışı gelmedi.\nBaud rate ({baud}) ayarını, kablo bağlantısını ve terazinin açık olduğunu kontrol ediniz.";
                    return false;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                message = $"Port '{portName}' kullanımda veya erişim engellendi: {ex.Message}";
                return false;
            }
            catch (System.IO.IOException ex)
            {
                message = $"Port '{portName}' G/Ç hatası: {ex.Message}";
                return false;
            }
            catch (Exception ex)
            {
                message = $"Test sırasında hata oluştu: {ex.Message}";
                return false;
            }
            finally
            {
                // Test öncesi çalışan dinleyiciyi önceki ayarlarla yeniden başlat
                if (wasRunning && settings != null)
                {
                    try
                    {
                        Instance.ApplySettings(settings);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>Bağlantı durumunu ayarlar.</summary>
        private void SetConnected(bool connected) => _isConnected = connected;

        /// <summary>
        /// Sleeps in steps of at most 100 ms, so a stop or dispose ends a 5000 ms backoff within
        /// about 100 ms.
        /// </summary>
        private void SleepInterruptible(int ms)
        {
            var remaining = ms;
            while (remaining > 0 && !_stop && !_disposed)
            {
                var step = Math.Min(100, remaining);
                Thread.Sleep(step);
                remaining -= step;
            }
        }

        /// <summary>
        /// Compares names case-insensitively against the system's port list; an error while listing
        /// the ports counts as not found.
        /// </summary>
        private static bool PortExists(string portName)
        {
            try
            {
                foreach (var p in SerialPort.GetPortNames())
                {
                    if (string.Equals(p, portName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch
            {
                /* ignore */
            }

            return false;
        }

        /// <summary>
        /// Close and Dispose are each guarded separately, so a failing Close still lets Dispose
        /// run.
        /// </summary>
        private static void SafeClose(SerialPort port)
        {
            if (port == null) return;
            try
            {
                if (port.IsOpen) port.Close();
            }
            catch
            {
                /* ignore */
            }

            try
            {
                port.Dispose();
            }
            catch
            {
                /* ignore */
            }
        }

        public void Dispose()
        {
            // _disposed is set before Stop, so ListenLoop and SleepInterruptible end promptly, and
            // any later EnsureStarted or ApplySettings does nothing.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
