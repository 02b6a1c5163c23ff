/*
 * Keeps one pending sale as a JSON file under the user's local application data folder, so that a
 * sale whose card payment or final step was cut short can be found and resumed. Begin builds the
 * record from the sale's complete JSON and overwrites whatever was stored. The Note methods,
 * SetUncapturedEftBankId and MarkNextEft each read the file, patch a few fields and write the
 * whole object back. Load and Peek turn the file into a Record snapshot. Closing keeps the file
 * and only sets finalPutCompleted, which hides the record from Load and HasOpenRecord but not from
 * Peek. One static lock serializes these steps within the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrilaTro.Services
{
    internal static class HuginPcLinkPending
    {
        /// <summary>
        /// Held by every read-modify-write. Save takes it again while it is already held, which is
        /// allowed because Monitor locks are reentrant. It only orders threads of this process.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Recomputed on every access but always resolves to the same path. The folder may not
        /// exist until WriteAtomic creates it.
        /// </summary>
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "hugin-pending.json");
            }
        }

        /// <summary>True if a record exists that is not closed.</summary>
        public static bool HasOpenRecord
        {
            // Reads and parses the file on each call. It is false when the file is missing or
            // unparseable, has no documentId, or has finalPutCompleted set.
            get { return Load() != null; }
        }

        /// <summary>
        /// In-memory copy of one row from paymentPlan or completedEft. Amount stays the string that
        /// was stored.
        /// </summary>
        public sealed class PaymentStep
        {
            public string Type;
            public string Amount;
            public bool Captured;
            public string TransactionId;
            public string AuthorizationCode;
            public int? BankId;
        }

        /// <summary>
        /// Snapshot built by ReadRecord. Changing its fields does not write anything back to the
        /// file.
        /// </summary>
        public sealed class Record
        {
            public string SaleId;
            public string DocumentId;
            public string SaleType;
            public string Total;
            public string CompleteJson;
            public string SaleFingerprint;
            public string PaymentStatus;
            public string ReceiptNo;
            public string CreatedAt;
            public bool NeedsResume;
            public bool LocalSaleSaved;
            public bool FinalPutCompleted;
            public List<PaymentStep> Payments = new List<PaymentStep>();
            public List<PaymentStep> CompletedEft = new List<PaymentStep>();

            /// <summary>
            /// Any non-null entry in CompletedEft counts, whatever its flags, because MarkNextEft
            /// only appends captured EFT_POS rows there. Otherwise a plan row must be both captured
            /// and of type EFT_POS.
            /// </summary>
            public bool HasCapturedCard
            {
                get
                {
                    if (CompletedEft != null)
                    {
                        for (int i = 0; i < CompletedEft.Count; i++)
                        {
                            if (CompletedEft[i] != null) return true;
                        }
                    }
                    if (Payments == null) return false;
                    for (int i = 0; i < Payments.Count; i++)
                    {
                        PaymentStep step = Payments[i];
                        if (step != null && step.Captured && string.Equals(step.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Looks at completedEft first, in capture order, then at plan rows in plan order. It
            /// returns the first non-blank id, trimmed, or null.
            /// </summary>
            public string FirstTransactionId
            {
                get
                {
                    if (CompletedEft != null)
                    {
                        for (int i = 0; i < CompletedEft.Count; i++)
                        {
                            PaymentStep step = CompletedEft[i];
                            if (step != null && !string.IsNullOrWhiteSpace(step.TransactionId))
                                return step.TransactionId.Trim();
                        }
                    }
                    if (Payments == null) return null;
                    for (int i = 0; i < Payments.Count; i++)
                    {
                        PaymentStep step = Payments[i];
                        if (step != null && !string.IsNullOrWhiteSpace(step.TransactionId))
                            return step.TransactionId.Trim();
                    }
                    return null;
                }
            }

            /// <summary>
            /// Only Payments is summed, not CompletedEft. Any type other than EFT_POS, including a
            /// null type, counts as cash. Example: CASH "10.005", EFT_POS "20" and CASH "abc" give
            /// cash 10.01 (rounded away from zero) and card 20, and the unparseable row is skipped.
            /// </summary>
            public void SumCashAndCard(out decimal cash, out decimal card)
            {
                cash = 0;
                card = 0;
                if (Payments == null) return;
                for (int i = 0; i < Payments.Count; i++)
                {
                    PaymentStep step = Payments[i];
                    if (step == null) continue;
                    decimal amt;
                    if (!decimal.TryParse(step.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out amt))
                        continue;
                    if (string.Equals(step.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                        card += amt;
                    else
                        cash += amt;
                }
                cash = decimal.Round(cash, 2, MidpointRounding.AwayFromZero);
                card = decimal.Round(card, 2, MidpointRounding.AwayFromZero);
            }

            /// <summary>
            /// ReadRecord already folds "needs_resume" and "unknown" into NeedsResume. This also
            /// checks the status string for a Record filled in some other way.
            /// </summary>
            public bool IsNeedsResume
            {
                get
                {
                    if (NeedsResume) return true;
                    return string.Equals(PaymentStatus, "needs_resume", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// A blank documentId writes nothing and leaves any earlier record as it is. Every plan row
        /// starts uncaptured, including cash rows. Example: payments CASH "10.50" and EFT_POS "5"
        /// give two plan rows, total "15.50" and status card_pending.
        /// </summary>
        public static void Begin(string documentId, string saleType, string completeJson)
        {
            if (string.IsNullOrWhiteSpace(documentId))
                return;
            JArray items = new JArray();
            JArray payments = new JArray();
            decimal total = 0;
            try
            {
                // A null argument becomes "", which fails to parse. The catch below then leaves
                // items and plan empty and total 0, and the record is still saved.
                JObject o = JObject.Parse(completeJson ?? "");
                JArray jitems = o["items"] as JArray;
                if (jitems != null) items = (JArray)jitems.DeepClone();
                JArray jpay = o["payments"] as JArray;
                if (jpay != null)
                {
                    for (int i = 0; i < jpay.Count; i++)
                    {
                        JObject p = jpay[i] as JObject;
                        if (p == null) continue;
                        string t = p.Value<string>("type");
                        string a = p.Value<string>("amount");
                        JObject row = new JObject();
                        row["type"] = t;
                        row["amount"] = a;
                        row["captured"] = false;
                        payments.Add(row);
                        decimal d;
                        if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            total += d;
                    }
                }
            }
            catch { }

            JObject rec = new JObject();
            // Each Begin gets a new saleId, even when it is called again for the same document.
            rec["saleId"] = Guid.NewGuid().ToString("N");
            rec["documentId"] = documentId.Trim();
            rec["saleType"] = saleType ?? "";
            rec["items"] = items;
            rec["paymentPlan"] = payments;
            // Stored as an invariant string with two decimals, the same form SumCashAndCard and
            // ReadRecord expect.
            rec["total"] = decimal.Round(total, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
            rec["completedEft"] = new JArray();
            rec["finalPutCompleted"] = false;
            // ContainsEft parses completeJson again on its own. Invalid JSON yields "none".
            rec["paymentStatus"] = ContainsEft(completeJson) ? "card_pending" : "none";
            rec["saleFingerprint"] = ComputeFingerprint(completeJson);
            rec["receiptNo"] = "";
            // Local time with no offset.
            rec["createdAt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            rec["completeJson"] = completeJson ?? "";
            Save(rec);
        }

        /// <summary>
        /// Does nothing when there is no readable file. Setting finalPutCompleted to false also
        /// reopens a closed record, so Load returns it again.
        /// </summary>
        public static void NoteNeedsResume()
        {
            lock (Sync)
            {
                JObject root = ReadRoot();
                if (root == null) return;
                root["needsResume"] = true;
                root["paymentStatus"] = "needs_resume";
                root["finalPutCompleted"] = false;
                Save(root);
            }
        }

        /// <summary>
        /// A blank status or receipt leaves the stored value unchanged. The close check compares
        /// the untrimmed argument, so a padded "completed" is stored trimmed but does not close the
        /// record. Other statuses leave needsResume and finalPutCompleted untouched.
        /// </summary>
        public static void NoteOutcome(string paymentStatus, string receiptNo)
        {
            lock (Sync)
            {
                JObject root = ReadRoot();
                if (root == null) return;
                if (!string.IsNullOrWhiteSpace(paymentStatus))
                    root["paymentStatus"] = paymentStatus.Trim();
                if (!string.IsNullOrWhiteSpace(receiptNo))
                    root["receiptNo"] = receiptNo.Trim();
                if (string.Equals(paymentStatus, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    root["needsResume"] = false;
                    root["finalPutCompleted"] = true;
                }
                Save(root);
            }
        }

        /// <summary>Compatibilità: chiude come completato.</summary>
        public static void NoteCompleted(string receiptNo)
        {
            NoteOutcome("completed", receiptNo);
        }

        /// <summary>
        /// ReadRecord treats the "unknown" status as needing a resume. Like NoteNeedsResume, this
        /// reopens a closed record.
        /// </summary>
        public static void NoteUnknown()
        {
            lock (Sync)
            {
                JObject root = ReadRoot();
                if (root == null) return;
                root["paymentStatus"] = "unknown";
                root["needsResume"] = true;
                root["finalPutCompleted"] = false;
                Save(root);
            }
        }

        /// <summary>
        /// Sets only the flag and works whether or not the record is closed. HasLocalSaleSaved
        /// reads the flag back.
        /// </summary>
        public static void NoteLocalSaleSaved()
        {
            lock (Sync)
            {
                JObject root = ReadRoot();
                if (root == null) return;
                root["localSaleSaved"] = true;
                Save(root);
            }
        }

        /// <summary>
        /// Passes includeClosed as true, so it returns records that Load hides. A missing
        /// documentId still yields null.
        /// </summary>
        public static Record Peek()
        {
            lock (Sync)
            {
                JObject root = ReadRoot();
                if (root == null) return null;
                return ReadRecord(root, true);
            }
        }

        /// <summary>
        /// When either fingerprint is blank, the stored flag alone decides, and it is already known
        /// to be true at that point. Otherwise both fingerprints must match exactly, which ties the
        /// flag to the same set of item lines.
        /// </summary>
        public static bool HasLocalSaleSaved(string completeJson)
        {
            Record r = Peek();
            if (r == null || !r.LocalSaleSaved) return false;
            if (string.IsNullOrWhiteSpace(completeJson) || string.IsNullOrWhiteSpace(r.SaleFingerprint))
                return r.LocalSaleSaved;
            string fp = ComputeFingerprint(completeJson);
            return !string.IsNullOrWhiteSpace(fp) && string.Equals(fp, r.SaleFingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Built from items only, so payment changes do not alter it. Sorting makes item order
        /// irrelevant. Example: items " Bread " 2.00 vat 4 and "Water" 1.50 vat 22 give
        /// "Bread|2.00|4;Water|1.50|22". No items, or invalid JSON, give "".
        /// </summary>
        public static string ComputeFingerprint(string completeJson)
        {
            try
            {
                JObject root = JObject.Parse(completeJson ?? "");
                JArray items = root["items"] as JArray;
                if (items == null || items.Count == 0)
                    return "";
                List<string> parts = new List<string>();
                for (int i = 0; i < items.Count; i++)
                {
                    JObject it = items[i] as JObject;
                    if (it == null) continue;
                    string name = (it.Value<string>("name") ?? "").Trim();
                    string amount = (it.Value<string>("amount") ?? "").Trim();
                    string vat = it["vatRate"] == null ? "" : Convert.ToString(it["vatRate"], CultureInfo.InvariantCulture);
                    // Items that are not JSON objects were skipped above. Name and amount are
                    // trimmed, while vatRate is converted with the invariant culture.
                    parts.Add(name + "|" + amount + "|" + vat);
                }
                parts.Sort(StringComparer.Ordinal);
                return string.Join(";", parts);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Compatibilità: true se il JSON ha almeno una riga EFT_POS.</summary>
        public static bool JsonHasEft(string completeJson)
        {
            return ContainsEft(completeJson);
        }

        /// <summary>True when the JSON has payment rows and every one of them is a cash row.</summary>
        public static bool JsonIsCashOnly(string completeJson)
        {
            try
            {
                JArray pay = JObject.Parse(completeJson ?? "")["payments"] as JArray;
                if (pay == null || pay.Count == 0)
                    return false;
                bool hasCash = false;
                for (int i = 0; i < pay.Count; i++)
                {
                    JObject p = pay[i] as JObject;
                    if (p == null)
                        return false;
                    string t = (p.Value<string>("type") ?? "").Trim();
                    if (string.Equals(t, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                        return false;
                    if (string.Equals(t, "CASH", StringComparison.OrdinalIgnoreCase))
                        hasCash = true;
                    else
                        return false;
                }
                return hasCash;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike JsonIsCashOnly, the type is not trimmed before comparing. One EFT_POS row is
        /// enough for true.
        /// </summary>
        private static bool ContainsEft(string completeJson)
        {
            try
            {
                JObject root = JObject.Parse(completeJson ?? "");
                JArray pay = root["payments"] as JArray;
                if (pay == null) return false;
                for (int i = 0; i < pay.Count; i++)
                {
                    JObject p = pay[i] as JObject;
                    if (p != null && string.Equals(p.Value<string>("type"), "EFT_POS", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Sets the bankId on every EFT row that has not been captured yet.</summary>
        public static void SetUncapturedEftBankId(int bankId)
        {
            if (bankId <= 0) return;
            lock (Sync)
            {
                JObject root = ReadRoot();
                if (root == null) return;
                JArray payments = root["paymentPlan"] as JArray;
                if (payments == null) return;
                bool changed = false;
                for (int i = 0; i < payments.Count; i++)
                {
                    JObject p = payments[i] as JObject;
                    if (p == null || !string.Equals(p.Value<string>("type"), "EFT_POS", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!(p.Value<bool?>("captured") ?? false))
                    {
                        p["bankId"] = bankId;
                        changed = true;
                    }
                }
                if (changed) Save(root);
            }
        }

        /// <summary>
        /// Marks the first uncaptured EFT_POS plan row as captured. If every EFT_POS row is already
        /// captured, and a transaction id was passed, it picks the last EFT_POS row that has no id
        /// yet. When no row qualifies, nothing is recorded at all.
        /// </summary>
        public static void MarkNextEft(string transactionId, string authorizationCode)
        {
            lock (Sync)
            {
                JObject root = ReadRoot();
                if (root == null) return;
                JArray plan = root["paymentPlan"] as JArray;
                JObject target = null;
                if (plan != null)
                {
                    for (int i = 0; i < plan.Count; i++)
                    {
                        JObject p = plan[i] as JObject;
                        if (p == null || !string.Equals(p.Value<string>("type"), "EFT_POS", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!(p.Value<bool?>("captured") ?? false))
                        {
                            target = p;
                            break;
                        }
                    }
                }
                // This fallback lets a late id attach to a row that was already captured. It still
                // appends another completedEft entry for that row below.
                if (target == null && plan != null)
                {
                    for (int pi = plan.Count - 1; pi >= 0; pi--)
                    {
                        JObject p = plan[pi] as JObject;
                        if (p == null || !string.Equals(p.Value<string>("type"), "EFT_POS", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (string.IsNullOrWhiteSpace(p.Value<string>("transactionId")) && !string.IsNullOrWhiteSpace(transactionId))
                        {
                            target = p;
                            break;
                        }
                    }
                }
                if (target == null) return;
                target["captured"] = true;
                if (!string.IsNullOrWhiteSpace(transactionId))
                    target["transactionId"] = transactionId.Trim();
                if (!string.IsNullOrWhiteSpace(authorizationCode))
                    target["authorizationCode"] = authorizationCode.Trim();
                // Each capture adds a completedEft row whose amount is copied from the chosen plan
                // row. HasCapturedCard and FirstTransactionId consult this list first.
                JArray completed = root["completedEft"] as JArray ?? new JArray();
                JObject row = new JObject();
                row["type"] = "EFT_POS";
                row["amount"] = target.Value<string>("amount");
                row["captured"] = true;
                if (!string.IsNullOrWhiteSpace(transactionId)) row["transactionId"] = transactionId.Trim();
                if (!string.IsNullOrWhiteSpace(authorizationCode)) row["authorizationCode"] = authorizationCode.Trim();
                completed.Add(row);
                root["completedEft"] = completed;
                // A capture reopens the record, so Load returns it again even if it had been
                // closed.
                root["finalPutCompleted"] = false;
                root["paymentStatus"] = "card_captured";
                if (!string.IsNullOrWhiteSpace(transactionId))
                    root["lastTransactionId"] = transactionId.Trim();
                Save(root);
            }
        }

        /// <summary>
        /// Passes includeClosed as false, so a closed record or a missing file both give null.
        /// </summary>
        public static Record Load()
        {
            lock (Sync)
            {
                JObject root = ReadRoot();
                return ReadRecord(root, false);
            }
        }

        /// <summary>
        /// Returns null when documentId is blank, whether or not closed records are included.
        /// NeedsResume is true for the stored flag or for a status of needs_resume or unknown.
        /// </summary>
        private static Record ReadRecord(JObject root, bool includeClosed)
        {
            if (root == null)
                return null;
            if (!includeClosed)
            {
                bool final = root.Value<bool?>("finalPutCompleted") ?? false;
                if (final)
                    return null;
            }
            string docId = root.Value<string>("documentId");
            if (string.IsNullOrWhiteSpace(docId))
                return null;

            Record r = new Record();
            r.SaleId = root.Value<string>("saleId") ?? "";
            r.DocumentId = docId.Trim();
            r.SaleType = root.Value<string>("saleType") ?? "";
            r.Total = root.Value<string>("total") ?? "";
            r.CompleteJson = root.Value<string>("completeJson") ?? "";
            r.SaleFingerprint = root.Value<string>("saleFingerprint") ?? "";
            r.PaymentStatus = root.Value<string>("paymentStatus") ?? "";
            r.ReceiptNo = root.Value<string>("receiptNo") ?? "";
            r.CreatedAt = root.Value<string>("createdAt") ?? "";
            r.NeedsResume = (root.Value<bool?>("needsResume") ?? false)
                || string.Equals(r.PaymentStatus, "needs_resume", StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.PaymentStatus, "unknown", StringComparison.OrdinalIgnoreCase);
            r.LocalSaleSaved = root.Value<bool?>("localSaleSaved") ?? false;
            r.FinalPutCompleted = root.Value<bool?>("finalPutCompleted") ?? false;
            r.Payments = ReadSteps(root["paymentPlan"] as JArray);
            r.CompletedEft = ReadSteps(root["completedEft"] as JArray);
            return r;
        }

        /// <summary>
        /// Does not remove the file. It closes the record with status completed, but unlike
        /// NoteOutcome it leaves the needsResume flag as stored.
        /// </summary>
        public static void Delete()
        {
            MarkClosed("completed");
        }

        /// <summary>
        /// Calls WriteAtomic directly because the lock is already held. Any read or write error is
        /// swallowed here, while other writers let Save exceptions reach their callers.
        /// </summary>
        public static void MarkClosed(string paymentStatus)
        {
            lock (Sync)
            {
                try
                {
                    JObject root = ReadRoot();
                    if (root != null)
                    {
                        root["finalPutCompleted"] = true;
                        if (!string.IsNullOrWhiteSpace(paymentStatus))
                            root["paymentStatus"] = paymentStatus.Trim();
                        WriteAtomic(root);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Rows that are not JSON objects are dropped. For bankId, 7 or "7" give 7, while 0, -3,
        /// "x" or null give null.
        /// </summary>
        private static List<PaymentStep> ReadSteps(JArray array)
        {
            List<PaymentStep> list = new List<PaymentStep>();
            if (array == null) return list;
            for (int i = 0; i < array.Count; i++)
            {
                JObject o = array[i] as JObject;
                if (o == null) continue;
                int? bankId = null;
                JToken bankToken = o["bankId"];
                if (bankToken != null && bankToken.Type != JTokenType.Null)
                {
                    int parsed;
                    if (int.TryParse(Convert.ToString(bankToken, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0)
                        bankId = parsed;
                }
                list.Add(new PaymentStep
                {
                    Type = o.Value<string>("type"),
                    Amount = o.Value<string>("amount"),
                    Captured = o.Value<bool?>("captured") ?? false,
                    TransactionId = o.Value<string>("transactionId"),
                    AuthorizationCode = o.Value<string>("authorizationCode"),
                    BankId = bankId
                });
            }
            return list;
        }

        /// <summary>
        /// Any IO or parse error returns null, so a corrupt file looks like no record. The next
        /// Begin then overwrites it.
        /// </summary>
        private static JObject ReadRoot()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;
                string json = File.ReadAllText(FilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                    return null;
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        private static void Save(JObject root)
        {
            lock (Sync)
            {
                WriteAtomic(root);
            }
        }

        /// <summary>
        /// The whole object is written without a BOM to a ".tmp" file beside the target. That file
        /// then replaces the old one, so a failure while writing leaves the previous file in place.
        /// </summary>
        private static void WriteAtomic(JObject root)
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, root.ToString(Formatting.None), new UTF8Encoding(false));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
