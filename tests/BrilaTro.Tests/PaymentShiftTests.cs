/*
 * Drives the sale screen's private payment methods by reflection against a fresh local database,
 * then checks the rows those methods leave in the payment, customer, shift and report tables. Each
 * test instance gets its own temporary database and ini path, one seeded product priced 25 with a
 * VAT rate of 20, and customer 7 with a zero balance. It then builds a MainForm whose message
 * boxes answer OK through a test sink. Helpers find non-public MainForm members by name, build the
 * form's private payment-row list, and flatten stored payments into pipe-joined strings that the
 * facts compare against. Timers poll the open forms to click through dialogs that would otherwise
 * block the calling thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrilaTro.Data;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using BrilaTro.Services.DesktopUpdate;
using BrilaTro.UpdateShared;
using DevExpress.XtraEditors;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// The payments of the sale screen, the info receipt and the sales reset, through MainForm's
    /// own sale methods and the services behind the payment, shift and reset screens.
    /// </summary>
    [Collection("LocalDb")]
    public sealed class PaymentShiftTests : IDisposable
    {
        /// <summary>
        /// Created after seeding, so the _products list that AddKola reads holds exactly the one
        /// seeded product, as its Single call requires.
        /// </summary>
        private readonly MainForm _form;

        /// <summary>
        /// xUnit builds a new instance for each fact, so each fact starts on an empty database in a
        /// new GUID-named temp folder. The path settings are static calls, which is why the class
        /// sits in the LocalDb collection, whose tests do not run in parallel.
        /// </summary>
        public PaymentShiftTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brilatro-pay-" + Guid.NewGuid().ToString("N"));
            LocalDbContext.ConfigureDatabasePath(Path.Combine(dir, "pos.db"));
            YazarkasaIniStore.ConfigureFilePathForTests(Path.Combine(dir, "yazarkasa.ini")); // no register
            LocalDbInitializer.Initialize();
            long group = new ProductGroupLocalService().InsertGroup("Genel", "G1", 0, true);
            new ProductLocalService().InsertProduct("Kola", "8690000000011", group, 25m, 20m, true);
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // The fixed Id 7 is the customer that the credit, collection and reset facts use.
                cmd.CommandText = "INSERT INTO Customers (Id, FullName, Phone, Balance) VALUES (7, @n, '5550000000', 0)";
                cmd.Parameters.AddWithValue("@n", "Ali Veli");
                cmd.ExecuteNonQuery();
            }
            // Answers every message box with OK so that sale and reset flows run without a user.
            TortadorMessageBox.UiTestSink = _ => DialogResult.OK;
            _form = new MainForm(string.Empty);
        }

        public void Dispose()
        {
            _form.Dispose();
            // The sink is static, so clearing it keeps this class's answer from reaching other
            // tests.
            TortadorMessageBox.UiTestSink = null;
        }

        /// <summary>
        /// Invokes the first non-public MainForm instance method with the given name and argument
        /// count. It rethrows the inner exception with its original stack, so failures and
        /// Assert.Throws see the method's own error rather than TargetInvocationException.
        /// </summary>
        private object Call(string name, params object[] args)
        {
            var method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(_form, args); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        private void AddKola()
        {
            // Reads the form's private product list; Single fails if the list holds anything other
            // than the seeded product.
            var product = ((IEnumerable)typeof(MainForm).GetField("_products", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_form)).Cast<object>().Single();
            // Adds one unit of the product to the cart; the call must report success.
            Assert.True((bool)Call("AddProductToCart", product, false, (decimal?)1m, false, false));
        }

        /// <summary>
        /// Builds a List of MainForm's private nested PaymentRow type, the element type the sale
        /// method takes for split payments, and fills each row's fields by reflection.
        /// </summary>
        private static IList PaymentRows(params (string Type, decimal Amount, string Org)[] rows)
        {
            var rowType = typeof(MainForm).GetNestedType("PaymentRow", BindingFlags.NonPublic);
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(rowType));
            foreach (var r in rows)
            {
                // The true argument lets Activator use a non-public parameterless constructor.
                object row = Activator.CreateInstance(rowType, true);
                rowType.GetField("PaymentType").SetValue(row, r.Type);
                rowType.GetField("Amount").SetValue(row, r.Amount);
                rowType.GetField("MealVoucherOrganizationName").SetValue(row, r.Org);
                // Stamps each row with the current time in the format the report service uses for
                // sale dates.
                rowType.GetField("CreatedAt").SetValue(row, PosReportDataService.FormatSaleDateTime(DateTime.Now));
                list.Add(row);
            }
            return list;
        }

        private static List<string> Payments()
        {
            var result = new List<string>();
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // Each string is sale type|payment type|amount|POS account|voucher organization,
                // with nulls read as empty text and rows in insert order. A fact can therefore
                // compare the whole payment table in one assertion.
                cmd.CommandText = "SELECT s.PaymentType, p.PaymentType, p.Amount, IFNULL(p.PosAccountName, ''), IFNULL(p.MealVoucherOrganizationName, '') FROM LocalSalePayments p JOIN LocalSales s ON s.LocalSaleId = p.LocalSaleId ORDER BY p.Id";
                // Amounts use 0.## in the invariant culture, so 25 prints as 25 and 12.5 as 12.5
                // whatever the thread culture.
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        result.Add(string.Join("|", r.GetString(0), r.GetString(1), Convert.ToDecimal(r.GetValue(2)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), r.GetString(3), r.GetString(4)));
            }
            return result;
        }

        /// <summary>
        /// Card, split and partial sales each keep their own payment rows. The card row carries the
        /// POS account name, and the split sale keeps its voucher organization. The partial call
        /// with 10 and 15 stores a cash row and a card row under sale type Partial.
        /// </summary>
        [Fact]
        public void CardMealVoucherAndPartialSales_KeepTheirPaymentRows()
        {
            AddKola();
            Call("SaveLocalSale", "Card", null, null, new PosAccountSelection { PosAccountCloudId = "pa-1", PosAccountName = "Ziraat POS" }, null, null);
            AddKola();
            Call("SaveLocalSale", "Partial", (decimal?)25m, PaymentRows(("YemekCeki", 20m, "Sodexo"), ("Cash", 5m, null)), null, null, null);
            AddKola();
            Call("SaveLocalSalePartial", 10m, 15m, null, null, null);

            Assert.Equal(new[]
            {
                "Card|Card|25|Ziraat POS|",
                "Partial|YemekCeki|20||Sodexo", "Partial|Cash|5||",
                "Partial|Cash|10||", "Partial|Card|15||",
            }, Payments());
        }

        [Fact]
        public void ASecondCardClickWhileTheFirstCardSaleWaits_StartsNoSecondSale()
        {
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // Seeds two POS accounts for the picker to list; the stored sale must name the
                // second one.
                cmd.CommandText = "INSERT INTO LocalPosAccounts (CloudId, AccountName) VALUES ('pa-1', 'Ziraat POS'), ('pa-2', 'Garanti POS')";
                cmd.ExecuteNonQuery();
            }
            AddKola();
            int maxOpen = 0;
            bool clickedAgain = false;
            using (var timer = new Timer { Interval = 100 })
            {
                // Every 100 ms, counts the visible account pickers and keeps the highest count in
                // maxOpen, which must stay 1. The first tick that sees a picker queues a second
                // card click, and later ticks confirm every visible picker.
                timer.Tick += (s, e) =>
                {
                    var open = Application.OpenForms.OfType<PosAccountPickerForm>().Where(f => f.Visible).ToList();
                    maxOpen = Math.Max(maxOpen, open.Count);
                    if (open.Count == 0) return;
                    // BeginInvoke runs the second click once this tick returns, while the first
                    // picker is still open. The clickedAgain flag makes sure it is queued only
                    // once.
                    if (!clickedAgain) { clickedAgain = true; _form.BeginInvoke((Action)(() => Call("btnPayCard_Click", _form, EventArgs.Empty))); return; }
                    foreach (var picker in open)
                        typeof(PosAccountPickerForm).GetMethod("ConfirmSelection", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(picker, null);
                };
                timer.Start();
                // The timer ticks while this call waits on the picker, so both the second click
                // and the confirmation happen inside it.
                Call("btnPayCard_Click", _form, EventArgs.Empty);
            }
            Assert.Equal(1, maxOpen);
            Assert.Equal(new[] { "Card|Card|25|Garanti POS|" }, Payments());
        }

        [Fact]
        public void CreditSaleRaisesTheCustomersDebt_AndACollectionLowersIt()
        {
            // Puts customer 7 into the form's private selected-customer field before the credit
            // sale.
            typeof(MainForm).GetField("_selectedCustomer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_form, new CustomerService().GetById(7));
            AddKola();
            Call("SaveLocalSale", "Credit", (decimal?)0m, null, null, null, null);
            // A credit sale of 25 raises the open debt from 0 to 25. Collecting 10 in cash then
            // brings both the open debt and the stored balance to 15.
            Assert.Equal(25m, CustomerService.GetOpenDebt(7));

            CustomerCollectionService.RecordCollection(7, "Ali Veli", 10m, "Cash", null, "Kasiyer", null, null, null);
            Assert.Equal(15m, CustomerService.GetOpenDebt(7));
            Assert.Equal(15m, new CustomerService().GetById(7).Balance);
        }

        [Fact]
        public void InfoReceiptAfterASale_WritesItsMissingTemplateAndBindsTheSale()
        {
            // Deletes the receipt template so the fact can see the sale write it again once info
            // receipts are enabled.
            string template = ReportDefinitionLocalService.ResolveTemplatePath("bilgi_fisi.frx");
            File.Delete(template);
            new AppSettingsService().Upsert("PrintInfoReceiptEnabled", "True");
            AddKola();
            Call("SaveLocalSale", "Cash", null, null, null, null, (bool?)false);

            Assert.True(File.Exists(template));
            string saleId;
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT LocalSaleId FROM LocalSales";
                // Only one sale exists, so ExecuteScalar returns its id.
                saleId = (string)cmd.ExecuteScalar();
            }
            var model = InfoReceiptPrintService.BuildModelForLocalSale(saleId);
            Assert.Equal("Kola", model.Lines.Single().ProductName);
            Assert.Equal(25m, model.Payments.Single().Amount);
        }

        [Fact]
        public void SalesReset_NeedsItsPassword_AndClearsSalesShiftsAndCollections()
        {
            // The password is compared as typed: a trailing space makes it fail.
            Assert.False(PosSalesResetService.IsAuthorizedResetPassword("112233 "));
            Assert.True(PosSalesResetService.IsAuthorizedResetPassword("112233"));

            var shift = PosShiftService.OpenShift("Kasiyer", 0m);
            AddKola();
            Call("SaveLocalSale", "Cash", null, null, null, null, null);
            // Ties the collection to the open shift, so the reset has a sale, a shift and a
            // collection to clear.
            CustomerCollectionService.RecordCollection(7, "Ali Veli", 5m, "Cash", shift.Id, "Kasiyer", null, null, null);
            Assert.Single(PosShiftService.ListShifts());

            // Reports one deleted sale; afterwards no payments and no shifts remain.
            var result = PosSalesResetService.ClearAllSalesData();
            Assert.Equal(1, result.SalesDeleted);
            Assert.Empty(Payments());
            Assert.Empty(PosShiftService.ListShifts());
        }

        [Fact]
        public void CashTypedWithADotDecimal_IsTakenAsTyped_WhileAGroupedThousandStays()
        {
            // Switches to tr-TR, where the comma is the decimal separator and the dot groups
            // thousands, and restores the caller's culture in finally.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try
            {
                // Types the text into the cash form's private amount box, runs its private Submit,
                // and returns the amount the form accepted.
                decimal Received(string typed)
                {
                    using (var cash = new PaymentAmountForm(1m, false))
                    {
                        ((Control)typeof(PaymentAmountForm).GetField("_txtReceivedAmount", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cash)).Text = typed;
                        typeof(PaymentAmountForm).GetMethod("Submit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cash, null);
                        return cash.ReceivedAmount;
                    }
                }

                // Under tr-TR the form reads 12.5 as twelve and a half, but reads 1.250 as 1250,
                // keeping the dot there as a thousands group.
                Assert.Equal(12.5m, Received("12.5"));
                Assert.Equal(1250m, Received("1.250"));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ReportsBackTheVatOutOfTheGross_InTheDepartmentReportAndTheXzView()
        {
            AddKola();
            Call("SaveLocalSale", "Cash", null, null, null, null, null);

            var department = PosReportDataService.GetDepartmentSales(PosReportDataService.GetTodayRange()).Rows.Cast<DataRow>().Single();
            // The price of 25 includes 20% VAT, so the VAT is backed out of the gross: 25 × 20 /
            // 120 = 4.1666…, compared to six places in the department report.
            Assert.Equal(25d * 20 / 120, (double)department["kdv_tutari"], 6);
            using (var reports = new ReportsModalForm("Kasiyer"))
            {
                // BuildTable is private, so it is invoked directly with the X report kind and the
                // current period range.
                var build = typeof(ReportsModalForm).GetMethod("BuildTable", BindingFlags.Instance | BindingFlags.NonPublic);
                var x = (DataTable)build.Invoke(reports, new object[] { PosReportKind.XReport, PosZReportService.GetCurrentPeriodRange() });
                // The X report row for the 20% rate shows the same VAT rounded to two places,
                // 4.17.
                Assert.Equal(4.17d, x.Select("aciklama = 'KDV %20'").Single()["tutar"]);
            }
        }

        [Fact]
        public void SalesResetOnTheReportsScreen_RefusesAWrongPassword_AndTheRightOneClearsTheSalesWithTheirCounts()
        {
            AddKola();
            Call("SaveLocalSale", "Cash", null, null, null, null, null);
            var messages = new List<string>();
            // Replaces the constructor's sink to collect every message text while still answering
            // OK.
            TortadorMessageBox.UiTestSink = text => { messages.Add(text); return DialogResult.OK; };
            using (var reports = new ReportsModalForm("Kasiyer"))
            using (var timer = new Timer { Interval = 200 })
            {
                // Every 200 ms, looks for the visible password dialog. Once it is found, the timer
                // stops so the dialog is handled only once, then a wrong password and the right
                // one are each submitted through the continue button.
                timer.Tick += (_, __) =>
                {
                    var dialog = Application.OpenForms.OfType<SalesResetPasswordForm>().FirstOrDefault(f => f.Visible);
                    if (dialog == null) return;
                    timer.Stop();
                    var ok = dialog.Controls.OfType<SimpleButton>().Single(b => b.Text == "Devam");
                    foreach (string password in new[] { "1234", "112233" })
                    {
                        dialog.Controls.OfType<TextEdit>().Single().Text = password;
                        ok.PerformClick();
                    }
                };
                reports.Show();
                timer.Start();
                // Clicking the reset button opens the password dialog, and the timer ticks while
                // it waits. The button is found by its caption among the buttons of the form's
                // flow panels.
                reports.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<SimpleButton>())
                    .Single(b => b.Text == "Satışları Sıfırla").PerformClick();
            }

            Assert.Contains("Şifre hatalı.", messages);
            // After the right password, the summary message reports one sale and one payment
            // removed.
            Assert.Contains(messages, m => m.Contains("• Satış: 1") && m.Contains("• Ödeme: 1"));
            Assert.Empty(Payments());
        }

        [Fact]
        public void ShiftOpenedFromReports_RefusesASecondOpen_HoldsItsSales_AndListsClosedAfterClosing()
        {
            var shift = PosShiftService.OpenShift("Kasiyer", 0m);
            // Only one shift can be open: a second open while the first is still open throws.
            Assert.Throws<InvalidOperationException>(() => PosShiftService.OpenShift("Kasiyer", 0m));
            AddKola();
            Call("SaveLocalSale", "Cash", null, null, null, null, null);

            // The sale made while the shift is open is listed under that shift with its 25 net
            // total.
            Assert.Equal(25m, PosShiftService.GetShiftSales(shift.Id).Single().NetTotal);
            Assert.Equal("Open", PosShiftService.ListShifts().Single().Status);
            PosShiftService.CloseShift(shift.Id, "Kasiyer");
            Assert.Equal("Closed", PosShiftService.ListShifts().Single().Status);
        }

        [Fact]
        public void AStartAfterAnUpdate_AsksForTheWebShortcut_ButAStartAfterARollbackDoesNot()
        {
            try
            {
                // The rollback flag suppresses the web shortcut prompt even when the update flag
                // is present; the update flag alone sets it.
                DesktopUpdateCoordinator.NotifyStartupHealthIfNeeded(new[] { "--after-update", "--rollback-done" });
                Assert.False(DesktopUpdateCoordinator.PromptWebShortcutAfterUpdate);
                DesktopUpdateCoordinator.NotifyStartupHealthIfNeeded(new[] { "--after-update" });
                Assert.True(DesktopUpdateCoordinator.PromptWebShortcutAfterUpdate);
            }
            finally
            {
                // The prompt flag is static, so finally runs the rollback case again to leave it
                // false. It then deletes the health file for the current version so that no
                // startup marker remains.
                DesktopUpdateCoordinator.NotifyStartupHealthIfNeeded(new[] { "--after-update", "--rollback-done" });
                File.Delete(UpdatePaths.HealthFile(AppVersionInfo.Canonical));
            }
        }
    }
}
