/*
 * Prints a charge-account (cari) collection receipt on the fiscal device over HTTP in two calls:
 * start a CHARGE_ACCOUNT document, then complete it with one JSON body that carries a single CASH
 * payment and one footer note. A Source can come from the newest eligible CustomerCollections row,
 * from a customer and an amount, or from a meal-card amount placed on a borrowed collection.
 * Execute(source, persist) validates the Source and refuses to start if the device reports an open
 * document. It then runs start and complete in that order, records progress through
 * HuginPcLinkPending and, if asked, writes status, document id and receipt number back to the
 * collection row. Every exit goes through Log, and HuginMealDocumentDecision is a plain field
 * carrier that can hold such a Source.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Cari tahsilat makbuzu: CHARGE_ACCOUNT -> CASH -> CompleteDocumentAsync, footerNotes kokta.
    /// </summary>
    internal static class HuginPcLinkChargeAccount
    {
        /// <summary>
        /// Default footer line. BuildCompleteJson uses it when FooterNoteOverride is blank, and
        /// ExecuteMealInfoSlip uses it when the organization name trims to empty.
        /// </summary>
        public const string FooterNote = "YEMEK ÇEKİ TAHSİLATI";

        /// <summary>
        /// Value written to HuginChargeAccountStatus after a successful completion. The loader
        /// treats a row with this value as already sent, and PersistOutcome's UPDATE no longer
        /// touches such a row.
        /// </summary>
        public const string StatusPrinted = "Printed";

        /// <summary>
        /// Written when start fails, when completion ends in a resume case, or when completion is
        /// not successful. The loader does not treat it as sent, so a Failed collection can be
        /// picked again.
        /// </summary>
        public const string StatusFailed = "Failed";

        /// <summary>
        /// Written when the completion reply is lost to a timeout or connection failure. The loader
        /// skips such rows just as it skips printed ones.
        /// </summary>
        public const string StatusPending = "Pending";

        /// <summary>
        /// Input for one receipt. Execute rejects it unless CustomerCode, CustomerName and
        /// StatementCode are non-blank, Amount is above zero and StatementDate is later than
        /// DateTime.MinValue.
        /// </summary>
        public sealed class Source
        {
            public string CollectionId;
            public int CustomerId;
            public string CustomerName;
            public string CustomerCode;
            public decimal Amount;
            public string PaymentType;
            /// <summary>
            /// Inside TryLoadEligibleCollection this field briefly holds the stored
            /// HuginChargeAccountStatus value. It is then cleared, or replaced by the statement
            /// document number if the candidate is accepted.
            /// </summary>
            public string StatementCode;
            public DateTime StatementDate;
            /// <summary>
            /// Trimmed and sent as the only footerNotes entry. Blank falls back to FooterNote.
            /// </summary>
            public string FooterNoteOverride;
        }

        /// <summary>
        /// Filled step by step. A completion reply that arrives overwrites the HTTP status, Hugin
        /// status, error code and raw body taken from the start reply. Error stays null only on the
        /// fully successful path.
        /// </summary>
        public sealed class Result
        {
            public int HttpStatus;
            public string HuginStatus;
            public string ErrorCode;
            public string DocumentId;
            public string ReceiptNo;
            public string RequestBody;
            public string RawBody;
            public string Error;
            public bool ReachedDevice;
            public bool ApiSuccess;
            public Source Source;
        }

        /// <summary>
        /// Takes the newest eligible collection of any customer, skipping ones already sent, and
        /// persists the outcome to that row. If loading fails, the logged Result carries only
        /// Error.
        /// </summary>
        public static Result Execute()
        {
            Source source;
            string error;
            if (!TryLoadEligibleCollection(out source, out error))
            {
                Result fail = new Result { Error = error };
                Log(null, fail);
                return fail;
            }

            return Execute(source, true);
        }

        /// <summary>
        /// Yemek karti tutari CASH tipinde gonderilir, footerde organizasyon adi yer alir.
        /// Tahsilat kaydina sonuc yazilmaz.
        /// </summary>
        public static Result ExecuteMealInfoSlip(decimal amount, string organizationName)
        {
            Source source;
            string error;
            // Loads a collection even if it was already sent (skipPrinted false), only to borrow
            // its customer and statement. Amount, payment type and footer are then replaced, and
            // persist is off, so the borrowed row is never updated.
            if (!TryLoadEligibleCollection(0, false, out source, out error))
            {
                Result fail = new Result
                {
                    Error = error ?? "CHARGE_ACCOUNT için gerçek cari ve ekstre yok.",
                };
                Log(null, fail);
                return fail;
            }

            if (amount <= 0m)
            {
                Result fail = new Result { Error = "Yemek kartı tutarı geçersiz." };
                Log(null, fail);
                return fail;
            }

            // Rounds half away from zero to two decimals, for example 12.345 becomes 12.35 and
            // 12.344 becomes 12.34.
            source.Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
            source.PaymentType = "Cash";
            string orgNote = (organizationName ?? "").Trim();
            source.FooterNoteOverride = orgNote.Length == 0 ? FooterNote : orgNote;
            return Execute(source, false);
        }

        public static Result Execute(Source source)
        {
            return Execute(source, true);
        }

        /// <summary>
        /// Steps run in a fixed order: validate, open client, check for an open document, start,
        /// register pending, remember the document id, complete, then classify the reply. Later
        /// steps rely on the DocumentId obtained from start.
        /// </summary>
        public static Result Execute(Source source, bool persistCollection)
        {
            Result result = new Result();
            if (source == null)
            {
                result.Error = "Cari tahsilat kaynağı yok.";
                Log(null, result);
                return result;
            }

            // A blank id gets a 32-character hex GUID (format "N", no hyphens), so the Result and
            // the log always carry a collection id.
            if (string.IsNullOrWhiteSpace(source.CollectionId))
            {
                source.CollectionId = Guid.NewGuid().ToString("N");
            }

            result.Source = source;

            // A StatementDate still at DateTime.MinValue (the default) counts as missing, just
            // like a blank code.
            if (string.IsNullOrWhiteSpace(source.CustomerCode)
                || string.IsNullOrWhiteSpace(source.CustomerName)
                || string.IsNullOrWhiteSpace(source.StatementCode)
                || source.Amount <= 0m
                || source.StatementDate <= DateTime.MinValue)
            {
                result.Error = "CHARGE_ACCOUNT için gerçek cari tahsilat, müşteri ve ekstre yok. Sahte kayıt üretilmedi.";
                Log(null, result);
                return result;
            }

            // Card payments are refused case-insensitively here as well as skipped by the loader,
            // so a Source built by a caller cannot send them either.
            if (string.Equals(source.PaymentType, "Card", StringComparison.OrdinalIgnoreCase)
                || string.Equals(source.PaymentType, "KrediKarti", StringComparison.OrdinalIgnoreCase))
            {
                result.Error = "Kartlı cari tahsilat CHARGE_ACCOUNT ile gönderilmedi. EFT_POS yeni kart tahsilatı başlatır.";
                Log(null, result);
                return result;
            }

            HuginPcLinkClient client;
            string clientError;
            if (!TryCreateClient(out client, out clientError))
            {
                result.Error = clientError;
                Log(null, result);
                return result;
            }

            // The client is disposed when any return inside this block leaves it.
            using (client)
            {
                // A failed or unreadable status read gives null and does not block the start. Only
                // a confirmed open document stops it, and the 409 and ERR_OPEN_DOCUMENT values are
                // set locally, not received from the device.
                HuginDeviceStatus preStatus = TryReadStatus(client);
                if (preStatus != null && preStatus.HasOpenDocument)
                {
                    result.ReachedDevice = true;
                    result.HttpStatus = 409;
                    result.HuginStatus = "ERROR";
                    result.ErrorCode = "ERR_OPEN_DOCUMENT";
                    result.DocumentId = preStatus.ActiveDocumentId;
                    result.Error = "Cihazda açık belge var. CHARGE_ACCOUNT başlatılmadı.";
                    Log(null, result);
                    return result;
                }

                // RunSync blocks this thread until the asynchronous start call finishes.
                HuginHttpResult start = RunSync(delegate(CancellationToken ct)
                {
                    return client.StartChargeAccountDocumentAsync(ct);
                });

                if (start == null)
                {
                    result.Error = "Hugin yanıtı alınamadı.";
                    Log(null, result);
                    return result;
                }

                // A reply that timed out or failed to connect counts as not reaching the device
                // even if it carries a status code, and so does a status of 0.
                result.ReachedDevice = !start.TimedOut && !start.ConnectionFailed && start.HttpStatus > 0;
                result.HttpStatus = start.HttpStatus;
                result.HuginStatus = start.HuginStatus;
                result.ErrorCode = HuginPcLinkJson.ParseErrorCode(start);
                result.RawBody = start.Body ?? "";
                // NormalizeId turns a blank id, or the literal text "documentId", into null, which
                // the check below treats as a failed start.
                result.DocumentId = NormalizeId(HuginPcLinkJson.ParseDocumentId(start));

                // Start needs both a Hugin success flag and a usable document id. On failure a
                // null DocumentId leaves the stored id unchanged, because PersistOutcome uses
                // COALESCE.
                if (!start.IsHuginSuccess || string.IsNullOrWhiteSpace(result.DocumentId))
                {
                    result.Error = start.Error ?? HuginPcLinkJson.FormatHuginError(start.Json, "CHARGE_ACCOUNT başlatılamadı.");
                    if (persistCollection)
                    {
                        PersistOutcome(source.CollectionId, StatusFailed, result.DocumentId, null);
                    }
                    Log(start, result);
                    return result;
                }

                // The body is built before completion so the same text goes to the pending record,
                // the Result and the log.
                result.RequestBody = BuildCompleteJson(source);

                // Errors from pending bookkeeping are ignored so they cannot stop the print.
                try { HuginPcLinkPending.Begin(result.DocumentId, "CHARGE_ACCOUNT", result.RequestBody); } catch { }

                if (persistCollection)
                {
                    // Stores only the document id, with a null status that keeps the existing one.
                    // This way the row already points at the device document before the completion
                    // outcome is known.
                    RememberDocument(source.CollectionId, result.DocumentId);
                }

                // CASH + footerNotes tek JSON (completeDocument formata)
                HuginHttpResult complete = RunSync(delegate(CancellationToken ct)
                {
                    return client.CompleteDocumentAsync(result.DocumentId, result.RequestBody, ct);
                });

                // With no reply, the outcome on the device is unknown. The document is therefore
                // left open and the row is marked Pending, while HttpStatus and RawBody keep the
                // start values.
                if (complete == null || complete.TimedOut || complete.ConnectionFailed)
                {
                    try { HuginPcLinkPending.NoteUnknown(); } catch { }
                    result.Error = "Hugin belge sonlandırma yanıtı alınamadı (zaman aşımı/iletişim hatası). Cihazdaki belge iptal edilmedi, durum beklemede bırakıldı.";
                    if (persistCollection)
                    {
                        PersistOutcome(source.CollectionId, StatusPending, result.DocumentId, null);
                    }
                    Log(complete, result);
                    return result;
                }

                result.HttpStatus = complete.HttpStatus;
                result.HuginStatus = complete.HuginStatus;
                result.ErrorCode = HuginPcLinkJson.ParseErrorCode(complete);
                result.RawBody = complete.Body ?? "";
                result.ReceiptNo = HuginPcLinkJson.ParseAnyReceiptNo(complete);
                // Success needs a non-blank receipt number as well as the Hugin success flag.
                result.ApiSuccess = complete.IsHuginSuccess && !string.IsNullOrWhiteSpace(result.ReceiptNo);

                // This branch is checked before ApiSuccess, so it is taken even when ApiSuccess is
                // true. The Result then carries both ApiSuccess and an Error, and the row is
                // marked Failed.
                if (complete.IsHttp206 || HuginPcLinkResume.IsEligible(complete))
                {
                    try { HuginPcLinkPending.NoteNeedsResume(); } catch { }
                    result.Error = "Hugin yazarkasada kağıt bitti veya kapak açık. Lütfen ruloyu takıp işlemi kontrol ediniz.";
                    if (persistCollection)
                    {
                        PersistOutcome(source.CollectionId, StatusFailed, result.DocumentId, result.ReceiptNo);
                    }
                    Log(complete, result);
                    return result;
                }

                // An unsuccessful completion tries to cancel the device document, using the
                // pending record from Peek. Any error from that attempt is ignored.
                if (!result.ApiSuccess)
                {
                    result.Error = complete.Error ?? HuginPcLinkJson.FormatHuginError(complete.Json, "CHARGE_ACCOUNT sonlandırılamadı.");
                    try
                    {
                        HuginPcLinkRecovery.CancelOpenDocument(result.DocumentId, HuginPcLinkPending.Peek());
                    }
                    catch { }
                    if (persistCollection)
                    {
                        PersistOutcome(source.CollectionId, StatusFailed, result.DocumentId, result.ReceiptNo);
                    }
                    Log(complete, result);
                    return result;
                }

                // Success path: the pending record is closed with the receipt number and the row
                // is marked Printed.
                try { HuginPcLinkPending.NoteCompleted(result.ReceiptNo); } catch { }

                if (persistCollection)
                {
                    PersistOutcome(source.CollectionId, StatusPrinted, result.DocumentId, result.ReceiptNo);
                }

                Log(complete, result);
                return result;
            }
        }

        /// <summary>
        /// Musteriden cari tahsilat source uretir.
        /// Gercek ekstre kaydi varsa onu kullanir; yoksa gecici DEVIR ekstre + nakit.
        /// </summary>
        public static bool TryBuildSourceFromCustomer(Customer customer, decimal amount, out Source source, out string error)
        {
            source = null;
            error = null;

            if (customer == null || customer.Id <= 0)
            {
                error = "Müşteri bilgisi geçersiz.";
                return false;
            }

            if (amount <= 0m)
            {
                error = "Tahsilat tutarı sıfırdan büyük olmalıdır.";
                return false;
            }

            string name = (customer.FullName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "Müşteri adı boş olamaz.";
                return false;
            }

            // Uses the first non-blank value, trimmed, in this order: Tckn, VergiNo, CariKodu,
            // Phone. The loader's order differs (CariKodu, VergiNo, Tckn) and does not use Phone.
            string customerCode = FirstReal(
                customer.Tckn,
                customer.VergiNo,
                customer.CariKodu,
                customer.Phone);

            if (string.IsNullOrWhiteSpace(customerCode))
            {
                // A fixed code is used when all four identifiers are blank, so this path never
                // fails for lack of a code.
                customerCode = "11111111111";
            }

            string statementCode = null;
            DateTime statementDate = DateTime.MinValue;

            // A database error is swallowed and ends in the DEVIR fallback below.
            try
            {
                using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
                {
                    if (!TryLoadStatement(cn, customer.Id, out statementCode, out statementDate))
                    {
                        statementCode = null;
                        statementDate = DateTime.MinValue;
                    }
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(statementCode) || statementDate <= DateTime.MinValue)
            {
                // Example: customer 42 with no credit sale gets code "DEVIR-42" and today's date.
                statementCode = "DEVIR-" + customer.Id.ToString(CultureInfo.InvariantCulture);
                statementDate = DateTime.Today;
            }

            // The payment type is always Cash and the footer is fixed, so this path cannot produce
            // a card payment or the default footer.
            source = new Source
            {
                CollectionId = Guid.NewGuid().ToString("N"),
                CustomerId = customer.Id,
                CustomerName = name,
                CustomerCode = customerCode,
                Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero),
                PaymentType = "Cash",
                StatementCode = statementCode,
                StatementDate = statementDate,
                FooterNoteOverride = "CARİ HESAP TAHSİLATI",
            };

            return true;
        }

        /// <summary>
        /// Any customer, skipping collections already sent.
        /// </summary>
        public static bool TryLoadEligibleCollection(out Source source, out string error)
        {
            return TryLoadEligibleCollection(0, true, out source, out error);
        }

        public static bool TryLoadEligibleCollectionForSale(string localSaleId, out Source source, out string error)
        {
            source = null;
            int customerId;
            if (!TryReadSaleCustomerId(localSaleId, out customerId, out error))
            {
                return false;
            }

            // TryReadSaleCustomerId returns true with 0 when the sale is missing or has no
            // customer, so both cases end here.
            if (customerId <= 0)
            {
                error = "Bu satışta cari müşteri yok. CHARGE_ACCOUNT gönderilmedi.";
                return false;
            }

            return TryLoadEligibleCollection(customerId, true, out source, out error);
        }

        /// <param name="requiredCustomerId">0: herhangi bir gerçek tahsilat; deger: yalniz bu musteri.</param>
        private static bool TryLoadEligibleCollection(int requiredCustomerId, bool skipPrinted, out Source source, out string error)
        {
            source = null;
            error = null;

            try
            {
                // Reads up to 30 of the newest collections by Id. The inner join drops collections
                // that have no matching Customers row, and a requiredCustomerId of 0 or less turns
                // off the customer filter.
                using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
                {
                    System.Collections.Generic.List<Source> candidates = new System.Collections.Generic.List<Source>();

                    using (SqliteCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = @"
SELECT col.CollectionId, col.CustomerId, col.CustomerName, col.Amount, col.PaymentType,
       IFNULL(col.HuginChargeAccountStatus,''),
       c.FullName, c.CariKodu, c.VergiNo, c.Tckn
FROM CustomerCollections col
JOIN Customers c ON c.Id = col.CustomerId
WHERE (@CustomerId <= 0 OR col.CustomerId = @CustomerId)
ORDER BY col.Id DESC
LIMIT 30;";
                        cmd.Parameters.AddWithValue("@CustomerId", requiredCustomerId);

                        using (SqliteDataReader rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                // The name prefers the collection's own CustomerName over
                                // Customers.FullName. Column 5, the stored send status, is parked
                                // in StatementCode until the check below.
                                candidates.Add(new Source
                                {
                                    CollectionId = Convert.ToString(rd[0]),
                                    CustomerId = Convert.ToInt32(rd[1], CultureInfo.InvariantCulture),
                                    CustomerName = FirstReal(Convert.ToString(rd[2]), Convert.ToString(rd[6])),
                                    Amount = ToMoney(rd[3]),
                                    PaymentType = Convert.ToString(rd[4]) ?? "",
                                    CustomerCode = FirstReal(Convert.ToString(rd[7]), Convert.ToString(rd[8]), Convert.ToString(rd[9])),
                                    StatementCode = Convert.ToString(rd[5]),
                                });
                            }
                        }
                    }

                    string lastSkipReason = null;

                    // Checks run in order and the first candidate that passes wins. If none pass,
                    // the error is the reason for the last candidate skipped. For example, if the
                    // newest row is a card payment and the only older one is Printed, the error is
                    // the "already created" message.
                    foreach (Source candidate in candidates)
                    {
                        // "Printed" and "SUCCESS" count as already sent, matching the NOT IN
                        // list in PersistOutcome's UPDATE; "Pending" (outcome unknown) is not resent.
                        bool alreadyPrinted =
                            string.Equals(candidate.StatementCode, StatusPrinted, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(candidate.StatementCode, "SUCCESS", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(candidate.StatementCode, StatusPending, StringComparison.OrdinalIgnoreCase);

                        // Cleared for every candidate so the status text can never reach the JSON
                        // body.
                        candidate.StatementCode = null;

                        // With skipPrinted false, rows already sent or Pending are still accepted.
                        if (alreadyPrinted && skipPrinted)
                        {
                            lastSkipReason = "Bu tahsilat için CHARGE_ACCOUNT belgesi daha önce oluşturuldu.";
                            continue;
                        }

                        if (string.Equals(candidate.PaymentType, "Card", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(candidate.PaymentType, "KrediKarti", StringComparison.OrdinalIgnoreCase))
                        {
                            lastSkipReason = "Kartlı cari tahsilat atlandı (EFT_POS yeni tahsilat başlatır).";
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(candidate.CustomerCode))
                        {
                            lastSkipReason = "Müşterinin cari kodu veya vergi kimliği yok. Sahte kod üretilmedi.";
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(candidate.CustomerName))
                        {
                            lastSkipReason = "Tahsilatta gerçek müşteri adı yok.";
                            continue;
                        }

                        string stmtCode;
                        DateTime stmtDate;

                        // The statement lookup reuses the open connection, once per candidate that
                        // reaches this point.
                        if (!TryLoadStatement(cn, candidate.CustomerId, out stmtCode, out stmtDate))
                        {
                            lastSkipReason = "Bu müşterinin gerçek veresiye ekstre belgesi yok. Sahte ekstre üretilmedi.";
                            continue;
                        }

                        if (candidate.Amount <= 0m)
                        {
                            lastSkipReason = "Tahsilat tutarı geçersiz.";
                            continue;
                        }

                        candidate.StatementCode = stmtCode;
                        candidate.StatementDate = stmtDate;
                        if (string.IsNullOrWhiteSpace(candidate.PaymentType))
                        {
                            // A blank payment type defaults to Cash. Any non-card type is
                            // accepted, and the JSON always sends CASH.
                            candidate.PaymentType = "Cash";
                        }

                        source = candidate;
                        return true;
                    }

                    error = lastSkipReason ?? "Gönderilebilir gerçek cari tahsilat kaydı yok.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the search and its message becomes the error.
                error = string.IsNullOrWhiteSpace(ex.Message) ? "Tahsilat okunamadı." : ex.Message;
                return false;
            }
        }

        private static bool TryLoadStatement(DbConnection cn, int customerId, out string code, out DateTime date)
        {
            code = null;
            date = DateTime.MinValue;

            using (DbCommand cmd = cn.CreateCommand())
            {
                // Takes the newest non-cancelled sale whose payment type is credit or veresiye
                // (case-insensitive). The document number is CloudDocumentNo, or LocalDocumentNo
                // when CloudDocumentNo is empty or null.
                cmd.CommandText = @"
SELECT COALESCE(NULLIF(s.CloudDocumentNo,''), s.LocalDocumentNo) AS DocNo, s.SaleDate
FROM LocalSales s
WHERE s.CustomerId = @CustomerId
  AND IFNULL(s.Status,'') <> 'Cancelled'
  AND LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye')
  AND LOWER(IFNULL(s.PaymentType,'')) NOT IN ('yemekceki')
ORDER BY s.Id DESC
LIMIT 1;";
                DbParameter param = cmd.CreateParameter();
                param.ParameterName = "@CustomerId";
                param.Value = customerId;
                cmd.Parameters.Add(param);

                using (DbDataReader rd = cmd.ExecuteReader())
                {
                    if (!rd.Read())
                    {
                        return false;
                    }

                    code = Convert.ToString(rd[0]);
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        return false;
                    }

                    // An unparseable date gives MinValue, so the method returns false and callers
                    // treat the customer as having no statement.
                    date = ParseDate(Convert.ToString(rd[1]));
                    return date > DateTime.MinValue;
                }
            }
        }

        // completeDocument formatinda CASH odemesi ve footer alanlari.
        public static string BuildCompleteJson(Source source)
        {
            // Example: an amount of 12.5 becomes "12.50" and a date of 5 March 2024 becomes
            // "2024-03-05", whatever the current culture.
            string amount = decimal.Round(source.Amount, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
            string date = source.StatementDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            StringBuilder sb = new StringBuilder();
            // The resulting object has the keys customer (id, name), accountStatementCode,
            // accountStatementDate, payments (one CASH entry with amount) and footerNotes (one
            // entry). Every value passes through HuginPcLinkJson.Quote.
            sb.Append("{\"customer\":{\"id\":").Append(HuginPcLinkJson.Quote(source.CustomerCode));
            sb.Append(",\"name\":").Append(HuginPcLinkJson.Quote(source.CustomerName));
            sb.Append("},\"accountStatementCode\":").Append(HuginPcLinkJson.Quote(source.StatementCode));
            sb.Append(",\"accountStatementDate\":").Append(HuginPcLinkJson.Quote(date));
            sb.Append(",\"payments\":[{\"type\":").Append(HuginPcLinkJson.Quote("CASH"));
            sb.Append(",\"amount\":").Append(HuginPcLinkJson.Quote(amount));
            string footer = string.IsNullOrWhiteSpace(source.FooterNoteOverride)
                ? FooterNote
                : source.FooterNoteOverride.Trim();
            sb.Append("}],\"footerNotes\":[").Append(HuginPcLinkJson.Quote(footer)).Append("]}");
            return sb.ToString();
        }

        private static void RememberDocument(string collectionId, string documentId)
        {
            // Null status and receipt number keep the stored values, so only the document id
            // changes.
            PersistOutcome(collectionId, null, documentId, null);
        }

        private static void PersistOutcome(string collectionId, string status, string documentId, string receiptNo)
        {
            if (string.IsNullOrWhiteSpace(collectionId))
            {
                return;
            }

            try
            {
                using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE CustomerCollections
SET HuginChargeAccountStatus = COALESCE(@Status, HuginChargeAccountStatus),
    HuginChargeAccountDocumentId = COALESCE(@DocumentId, HuginChargeAccountDocumentId),
    HuginChargeAccountReceiptNo = COALESCE(@ReceiptNo, HuginChargeAccountReceiptNo)
WHERE CollectionId = @CollectionId
  AND (
        @AllowReprint = 1
        OR IFNULL(HuginChargeAccountStatus,'') NOT IN ('Printed','SUCCESS')
      );";
                    // The id is trimmed before matching, so surrounding spaces in a Source id
                    // still find the row.
                    cmd.Parameters.AddWithValue("@CollectionId", collectionId.Trim());
                    cmd.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(status) ? (object)DBNull.Value : status);
                    cmd.Parameters.AddWithValue("@DocumentId", string.IsNullOrWhiteSpace(documentId) ? (object)DBNull.Value : documentId);
                    cmd.Parameters.AddWithValue("@ReceiptNo", string.IsNullOrWhiteSpace(receiptNo) ? (object)DBNull.Value : receiptNo);
                    cmd.Parameters.AddWithValue("@AllowReprint", 0);
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: "  ABC " becomes "ABC", while "" or "DocumentId" becomes null.
        /// </summary>
        private static string NormalizeId(string value)
        {
            string t = (value ?? "").Trim();
            if (t.Length == 0)
            {
                return null;
            }

            if (string.Equals(t, "documentId", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return t;
        }

        /// <summary>
        /// Example: (null, "  ", " AB ") returns "AB". All blank returns null.
        /// </summary>
        private static string FirstReal(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i].Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// A null, DBNull or unconvertible value gives 0, which the loader then rejects as an
        /// invalid amount.
        /// </summary>
        private static decimal ToMoney(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            try
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue as the "no date" marker that callers compare against.
        /// </summary>
        private static DateTime ParseDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return DateTime.MinValue;
            }

            DateTime d;
            // Day-first dotted text such as "05.03.2024" is parsed exactly first; invariant
            // round-trip parsing then handles e.g. "2024-03-05T10:00:00", then general tr-TR.
            if (DateTime.TryParseExact(raw.Trim(), new[] { "d.M.yyyy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss" },
                CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out d))
            {
                return d;
            }

            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
            {
                return d;
            }

            CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
            if (DateTime.TryParse(raw, tr, DateTimeStyles.None, out d))
            {
                return d;
            }

            return DateTime.MinValue;
        }

        private static HuginDeviceStatus TryReadStatus(HuginPcLinkClient client)
        {
            try
            {
                // Only an HTTP-success reply is parsed. A failed reply or any exception gives
                // null.
                HuginHttpResult http = RunSync(delegate(CancellationToken ct)
                {
                    return client.GetStatusAsync(ct);
                });

                if (http == null || !http.IsHttpSuccess)
                {
                    return null;
                }

                return HuginPcLinkJson.ParseStatus(http);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing sale and a sale with a null CustomerId both return true with 0. False means
        /// only a blank id or a database error.
        /// </summary>
        private static bool TryReadSaleCustomerId(string localSaleId, out int customerId, out string error)
        {
            customerId = 0;
            error = null;

            string id = (localSaleId ?? "").Trim();
            if (id.Length == 0)
            {
                error = "Satış kimliği yok.";
                return false;
            }

            try
            {
                using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT CustomerId
FROM LocalSales
WHERE LocalSaleId = @id
LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", id);
                    object raw = cmd.ExecuteScalar();
                    if (raw == null || raw == DBNull.Value)
                    {
                        return true;
                    }

                    customerId = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = string.IsNullOrWhiteSpace(ex.Message) ? "Satış müşterisi okunamadı." : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The next three wrappers expose the same client, status and sync helpers to other
        /// classes.
        /// </summary>
        internal static bool TryCreateSharedClient(out HuginPcLinkClient client, out string error)
        {
            return TryCreateClient(out client, out error);
        }

        internal static HuginDeviceStatus TryReadDeviceStatus(HuginPcLinkClient client)
        {
            return TryReadStatus(client);
        }

        internal static T RunSharedSync<T>(Func<CancellationToken, Task<T>> work)
        {
            return RunSync(work);
        }

        /// <summary>
        /// Loads the settings, validates them without requiring folio settings and checks the base
        /// URI before building the client. On success the caller owns the client and must dispose
        /// it.
        /// </summary>
        private static bool TryCreateClient(out HuginPcLinkClient client, out string error)
        {
            client = null;

            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            error = HuginPcLinkSettings.Validate(settings, requireFolyo: false);
            if (!string.IsNullOrEmpty(error))
            {
                return false;
            }

            Uri baseUri;
            if (!HuginPcLinkSettings.TryCreateBaseUri(settings, out baseUri))
            {
                error = "Hugin cihaz IP adresi gerekli veya geçersiz.";
                return false;
            }

            try
            {
                client = new HuginPcLinkClient(settings);
                return true;
            }
            catch (Exception ex)
            {
                error = string.IsNullOrWhiteSpace(ex.Message) ? "Hugin cihaz adresi geçersiz." : ex.Message;
                return false;
            }
        }

        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                // Task.Run starts the work on the thread pool, so its awaits do not capture the
                // caller's synchronization context. GetResult then blocks until it finishes and
                // rethrows any exception directly.
                return Task.Run(() => work(cts.Token)).GetAwaiter().GetResult();
            }
        }

        private static void Log(HuginHttpResult http, Result result)
        {
            try
            {
                // Appends to hugin-pclink.log under LocalApplicationData\BrilaTro\logs, encoded as
                // UTF-8 without a byte-order mark. The request body and raw reply are written on
                // lines of their own.
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro", "logs");
                Directory.CreateDirectory(baseDir);

                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " [Hugin] CHARGE_ACCOUNT"
                    + " http=" + result.HttpStatus.ToString(CultureInfo.InvariantCulture)
                    + " status=" + (result.HuginStatus ?? "")
                    + " documentId=" + (result.DocumentId ?? "")
                    + " receiptNo=" + (result.ReceiptNo ?? "")
                    + " apiSuccess=" + (result.ApiSuccess ? "1" : "0");
                if (result.Source != null)
                {
                    line += " collection=" + (result.Source.CollectionId ?? "");
                }
                line += Environment.NewLine;
                if (!string.IsNullOrWhiteSpace(result.RequestBody))
                {
                    line += "request=" + result.RequestBody + Environment.NewLine;
                }
                line += "body=" + (result.RawBody ?? "");
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    line += Environment.NewLine + "error=" + result.Error;
                }

                SafeFileLogger.AppendText(Path.Combine(baseDir, "hugin-pclink.log"), line + Environment.NewLine, new UTF8Encoding(false));

                // The diagnostic code is SUCCESS when ApiSuccess is set. Otherwise it is the error
                // code, then the Hugin status, then FAIL. Any logging failure is swallowed.
                FiscalDiagnosticLog.Info(
                    "HUGIN",
                    "CHARGE_ACCOUNT",
                    result.ApiSuccess ? "SUCCESS" : (result.ErrorCode ?? result.HuginStatus ?? "FAIL"),
                    "Http=" + result.HttpStatus.ToString(CultureInfo.InvariantCulture)
                    + "; DocumentId=" + result.DocumentId + "; ReceiptNo=" + result.ReceiptNo
                    + "; Footer=footerNotes");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Field-only holder describing one meal document. Its ChargeSource is a Source of the kind
    /// Execute takes.
    /// </summary>
    internal sealed class HuginMealDocumentDecision
    {
        public HuginMealDocumentKind Kind;

        public bool AutoSend;

        public bool HasExistingFiscal;

        public bool Sent;

        public bool ApiSuccess;

        public bool Uncertain;

        public string Reason;

        public string PreparedCompleteJson;

        public string ReceiptNo;

        public string DocumentId;

        public string HuginStatus;

        public int HttpStatus;

        public HuginShoppingInfoSlipContent Content;

        public HuginPcLinkChargeAccount.Source ChargeSource;
    }
}
