/*
 * Runs the payment side of the POS main form: cash, card, credit (veresiye) and partial sales,
 * customer debt collections, and reprinting the last sale's receipt. The sale handlers first check
 * the sale block, the user's permission and the shift. Then the active fiscal device must approve
 * the sale before SaveLocalSale or SaveLocalSalePartial records it, and a failed or cancelled
 * device step returns without a local save. TryFiscalSaleBeforeLocalSave picks the device routine
 * by the brand switches in YazarkasaIniStore. Cash sales first probe reachability through
 * CheckCashRegisterReachableSync and can fall back to an offline save. Device calls run on the
 * thread pool while the UI thread pumps messages inside EnterYazarkasaUiLock/LeaveYazarkasaUiLock,
 * and in-progress flags block a second click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Forms;
using BrilaTro.Services;
using Services = BrilaTro.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Threading.Tasks;
using System.Windows.Forms.Layout;
using DevExpress.LookAndFeel;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.Utils;
using System.Linq;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Records a payment against the selected customer's debt. The customer is reloaded from
        /// CustomerService so the collection form sees the current balance. The held object is used
        /// when the lookup returns null. After the form and the fiscal step succeed, one collection
        /// record is written per positive payment part, a summary with the remaining debt is shown,
        /// and the selection is cleared.
        /// </summary>
        private void TryRunCustomerCollection()
        {
            // Nothing happens unless a valid customer is selected; the form is never opened for a
            // missing customer.
            if (!HasValidSelectedCustomer(_selectedCustomer)) return;

            var customerService = new Services.CustomerService();
            var customer = customerService.GetById(_selectedCustomer.Id);
            if (customer == null) customer = _selectedCustomer;
            _selectedCustomer = customer;
            UpdateSelectedCustomerPanel();

            // A cancelled or failed form clears the selected customer so the next basket sale does
            // not carry it.
            if (!CustomerCollectionForm.TryCollect(this, customer, out var collection))
            {
                ClearSelectedCustomer();
                return;
            }

            // The fiscal step comes before any local write; if it fails the method returns with
            // the customer still selected and nothing recorded.
            if (!TryFiscalCollectionBeforeLocalSave(customer, collection))
                return;

            try
            {
                // Every record written below carries the same open shift id, read once per
                // collection.
                var shiftId = Services.PosShiftService.GetOpenShiftId();

                // Only the cash record carries the Hugin status, document id and receipt number;
                // the card record at 62 passes nulls. With cash 100 and card 50, two records are
                // written: 100 "Cash" with the Hugin fields and 50 "Card" without them.
                if (collection.CashAmount > 0)
                {
                    Services.CustomerCollectionService.RecordCollection(
                        collection.CustomerId,
                        collection.CustomerName,
                        collection.CashAmount,
                        "Cash",
                        shiftId,
                        CurrentUserDisplayName,
                        collection.HuginStatus,
                        collection.HuginDocumentId,
                        collection.HuginReceiptNo);
                }

                if (collection.CardAmount > 0)
                {
                    Services.CustomerCollectionService.RecordCollection(
                        collection.CustomerId,
                        collection.CustomerName,
                        collection.CardAmount,
                        "Card",
                        shiftId,
                        CurrentUserDisplayName,
                        null,
                        null,
                        null);
                }

                // Single-amount form result: used only when neither split part is positive. A
                // blank PaymentType is recorded as "Cash". If Amount is also zero or negative, no
                // record is written, but the summary below is still shown.
                if (collection.CashAmount <= 0 && collection.CardAmount <= 0 && collection.Amount > 0)
                {
                    Services.CustomerCollectionService.RecordCollection(
                        collection.CustomerId,
                        collection.CustomerName,
                        collection.Amount,
                        string.IsNullOrWhiteSpace(collection.PaymentType) ? "Cash" : collection.PaymentType,
                        shiftId,
                        CurrentUserDisplayName,
                        collection.HuginStatus,
                        collection.HuginDocumentId,
                        collection.HuginReceiptNo);
                }

                // Once a Hugin receipt has a local record, the pending PC-Link entry is marked
                // saved and deleted. Errors there are swallowed so they cannot turn an already
                // recorded collection into a failure message.
                if (!string.IsNullOrWhiteSpace(collection.HuginReceiptNo))
                {
                    try
                    {
                        Services.HuginPcLinkPending.NoteLocalSaleSaved();
                        Services.HuginPcLinkPending.Delete();
                    }
                    catch
                    {
                    }
                }

                // The customer is read again so the summary shows the balance after the
                // collection. A negative balance or a missing customer is shown as 0.00, because
                // of Math.Max with 0.
                var updated = new Services.CustomerService().GetById(collection.CustomerId);
                var remainingDebt = Math.Max(0m, updated?.Balance ?? 0m);
                var details = new List<string>();
                if (collection.CashAmount > 0)
                    details.Add("Nakit " + collection.CashAmount.ToString("N2", CultureInfo.CurrentCulture) + " ₺");
                if (collection.CardAmount > 0)
                    details.Add("Kart " + collection.CardAmount.ToString("N2", CultureInfo.CurrentCulture) + " ₺");
                if (!string.IsNullOrWhiteSpace(collection.HuginReceiptNo))
                    details.Add("Hugin Fiş No: " + collection.HuginReceiptNo);
                // Fallback line when neither split part was positive: PaymentType "Card" (any
                // letter case) is labelled as credit card, and every other value as cash.
                if (details.Count == 0)
                {
                    details.Add((string.Equals(collection.PaymentType, "Card", StringComparison.OrdinalIgnoreCase) ? "Kredi kartı" : "Nakit") + " " +
                                collection.Amount.ToString("N2", CultureInfo.CurrentCulture) + " ₺");
                }
                TortadorMessageBox.Show(this,
                    collection.CustomerName + Environment.NewLine + string.Join(Environment.NewLine, details) + Environment.NewLine +
                    "Toplam tahsilat: " + collection.Amount.ToString("N2", CultureInfo.CurrentCulture) + " ₺" + Environment.NewLine +
                    "Kalan borç: " + remainingDebt.ToString("N2", CultureInfo.CurrentCulture) + " ₺",
                    "Tahsilat tamamlandı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // On success the selection is cleared, an open customers window is reloaded so its
                // balances match, and pending sales are pushed at once.
                ClearSelectedCustomer();
                if (_customersForm != null && !_customersForm.IsDisposed)
                    _customersForm.ReloadCustomers();
                SyncPendingSalesImmediately();
            }
            catch (Exception ex)
            {
                // Any exception from recording, lookup or the summary is shown as a warning; the
                // selected customer is kept because ClearSelectedCustomer is not reached.
                TortadorMessageBox.Show(this, ex.Message, "Müşteri Tahsilat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Clears the customer both on the form and on the active basket, so switching baskets
        /// cannot bring the old customer back.
        /// </summary>
        private void ClearSelectedCustomer()
        {
            _selectedCustomer = null;
            // Makes sure _posBaskets exists before it is indexed; the bounds check then skips an
            // out-of-range active index instead of throwing.
            EnsurePosBasketsInitialized();
            if (_activeBasketIndex >= 0 && _activeBasketIndex < _posBaskets.Length)
                _posBaskets[_activeBasketIndex].SelectedCustomer = null;
            UpdateSelectedCustomerPanel();
        }

        private static string ExtractHostFromUrlOrIp(string rawIp, string rawUrl)
        {
            if (!string.IsNullOrWhiteSpace(rawIp))
            {
                var ip = rawIp.Trim();
                if (ip.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    ip.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // An IP value written as an http(s) URL is parsed as a Uri; if that parse
                    // fails it falls through to the colon split below.
                    if (Uri.TryCreate(ip, UriKind.Absolute, out var parsedIp))
                        return parsedIp.Host;
                }

                // Only a colon after the first character cuts the text, so a value starting with
                // ':' is returned unchanged.
                var colonIndex = ip.IndexOf(':');
                if (colonIndex > 0)
                    return ip.Substring(0, colonIndex);

                return ip;
            }

            if (!string.IsNullOrWhiteSpace(rawUrl) && Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var parsedUrl))
                return parsedUrl.Host;

            return null;
        }

        private static bool QuickTcpPortCheck(string host, int port, int timeoutMs = 1000)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
                return false;

            var normalizedHost = host.Trim();
            // These two values return false without a connection attempt.
            if (normalizedHost == "0.0.0.0" || normalizedHost == "...")
                return false;

            if (normalizedHost.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                normalizedHost = normalizedHost.Substring(7);
            else if (normalizedHost.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                normalizedHost = normalizedHost.Substring(8);
            else if (normalizedHost.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
                normalizedHost = normalizedHost.Substring(5);
            else if (normalizedHost.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                normalizedHost = normalizedHost.Substring(6);

            var slash = normalizedHost.IndexOf('/');
            if (slash >= 0)
                normalizedHost = normalizedHost.Substring(0, slash);

            var firstColon = normalizedHost.IndexOf(':');
            if (firstColon >= 0)
            {
                // Only a positive parsed port replaces the argument; "pos:abc" keeps the
                // argument's port, but the host is still cut at the colon.
                if (int.TryParse(normalizedHost.Substring(firstColon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPort) && parsedPort > 0)
                    port = parsedPort;
                normalizedHost = normalizedHost.Substring(0, firstColon);
            }

            if (string.IsNullOrWhiteSpace(normalizedHost))
                return false;

            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var connectTask = client.ConnectAsync(normalizedHost, port);
                    // Waits on the calling thread for whichever ends first, the connect or the
                    // delay. If the delay wins, disposing the client ends the attempt and false is
                    // returned. Connect errors land in the catch and also give false.
                    var completed = System.Threading.Tasks.Task.WhenAny(connectTask, System.Threading.Tasks.Task.Delay(timeoutMs)).GetAwaiter().GetResult();
                    return completed == connectTask && client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether the configured fiscal device can be reached. The brand comes from the
        /// "General/ActiveBrand" ini value. For most brands a live session counts at once, and
        /// otherwise a configured address is checked with a short TCP or serial-port test. An empty
        /// or unlisted brand gives false, and any exception is logged and gives false. It blocks,
        /// so it runs only through Task.Run in the timeout wrapper below.
        /// </summary>
        private bool CheckCashRegisterReachableSync()
        {
            try
            {
                var activeBrand = Services.YazarkasaIniStore.NormalizeBrand(Services.YazarkasaIniStore.Open().Read("General", "ActiveBrand", ""));
                if (string.IsNullOrWhiteSpace(activeBrand))
                    return false;

                switch (activeBrand)
                {
                    case "INPOS":
                        if (Services.InPosFiscalService.Instance.IsConnected)
                            return true;

                        var ini = Services.YazarkasaIniStore.Open();
                        string inposIp = (ini.Read("InPOS", "Ip", "") ?? string.Empty).Trim();
                        // The `?? "2005"` applies only when Read returns null. An empty,
                        // unparseable or non-positive port also ends at 2005 through the TryParse
                        // branch.
                        if (!int.TryParse((ini.Read("InPOS", "Port", "") ?? "2005").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var inposPort) || inposPort <= 0)
                            inposPort = 2005;
                        return QuickTcpPortCheck(inposIp, inposPort, 1000);

                    case "BEKOX30":
                        if (Services.BekoX30FiscalService.Instance.IsConnected)
                            return true;
                        // BEKOX30 has no port test here. Connect is called and its boolean is the
                        // answer; its error text is discarded.
                        return Services.BekoX30FiscalService.Instance.Connect(out _);

                    case "HUGIN":
                        if (Services.HuginPcLinkConnection.IsConnected)
                            return true;
                        var hcfg = Services.HuginPcLinkSettings.Load();
                        if (hcfg == null || string.IsNullOrWhiteSpace(hcfg.DeviceIp))
                            return false;
                        // A non-positive configured port falls back to
                        // HuginPcLinkSettings.DefaultPort.
                        int hport = hcfg.Port > 0 ? hcfg.Port : Services.HuginPcLinkSettings.DefaultPort;
                        return QuickTcpPortCheck(hcfg.DeviceIp, hport, 1000);

                    case "PAYGO":
                        if (Services.PaygoFiscalService.Instance.IsCashierLoggedIn)
                            return true;

                        // The communicate config file is tried first. In serial mode the device
                        // counts as reachable when the named port appears among the system's
                        // serial port names (case-insensitive); the device itself is not
                        // contacted. In TCP mode the server port falls back to 41200 when missing
                        // or not positive.
                        if (Services.PaygoFiscalService.TryReadCommunicateConfigFile(out var serialFromFile, out var serialPortFromFile, out var serverAddrFromFile, out var serverPortFromFile))
                        {
                            if (serialFromFile)
                            {
                                if (string.IsNullOrWhiteSpace(serialPortFromFile))
                                    return false;

                                var ports = System.IO.Ports.SerialPort.GetPortNames();
                                return ports.Any(p => string.Equals(p, serialPortFromFile, StringComparison.OrdinalIgnoreCase));
                            }
                            else
                            {
                                if (!int.TryParse(serverPortFromFile, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tcpPortFile) || tcpPortFile <= 0)
                                    tcpPortFile = 41200;
                                return QuickTcpPortCheck(serverAddrFromFile, tcpPortFile, 1000);
                            }
                        }

                        // Used only when the file could not be read, with the same serial and TCP
                        // rules; when this also returns null the device counts as unreachable.
                        var pgCfg = Services.PaygoFiscalService.Instance.ReadCommunicateConfig();
                        if (pgCfg != null)
                        {
                            if (pgCfg.IsSerial)
                            {
                                if (string.IsNullOrWhiteSpace(pgCfg.SerialPort))
                                    return false;

                                var ports = System.IO.Ports.SerialPort.GetPortNames();
                                return ports.Any(p => string.Equals(p, pgCfg.SerialPort, StringComparison.OrdinalIgnoreCase));
                            }

                            int port = pgCfg.ServerPort > 0 ? pgCfg.ServerPort : 41200;
                            return QuickTcpPortCheck(pgCfg.ServerAddr, port, 1000);
                        }

                        return false;

                    case "PAVO":
                        var pv = Services.Pavo.PavoRestIniSettings.Load();
                        if (pv == null)
                            return false;
                        // PAVO has no live-session shortcut. The host comes from DeviceIp or else
                        // BaseUrl, and the port falls back to the suggested HTTPS port.
                        string pavoHost = ExtractHostFromUrlOrIp(pv.DeviceIp, pv.BaseUrl);
                        if (string.IsNullOrWhiteSpace(pavoHost))
                            return false;
                        int pavoPort = pv.Port > 0 ? pv.Port : Services.Pavo.PavoRestIniSettings.SuggestedHttpsPort;
                        return QuickTcpPortCheck(pavoHost, pavoPort, 1000);

                    case "PROPAY":
                        if (Services.ProPay.ProPaySession.IsReady)
                            return true;
                        var pp = Services.ProPay.ProPayIniSettings.Load();
                        if (pp == null)
                            return false;
                        string propayHost = ExtractHostFromUrlOrIp(pp.Ip, pp.ReconnectUrl);
                        if (string.IsNullOrWhiteSpace(propayHost))
                            return false;
                        // A non-positive pair port falls back to the websocket client's PairPort.
                        int propayPort = pp.PairPort > 0 ? pp.PairPort : Services.ProPay.ProPayWebSocketClient.PairPort;
                        return QuickTcpPortCheck(propayHost, propayPort, 1000);
                }
            }
            catch (Exception ex)
            {
                Services.FiscalDiagnosticLog.Exception("TORTADOR", "FISCAL_REACHABILITY_SYNC", ex);
                return false;
            }

            // Reached only for a brand that none of the switch cases match.
            return false;
        }

        /// <summary>
        /// Runs the blocking probe on the thread pool with an overall limit, leaving room for one
        /// 1000 ms port check. If the delay wins, the probe keeps running in the background, its
        /// result is ignored, and a timeout is logged. ConfigureAwait(true) resumes on the UI
        /// thread, which the caller then uses for dialogs.
        /// </summary>
        private async Task<bool> CheckCashRegisterReachableWithTimeoutAsync(int timeoutMs = 1500)
        {
            try
            {
                var probeTask = Task.Run(() => CheckCashRegisterReachableSync());
                var timeoutTask = Task.Delay(timeoutMs);
                var completed = await Task.WhenAny(probeTask, timeoutTask).ConfigureAwait(true);
                if (completed == probeTask)
                    return await probeTask.ConfigureAwait(true);

                Services.FiscalDiagnosticLog.Info("TORTADOR", "FISCAL_PROBE", "TIMEOUT", $"Yazarkasa erişim kontrolü zaman aşımına uğradı ({timeoutMs}ms).");
                return false;
            }
            catch (Exception ex)
            {
                Services.FiscalDiagnosticLog.Exception("TORTADOR", "FISCAL_PROBE", ex);
                return false;
            }
        }

        private async void btnPayCash_Click(object sender, EventArgs e)
        {
            // A click while a cash sale is running, including during the awaits below, is ignored;
            // the finally resets the flag on every exit after it is set.
            if (_cashSaleInProgress) return;
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasCashSalePermission())
            {
                TortadorMessageBox.Show(this, "Nakit satış için yetkiniz bulunmamaktadır.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryPrepareShiftForSale()) return;

            _cashSaleInProgress = true;
            try
            {
                // cash holds the amount the customer handed over; it is sent to the device only
                // when the change dialog supplied it.
                decimal cash = 0m;
            bool hasCashOverride = false;
            // The change dialog is on by default and opens only for a positive grand total;
            // cancelling it abandons the sale. For a total of 87.50 paid with 100, cash becomes
            // 100 and goes to the fiscal routine as cashOverride.
            if (_appSettings.GetBool("ChangeAmountEnabled", true))
            {
                var sale = ParseLabelMoney(lblGrandValue?.Text);
                if (sale > 0m)
                {
                    using (var form = new PaymentAmountForm(sale, false))
                    {
                        if (form.ShowDialog(this) != DialogResult.OK)
                            return;
                        cash = form.ReceivedAmount;
                        hasCashOverride = true;
                    }
                }
            }

            // With a fiscal device configured, a reachable device must approve the sale or nothing
            // is saved. An unreachable one is logged and the sale is saved offline with
            // fiscalReceiptIssued false. Without a device the flag also stays false.
            var useFiscal = Services.YazarkasaIniStore.UseFiscalDevice();
            bool fiscalReceiptIssued = false;
            if (useFiscal)
            {
                var isReachable = await CheckCashRegisterReachableWithTimeoutAsync(1500);

                if (isReachable)
                {
                    if (!await TryFiscalSaleBeforeLocalSave(
                        creditCard: false,
                        cashOverride: hasCashOverride ? (decimal?)cash : null)
                        .ConfigureAwait(true))
                        return;

                    fiscalReceiptIssued = true;
                }
                else
                {
                    Services.FiscalDiagnosticLog.Info("TORTADOR", "CASH_SALE", "OFFLINE_FALLBACK", "Yazarkasaya ulaşılamadı. Nakit satış offline olarak tamamlanıyor.");
                    fiscalReceiptIssued = false;
                }
            }

            // The local save is routed through RunOnPosUi so it runs on the UI thread even if the
            // continuation is elsewhere.
            RunOnPosUi(() => SaveLocalSale("Cash", fiscalReceiptIssuedOverride: fiscalReceiptIssued));
            }
            finally
            {
                _cashSaleInProgress = false;
            }
        }

        /// <summary>
        /// Runs the action on the form's UI thread. Off that thread Invoke blocks until the action
        /// has finished; on it, or before the handle exists, the action runs inline. A null action
        /// or a disposed form does nothing.
        /// </summary>
        private void RunOnPosUi(Action action)
        {
            if (action == null || IsDisposed) return;
            if (IsHandleCreated && InvokeRequired)
            {
                Invoke(action);
                return;
            }
            action();
        }

        /// <summary>
        /// Static, so it is shared by every MainForm instance; only btnPayCard_Click sets and
        /// resets it.
        /// </summary>
        private static bool _cardSaleInProgress;

        private async void btnPayCard_Click(object sender, EventArgs e)
        {
            // As for cash, this flag stops a second click from starting another card sale while
            // the picker, the device wait or the awaits below pump messages. The finally block
            // resets it on every exit.
            if (_cardSaleInProgress) return;
            // Unlike cash, a card sale makes no reachability probe and has no offline fallback: a
            // device that fails or cannot be reached stops the sale.
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasCardSalePermission())
            {
                TortadorMessageBox.Show(this, "Kredi kartı satışı için yetkiniz bulunmamaktadır.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryPrepareShiftForSale()) return;

            _cardSaleInProgress = true;
            try
            {
            // Cancelling the POS account picker ends the sale; a warning is shown only when the
            // picker returned a message.
            if (!PosAccountPickerForm.TryPick(this, out var posSel, out var posMsg))
            {
                if (!string.IsNullOrWhiteSpace(posMsg))
                    TortadorMessageBox.Show(this, posMsg, "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The chosen POS account's cloud id and name are handed to the diagnostic log before
            // the device call.
            Services.FiscalDiagnosticLog.SetPendingPosAccount(posSel?.PosAccountCloudId, posSel?.PosAccountName);

            if (!await TryFiscalSaleBeforeLocalSave(creditCard: true, posSelection: posSel).ConfigureAwait(true))
                return;

            // The picker's message text is saved with the sale as its POS account info.
            SaveLocalSale("Card", posSelection: posSel, posAccountInfo: posMsg);
            }
            finally
            {
                _cardSaleInProgress = false;
            }
        }

        /// <summary>Veresiye: the sale goes on the selected customer's account; without one the customer picker opens first.</summary>
        private void btnPayCredit_Click(object sender, EventArgs e)
        {
            // Credit sales skip the in-progress flag and the reachability probe; the checks run in
            // order, and an empty basket is reported before the shift is touched.
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasCreditSalePermission())
            {
                TortadorMessageBox.Show(this, "Veresiye satış için yetkiniz bulunmamaktadır.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (BuildCartLines().Count == 0)
            {
                TortadorMessageBox.Show(this, "Sepet boş.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!TryPrepareShiftForSale()) return;
            // Without a customer the picker opens and OnCustomerSelected finishes the sale.
            if (!TryEnsureCustomerForCreditSale()) return;
            // Only the Beko X30 step runs here; a false return aborts before the local credit
            // record is written.
            if (!TryBekoCreditSaleFiscalBeforeLocalSave()) return;
            SaveLocalSale("Credit", 0m);
        }

        /// <summary>
        /// Parçalı ödeme: the split is taken in the partial payment window, sent to the active
        /// fiscal device where one is on, and then saved with its cash and card parts.
        /// </summary>
        private async void btnPayPartial_Click(object sender, EventArgs e)
        {
            // Partial payment has no in-progress flag; the basket and a positive grand total are
            // both required before the shift is prepared.
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasPartialPaymentPermission())
            {
                TortadorMessageBox.Show(this, "Parçalı ödeme için yetkiniz bulunmamaktadır.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var cartLines = BuildCartLines();
            decimal grand = ParseLabelMoney(lblGrandValue?.Text);
            if (cartLines.Count == 0 || grand <= 0m)
            {
                TortadorMessageBox.Show(this, "Sepet boş.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!TryPrepareShiftForSale()) return;

            // Three paths follow. Paygo handles the device inside the payment window. INPOS sends
            // the pieces and saves at once. Every other setup takes the split first and then runs
            // the matching brand step. With any other brand, or no device, the split is saved with
            // no device call in this handler.
            bool fiscal = YazarkasaIniStore.UseFiscalDevice();
            PartialPaymentResult? partial;
            if (fiscal && YazarkasaIniStore.IsPaygoYazarkasaActive())
            {
                // The partial payment window sends each piece to the Paygo device itself.
                if (!PartialPaymentForm.TryGetPartialPaymentWithPaygo(this, grand, BuildPaygoSaleLinesFromCart(), out partial, out var cleared, _paygoOpenReceiptAwaitingPayment) || partial == null)
                {
                    // The current _paygoOpenReceiptAwaitingPayment value goes into the window. It
                    // is reset when the window reports cleared, even on cancel, and after any
                    // success.
                    if (cleared) _paygoOpenReceiptAwaitingPayment = false;
                    return;
                }
                _paygoOpenReceiptAwaitingPayment = false;
            }
            else if (fiscal && YazarkasaIniStore.IsInposYazarkasaActive())
            {
                // Cart lines become INPOS sale lines; a line without a fiscal section number is
                // sent to section 1.
                var inposLines = cartLines.Select(l => new InPosSaleLine
                {
                    ProductName = l.ProductName,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    DiscountAmount = l.Discount,
                    Section = l.FiscalSectionNo ?? 1
                }).ToList();
                if (!PartialPaymentForm.TryGetPartialPaymentWithInpos(this, grand, inposLines, out partial) || partial == null)
                    return;
                // The INPOS path saves and returns here directly on the calling thread; the card
                // POS and info come from the pieces the window returned.
                SaveLocalSalePartial(partial.CashAmount, partial.CardAmount, FirstInposCardPos(partial), InposPosInfo(partial), partial.Pieces);
                return;
            }
            else
            {
                if (!PartialPaymentForm.TryGetPartialPaymentKeepingPieces(this, grand, out partial) || partial == null)
                    return;
                // Each brand check that is active runs its device step with the chosen cash and
                // card amounts; any false result returns before the local save.
                if (fiscal && YazarkasaIniStore.IsBekoX30YazarkasaActive()
                    && !TryBekoFiscalSaleBeforeLocalSave(false, partial.CashAmount, partial.CardAmount))
                    return;
                if (fiscal && YazarkasaIniStore.IsPavoYazarkasaActive()
                    && !await TryPavoPartialSaleBeforeLocalSave(partial).ConfigureAwait(true))
                    return;
                if (fiscal && YazarkasaIniStore.IsProPayYazarkasaActive()
                    && !await TryProPayPartialSaleBeforeLocalSave(partial.CashAmount, partial.CardAmount).ConfigureAwait(true))
                    return;
            }
            var cardPos = FirstInposCardPos(partial);
            // The first INPOS card piece's CompletionLine, if any, is stored as the POS info of
            // the split sale.
            RunOnPosUi(() => SaveLocalSalePartial(partial.CashAmount, partial.CardAmount, cardPos, cardPos?.CompletionLine, partial.Pieces));
        }

        /// <summary>Fatura: prints the receipt document of the last completed sale for the selected customer.</summary>
        private void btnInvoice_Click(object sender, EventArgs e)
        {
            // Only the permission and the last committed sale id are checked; the sale block and
            // shift are not consulted for reprinting.
            if (!CurrentUserHasInvoicePermission())
            {
                TortadorMessageBox.Show(this, "Fatura kesmek için yetkiniz bulunmamaktadır.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_lastCommittedLocalSaleId))
            {
                TortadorMessageBox.Show(this, "Fatura için önce satışı tamamlayın.", "Fatura", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The currently held customer is passed even when it is null; print or model
                // errors are shown as an error message.
                var model = InfoReceiptPrintService.BuildModelForLocalSale(_lastCommittedLocalSaleId, _selectedCustomer);
                InfoReceiptPrintService.PrintReceiptCopy(model, false, this);
            }
            catch (Exception ex)
            {
                TortadorMessageBox.Show(this, "Fatura yazdırılamadı." + Environment.NewLine + ex.Message, "Fatura", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// INPOS: the basket and its payment go to the device as one fiscal receipt; the local
        /// save may follow only when the device reports the sale done.
        /// </summary>
        private bool TryInposFiscalSaleBeforeLocalSave(bool creditCard, decimal? cashOverride = null)
        {
            // Blocking INPOS sale for the current basket. An empty basket, a non-positive total or
            // a disconnected device each show a message and give false without contacting the
            // device; no connect attempt is made here.
            var cartLines = BuildCartLines();
            if (cartLines.Count == 0)
            {
                TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var paymentAmount = ParseLabelMoney(lblGrandValue?.Text);
            if (paymentAmount <= 0m)
            {
                TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var inpos = InPosFiscalService.Instance;
            if (!inpos.IsConnected)
            {
                TortadorMessageBox.Show(this, "INPOS yazarkasa bağlı değil. Önce Yazarkasa Bağlan ile bağlanın.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var lines = cartLines.Select(l => new InPosSaleLine
            {
                ProductName = l.ProductName,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                DiscountAmount = l.Discount,
                Section = l.FiscalSectionNo ?? 1
            }).ToList();
            // A card sale of 250 sends cash 0 and card 250. A cash sale of 87.50 with 100 received
            // sends cash 100 and card 0, and without an override the cash equals the total.
            decimal cash = creditCard ? 0m : (cashOverride ?? paymentAmount);
            decimal card = creditCard ? paymentAmount : 0m;

            InPosFiscalResult result = null;
            Exception failure = null;
            YazarkasaConnectingForm wait = null;
            // The UI lock is taken before the wait window opens; the finally closes the window and
            // leaves the lock on every path, including exceptions.
            EnterYazarkasaUiLock();
            try
            {
                wait = new YazarkasaConnectingForm("INPOS") { PreventUserCancel = true };
                wait.SetStatus(creditCard ? "Kredi kartı fişi yazarkasaya gönderiliyor" : "Nakit fiş yazarkasaya gönderiliyor");
                wait.Show(this);
                Application.DoEvents();
                // The device call runs on the thread pool while this loop keeps the UI painting
                // every 25 ms. PreventUserCancel keeps the wait window open until the call ends.
                var task = Task.Run(() => inpos.PrintFiscalReceipt(lines, paymentAmount, cash, card));
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(25);
                }
                // GetResult rethrows an exception from the device call, which the catch keeps for
                // the message below.
                result = task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                try { if (wait != null && !wait.IsDisposed) wait.Close(); } catch { }
                LeaveYazarkasaUiLock();
            }

            // Only a successful result allows the local save. The message prefers the exception
            // text, then the result message, then a default. The icon is a warning when the device
            // reported an uncertain outcome and an error otherwise.
            if (result != null && result.Success)
                return true;
            TortadorMessageBox.Show(this,
                failure != null ? "INPOS satış hatası:" + Environment.NewLine + failure.Message
                    : result?.Message ?? "INPOS mali fiş oluşturulamadı. Satış kaydedilmedi.",
                "Yazarkasa", MessageBoxButtons.OK, result != null && result.Uncertain ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
            return false;
        }

        private async Task<bool> TryFiscalSaleBeforeLocalSave(
            bool creditCard,
            decimal? cashOverride = null,
            Models.PosAccountSelection posSelection = null)
        {
            // With no fiscal device configured the local save may go ahead at once.
            if (!Services.YazarkasaIniStore.UseFiscalDevice())
                return true;

            // The first active brand in this order wins. Paygo and Beko receive only the card
            // flag. INPOS, Pavo card and ProPay also get cashOverride, and Hugin card gets the POS
            // selection. btnPayCard_Click never passes cashOverride, so a Pavo card sale from
            // there charges the grand total.
            if (Services.YazarkasaIniStore.IsPaygoYazarkasaActive())
                return TryPaygoFiscalSaleBeforeLocalSave(creditCard);

            if (Services.YazarkasaIniStore.IsInposYazarkasaActive())
                return TryInposFiscalSaleBeforeLocalSave(creditCard, cashOverride);

            if (Services.YazarkasaIniStore.IsBekoX30YazarkasaActive())
                return TryBekoFiscalSaleBeforeLocalSave(creditCard);

            if (!creditCard && Services.YazarkasaIniStore.IsHuginYazarkasaActive())
                return TryHuginCashSaleBeforeLocalSave();

            if (creditCard && Services.YazarkasaIniStore.IsHuginYazarkasaActive())
                return TryHuginCardSaleBeforeLocalSave(posSelection);

            if (!creditCard && Services.YazarkasaIniStore.IsPavoYazarkasaActive())
                return await TryPavoCashSaleBeforeLocalSave().ConfigureAwait(true);

            if (creditCard && Services.YazarkasaIniStore.IsPavoYazarkasaActive())
                return await TryPavoCardSaleBeforeLocalSave(cashOverride).ConfigureAwait(true);

            if (Services.YazarkasaIniStore.IsProPayYazarkasaActive())
                return await TryProPayFiscalSaleBeforeLocalSave(creditCard, cashOverride).ConfigureAwait(true);

            // A configured device whose brand matches none of the checks above lets the sale be
            // saved without a fiscal step.
            return true;
        }

        /// <summary>
        /// Sends the basket to PAVO as a cash sale and waits for the result. The full grand total
        /// is paid once through the configured cash mediator. An empty basket, a non-positive total
        /// or a failed body build show a message and give false before the device is contacted.
        /// </summary>
        private async Task<bool> TryPavoCashSaleBeforeLocalSave()
        {
            var cartLines = BuildCartLines();
            if (cartLines.Count == 0)
            {
                TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var pay = ParseLabelMoney(lblGrandValue?.Text);
            if (pay <= 0m)
            {
                TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var items = new List<Services.Pavo.PavoSaleHelper.ItemInput>(cartLines.Count);
            for (int i = 0; i < cartLines.Count; i++)
            {
                var line = cartLines[i];
                // Null cart lines are skipped. The VAT rate is rounded to a whole number away from
                // zero, so 7.5 is sent as 8.
                if (line == null) continue;
                items.Add(new Services.Pavo.PavoSaleHelper.ItemInput
                {
                    Name = line.ProductName,
                    LineTotal = line.LineTotal,
                    VatRate = (int)Math.Round(line.VatRate, 0, MidpointRounding.AwayFromZero),
                    Qty = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    Barcode = line.Barcode
                });
            }

            var cfg = Services.Pavo.PavoRestIniSettings.Load();
            var payments = new List<Services.Pavo.PavoSaleHelper.PaymentInput>
            {
                new Services.Pavo.PavoSaleHelper.PaymentInput
                {
                    Amount = pay,
                    IsCard = false,
                    MediatorId = cfg.MediatorNakit
                }
            };
            // The complete request body comes only from the helper; its message, or a default, is
            // shown when building fails.
            var buildOk = Services.Pavo.PavoSaleHelper.TryBuildCompleteBody(items, payments, cfg, out var completeJson, out _, out var buildMessage);

            if (!buildOk)
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(buildMessage) ? "PAVO satış isteği oluşturulamadı." : buildMessage, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The sale lock keeps the pay buttons from starting another sale while the loop
            // below pumps messages.
            EnterYazarkasaUiLock();
            try
            {
            using (var connectingForm = new YazarkasaConnectingForm("Paygo"))
            {
                connectingForm.SetStatus("Nakit satış işlemi başlatılıyor...");
                connectingForm.Show(this);
                System.Windows.Forms.Application.DoEvents();

                // ExecuteSale runs on the thread pool (false marks a cash sale) while the loop
                // pumps messages every 50 ms. The using closes the wait window when it returns.
                var saleTask = System.Threading.Tasks.Task.Run(() => Services.Pavo.PavoSaleHelper.ExecuteSale(completeJson, cfg, false));
                while (!saleTask.IsCompleted)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }

                // The task has finished here, so Result does not wait. An exception inside
                // ExecuteSale is thrown from here as an AggregateException and leaves the method,
                // while the finally still releases the lock.
                var result = saleTask.Result;
                connectingForm.Close();

                if (!result.Success)
                {
                    TortadorMessageBox.Show(this, result.Message ?? "PAVO satış işlemi başarısız.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                return true;
            }
            }
            finally
            {
                LeaveYazarkasaUiLock();
            }
        }

        /// <summary>
        /// Card counterpart of the PAVO cash sale. The single payment uses the card mediator,
        /// ExecuteSale is called with true, and the amount is cashOverride when one is given and
        /// otherwise the grand total.
        /// </summary>
        private async Task<bool> TryPavoCardSaleBeforeLocalSave(decimal? cashOverride)
        {
            var cartLines = BuildCartLines();
            if (cartLines.Count == 0)
            {
                TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var pay = ParseLabelMoney(lblGrandValue?.Text);
            if (pay <= 0m)
            {
                TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // With cashOverride null, as from btnPayCard_Click, a total of 120 is charged as 120
            // on the card.
            var paidAmount = cashOverride ?? pay;
            var items = new List<Services.Pavo.PavoSaleHelper.ItemInput>(cartLines.Count);
            for (int i = 0; i < cartLines.Count; i++)
            {
                var line = cartLines[i];
                if (line == null) continue;
                items.Add(new Services.Pavo.PavoSaleHelper.ItemInput
                {
                    Name = line.ProductName,
                    LineTotal = line.LineTotal,
                    VatRate = (int)Math.Round(line.VatRate, 0, MidpointRounding.AwayFromZero),
                    Qty = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    Barcode = line.Barcode
                });
            }

            var cfg = Services.Pavo.PavoRestIniSettings.Load();
            var payments = new List<Services.Pavo.PavoSaleHelper.PaymentInput>
            {
                new Services.Pavo.PavoSaleHelper.PaymentInput
                {
                    Amount = paidAmount,
                    IsCard = true,
                    MediatorId = cfg.MediatorKrediKarti
                }
            };
            var buildOk = Services.Pavo.PavoSaleHelper.TryBuildCompleteBody(items, payments, cfg, out var completeJson, out _, out var buildMessage);

            if (!buildOk)
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(buildMessage) ? "PAVO satış isteği oluşturulamadı." : buildMessage, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The sale lock keeps the pay buttons from starting another sale while the loop
            // below pumps messages.
            EnterYazarkasaUiLock();
            try
            {
            using (var connectingForm = new YazarkasaConnectingForm("Paygo"))
            {
                connectingForm.SetStatus("Kredi kartı işlemi başlatılıyor... Lütfen POS cihazını kontrol edin.");
                connectingForm.Show(this);
                System.Windows.Forms.Application.DoEvents();

                // The device call runs off the UI thread while the operator completes the card on
                // the POS device; the loop keeps the wait window responsive.
                var saleTask = System.Threading.Tasks.Task.Run(() => Services.Pavo.PavoSaleHelper.ExecuteSale(completeJson, cfg, true));
                while (!saleTask.IsCompleted)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }

                var result = saleTask.Result;
                connectingForm.Close();

                // A declined or failed card sale returns false with the device message or a
                // default, so no local save follows.
                if (!result.Success)
                {
                    TortadorMessageBox.Show(this, result.Message ?? "PAVO kredi kartı işlemi onaylanmadı.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                return true;
            }
            }
            finally
            {
                LeaveYazarkasaUiLock();
            }
        }
    }
}
