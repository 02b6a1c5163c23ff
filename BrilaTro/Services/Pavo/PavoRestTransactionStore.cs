/*
 * Keeps the current device transaction record in a JSON file in the data directory, and converts a
 * receipt into the sale structure the device expects. The store holds the last loaded or saved
 * record in memory under one lock. Save writes to a temporary file and swaps it in, falling back
 * to a direct write. MapReceipt normalises the payment type, maps each line through MapItem and
 * derives the receipt total. It then builds one payment per positive channel for split payments,
 * or a single payment otherwise, and resolves each payment's mediator from settings, the device's
 * mediator list or fixed defaults. The first error stops mapping and is returned on the result
 * rather than thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// Aktif PAVO işlem kaydı — pavo-txn.json.
    /// </summary>
    internal static class PavoRestTransactionStore
    {
        /// <summary>
        /// Phase values stored in a record's Phase field; within this class only IDLE is assigned,
        /// for missing or cleared records.
        /// </summary>
        public const string PhaseIdle = "IDLE";
        public const string PhaseSent = "SENT";
        public const string PhaseStarted = "STARTED";
        public const string PhasePayment = "PAYMENT";
        public const string PhaseFinalizing = "FINALIZING";
        public const string PhaseSuccess = "SUCCESS";
        public const string PhaseFailed = "FAILED";
        public const string PhaseUnknown = "UNKNOWN";
        public const string PhaseCancelled = "CANCELLED";

        private static readonly object Sync = new object();
        /// <summary>
        /// Replaced on every Load and Save and guarded by Sync.
        /// </summary>
        private static PavoTxnRecord _current;

        public static string StorePath { get { return Path.Combine(PavoDataPaths.DataDirectory, "pavo-txn.json"); } }

        public static PavoTxnRecord Load()
        {
            lock (Sync)
            {
                // A missing, empty or unreadable file produces a fresh IDLE record, so Load never
                // returns null.
                PavoTxnRecord rec = LoadUnlocked();
                if (rec == null) rec = new PavoTxnRecord { Phase = PhaseIdle };
                _current = rec;
                return _current;
            }
        }

        public static void Save(PavoTxnRecord record)
        {
            lock (Sync)
            {
                if (record == null) record = new PavoTxnRecord { Phase = PhaseIdle };
                _current = record;
                // The timestamp is written onto the caller's own object, in round-trip format and
                // local time, before serialising.
                _current.UpdatedAt = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                try
                {
                    PavoDataPaths.EnsureDataDirectory();
                    var ser = new JavaScriptSerializer();
                    // Writing a side file first means an interrupted write leaves the previous
                    // JSON in place. File.Replace is used when the target exists because File.Move
                    // cannot overwrite an existing destination.
                    string tmp = StorePath + ".tmp";
                    File.WriteAllText(tmp, ser.Serialize(_current), new UTF8Encoding(false));
                    if (File.Exists(StorePath))
                        File.Replace(tmp, StorePath, null);
                    else
                        File.Move(tmp, StorePath);
                }
                catch
                {
                    // Replace başarısız → doğrudan diske yaz
                    try
                    {
                        // Reached when the temp write or the swap fails; the record is then
                        // written straight to the store path. A second failure is swallowed, so
                        // Save does not throw on I/O errors, and the file may still hold the older
                        // state.
                        var ser = new JavaScriptSerializer();
                        File.WriteAllText(StorePath, ser.Serialize(_current), new UTF8Encoding(false));
                    }
                    catch { }
                }
            }
        }

        public static void Clear()
        {
            // Clearing saves a new IDLE record, so the file is overwritten rather than deleted.
            Save(new PavoTxnRecord { Phase = PhaseIdle });
        }

        private static PavoTxnRecord LoadUnlocked()
        {
            // Called only from Load with Sync held. Any read or deserialisation error is treated
            // as having no record.
            try
            {
                if (!File.Exists(StorePath)) return null;
                string raw = File.ReadAllText(StorePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(raw)) return null;
                var ser = new JavaScriptSerializer();
                return ser.Deserialize<PavoTxnRecord>(raw);
            }
            catch { return null; }
        }
    }

    /// <summary>Satış verisini PAVO REST satış şemasına eşler.</summary>
    internal static class PavoRestSaleMapper
    {
        public const string RefererApp = "OKCWebSocket";

        public static string RefererAppVersion
        {
            get
            {
                try
                {
                    // Reports the executing assembly's version, with a fixed string when the
                    // version cannot be read.
                    var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    if (v != null) return v.ToString();
                }
                catch { }
                return "1.0.0";
            }
        }

        /// <summary>Ödeme tipi aliaslarını tek canonical ödeme koduna çevirir.</summary>
        public static string NormalizeOdeme(string raw)
        {
            // Rules are checked in order, so input matching several rules takes the first one; for
            // example, "KREDI_PARCALI" contains KREDI and becomes KREDI_KARTI. Unknown non-blank
            // values pass through trimmed and uppercased, and blank or null input becomes NAKIT.
            string u = (raw ?? "").Trim().ToUpperInvariant();
            if (u == "KREDI_KARTI" || u == "KART" || u == "CARD" || u == "CREDIT_CARD"
                || u == "CREDITCARD" || u.IndexOf("KREDI", StringComparison.Ordinal) >= 0)
                return "KREDI_KARTI";
            if (u == "YEMEK_KARTI" || u == "MEALCARD" || u == "MEAL_CARD"
                || u.IndexOf("YEMEK", StringComparison.Ordinal) >= 0)
                return "YEMEK_KARTI";
            if (u == "PARCALI" || u.IndexOf("PARCA", StringComparison.Ordinal) >= 0
                || u.IndexOf("PARÇA", StringComparison.Ordinal) >= 0)
                return "PARCALI";
            if (u == "NAKIT" || u == "CASH")
                return "NAKIT";
            if (!string.IsNullOrWhiteSpace(raw))
                return raw.Trim().ToUpperInvariant();
            return "NAKIT";
        }

        /// <summary>
        /// Errors are reported through ms.Error, and the partly filled sale is returned as it
        /// stands. SaleFingerprint is set only when no error occurred.
        /// </summary>
        public static PavoMappedSale MapReceipt(PavoReceiptJson receipt, PavoRestIniSettings cfg, System.Collections.Generic.IList<PavoMediatorItem> mediators)
        {
            var ms = new PavoMappedSale { Items = new System.Collections.Generic.List<PavoMappedItem>(), Payments = new System.Collections.Generic.List<PavoMappedPayment>() };
            if (receipt == null) { ms.Error = "Satış verisi yok."; return ms; }

            ms.SiparisId = (receipt.siparisId ?? "").Trim();
            // The request id falls back from fiscalRequestId to requestId, then siparisId, then a
            // new GUID. It also serves as the order number, so a receipt with none of these ids
            // gets a different id on every mapping.
            ms.FiscalRequestId = FirstNonEmpty(receipt.fiscalRequestId, receipt.requestId, receipt.siparisId);
            if (string.IsNullOrWhiteSpace(ms.FiscalRequestId)) ms.FiscalRequestId = Guid.NewGuid().ToString("N");
            ms.OrderNo = ms.FiscalRequestId;
            // odemeTipi takes precedence whenever it is non-null, so an empty string still wins
            // over islemTuru and then normalises to NAKIT.
            ms.OdemeTipi = NormalizeOdeme(receipt.odemeTipi ?? receipt.islemTuru);

            // satirlar is used when present, otherwise items. Null entries are skipped, and the
            // first line that fails to map aborts the whole sale.
            var lines = receipt.satirlar ?? receipt.items;
            bool allMapped = true;
            if (lines != null)
            {
                foreach (var line in lines)
                {
                    if (line == null) continue;
                    string lineErr;
                    var mapped = MapItem(line, cfg, out lineErr);
                    if (mapped == null) { ms.Error = lineErr; return ms; }
                    if (string.IsNullOrWhiteSpace(mapped.TaxGroupCode)) allMapped = false;
                    ms.Items.Add(mapped);
                }
            }

            // True only when there is at least one item and every item received a tax group code,
            // so an empty line list gives false.
            ms.ItemsHaveTaxGroups = ms.Items.Count > 0 && allMapped;

            decimal nakitTotal = ParseMoney(receipt.nakitToplam);
            decimal kartTotal = ParseMoney(receipt.kartToplam);
            decimal yemekTotal = ParseMoney(receipt.yemekToplam);
            decimal receiptTotal = ParseMoney(receipt.toplamTutar);
            // The total comes from toplamTutar, then toplam, then the sum of the mapped line
            // totals; each fallback is tried only when the previous value is zero or negative.
            if (receiptTotal <= 0m) receiptTotal = ParseMoney(receipt.toplam);
            if (receiptTotal <= 0m)
            {
                decimal sum = 0m;
                foreach (var it in ms.Items) sum += it.Total;
                receiptTotal = sum;
            }

            int positiveChannels = 0;
            if (nakitTotal > 0m) positiveChannels++;
            if (kartTotal > 0m) positiveChannels++;
            if (yemekTotal > 0m) positiveChannels++;

            // A sale counts as split when its type says so or when more than one channel amount is
            // positive. For example, type KREDI_KARTI with kartToplam 50 and nakitToplam 30 is
            // treated as split.
            ms.IsPartial = ms.OdemeTipi == "PARCALI" || positiveChannels > 1;

            if (ms.IsPartial)
            {
                // Parçalı ödeme: ödeme satırları ürün satırlarından DEĞİL,
                // nakitToplam / kartToplam / yemekToplam alanlarından üretilir.
                if (kartTotal > 0m)
                {
                    // Payments are always added in a fixed order (credit card, then meal card,
                    // then cash), whatever the input order, and any mediator error aborts the
                    // sale.
                    var pay = BuildPayment("KREDI_KARTI", kartTotal, cfg, mediators);
                    if (!string.IsNullOrEmpty(pay.Error)) { ms.Error = pay.Error; return ms; }
                    ms.Payments.Add(pay.Payment);
                }
                if (yemekTotal > 0m)
                {
                    var pay = BuildPayment("YEMEK_KARTI", yemekTotal, cfg, mediators);
                    if (!string.IsNullOrEmpty(pay.Error)) { ms.Error = pay.Error; return ms; }
                    ms.Payments.Add(pay.Payment);
                }
                if (nakitTotal > 0m)
                {
                    var pay = BuildPayment("NAKIT", nakitTotal, cfg, mediators);
                    if (!string.IsNullOrEmpty(pay.Error)) { ms.Error = pay.Error; return ms; }
                    ms.Payments.Add(pay.Payment);
                }

                if (ms.Payments.Count == 0)
                {
                    ms.Error = "Parçalı ödeme tutarları yok (nakitToplam / kartToplam / yemekToplam).";
                    return ms;
                }

                decimal payTotal = 0m;
                foreach (var pay in ms.Payments) payTotal += pay.Amount;

                // A split is rejected when its payments differ from a positive receipt total by
                // more than one cent. For example, 50.00 + 30.00 against a total of 80.02 fails,
                // while against 80.01 it passes.
                if (receiptTotal > 0m && Math.Abs(payTotal - receiptTotal) > 0.01m)
                {
                    ms.Error = "Parçalı ödeme toplamı satış tutarına eşit değil. Ödeme="
                        + payTotal.ToString("0.00", CultureInfo.InvariantCulture)
                        + " Satış=" + receiptTotal.ToString("0.00", CultureInfo.InvariantCulture);
                    return ms;
                }
                // At least one positive payment exists here, so payTotal is positive and becomes
                // the sale total.
                ms.Total = payTotal > 0m ? payTotal : receiptTotal;
            }
            else
            {
                string kind = ms.OdemeTipi;
                if (string.IsNullOrWhiteSpace(kind) || kind == "PARCALI")
                {
                    if (yemekTotal > 0m) kind = "YEMEK_KARTI";
                    else if (kartTotal > 0m) kind = "KREDI_KARTI";
                    else kind = "NAKIT";
                    ms.OdemeTipi = kind;
                }

                // The single payment uses the channel amount matching the type when it is
                // positive, otherwise the receipt total; for example, NAKIT with nakitToplam 0 and
                // toplamTutar 120 pays 120. An unrecognised type keeps the receipt total and then
                // fails in BuildPayment because no mediator resolves.
                decimal payAmount = receiptTotal;
                if (kind == "NAKIT" && nakitTotal > 0m) payAmount = nakitTotal;
                else if (kind == "KREDI_KARTI" && kartTotal > 0m) payAmount = kartTotal;
                else if (kind == "YEMEK_KARTI" && yemekTotal > 0m) payAmount = yemekTotal;

                if (payAmount <= 0m) { ms.Error = "Satış tutarı geçersiz."; return ms; }

                var pay = BuildPayment(kind, payAmount, cfg, mediators);
                if (!string.IsNullOrEmpty(pay.Error)) { ms.Error = pay.Error; return ms; }
                ms.Payments.Add(pay.Payment);
                ms.Total = payAmount;
            }

            if (ms.Total <= 0m) ms.Error = "Satış tutarı geçersiz.";
            if (string.IsNullOrWhiteSpace(ms.Error))
                ms.SaleFingerprint = PavoSaleGuard.FromMapped(ms);
            return ms;
        }

        private static PavoMappedItem MapItem(PavoReceiptItem line, PavoRestIniSettings cfg, out string error)
        {
            // Quantity defaults to 1, and a missing unit price or total is derived from the other.
            // Returns null with an error when the total cannot be made positive or the VAT rate
            // cannot be parsed or mapped.
            error = null;
            string name = Convert.ToString(line.urunAdi ?? "").Trim();
            if (string.IsNullOrEmpty(name)) name = "Ürün";
            decimal qty = ParseMoney(line.miktar);
            if (qty <= 0m) qty = 1m;
            decimal unit = ParseMoney(line.fiyat);
            decimal lineTotal = ParseMoney(line.toplam);
            // For example, unit 12.50 and quantity 3 with no total give 37.50, and a total of 10
            // with quantity 3 and no unit price gives a unit price of 3.33.
            if (lineTotal <= 0m) lineTotal = decimal.Round(unit * qty, 2, MidpointRounding.AwayFromZero);
            if (unit <= 0m && qty > 0m && lineTotal > 0m)
                unit = decimal.Round(lineTotal / qty, 2, MidpointRounding.AwayFromZero);
            if (lineTotal <= 0m)
            {
                error = "PAVO satır tutarı geçersiz.";
                return null;
            }

            // An explicit tax group code on the line bypasses VAT parsing entirely, and VatRate is
            // then recorded as 0.
            string groupCode = line.pavoTaxGroupCode == null ? "" : line.pavoTaxGroupCode.Trim();
            if (groupCode.Length > 0)
            {
                return new PavoMappedItem
                {
                    Name = name,
                    Barcode = FirstNonEmpty(line.barkod, line.barcode),
                    Quantity = qty,
                    UnitPrice = unit,
                    Gross = lineTotal,
                    Total = lineTotal,
                    VatRate = 0,
                    TaxGroupCode = groupCode,
                    UnitCode = "KGM"
                };
            }

            int vat = 0;
            // kdvOrani is preferred over kdv. A missing value means VAT 0, while a value that is
            // present but unparsable or outside 0 to 100 is an error.
            object v = line.kdvOrani ?? line.kdv;
            if (v != null && !TryParseVat(v, out vat))
            {
                error = "PAVO KDV oranı geçersiz.";
                return null;
            }

            string mapped;
            // The settings mapping is tried first; when it fails or is blank, only rates 1, 10 and
            // 20 get a built-in code.
            if (!PavoRestIniSettings.TryMapTaxGroup(cfg, vat, out mapped) || string.IsNullOrWhiteSpace(mapped))
            {
                // Eşleme boş dönerse varsayılan grup kodu.
                if (vat == 1) mapped = "KDV1";
                else if (vat == 10) mapped = "KDV10";
                else if (vat == 20) mapped = "KDV20";
            }

            // Rate 0 with no mapping is allowed and leaves the item without a tax group, which
            // makes ItemsHaveTaxGroups false. Any other unmapped rate is an error; for example, 8
            // with no setting fails.
            if (string.IsNullOrWhiteSpace(mapped) && vat > 0)
            {
                error = "PAVO KDV TaxGroupCode eşlenemedi: %" + vat.ToString(CultureInfo.InvariantCulture);
                return null;
            }

            return new PavoMappedItem
            {
                Name = name,
                Barcode = FirstNonEmpty(line.barkod, line.barcode),
                Quantity = qty,
                UnitPrice = unit,
                Gross = lineTotal,
                Total = lineTotal,
                VatRate = vat,
                TaxGroupCode = mapped,
                UnitCode = "KGM"
            };
        }

        private static PaymentBuild BuildPayment(string kind, decimal amount, PavoRestIniSettings cfg, System.Collections.Generic.IList<PavoMediatorItem> mediators)
        {
            var b = new PaymentBuild();
            // A blank id occurs only for kinds other than NAKIT, KREDI_KARTI and YEMEK_KARTI,
            // because those three always resolve to a configured or default id. IsCard is set for
            // both card kinds.
            string mediatorId = ResolveMediator(kind, cfg, mediators);
            if (string.IsNullOrWhiteSpace(mediatorId))
            {
                if (kind == "YEMEK_KARTI")
                    b.Error = "PAVO yemek kartı ödeme aracı tanımlı değil. CommConfig [PAVO] MEDIATOR_YEMEK_KARTI alanına cihazdan alınan mediator ID yazılmalı.";
                else
                    b.Error = "PAVO ödeme aracı eşlenmemiş: " + kind + ".";
                return b;
            }
            b.Payment = new PavoMappedPayment { Kind = kind, MediatorId = mediatorId, Amount = amount, IsCard = (kind == "KREDI_KARTI" || kind == "YEMEK_KARTI") };
            return b;
        }

        public static string ResolveMediator(string kind, PavoRestIniSettings cfg, System.Collections.Generic.IList<PavoMediatorItem> mediators)
        {
            // The setting for the kind takes precedence, then the fixed defaults "1" for NAKIT and
            // "2" for KREDI_KARTI. For YEMEK_KARTI, the first listed mediator with an Id whose
            // name is recognised as meal or whose PaymentTypeId is "3" is used, falling back to
            // "3". Any other kind returns null.
            string cfgValue = null;
            if (kind == "NAKIT") cfgValue = cfg == null ? null : cfg.MediatorNakit;
            else if (kind == "KREDI_KARTI") cfgValue = cfg == null ? null : cfg.MediatorKrediKarti;
            else if (kind == "YEMEK_KARTI") cfgValue = cfg == null ? null : cfg.MediatorYemekKarti;

            if (!string.IsNullOrWhiteSpace(cfgValue)) return cfgValue.Trim();

            if (kind == "NAKIT") return "1";
            if (kind == "KREDI_KARTI") return "2";
            if (kind == "YEMEK_KARTI")
            {
                if (mediators != null)
                {
                    for (int i = 0; i < mediators.Count; i++)
                    {
                        var m = mediators[i];
                        if (m == null || string.IsNullOrWhiteSpace(m.Id)) continue;
                        if (PavoManualTestPlan.IsMealMediatorName(m.Name) || m.PaymentTypeId == "3") return m.Id.Trim();
                    }
                }
                return "3";
            }
            return null;
        }

        public static object MediatorJsonValue(string id)
        {
            int n;
            // Numeric ids become JSON numbers and other ids stay strings; for example, "2" becomes
            // 2 while "A7" stays text.
            if (int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return id;
        }

        public static System.Collections.Generic.Dictionary<string, object> MapSaleItem(PavoMappedItem item)
        {
            var dict = new System.Collections.Generic.Dictionary<string, object>
            {
                { "Name", item.Name ?? "Ürün" },
                { "IsGeneric", false },
                { "UnitCode", string.IsNullOrWhiteSpace(item.UnitCode) ? "KGM" : item.UnitCode },
                { "ItemQuantity", item.Quantity },
                { "UnitPriceAmount", item.UnitPrice },
                { "GrossPriceAmount", item.Gross },
                { "TotalPriceAmount", item.Total }
            };
            // TaxGroupCode and Barcode are added only when non-blank, so the request carries no
            // empty values for them; UnitCode falls back to KGM.
            if (!string.IsNullOrWhiteSpace(item.TaxGroupCode)) dict["TaxGroupCode"] = item.TaxGroupCode;
            if (!string.IsNullOrWhiteSpace(item.Barcode)) dict["Barcode"] = item.Barcode;
            return dict;
        }

        private static bool TryParseVat(object value, out int vat)
        {
            vat = 0;
            decimal d;
            if (!PavoRestJson.TryToDecimal(value, out d)) return false;
            // Rounds half away from zero, so 17.5 becomes 18, and results outside 0 to 100 are
            // rejected.
            vat = (int)Math.Round(d, 0, MidpointRounding.AwayFromZero);
            if (vat < 0 || vat > 100) return false;
            return true;
        }

        public static decimal ParseMoney(object value)
        {
            decimal d;
            // Missing or unparsable values count as zero, which the callers treat as a value that
            // was not given.
            if (!PavoRestJson.TryToDecimal(value, out d)) return 0m;
            return d;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return null;
            foreach (var v in values)
            {
                // Returns the first non-blank value, trimmed, or null when there is none.
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
            return null;
        }

        private struct PaymentBuild
        {
            public PavoMappedPayment Payment;
            public string Error;
        }
    }
}
