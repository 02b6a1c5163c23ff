/*
 * Drives a real MainForm through reflection to check the sale screen: barcode lookup, the search
 * button, product card layout, cart totals and saving a cash sale. The constructor points the
 * local database at a new temp file. It seeds a group, two products and an alternative barcode for
 * Kola, and routes message boxes into a list. Only then does it build the form, whose product list
 * the tests read back. Call, Get and the other helpers reach private members by name, so a renamed
 * member or a changed parameter list fails at run time, not at build. Dispose releases the form
 * and unhooks the static message sink, which would otherwise outlive the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrilaTro.Data;
using BrilaTro.Services;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// The sale screen as the program builds it: a MainForm on a fresh local database with two
    /// products, driven through its own cart, numpad and sale methods.
    /// </summary>
    [Collection("LocalDb")]
    public sealed class SaleScreenTests : IDisposable
    {
        private const string ColaBarcode = "8690000000011";
        private const string ColaAltBarcode = "2000000000015";
        private readonly MainForm _form;
        private readonly List<string> _messages = new List<string>();

        public SaleScreenTests()
        {
            // xUnit creates a new instance for each test, so each test gets its own database file
            // under a unique folder.
            LocalDbContext.ConfigureDatabasePath(Path.Combine(Path.GetTempPath(), "brilatro-sale-" + Guid.NewGuid().ToString("N"), "pos.db"));
            LocalDbInitializer.Initialize();
            long group = new ProductGroupLocalService().InsertGroup("Genel", "G1", 0, true);
            var products = new ProductLocalService();
            long cola = products.InsertProduct("Kola", ColaBarcode, group, 25m, 20m, true);
            products.InsertProduct("Su", "8690000000028", group, 10m, 10m, true);
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // The alternative barcode has multiplier 1 and no unit, so the first test expects
                // it to resolve to Kola through the plain barcode index.
                cmd.CommandText = "INSERT INTO ProductAlternativeBarcodes (ProductId, Barcode, Multiplier, IsActive, UpdatedAt) VALUES (@p, @a, 1, 1, @t)";
                cmd.Parameters.AddWithValue("@p", cola);
                cmd.Parameters.AddWithValue("@a", ColaAltBarcode);
                cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            // Message boxes go to this list instead of opening a dialog, so no test blocks on a
            // modal window; the list is shown as the failure text when the sale test finds no
            // saved row.
            TortadorMessageBox.UiTestSink = text => { _messages.Add(text); return DialogResult.OK; };
            _form = new MainForm(string.Empty);
        }

        public void Dispose()
        {
            _form.Dispose();
            TortadorMessageBox.UiTestSink = null;
        }

        /// <summary>
        /// Takes the first method with this name and this argument count, so two overloads with the
        /// same count cannot be told apart here.
        /// </summary>
        private object Call(string name, params object[] args)
        {
            var method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            // Reflection wraps the method's own exception; rethrowing the inner one keeps its type
            // and stack for the assertion or test failure. The trailing throw is never reached and
            // only lets the catch block end without a value.
            try { return method.Invoke(method.IsStatic ? null : _form, args); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// GetField returns null for a missing name, so a renamed field shows up as a
        /// NullReferenceException here.
        /// </summary>
        private T Get<T>(string field)
            => (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_form);

        /// <summary>
        /// Reads a public field named Name; a null product gives null instead of throwing.
        /// </summary>
        private static string NameOf(object product)
            => (string)product?.GetType().GetField("Name").GetValue(product);

        /// <summary>
        /// Single throws when no product or more than one product has the name, so product names
        /// must stay unique in the seeded data.
        /// </summary>
        private object Product(string name)
            => Get<IEnumerable>("_products").Cast<object>().Single(p => NameOf(p) == name);

        /// <summary>
        /// The added line's quantity is set from the quantity argument; the test fails at once if
        /// the form refuses the product.
        /// </summary>
        private void AddToCart(string name, decimal quantity)
            => Assert.True((bool)Call("AddProductToCart", Product(name), false, (decimal?)quantity, false, false));

        /// <summary>
        /// Strips the lira sign and parses with the current culture, so it expects the label to be
        /// formatted in that same culture.
        /// </summary>
        private static decimal Money(Control label)
            => decimal.Parse(label.Text.Replace("₺", string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture);

        /// <summary>
        /// The order matters: the mode decides what the digits mean, each digit goes through the
        /// key handler as text, and Enter applies the typed value.
        /// </summary>
        private void TypeOnNumpad(MainForm.InputMode mode, string digits)
        {
            Call("SetInputMode", mode);
            foreach (char c in digits)
                Call("KeyPress_Click", c.ToString());
            Call("NumpadEnterClicked");
        }

        [Fact]
        public void BarcodeIndexFindsAProductByItsMainAndAlternativeBarcode()
        {
            // The index must be built before lookups; FindInBarcodeIndex is called directly and
            // relies on this.
            Call("EnsureBarcodeIndex");
            // The scan carries a leading space and a trailing CR LF, so a match shows that lookup
            // trims the input before searching.
            Assert.Equal("Kola", NameOf(Call("FindInBarcodeIndex", " " + ColaBarcode + "\r\n")));
            Assert.Equal("Kola", NameOf(Call("FindInBarcodeIndex", ColaAltBarcode)));
            Assert.Null(Call("FindInBarcodeIndex", "8690000000099"));

            // A pack code stays out of the index; the scan resolves it with its unit and multiplier.
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // The product id comes from a subquery on the main barcode, so the new pack row
                // belongs to Kola without reading its id first.
                cmd.CommandText = "INSERT INTO ProductAlternativeBarcodes (ProductId, Barcode, Unit, Multiplier, IsActive, UpdatedAt) SELECT Id, '2000000000060', 'KOLI', 6, 1, '' FROM Products WHERE Barcode = @b";
                cmd.Parameters.AddWithValue("@b", ColaBarcode);
                cmd.ExecuteNonQuery();
            }
            // The index was built before this row existed; rebuilding is what lets the next
            // assertion show that pack codes are left out.
            Call("RebuildBarcodeIndex");
            Assert.Null(Call("FindInBarcodeIndex", "2000000000060"));
            // Reflection writes out parameters back into this array, so args[1] holds the resolved
            // result after the call.
            var args = new object[] { "2000000000060", null, 0 };
            Assert.True((bool)typeof(MainForm).GetMethod("TryGetExactBarcodeProduct", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_form, args));
            Assert.Equal(6m, (decimal)args[1].GetType().GetField("Multiplier").GetValue(args[1]));
            Assert.Equal("KOLI", args[1].GetType().GetField("AltUnit").GetValue(args[1]));
        }

        [Fact]
        public void AraButtonOpensTheProductSearchWithTheTypedText()
        {
            Get<DevExpress.XtraEditors.TextEdit>("txtBarcode").Text = "Kola";
            string filter = null;
            // The timer is started before the click and stops on the first tick that finds a
            // visible search form. It reads the search box and closes that form, so the click can
            // return.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var pick = Application.OpenForms.OfType<BrilaTro.Forms.ProductSearchPickForm>().FirstOrDefault(f => f.Visible);
                    if (pick == null) return;
                    timer.Stop();
                    // The text is read before Close, while the form's controls still exist.
                    filter = ((Control)typeof(BrilaTro.Forms.ProductSearchPickForm).GetField("_txtSearch", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pick)).Text;
                    pick.Close();
                };
                timer.Start();
                var ara = Descendants(_form).OfType<BrilaTro.Controls.PremiumSearchButton>().Single();
                // OnClick is protected, so it is invoked by reflection to raise Click exactly as a
                // mouse press would.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ara, new object[] { EventArgs.Empty });
            }
            // filter stays null if no search form was ever seen, so this also fails when the
            // button opens nothing.
            Assert.Equal("Kola", filter);
        }

        /// <summary>
        /// Walks the whole control tree depth first, parent before its children, so nested buttons
        /// are found too.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root)
            => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        [Fact]
        public void CardPanelGrowsWhenAWiderViewShowsPooledCardsAgain()
        {
            // 28 added products plus the two seeded ones give the 30 cards counted below.
            for (int i = 0; i < 28; i++)
                Call("AddProduct", "t" + i, "Ürün " + i, 1m, null, System.Drawing.Color.Gray, null, 0m, null);
            // The form is shown so the flow panel lays out its cards and their Bottom values are
            // real.
            _form.Show();
            var all = Get<IList>("_products");
            // A list of the same runtime type as _products, holding only the first product, so the
            // method accepts it.
            var narrow = (IList)Activator.CreateInstance(all.GetType());
            narrow.Add(all[0]);
            // The passes show every card, then one card, then all again. On the last pass every
            // card already exists in the pool and only becomes visible again.
            Call("ApplyProductCardsVisibility", all);
            Call("ApplyProductCardsVisibility", narrow);
            Call("ApplyProductCardsVisibility", all);

            // No card is new or hidden on the last pass, yet the panel must reach the lowest card.
            var flow = Get<FlowLayoutPanel>("flowProducts");
            Assert.Equal(30, flow.Controls.Cast<Control>().Count(c => c.Visible));
            Assert.True(flow.Height >= flow.Controls.Cast<Control>().Max(c => c.Bottom), flow.Height + " < lowest card");
        }

        [Fact]
        public void CartTotalsApplyLineDiscountBasketDiscountAndServiceFee()
        {
            var settings = new AppSettingsService();
            settings.Upsert("ServiceFeeType", ServiceFeeSettings.ModePercent);
            settings.Upsert("ServiceFeeValue", "10");
            settings.Upsert("ServiceFeeScope", ServiceFeeSettings.ScopePerBasket);
            ServiceFeeSettings.Reload();

            AddToCart("Kola", 2m);
            AddToCart("Su", 1m);
            var grid = Get<DataGridView>("gridCart");
            // Selecting a cell on row 0 makes the Kola line the target of the row discount typed
            // next.
            grid.CurrentCell = grid.Rows[0].Cells["ColQty"];
            TypeOnNumpad(MainForm.InputMode.RowDiscount, "5");
            TypeOnNumpad(MainForm.InputMode.GlobalDiscount, "10");
            Call("SetActiveBasketServiceFeeEnabled", true);
            Call("RefreshCartFooterTotals");

            // (2 × 25 − 5) + 10 = 55; less the basket discount 10 = 45; plus 10 % fee = 49.50.
            Assert.Equal(10m, Money(Get<Label>("lblDiscountValue")));
            // 10 % of 45 is 4.50, so the fee is worked out after both discounts.
            Assert.Equal(4.5m, Money(Get<Label>("lblServiceFeeValue")));
            Assert.Equal(49.5m, Money(Get<Label>("lblGrandValue")));
        }

        [Fact]
        public void CashSaleIsSavedLocallyAndEmptiesTheCart()
        {
            AddToCart("Kola", 1m);
            AddToCart("Su", 2m);
            // With one Kola at 25 and two Su at 10, the net is 25 + 20 = 45, the figure the query
            // below expects.
            Call("SaveLocalSale", "Cash", null, null, null, null, null);

            // IsNewRow rows are the grid's blank entry row and are not counted as cart lines.
            Assert.Equal(0, Get<DataGridView>("gridCart").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // One row per sale: its payment type, net total, number of lines and sum of its
                // cash payments.
                cmd.CommandText = "SELECT s.PaymentType, s.NetTotal, (SELECT COUNT(*) FROM LocalSaleLines l WHERE l.LocalSaleId = s.LocalSaleId), (SELECT SUM(Amount) FROM LocalSalePayments p WHERE p.LocalSaleId = s.LocalSaleId AND p.PaymentType = 'Cash') FROM LocalSales s";
                using (var r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read(), string.Join(" | ", _messages));
                    Assert.Equal("Cash", r.GetString(0));
                    Assert.Equal(45m, Convert.ToDecimal(r.GetValue(1)));
                    Assert.Equal(2L, Convert.ToInt64(r.GetValue(2)));
                    Assert.Equal(45m, Convert.ToDecimal(r.GetValue(3)));
                    // A second row would mean the save wrote more than one sale.
                    Assert.False(r.Read());
                }
            }
        }
    }
}
