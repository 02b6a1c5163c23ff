/*
 * Turns a saved meal-voucher sale and the backend's document decision into a neutral operator
 * slip, then writes the slip's outcome back to the local sales table once. Evaluate picks a slip
 * kind. Title and Body render text for that kind from a context that carries the organization, the
 * amount and the route. FormatDocument supplies the receipt and document summary shared by the
 * success and uncertain bodies. PersistRouteOnce and PersistDocument update the LocalSales row
 * matching the local sale id, and they fill only columns that are still blank, so later calls keep
 * the first recorded result.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Hugin yemek çeki backend zarf kararından genel, nötr slip üretir.
    /// Warning/Code gösterilmez; status diagnostic alanına bir kez yazılır.
    /// </summary>
    internal static class HuginMealVoucherInfoSlip
    {
        /// <summary>
        /// Status strings written to the slip status column through PersistOnce or PersistDocument.
        /// PersistDocument lets a new status replace a stored one only when the stored value is
        /// blank, Pending or NotPrinted, so those two are provisional and the others stick once
        /// written.
        /// </summary>
        public const string StatusPrinted = "Printed";
        public const string StatusCreated = "Created";
        public const string StatusNotPrinted = "NotPrinted";
        public const string StatusPending = "Pending";
        public const string StatusUnknown = "Unknown";
        public const string StatusFailed = "Failed";

        /// <summary>
        /// Bilinçli, nötr sonuç bilgi slip'ini üretir.
        /// Mali belge = CHARGE_ACCOUNT başarısı; backend warning alanları bu seçiciye girmez.
        /// Slip route karışıksa veya belge yoksa başarı göstermez.
        /// </summary>
        public static HuginMealSlipKind Evaluate(bool saleSaved, HuginMealDocumentDecision route)
        {
            // Checks run in priority order: an unsaved sale is Failed whatever the route says, and
            // Uncertain outranks an API success, so a route with both flags set yields Uncertain.
            if (!saleSaved)
                return HuginMealSlipKind.Failed;
            if (route != null && route.Uncertain)
                return HuginMealSlipKind.Uncertain;
            if (route != null && route.ApiSuccess)
                return HuginMealSlipKind.Success;
            if (route != null && route.HasExistingFiscal)
                return HuginMealSlipKind.Success;
            // With no route decision at all the sale counts as Success. A non-null route that is
            // neither uncertain, successful nor backed by an existing fiscal document falls
            // through to Partial.
            if (route == null)
                return HuginMealSlipKind.Success;
            return HuginMealSlipKind.Partial;
        }

        /// <summary>Operatöre gösterilen nötr slip açıklaması.</summary>
        public static string BuildDescription(string organizationName)
        {
            // Null and whitespace-only names both collapse to the generic text. A name like "ABC "
            // is trimmed and prefixed with one space, giving "ABC Yemek Çeki Tahsilatı".
            string o = (organizationName ?? string.Empty).Trim();
            if (o.Length == 0)
                return "Yemek Çeki Tahsilatı";
            return o + " Yemek Çeki Tahsilatı";
        }

        public static string Title(HuginMealSlipKind kind)
        {
            // Without a context the Success title is always the generic one, since the longer
            // variant needs ctx.Route.
            return Title(kind, null);
        }

        public static string Title(HuginMealSlipKind kind, HuginMealSlipContext ctx)
        {
            switch (kind)
            {
                // Success has two titles. The longer one appears only when the route reports an
                // API success; a Success reached through an existing fiscal document or a null
                // route gets the generic title.
                case HuginMealSlipKind.Success:
                    // Genel kullanıcı mesajı: belge adı gösterme (nötr slip).
                    if (ctx != null && ctx.Route != null && ctx.Route.ApiSuccess)
                        return "Satış Kaydedildi – Hugin Fişi Oluşturuldu";
                    return "Yemek Çeki Tahsilatı Kaydedildi";
                case HuginMealSlipKind.Uncertain:
                    return "Satış Kaydedildi – Sonuç Belirsiz";
                case HuginMealSlipKind.Failed:
                    return "Satış kaydedilemedi";
                // Partial and any value not listed here share the not-created title.
                default:
                    return "Satış Kaydedildi – Hugin Fişi Oluşturulamadı";
            }
        }

        /// <summary>
        /// Belge tipine göre gövde.
        /// </summary>
        public static string Body(HuginMealSlipKind kind, HuginMealSlipContext ctx)
        {
            // A null context still renders: the organization falls back to the generic description
            // and the amount to zero.
            string org = ctx != null ? ctx.OrganizationName : null;
            decimal amount = ctx != null ? ctx.MealAmount : 0m;
            string description = BuildDescription(org);
            // Formatted with Turkish culture, so 1234.5 becomes "1.234,50 TL".
            string amountText = amount.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";
            var route = ctx != null ? ctx.Route : null;

            switch (kind)
            {
                case HuginMealSlipKind.Success:
                    return description + "\r\n" + amountText + "\r\n\r\n"
                        + FormatDocument(route)
                        + "\r\nHugin status SUCCESS belge oluşturma yanıtıdır. Fiziksel baskı ayrıca doğrulanmadı.";
                case HuginMealSlipKind.Partial:
                    // The route's own reason is preferred when it has text; otherwise a default
                    // sentence is used. The uncertain and failed branches repeat the same
                    // fallback.
                    string reason = route != null && !string.IsNullOrWhiteSpace(route.Reason)
                        ? route.Reason
                        : "Hugin belgesi oluşturulmadı.";
                    return description + "\r\n" + amountText + "\r\n\r\n" + reason
                        + "\r\n\r\nSatış bir kez kaydedildi. Yeni belge otomatik tekrarlanmayacak.";
                case HuginMealSlipKind.Uncertain:
                    string uncertainReason = route != null && !string.IsNullOrWhiteSpace(route.Reason)
                        ? route.Reason
                        : "Hugin sonucu doğrulanamadı.";
                    return description + "\r\n" + amountText + "\r\n\r\n" + FormatDocument(route)
                        + "\r\n" + uncertainReason + " Yeni mali belge başlatılmadı.";
                // Failed and any unlisted kind omit the description and amount; a non-blank reason
                // is followed by a blank line before the fixed message.
                default:
                    string failReason = route != null && !string.IsNullOrWhiteSpace(route.Reason)
                        ? route.Reason + "\r\n\r\n"
                        : "";
                    return failReason + "Satış kaydedilmedi. Hugin belgesi başarılı olmadan yemek kartı tahsilatı yazılmaz.";
            }
        }

        /// <summary>Yöneticiye gösterilen belge özeti.</summary>
        private static string FormatDocument(HuginMealDocumentDecision route)
        {
            // Each field falls back to "yok" when the route is null or the value is blank, so the
            // summary always has three lines. Only the ChargeAccount kind gets a named label.
            string receipt = route != null && !string.IsNullOrWhiteSpace(route.ReceiptNo)
                ? route.ReceiptNo.Trim() : "yok";
            string doc = route != null && !string.IsNullOrWhiteSpace(route.DocumentId)
                ? route.DocumentId.Trim() : "yok";
            string kind = route != null &&
                route.Kind == HuginMealDocumentKind.ChargeAccount
                ? "CHARGE_ACCOUNT" : "yok";
            return "Belge: " + kind + "\r\nFiş no: " + receipt + "\r\nBelge no: " + doc;
        }

        /// <summary>
        /// Writes the kind name only while the row's route column is null or blank, so repeated
        /// calls keep the first route. A blank id returns without opening the database, and an id
        /// with no row updates nothing.
        /// </summary>
        public static void PersistRouteOnce(string localSaleId, HuginMealDocumentKind kind)
        {
            if (string.IsNullOrWhiteSpace(localSaleId)) return;
            // Any exception from opening the database or running the update is swallowed, so a
            // failed write leaves the column unchanged and the caller carries on without notice.
            try
            {
                using (SqliteConnection db = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand up = db.CreateCommand())
                {
                    up.CommandText = @"
UPDATE LocalSales
SET HuginMealDocumentRoute = @Route
WHERE LocalSaleId = @LocalSaleId
  AND (HuginMealDocumentRoute IS NULL OR length(trim(HuginMealDocumentRoute)) = 0);";
                    up.Parameters.AddWithValue("@Route", kind.ToString());
                    up.Parameters.AddWithValue("@LocalSaleId", localSaleId.Trim());
                    up.ExecuteNonQuery();
                }
            }
            catch
            {
                // Route persist başarısızlığı kullanıcıyı paniğe sürüklemez.
            }
        }

        public static void PersistOnce(string localSaleId, string status)
        {
            // Records only the status. The null receipt and document numbers become DBNull, which
            // the update writes only into columns that are already blank.
            PersistDocument(localSaleId, status, null, null);
        }

        /// <summary>
        /// İlk slip sonucunda fiş no, belge no ve status. Sonraki yazımlar tekrar üretmez.
        /// </summary>
        public static void PersistDocument(
            string localSaleId,
            string status,
            string receiptNo,
            string documentId)
        {
            if (string.IsNullOrWhiteSpace(localSaleId)) return;
            try
            {
                using (SqliteConnection db = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand up = db.CreateCommand())
                {
                    // Each column is decided on its own. Status may be replaced while it is blank,
                    // Pending or NotPrinted, and COALESCE keeps the old status when @Status is
                    // NULL; receipt and document numbers are written only while blank. For
                    // example, a row holding Pending and receipt 42, called with Printed, 99 and
                    // D1, ends as Printed, 42, D1.
                    up.CommandText = @"
UPDATE LocalSales
SET HuginMealSlipStatus = CASE
        WHEN HuginMealSlipStatus IS NULL OR length(trim(HuginMealSlipStatus)) = 0
             OR HuginMealSlipStatus IN ('Pending','NotPrinted')
        THEN COALESCE(@Status, HuginMealSlipStatus)
        ELSE HuginMealSlipStatus
    END,
    HuginFiscalReceiptNo = CASE
        WHEN HuginFiscalReceiptNo IS NULL OR length(trim(HuginFiscalReceiptNo)) = 0
        THEN @ReceiptNo
        ELSE HuginFiscalReceiptNo
    END,
    HuginFiscalDocumentId = CASE
        WHEN HuginFiscalDocumentId IS NULL OR length(trim(HuginFiscalDocumentId)) = 0
        THEN @DocumentId
        ELSE HuginFiscalDocumentId
    END
WHERE LocalSaleId = @LocalSaleId;";
                    up.Parameters.AddWithValue("@LocalSaleId", localSaleId.Trim());
                    // Blank inputs go in as DBNull rather than empty strings so the COALESCE and
                    // blank checks treat them as absent; non-blank values are trimmed.
                    up.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(status)
                        ? (object)DBNull.Value : status.Trim());
                    up.Parameters.AddWithValue("@ReceiptNo", string.IsNullOrWhiteSpace(receiptNo)
                        ? (object)DBNull.Value : receiptNo.Trim());
                    up.Parameters.AddWithValue("@DocumentId", string.IsNullOrWhiteSpace(documentId)
                        ? (object)DBNull.Value : documentId.Trim());
                    up.ExecuteNonQuery();
                }
            }
            catch
            {
                // Slip başarılı olsa bile status persist başarısızlığı kullanıcıyı paniğe sürüklemez.
            }
        }
    }
}
