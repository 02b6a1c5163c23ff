/*
 * Decides whether a CompleteSale may be sent by reading the persisted PavoTxnRecord from
 * PavoRestTransactionStore. It returns null when a send is allowed, replays a stored success for
 * the same sale, or blocks. For in-flight phases it asks the engine for the current sale state and
 * may save a SUCCESS phase. ResolvePosOrderNo reuses the stored order number when a retried sale
 * has the same fingerprint, and MarkLocalSaveConsumed sets a stored flag that stops both the
 * replay and the reuse. FromMapped and FromPosInputs produce those fingerprints as SHA-256 hashes
 * of a canonical sale string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrilaTro.Services.Pavo
{
    internal static class PavoSaleGuard
    {
        public const string AlreadyCompletedMessage = "Bu satış için mali belge zaten kesildi. Aynı işlem tekrar gönderilmedi.";
        public const string UnknownMessage = "Önceki mali işlemin sonucu belirsiz. Cihaz doğrulanmadan yeni fiş gönderilmedi.";
        public const string InFlightMessage = "Mali işlem devam ediyor. Yeni fiş gönderilmedi.";

        /// <summary>
        /// STARTED, SENT, PAYMENT, FINALIZING and UNKNOWN count as in flight, compared
        /// case-insensitively; a null phase is not in flight.
        /// </summary>
        public static bool IsInFlightPhase(string phase)
        {
            return string.Equals(phase, "SENT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "STARTED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "PAYMENT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "FINALIZING", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "UNKNOWN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a result when CompleteSale must not be sent; null when a new send is allowed.
        /// </summary>
        public static PavoOperationResult EvaluateBeforeSend(
            PavoRestSaleEngine engine,
            string fiscalRequestId,
            string orderNo,
            string fingerprint,
            decimal total)
        {
            var txn = PavoRestTransactionStore.Load();
            if (txn == null || string.IsNullOrWhiteSpace(txn.Phase)
                || string.Equals(txn.Phase, "IDLE", StringComparison.OrdinalIgnoreCase))
                return null;

            // Only the SUCCESS branch uses this; the in-flight path below blocks any new sale,
            // whether or not it matches the stored one.
            var sameSale = IsSameSale(txn, fiscalRequestId, orderNo, fingerprint);

            if (string.Equals(txn.Phase, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                // A success is replayed only for the same sale and only until
                // MarkLocalSaveConsumed has run; after that, a matching sale is allowed again as a
                // new send.
                if (sameSale && !txn.LocalSaveConsumed)
                    return ReplaySuccess(txn, AlreadyCompletedMessage);
                return null;
            }

            if (string.Equals(txn.Phase, "FAILED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(txn.Phase, "CANCELLED", StringComparison.OrdinalIgnoreCase))
                return null;

            // Catches phases that are neither idle, success, failed, cancelled nor in flight: such
            // a record blocks while more than 0.0005 remains unpaid and allows a send otherwise.
            if (!IsInFlightPhase(txn.Phase))
            {
                if (!RemainingClosed(txn))
                    return Block(InFlightMessage, txn, false, "PAYMENT");
                return null;
            }

            // devam eden / belirsiz akista adisyon hala odenmemisse yeni fis YASAK
            PavoOperationResult probe = null;
            if (engine != null)
            {
                try
                {
                    // The stored OrderNo is preferred, and the caller's orderNo is used only when
                    // the stored one is blank.
                    probe = engine.RefreshKnownSale(txn.SaleNumber, FirstNonEmpty(txn.OrderNo, orderNo));
                }
                catch (Exception ex)
                {
                    PavoRestLogger.Write("PavoSaleGuard GetSaleResult error: " + ex.Message);
                }
            }

            // A completed sale is recognized either by an explicit SUCCESS phase or by a receipt
            // number on a sale that is not suspended and has nothing left to pay.
            if (probe != null && probe.Reachable && probe.Success && !probe.HasError)
            {
                if (string.Equals(probe.Phase, "SUCCESS", StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(probe.ReceiptNo) && !IsOpen(probe)))
                {
                    SaveTxnPhase(txn, "SUCCESS", probe);
                    // The record is reloaded after saving, so the replay carries the sale and
                    // order numbers that SaveTxnPhase just merged in.
                    return ReplaySuccess(PavoRestTransactionStore.Load(), AlreadyCompletedMessage);
                }
            }

            if (probe != null && probe.Reachable && IsOpen(probe))
                return Block(InFlightMessage, txn, false, "PAYMENT");

            // A failed or thrown probe leaves probe null and lands here, so an unverified outcome
            // is reported as UNKNOWN, never as permission to send.
            if (probe == null || !probe.Reachable
                || IsTransportError(probe.ErrorKind)
                || string.Equals(txn.Phase, "UNKNOWN", StringComparison.OrdinalIgnoreCase)
                || string.Equals(txn.Phase, "SENT", StringComparison.OrdinalIgnoreCase))
                return Block(UnknownMessage, txn, false, "UNKNOWN");

            // Reached when the probe answered but showed neither completion nor an open sale, and
            // the stored phase is STARTED, PAYMENT or FINALIZING; that phase is echoed back.
            return Block(InFlightMessage, txn, false, txn.Phase);
        }

        public static string ResolvePosOrderNo(string fingerprint)
        {
            var txn = PavoRestTransactionStore.Load();
            // The fingerprint match is exact and ordinal, and a blank fingerprint never matches,
            // so only a byte-identical retry of the same sale reuses the stored order number.
            if (txn != null && !string.IsNullOrWhiteSpace(fingerprint)
                && string.Equals(txn.SaleFingerprint, fingerprint, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(txn.OrderNo)
                && !txn.LocalSaveConsumed)
            {
                if (IsInFlightPhase(txn.Phase) || string.Equals(txn.Phase, "SUCCESS", StringComparison.OrdinalIgnoreCase))
                    return ClampOrderNo(txn.OrderNo);
            }

            // A fresh number is a GUID in "N" format, i.e. 32 lowercase hex digits, which fits the
            // 32-character limit used by ClampOrderNo.
            return Guid.NewGuid().ToString("N");
        }

        public static void MarkLocalSaveConsumed()
        {
            var txn = PavoRestTransactionStore.Load();
            if (txn == null) return;
            // Only a SUCCESS record is marked; any other phase is left unchanged.
            if (!string.Equals(txn.Phase, "SUCCESS", StringComparison.OrdinalIgnoreCase))
                return;
            txn.LocalSaveConsumed = true;
            PavoRestTransactionStore.Save(txn);
        }

        public static string FromMapped(PavoMappedSale mapped)
        {
            if (mapped == null) return "";
            var sb = new StringBuilder();
            // The canonical string looks like "T=12.50|O=X|Cola#2#12.50;|1#12.50;". Invariant
            // culture keeps '.' as the decimal separator whatever the machine locale is.
            sb.Append("T=").Append(mapped.Total.ToString("0.00", CultureInfo.InvariantCulture)).Append('|');
            sb.Append("O=").Append(mapped.OdemeTipi ?? "").Append('|');
            if (mapped.Items != null)
            {
                for (int i = 0; i < mapped.Items.Count; i++)
                {
                    var it = mapped.Items[i];
                    if (it == null) continue;
                    sb.Append(it.Name ?? "").Append('#');
                    // "0.###" drops trailing zeros and rounds to three places: 2.000 becomes "2"
                    // and 1.2345 becomes "1.235".
                    sb.Append(it.Quantity.ToString("0.###", CultureInfo.InvariantCulture)).Append('#');
                    sb.Append(it.Total.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
                }
            }
            sb.Append('|');
            if (mapped.Payments != null)
            {
                for (int i = 0; i < mapped.Payments.Count; i++)
                {
                    var p = mapped.Payments[i];
                    if (p == null) continue;
                    sb.Append(p.MediatorId ?? "").Append('#');
                    sb.Append(p.Amount.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
                }
            }
            return Sha256Hex(sb.ToString());
        }

        public static string FromPosInputs(
            System.Collections.Generic.IList<PavoSaleHelper.ItemInput> items,
            System.Collections.Generic.IList<PavoSaleHelper.PaymentInput> payments,
            decimal total)
        {
            var sb = new StringBuilder();
            // Unlike FromMapped, no "O=" segment is written, so a hash from here only matches
            // other FromPosInputs hashes.
            sb.Append("T=").Append(total.ToString("0.00", CultureInfo.InvariantCulture)).Append('|');
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null) continue;
                    sb.Append(it.Name ?? "").Append('#');
                    sb.Append(it.Qty.ToString("0.###", CultureInfo.InvariantCulture)).Append('#');
                    sb.Append(it.LineTotal.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
                }
            }
            sb.Append('|');
            if (payments != null)
            {
                for (int i = 0; i < payments.Count; i++)
                {
                    var p = payments[i];
                    if (p == null) continue;
                    sb.Append(p.MediatorId ?? "").Append('#');
                    sb.Append(p.Amount.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
                }
            }
            return Sha256Hex(sb.ToString());
        }

        /// <summary>
        /// One matching identifier is enough. The request id and order number compare
        /// case-insensitively, the fingerprint ordinally, and a blank argument never matches.
        /// </summary>
        private static bool IsSameSale(PavoTxnRecord txn, string fiscalRequestId, string orderNo, string fingerprint)
        {
            if (txn == null) return false;
            if (!string.IsNullOrWhiteSpace(fiscalRequestId)
                && string.Equals(txn.FiscalRequestId, fiscalRequestId, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrWhiteSpace(orderNo)
                && string.Equals(txn.OrderNo, orderNo, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrWhiteSpace(fingerprint)
                && string.Equals(txn.SaleFingerprint, fingerprint, StringComparison.Ordinal))
                return true;
            return false;
        }

        private static bool RemainingClosed(PavoTxnRecord txn)
        {
            // A missing record counts as closed, and any remainder up to 0.0005 counts as fully
            // paid.
            return txn == null || txn.Remaining <= 0.0005m;
        }

        private static bool IsOpen(PavoOperationResult result)
        {
            if (result == null) return false;
            // A suspended sale is open whatever its amount; without a suspended flag or a
            // remaining amount, the sale is treated as not open.
            if (result.IsSuspendedSale == true) return true;
            if (result.RemainingAmount.HasValue)
                return result.RemainingAmount.Value > 0.0005m;
            return false;
        }

        private static bool IsTransportError(string errorKind)
        {
            // These four kinds mean the device did not give a usable answer, which
            // EvaluateBeforeSend treats as an unknown outcome.
            return string.Equals(errorKind, "timeout", StringComparison.OrdinalIgnoreCase)
                || string.Equals(errorKind, "connection", StringComparison.OrdinalIgnoreCase)
                || string.Equals(errorKind, "connection_refused", StringComparison.OrdinalIgnoreCase)
                || string.Equals(errorKind, "tls", StringComparison.OrdinalIgnoreCase);
        }

        private static PavoOperationResult ReplaySuccess(PavoTxnRecord txn, string message)
        {
            // Definitive and Success are true, so callers receive the earlier receipt's sale and
            // order numbers instead of a second fiscal document.
            var r = new PavoOperationResult
            {
                Success = true,
                Definitive = true,
                Reachable = true,
                HasError = false,
                Phase = "SUCCESS",
                Message = message,
            };
            r.SaleNumber = txn == null ? null : txn.SaleNumber;
            r.OrderNo = txn == null ? null : txn.OrderNo;
            PavoRestLogger.Write("PavoSaleGuard skip CompleteSale phase=SUCCESS same sale");
            return r;
        }

        private static PavoOperationResult Block(string message, PavoTxnRecord txn, bool success, string phase)
        {
            var r = new PavoOperationResult
            {
                Success = success,
                Definitive = false,
                RecoveryRequired = !success,
                HasError = !success,
                Phase = phase,
                Message = message,
            };
            r.SaleNumber = txn == null ? null : txn.SaleNumber;
            r.OrderNo = txn == null ? null : txn.OrderNo;
            PavoRestLogger.Write("PavoSaleGuard block CompleteSale phase=" + phase + " msg=" + message);
            return r;
        }

        private static void SaveTxnPhase(PavoTxnRecord txn, string phase, PavoOperationResult result)
        {
            if (txn == null) txn = new PavoTxnRecord();
            txn.Phase = phase;
            if (result != null)
            {
                // Blank identifiers from the probe do not overwrite stored ones, while the HTTP
                // status and error code are always replaced.
                if (!string.IsNullOrWhiteSpace(result.SaleNumber)) txn.SaleNumber = result.SaleNumber;
                if (!string.IsNullOrWhiteSpace(result.OrderNo)) txn.OrderNo = result.OrderNo;
                txn.LastHttpStatus = result.HttpStatus;
                txn.LastErrorCode = result.ErrorCode;
                // On SUCCESS with no reported remainder, Remaining is set to 0 so that
                // RemainingClosed later treats the sale as paid.
                if (result.RemainingAmount.HasValue) txn.Remaining = result.RemainingAmount.Value;
                else if (string.Equals(phase, "SUCCESS", StringComparison.OrdinalIgnoreCase))
                    txn.Remaining = 0m;
            }
            PavoRestTransactionStore.Save(txn);
        }

        private static string ClampOrderNo(string orderNo)
        {
            var v = (orderNo ?? "").Trim();
            // "abc" stays "abc"; a 40-character value keeps its first 32 characters after
            // trimming.
            if (v.Length > 32) return v.Substring(0, 32);
            return v;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return null;
            for (int i = 0; i < values.Length; i++)
            {
                // Whitespace-only entries are skipped, and the first real value is returned
                // untrimmed.
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i];
            }
            return null;
        }

        private static string Sha256Hex(string raw)
        {
            using (var sha = SHA256.Create())
            {
                // A null input hashes as "", and the result is 64 lowercase hex characters from
                // the 32-byte digest.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw ?? ""));
                var sb = new StringBuilder(bytes.Length * 2);
                for (int i = 0; i < bytes.Length; i++)
                    sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
