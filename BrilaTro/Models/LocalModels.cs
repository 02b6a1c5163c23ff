/*
 * Defines locally stored product and product-group records, plus small rows for fiscal
 * departments, VAT rates, report definitions and per-entity sync dates. Products and groups carry
 * both a local numeric Id and an optional CloudId. Their GetUi methods build a single id string
 * for the UI: the trimmed CloudId when one is present, otherwise the local Id with a prefix, so
 * ids from the two sources do not collide.
 */
using System.Globalization;

namespace BrilaTro.Models
{
    public sealed class LocalProduct
    {
        public long Id { get; set; }
        public string CloudId { get; set; }
        public long ProductGroupId { get; set; }
        public string Barcode { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal Price { get; set; }
        public decimal Price2 { get; set; }
        public decimal Price3 { get; set; }
        public decimal VatRate { get; set; }
        public decimal StockQuantity { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// Image bytes stored locally, beside the ImageUrl text; nothing in this type checks that
        /// the two agree.
        /// </summary>
        public byte[] ImageBlob { get; set; }
        public bool HasLocalImage { get; set; }
        public bool IsActive { get; set; }

        /// <summary>Terazi tartı — ölçü ürünü.</summary>
        public bool IsScaleProduct { get; set; }

        /// <summary>Otomatik ölçü gönder.</summary>
        public bool AutoScaleEnabled { get; set; }

        /// <summary>
        /// Kept as a plain string; this type neither parses nor validates it.
        /// </summary>
        public string UpdatedAt { get; set; }
        /// <summary>Cloud ürün köken alanı (Menşei). Etiket yazdırma (PLU) için.</summary>
        public string Origin { get; set; }

        /// <summary>Cloud ürün fiyat tarihi. Etiket yazdırma (PLU) için.</summary>
        public string PriceDate { get; set; }

        /// <summary>
        /// A null or whitespace CloudId falls back to "LP" plus the Id in invariant digits, so Id
        /// 42 gives "LP42". A CloudId of " abc " comes back as "abc".
        /// </summary>
        public string GetUiProductId()
        {
            if (!string.IsNullOrWhiteSpace(CloudId)) return CloudId.Trim();
            return "LP" + Id.ToString(CultureInfo.InvariantCulture);
        }
    }

    public sealed class LocalProductGroup
    {
        public long Id { get; set; }
        public string CloudId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool IsActive { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// Nullable, so a group can exist without a fiscal section number.
        /// </summary>
        public int? FiscalSectionNo { get; set; }
        public decimal VatRate { get; set; }
        public string UpdatedAt { get; set; }

        /// <summary>
        /// Same rule as for products but with the prefix "L", so Id 7 gives "L7". A group and a
        /// product built from the same number therefore still differ by prefix.
        /// </summary>
        public string GetUiGroupId()
        {
            if (!string.IsNullOrWhiteSpace(CloudId)) return CloudId.Trim();
            return "L" + Id.ToString(CultureInfo.InvariantCulture);
        }
    }

    public sealed class PaygoDepartmentRow
    {
        public int SectionNo { get; set; }
        public string DisplayText { get; set; }
    }

    public sealed class PaygoVatRateRow
    {
        public int TaxId { get; set; }
        public decimal Percent { get; set; }
    }

    public sealed class FiscalDepartmentRow
    {
        public int SectionNo { get; set; }
        public string Name { get; set; }
        public string DisplayText { get; set; }
        public decimal VatRate { get; set; }
    }

    public sealed class LocalReportDefinition
    {
        public long Id { get; set; }
        public string DisplayName { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// A new definition starts out active unless the caller sets otherwise.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public sealed class SyncState
    {
        public long Id { get; set; }
        public string EntityName { get; set; }
        /// <summary>
        /// Stored as text, so its format is whatever the writer used.
        /// </summary>
        public string LastSyncDate { get; set; }
    }
}
