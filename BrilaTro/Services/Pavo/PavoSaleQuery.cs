/*
 * Builds display rows for a sales query screen from at most two PAVO lookups and merges rows that
 * describe the same sale. Load first asks the engine for its last processed sale and turns the
 * reply into a row with FromApiResult. It then reads the bridge's stored transaction record and,
 * if that record carries an identifier, asks GetSaleResult for that sale. When the lookup yields
 * nothing identifiable, a row is built from the record itself instead. A row that shares an
 * identifier with an existing row is merged into it; status precedence is cancelled, then waiting,
 * then the first non-blank value. Every row carries a detail text of its known fields plus the
 * redacted raw reply, and all state is local to one Load call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// Stateless helper: every member is static, and Load is the only public method.
    /// </summary>
    internal static class PavoSaleQuery
    {
        /// <summary>
        /// Status labels placed on rows. PreferStatus compares rows against these exact strings,
        /// and MapStoredPhase and ReadStatus return only these values or "".
        /// </summary>
        public const string StatusSuccess = "Başarılı";
        public const string StatusCancelled = "İptal";
        public const string StatusWaiting = "Bekliyor";

        /// <summary>
        /// Never returns null. A null engine yields a result that carries only the explanation and
        /// a message. The LastProcessedSale row, when there is one, is added first, so a matching
        /// stored-record row is merged into it rather than listed beside it.
        /// </summary>
        public static PavoSaleQueryResult Load(PavoRestSaleEngine engine)
        {
            PavoSaleQueryResult output = new PavoSaleQueryResult();
            // Set before any call, so the caller can show it even when the engine is missing or
            // both lookups fail.
            output.Explanation =
                "PAVO REST API geçmiş satışları toplu listelemez. Postman koleksiyonundaki LastProcessedSale yalnızca son işlenmiş satışı, GetSaleResult ise SaleNumber / OrderNo / Id bilinen tek satışı döner. CompletedSale da tek satış kimliği ister; CurrentSale ise sorgu değil satış başlatma isteğidir. Köprü yalnızca son işlemi pavo-txn.json dosyasında tutar; satış geçmişi veritabanı yoktur.";

            if (engine == null)
            {
                output.ApiMessage = "PAVO sorgu motoru hazır değil.";
                return output;
            }

            PavoOperationResult last = null;
            // An exception only records a message. last stays null, FromApiResult then returns
            // null, and processing continues with the stored record.
            try
            {
                last = engine.LastProcessedSale();
            }
            catch (System.Exception ex)
            {
                output.ApiMessage = "LastProcessedSale çağrılamadı. " + ex.Message;
            }

            PavoSaleQueryRow lastRow = FromApiResult(last, "LastProcessedSale");
            if (lastRow != null) output.Rows.Add(lastRow);
            else if (last != null && !string.IsNullOrWhiteSpace(last.Message))
            {
                // The device's message is surfaced only for an error, a failure or an unreachable
                // device. A successful reply with no identifiable sale leaves ApiMessage empty, so
                // the fallback text at the end can apply. After an exception last is null, so that
                // earlier message is never overwritten here.
                if (last.HasError || !last.Success || !last.Reachable)
                    output.ApiMessage = last.Message;
            }

            // Consulted even when the first lookup produced a row, so a different sale can be
            // added or extra fields can be merged in.
            PavoTxnRecord txn = PavoRestTransactionStore.Load();
            if (HasTxnIdentity(txn))
            {
                PavoOperationResult byId = null;
                // Failures here are swallowed without a message, unlike the first call; the stored
                // record then stands in for the reply.
                try { byId = engine.GetSaleResult(txn.OrderNo, txn.SaleNumber); }
                catch { byId = null; }

                PavoSaleQueryRow byIdRow = FromApiResult(byId, "GetSaleResult (pavo-txn.json)");
                if (byIdRow != null)
                {
                    // Example: LastProcessedSale and this lookup both report SaleNumber A1.
                    // SameSale matches, Rows keeps one entry, and its Source becomes
                    // "LastProcessedSale + GetSaleResult (pavo-txn.json)".
                    if (!TryMergeDuplicate(output.Rows, byIdRow))
                        output.Rows.Add(byIdRow);
                }
                else
                {
                    // Reached only when the lookup gave no identifiable row. txn is non-null here,
                    // so FromTxn always returns a row, even one whose identifiers are all blank.
                    PavoSaleQueryRow txnRow = FromTxn(txn);
                    if (txnRow != null && !TryMergeDuplicate(output.Rows, txnRow))
                        output.Rows.Add(txnRow);
                }
            }

            // Applies only when nothing earlier set ApiMessage, so an exception text or a device
            // error message is kept.
            if (output.Rows.Count == 0 && string.IsNullOrWhiteSpace(output.ApiMessage))
                output.ApiMessage = "Gösterilecek satış yok. Cihaz LastProcessedSale ile son satış döndürmedi; köprü kaydında da SaleNumber / OrderNo bulunamadı.";

            return output;
        }

        /// <summary>
        /// True when at least one of the three identifiers has non-whitespace text.
        /// </summary>
        private static bool HasTxnIdentity(PavoTxnRecord txn)
        {
            if (txn == null) return false;
            return !string.IsNullOrWhiteSpace(txn.SaleNumber) ||
                   !string.IsNullOrWhiteSpace(txn.OrderNo) ||
                   !string.IsNullOrWhiteSpace(txn.FiscalRequestId);
        }

        /// <summary>
        /// Replaces the first matching row in place and stops, so an incoming row merges into at
        /// most one existing row. Returning false tells the caller to append the row instead.
        /// </summary>
        private static bool TryMergeDuplicate(System.Collections.Generic.List<PavoSaleQueryRow> rows, PavoSaleQueryRow incoming)
        {
            if (incoming == null) return false;

            for (int i = 0; i < rows.Count; i++)
            {
                if (SameSale(rows[i], incoming))
                {
                    rows[i] = Merge(rows[i], incoming);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One shared identifier is enough: two rows with the same OrderNo but different
        /// SaleNumbers still count as one sale. Fields are checked in the order SaleNumber,
        /// InvoiceNo, OrderNo, TransactionNo.
        /// </summary>
        private static bool SameSale(PavoSaleQueryRow a, PavoSaleQueryRow b)
        {
            if (a == null || b == null) return false;

            if (EqualId(a.SaleNumber, b.SaleNumber)) return true;
            if (EqualId(a.InvoiceNo, b.InvoiceNo)) return true;
            if (EqualId(a.OrderNo, b.OrderNo)) return true;
            if (EqualId(a.TransactionNo, b.TransactionNo)) return true;
            return false;
        }

        /// <summary>
        /// Blank identifiers never match, so two rows that both lack a field are not joined on that
        /// field. The comparison ignores surrounding whitespace and case, so " a1" equals "A1".
        /// </summary>
        private static bool EqualId(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return string.Equals(left.Trim(), right.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a new row and leaves both inputs unchanged. For most fields the existing row's
        /// non-blank value wins. For the detail section the incoming row's DetailText is preferred,
        /// and it is placed under the merged header fields.
        /// </summary>
        private static PavoSaleQueryRow Merge(PavoSaleQueryRow first, PavoSaleQueryRow second)
        {
            PavoSaleQueryRow row = new PavoSaleQueryRow();
            row.DateTimeText = FirstNonEmpty(first.DateTimeText, second.DateTimeText);
            row.InvoiceNo = FirstNonEmpty(first.InvoiceNo, second.InvoiceNo);
            row.TransactionNo = FirstNonEmpty(first.TransactionNo, second.TransactionNo);
            row.AmountText = FirstNonEmpty(first.AmountText, second.AmountText);
            row.PaymentType = FirstNonEmpty(first.PaymentType, second.PaymentType);
            // Status uses precedence rather than first-wins, so a later cancelled or waiting
            // report is not hidden by an earlier success.
            row.Status = PreferStatus(first.Status, second.Status);
            row.Source = JoinSources(first.Source, second.Source);
            row.SaleNumber = FirstNonEmpty(first.SaleNumber, second.SaleNumber);
            row.OrderNo = FirstNonEmpty(first.OrderNo, second.OrderNo);
            row.RawJson = FirstNonEmpty(first.RawJson, second.RawJson);
            row.DetailText = BuildDetail(row, FirstNonEmpty(second.DetailText, first.DetailText));
            return row;
        }

        /// <summary>
        /// Example: StatusSuccess and StatusWaiting give StatusWaiting. StatusWaiting and
        /// StatusCancelled give StatusCancelled. Two blank values give "".
        /// </summary>
        private static string PreferStatus(string a, string b)
        {
            if (a == StatusCancelled || b == StatusCancelled) return StatusCancelled;
            if (a == StatusWaiting || b == StatusWaiting) return StatusWaiting;
            return FirstNonEmpty(a, b);
        }

        /// <summary>
        /// Example: "A" and "B" give "A + B", while "Src" and "src" give "Src". A blank first value
        /// returns the second unchanged, even when that is null.
        /// </summary>
        private static string JoinSources(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return b;
            if (string.IsNullOrWhiteSpace(b) || string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase)) return a;
            return a + " + " + b;
        }

        /// <summary>
        /// Returns null when the device was unreachable or when no sale, order or invoice number
        /// can be found, so callers treat null as nothing identifiable. Fields come from the Data
        /// object when it is present, otherwise from the top level, with the result's own
        /// properties as fallbacks.
        /// </summary>
        private static PavoSaleQueryRow FromApiResult(PavoOperationResult result, string source)
        {
            if (result == null || !result.Reachable) return null;

            // RawBody is preferred and RedactedBody is used only when RawBody is blank. The row
            // keeps this text as is; BuildDetail redacts it only for display.
            string raw = FirstNonEmpty(result.RawBody, result.RedactedBody);
            System.Collections.Generic.Dictionary<string, object> parsed = PavoRestJson.ParseObject(raw);
            System.Collections.Generic.Dictionary<string, object> data =
                PavoRestJson.AsDictionary(PavoRestJson.Get(parsed, "Data")) ?? parsed;
            // An empty case-insensitive dictionary keeps the later lookups working when nothing
            // could be parsed.
            if (data == null) data = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

            string sale = FirstNonEmpty(
                PavoRestJson.GetString(data, "SaleNumber"),
                result.SaleNumber);
            string order = FirstNonEmpty(
                PavoRestJson.GetString(data, "OrderNo"),
                result.OrderNo);
            string invoice = FirstNonEmpty(
                PavoRestJson.GetString(data, "InvoiceNo"),
                ReadFinancialInvoiceNo(data),
                result.ReceiptNo);

            if (string.IsNullOrWhiteSpace(sale) && string.IsNullOrWhiteSpace(order) && string.IsNullOrWhiteSpace(invoice))
                return null;

            // TransactionNo copies the sale number, which BuildDetail labels as SaleNumber.
            PavoSaleQueryRow row = new PavoSaleQueryRow
            {
                Source = source,
                SaleNumber = sale,
                OrderNo = order,
                InvoiceNo = invoice,
                TransactionNo = sale,
                DateTimeText = ReadDateTime(data, parsed),
                AmountText = FormatAmount(ReadAmount(data, result)),
                PaymentType = ReadPaymentType(data),
                Status = ReadStatus(data, result),
                RawJson = raw
            };
            row.DetailText = BuildDetail(row, FormatKnownFields(data, result, source));
            return row;
        }
        /// <summary>
        /// Builds a row only from the stored record. Blank identifiers become "", and a total of
        /// zero or less shows no amount. The extra section lists every stored field even when it is
        /// empty.
        /// </summary>
        private static PavoSaleQueryRow FromTxn(PavoTxnRecord txn)
        {
            if (txn == null) return null;

            PavoSaleQueryRow row = new PavoSaleQueryRow();
            row.Source = "pavo-txn.json";
            row.SaleNumber = Blank(txn.SaleNumber);
            row.OrderNo = Blank(txn.OrderNo);
            row.TransactionNo = row.SaleNumber;
            row.DateTimeText = FormatStoredDate(txn.UpdatedAt);
            row.AmountText = txn.Total > 0m ? FormatAmount(txn.Total) : "";
            row.PaymentType = MapStoredPayment(txn.OdemeTipi);
            // A remaining amount above 0.0005 makes the row waiting unless the phase is CANCELLED.
            row.Status = MapStoredPhase(txn.Phase, txn.Remaining);
            row.RawJson = "";
            row.DetailText = BuildDetail(
                row,
                "Kaynak: pavo-txn.json (köprünün son işlem kaydı)" + System.Environment.NewLine +
                "Phase: " + txn.Phase + System.Environment.NewLine +
                "Remaining: " + txn.Remaining.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")) + System.Environment.NewLine +
                "LastEndpoint: " + txn.LastEndpoint + System.Environment.NewLine +
                "LastHttpStatus: " + txn.LastHttpStatus.ToString(CultureInfo.InvariantCulture) + System.Environment.NewLine +
                "LastErrorCode: " + (txn.LastErrorCode.HasValue ? txn.LastErrorCode.Value.ToString(CultureInfo.InvariantCulture) : "") + System.Environment.NewLine +
                "FiscalRequestId: " + txn.FiscalRequestId + System.Environment.NewLine +
                "SiparisId: " + txn.SiparisId);
            return row;
        }

        /// <summary>
        /// Decision order: cancel text in the receipt, a void or cancel flag, or StatusId 7 gives
        /// cancelled. A suspended flag, StatusId 23 or an open balance gives waiting. An invoice
        /// number without StatusId 3 gives success. Anything else falls back to the phase. Because
        /// cancelled is checked first, a cancelled sale with an open balance still reports
        /// cancelled.
        /// </summary>
        private static string ReadStatus(System.Collections.Generic.Dictionary<string, object> data, PavoOperationResult result)
        {
            // Both spellings are searched because ordinal ignore-case comparison does not treat
            // dotted or cedilla letters as their plain forms.
            string receipt = PavoRestJson.GetString(data, "CustomerReceiptJson") ?? "";
            if (receipt.IndexOf("SATIŞTAN VAZGEÇİLDİ", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                receipt.IndexOf("SATISTAN VAZGECILDI", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return StatusCancelled;

            bool? flagVoid = PavoRestJson.GetBool(data, "IsVoid");
            bool flagCancel = PavoRestJson.GetBool(data, "IsCancelled") == true || PavoRestJson.GetBool(data, "IsCanceled") == true;
            if (flagVoid == true || flagCancel)
                return StatusCancelled;

            int? statusId = PavoRestJson.GetInt(data, "StatusId");
            if (statusId.HasValue && statusId.Value == 7)
                return StatusCancelled;

            bool suspended =
                PavoRestJson.GetBool(data, "IsSuspendedSale") == true ||
                (result != null && result.IsSuspendedSale == true) ||
                (statusId.HasValue && statusId.Value == 23);
            // The body's RemainingPaymentAmount is preferred over result.RemainingAmount. The
            // 0.0005 threshold ignores rounding residue: 0.0004 is not waiting, but 0.01 is.
            decimal? remaining = PavoRestJson.GetDecimal(data, "RemainingPaymentAmount") ?? (result == null ? null : result.RemainingAmount);

            if (suspended || (remaining.HasValue && remaining.Value > 0.0005m))
                return StatusWaiting;

            // An invoice number alone is not enough: StatusId 3 blocks success and sends the
            // decision to the phase mapping.
            bool fiscal =
                !string.IsNullOrWhiteSpace(FirstNonEmpty(
                    PavoRestJson.GetString(data, "InvoiceNo"),
                    ReadFinancialInvoiceNo(data),
                    result == null ? null : result.ReceiptNo)) &&
                (!statusId.HasValue || statusId.Value != 3);

            if (fiscal) return StatusSuccess;

            // A missing remaining amount counts as zero, so only the phase decides here.
            return MapStoredPhase(result == null ? null : result.Phase, remaining ?? 0m);
        }

        /// <summary>
        /// Phase text is trimmed and upper-cased. Example: "success" with zero remaining gives
        /// StatusSuccess, but "SUCCESS" with 5 remaining gives StatusWaiting because the balance
        /// test comes first. An unknown phase with no balance gives "", and that status line is
        /// then left out of the detail.
        /// </summary>
        private static string MapStoredPhase(string phase, decimal remaining)
        {
            string p = (phase ?? "").Trim().ToUpperInvariant();
            if (p == "CANCELLED") return StatusCancelled;
            if (p == "PAYMENT" || p == "STARTED" || p == "SENT" || p == "FINALIZING" || remaining > 0.0005m)
                return StatusWaiting;
            if (p == "SUCCESS") return StatusSuccess;
            return "";
        }

        /// <summary>
        /// Payments with StatusId 3 are skipped, and each kind is counted once. Example: cash plus
        /// card gives "Parçalı", two cash payments give "Nakit", and no usable payment gives "".
        /// </summary>
        private static string ReadPaymentType(System.Collections.Generic.Dictionary<string, object> data)
        {
            System.Collections.IList pays = PavoRestJson.AsList(PavoRestJson.Get(data, "AddedPayments"));
            if (pays == null || pays.Count == 0) return "";

            System.Collections.Generic.List<string> kinds = new System.Collections.Generic.List<string>();
            foreach (object o in pays)
            {
                System.Collections.Generic.Dictionary<string, object> pay = PavoRestJson.AsDictionary(o);
                if (pay == null) continue;
                int? sid = PavoRestJson.GetInt(pay, "StatusId");
                if (sid.HasValue && sid.Value == 3) continue;
                string k = ClassifyPayment(pay);
                if (!string.IsNullOrWhiteSpace(k) && !kinds.Contains(k)) kinds.Add(k);
            }
            if (kinds.Count == 0) return "";
            if (kinds.Count > 1) return "Parçalı";
            return kinds[0];
        }

        /// <summary>
        /// A CashPayment or OnlinePayment object decides the kind before any text is read.
        /// Otherwise the first non-blank name field is upper-cased and searched in the order cash,
        /// meal, card. "YEMEK KARTI" contains both YEMEK and KART, and the meal check wins because
        /// it runs first. Unrecognised text is returned trimmed.
        /// </summary>
        private static string ClassifyPayment(System.Collections.Generic.Dictionary<string, object> pay)
        {
            if (PavoRestJson.Get(pay, "CashPayment") != null) return "Nakit";
            if (PavoRestJson.Get(pay, "OnlinePayment") != null) return "Kredi Kartı";

            string method = FirstNonEmpty(
                PavoRestJson.GetString(pay, "Name"),
                PavoRestJson.GetString(pay, "PaymentType"),
                PavoRestJson.GetString(pay, "MediatorName"),
                PavoRestJson.GetString(pay, "Type"));
            if (string.IsNullOrWhiteSpace(method)) return "";

            string u = method.ToUpperInvariant();
            if (u.IndexOf("CASH", System.StringComparison.Ordinal) >= 0 || u.IndexOf("NAKIT", System.StringComparison.Ordinal) >= 0)
                return "Nakit";
            if (u.IndexOf("MEAL", System.StringComparison.Ordinal) >= 0 || u.IndexOf("YEMEK", System.StringComparison.Ordinal) >= 0)
                return "Yemek Kartı";
            if (u.IndexOf("CARD", System.StringComparison.Ordinal) >= 0 || u.IndexOf("KART", System.StringComparison.Ordinal) >= 0 ||
                u.IndexOf("CREDIT", System.StringComparison.Ordinal) >= 0)
                return "Kredi Kartı";
            return method;
        }

        /// <summary>
        /// Maps the normalised code to a display label. Any other code returns the original text,
        /// trimmed, or "" when it is blank.
        /// </summary>
        private static string MapStoredPayment(string odeme)
        {
            string norm = PavoRestSaleMapper.NormalizeOdeme(odeme);
            if (norm == "KREDI_KARTI") return "Kredi Kartı";
            if (norm == "YEMEK_KARTI") return "Yemek Kartı";
            if (norm == "PARCALI") return "Parçalı";
            if (norm == "NAKIT") return "Nakit";
            return Blank(odeme);
        }

        /// <summary>
        /// The first of the four total fields that is present wins, even when it is zero.
        /// PaidAmount is used only when it is positive. Otherwise the result is null and the amount
        /// shows as "".
        /// </summary>
        private static decimal? ReadAmount(System.Collections.Generic.Dictionary<string, object> data, PavoOperationResult result)
        {
            decimal? total = FirstDecimal(
                PavoRestJson.GetDecimal(data, "TotalPrice"),
                PavoRestJson.GetDecimal(data, "GrossPrice"),
                PavoRestJson.GetDecimal(data, "TotalAmount"),
                PavoRestJson.GetDecimal(data, "TotalPriceAmount"));
            if (total.HasValue) return total;

            if (result != null && result.PaidAmount.HasValue && result.PaidAmount.Value > 0m)
                return result.PaidAmount;
            return null;
        }

        /// <summary>
        /// Candidates are tried in order, ending with the first financial document and then a
        /// nested field of the whole reply. FormatStoredDate then normalises whichever one is
        /// found.
        /// </summary>
        private static string ReadDateTime(System.Collections.Generic.Dictionary<string, object> data, System.Collections.Generic.Dictionary<string, object> json)
        {
            string raw = FirstNonEmpty(
                PavoRestJson.GetString(data, "CreatedDate"),
                PavoRestJson.GetString(data, "SaleDate"),
                PavoRestJson.GetString(data, "InsertDate"),
                PavoRestJson.GetString(data, "TransactionDate"),
                ReadFinancialDate(data),
                PavoRestJson.GetString(json, "TransactionHandle", "TransactionDate"));
            return FormatStoredDate(raw);
        }

        /// <summary>
        /// Only the first financial document is consulted; a missing, empty or non-object list
        /// yields null.
        /// </summary>
        private static string ReadFinancialInvoiceNo(System.Collections.Generic.Dictionary<string, object> data)
        {
            System.Collections.IList docs = PavoRestJson.AsList(PavoRestJson.Get(data, "FinancialDocuments"));
            if (docs == null || docs.Count == 0) return null;
            System.Collections.Generic.Dictionary<string, object> doc = PavoRestJson.AsDictionary(docs[0]);
            if (doc == null) return null;
            return PavoRestJson.GetString(doc, "InvoiceNo");
        }

        private static string ReadFinancialDate(System.Collections.Generic.Dictionary<string, object> data)
        {
            System.Collections.IList docs = PavoRestJson.AsList(PavoRestJson.Get(data, "FinancialDocuments"));
            if (docs == null || docs.Count == 0) return null;
            System.Collections.Generic.Dictionary<string, object> doc = PavoRestJson.AsDictionary(docs[0]);
            if (doc == null) return null;
            return FirstNonEmpty(
                PavoRestJson.GetString(doc, "InvoiceDate"),
                PavoRestJson.GetString(doc, "DocumentDate"),
                PavoRestJson.GetString(doc, "Date"));
        }

        /// <summary>
        /// Convert.ToString of a null object gives an empty string, so AppendField drops absent
        /// body fields. The trailing TrimEnd removes the last line break before BuildDetail appends
        /// the section.
        /// </summary>
        private static string FormatKnownFields(System.Collections.Generic.Dictionary<string, object> data, PavoOperationResult result, string source)
        {
            System.Text.StringBuilder extra = new System.Text.StringBuilder();
            extra.AppendLine("Kaynak: " + source);
            if (result != null)
            {
                extra.AppendLine("HTTP: " + result.HttpStatus.ToString(CultureInfo.InvariantCulture));
                extra.AppendLine("HasError: " + result.HasError);
                extra.AppendLine("Success: " + result.Success);
                if (result.ErrorCode.HasValue) extra.AppendLine("ErrorCode: " + result.ErrorCode.Value.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(result.Message)) extra.AppendLine("Mesaj: " + result.Message);
            }

            AppendField(extra, "StatusId", PavoRestJson.GetString(data, "StatusId"));
            AppendField(extra, "IsSuspendedSale", System.Convert.ToString(PavoRestJson.Get(data, "IsSuspendedSale"), CultureInfo.InvariantCulture));
            AppendField(extra, "IsVoid", System.Convert.ToString(PavoRestJson.Get(data, "IsVoid"), CultureInfo.InvariantCulture));
            AppendField(extra, "RemainingPaymentAmount", System.Convert.ToString(PavoRestJson.Get(data, "RemainingPaymentAmount"), CultureInfo.InvariantCulture));
            AppendField(extra, "GrossPrice", System.Convert.ToString(PavoRestJson.Get(data, "GrossPrice"), CultureInfo.InvariantCulture));
            AppendField(extra, "TotalPrice", System.Convert.ToString(PavoRestJson.Get(data, "TotalPrice"), CultureInfo.InvariantCulture));

            AppendPayments(extra, data);
            AppendItems(extra, data);
            return extra.ToString().TrimEnd();
        }

        /// <summary>
        /// Unlike ReadPaymentType, this lists payments with StatusId 3 too. Numbering counts only
        /// dictionary entries, because i advances after the skip.
        /// </summary>
        private static void AppendPayments(System.Text.StringBuilder sb, System.Collections.Generic.Dictionary<string, object> data)
        {
            System.Collections.IList pays = PavoRestJson.AsList(PavoRestJson.Get(data, "AddedPayments"));
            if (pays == null || pays.Count == 0) return;

            sb.AppendLine("Ödemeler:");
            int i = 1;
            foreach (object o in pays)
            {
                System.Collections.Generic.Dictionary<string, object> pay = PavoRestJson.AsDictionary(o);
                if (pay == null) continue;
                string name = FirstNonEmpty(PavoRestJson.GetString(pay, "Name"), ClassifyPayment(pay), "Ödeme");
                string amt = System.Convert.ToString(PavoRestJson.Get(pay, "PaymentAmount") ?? PavoRestJson.Get(pay, "Amount"), CultureInfo.InvariantCulture);
                string st = System.Convert.ToString(PavoRestJson.Get(pay, "StatusId"), CultureInfo.InvariantCulture);
                sb.AppendLine("  " + i.ToString(CultureInfo.InvariantCulture) + ") " + name + "  Tutar=" + amt + "  StatusId=" + st);
                i++;
            }
        }

        /// <summary>
        /// Each item's total falls back from TotalPriceAmount to GrossPriceAmount. Non-object
        /// entries are skipped without using up a number.
        /// </summary>
        private static void AppendItems(System.Text.StringBuilder sb, System.Collections.Generic.Dictionary<string, object> data)
        {
            System.Collections.IList items = PavoRestJson.AsList(PavoRestJson.Get(data, "AddedSaleItems"));
            if (items == null || items.Count == 0) return;

            sb.AppendLine("Kalemler:");
            int i = 1;
            foreach (object o in items)
            {
                System.Collections.Generic.Dictionary<string, object> item = PavoRestJson.AsDictionary(o);
                if (item == null) continue;
                string name = PavoRestJson.GetString(item, "Name");
                string qty = System.Convert.ToString(PavoRestJson.Get(item, "ItemQuantity"), CultureInfo.InvariantCulture);
                string tp = System.Convert.ToString(PavoRestJson.Get(item, "TotalPriceAmount") ?? PavoRestJson.Get(item, "GrossPriceAmount"), CultureInfo.InvariantCulture);
                sb.AppendLine("  " + i.ToString(CultureInfo.InvariantCulture) + ") " + name + "  Adet=" + qty + "  Tutar=" + tp);
                i++;
            }
        }

        /// <summary>
        /// Header fields appear in a fixed order, with blank ones left out. The extra section and
        /// the redacted raw reply each follow a blank line, and trailing whitespace is trimmed.
        /// </summary>
        private static string BuildDetail(PavoSaleQueryRow row, string extra)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            AppendField(sb, "Tarih / Saat", row.DateTimeText);
            AppendField(sb, "Fatura No (InvoiceNo)", row.InvoiceNo);
            AppendField(sb, "İşlem No (SaleNumber)", row.TransactionNo);
            AppendField(sb, "OrderNo", row.OrderNo);
            AppendField(sb, "Tutar", row.AmountText);
            AppendField(sb, "Ödeme Türü", row.PaymentType);
            AppendField(sb, "Durum", row.Status);
            AppendField(sb, "Kaynak", row.Source);
            if (!string.IsNullOrWhiteSpace(extra))
            {
                sb.AppendLine();
                sb.AppendLine(extra);
            }
            if (!string.IsNullOrWhiteSpace(row.RawJson))
            {
                sb.AppendLine();
                sb.AppendLine("Ham yanıt:");
                sb.AppendLine(PavoRestJson.Redact(row.RawJson));
            }
            return sb.ToString().TrimEnd();
        }

        private static void AppendField(System.Text.StringBuilder sb, string title, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            sb.AppendLine(title + ": " + value);
        }

        /// <summary>
        /// Uses tr-TR grouping and decimal separators: 1234.5 becomes "1.234,50 TL". A null amount
        /// gives "".
        /// </summary>
        private static string FormatAmount(decimal? amount)
        {
            if (!amount.HasValue) return "";
            return amount.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";
        }

        /// <summary>
        /// Tries the invariant culture with round-trip kind, then tr-TR, then the current culture,
        /// and the first success wins. Text that none of them can parse is returned trimmed rather
        /// than dropped.
        /// </summary>
        private static string FormatStoredDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            System.DateTime parsed;
            if (System.DateTime.TryParse(raw, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out parsed) ||
                System.DateTime.TryParse(raw, CultureInfo.GetCultureInfo("tr-TR"), System.Globalization.DateTimeStyles.None, out parsed) ||
                System.DateTime.TryParse(raw, out parsed))
            {
                return parsed.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.GetCultureInfo("tr-TR"));
            }
            return raw.Trim();
        }

        /// <summary>
        /// Null entries are skipped; zero counts as a value.
        /// </summary>
        private static decimal? FirstDecimal(params decimal?[] values)
        {
            if (values == null) return null;
            for (int i = 0; i < values.Length; i++)
                if (values[i].HasValue) return values[i];
            return null;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, and never returns null, so callers can test
        /// results with IsNullOrWhiteSpace.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return "";
            for (int i = 0; i < values.Length; i++)
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i].Trim();
            return "";
        }

        /// <summary>
        /// Turns null or whitespace into "" and trims everything else.
        /// </summary>
        private static string Blank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }
    }
}
