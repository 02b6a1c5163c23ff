/*
 * Checks the rules behind the return, quick menu, operator and report definition screens, mostly
 * by calling the services directly instead of the screens. The constructor points the local
 * database at a new temp file and inserts one product group that the tests attach products to.
 * Exec runs raw parameterized SQL to seed a sale and its lines and payments in the shape the
 * return service reads. The last test passes one partial card tender state to the InPos classifier
 * twice and checks that the second read declines it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrilaTro.Data;
using BrilaTro.Forms;
using BrilaTro.Services;
using DevExpress.XtraEditors;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// The rules behind the return, quick menu and operator screens, run through the
    /// services those screens use, on a fresh local database.
    /// </summary>
    [Collection("LocalDb")]
    public sealed class ScreensTests
    {
        public ScreensTests()
        {
            // xUnit builds a new instance for each test, so every test starts from its own empty
            // database.
            LocalDbContext.ConfigureDatabasePath(Path.Combine(Path.GetTempPath(), "brilatro-screens-" + Guid.NewGuid().ToString("N"), "pos.db"));
            LocalDbInitializer.Initialize();
            _groupId = new ProductGroupLocalService().InsertGroup("Genel", "G1", 0, true);
        }

        private readonly long _groupId;

        /// <summary>
        /// Parameters are name and value pairs; each call opens and closes its own connection.
        /// </summary>
        private static void Exec(string sql, params (string Name, object Value)[] args)
        {
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var a in args)
                    cmd.Parameters.AddWithValue(a.Name, a.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A cash sale of two lines: 2 × 10.00 with 2.00 discount, and 1 × 5.00.</summary>
        private long SeedSale(string saleId)
        {
            // The product's local id is returned so the test can check its stock and the stock
            // increases.
            long productId = new ProductLocalService().InsertProduct("İade Test Ürünü", "8690000000017", _groupId, 10m, 20m, true);
            // Dates are written with the service's own formatter so the return service can parse
            // the sale date it reads back.
            string now = PosReportDataService.FormatSaleDateTime(DateTime.Now);
            Exec(@"INSERT INTO LocalSales(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
                   VALUES(@id, 'FIS-1', @now, 'Cash', 25, 2, 23, 23, 0, 'Completed', 'Synced', @now, @now);",
                ("@id", saleId), ("@now", now));
            Exec(@"INSERT INTO LocalSaleLines(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
                   VALUES(@id, '1', @pid, '8690000000017', 'İade Test Ürünü', 2, 10, 2, 18, 20, @now),
                         (@id, '2', NULL, '', 'Poşet', 1, 5, 0, 5, 20, @now);",
                ("@id", saleId), ("@pid", "LP" + productId), ("@now", now));
            Exec("INSERT INTO LocalSalePayments(LocalSaleId, PaymentType, Amount, CreatedAt) VALUES(@id, 'Cash', 23, @now);",
                ("@id", saleId), ("@now", now));
            return productId;
        }

        /// <summary>
        /// Builds a return of one quantity from one line of the given sale.
        /// </summary>
        private static PosReturnService.CompleteReturnRequest Request(string saleId, string lineId, decimal qty) =>
            new PosReturnService.CompleteReturnRequest
            {
                OriginalLocalSaleId = saleId,
                Lines = new List<PosReturnService.ReturnLineRequest> { new PosReturnService.ReturnLineRequest { LocalLineId = lineId, Quantity = qty } },
                CashierName = "Test"
            };

        [Fact]
        public void Return_of_part_of_a_line_refunds_its_share_raises_stock_and_refuses_more_than_sold()
        {
            var svc = new PosReturnService();
            long productId = SeedSale("S-RET-1");

            var tooMany = svc.CompleteReturn(Request("S-RET-1", "1", 3m));
            Assert.False(tooMany.Ok);
            Assert.Contains("geçersiz", tooMany.Error);

            var partial = svc.CompleteReturn(Request("S-RET-1", "1", 1m));
            Assert.True(partial.Ok, partial.Error);
            Assert.Equal(9m, partial.NetTotal);   // 10.00 less half of the 2.00 discount
            // Only the returned quantity of the linked product is reported as a stock increase, as
            // one product and quantity pair.
            Assert.Equal(new[] { (productId, 1m) }, partial.StockIncreases.ToArray());
            Assert.Equal(1m, new ProductLocalService().GetById(productId).StockQuantity);

            var detail = svc.GetSaleDetail("S-RET-1");
            // 2 sold minus 1 returned leaves 1 returnable.
            Assert.Equal(1m, detail.Lines.Single(l => l.LocalLineId == "1").ReturnableQty);
            Assert.StartsWith("1 iade kaydı", detail.PreviousReturnSummary);

            // Asking for 2 now exceeds the 1 still returnable, so an earlier return counts against
            // the sold quantity.
            Assert.False(svc.CompleteReturn(Request("S-RET-1", "1", 2m)).Ok);
        }

        [Fact]
        public void Quick_menu_groups_and_their_product_order_are_read_back_as_saved()
        {
            var svc = new FastSaleLocalService();
            var products = new ProductLocalService();
            long p1 = products.InsertProduct("Çay", "8690000000024", _groupId, 5m, 10m, true);
            long p2 = products.InsertProduct("Simit", "8690000000031", _groupId, 7.5m, 10m, true);
            long drinks = svc.InsertGroup("İçecek", 1);
            // The second argument orders the groups: the bakery with 0 comes before drinks with 1,
            // even though drinks was inserted first.
            long bakery = svc.InsertGroup("Fırın", 0);

            Assert.Equal(new[] { bakery, drinks }, svc.GetActiveGroupsOrdered().Select(g => g.Id).ToArray());

            // The list holds p2 twice and a 0. The read back is p2 then p1, so a repeat keeps only
            // its first position and the zero id is dropped.
            svc.SaveItemsForGroup(bakery, new List<long> { p2, p1, p2, 0 });
            Assert.Equal(new[] { p2, p1 }, svc.GetActiveProductIdsForGroup(bakery).ToArray());

            // The last argument false deactivates the group, so it drops out of the active list
            // whatever its order.
            svc.UpdateGroup(bakery, "Fırın", 2, false);
            Assert.Equal(new[] { drinks }, svc.GetActiveGroupsOrdered().Select(g => g.Id).ToArray());
        }

        [Fact]
        public void An_operator_added_to_the_store_logs_in_with_its_pin_only()
        {
            var ops = PosOperatorStore.Load();
            var added = new PosOperatorRecord { DisplayName = "Yeni Kasiyer", UserCode = "KAS9", Pin = "4321", AllowDesktopLogin = true };
            ops.Add(added);
            PosOperatorStore.Save(ops);
            // Save gives the new record an id above zero, which the login item below refers to.
            Assert.True(added.Id > 0);

            // The login item carries only the operator id and name, not the user code, so
            // validation matches by id and PIN.
            var item = new PosLoginUserItem { LocalOperatorId = added.Id, AdSoyad = added.DisplayName };
            Assert.True(PosOperatorStore.TryValidate(item, "4321", out var error), error);
            Assert.False(PosOperatorStore.TryValidate(item, "1234", out error));
            Assert.Equal("Pin hatalı.", error);
        }

        [Fact]
        public void Rapor_Tanimlama_keeps_its_Kapat_button_on_the_form_and_it_closes_the_form()
        {
            using (var form = new FrmRaporTanimlama())
            {
                form.Show();
                // DoEvents lets the shown form finish layout before the button's position is read.
                Application.DoEvents();
                var close = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<SimpleButton>()).Single(b => b.Text == "Kapat");
                // Left at zero or more and right edge within the client width: the button is fully
                // inside the form.
                Assert.InRange(close.Right, close.Width, form.ClientSize.Width);
                close.PerformClick();
                // A form shown with Show is disposed when it closes, so IsDisposed proves the
                // button closed it.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void An_InPos_card_piece_still_unpaid_after_the_card_transaction_is_declined_on_the_second_read()
        {
            var track = new InPosPartialTrack { CreditCard = true, AmountBefore = 100000, PayKurus = 60000, SawCardTransaction = true };
            // Both reads pass identical arguments and the same track, so the change from Continue
            // to Declined can come only from state carried between the calls.
            Func<InPosPartialTenderDecision> read = () => InPosPartialTender.Classify(track, Inpos.InposEcrState.ECR_SALE_OPEN,
                Inpos.InposEcrSaleState.ECR_SALE_IN_PROGRESS, true, 100000, 0, 0);
            Assert.Equal(InPosPartialTenderDecision.Continue, read());
            Assert.Equal(InPosPartialTenderDecision.Declined, read());
        }
    }
}
