using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>The default shelf-label template, filled with two products and exported to PDF by the program's own service.</summary>
    [Collection("LocalDb")]
    public sealed class ShelfLabelPdfTests
    {
        [Fact]
        public void ShelfLabelPdfHoldsBothProductsAndPrices()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brilatro-labels-" + Guid.NewGuid().ToString("N"));
            LocalDbContext.ConfigureDatabasePath(Path.Combine(dir, "pos.db"));
            LocalDbInitializer.Initialize();
            var items = new List<ShelfLabelItem>
            {
                new ShelfLabelItem { Name = "ELMA STARKING", Barcode = "8690000000001", Price = 12.50m, Code = "A1", Quantity = 1 },
                new ShelfLabelItem { Name = "ARMUT DEVECI", Barcode = "8690000000002", Price = 34.75m, Code = "A2", Quantity = 1 }
            };
            string pdf = Path.Combine(dir, "labels.pdf");

            ReportDefinitionLocalService.ExportPdfWithFastReport("Raf_Etiketi.frx", items, pdf);

            string text = Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF-", text);
            Assert.Contains("(ELMA STARKING)", text);
            Assert.Contains("(ARMUT DEVECI)", text);
            Assert.Contains("12,50", text);
            Assert.Contains("34,75", text);
            Assert.Contains("/Count 2", text);
        }
    }
}
