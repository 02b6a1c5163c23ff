/*
 * Checks the local services behind the product, group, variant, settings, user, bank, scale,
 * report and label screens, each fact on a fresh database that the constructor creates in a
 * GUID-named temp folder. Facts insert their own groups and products through the group and product
 * services. They read results back through the same services, through direct SQL with Dapper, or,
 * for the variant sale, through a MainForm driven by reflection. Facts that switch the retail
 * sector to clothing switch it back to standard retail; one does so in a finally block, together
 * with clearing the message box sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;
using Dapper;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// The jobs behind the product and definition screens (product list, groups, variants, general
    /// settings, permissions, banks, scale settings and barcodes, report definitions, barcode labels) through the
    /// services those screens call, on a fresh local database.
    /// </summary>
    [Collection("LocalDb")]
    public sealed class ProductSettingsTests
    {
        /// <summary>
        /// Shared by the facts; xUnit builds a new class instance for each fact.
        /// </summary>
        private readonly ProductGroupLocalService _groups = new ProductGroupLocalService();
        private readonly ProductLocalService _products = new ProductLocalService();

        /// <summary>
        /// There is no Dispose, so each fact leaves its temp database behind, and the next instance
        /// points the path at a new folder.
        /// </summary>
        public ProductSettingsTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brilatro-products-" + Guid.NewGuid().ToString("N"));
            LocalDbContext.ConfigureDatabasePath(Path.Combine(dir, "pos.db"));
            LocalDbInitializer.Initialize();
        }

        [Fact]
        public void Products_are_added_searched_edited_and_deleted_in_bulk()
        {
            long g = _groups.InsertGroup("İçecek", null, 0, true);
            long kola = _products.InsertProduct("Kola 1 L", "8690000000035", g, 45m, 20m, true, false, "U3");
            long su = _products.InsertProduct("Su 0,5 L", "8690000000011", g, 10m, 20m, true);

            // A barcode counts as in use unless its only holder is the product whose id is passed
            // in, so editing a product keeps its own barcode.
            Assert.True(_products.IsBarcodeInUse("8690000000035"));
            Assert.False(_products.IsBarcodeInUse("8690000000035", kola));

            var all = _products.GetAllProductsForEdit();
            // Searching KOL matches only Kola 1 L, even though the case differs.
            Assert.Equal(new[] { kola }, all.Where(p => TurkishSearchHelper.MatchesProduct(p.Name, p.Barcode, p.Code, null, "KOL")).Select(p => p.Id).ToArray());

            var edited = all.Single(p => p.Id == kola);
            edited.Name = "Kola 1,5 L";
            edited.Price = 55m;
            // The batch update used by cloud sync also stores a hand edit; the name and price are
            // read back from the database.
            _products.UpdateProductsForCloudSyncBatch(new[] { edited });
            Assert.Equal("Kola 1,5 L", _products.GetById(kola).Name);
            Assert.Equal(55m, _products.GetById(kola).Price);

            var steps = new List<int>();
            // The id list holds a duplicate and a 0, yet every progress call reports a total of 2.
            // Repeated and zero ids are therefore left out, and both products are deleted.
            _products.DeleteProducts(new List<long> { kola, su, kola, 0 }, (cur, total) => steps.Add(total));
            Assert.Equal(0, _products.GetProductCount());
            Assert.All(steps, total => Assert.Equal(2, total));
        }

        [Fact]
        public void Group_fiscal_sections_reach_products_and_a_removed_group_hands_its_products_on()
        {
            long drinks = _groups.InsertGroup("İçecek", null, 0, true, 1, 10m);
            long snacks = _groups.InsertGroup("Atıştırmalık", null, 1, true, 2, 20m);
            long cips = _products.InsertProduct("Cips", "8690000000042", snacks, 30m, 20m, true);

            // The product takes its fiscal section from its group, here section 2.
            Assert.Equal(2, _groups.GetFiscalSectionNoForProduct(cips));
            // NormalizeFiscalSectionNo caps 150 at 99, and turns 0 into no section, which is read
            // back as null.
            _groups.UpdateGroup(snacks, "Atıştırmalık", null, 1, true, ProductGroupLocalService.NormalizeFiscalSectionNo(150), 20m);
            Assert.Equal(99, _groups.GetFiscalSectionNo(snacks));
            _groups.UpdateGroup(snacks, "Atıştırmalık", null, 1, true, ProductGroupLocalService.NormalizeFiscalSectionNo(0), 20m);
            Assert.Null(_groups.GetFiscalSectionNo(snacks));

            // Removing a group moves its products to the drinks group instead of deleting them;
            // removing drinks as well is refused.
            _groups.RemoveGroupFromEditor(snacks);
            Assert.Equal(drinks, _products.GetById(cips).ProductGroupId);
            Assert.Throws<InvalidOperationException>(() => _groups.RemoveGroupFromEditor(drinks));
        }

        [Fact]
        public void Variants_are_replaced_per_product_and_found_by_their_barcode()
        {
            long g = _groups.InsertGroup("Giyim", null, 0, true);
            long shirt = _products.InsertProduct("Gömlek", "8690000000059", g, 300m, 10m, true);
            var variants = new ProductVariantLocalService();
            var red = new LocalProductVariant { ProductId = shirt, Color = "Kırmızı", Size = "M", Barcode = "2000000000017", IsActive = 1 };
            var blue = new LocalProductVariant { ProductId = shirt, Color = "Mavi", Size = "L", Barcode = "2000000000024", IsActive = 1 };

            // ReplaceForProduct swaps the product's whole variant set. The second call with only
            // red drops blue, so blue's barcode no longer finds a variant.
            variants.ReplaceForProduct(shirt, new[] { red, blue });
            Assert.Equal(2, variants.GetActiveByProduct(shirt).Count);
            Assert.Equal("Mavi", variants.FindActiveByBarcode("2000000000024").Color);

            variants.ReplaceForProduct(shirt, new[] { red });
            Assert.Equal(new[] { "Kırmızı" }, variants.GetActiveByProduct(shirt).Select(v => v.Color).ToArray());
            Assert.Null(variants.FindActiveByBarcode("2000000000024"));
        }

        [Fact]
        public void A_barcode_held_by_another_product_its_pack_or_its_variant_is_in_use()
        {
            long g = _groups.InsertGroup("İçecek", null, 0, true);
            long su = _products.InsertProduct("Su 0,5 L", "8690000000011", g, 10m, 1m, true);
            long shirt = _products.InsertProduct("Gömlek", "8690000000059", g, 300m, 10m, true);
            // Adds a six-unit pack barcode for the water product straight into the alternative
            // barcode table.
            using (var cn = LocalDbContext.CreateOpenConnection())
                cn.Execute("INSERT INTO ProductAlternativeBarcodes (ProductId, Barcode, Unit, Multiplier, IsActive, UpdatedAt) VALUES (@su, '8690000000066', 'KOLI', 6, 1, '')", new { su });
            var variants = new ProductVariantLocalService();
            variants.ReplaceForProduct(shirt, new[] { new LocalProductVariant { ProductId = shirt, Color = "Mavi", Size = "L", Barcode = "2000000000024", IsActive = 1 } });
            long blue = variants.GetActiveByProduct(shirt).Single().Id;

            // The new-product form refuses a pack code or a variant barcode; the product's own pack code is its own.
            Assert.True(_products.IsBarcodeInUse(" 8690000000066 "));
            // The padded lookup above still matches, so surrounding spaces are ignored.
            Assert.False(_products.IsBarcodeInUse("8690000000066", su));
            Assert.True(_products.IsBarcodeInUse("2000000000024"));
            // The variant form refuses another product's barcode, and keeps the row's own.
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // The variant check takes an open connection, the product and the variant row
                // being edited. The water's main barcode counts as taken for the shirt's variant.
                Assert.True(ProductVariantLocalService.IsBarcodeInUse(cn, "8690000000011", shirt, blue));
                Assert.False(ProductVariantLocalService.IsBarcodeInUse(cn, "2000000000024", shirt, blue));
            }
        }

        [Fact]
        public void A_product_with_one_variant_is_sold_as_that_variant()
        {
            long g = _groups.InsertGroup("Giyim", null, 0, true);
            long shirt = _products.InsertProduct("Gömlek", "8690000000059", g, 300m, 10m, true);
            new ProductVariantLocalService().ReplaceForProduct(shirt, new[] { new LocalProductVariant { ProductId = shirt, Color = "Kırmızı", Size = "M", Barcode = "2000000000017", IsActive = 1 } });
            // The clothing sector turns on the variant path. The finally restores standard retail
            // and clears the sink, because both outlast the fact.
            RetailSectorSettings.Save(RetailSectorType.Clothing);
            TortadorMessageBox.UiTestSink = text => DialogResult.OK;
            try
            {
                using (var form = new MainForm(string.Empty))
                {
                    // A local lookup that picks the first non-public method with the given name
                    // and argument count, without unwrapping TargetInvocationException.
                    object Call(string name, params object[] args) => typeof(MainForm)
                        .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == name && m.GetParameters().Length == args.Length)
                        .Invoke(form, args);
                    var catalog = (System.Collections.IEnumerable)typeof(MainForm).GetField("_products", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    // Finds the catalog entry for the shirt by its public LocalDbId field.
                    object dto = catalog.Cast<object>().Single(p => (long)p.GetType().GetField("LocalDbId").GetValue(p) == shirt);
                    // With a single active variant, the product is added as that variant.
                    Assert.True((bool)Call("TryAddProductConsideringVariants", dto, false, false, false));
                    Call("SaveLocalSale", "Cash", null, null, null, null, null);
                }
                // The stored sale line carries the variant's barcode and a name built from the
                // product, color and size.
                using (var cn = LocalDbContext.CreateOpenConnection())
                    Assert.Equal(("2000000000017", "Gömlek — Kırmızı / M"), cn.QuerySingle<(string, string)>("SELECT Barcode, ProductName FROM LocalSaleLines"));
            }
            finally
            {
                TortadorMessageBox.UiTestSink = null;
                RetailSectorSettings.Save(RetailSectorType.StandardRetail);
            }
        }

        [Fact]
        public void Aligning_vat_to_the_group_sections_changes_only_products_whose_rate_differs()
        {
            long drinks = _groups.InsertGroup("İçecek", null, 0, true, 1, 20m);
            long kola = _products.InsertProduct("Kola 1 L", "8690000000035", drinks, 45m, 20m, true);
            _products.InsertProduct("Su 0,5 L", "8690000000011", drinks, 10m, 10m, true);

            // Aligns the drinks group to a rate of 10. Kola at 20 is changed and Su, already at
            // 10, is left, giving checked 2, changed 1 and unchanged 1, with only Kola's id in the
            // changed list.
            var result = _products.AlignProductVatRatesToGroups(new[] { (drinks, 10m) });

            Assert.Equal((2, 1, 1), (result.Checked, result.Changed, result.Unchanged));
            Assert.Equal(new[] { kola }, result.ChangedLocalIds.ToArray());
            Assert.Equal(10m, _products.GetById(kola).VatRate);
        }

        [Fact]
        public void General_settings_refuse_a_bad_service_fee_and_the_clothing_sector_turns_variants_on()
        {
            // A percent fee above 100 and a negative fixed fee are refused with a message; a valid
            // 10 percent is stored as the text 10.
            Assert.False(ServiceFeeSettings.TrySave(ServiceFeeSettings.ModePercent, 150m, "PerProduct", out var error));
            Assert.Equal("Yüzde oranı 0-100 arasında olmalıdır.", error);
            Assert.False(ServiceFeeSettings.TrySave(ServiceFeeSettings.ModeFixed, -1m, "PerProduct", out error));
            Assert.True(ServiceFeeSettings.TrySave(ServiceFeeSettings.ModePercent, 10m, "PerProduct", out error), error);
            Assert.Equal("10", new AppSettingsService().GetValue("ServiceFeeValue", null));

            // Choosing the clothing sector turns color and size variants on, and standard retail
            // turns them off.
            RetailSectorSettings.Save(RetailSectorType.Clothing);
            Assert.True(RetailSectorSettings.Features.UsesColorSizeVariants);
            RetailSectorSettings.Save(RetailSectorType.StandardRetail);
            Assert.False(RetailSectorSettings.Features.UsesColorSizeVariants);
        }

        [Fact]
        public void Permissions_ticked_for_a_user_are_read_back_and_a_cleared_one_denies_that_sale_screen_action()
        {
            // Loads the stored list, adds a new operator with two permissions ticked, and saves
            // the whole list back.
            var ops = PosOperatorStore.Load();
            var ali = new PosOperatorRecord { DisplayName = "Ali Kasa", UserCode = "ALI", Pin = "4321", AllowDesktopLogin = true };
            ali.AuthNakitSatis = true;
            ali.AuthRaporGor = true;
            ops.Add(ali);
            PosOperatorStore.Save(ops);

            var back = PosOperatorStore.Load().Single(o => o.UserCode == "ALI");
            Assert.True(back.AuthNakitSatis);
            Assert.True(back.AuthRaporGor);
            Assert.False(back.AuthKartliSatis);
            // The report flag that was ticked shows up as the Raporlar.Goruntule key.
            Assert.True(back.HasPermission("Raporlar.Goruntule"));

            // The users screen saves the whole list again (operators that already have permissions).
            var all = PosOperatorStore.Load();
            all.Single(o => o.UserCode == "ALI").AuthNakitSatis = false;
            PosOperatorStore.Save(all);
            // The sale screen asks DesktopPosPermissions.Allows, which checks these keys on the stored operator.
            back = PosOperatorStore.Load().Single(o => o.UserCode == "ALI");
            // After the cash flag is cleared and saved, the cash key is denied while the report
            // key stays granted.
            Assert.False(back.HasPermission(DesktopPosPermissions.Nakit));
            Assert.True(back.HasPermission(DesktopPosPermissions.Raporlar));
        }

        [Fact]
        public void Hugin_bank_mappings_are_kept_per_device_and_need_a_device_serial()
        {
            // A blank device serial is refused before anything is stored.
            var ex = Assert.Throws<InvalidOperationException>(() => HuginBankMappingStore.ReplaceForDevice(" ", new List<HuginBankMapping>()));
            Assert.StartsWith("Hugin SerialNo yok.", ex.Message);

            // Each device's mappings are replaced as a set. A mapping with bank id 0 is not kept,
            // so the first device reads back one row, and the second device keeps its own separate
            // row.
            HuginBankMappingStore.ReplaceForDevice("HUGIN-1", new[]
            {
                new HuginBankMapping { PosAccountCloudId = "acc-1", HuginBankId = 2, HuginBankName = "Banka 2", IsManual = true },
                new HuginBankMapping { PosAccountCloudId = "acc-2", HuginBankId = 0 },
            });
            HuginBankMappingStore.ReplaceForDevice("HUGIN-2", new[] { new HuginBankMapping { PosAccountCloudId = "acc-1", HuginBankId = 1 } });

            var first = HuginBankMappingStore.GetForDevice("HUGIN-1").Single();
            Assert.Equal(("acc-1", 2, "Banka 2", true), (first.PosAccountCloudId, first.HuginBankId, first.HuginBankName, first.IsManual));
            Assert.Equal(1, HuginBankMappingStore.GetForDevice("HUGIN-2").Single().HuginBankId);
        }

        [Fact]
        public void Scale_settings_saved_off_or_without_a_port_are_reported_when_the_sale_screen_reads_a_weight()
        {
            var settings = new AppSettingsService();
            settings.SaveMany(new KeyValuePair<string, string>("ScaleEnabled", "false"));
            // A disabled scale and an enabled scale without a COM port each give their own
            // message, and no weight is returned.
            Assert.False(ScaleService.Instance.TryGetFreshStableWeightKg(out _, out var error));
            Assert.StartsWith("Terazi ayarlarında 'Terazi Etkin' seçeneği işaretli değil.", error);

            settings.SaveMany(new KeyValuePair<string, string>("ScaleEnabled", "true"), new KeyValuePair<string, string>("ScaleSerialPort", ""));
            Assert.False(ScaleService.Instance.TryGetFreshStableWeightKg(out _, out error));
            Assert.StartsWith("Terazi seri portu (COM) seçilmemiş.", error);
        }

        [Fact]
        public void Scale_barcode_definition_is_saved_and_splits_a_weighed_barcode()
        {
            // A definition with a blank brand name is refused.
            Assert.Throws<InvalidOperationException>(() => ScaleBarcodeDefinitionStore.Save(new ScaleBarcodeDefinition { BrandName = " " }));
            ScaleBarcodeDefinitionStore.Save(new ScaleBarcodeDefinition
            {
                BrandName = "CAS", StartCode = "29", ProductCodeStart = 3, ProductCodeLength = 5,
                ValueStart = 8, ValueLength = 5, Divisor = 1000m, IsActive = true
            });
            var def = ScaleBarcodeDefinitionStore.GetActive();

            // With the product code at position 3 for 5 digits and the value at position 8 for 5
            // digits, 2901001002001 gives code 01001 and value 00200. 200 / 1000 is 0.2 kg. The
            // check digit is 1 because the weighted sum of the first twelve digits is 39, so the
            // same barcode ending in 2 is invalid.
            Assert.Equal(ScaleBrandParseStatus.Parsed, ScaleBrandBarcodeParser.TryParseForSales(def, "2901001002001", out var parsed));
            Assert.Equal("01001", parsed.BrandProductCode);
            Assert.Equal(0.2m, parsed.WeightKg);
            Assert.Equal(ScaleBrandParseStatus.Invalid, ScaleBrandBarcodeParser.TryParseForSales(def, "2901001002002", out parsed));
            Assert.Equal("EAN-13 kontrol hanesi hatalı.", parsed.ErrorMessage);
            // 8690000000035 does not begin with the start code 29 and is reported as not
            // applicable.
            Assert.Equal(ScaleBrandParseStatus.NotApplicable, ScaleBrandBarcodeParser.TryParseForSales(def, "8690000000035", out _));
        }

        [Fact]
        public void Report_definitions_are_added_and_soft_deleted()
        {
            var reports = new ReportDefinitionLocalService();
            // EnsureSeed adds the built-in definitions, the 50x30 label design among them.
            reports.EnsureSeed();
            Assert.Contains(reports.GetAll(), d => d.FileName == "50x30_barkod_etiketi.frx");

            long id = reports.Insert("Yeni tasarım", "yeni_tasarim.frx");
            Assert.Contains(reports.GetAll(), d => d.Id == id);
            // SoftDelete hides the row from GetAll.
            reports.SoftDelete(id);
            Assert.DoesNotContain(reports.GetAll(), d => d.Id == id);
        }

        [Fact]
        public void Barcode_labels_repeat_per_copy_and_skip_products_without_a_barcode()
        {
            var kola = new LocalProduct { Name = "Kola 1 L", Barcode = "8690000000035", Price = 45m, VatRate = 20m };
            var loose = new LocalProduct { Name = "Açık ürün", Barcode = " ", Price = 5m };

            // Three copies of two products give three rows: the product whose barcode is only a
            // space is skipped. The price is printed in Turkish currency format.
            var table = BarcodeLabelPrintService.BuildDataTable(new[] { kola, loose }, 3);
            Assert.Equal(3, table.Rows.Count);
            Assert.All(table.Rows.Cast<System.Data.DataRow>(), r => Assert.Equal("8690000000035", r["Barcode"]));
            Assert.Equal("₺45,00", table.Rows[0]["PriceWithSymbol"]);

            var reports = new ReportDefinitionLocalService();
            reports.EnsureSeed();
            var design = reports.GetAll().First(d => d.FileName == "50x30_barkod_etiketi.frx");
            // CreateReport refuses a selection in which no product has a barcode.
            var ex = Assert.Throws<InvalidOperationException>(() => BarcodeLabelPrintService.CreateReport(design, new[] { loose }, 1));
            Assert.Equal("Seçili ürünlerde barkod yok.", ex.Message);
        }
    }
}
