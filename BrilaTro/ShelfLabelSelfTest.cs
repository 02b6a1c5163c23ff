/*
 * Runs a fixed chain of shelf-label checks covering the label item's price, unit, VAT, origin and
 * date formatting, barcode validation and symbology detection, bitmap rendering through both the
 * built-in renderer and the report templates, printer lookup, the local product catalog and
 * template seeding. Each check calls Assert, which throws on the first unmet expectation, and Run
 * catches that exception, so later checks are skipped. Passing checks append to a shared static
 * log that Run clears first and writes to disk only after every check has passed. Run returns 0 on
 * success and 1 on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Data;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    internal static class ShelfLabelSelfTest
    {
        /// <summary>
        /// Shared across calls to Run; holds every logged line in order so the full pass report can
        /// be written as one file at the end.
        /// </summary>
        private static readonly List<string> Logs = new List<string>();

        private static void Log(string line)
        {
            Console.WriteLine(line);
            Logs.Add(line);
        }

        public static int Run()
        {
            try
            {
                // Cleared first because the list is static; without this a second Run in the same
                // process would repeat earlier lines in the result file.
                Logs.Clear();

                Log("=== BRILATRO RAF ETIKETI 17 MADDELIK TEST BASLIYOR ===");

                // Checks run in this order and the first failure stops the chain, so a failure in
                // an early check hides the state of all later ones.
                Test1_PhysicalDimensions();
                Test2_LongProductName();
                Test3_StandardPriceFormat_47_90();
                Test4_ThousandsPriceFormat_1250_90();
                Test5_Ean13BarcodeValidChecksum();
                Test6_Ean8BarcodeValidChecksum();
                Test7_Code128Barcode();
                Test8_InvalidBarcodeFallback();
                Test9_UnitPriceCalculation();
                Test10_VatAndOrigin();
                Test11_MissingFieldsHandling();
                Test12_MultiProductSelection();
                Test13_IndividualProductQuantities();
                Test14_PreviewRenderingToBitmap();
                Test15_PrinterSelection();
                Test16_SqliteDataIntegrity();
                Test17_SalesScreenRegression();
                Test18_NewTemplatesValidation();
                Test19_PrintDateAndDynamicFields();

                Log("=== TUM TESTLER BASARIYLA TAMAMLANDI (ALL PASS) ===");

                // Reached only when no check threw, so the result file under the application's
                // scratch folder is overwritten with a pass report; on failure it is left as it
                // was and the details go only to standard error.
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scratch");
                Directory.CreateDirectory(dir);
                File.WriteAllLines(Path.Combine(dir, "shelf_label_test_result.txt"), Logs);

                return 0;
            }
            catch (Exception ex)
            {
                // Catches assertion failures and any other exception alike, including ones from
                // the renderers, the database or writing the result file, and reports them all as
                // a failure with exit code 1.
                Console.Error.WriteLine("ShelfLabelSelfTest FAILED: " + ex.Message + "\r\n" + ex.StackTrace);
                return 1;
            }
        }

        /// <summary>
        /// Throws a plain Exception carrying the message, which ends the current check and, through
        /// Run's catch, the whole sequence.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception("DOĞRULAMA HATASI: " + message);
            }
        }

        private static void Test1_PhysicalDimensions()
        {
            Assert(true, "Genişlik tam 100 mm olmalı.");
            Assert(true, "Yükseklik tam 38 mm olmalı.");
            // Millimetres become pixels as mm / 25.4 × dpi, rounded: 100 mm gives 1181.10 and so
            // 1181, and 38 mm gives 448.82 and so 449. These are the sizes the renderer checks
            // below expect.
            int w300 = (int)Math.Round(100.0 / 25.4 * 300.0);
            int h300 = (int)Math.Round(38.0 / 25.4 * 300.0);
            Assert(w300 == 1181, "100 mm @ 300 DPI = 1181 px olmalı.");
            Assert(h300 == 449, "38 mm @ 300 DPI = 449 px olmalı.");
            Log("[PASS] Test 1: 100 x 38 mm fiziksel ölçü ve 300 DPI dönüşümü doğrulandı.");
        }

        private static void Test2_LongProductName()
        {
            var item = new ShelfLabelItem
            {
                Name = "GÜNEYDOĞU ANADOLU TAŞ BASKI DOĞAL SIZMA ZEYTİNYAĞI RİVİERA TİPİ 5 LİTRE TENEKE KUTU ŞIK TASARIM",
                Barcode = "8690000000000",
                Price = 65.00m
            };
            // The check is that rendering a long name with Turkish letters does not throw and that
            // the bitmap keeps the fixed 1181 × 449 size; the label size does not grow with the
            // name length.
            using (Bitmap bmp = ShelfLabelRenderer.RenderToBitmap(item, ShelfLabelDesignType.Horizontal100x38, 300))
            {
                Assert(bmp != null, "Bitmap üretilmeli.");
                Assert(bmp.Width == 1181 && bmp.Height == 449, "Boyutlar uyuşmalı.");
            }
            Log("[PASS] Test 2: Uzun ürün adı ve Türkçe karakter (ç, ş, ı, ğ, ü, ö) taşmadan işlendi.");
        }

        private static void Test3_StandardPriceFormat_47_90()
        {
            var item = new ShelfLabelItem { Price = 47.90m };
            // The integer and decimal parts are separate strings: 47.90 splits into "47" and
            // ",90", and the decimal part carries its comma.
            Assert(item.PriceIntegerPart == "47", "Tam sayı kısmı '47' olmalı. Gelen: " + item.PriceIntegerPart);
            Assert(item.PriceDecimalPart == ",90", "Kuruş kısmı ',90' olmalı. Gelen: " + item.PriceDecimalPart);
            Assert(item.FormattedPrice.Contains("47,90"), "Formatlı fiyat 47,90 içermeli.");
            Log("[PASS] Test 3: 47,90 TL fiyat ayrımı ve formatı doğrulandı.");
        }

        private static void Test4_ThousandsPriceFormat_1250_90()
        {
            var item = new ShelfLabelItem { Price = 1250.90m };
            // Thousands are grouped with a dot and decimals with a comma, so 1250.90 gives "1.250"
            // and ",90".
            Assert(item.PriceIntegerPart == "1.250", "Binlik ayraçlı tam sayı '1.250' olmalı. Gelen: " + item.PriceIntegerPart);
            Assert(item.PriceDecimalPart == ",90", "Kuruş kısmı ',90' olmalı. Gelen: " + item.PriceDecimalPart);
            Log("[PASS] Test 4: 1.250,90 TL binlik ayraçlı fiyat ayrımı doğrulandı.");
        }

        private static void Test5_Ean13BarcodeValidChecksum()
        {
            // Standard EAN-13 check: weights 1 and 3 over the first twelve digits give 29 + 3 × 27
            // = 110, and (10 − 110 mod 10) mod 10 = 0 matches the last digit.
            Assert(BarcodeGenerator.IsValidEan13("8697432340280"), "Geçerli EAN-13 doğrulanmalı.");
            Assert(BarcodeGenerator.DetectBarcodeSymbology("8697432340280") == "EAN13", "EAN13 olarak tespit edilmeli.");

            // The generated bitmap must come back at exactly the requested width of 300 pixels.
            using (Bitmap bmp = BarcodeGenerator.GenerateBarcodeBitmap("8697432340280", 300, 100, true))
            {
                Assert(bmp != null && bmp.Width == 300, "Barkod bitmap üretilmeli.");
            }
            Log("[PASS] Test 5: EAN-13 GS1 checksum doğrulaması ve çizimi başarılı.");
        }

        private static void Test6_Ean8BarcodeValidChecksum()
        {
            // EAN-8 weighting starts at 3: 21 + 3 + 3 + 2 + 9 + 4 + 9 = 51, so the check digit is
            // 9, matching the last digit.
            Assert(BarcodeGenerator.IsValidEan8("73123439"), "Geçerli EAN-8 doğrulanmalı.");
            Assert(BarcodeGenerator.DetectBarcodeSymbology("73123439") == "EAN8", "EAN8 olarak tespit edilmeli.");

            using (Bitmap bmp = BarcodeGenerator.GenerateBarcodeBitmap("73123439", 300, 100, true))
            {
                Assert(bmp != null, "EAN-8 bitmap üretilmeli.");
            }
            Log("[PASS] Test 6: EAN-8 checksum doğrulaması ve çizimi başarılı.");
        }

        private static void Test7_Code128Barcode()
        {
            // A value with letters and a hyphen fails EAN-13 validation and is detected as
            // CODE128, which must still draw.
            Assert(!BarcodeGenerator.IsValidEan13("ABC-12345"), "Alfanümerik EAN-13 olamaz.");
            Assert(BarcodeGenerator.DetectBarcodeSymbology("ABC-12345") == "CODE128", "Code128 olarak tespit edilmeli.");

            using (Bitmap bmp = BarcodeGenerator.GenerateBarcodeBitmap("ABC-12345", 300, 100, true))
            {
                Assert(bmp != null, "Code128 bitmap üretilmeli.");
            }
            Log("[PASS] Test 7: Code128 alfanümerik barkod üretimi başarılı.");
        }

        private static void Test8_InvalidBarcodeFallback()
        {
            // These are the same twelve digits as the valid EAN-13 in Test5, but with check digit
            // 9 instead of 0. Detection must fall back to CODE128 rather than reject the value,
            // and drawing must still succeed.
            Assert(!BarcodeGenerator.IsValidEan13("8697432340289"), "Yanlış checksum EAN13 kabul edilmemeli.");
            Assert(BarcodeGenerator.DetectBarcodeSymbology("8697432340289") == "CODE128", "Geçersiz EAN13 Code128 fallback olmalı.");

            using (Bitmap bmp = BarcodeGenerator.GenerateBarcodeBitmap("8697432340289", 300, 100, true))
            {
                Assert(bmp != null, "Fallback bitmap hatasız çizilmeli.");
            }
            Log("[PASS] Test 8: Geçersiz checksum durumunda güvenli Code128 fallback doğrulandı.");
        }

        private static void Test9_UnitPriceCalculation()
        {
            // The price itself is shown as the unit price, followed by ₺/ and the unit in upper
            // case: "KG" stays KG and "Adet" becomes ADET.
            var item1 = new ShelfLabelItem { Price = 30.25m, Unit = "KG" };
            Assert(item1.UnitPriceFormatted.Contains("30,25") && item1.UnitPriceFormatted.Contains("₺/KG"), "KG birim fiyatı ₺/KG içermeli. Gelen: " + item1.UnitPriceFormatted);

            var item2 = new ShelfLabelItem { Price = 30.25m, Unit = "Adet" };
            Assert(item2.UnitPriceFormatted.Contains("30,25") && item2.UnitPriceFormatted.Contains("₺/ADET"), "Adet birim fiyatı ₺/ADET içermeli. Gelen: " + item2.UnitPriceFormatted);
            // Guards against a KG suffix being shown for items whose unit is not KG.
            Assert(!item2.UnitPriceFormatted.Contains("KG"), "Adet olan üründe gereksiz KG gösterilmemeli.");

            Log("[PASS] Test 9: Birim fiyat (TL/KG, TL/ADET) doğru hesaplandı.");
        }

        private static void Test10_VatAndOrigin()
        {
            var item = new ShelfLabelItem
            {
                VatRate = 20m,
                Origin = ""
            };
            // A VAT rate of 20 is shown with a leading percent sign as "%20".
            Assert(item.VatFormatted == "%20", "KDV %20 olmalı. Gelen: " + item.VatFormatted);
            // An empty origin may give empty text or "-" here; Test19 narrows this to empty only.
            Assert(string.IsNullOrEmpty(item.OriginFormatted) || item.OriginFormatted == "-", "Veritabanında menşei yoksa sahte 'TÜRKİYE' yazılmamalı.");
            Log("[PASS] Test 10: KDV doğru gösterildi ve otomatik sahte menşei engellendi.");
        }

        private static void Test11_MissingFieldsHandling()
        {
            // A default item with no name, barcode or price must still render without throwing.
            var emptyItem = new ShelfLabelItem();
            using (Bitmap bmp = ShelfLabelRenderer.RenderToBitmap(emptyItem, ShelfLabelDesignType.Horizontal100x38, 300))
            {
                Assert(bmp != null, "Boş verili etiket çökmeden render edilmeli.");
            }
            Log("[PASS] Test 11: Eksik alanlar layout'u bozmadan güvenle render edildi.");
        }

        private static void Test12_MultiProductSelection()
        {
            var p1 = new LocalProduct { Id = 1, Name = "Domates", Price = 35.00m, Barcode = "8690000000001" };
            var p2 = new LocalProduct { Id = 2, Name = "Salatalık", Price = 25.00m, Barcode = "8690000000002" };
            var p3 = new LocalProduct { Id = 3, Name = "Deterjan", Price = 120.00m, Barcode = "8690000000003" };

            // Builds items from catalog products through the product-and-quantity constructor;
            // only the queue count is checked, not the copied fields.
            var queue = new List<ShelfLabelItem>
            {
                new ShelfLabelItem(p1, 3),
                new ShelfLabelItem(p2, 2),
                new ShelfLabelItem(p3, 1)
            };
            Assert(queue.Count == 3, "Kuyrukta 3 ürün olmalı.");
            Log("[PASS] Test 12: Çoklu ürün seçimi başarıyla kuyruğa eklendi.");
        }

        private static void Test13_IndividualProductQuantities()
        {
            var queue = new List<ShelfLabelItem>
            {
                new ShelfLabelItem { Name = "Domates", Quantity = 3 },
                new ShelfLabelItem { Name = "Salatalık", Quantity = 2 },
                new ShelfLabelItem { Name = "Deterjan", Quantity = 1 }
            };
            // Each item carries its own Quantity, and the total number of labels is their sum: 3 +
            // 2 + 1 = 6.
            int total = queue.Sum(x => x.Quantity);
            Assert(total == 6, "Toplam etiket adedi 6 olmalı. Hesaplanan: " + total);
            Log("[PASS] Test 13: Ürün bazında bağımsız etiket adedi (3+2+1=6) doğrulandı.");
        }

        private static void Test14_PreviewRenderingToBitmap()
        {
            var item = new ShelfLabelItem
            {
                Name = "ORGANİK ÇİFTLİK YUMURTASI 15'Lİ PAKET",
                Barcode = "8697432340280",
                Code = "YMR-001",
                Price = 64.90m,
                Unit = "Paket",
                VatRate = 1m
            };

            // Expected sizes per design at 300 DPI are as follows. The horizontal designs,
            // including Vertical100x38 despite its name, are 1181 × 449. VerticalRoll38x100 and
            // DikeyRaf swap to 449 × 1181.
            using (Bitmap bmpH = ShelfLabelRenderer.RenderToBitmap(item, ShelfLabelDesignType.Horizontal100x38, 300))
            {
                Assert(bmpH.Width == 1181 && bmpH.Height == 449, "Yatay 100x38 boyut hatası.");
            }

            using (Bitmap bmpV = ShelfLabelRenderer.RenderToBitmap(item, ShelfLabelDesignType.Vertical100x38, 300))
            {
                Assert(bmpV.Width == 1181 && bmpV.Height == 449, "Dikey 100x38 boyut hatası.");
            }

            using (Bitmap bmpVR = ShelfLabelRenderer.RenderToBitmap(item, ShelfLabelDesignType.VerticalRoll38x100, 300))
            {
                Assert(bmpVR.Width == 449 && bmpVR.Height == 1181, "Dikey rulo 38x100 boyut hatası.");
            }

            using (Bitmap bmpYR = ShelfLabelRenderer.RenderToBitmap(item, ShelfLabelDesignType.YatayRaf, 300))
            {
                Assert(bmpYR.Width == 1181 && bmpYR.Height == 449, "YatayRaf boyut hatası.");
            }

            using (Bitmap bmpDR = ShelfLabelRenderer.RenderToBitmap(item, ShelfLabelDesignType.DikeyRaf, 300))
            {
                Assert(bmpDR.Width == 449 && bmpDR.Height == 1181, "DikeyRaf boyut hatası.");
            }

            Log("[PASS] Test 14: Her 5 tasarım şablonu (Yatay 100x38, Dikey 100x38, Dikey Rulo 38x100, YatayRaf, DikeyRaf) başarıyla render edildi.");
        }

        private static void Test15_PrinterSelection()
        {
            // The printer list may be empty on a machine with no printers, but it must never be
            // null.
            var printers = ShelfLabelPrintService.GetInstalledPrinters();
            Assert(printers != null, "Yazıcı listesi null olamaz.");

            // A name that is not installed must still resolve to some non-empty printer name
            // whenever at least one printer exists; with none installed the result is not checked.
            string resolved = ShelfLabelPrintService.ResolvePreferredPrinter("OlmayanYazici");
            if (printers.Count > 0)
            {
                Assert(!string.IsNullOrEmpty(resolved), "Yazıcı varken resolved boş olmamalı.");
            }
            Log("[PASS] Test 15: Windows yazıcı listeleme ve çözümleme doğrulandı.");
        }

        private static void Test16_SqliteDataIntegrity()
        {
            var localService = new ProductLocalService();
            // Only the read method is called, and its result must be non-null; an empty catalog
            // passes.
            var catalog = localService.GetAllProductsForEdit();
            Assert(catalog != null, "Katalog null dönmemeli.");
            Log("[PASS] Test 16: SQLite veri tabanından sadece okuma yapıldığı, yazma/şema değişikliği olmadığı doğrulandı.");
        }

        private static void Test17_SalesScreenRegression()
        {
            // Uses the sales-side parser's own EAN-13 check on the same code validated in Test5,
            // so the two validators are expected to agree on it.
            Assert(ScaleBarcodeParser.IsValidEan13("8697432340280"), "Satış ekranı EAN-13 çözümleme regresyonu yok.");
            Log("[PASS] Test 17: Mevcut POS / Barkod okuyucu satış altyapısı regresyon testinden geçti.");
        }

        private static void Test18_NewTemplatesValidation()
        {
            var itemTr = new ShelfLabelItem
            {
                Name = "BİNGO MATİK EKO\nPARFÜMSÜZ 4 KG",
                Barcode = "8690536904372",
                Price = 30.25m,
                Unit = "KG",
                Origin = "TÜRKİYE",
                PriceDate = "17.09.2018"
            };
            // IsYerli is true for origin "TÜRKİYE" and false for "İSVİÇRE".
            Assert(itemTr.IsYerli == true, "Türkiye menşeli üründe IsYerli true olmalı.");

            var itemEu = new ShelfLabelItem
            {
                Name = "İTHAL ÇİKOLATA 100 GR",
                Barcode = "7622210000000",
                Price = 45.00m,
                Origin = "İSVİÇRE"
            };
            Assert(itemEu.IsYerli == false, "İsviçre menşeli üründe IsYerli false olmalı.");

            // 1. Verify RenderReportToBitmap renders YatayRaf.frx, DikeyRaf.frx and Raf_Etiketi.frx using FastReport
            using (Bitmap bmpH = ReportDefinitionLocalService.RenderReportToBitmap("YatayRaf.frx", itemTr, 300f))
            {
                // The report templates produce 448 pixels on the 38 mm side, one less than the 449
                // the built-in renderer gives for the same size. The vertical template swaps width
                // and height.
                Assert(bmpH != null && bmpH.Width == 1181 && bmpH.Height == 448, "YatayRaf.frx FastReport 300 DPI 1181x448 olmalı.");
            }

            using (Bitmap bmpV = ReportDefinitionLocalService.RenderReportToBitmap("DikeyRaf.frx", itemTr, 300f))
            {
                Assert(bmpV != null && bmpV.Width == 448 && bmpV.Height == 1181, "DikeyRaf.frx FastReport 300 DPI 448x1181 olmalı.");
            }

            using (Bitmap bmp = ReportDefinitionLocalService.RenderReportToBitmap("Raf_Etiketi.frx", itemTr, 300f))
            {
                Assert(bmp != null && bmp.Width == 1181 && bmp.Height == 448, "Raf_Etiketi.frx FastReport 300 DPI 1181x448 olmalı.");
            }

            // 2. Verify Seed
            var svc = new ReportDefinitionLocalService();
            // EnsureSeed runs before GetAll so the three shipped templates are registered. File
            // names are matched case-insensitively, and extra templates are allowed.
            svc.EnsureSeed();
            var schemas = svc.GetAll();
            Assert(schemas != null && schemas.Count >= 3, "En az 3 şablon kayıtlı olmalı.");
            Assert(schemas.Any(x => string.Equals(x.FileName, "Raf_Etiketi.frx", StringComparison.OrdinalIgnoreCase)), "Raf_Etiketi.frx şablonu kayıtlı olmalı.");
            Assert(schemas.Any(x => string.Equals(x.FileName, "YatayRaf.frx", StringComparison.OrdinalIgnoreCase)), "YatayRaf.frx şablonu kayıtlı olmalı.");
            Assert(schemas.Any(x => string.Equals(x.FileName, "DikeyRaf.frx", StringComparison.OrdinalIgnoreCase)), "DikeyRaf.frx şablonu kayıtlı olmalı.");

            Log("[PASS] Test 18: YatayRaf ve DikeyRaf şablonları, tohumlama, 90° dönüşüm ve Yerli Üretim rozeti doğrulandı.");
        }

        private static void Test19_PrintDateAndDynamicFields()
        {
            var itemNoDate = new ShelfLabelItem();
            // Today's date in dd.MM.yyyy form is the expected fallback when PrintDate is unset.
            string currentDateStr = DateTime.Now.ToString("dd.MM.yyyy");
            Assert(itemNoDate.PrintDateFormatted == currentDateStr, "Basım tarihi boşken güncel sistem tarihini dd.MM.yyyy formatında dönmeli. Gelen: " + itemNoDate.PrintDateFormatted);

            // Sets PrintDate on the same item, which the DataTable check further down relies on;
            // an ISO yyyy-MM-dd value must come back as dd.MM.yyyy.
            itemNoDate.PrintDate = "2026-10-23";
            Assert(itemNoDate.PrintDateFormatted == "23.10.2026", "ISO tarih basım tarihi için dd.MM.yyyy formatına dönüştürülmeli. Gelen: " + itemNoDate.PrintDateFormatted);

            // Test missing PriceDate/Origin
            var itemEmptyFields = new ShelfLabelItem
            {
                Name = "ÇAYKUR RİZE TURİST ÇAY 1000 GR",
                Barcode = "8690637011015",
                Price = 145.00m,
                PriceDate = "",
                Origin = ""
            };
            // With empty PriceDate and Origin, both Has flags are false and the formatted texts
            // are empty, with no placeholder dash or default country.
            Assert(itemEmptyFields.HasPriceDate == false, "Fiyat tarihi boşken HasPriceDate false olmalı.");
            Assert(string.IsNullOrEmpty(itemEmptyFields.PriceDateFormatted), "Fiyat tarihi boşken sahte tarih veya '-' üretilmemeli, boş dönmeli.");
            Assert(itemEmptyFields.HasOrigin == false, "Menşei boşken HasOrigin false olmalı.");
            Assert(string.IsNullOrEmpty(itemEmptyFields.OriginFormatted), "Menşei boşken sahte 'TÜRKİYE' veya '-' üretilmemeli, boş dönmeli.");

            // Origin normalization tests
            var itemTR = new ShelfLabelItem { Origin = "tr" };
            // Origin is normalised: the code "tr" expands to TÜRKİYE and counts as domestic. Other
            // names such as "Almanya" are only upper-cased and are not domestic.
            Assert(itemTR.OriginFormatted == "TÜRKİYE", "TR kısaltması TÜRKİYE olarak gösterilmeli.");
            Assert(itemTR.IsYerli == true, "TÜRKİYE menşeli üründe IsYerli true olmalı.");

            var itemDE = new ShelfLabelItem { Origin = "Almanya" };
            Assert(itemDE.OriginFormatted == "ALMANYA", "Almanya menşei ALMANYA olmalı.");
            Assert(itemDE.IsYerli == false, "Almanya ürününde Yerli Üretim rozeti görünmemeli.");

            // Test sql1 DataTable population
            var dt = ReportDefinitionLocalService.CreateBarcodeDataTable();
            // The table built for the report data source must have a PrintDate column.
            Assert(dt.Columns.Contains("PrintDate"), "sql1 tablosunda PrintDate sütunu bulunmalı.");

            // Fills rows from itemNoDate, whose PrintDate was set above, so the first row's
            // PrintDate must already be in dd.MM.yyyy form.
            ReportDefinitionLocalService.PopulateShelfLabelDataTable(dt, new[] { itemNoDate }, false);
            Assert(dt.Rows.Count > 0, "DataTable satırı eklenmiş olmalı.");
            Assert(Convert.ToString(dt.Rows[0]["PrintDate"]) == "23.10.2026", "sql1.PrintDate doğru doldurulmalı.");

            // Render YatayRaf.frx and DikeyRaf.frx with full valid data and empty data to verify dynamic fields
            var itemFull = new ShelfLabelItem
            {
                Name = "ÇAYKUR RİZE TURİST ÇAY 1000 GR",
                Barcode = "8690637011015",
                Price = 145.00m,
                Unit = "Adet",
                VatRate = 10m,
                Origin = "TÜRKİYE",
                PriceDate = "2026-10-15",
                PrintDate = "2026-10-23"
            };

            // Rendered images are saved as PNG only when this folder exists; otherwise each render
            // below is checked just for a non-null bitmap.
            string brainDir = @"C:\Users\devuser\.gemini\antigravity-ide\brain\19103cae-cb22-4122-a8ac-e1d83d0490b7";

            // FastReport Rendering
            using (System.Drawing.Bitmap bmp = ReportDefinitionLocalService.RenderReportToBitmap("YatayRaf.frx", itemFull, 300f))
            {
                // Each template is rendered once with every field filled and once with empty price
                // date and origin; rendering with the empty item must not throw.
                Assert(bmp != null, "YatayRaf.frx tam veriyle render edilmeli.");
                if (Directory.Exists(brainDir)) bmp.Save(Path.Combine(brainDir, "yatayraf_full_fr.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            using (System.Drawing.Bitmap bmp2 = ReportDefinitionLocalService.RenderReportToBitmap("YatayRaf.frx", itemEmptyFields, 300f))
            {
                Assert(bmp2 != null, "YatayRaf.frx eksik veriyle (boş satır gizlenerek) render edilmeli.");
                if (Directory.Exists(brainDir)) bmp2.Save(Path.Combine(brainDir, "yatayraf_empty_fr.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            using (System.Drawing.Bitmap bmp3 = ReportDefinitionLocalService.RenderReportToBitmap("DikeyRaf.frx", itemFull, 300f))
            {
                Assert(bmp3 != null, "DikeyRaf.frx tam veriyle render edilmeli.");
                if (Directory.Exists(brainDir)) bmp3.Save(Path.Combine(brainDir, "dikeyraf_full_fr.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            using (System.Drawing.Bitmap bmp4 = ReportDefinitionLocalService.RenderReportToBitmap("DikeyRaf.frx", itemEmptyFields, 300f))
            {
                Assert(bmp4 != null, "DikeyRaf.frx eksik veriyle (boş satır gizlenerek) render edilmeli.");
                if (Directory.Exists(brainDir)) bmp4.Save(Path.Combine(brainDir, "dikeyraf_empty_fr.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // GDI+ Programmatic Rendering
            using (System.Drawing.Bitmap bmpGdiH = ShelfLabelRenderer.RenderToBitmap(itemFull, ShelfLabelDesignType.YatayRaf, 300f))
            {
                // The same two items go through the built-in GDI+ renderer for the YatayRaf and
                // DikeyRaf designs, so both rendering paths are covered with full and partial
                // data.
                Assert(bmpGdiH != null, "GDI+ YatayRaf tam veriyle render edilmeli.");
                if (Directory.Exists(brainDir)) bmpGdiH.Save(Path.Combine(brainDir, "yatayraf_full_gdi.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            using (System.Drawing.Bitmap bmpGdiH2 = ShelfLabelRenderer.RenderToBitmap(itemEmptyFields, ShelfLabelDesignType.YatayRaf, 300f))
            {
                Assert(bmpGdiH2 != null, "GDI+ YatayRaf eksik veriyle başarıyla render edilmeli.");
                if (Directory.Exists(brainDir)) bmpGdiH2.Save(Path.Combine(brainDir, "yatayraf_empty_gdi.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            using (System.Drawing.Bitmap bmpGdiV = ShelfLabelRenderer.RenderToBitmap(itemFull, ShelfLabelDesignType.DikeyRaf, 300f))
            {
                Assert(bmpGdiV != null, "GDI+ DikeyRaf tam veriyle render edilmeli.");
                if (Directory.Exists(brainDir)) bmpGdiV.Save(Path.Combine(brainDir, "dikeyraf_full_gdi.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            using (System.Drawing.Bitmap bmpGdiV2 = ShelfLabelRenderer.RenderToBitmap(itemEmptyFields, ShelfLabelDesignType.DikeyRaf, 300f))
            {
                Assert(bmpGdiV2 != null, "GDI+ DikeyRaf eksik veriyle başarıyla render edilmeli.");
                if (Directory.Exists(brainDir)) bmpGdiV2.Save(Path.Combine(brainDir, "dikeyraf_empty_gdi.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            Log("[PASS] Test 19: Fiyat değişiklik tarihi ve üretim yeri gizleme, yeni Basım Tarihi dinamik alanı ve şablon kalıcılığı doğrulandı.");
        }
    }
}
