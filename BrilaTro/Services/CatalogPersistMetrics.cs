using System;
using System.Collections.Generic;
using System.Globalization;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>Counters of one catalog persist pass (full bootstrap page, incremental delta or prune).</summary>
    internal sealed class CatalogPersistMetrics
    {
        public int CategoriesInserted { get; set; }
        public int CategoriesUpdated { get; set; }
        public int CategoriesMatchedByCloudId { get; set; }
        public int CategoriesReconciledByName { get; set; }
        public int CategoriesMissing { get; set; }
        public int CategoriesAmbiguous { get; set; }
        public int SkippedCategoriesEmptyId { get; set; }
        public int ProductsInserted { get; set; }
        public int ProductsUpdated { get; set; }
        public int ProductsSkippedUnchanged { get; set; }
        public int ProductsSkippedNoGroup { get; set; }
        public int AlternativeBarcodesSynced { get; set; }
        public int SkippedProductsEmptyId { get; set; }
        public int ProductsDeferred { get; set; }
        public int ProductsRoutedNullApiCategory { get; set; }
        public int ProductsRoutedUnknownApiCategory { get; set; }

        /// <summary>The earliest cloud UpdatedAt of a deferred product, so the delta can be fetched again from there.</summary>
        public DateTime? OldestDeferredCloudUtc { get; set; }

        public List<string> MissingProductGroups { get; } = new List<string>();
        public List<string> AmbiguousProductGroups { get; } = new List<string>();
        public List<SkippedProductRow> UnknownCategoryRoutedRows { get; } = new List<SkippedProductRow>();

        /// <summary>Products that were not written: those without an id and those without a real group.</summary>
        public int TotalProductsSkipped => SkippedProductsEmptyId + ProductsSkippedNoGroup;

        /// <summary>Counts a product held back (a sale not yet sent refers to it) and keeps the oldest cloud time.</summary>
        public void NoteDeferred(string cloudUpdatedAt)
        {
            ProductsDeferred++;
            if (DateTime.TryParse(cloudUpdatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
                && (!OldestDeferredCloudUtc.HasValue || utc < OldestDeferredCloudUtc.Value))
                OldestDeferredCloudUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }

        /// <summary>Records a cloud group name that matches several local groups (once, ignoring case).</summary>
        public void NoteAmbiguousGroup(string name)
        {
            var n = (name ?? string.Empty).Trim();
            if (n.Length > 0 && !AmbiguousProductGroups.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                AmbiguousProductGroups.Add(n);
        }
    }

    /// <summary>A product kept in the unmatched group because its cloud category is unknown.</summary>
    internal sealed class SkippedProductRow
    {
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string CategoryId { get; set; }
    }

    /// <summary>A product of the cloud /api/products list (the full catalog; the change feed uses ProductChangeApiRow).</summary>
    internal sealed class ProductApiDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string Code { get; set; }
        public string CategoryId { get; set; }
        public string ProductCategoryId { get; set; }
        public decimal SalePrice { get; set; }
        public decimal SalePrice2 { get; set; }
        public decimal SalePrice3 { get; set; }
        public decimal VatRate { get; set; }
        public decimal? StockQuantity { get; set; }
        public bool IsActive { get; set; }
        public bool IsScaleProduct { get; set; }
        public bool AutoScaleEnabled { get; set; }
        public string UnitName { get; set; }
        public List<PosSyncAlternativeBarcodeDto> AlternativeBarcodes { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string ImageUrl { get; set; }
        public byte[] ImageData { get; set; }
    }

    /// <summary>A category of the cloud /api/categories list.</summary>
    internal sealed class CategoryApiDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool IsActive { get; set; }
        public int? FiscalSectionNo { get; set; }
        public int? YazarkasaKisimNo { get; set; }
    }

    /// <summary>The envelope of a cloud products page.</summary>
    internal sealed class CloudListResponseProducts
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public ProductApiDto[] Data { get; set; }
        public bool HasMore { get; set; }
        public string NextCursor { get; set; }
    }

    /// <summary>The envelope of the cloud categories list.</summary>
    internal sealed class CloudListResponseCategories
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public CategoryApiDto[] Data { get; set; }
    }
}
