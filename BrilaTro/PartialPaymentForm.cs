/*
 * Shows a modal keypad dialog that splits a sale total between cash and credit card, tracks what
 * remains and lists each payment taken. The constructor picks one of three modes from its
 * arguments. In plain mode, amounts are only summed. In Paygo mode, each payment goes to the
 * fiscal register at once through PaygoFiscalService. In INPOS mode, amounts are held and sent
 * through InPosFiscalService when TAMAM is pressed. A shared _paymentBusy flag blocks every action
 * while a device call runs on a background task behind a YazarkasaConnectingForm wait dialog. The
 * static TryGetPartialPayment entry points build the form, show it, and return its Result only on
 * OK with a positive total paid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.Drawing;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Nakit/kredi kartı parçalı ödeme — modal, kalan takibi, liste, 3×4 numpad.
    /// </summary>
    public sealed class PartialPaymentForm : XtraForm
    {
        /// <summary>
        /// Sale total that every remaining-amount calculation starts from; remaining is this minus
        /// cash and card allocations, clamped at zero.
        /// </summary>
        private readonly decimal _grandTotal;
        /// <summary>
        /// Sale lines for Paygo mode; a non-empty list switches the form into Paygo mode and is
        /// sent to the register with the first payment only.
        /// </summary>
        private readonly IReadOnlyList<PaygoSaleLine>? _paygoLines;
        /// <summary>
        /// Sale lines for INPOS mode; a non-empty list enables INPOS mode only when no Paygo lines
        /// were given.
        /// </summary>
        private readonly IReadOnlyList<InPosSaleLine>? _inposLines;
        /// <summary>
        /// Mode flags set once in the constructor; at most one is true, and Paygo wins when both
        /// line lists are supplied.
        /// </summary>
        private readonly bool _paygoMode;
        private readonly bool _inposMode;
        /// <summary>
        /// Running cash total. In Paygo mode it grows only after the device accepts a payment,
        /// while in INPOS and plain modes it grows as soon as the button is pressed.
        /// </summary>
        private decimal _cashAllocated;
        /// <summary>
        /// Running card total, kept with the same rules as the cash total.
        /// </summary>
        private decimal _cardAllocated;
        /// <summary>
        /// Amount the INPOS device still expects; the banner shows this instead of the local
        /// remainder until the device sale is completed.
        /// </summary>
        private decimal _inposDeviceRemaining;
        /// <summary>
        /// Set only by FinishInposHeldSale, after the device reports the sale as completed.
        /// </summary>
        private bool _inposSaleCompleted;
        /// <summary>
        /// True after the device accepted the held card total; prevents sending the card amount
        /// twice and counts as a successful INPOS piece.
        /// </summary>
        private bool _inposCardAccepted;
        /// <summary>
        /// True while the device left a card payment open; SubmitInposHeldPayments refuses to send
        /// the cash part until it clears.
        /// </summary>
        private bool _inposCardAwaitingDevice;
        /// <summary>
        /// True after the device accepted the held cash total; also counts as a successful INPOS
        /// piece for closing and clearing rules.
        /// </summary>
        private bool _inposCashAccepted;
        /// <summary>
        /// POS account picked on the first INPOS card allocation and reused for every later card
        /// piece until ClearAll resets it.
        /// </summary>
        private PosAccountSelection? _inposPosSel;
        /// <summary>
        /// True once a receipt is open on the Paygo register; later payments then use
        /// PrintReceiptDoPayment, and leaving with money still owed requires voiding the receipt.
        /// </summary>
        private bool _paygoSaleStarted;
        /// <summary>
        /// Guard set around every device call; every user-facing action returns early while it is
        /// true, and FormClosing refuses to close.
        /// </summary>
        private bool _paymentBusy;
        /// <summary>
        /// Whether the register reported the remaining amount as settled after the most recent
        /// accepted Paygo payment.
        /// </summary>
        private bool _lastPaygoFullySettled;
        /// <summary>
        /// Lets FormClosing pass without its checks once the open receipt was voided or a declined
        /// card sale was cancelled.
        /// </summary>
        private bool _allowCloseAfterVoid;
        /// <summary>
        /// Reported to callers through PaygoOpenReceiptCleared; set when the receipt was voided or
        /// fully paid.
        /// </summary>
        private bool _paygoOpenReceiptCleared;
        /// <summary>
        /// Set when an INPOS card result is unknown or open; while true the form cannot be closed
        /// from the title button, Escape or FormClosing.
        /// </summary>
        private bool _inposCardResultPending;
        /// <summary>
        /// Only honoured in plain mode; when true each allocation is also stored as a piece and
        /// copied into the result on confirm.
        /// </summary>
        private readonly bool _recordPieces;

        private TextEdit? _txtInput;
        private Label? _lblGrandValue;
        private Label? _lblRemainingBanner;
        private Label? _lblCashValue;
        private Label? _lblCardValue;
        private ListBox? _lstPayments;
        private SimpleButton? _btnOk;
        private SimpleButton? _btnPayCash;
        private SimpleButton? _btnPayCard;
        private SimpleButton? _btnCloseTitle;
        /// <summary>
        /// Pieces allocated in INPOS mode, with the POS account attached to card pieces; copied
        /// into the result by BuildInposPartialResult.
        /// </summary>
        private readonly List<PartialPaymentPiece> _inposPieces = new();
        /// <summary>
        /// Resolved in the constructor before the builders run; builders still fall back to
        /// ResponsiveLayoutService.Current when it is null.
        /// </summary>
        private UiLayoutProfile _layout = null!;

        private static readonly Color AccentOrange = Color.FromArgb(214, 132, 55);
        private static readonly Color AccentGreen = Color.FromArgb(46, 125, 50);
        private static readonly Color PayCash = Color.FromArgb(118, 196, 129);
        private static readonly Color PayCard = Color.FromArgb(33, 150, 243);
        private static readonly Color PageBack = Color.FromArgb(252, 252, 254);

        /// <summary>
        /// When true, the next keypad digit replaces the input text instead of appending, so a
        /// freshly shown amount is overwritten by typing.
        /// </summary>
        private bool _replaceOnNextKey = true;
        /// <summary>
        /// SaleCompleted flag of the last successful INPOS device result; decides whether
        /// SubmitInposHeldPayments may finish the sale.
        /// </summary>
        private bool _lastInposSaleCompleted;
        /// <summary>
        /// Text mirror of the payment list, filled even when the list box is not built because the
        /// form is in plain mode.
        /// </summary>
        private readonly List<string> _paymentListLines = new();
        private readonly List<PartialPaymentPiece> _recordedPieces = new();
        /// <summary>
        /// Starts as an empty result and is replaced only on a successful finish; the entry points
        /// ignore it unless the dialog returns OK.
        /// </summary>
        public PartialPaymentResult Result { get; private set; }
        public bool PaygoOpenReceiptCleared => _paygoOpenReceiptCleared;

        private PartialPaymentForm(
            decimal grandTotal,
            IReadOnlyList<PaygoSaleLine>? paygoLines,
            bool paygoReceiptAlreadyOpen = false,
            IReadOnlyList<InPosSaleLine>? inposLines = null,
            decimal? inposDeviceRemaining = null,
            bool recordPieces = false)
        {
            _grandTotal = grandTotal;
            _paygoLines = paygoLines;
            _inposLines = inposLines;
            // Mode selection, for example with both a Paygo list and an INPOS list non-empty, only
            // _paygoMode becomes true.
            _paygoMode = paygoLines != null && paygoLines.Count > 0;
            _inposMode = !_paygoMode && inposLines != null && inposLines.Count > 0;
            // Piece recording is dropped in the device modes, which keep their own piece list in
            // _inposPieces.
            _recordPieces = recordPieces && !_paygoMode && !_inposMode;
            // A receipt already open on the register means the first payment from this form is
            // treated as a follow-up payment, not a new receipt.
            _paygoSaleStarted = _paygoMode && paygoReceiptAlreadyOpen;
            // Without a device figure from the caller, the device is assumed to still expect the
            // full grand total.
            _inposDeviceRemaining = inposDeviceRemaining.HasValue ? inposDeviceRemaining.Value : grandTotal;
            Result = new PartialPaymentResult();

            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;

            // Provisional size, kept 40 pixels inside the screen work area under the cursor, with
            // the taller height for the device modes. For example, a 1366×768 work area gives
            // 520×700 in a device mode.
            var wa = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            bool needsPaygoHeight = _paygoMode || _inposMode;
            ClientSize = new Size(
                Math.Min(520, wa.Width - 40),
                Math.Min(needsPaygoHeight ? 700 : 620, wa.Height - 40));
            // Layout profile resolved for this form; its values then set the padding, final client
            // size and every row height below.
            _layout = ResponsiveLayoutService.Resolve(this);
            Padding = new Padding(Math.Max(6, _layout.PanelPadding));
            BackColor = Color.FromArgb(158, 164, 178);
            ClientSize = new Size(
                _layout.PartialPayWidth,
                needsPaygoHeight ? _layout.PartialPayHeightPaygo : _layout.PartialPayHeight);
            // Minimum size never exceeds the resolved client size, so a small layout can still
            // open at its own size.
            MinimumSize = new Size(
                Math.Min(ClientSize.Width, _layout.Kind == UiLayoutKind.Compact ? 440 : 480),
                Math.Min(ClientSize.Height, _layout.IsShortWindow ? 520 : 560));
            Text = "Parçalı Ödeme";

            var outer = new Panel { Width = 5, Dock = DockStyle.Left, BackColor = AccentOrange };
            var border = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(152, 158, 172), Padding = new Padding(2) };
            // One row more in the device modes, for the list of payments already taken.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = needsPaygoHeight ? 8 : 7,
                Padding = new Padding(_layout.PanelPadding + 6, _layout.PanelPadding + 4, _layout.PanelPadding + 6, _layout.PanelPadding + 4),
            };
            // Row styles must stay in the same order as the controls added below: title, input,
            // total, remaining banner, optional list, cash/card columns, keypad, footer.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, _layout.PartialPayInputRowH));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (needsPaygoHeight)
            {
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, _layout.PartialPayListRowH));
            }
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, _layout.PartialPayAllocRowH));
            // The keypad row takes all height left after the fixed and auto-sized rows.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(50, _layout.ModalFooterRowHeight)));

            // Each control goes into the next row, so skipping the list row in plain mode keeps
            // the columns, keypad and footer aligned with their styles.
            int rowIndex = 0;
            root.Controls.Add(BuildTitleBar(), 0, rowIndex++);
            root.Controls.Add(BuildInputPanel(), 0, rowIndex++);
            root.Controls.Add(BuildTotalRow(), 0, rowIndex++);
            root.Controls.Add(BuildRemainingBanner(), 0, rowIndex++);
            if (needsPaygoHeight)
            {
                root.Controls.Add(BuildPaymentListPanel(), 0, rowIndex++);
            }
            root.Controls.Add(BuildPaymentColumns(), 0, rowIndex++);
            root.Controls.Add(BuildKeypad(), 0, rowIndex++);
            root.Controls.Add(BuildFooter(), 0, rowIndex++);

            border.Controls.Add(root);
            // The orange strip docks to the left and the bordered panel fills the rest of the
            // client area.
            Controls.Add(border);
            Controls.Add(outer);

            ResponsiveLayoutService.LogFormOpen(this, nameof(PartialPaymentForm), _layout);

            // Input reset and the first refresh wait until Shown, after every label and button
            // referenced by RefreshUi has been built.
            Shown += (_, _) =>
            {
                ResetInput();
                RefreshUi();
                _txtInput!.Focus();
            };

            // KeyPreview lets the form see Escape before the input box and route it through the
            // same checks as the title close button.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Escape)
                {
                    return;
                }

                e.Handled = true;
                e.SuppressKeyPress = true;
                TryCancelClose();
            };

            // Catches every close attempt, including ones not started by this form. Closing stays
            // allowed after a successful finish or a completed void, and the checks below decide
            // the rest in order.
            FormClosing += (_, e) =>
            {
                if (_allowCloseAfterVoid || DialogResult == DialogResult.OK)
                {
                    return;
                }

                if (_paymentBusy)
                {
                    e.Cancel = true;
                    return;
                }

                // An open Paygo receipt with money still owed cannot simply be abandoned. The
                // prompt is posted with BeginInvoke so the void dialog runs after this closing
                // handler has returned.
                if (_paygoMode && _paygoSaleStarted && GetRemaining() > 0.01m)
                {
                    e.Cancel = true;
                    BeginInvoke(new Action(() => PromptContinueOrVoidReceipt()));
                    return;
                }

                // Once the INPOS device has taken any payment, closing is refused until the
                // remainder is paid.
                if (_inposMode && HasInposSuccessfulPiece() && GetRemaining() > 0.01m)
                {
                    e.Cancel = true;
                    BeginInvoke(new Action(() =>
                        TortadorMessageBox.Show(
                            this,
                            "Kalan ödemeyi tamamlayın. Alınan ödeme iptal edilmez.",
                            "Parçalı Ödeme",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning)));
                    return;
                }

                // An unresolved INPOS card result also blocks closing, because the device state is
                // unknown.
                if (_inposMode && _inposCardResultPending)
                {
                    e.Cancel = true;
                    BeginInvoke(new Action(() =>
                        TortadorMessageBox.Show(
                            this,
                            "Kredi kartı sonucu henüz alınmadı. Yeni satış başlatılmadı.",
                            "Yazarkasa",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning)));
                    return;
                }

                // When INPOS took nothing, the device sale is cancelled and a new one started. A
                // failure here is swallowed so the form still closes.
                if (_inposMode && !HasInposSuccessfulPiece())
                {
                    try
                    {
                        InPosFiscalService.Instance.CancelSaleThenStartSale();
                    }
                    catch
                    {
                        /* close anyway */
                    }
                }
            };
        }

        /// <summary>
        /// Plain split with no device and no piece recording; returns the cash and card totals
        /// only.
        /// </summary>
        public static bool TryGetPartialPayment(IWin32Window? owner, decimal grandTotal, out PartialPaymentResult? result) =>
            TryGetPartialPaymentCore(owner, grandTotal, null, out result, out _, false, null, null, false);

        /// <summary>Parçalar detaylı kaydedilir.</summary>
        public static bool TryGetPartialPaymentKeepingPieces(
            IWin32Window? owner,
            decimal grandTotal,
            out PartialPaymentResult? result) =>
            TryGetPartialPaymentCore(owner, grandTotal, null, out result, out _, false, null, null, true);

        /// <summary>
        /// Paygo entry point; openReceiptCleared tells the caller whether the register's open
        /// receipt was paid off or voided, even when the dialog is cancelled.
        /// </summary>
        public static bool TryGetPartialPaymentWithPaygo(
            IWin32Window? owner,
            decimal grandTotal,
            IReadOnlyList<PaygoSaleLine>? paygoLines,
            out PartialPaymentResult? result,
            out bool openReceiptCleared,
            bool paygoReceiptAlreadyOpen = false) =>
            TryGetPartialPaymentCore(owner, grandTotal, paygoLines, out result, out openReceiptCleared, paygoReceiptAlreadyOpen, null, null, false);

        /// <summary>
        /// INPOS entry point; deviceRemaining seeds the banner with what the device still expects,
        /// and defaults to the grand total.
        /// </summary>
        public static bool TryGetPartialPaymentWithInpos(
            IWin32Window? owner,
            decimal grandTotal,
            IReadOnlyList<InPosSaleLine>? inposLines,
            out PartialPaymentResult? result,
            decimal? deviceRemaining = null) =>
            TryGetPartialPaymentCore(owner, grandTotal, null, out result, out _, false, inposLines, deviceRemaining, false);

        /// <summary>
        /// Shared body of the entry points. It refuses non-positive totals before any UI is shown,
        /// then shows the dialog modally and returns true only with an OK result that paid
        /// something.
        /// </summary>
        private static bool TryGetPartialPaymentCore(
            IWin32Window? owner,
            decimal grandTotal,
            IReadOnlyList<PaygoSaleLine>? paygoLines,
            out PartialPaymentResult? result,
            out bool openReceiptCleared,
            bool paygoReceiptAlreadyOpen = false,
            IReadOnlyList<InPosSaleLine>? inposLines = null,
            decimal? inposDeviceRemaining = null,
            bool recordPieces = false)
        {
            // Outputs are set first so every early return leaves them null and false.
            result = null;
            openReceiptCleared = false;

            if (grandTotal <= 0m)
            {
                return false;
            }

            using var dialog = new PartialPaymentForm(grandTotal, paygoLines, paygoReceiptAlreadyOpen, inposLines, inposDeviceRemaining, recordPieces);
            var dr = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            // Read before the result checks so a cancelled dialog that voided the receipt still
            // reports the cleared state.
            openReceiptCleared = dialog.PaygoOpenReceiptCleared;
            if (dr != DialogResult.OK || dialog.Result == null)
            {
                return false;
            }

            // An OK dialog whose result reports nothing paid counts as a failure.
            if (dialog.Result.TotalPaid <= 0m)
            {
                return false;
            }

            result = dialog.Result;
            // A successful return always reports the open receipt as cleared.
            openReceiptCleared = true;
            return true;
        }

        /// <summary>
        /// Title row with the caption and a × button that goes through TryCancelClose.
        /// </summary>
        private Control BuildTitleBar()
        {
            var bar = new Panel { Dock = DockStyle.Fill, Height = 32, BackColor = PageBack };
            var title = new Label
            {
                Text = "Parçalı Ödeme",
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).TitleFontPt, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 26, 36),
                AutoSize = true,
                Location = new Point(0, 4),
            };

            _btnCloseTitle = new SimpleButton
            {
                Text = "×",
                Size = new Size(36, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand,
            };

            _btnCloseTitle.LookAndFeel.Style = LookAndFeelStyle.Flat;
            _btnCloseTitle.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnCloseTitle.Appearance.Font = ResponsiveLayoutService.UiFont("Segoe UI", (_layout ?? ResponsiveLayoutService.Current).BodyFontPt, FontStyle.Regular);
            _btnCloseTitle.Appearance.BackColor = Color.FromArgb(236, 240, 248);
            _btnCloseTitle.Appearance.ForeColor = Color.FromArgb(64, 70, 84);
            _btnCloseTitle.Appearance.Options.UseBackColor = true;
            _btnCloseTitle.Appearance.Options.UseForeColor = true;
            _btnCloseTitle.Click += (_, _) => TryCancelClose();

            bar.Controls.Add(_btnCloseTitle);
            bar.Controls.Add(title);
            // Keeps the × button pinned to the top-right corner as the bar resizes.
            bar.Resize += (_, _) => _btnCloseTitle.Location = new Point(bar.Width - _btnCloseTitle.Width, 0);
            return bar;
        }

        /// <summary>
        /// Handles the × button and Escape. The checks run in order: busy, open Paygo receipt,
        /// pending INPOS card, INPOS partly paid, INPOS finished, then a plain cancel.
        /// </summary>
        private void TryCancelClose()
        {
            if (_paymentBusy)
            {
                return;
            }

            // With a Paygo receipt open and money owed, the only way out is through the void
            // prompt.
            if (_paygoMode && _paygoSaleStarted && GetRemaining() > 0.01m)
            {
                PromptContinueOrVoidReceipt();
                return;
            }

            if (_inposMode && _inposCardResultPending)
            {
                TortadorMessageBox.Show(
                    this,
                    "Kredi kartı sonucu henüz alınmadı. Yeni satış başlatılmadı.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Any accepted INPOS payment blocks leaving until the remainder is zero and the device
            // sale is completed.
            if (_inposMode && HasInposSuccessfulPiece() && (GetRemaining() > 0.01m || !_inposSaleCompleted))
            {
                TortadorMessageBox.Show(
                    this,
                    "Kalan ödemeyi tamamlayın. Alınan ödeme iptal edilmez.",
                    "Parçalı Ödeme",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Reached only when the INPOS sale is completed and nothing remains, so closing counts
            // as a successful finish.
            if (_inposMode && GetRemaining() <= 0.01m && HasInposSuccessfulPiece())
            {
                Result = BuildInposPartialResult();
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Nothing was accepted by INPOS, so the device sale is reset before cancelling; errors
            // are ignored.
            if (_inposMode && !HasInposSuccessfulPiece())
            {
                try
                {
                    InPosFiscalService.Instance.CancelSaleThenStartSale();
                }
                catch
                {
                    /* ignore */
                }
            }

            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Shows a warning with the reason (a default text when none is given) and the remaining
        /// amount, with the OK button labelled for taking payment again. Afterwards
        /// VoidOpenReceiptAndClose tries to void the open receipt and close.
        /// </summary>
        private void PromptContinueOrVoidReceipt(string? detailMessage = null)
        {
            if (_paymentBusy)
            {
                return;
            }

            var remaining = GetRemaining();
            // For example, with 40 remaining under a Turkish culture, the message ends with the
            // line "Kalan: 40,00 ₺" followed by the void notice.
            var message =
                (string.IsNullOrWhiteSpace(detailMessage) ? "Ödeme alınamadı." : detailMessage.Trim())
                + Environment.NewLine + Environment.NewLine
                + "Kalan: " + FormatCurrency(remaining) + Environment.NewLine + Environment.NewLine
                + "Yeniden ödeme alırsanız yazarkasadaki açık fiş iptal edilir.";

            TortadorMessageBox.Show(
                this,
                message,
                "Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                defaultButton: MessageBoxDefaultButton.Button1,
                okButtonText: "Yeniden Ödeme Al",
                cancelButtonText: null,
                showCancelButton: true);

            VoidOpenReceiptAndClose();
        }

        /// <summary>
        /// This keeps showing the paper-out message and retrying completion of the pending receipt.
        /// It returns the result once the device reports Ok, and null after a cancelled wait or an
        /// exception. A timeout loops back to the message.
        /// </summary>
        private PaygoConnectResult? TryCompletePaygoPaperOutUntilSettled(bool creditCard, decimal amount, bool isFirst)
        {
            // Each pass shows the paper-out message, then retries completing the pending receipt
            // behind a wait dialog.
            while (true)
            {
                TortadorMessageBox.Show(
                    this,
                    PaygoStatusCodes.PaperOutUserMessage,
                    "Dikkat — Yazarkasa Kağıdı Bitti",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    defaultButton: MessageBoxDefaultButton.Button1,
                    okButtonText: "Tamam",
                    cancelButtonText: null,
                    showCancelButton: true);

                if (_paymentBusy)
                {
                    continue;
                }

                // Busy state disables the payment controls while the wait dialog runs, and the
                // finally block below restores them.
                _paymentBusy = true;
                SetPaymentControlsEnabled(false);

                PaygoConnectResult? retry = null;
                Exception? fiscalError = null;
                bool cancelled = false;

                try
                {
                    using var wait = new YazarkasaConnectingForm("Paygo");
                    wait.SetBrand("Paygo");
                    wait.SetStatus("Yazarkasa fişi tamamlanıyor");
                    // The device work starts from Shown so the wait dialog is already visible; the
                    // awaits resume on the UI thread so the dialog can be updated and closed.
                    wait.Shown += async (_, _) =>
                    {
                        try
                        {
                            // Only the first payment sends the lines; a later one pays on the
                            // receipt already open.
                            var work = Task.Run(() => retry = PaygoFiscalService.Instance.CompletePendingReceipt(
                                creditCard, _paygoLines!, amount, openReceiptPaymentOnly: !isFirst, requireFullySettled: false));
                            // The device gets 120 seconds; on timeout retry stays null, so the
                            // outer loop shows the paper-out message again.
                            var finished = await Task.WhenAny(work, Task.Delay(120_000)).ConfigureAwait(true);
                            if (finished != work)
                            {
                                wait.SetStatus("Cihaz yanıt vermedi");
                                wait.SetFooter("Süre doldu…");
                                await Task.Delay(400).ConfigureAwait(true);
                                return;
                            }

                            await work.ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            fiscalError = ex;
                        }
                        finally
                        {
                            if (!wait.IsDisposed)
                            {
                                // Closing the wait dialog ends its ShowDialog call below, whatever
                                // way the work ended.
                                wait.Close();
                            }
                        }
                    };
                    wait.ShowDialog(this);
                    cancelled = wait.WasCancelled;
                }
                finally
                {
                    _paymentBusy = false;
                    SetPaymentControlsEnabled(true);
                }

                // A user-cancelled wait or a thrown exception abandons the retry and returns null
                // to RunPaygoPayment.
                if (cancelled || fiscalError != null)
                {
                    return null;
                }

                // A result that is present but not Ok also loops back to the message.
                if (retry != null && retry.Ok)
                {
                    return retry;
                }
            }
        }

        /// <summary>
        /// Voids the open Paygo receipt behind a wait dialog. The form closes as cancelled only
        /// when the register confirms the void; any failure shows a message and leaves the form
        /// open for more payments.
        /// </summary>
        private void VoidOpenReceiptAndClose()
        {
            if (_paymentBusy)
            {
                return;
            }

            _paymentBusy = true;
            SetPaymentControlsEnabled(false);

            PaygoConnectResult? voidResult = null;
            Exception? voidError = null;

            try
            {
                using var wait = new YazarkasaConnectingForm("Paygo");
                wait.SetBrand("Paygo");
                wait.SetStatus("Açık fiş iptal ediliyor");
                wait.Shown += async (_, _) =>
                {
                    try
                    {
                        // The void call runs off the UI thread and stores its result in the
                        // captured variable read after the dialog closes.
                        var work = Task.Run(() => voidResult = PaygoFiscalService.Instance.CancelOpenReceipt());
                        var finished = await Task.WhenAny(work, Task.Delay(120_000)).ConfigureAwait(true);
                        if (finished != work)
                        {
                            wait.SetStatus("Cihaz yanıt vermedi");
                            wait.SetFooter("Süre doldu…");
                            await Task.Delay(400).ConfigureAwait(true);
                            // On timeout a failed VOID result is created, unless the device
                            // answered in the meantime and filled voidResult.
                            voidResult ??= new PaygoConnectResult { Ok = false, Mode = "VOID", Message = "Yazarkasa yanıt vermedi (süre aşımı)." };
                        }
                        else
                        {
                            await work.ConfigureAwait(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        voidError = ex;
                    }
                    finally
                    {
                        if (!wait.IsDisposed)
                        {
                            wait.Close();
                        }
                    }
                };
                wait.ShowDialog(this);
            }
            finally
            {
                _paymentBusy = false;
                SetPaymentControlsEnabled(true);
            }

            if (voidError != null)
            {
                TortadorMessageBox.Show(
                    this,
                    "Fiş iptal hatası:" + Environment.NewLine + voidError.Message + Environment.NewLine + Environment.NewLine +
                    "Parçalı ödeme açık kaldı. Ödemeye devam edebilir veya tekrar iptal deneyebilirsiniz.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // A missing or failed result shows the device message, or the described status when
            // the message is missing.
            if (voidResult == null || !voidResult.Ok)
            {
                TortadorMessageBox.Show(
                    this,
                    (voidResult?.Message ?? PaygoStatusCodes.Describe("VOID", voidResult?.Status))
                    + Environment.NewLine + Environment.NewLine +
                    "Parçalı ödeme açık kaldı. Fiş hâlâ açıksa ödemeye devam edin veya tekrar iptal deneyin.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Success clears the sale state and sets the bypass flag so FormClosing lets this
            // cancel through.
            _paygoSaleStarted = false;
            _paygoOpenReceiptCleared = true;
            _allowCloseAfterVoid = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Right-aligned amount box; entering it selects all text so typing replaces the shown
        /// amount.
        /// </summary>
        private Control BuildInputPanel()
        {
            _txtInput = new TextEdit
            {
                Dock = DockStyle.Fill,
            };
            // The input font is the title size plus 10 points, capped at 24.
            _txtInput.Properties.Appearance.Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", Math.Min(24f, (_layout ?? ResponsiveLayoutService.Current).TitleFontPt + 10f), FontStyle.Regular);
            _txtInput.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtInput.Properties.BorderStyle = BorderStyles.Simple;
            _txtInput.Properties.Appearance.BorderColor = Color.FromArgb(180, 188, 204);
            _txtInput.Properties.AppearanceFocused.BorderColor = AccentOrange;
            _txtInput.Text = "0";
            _txtInput.Enter += (_, _) => _txtInput.SelectAll();

            var holder = new Panel { Dock = DockStyle.Fill };
            holder.Height = (_layout ?? ResponsiveLayoutService.Current).PartialPayInputRowH;
            holder.Padding = new Padding(0, 4, 0, 0);
            holder.BackColor = PageBack;
            _txtInput.Dock = DockStyle.Fill;
            holder.Controls.Add(_txtInput);

            return holder;
        }

        /// <summary>
        /// Static row showing the grand total, which never changes while the form is open.
        /// </summary>
        private Control BuildTotalRow()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                ColumnCount = 2,
                BackColor = Color.FromArgb(244, 246, 250),
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 8, 0, 0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 55f),
                    new ColumnStyle(SizeType.Percent, 45f),
                },
            };

            var label = new Label
            {
                Text = "TOPLAM TUTAR:",
                Dock = DockStyle.Fill,
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).BodyFontPt, FontStyle.Bold),
                ForeColor = Color.FromArgb(48, 54, 68),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            _lblGrandValue = new Label
            {
                Text = FormatCurrency(_grandTotal),
                Dock = DockStyle.Fill,
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).TitleFontPt + 2f, FontStyle.Bold),
                ForeColor = AccentGreen,
                TextAlign = ContentAlignment.MiddleRight,
            };

            row.Controls.Add(label, 0, 0);
            row.Controls.Add(_lblGrandValue, 1, 0);
            return row;
        }

        /// <summary>
        /// Clickable banner that shows what remains; clicking it copies the remaining amount into
        /// the input.
        /// </summary>
        private Control BuildRemainingBanner()
        {
            _lblRemainingBanner = new Label
            {
                Dock = DockStyle.Top,
                Height = 56,
                Margin = new Padding(0, 10, 0, 10),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", Math.Min(18f, (_layout ?? ResponsiveLayoutService.Current).TitleFontPt + 4f), FontStyle.Bold),
                BackColor = Color.FromArgb(255, 236, 209),
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
            };

            _lblRemainingBanner.Click += (_, _) => FillInputWithRemaining();
            // The hover colour is applied only while something remains; MouseLeave calls RefreshUi
            // to restore the state colour.
            _lblRemainingBanner.MouseEnter += (_, _) =>
            {
                if (GetRemaining() > 0m)
                {
                    _lblRemainingBanner.BackColor = Color.FromArgb(255, 220, 170);
                }
            };
            _lblRemainingBanner.MouseLeave += (_, _) => RefreshUi();

            return _lblRemainingBanner;
        }

        /// <summary>
        /// Only built in the device modes; lists each payment accepted or held so far.
        /// </summary>
        private Control BuildPaymentListPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
                BackColor = Color.FromArgb(244, 246, 250),
                Padding = new Padding(8, 6, 8, 6),
            };

            var header = new Label
            {
                Text = "Alınan ödemeler",
                Dock = DockStyle.Top,
                Height = 18,
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).CompactFontPt, FontStyle.Bold),
                ForeColor = Color.FromArgb(64, 70, 84),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            _lstPayments = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(244, 246, 250),
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).BodyFontPt, FontStyle.Regular),
                ForeColor = Color.FromArgb(28, 34, 44),
                IntegralHeight = false,
            };

            panel.Controls.Add(_lstPayments);
            // The header is added after the list so it docks to the top strip before the list
            // fills the remaining space.
            panel.Controls.Add(header);
            return panel;
        }

        /// <summary>
        /// Two equal columns, one for cash and one for card, each with a heading, the allocated
        /// total and a pay button.
        /// </summary>
        private Control BuildPaymentColumns()
        {
            var columns = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Height = (_layout ?? ResponsiveLayoutService.Current).PartialPayAllocRowH - 8,
                Margin = new Padding(0, 0, 0, 8),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 50f),
                    new ColumnStyle(SizeType.Percent, 50f),
                },
                Controls =
                {
                    { BuildPaymentColumn(false, "Nakit", PayCash, Color.FromArgb(20, 70, 32), "← NAKİT"), 0, 0 },
                    { BuildPaymentColumn(true, "Kredi Kartı", PayCard, Color.White, "← KREDİ KARTI"), 1, 0 },
                },
            };

            return columns;
        }

        /// <summary>
        /// Builds one column and stores its amount label and button in the cash or card fields
        /// chosen by isCard, so RefreshUi and SetPaymentControlsEnabled can reach them.
        /// </summary>
        private Control BuildPaymentColumn(bool isCard, string title, Color btnBack, Color btnFore, string btnText)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(4, 0, 4, 0),
                BackColor = PageBack,
            };

            var heading = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 20,
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).CaptionFontPt, FontStyle.Regular),
                ForeColor = Color.FromArgb(64, 70, 84),
                TextAlign = ContentAlignment.MiddleCenter,
            };

            var amount = new Label
            {
                Text = FormatCurrency(0m),
                Dock = DockStyle.Top,
                Height = 24,
                Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).BodyFontPt + 0.5f, FontStyle.Bold),
                ForeColor = AccentGreen,
                TextAlign = ContentAlignment.MiddleCenter,
            };

            if (!isCard)
            {
                _lblCashValue = amount;
            }
            else
            {
                _lblCardValue = amount;
            }

            var btn = new SimpleButton
            {
                Text = btnText,
                Dock = DockStyle.Fill,
                Height = 52,
                Margin = new Padding(0, 6, 0, 0),
                Cursor = Cursors.Hand,
            };
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.Appearance.Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", (_layout ?? ResponsiveLayoutService.Current).BodyFontPt, FontStyle.Bold);
            btn.Appearance.BackColor = btnBack;
            btn.Appearance.ForeColor = btnFore;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = false;
            // Both pay buttons go through AllocatePayment, which decides what to do with the
            // amount from the current mode.
            btn.Click += (_, _) => AllocatePayment(isCard);
            if (!isCard)
            {
                _btnPayCash = btn;
            }
            else
            {
                _btnPayCard = btn;
            }

            var btnHost = new Panel { Dock = DockStyle.Top, Height = 58 };
            btnHost.Controls.Add(btn);
            btn.Dock = DockStyle.Fill;

            // Controls are added bottom-up so the Top docking stacks the heading, then the amount,
            // then the button.
            panel.Controls.Add(btnHost);
            panel.Controls.Add(amount);
            panel.Controls.Add(heading);
            return panel;
        }

        /// <summary>
        /// Takes the typed amount for one payment method and applies it according to the mode:
        /// Paygo sends it to the register at once, INPOS holds it, plain mode just adds it.
        /// </summary>
        private void AllocatePayment(bool creditCard)
        {
            if (_paymentBusy)
            {
                return;
            }

            var remaining = GetRemaining();
            // Nothing is accepted once the remainder is within one cent of zero.
            if (remaining <= 0.01m)
            {
                return;
            }

            // An empty, unparsable or non-positive input means "pay the rest" for cash, while card
            // requires an explicit amount. For example, with 150 remaining and input "0", cash
            // takes 150.
            if (!TryParseInput(out var amount) || amount <= 0m)
            {
                if (!creditCard && remaining > 0.01m)
                {
                    amount = remaining;
                }
                else if (creditCard)
                {
                    TortadorMessageBox.Show(this, "Kredi kartı için tutar giriniz.", "Parçalı Ödeme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                else
                {
                    TortadorMessageBox.Show(this, "Geçerli bir ödeme tutarı giriniz.", "Parçalı Ödeme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Overpayment is refused, for example 200 typed against 150 remaining, so the
            // allocations never exceed the grand total.
            if (amount > remaining)
            {
                TortadorMessageBox.Show(
                    this,
                    "Girilen tutar kalan tutardan fazla olamaz." + Environment.NewLine + "Kalan: " + FormatCurrency(remaining),
                    "Parçalı Ödeme",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_paygoMode)
            {
                RunPaygoPayment(creditCard, amount);
                return;
            }

            if (_inposMode)
            {
                // The POS account is asked for only on the first INPOS card allocation; cancelling
                // the picker allocates nothing and shows its error text when it gives one.
                if (creditCard && _inposPosSel == null)
                {
                    if (!PosAccountPickerForm.TryPick(this, out var pos, out var posError))
                    {
                        if (!string.IsNullOrWhiteSpace(posError))
                        {
                            TortadorMessageBox.Show(this, posError, "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                        return;
                    }

                    _inposPosSel = pos;
                }

                // INPOS amounts are only held here; nothing reaches the device until TAMAM runs
                // SubmitInposHeldPayments.
                if (creditCard)
                {
                    _cardAllocated += amount;
                }
                else
                {
                    _cashAllocated += amount;
                }

                _inposPieces.Add(new PartialPaymentPiece
                {
                    CreditCard = creditCard,
                    Amount = amount,
                    PosAccount = creditCard ? _inposPosSel : null,
                });
                // The list line names the POS account for card pieces.
                AddPaymentListItem(creditCard, amount, creditCard && _inposPosSel != null ? _inposPosSel.PosAccountName : null);
                ResetInput();
                RefreshUi();
                return;
            }

            // Plain mode: sums and list are updated with no device call.
            if (creditCard)
            {
                _cardAllocated += amount;
            }
            else
            {
                _cashAllocated += amount;
            }

            AddPaymentListItem(creditCard, amount);
            ResetInput();
            RefreshUi();
        }

        /// <summary>
        /// Sends the held INPOS totals, the whole card total first and then the whole cash total.
        /// It finishes the sale only when the device reports it completed. For example, with card
        /// 100 and cash 50 on a total of 150, card 100 is sent, and after acceptance without
        /// completion, cash 50 is sent and its completion closes the form.
        /// </summary>
        private void SubmitInposHeldPayments()
        {
            if (_paymentBusy)
            {
                return;
            }

            // While the device still has the card payment open, the cash part must not be sent.
            if (_inposCardAwaitingDevice)
            {
                TortadorMessageBox.Show(
                    this,
                    "Kart işlemi devam ediyor. Nakit gönderilmedi.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The card total is sent only once; the pending POS account is written to the
            // diagnostic log first.
            if (_cardAllocated > 0.01m && !_inposCardAccepted)
            {
                if (_inposPosSel != null)
                {
                    FiscalDiagnosticLog.SetPendingPosAccount(_inposPosSel.PosAccountCloudId, _inposPosSel.PosAccountName);
                }

                RunInposPayment(creditCard: true, amount: _cardAllocated, posSel: _inposPosSel);
                // A card payment that was not accepted stops here; RunInposPayment has already
                // told the user why.
                if (!_inposCardAccepted)
                {
                    return;
                }

                // With no cash held, or the device already completed by the card payment, the cash
                // step is skipped.
                if (_cashAllocated <= 0.01m || _lastInposSaleCompleted)
                {
                    if (_lastInposSaleCompleted)
                    {
                        FinishInposHeldSale();
                    }

                    return;
                }
            }

            // The cash total is sent only once, and the form finishes only if the device then
            // reports the sale completed.
            if (_cashAllocated > 0.01m && !_inposCashAccepted)
            {
                RunInposPayment(creditCard: false, amount: _cashAllocated, posSel: null);
                if (!_inposCashAccepted || !_lastInposSaleCompleted)
                {
                    return;
                }
            }

            if (_lastInposSaleCompleted)
            {
                FinishInposHeldSale();
            }
        }

        /// <summary>
        /// Marks the INPOS sale finished, builds the result with the held pieces and closes as OK.
        /// If the owner window is still disabled afterwards, it is enabled again.
        /// </summary>
        private void FinishInposHeldSale()
        {
            _inposSaleCompleted = true;
            _inposDeviceRemaining = 0m;
            Result = BuildInposPartialResult();
            Result.InposNextSaleRequested = _lastInposSaleCompleted;
            FiscalDiagnosticLog.Info("INPOS", "PARTIAL_TRACE", "FORM_CLOSE", "Stage=START; DialogResult=OK");
            var host = Owner;
            DialogResult = DialogResult.OK;
            Close();
            if (host != null && !host.IsDisposed && !host.Enabled)
            {
                host.Enabled = true;
            }
            FiscalDiagnosticLog.Info("INPOS", "PARTIAL_TRACE", "FORM_CLOSE", "Stage=SUCCESS; OwnerEnabled=" + (host == null || host.IsDisposed || host.Enabled ? "1" : "0"));
        }

        /// <summary>
        /// Sends one INPOS payment behind a topmost wait dialog that the user cannot cancel, then
        /// maps the device result onto the form's state: declined, accepted, left open or failed.
        /// </summary>
        private void RunInposPayment(bool creditCard, decimal amount, PosAccountSelection? posSel)
        {
            if (_paymentBusy)
            {
                return;
            }

            _paymentBusy = true;
            SetPaymentControlsEnabled(false);

            InPosFiscalResult? result = null;
            Exception? fiscalError = null;

            try
            {
                using var wait = new YazarkasaConnectingForm("INPOS");
                wait.TopMost = true;
                wait.PreventUserCancel = true;
                wait.SetBrand("INPOS");
                wait.SetStatus(creditCard ? "INPOS kredi kartı ödemesi gönderiliyor..." : "INPOS nakit ödeme gönderiliyor...");
                // The amount is logged in kuruş, rounded away from zero; for example 12.345
                // becomes 1235.
                FiscalDiagnosticLog.Info("INPOS", "PARTIAL_TRACE", "WAIT_OPEN",
                    "Pay=" + (creditCard ? "CARD" : "CASH") + "; AmountKurus=" + ((long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "; Thread=" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                wait.Shown += async (_, _) =>
                {
                    try
                    {
                        var work = Task.Run(() => result = InPosFiscalService.Instance.AddOpenSalePayment(amount, creditCard));
                        // INPOS gets 300 seconds. On timeout result stays null, which the code
                        // below treats as a failed payment.
                        var finished = await Task.WhenAny(work, Task.Delay(300_000)).ConfigureAwait(true);
                        if (finished != work)
                        {
                            FiscalDiagnosticLog.Warn("INPOS", "PARTIAL_TRACE", "WAIT_TIMEOUT", "Pay=" + (creditCard ? "CARD" : "CASH") + "; TimeoutMs=300000");
                            wait.SetStatus("Cihaz yanıt vermedi");
                            wait.SetFooter("Süre doldu…");
                            await Task.Delay(400).ConfigureAwait(true);
                            return;
                        }

                        await work.ConfigureAwait(true);
                        if (result != null && result.Success)
                        {
                            wait.NotifyPaymentSuccess("Ödeme Başarıyla Tamamlandı");
                        }
                    }
                    catch (Exception ex)
                    {
                        fiscalError = ex;
                    }
                    finally
                    {
                        if (!wait.IsDisposed)
                        {
                            // The wait dialog always closes with OK from here, so WasCancelled
                            // reflects only a cancel raised by the dialog itself.
                            wait.DialogResult = DialogResult.OK;
                            wait.Close();
                        }
                    }
                };
                wait.ShowDialog(this);
                if (wait.WasCancelled)
                {
                    FiscalDiagnosticLog.Warn("INPOS", "PARTIAL_PAYMENT", "CANCELLED",
                        "Stage=WaitDialog; " + FiscalDiagnosticLog.MoneyPair("Amount", amount));
                    TortadorMessageBox.Show(this, "Yazarkasa işlemi iptal edildi. Ödeme kaydedilmedi.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            finally
            {
                _paymentBusy = false;
                SetPaymentControlsEnabled(true);
            }

            if (fiscalError != null)
            {
                TortadorMessageBox.Show(
                    this,
                    "INPOS ödeme hatası:" + Environment.NewLine + fiscalError.Message,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // A declined card repeats the decline message and retries cancelling the partial
            // device sale until the device reports it cleared; an exception counts as not cleared.
            // The form then closes as cancelled, with the bypass flag set.
            if (result != null && result.CardDeclined)
            {
                _inposCardResultPending = false;

                var cancelled = false;
                InPosFiscalService.LogPartialCard("DECLINE_DIALOG_SHOWN=TRUE");
                while (!cancelled)
                {
                    TortadorMessageBox.Show(
                        this,
                        "ÖDEME ALINAMADI" + Environment.NewLine + Environment.NewLine + "Lütfen tekrar deneyiniz.",
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1,
                        "TAMAM",
                        null,
                        true);

                    try
                    {
                        cancelled = InPosFiscalService.Instance.CancelPartialSaleAfterCardDecline();
                    }
                    catch
                    {
                        cancelled = false;
                    }

                    InPosFiscalService.LogPartialCard("CANCEL_SALE_RESULT=" + (cancelled ? "CLEARED" : "NOT_CLEARED"));
                }

                _allowCloseAfterVoid = true;
                DialogResult = DialogResult.Cancel;
                var host = Owner;
                Close();
                // The owner is enabled again if it is still disabled after this form closes.
                if (host != null && !host.IsDisposed && !host.Enabled)
                {
                    host.Enabled = true;
                }

                InPosFiscalService.LogPartialCard("CART_PRESERVED=TRUE");
                return;
            }

            // An accepted payment clears the pending flags and records whether the device
            // completed the sale. The device remainder is updated only when completed or when the
            // device reports a positive remainder.
            if (result != null && result.Success)
            {
                _inposCardResultPending = false;
                _inposCardAwaitingDevice = false;
                _lastInposSaleCompleted = result.SaleCompleted;
                if (result.SaleCompleted)
                {
                    _inposDeviceRemaining = 0m;
                }
                else if (result.RemainingAmount > 0m)
                {
                    _inposDeviceRemaining = result.RemainingAmount;
                }

                if (creditCard)
                {
                    _inposCardAccepted = true;
                }
                else
                {
                    _inposCashAccepted = true;
                }

                RefreshUi();
                return;
            }

            // These two status codes mean the device left the payment open. The result is treated
            // as pending, which blocks closing until it resolves.
            if (result != null &&
                (string.Equals(result.StatusCode, "INPOS_CARD_OPEN", StringComparison.Ordinal) ||
                 string.Equals(result.StatusCode, "INPOS_CASH_OPEN", StringComparison.Ordinal)))
            {
                _inposCardResultPending = true;
                if (creditCard)
                {
                    _inposCardAwaitingDevice = true;
                }

                TortadorMessageBox.Show(
                    this,
                    result.Message,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                RefreshUi();
                return;
            }

            // Any other card failure, including a timeout with no result, also leaves the card
            // result pending.
            if (creditCard && (result == null || !result.Success))
            {
                _inposCardResultPending = true;
            }

            TortadorMessageBox.Show(
                this,
                result != null && !string.IsNullOrWhiteSpace(result.Message) ? result.Message : "INPOS ödeme başarısız.",
                "Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            RefreshUi();
        }

        /// <summary>
        /// Sends one payment to the Paygo register. The first payment prints the fiscal receipt
        /// with the sale lines, and later ones pay on the receipt already open. The amount is
        /// counted only after the register accepts it, and the form closes as OK once the register
        /// reports the receipt settled.
        /// </summary>
        private void RunPaygoPayment(bool creditCard, decimal amount)
        {
            if (_paymentBusy)
            {
                return;
            }

            // Captured before the call because _paygoSaleStarted may change while handling the
            // result.
            bool isFirst = !_paygoSaleStarted;
            _paymentBusy = true;
            SetPaymentControlsEnabled(false);

            PaygoConnectResult? result = null;
            Exception? fiscalError = null;

            try
            {
                using var wait = new YazarkasaConnectingForm("Paygo");
                wait.SetBrand("Paygo");
                wait.SetStatus(creditCard ? "Kredi kartı ödemesi yazarkasaya gönderiliyor" : "Nakit ödeme yazarkasaya gönderiliyor");
                wait.Shown += async (_, _) =>
                {
                    try
                    {
                        var work = Task.Run(() =>
                        {
                            if (isFirst)
                            {
                                result = PaygoFiscalService.Instance.PrintFiscalReceipt(
                                    creditCard, _paygoLines!, amount, requireFullySettled: false);
                            }
                            else
                            {
                                result = PaygoFiscalService.Instance.PrintReceiptDoPayment(creditCard, amount);
                            }
                        });
                        var finished = await Task.WhenAny(work, Task.Delay(120_000)).ConfigureAwait(true);
                        if (finished != work)
                        {
                            wait.SetStatus("Cihaz yanıt vermedi");
                            wait.SetFooter("Süre doldu…");
                            await Task.Delay(400).ConfigureAwait(true);
                            // A timeout becomes a failed PAYMENT result unless the device answered
                            // in the meantime, so the failure branch below handles it.
                            result ??= new PaygoConnectResult { Ok = false, Mode = "PAYMENT", Status = string.Empty, Message = "Yazarkasa yanıt vermedi (süre aşımı)." };
                            return;
                        }

                        await work.ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        fiscalError = ex;
                    }
                    finally
                    {
                        if (!wait.IsDisposed)
                        {
                            wait.Close();
                        }
                    }
                };
                wait.ShowDialog(this);
                if (wait.WasCancelled)
                {
                    FiscalDiagnosticLog.Warn("PAYGO", "PARTIAL_PAYMENT", "CANCELLED",
                        "Stage=WaitDialog; " + FiscalDiagnosticLog.MoneyPair("Amount", amount));
                    // A cancelled first payment leaves no receipt to void; a later one offers the
                    // void prompt because a receipt is open.
                    if (isFirst)
                    {
                        TortadorMessageBox.Show(this, "Yazarkasa işlemi iptal edildi. Ödeme kaydedilmedi.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        PromptContinueOrVoidReceipt("Yazarkasa işlemi iptal edildi. Ödeme kaydedilmedi.");
                    }

                    return;
                }
            }
            finally
            {
                _paymentBusy = false;
                SetPaymentControlsEnabled(true);
            }

            if (fiscalError != null)
            {
                // An exception after the receipt was opened goes to the void prompt, while one on
                // the first payment only shows the error.
                if (_paygoSaleStarted)
                {
                    PromptContinueOrVoidReceipt("Yazarkasa ödeme hatası:" + Environment.NewLine + fiscalError.Message);
                }
                else
                {
                    TortadorMessageBox.Show(
                        this,
                        "Yazarkasa ödeme hatası:" + Environment.NewLine + fiscalError.Message,
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                return;
            }

            // Paper-out still leaves a receipt open, so the sale is marked started before the
            // completion loop runs.
            if (result != null && PaygoStatusCodes.IsPaperOut(result.Status))
            {
                if (!_paygoSaleStarted)
                {
                    _paygoSaleStarted = true;
                }

                // A null from the loop means the user cancelled or an exception occurred; the
                // amount is then not counted.
                var settled = TryCompletePaygoPaperOutUntilSettled(creditCard, amount, isFirst);
                if (settled == null)
                {
                    return;
                }

                _paygoSaleStarted = true;
                if (creditCard)
                {
                    _cardAllocated += amount;
                }
                else
                {
                    _cashAllocated += amount;
                }

                _lastPaygoFullySettled = PaygoStatusCodes.IsRemainAmountSettled(settled.RemainAmount);
                AddPaymentListItem(creditCard, amount);
                ResetInput();
                RefreshUi();
                if (!_lastPaygoFullySettled)
                {
                    return;
                }

                Result = new PartialPaymentResult
                {
                    CashAmount = _cashAllocated,
                    CardAmount = _cardAllocated,
                };
                _paygoOpenReceiptCleared = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            if (result == null || !result.Ok)
            {
                // The device message is preferred; otherwise the status is described for the
                // PAYMENT mode.
                var desc = result?.Message ?? PaygoStatusCodes.Describe("PAYMENT", result?.Status);
                // The void prompt is used when a receipt is already open, or for a card failure
                // with no result, a not-taken status or any non-blank status; such a card failure
                // is also treated as having opened the receipt.
                if (_paygoSaleStarted ||
                    (creditCard && (result == null || PaygoStatusCodes.IsPaymentNotTaken(result.Status) ||
                                    !string.IsNullOrWhiteSpace(result.Status))))
                {
                    if (!_paygoSaleStarted && creditCard)
                    {
                        _paygoSaleStarted = true;
                    }

                    var reason = creditCard ? "Ödeme alınamadı." : "Ödeme onaylanmadı.";
                    PromptContinueOrVoidReceipt(reason + Environment.NewLine + desc);
                    return;
                }

                // Remaining failures before any receipt (for example a cash rejection with a blank
                // status) just show the message, and the form stays open.
                TortadorMessageBox.Show(
                    this,
                    desc,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            _paygoSaleStarted = true;
            if (creditCard)
            {
                _cardAllocated += amount;
            }
            else
            {
                _cashAllocated += amount;
            }

            // For example, total 150 with a first card payment of 100 leaves the register
            // unsettled and the form open; a following cash payment of 50 that settles it closes
            // the form as OK.
            _lastPaygoFullySettled = PaygoStatusCodes.IsRemainAmountSettled(result.RemainAmount);
            AddPaymentListItem(creditCard, amount);
            ResetInput();
            RefreshUi();

            if (_lastPaygoFullySettled)
            {
                Result = new PartialPaymentResult
                {
                    CashAmount = _cashAllocated,
                    CardAmount = _cardAllocated,
                };
                _paygoOpenReceiptCleared = true;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Adds one line to the payment list and its text mirror. For example, under a Turkish
        /// culture, cash 50 gives "Nakit  50,00 ₺", and card lines get "  /  " plus the bank name
        /// when one is given.
        /// </summary>
        private void AddPaymentListItem(bool creditCard, decimal amount, string? bankName = null)
        {
            var prefix = creditCard ? "Kredi Kartı" : "Nakit";
            var line = $"{prefix}  {FormatCurrency(amount)}";
            if (creditCard && !string.IsNullOrWhiteSpace(bankName))
            {
                line += $"  /  {bankName.Trim()}";
            }

            _paymentListLines.Add(line);
            // Pieces are stored here only in plain mode with recording enabled.
            if (_recordPieces)
            {
                _recordedPieces.Add(new PartialPaymentPiece { CreditCard = creditCard, Amount = amount });
            }
            if (_lstPayments != null)
            {
                _lstPayments.Items.Add(line);
                // Scrolls so the newest line stays visible.
                _lstPayments.TopIndex = Math.Max(0, _lstPayments.Items.Count - 1);
            }
        }

        /// <summary>
        /// Turns all payment inputs off or on together around device calls; when enabling, the OK
        /// button still also needs CanComplete.
        /// </summary>
        private void SetPaymentControlsEnabled(bool enabled)
        {
            if (_btnPayCash != null)
            {
                _btnPayCash.Enabled = enabled;
            }

            if (_btnPayCard != null)
            {
                _btnPayCard.Enabled = enabled;
            }

            if (_btnOk != null)
            {
                _btnOk.Enabled = enabled && CanComplete();
            }

            if (_btnCloseTitle != null)
            {
                _btnCloseTitle.Enabled = enabled;
            }

            if (_txtInput != null)
            {
                _txtInput.Enabled = enabled;
            }
        }

        /// <summary>
        /// 3×4 numeric keypad. Index i maps to column i % 3 and row i / 3; for example, "5" at
        /// index 4 sits in column 1, row 1.
        /// </summary>
        private Control BuildKeypad()
        {
            var pad = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 4,
                BackColor = PageBack,
                Padding = new Padding(0, 4, 0, 0),
            };

            for (int i = 0; i < 3; i++)
            {
                pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            }

            for (int i = 0; i < 4; i++)
            {
                pad.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            }

            var keys = new[]
            {
                "7", "8", "9",
                "4", "5", "6",
                "1", "2", "3",
                "0", "Tümü", "Temizle",
            };

            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                var btn = CreateKeyButton(key);
                if (key == "Tümü" || key == "Temizle")
                {
                    // The two action keys use the numpad action font, one point larger than its
                    // base size.
                    btn.Appearance.Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", ResponsiveLayoutService.Current.NumpadActionFontPt + 1f, FontStyle.Bold);
                }

                // Outer edges get no margin. For example, "7" at index 0 gets (0, 0, 4, 4) and "5"
                // gets (4, 4, 4, 4).
                btn.Margin = new Padding(i % 3 == 0 ? 0 : 4, i / 3 == 0 ? 0 : 4, i % 3 == 2 ? 0 : 4, 4);
                if (key == "Temizle")
                {
                    btn.Click += (_, _) => ClearAll();
                }
                else if (key == "Tümü")
                {
                    btn.Click += (_, _) => FillInputWithRemaining();
                }
                else
                {
                    btn.Click += (_, _) => AppendKey(key);
                }

                pad.Controls.Add(btn, i % 3, i / 3);
            }

            return pad;
        }

        /// <summary>
        /// Footer with clear, fill-remaining and the TAMAM confirm button at 28, 28 and 44 percent
        /// of the width.
        /// </summary>
        private Control BuildFooter()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
            };
            panel.Height = Math.Max(50, (_layout ?? ResponsiveLayoutService.Current).ModalFooterRowHeight);
            panel.Padding = new Padding(0, 10, 0, 0);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44f));

            var clear = CreateFooterButton("Temizle", Color.FromArgb(228, 232, 242), Color.FromArgb(48, 54, 68));
            clear.Click += (_, _) => ClearAll();

            var full = CreateFooterButton("Tümü", Color.FromArgb(255, 236, 209), Color.FromArgb(48, 54, 68));
            full.Click += (_, _) => FillInputWithRemaining();

            _btnOk = CreateFooterButton("TAMAM", AccentGreen, Color.White);
            // The disabled OK button keeps a lighter green with white text instead of the default
            // disabled look.
            _btnOk.AppearanceDisabled.BackColor = Color.FromArgb(129, 199, 132);
            _btnOk.AppearanceDisabled.ForeColor = Color.White;
            _btnOk.AppearanceDisabled.Options.UseBackColor = true;
            _btnOk.AppearanceDisabled.Options.UseForeColor = true;
            _btnOk.Click += (_, _) => Confirm();

            panel.Controls.Add(clear, 0, 0);
            panel.Controls.Add(full, 1, 0);
            panel.Controls.Add(_btnOk, 2, 0);
            clear.Margin = new Padding(0, 0, 4, 0);
            full.Margin = new Padding(4, 0, 4, 0);
            _btnOk.Margin = new Padding(4, 0, 0, 0);
            return panel;
        }

        /// <summary>
        /// Completion needs the remainder within one cent of zero and at least one positive
        /// allocation.
        /// </summary>
        private bool CanComplete()
        {
            var remaining = GetRemaining();
            if (remaining > 0.01m || (_cashAllocated + _cardAllocated) <= 0m)
            {
                return false;
            }

            if (_paygoMode)
            {
                return _lastPaygoFullySettled || remaining <= 0.01m;
            }

            return !_inposMode || _inposSaleCompleted || remaining <= 0.01m;
        }

        /// <summary>
        /// Confirms the split. It refuses an unpaid remainder, an empty split and an unsettled
        /// Paygo receipt. An INPOS sale not yet completed has its held payments sent instead of
        /// closing, and anything else closes as OK with the totals.
        /// </summary>
        private void Confirm()
        {
            if (_paymentBusy)
            {
                return;
            }

            var remaining = GetRemaining();
            if (remaining > 0.01m)
            {
                TortadorMessageBox.Show(this, "Ödeme tamamlanmadı. Kalan: " + FormatCurrency(remaining), "Parçalı Ödeme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if ((_cashAllocated + _cardAllocated) <= 0m)
            {
                TortadorMessageBox.Show(this, "En az bir ödeme giriniz.", "Parçalı Ödeme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_paygoMode && _paygoSaleStarted && !_lastPaygoFullySettled)
            {
                TortadorMessageBox.Show(
                    this,
                    "Yazarkasa fişi henüz kapanmadı. Son ödeme Paygo'dan başarılı dönmeden satış tamamlanamaz.",
                    "Parçalı Ödeme",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_inposMode && !_inposSaleCompleted)
            {
                // In INPOS mode the first TAMAM press sends the held amounts;
                // SubmitInposHeldPayments closes the form itself when the device completes the
                // sale.
                SubmitInposHeldPayments();
                return;
            }

            if (_inposMode)
            {
                Result = BuildInposPartialResult();
            }
            else
            {
                Result = new PartialPaymentResult
                {
                    CashAmount = _cashAllocated,
                    CardAmount = _cardAllocated,
                };
                // Pieces are attached only when recording is on and at least one was made; the
                // list is copied, not shared.
                if (_recordPieces && _recordedPieces.Count > 0)
                {
                    Result.Pieces = new List<PartialPaymentPiece>(_recordedPieces);
                }
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Resets every allocation, the POS choice and the list. It is refused once the register
        /// already holds a payment, because those cannot be undone from here.
        /// </summary>
        private void ClearAll()
        {
            if (_paymentBusy)
            {
                return;
            }

            if (_paygoMode && _paygoSaleStarted)
            {
                TortadorMessageBox.Show(
                    this,
                    "Yazarkasaya gönderilmiş ödeme temizlenemez. Kalan tutarı ödemeye devam edin.",
                    "Parçalı Ödeme",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_inposMode && HasInposSuccessfulPiece())
            {
                TortadorMessageBox.Show(
                    this,
                    "Yazarkasaya gönderilmiş ödeme temizlenemez. Kalan tutarı ödemeye devam edin.",
                    "Parçalı Ödeme",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            _cashAllocated = 0m;
            _cardAllocated = 0m;
            _inposPieces.Clear();
            _inposPosSel = null;
            _recordedPieces.Clear();
            _paymentListLines.Clear();
            _lstPayments?.Items.Clear();
            ResetInput();
            RefreshUi();
        }

        /// <summary>
        /// Updates the banner, the two column totals and the OK button state.
        /// </summary>
        private void RefreshUi()
        {
            var remaining = GetRemaining();
            // Before the INPOS sale completes, the banner shows what the device expects rather
            // than the local remainder. For example, with 100 held on card against 150, it still
            // shows 150 until the device answers.
            decimal uiRemaining = _inposMode && !_inposSaleCompleted ? _inposDeviceRemaining : remaining;
            _lblRemainingBanner!.Text = "KALAN: " + FormatCurrency(uiRemaining);
            remaining = uiRemaining;
            _lblRemainingBanner.ForeColor = Color.Black;
            // Green when the shown remainder is within one cent of zero, orange otherwise; the
            // hand cursor is kept only while a click can still fill an amount.
            _lblRemainingBanner.BackColor = remaining <= 0.01m
                ? Color.FromArgb(200, 230, 201)
                : Color.FromArgb(255, 236, 209);
            _lblRemainingBanner.Cursor = remaining <= 0.01m ? Cursors.Default : Cursors.Hand;
            _lblRemainingBanner.Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", Math.Min(18f, (_layout ?? ResponsiveLayoutService.Current).TitleFontPt + 4f), FontStyle.Bold);

            if (_lblCashValue != null)
            {
                _lblCashValue.Text = FormatCurrency(_cashAllocated);
            }

            if (_lblCardValue != null)
            {
                _lblCardValue.Text = FormatCurrency(_cardAllocated);
            }

            // The OK state is left alone while busy, so SetPaymentControlsEnabled stays in charge
            // of it during device calls.
            if (!_paymentBusy && _btnOk != null)
            {
                _btnOk.Enabled = CanComplete();
                _btnOk.Appearance.BackColor = AccentGreen;
            }
        }

        private void ApplyInposPieceSuccess(
            InPosFiscalResult result,
            bool creditCard,
            decimal amount,
            PosAccountSelection? posSel)
        {
            if (creditCard)
            {
                _cardAllocated += amount;
            }
            else
            {
                _cashAllocated += amount;
            }

            _inposPieces.Add(new PartialPaymentPiece
            {
                CreditCard = creditCard,
                Amount = amount,
                PosAccount = creditCard ? posSel : null,
            });

            var myRemaining = Math.Max(0m, _grandTotal - _cashAllocated - _cardAllocated);
            if (result != null && result.SaleCompleted)
            {
                _inposDeviceRemaining = 0m;
            }
            else if (result != null && result.RemainingAmount > 0.01m && result.RemainingAmount <= myRemaining + 0.05m)
            {
                _inposDeviceRemaining = result.RemainingAmount;
            }
            else
            {
                _inposDeviceRemaining = myRemaining;
            }

            AddPaymentListItem(creditCard, amount, creditCard ? posSel?.PosAccountName : null);
            ResetInput();
            RefreshUi();
        }

        /// <summary>
        /// INPOS result with both totals and a copy of the held pieces, marked finalized.
        /// </summary>
        private PartialPaymentResult BuildInposPartialResult()
        {
            return new PartialPaymentResult
            {
                CashAmount = _cashAllocated,
                CardAmount = _cardAllocated,
                Pieces = new List<PartialPaymentPiece>(_inposPieces),
                InposFinalized = true,
            };
        }

        /// <summary>
        /// Puts the remaining amount into the input, or the grand total when nothing remains. For
        /// example, 1250.5 shows as "1.250,50" under a Turkish culture, and the next digit typed
        /// replaces it.
        /// </summary>
        private void FillInputWithRemaining()
        {
            if (_paymentBusy)
            {
                return;
            }

            var remaining = GetRemaining();
            if (remaining <= 0m)
            {
                remaining = _grandTotal;
            }

            if (remaining <= 0m)
            {
                return;
            }

            _txtInput!.Text = remaining.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            _replaceOnNextKey = true;
            _txtInput.Focus();
            _txtInput.SelectAll();
        }

        /// <summary>
        /// Clamped at zero; for example, total 100 with cash 60 and card 50 gives 0, not −10.
        /// </summary>
        private decimal GetRemaining() => Math.Max(0m, _grandTotal - _cashAllocated - _cardAllocated);

        /// <summary>
        /// True only in INPOS mode after the device accepted the card or cash part.
        /// </summary>
        private bool HasInposSuccessfulPiece() => _inposMode && (_inposCardAccepted || _inposCashAccepted);

        /// <summary>
        /// Appends a keypad token to the input, dropping the currency sign. When the replace flag
        /// is set, the current text is discarded first.
        /// </summary>
        private void AppendKey(string token)
        {
            if (_paymentBusy)
            {
                return;
            }

            var current = (_txtInput!.Text ?? string.Empty).Trim().Replace("₺", "");
            if (_replaceOnNextKey)
            {
                current = string.Empty;
                _replaceOnNextKey = false;
            }

            if (token == ",")
            {
                if (current.Contains(","))
                {
                    return;
                }

                _txtInput!.Text = string.IsNullOrEmpty(current) ? "0," : current + ",";
                return;
            }

            // A lone "0" is dropped before appending, so "0" then "5" becomes "5", not "05".
            if (current == "0")
            {
                current = string.Empty;
            }

            _txtInput!.Text = current + token;
        }

        /// <summary>
        /// Shows "0" and arms replacement, so the next digit starts a new amount.
        /// </summary>
        private void ResetInput()
        {
            _txtInput!.Text = "0";
            _replaceOnNextKey = true;
        }

        private bool TryParseInput(out decimal value)
        {
            value = 0m;
            // Whitespace and the lira sign are removed first; an empty result makes
            // AllocatePayment fall back to the remainder for cash.
            var raw = (_txtInput!.Text ?? string.Empty).Trim().Replace("₺", "");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // The input is parsed with the current culture first, then with the invariant culture.
            // NumberStyles.Any accepts thousands separators and a currency sign. Under a Turkish
            // culture, "1.250,50" parses as 1250.50. A value typed with a dot and without the
            // current decimal separator, where some dot is not followed by three digits (such as
            // "12.5"), is tried with the invariant culture first; "1.250" stays 1250.
            var decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (decimalSeparator != "." && raw.Contains(".") && !raw.Contains(decimalSeparator)
                && raw.Split('.').Skip(1).Any(g => g.Length != 3))
            {
                return decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value)
                    || decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value);
            }

            // When the dot rule above does not apply, the current culture is tried first, then the
            // invariant culture.
            return decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value)
                || decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Two decimals in the current culture followed by " ₺"; for example, 0 gives "0,00 ₺"
        /// under a Turkish culture.
        /// </summary>
        private static string FormatCurrency(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₺";

        /// <summary>
        /// Keypad key style. Being static, it reads font sizes from ResponsiveLayoutService.Current
        /// rather than this form's profile.
        /// </summary>
        private static SimpleButton CreateKeyButton(string text)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand,
            };
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.Appearance.Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", ResponsiveLayoutService.Current.NumpadDigitFontPt + 2f, FontStyle.Regular);
            btn.Appearance.BackColor = Color.FromArgb(236, 240, 248);
            btn.Appearance.ForeColor = Color.FromArgb(24, 28, 38);
            btn.Appearance.BorderColor = Color.FromArgb(180, 188, 204);
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            return btn;
        }

        /// <summary>
        /// Footer button style with caller-chosen colours; like the keypad keys, it reads its font
        /// size from ResponsiveLayoutService.Current.
        /// </summary>
        private static SimpleButton CreateFooterButton(string text, Color back, Color fore)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand,
            };
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.Appearance.Font = ResponsiveLayoutService.UiFont("Segoe UI Semibold", ResponsiveLayoutService.Current.BodyFontPt, FontStyle.Bold);
            btn.Appearance.BackColor = back;
            btn.Appearance.ForeColor = fore;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = false;
            return btn;
        }
    }
}
