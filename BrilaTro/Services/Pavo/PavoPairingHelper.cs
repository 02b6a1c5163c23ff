/*
 * Runs the PAVO pairing and pairing-check calls through the shared engine and turns their outcome
 * into stored settings and a pairing state. Both entry points load the settings and save them
 * before calling the device. They then sort the result into success, unpaired evidence or other
 * failure, and only the first two change IsPaired, so a timeout or refused connection leaves the
 * stored pairing untouched. ApplyHandleFromResult copies serial, fingerprint and sequence from the
 * response's TransactionHandle into the same settings object before that sorting. The remaining
 * public helpers map a result onto the fiscal-online flag and the runtime's live-connection flag.
 * They share IsUnpairedEvidence and IsTransportError, so both agree on what counts as unpaired or
 * unreachable.
 */
using System;
using System.Globalization;

namespace BrilaTro.Services.Pavo
{
    internal static class PavoPairingHelper
    {
        public static PavoOperationResult ExecuteCloudSamplePairing()
        {
            PavoRestIniSettings cfg = PavoRestIniSettings.Load();
            // wasPaired is captured before anything changes, so every failure path below can
            // report the previous state instead of guessing.
            bool wasPaired = cfg.IsPaired;
            // The fingerprint ends up as the literal "dev" whatever was stored, and it is saved
            // before InvalidateClient and Pair, so the new value is already stored when the shared
            // engine is next used.
            if (string.IsNullOrWhiteSpace(cfg.Fingerprint) || cfg.Fingerprint != "dev")
            {
                cfg.Fingerprint = "dev";
            }

            PavoRestIniSettings.Save(cfg);
            PavoRuntime.InvalidateClient();

            PavoOperationResult result;
            // A thrown exception counts as a transport failure: IsPaired is not touched, and the
            // state falls back to Paired if it was paired, otherwise Unknown (the check path uses
            // NotPaired instead).
            try
            {
                result = PavoRuntime.SharedEngine.Pair();
            }
            catch (Exception pairEx)
            {
                PavoRestLogger.Write("Pairing transport error; IsPaired unchanged: " + pairEx.Message);
                return new PavoOperationResult
                {
                    Success = false,
                    Reachable = false,
                    Message = "PAVO Local REST bağlantısı kurulamadı: " + pairEx.Message,
                    PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.Unknown,
                    ErrorKind = "connection"
                };
            }

            // A null result is handled like a connection error, with the same state fallback.
            if (result == null)
            {
                return new PavoOperationResult
                {
                    Success = false,
                    Reachable = false,
                    Message = "PAVO eşleştirme yanıtı yok. Eşleştirme durumu değiştirilmedi.",
                    PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.Unknown,
                    ErrorKind = "connection"
                };
            }

            // Handle data is copied into cfg before branching, so the success and unpaired
            // branches save it together with IsPaired; on the fall-through path nothing saves cfg
            // after this point.
            ApplyHandleFromResult(cfg, result);
            // Success needs both Success and no HasError; settings are saved again and the client
            // invalidated again after that save.
            if (result.Success && !result.HasError)
            {
                cfg.IsPaired = true;
                cfg.Fingerprint = "dev";
                PavoRestIniSettings.Save(cfg);
                PavoRuntime.InvalidateClient();
                result.PairingState = PavoPairingState.Paired;
                if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "Eşleştirme Başarılı (REST API üzerinden). Cihaz Onayladı.";
                }
                return result;
            }

            // HTTP 401/403 or an "Unpaired" text marks the device not paired and stores IsPaired =
            // false, keeping the engine's own message.
            if (IsUnpairedEvidence(result))
            {
                cfg.IsPaired = false;
                cfg.Fingerprint = "dev";
                PavoRestIniSettings.Save(cfg);
                result.PairingState = PavoPairingState.NotPaired;
                return result;
            }

            // Any other failure keeps IsPaired as stored: a previously paired device still reports
            // Paired, otherwise the engine's state stays.
            result.PairingState = wasPaired ? PavoPairingState.Paired : result.PairingState;
            // For unreachable or transport-type failures only an empty message is replaced; a
            // message from the engine is kept.
            if (!result.Reachable || IsTransportError(result.ErrorKind))
            {
                result.Message = string.IsNullOrWhiteSpace(result.Message)
                    ? "PAVO Local REST bağlantısı kurulamadı. Eşleştirme durumu değiştirilmedi."
                    : result.Message;
            }

            return result;
        }

        /// <summary>
        /// Checks pairing with Ping rather than Pair; unlike pairing it only fills an empty
        /// fingerprint, keeps any other stored value, and does not invalidate the client.
        /// </summary>
        public static PavoOperationResult ExecuteCloudSampleCheckPairing()
        {
            PavoRestIniSettings cfg = PavoRestIniSettings.Load();
            bool wasPaired = cfg.IsPaired;
            if (string.IsNullOrWhiteSpace(cfg.Fingerprint))
            {
                cfg.Fingerprint = "dev";
            }

            PavoRestIniSettings.Save(cfg);

            PavoOperationResult result;
            // Exceptions and null results report NotPaired when the device was not paired before,
            // rather than Unknown as in the pairing path.
            try
            {
                result = PavoRuntime.SharedEngine.Ping();
            }
            catch (Exception ex)
            {
                PavoRestLogger.Write("Ping transport error; IsPaired unchanged: " + ex.Message);
                return new PavoOperationResult
                {
                    Success = false,
                    Reachable = false,
                    Message = "PAVO cihazına ulaşılamadı. Eşleştirme durumu değiştirilmedi. " + ex.Message,
                    PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.NotPaired,
                    ErrorKind = "connection"
                };
            }

            if (result == null)
            {
                return new PavoOperationResult
                {
                    Success = false,
                    Reachable = false,
                    Message = "PAVO cihazına ulaşılamadı. Eşleştirme durumu değiştirilmedi.",
                    PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.NotPaired,
                    ErrorKind = "connection"
                };
            }

            // A "busy" result returns before the handle is applied or anything is saved; the
            // appended text is added to whatever message came back.
            if (string.Equals(result.ErrorKind, "busy", StringComparison.OrdinalIgnoreCase))
            {
                result.PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.NotPaired;
                result.Message = result.Message + " Eşleştirme durumu değiştirilmedi; ping satış/yazdırma sırasında atlandı.";
                return result;
            }

            ApplyHandleFromResult(cfg, result);
            if (result.Success && !result.HasError)
            {
                cfg.IsPaired = true;
                // A successful ping stamps LastTransactionDate with local time in a sortable
                // format, overwriting any date ApplyHandleFromResult copied above.
                cfg.LastTransactionDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                PavoRestIniSettings.Save(cfg);
                result.PairingState = PavoPairingState.Paired;
                if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "Cihaz bağlı ve eşleştirme aktif.";
                }
                return result;
            }

            if (IsUnpairedEvidence(result))
            {
                cfg.IsPaired = false;
                PavoRestIniSettings.Save(cfg);
                result.PairingState = PavoPairingState.NotPaired;
                if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "Cihaz ile iletişim var ancak PAVO eşleştirmesi yapılmamış.";
                }
                return result;
            }

            // Other failures keep the stored pairing and report Paired or NotPaired from it.
            result.PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.NotPaired;
            // Here the message is always replaced and ends with the HTTP status, e.g. "HTTP 0" for
            // a zero status; HttpStatus <= 0 alone counts as unreachable.
            if (!result.Reachable || result.HttpStatus <= 0 || IsTransportError(result.ErrorKind))
            {
                result.Message = "PAVO cihazına ulaşılamadı. Eşleştirme durumu değiştirilmedi. HTTP " + result.HttpStatus.ToString(CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// A null result is no evidence. Otherwise HTTP 401 or 403, or "Unpaired" anywhere in the
        /// message, raw body or redacted body (case-insensitive), counts; null parts concatenate as
        /// empty strings, so missing fields need no checks.
        /// </summary>
        public static bool IsUnpairedEvidence(PavoOperationResult result)
        {
            if (result == null)
            {
                return false;
            }

            if (result.HttpStatus == 401 || result.HttpStatus == 403)
            {
                return true;
            }

            string body = (result.Message + " " + result.RawBody + " " + result.RedactedBody).Trim();
            return body.IndexOf("Unpaired", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only these four kinds count as transport errors; null or any other kind, including
        /// "busy", returns false.
        /// </summary>
        public static bool IsTransportError(string errorKind)
        {
            return string.Equals(errorKind, "timeout", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(errorKind, "connection", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(errorKind, "connection_refused", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(errorKind, "tls", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Success sets the fiscal-online flag, busy leaves it alone, and unpaired evidence clears
        /// it. Any other failure clears it only when the stored settings say not paired, so a
        /// transport error on a paired device leaves the flag unchanged.
        /// </summary>
        public static void ApplyCheckPairingToFiscalOnline(PavoOperationResult result)
        {
            var cfg = PavoRestIniSettings.Load();
            if (result != null && result.Success && !result.HasError)
            {
                YazarkasaIniStore.SetFiscalOnline(true);
                return;
            }

            if (result != null && string.Equals(result.ErrorKind, "busy", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (IsUnpairedEvidence(result))
            {
                YazarkasaIniStore.SetFiscalOnline(false);
                return;
            }

            if (cfg == null || !cfg.IsPaired)
            {
                YazarkasaIniStore.SetFiscalOnline(false);
            }
        }

        public static bool IsLiveConnected(PavoOperationResult result)
        {
            if (result == null)
            {
                return false;
            }

            // Busy is checked first and counts as connected even when Reachable is false or
            // HttpStatus is zero.
            if (string.Equals(result.ErrorKind, "busy", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (IsTransportError(result.ErrorKind))
            {
                return false;
            }

            if (!result.Reachable || result.HttpStatus <= 0)
            {
                return false;
            }

            // A reachable result with a positive status is still not connected when it shows
            // unpaired evidence, so a 401 reply gives false.
            if (IsUnpairedEvidence(result))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Publishes the computed state to PavoRuntime and returns the same value to the caller.
        /// </summary>
        public static bool ApplyLiveConnectionState(PavoOperationResult result)
        {
            bool connected = IsLiveConnected(result);
            PavoRuntime.SetLiveConnected(connected);
            return connected;
        }

        /// <summary>
        /// Reads TransactionHandle from the raw JSON body, and an empty body leaves cfg unchanged.
        /// Each field is copied only when present and non-blank, so a partial handle updates only
        /// what it carries; cfg is not saved here.
        /// </summary>
        private static void ApplyHandleFromResult(PavoRestIniSettings cfg, PavoOperationResult result)
        {
            if (cfg == null || result == null || string.IsNullOrWhiteSpace(result.RawBody))
            {
                return;
            }

            var map = PavoRestJson.ParseObject(result.RawBody);
            string serial = PavoRestJson.GetString(map, "TransactionHandle", "SerialNumber");
            if (!string.IsNullOrWhiteSpace(serial))
            {
                cfg.SerialNumber = serial;
            }

            string fp = PavoRestJson.GetString(map, "TransactionHandle", "Fingerprint");
            if (!string.IsNullOrWhiteSpace(fp))
            {
                cfg.DeviceFingerprint = fp;
                // The fingerprint is also passed to PavoRestSequence so it matches
                // cfg.DeviceFingerprint.
                PavoRestSequence.SyncFingerprint(fp);
            }

            int? seq = PavoRestJson.GetInt(map, "TransactionHandle", "TransactionSequence");
            // The sequence is taken only when positive, and the date moves with it, keeping the
            // old date if none is sent; e.g. sequence 0 leaves both sequence and date as they
            // were.
            if (seq.HasValue && seq.Value > 0)
            {
                cfg.TransactionSequence = seq.Value;
                cfg.LastTransactionDate = PavoRestJson.GetString(map, "TransactionHandle", "TransactionDate") ?? cfg.LastTransactionDate;
            }
        }
    }
}
