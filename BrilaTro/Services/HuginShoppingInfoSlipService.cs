/*
 * Reports that the meal voucher customer slip cannot be printed on Hugin. TryPrint loads the sale
 * and returns Printed when the stored status is already Printed or Created. Otherwise it stores
 * NotPrinted once and logs a BLOCKED entry. CanPrintOnHugin and BlockingReason give callers the
 * same verdict without loading a sale.
 */
using System;
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>
    /// Yemek çeki müşteri fişi: CUSTOM belge etiketi basılabilir biçimde belgelenmemiştir.
    /// Mali tutar için SALE + VOUCHER akışı kullanılır.
    /// </summary>
    internal static class HuginShoppingInfoSlipService
    {
        public const bool CanPrintOnHugin = false;

        public const string BlockingReason =
            "Hugin PC-Link CUSTOM isteği yalnızca {\"docCategory\":\"CUSTOM\"} olarak belgelidir. "
            + "Ürün satırı, tutar ve serbest metin alanı yayınlanmamıştır. "
            + "Cihaz bu gövdeyi ERR_DATA_CORRUPT ile reddeder. "
            + "SALE+VOUCHER mali belgedir; bilgi fişi yerine kullanılmaz.";

        public static bool AlreadyPrinted(string status)
        {
            return string.Equals(status, "Printed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "Created", StringComparison.OrdinalIgnoreCase);
        }

        public static PrintResult TryPrint(string localSaleId)
        {
            // Blocked starts true and is never cleared. SentToDevice and PrintedVerified stay
            // false on every path.
            PrintResult result = new PrintResult { Blocked = true, Status = "NotPrinted" };
            string loadError;
            if (!HuginShoppingInfoSlipBuilder.TryLoad(localSaleId, out HuginShoppingInfoSlipContent content, out loadError))
            {
                result.Error = loadError;
                result.Status = "Failed";
                return result;
            }

            result.Content = content;
            // Unknown is not matched here, unlike the router's check, so a sale with that status
            // reaches the NotPrinted branch.
            if (AlreadyPrinted(content.MealSlipStatus))
            {
                result.Error = "Bu satış için bilgi fişi durumu Printed. Otomatik tekrar yok.";
                result.Status = "Printed";
                return result;
            }

            result.Error = BlockingReason;
            // The status is keyed by the loaded content's LocalSaleId rather than the parameter.
            HuginMealVoucherInfoSlip.PersistOnce(content.LocalSaleId, "NotPrinted");
            FiscalDiagnosticLog.Info(
                "HUGIN",
                "SHOPPING_INFO_SLIP",
                "BLOCKED",
                "LocalSaleId=" + content.LocalSaleId
                + "; Lines=" + content.Lines.Count.ToString(CultureInfo.InvariantCulture)
                + "; PrintedVerified=0");
            return result;
        }

        public sealed class PrintResult
        {
            public bool SentToDevice;
            public bool PrintedVerified;
            public bool Blocked;
            public string Status;
            public string Error;
            public HuginShoppingInfoSlipContent Content;
        }
    }
}
