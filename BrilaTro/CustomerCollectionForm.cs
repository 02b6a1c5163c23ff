/*
 * Shows a modal dialog that records a payment against a customer's open debt, split between cash
 * and card. The constructor fixes the debt as the larger of the customer's positive stored balance
 * and the open debt that CustomerService reports. It then stacks seven rows in a one-column
 * layout. The keypad and entry box edit a text amount. The cash and card buttons parse that
 * amount, cap it at what is still owed and add it to one of two running totals, after which the
 * input resets and RefreshUi redraws the banner, the column amounts and the confirm button.
 * Confirm checks the totals against the debt and stores a result, and TryCollect hands that result
 * back only on OK with a positive amount.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    public sealed class CustomerCollectionForm : XtraForm
    {
        /// <summary>
        /// Shared palette for the accents, the two payment buttons and the page background;
        /// AccentPurple also marks the focused input border, the left stripe and the enabled
        /// confirm button.
        /// </summary>
        private static readonly Color AccentPurple = Color.FromArgb(103, 58, 183);
        private static readonly Color AccentGreen = Color.FromArgb(46, 125, 50);
        private static readonly Color AccentOrange = Color.FromArgb(214, 132, 55);
        private static readonly Color PayCash = Color.FromArgb(118, 196, 129);
        private static readonly Color PayCard = Color.FromArgb(33, 150, 243);
        private static readonly Color PageBack = Color.FromArgb(252, 252, 254);

        private readonly Customer _customer;
        /// <summary>
        /// Fixed in the constructor and never changed afterwards; every cap, remaining amount,
        /// enable state and confirm check reads it.
        /// </summary>
        private readonly decimal _debtBalance;
        /// <summary>
        /// Running totals that only the two payment buttons increase and only ClearAll sets back to
        /// zero; their sum is the collected amount.
        /// </summary>
        private decimal _cashAllocated;
        private decimal _cardAllocated;
        /// <summary>
        /// When true, the next keypad digit replaces the whole input instead of appending to it.
        /// This way an amount shown after a reset or after filling in the remaining debt is
        /// overwritten rather than extended.
        /// </summary>
        private bool _replaceOnNextKey = true;
        /// <summary>
        /// Assigned by the Build methods that the constructor calls; the null-forgiving
        /// initialisers only silence nullable warnings until then.
        /// </summary>
        private TextEdit _txtInput = null!;
        private Label _lblGrandValue = null!;
        private Label _lblRemainingBanner = null!;
        private Label _lblCashValue = null!;
        private Label _lblCardValue = null!;
        private SimpleButton _btnOk = null!;

        /// <summary>
        /// Holds an empty result from the constructor until Confirm replaces it; TryCollect still
        /// rejects any result whose Amount is not above zero.
        /// </summary>
        public CustomerCollectionResult Result { get; private set; }

        /// <summary>
        /// Private, so within this class the dialog is created only by TryCollect, which has
        /// already rejected a null customer or an id of zero or less.
        /// </summary>
        private CustomerCollectionForm(Customer customer)
        {
            _customer = customer;
            // A stored balance of zero or less counts as no debt. Example: Balance 150 with open
            // debt 200 gives 200, while Balance -30 with open debt 0 gives 0.
            decimal dbBal = customer != null && customer.Balance > 0 ? customer.Balance : 0m;
            if (customer != null && customer.Id > 0)
            {
                // The service figure wins when it is higher, so the dialog never shows less debt
                // than the service reports as open.
                decimal open = CustomerService.GetOpenDebt(customer.Id);
                if (open > dbBal)
                    dbBal = open;
            }

            _debtBalance = dbBal;
            Result = new CustomerCollectionResult();

            // DPI scaling against a 96 DPI baseline keeps the fixed pixel sizes below proportional
            // on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            // Without a system frame, the title bar row supplies the close button, and Escape
            // closes the dialog through KeyPreview.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;
            Padding = new Padding(8);
            // This grey shows through the 8 px padding as a frame around the page.
            BackColor = Color.FromArgb(158, 164, 178);
            ClientSize = new Size(520, 660);
            MinimumSize = new Size(420, 420);
            Text = "Müşteri Tahsilat";

            var borderLeft = new Panel { Width = 5, Dock = DockStyle.Left, BackColor = AccentPurple };
            var outerClient = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(152, 158, 172),
                Padding = new Padding(2)
            };
            // The rows run in this order: title, input, debt total, banner, payment columns,
            // keypad and footer. Only the keypad row is sized in percent, so resizing the window
            // grows or shrinks just the keypad.
            var shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(16, 14, 16, 14)
            };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 118F));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));

            shell.Controls.Add(BuildTitleBar(), 0, 0);
            shell.Controls.Add(BuildInputPanel(), 0, 1);
            shell.Controls.Add(BuildTotalRow(), 0, 2);
            shell.Controls.Add(BuildRemainingBanner(), 0, 3);
            shell.Controls.Add(BuildPaymentColumns(), 0, 4);
            shell.Controls.Add(BuildKeypad(), 0, 5);
            shell.Controls.Add(BuildFooter(), 0, 6);

            outerClient.Controls.Add(shell);
            Controls.Add(outerClient);
            // Added last so it docks first; the fill panel then takes the space to the right of
            // this 5 px stripe.
            Controls.Add(borderLeft);

            FormWorkingAreaFit.Attach(this);

            // Focus takes effect only once the window is visible, so the input reset, the label
            // refresh and the focus wait for Shown.
            Shown += (_, __) => { ResetInput(); RefreshUi(); _txtInput.Focus(); };
            KeyDown += (_, e) =>
            {
                // KeyPreview lets the form see Escape before the focused editor does, and marking
                // the key handled keeps it from reaching that editor.
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
        }

        /// <summary>
        /// Returns true only when the user confirmed with OK and the result carries a positive
        /// amount; on every false return, result stays null. A suspended firm gets the lock form
        /// and no dialog at all.
        /// </summary>
        public static bool TryCollect(IWin32Window owner, Customer customer, out CustomerCollectionResult result)
        {
            result = null;
            if (FirmSuspensionService.IsSuspended)
            {
                Forms.FirmSuspendedLockForm.ShowLock();
                return false;
            }

            if (customer == null || customer.Id <= 0)
                return false;

            using (var dlg = new CustomerCollectionForm(customer))
            {
                // When an owner is given, it becomes the parent that CenterParent centres the
                // dialog on.
                DialogResult dr = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
                if (dr != DialogResult.OK || dlg.Result == null)
                    return false;

                if (dlg.Result.Amount <= 0)
                    return false;

                result = dlg.Result;
                return true;
            }
        }

        private Control BuildTitleBar()
        {
            var bar = new Panel { Dock = DockStyle.Fill, Height = 44, BackColor = PageBack };
            var lblTitle = new Label
            {
                Text = "Müşteri Tahsilat",
                Font = new Font("Segoe UI Semibold", 12.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 26, 36),
                AutoSize = true,
                Location = new Point(0, 2)
            };
            // A customer without a name shows an empty line under the title instead of failing.
            var lblCustomer = new Label
            {
                Text = _customer.FullName ?? "",
                Font = new Font("Segoe UI Semibold", 11.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 26, 36),
                AutoSize = true,
                Location = new Point(0, 24)
            };

            var btnClose = new SimpleButton
            {
                Text = "×",
                Size = new Size(36, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnClose.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnClose.LookAndFeel.UseDefaultLookAndFeel = false;
            btnClose.Appearance.Font = new Font("Segoe UI", 11F);
            btnClose.Appearance.BackColor = Color.FromArgb(236, 240, 248);
            btnClose.Appearance.ForeColor = Color.FromArgb(64, 70, 84);
            btnClose.Appearance.Options.UseBackColor = true;
            btnClose.Appearance.Options.UseForeColor = true;
            btnClose.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };

            bar.Controls.Add(btnClose);
            bar.Controls.Add(lblCustomer);
            bar.Controls.Add(lblTitle);

            // The close button is positioned by hand on every resize, which keeps it at the bar's
            // right edge at any width.
            bar.Resize += (_, __) =>
            {
                btnClose.Location = new Point(bar.Width - btnClose.Width, 0);
            };

            return bar;
        }

        private Control BuildInputPanel()
        {
            _txtInput = new TextEdit { Dock = DockStyle.Fill };
            _txtInput.Properties.Appearance.Font = new Font("Segoe UI Semibold", 24F);
            _txtInput.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            _txtInput.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            _txtInput.Properties.Appearance.BorderColor = Color.FromArgb(180, 188, 204);
            _txtInput.Properties.AppearanceFocused.BorderColor = AccentPurple;
            _txtInput.Text = "0";
            // Selecting all on entry lets typed text replace the shown amount in one go.
            _txtInput.Enter += (_, __) => _txtInput.SelectAll();

            var panel = new Panel { Dock = DockStyle.Fill, Height = 52, Padding = new Padding(0, 4, 0, 0), BackColor = PageBack };
            _txtInput.Dock = DockStyle.Fill;
            panel.Controls.Add(_txtInput);
            return panel;
        }

        private Control BuildTotalRow()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                ColumnCount = 2,
                BackColor = Color.FromArgb(248, 245, 255),
                // 6 px above and below leave the 16 pt debt value its full line height; Mono draws
                // no text at all in a label lower than its font.
                Padding = new Padding(12, 6, 12, 6),
                Margin = new Padding(0, 8, 0, 0),
                Cursor = Cursors.Hand
            };
            // The label takes 55 percent and the debt value 45 percent of the row.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));

            var lblLabel = new Label
            {
                Text = "AÇIK BORÇ:",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(48, 54, 68),
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.Hand
            };
            _lblGrandValue = new Label
            {
                Text = FormatCurrency(_debtBalance),
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            // One handler serves the row, its label and its value, so a click anywhere on the debt
            // line fills the input with the remaining amount, like the Tümü buttons.
            void fillRemaining(object _, EventArgs __) => FillInputWithRemaining();
            row.Click += fillRemaining;
            lblLabel.Click += fillRemaining;
            _lblGrandValue.Click += fillRemaining;
            row.Controls.Add(lblLabel, 0, 0);
            row.Controls.Add(_lblGrandValue, 1, 0);
            return row;
        }

        private Control BuildRemainingBanner()
        {
            // The banner shows the collected total that RefreshUi writes, and a click on it fills
            // the input with the remaining debt.
            _lblRemainingBanner = new Label
            {
                Dock = DockStyle.Top,
                Height = 56,
                Margin = new Padding(0, 10, 0, 10),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold),
                BackColor = Color.FromArgb(255, 236, 209),
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand
            };
            _lblRemainingBanner.Click += (_, __) => FillInputWithRemaining();
            // Highlights only while debt is left. MouseLeave calls RefreshUi, which restores the
            // colour that matches the current total.
            _lblRemainingBanner.MouseEnter += (_, __) =>
            {
                if (GetRemaining() > 0)
                    _lblRemainingBanner.BackColor = Color.FromArgb(255, 220, 170);
            };
            _lblRemainingBanner.MouseLeave += (_, __) => RefreshUi();
            return _lblRemainingBanner;
        }

        private Control BuildPaymentColumns()
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Height = 110, Margin = new Padding(0, 0, 0, 8) };
            // Two equal columns, cash on the left and card on the right.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            grid.Controls.Add(BuildPaymentColumn("Nakit", PayCash, Color.FromArgb(20, 70, 32), isCash: true, btnText: "← NAKİT"), 0, 0);
            grid.Controls.Add(BuildPaymentColumn("Kredi Kartı", PayCard, Color.White, isCash: false, btnText: "← KREDİ KARTI"), 1, 0);
            return grid;
        }

        /// <summary>
        /// Builds one payment column: a title, a running amount label and an allocate button.
        /// isCash decides which amount label field is filled and which total the button adds to.
        /// </summary>
        private Control BuildPaymentColumn(string title, Color btnBack, Color btnFore, bool isCash, string btnText)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 0, 4, 0), BackColor = PageBack };
            var lblTitle = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 20,
                Font = new Font("Segoe UI Semibold", 9.5F),
                ForeColor = Color.FromArgb(64, 70, 84),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var lblAmount = new Label
            {
                Text = FormatCurrency(0),
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                ForeColor = AccentGreen,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Keeping these labels in fields lets RefreshUi update both columns after any
            // allocation or clear.
            if (isCash)
                _lblCashValue = lblAmount;
            else
                _lblCardValue = lblAmount;

            var btn = new SimpleButton
            {
                Text = btnText,
                Dock = DockStyle.Fill,
                Height = 52,
                Margin = new Padding(0, 6, 0, 0),
                Cursor = Cursors.Hand
            };
            btn.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            btn.Appearance.BackColor = btnBack;
            btn.Appearance.ForeColor = btnFore;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = false;
            btn.Click += (_, __) =>
            {
                // Rejects text that does not parse and amounts of zero or less before looking at
                // the debt.
                if (!TryParseInput(out decimal amount) || amount <= 0)
                {
                    TortadorMessageBox.Show(
                        this,
                        "Önce tahsil edilecek tutarı girin.",
                        "Müşteri Tahsilat",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // A fully covered debt, or no debt at all, leaves nothing to allocate.
                decimal rem = GetRemaining();
                if (rem <= 0)
                {
                    TortadorMessageBox.Show(
                        this,
                        "Seçilen müşterinin açık borcu bulunmuyor.",
                        "Müşteri Tahsilat",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Caps the amount at what is still owed. Example: debt 500 with 300 in cash and an
                // input of 400 leaves 200 remaining, so 200 is added and the debt is covered.
                if (amount > rem)
                    amount = rem;

                if (isCash) _cashAllocated += amount;
                else _cardAllocated += amount;

                // Resetting puts "0" in the input with replace mode on, so the next digit starts a
                // new amount; RefreshUi then shows the new totals.
                ResetInput();
                RefreshUi();
            };

            var wrap = new Panel { Dock = DockStyle.Top, Height = 58 };
            wrap.Controls.Add(btn);
            btn.Dock = DockStyle.Fill;
            // Top-docked controls stack in reverse order of adding. lblTitle, added last, docks
            // first and ends on top, followed by lblAmount and then the button wrap.
            panel.Controls.Add(wrap);
            panel.Controls.Add(lblAmount);
            panel.Controls.Add(lblTitle);
            return panel;
        }

        private Control BuildKeypad()
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 4,
                BackColor = PageBack,
                Padding = new Padding(0, 4, 0, 0)
            };
            for (int i = 0; i < 3; i++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            for (int i = 0; i < 4; i++)
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));

            // Laid out three per row, with i % 3 as the column and i / 3 as the row, so "0" lands
            // in column 0 of the fourth row beside Tümü and Temizle.
            var keys = new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "0", "Tümü", "Temizle" };
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                var btn = CreateKeyButton(key);
                if (key == "Tümü" || key == "Temizle")
                    btn.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
                // Outer edges get no gap: the first column has no left margin, the first row no
                // top margin and the last column no right margin, while every button keeps 4 px
                // below. Example: i = 4 ("5") gives 4, 4, 4, 4.
                btn.Margin = new Padding(i % 3 == 0 ? 0 : 4, i / 3 == 0 ? 0 : 4, i % 3 == 2 ? 0 : 4, 4);
                if (key == "Temizle")
                    btn.Click += (_, __) => ClearAll();
                else if (key == "Tümü")
                    btn.Click += (_, __) => FillInputWithRemaining();
                else
                    btn.Click += (_, __) => AppendKey(key);
                grid.Controls.Add(btn, i % 3, i / 3);
            }

            return grid;
        }

        private Control BuildFooter()
        {
            // Two 28 percent columns for Temizle and Tümü, and 44 percent for the confirm button.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Height = 50, Padding = new Padding(0, 10, 0, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));

            var btnClear = CreateFooterButton("Temizle", Color.FromArgb(228, 232, 242), Color.FromArgb(48, 54, 68));
            btnClear.Click += (_, __) => ClearAll();

            var btnAll = CreateFooterButton("Tümü", Color.FromArgb(236, 230, 248), AccentPurple);
            btnAll.Click += (_, __) => FillInputWithRemaining();

            _btnOk = CreateFooterButton("TAHSİL ET", AccentPurple, Color.White);
            // The disabled look stays a pale purple with white text, so the confirm button keeps
            // its place in the layout while it cannot be pressed.
            _btnOk.AppearanceDisabled.BackColor = Color.FromArgb(179, 157, 219);
            _btnOk.AppearanceDisabled.ForeColor = Color.White;
            _btnOk.AppearanceDisabled.Options.UseBackColor = true;
            _btnOk.AppearanceDisabled.Options.UseForeColor = true;
            _btnOk.Click += (_, __) => Confirm();

            grid.Controls.Add(btnClear, 0, 0);
            grid.Controls.Add(btnAll, 1, 0);
            grid.Controls.Add(_btnOk, 2, 0);

            btnClear.Margin = new Padding(0, 0, 4, 0);
            btnAll.Margin = new Padding(4, 0, 4, 0);
            _btnOk.Margin = new Padding(4, 0, 0, 0);

            return grid;
        }

        /// <summary>
        /// Final checks before the result is built: there must be open debt, at least one
        /// allocation, and a total no more than 0.01 above the debt. Each failed check shows a
        /// message and keeps the dialog open.
        /// </summary>
        private void Confirm()
        {
            if (_debtBalance <= 0)
            {
                TortadorMessageBox.Show(
                    this,
                    "Bu müşterinin tahsil edilecek açık borcu yok.",
                    "Müşteri Tahsilat",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            decimal total = _cashAllocated + _cardAllocated;
            if (total <= 0)
            {
                TortadorMessageBox.Show(
                    this,
                    "En az bir ödeme giriniz.",
                    "Müşteri Tahsilat",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The 0.01 tolerance allows one rounding cent. Example: with a debt of 100.00, a total
            // of 100.01 passes and 100.02 is refused.
            if (total > _debtBalance + 0.01m)
            {
                TortadorMessageBox.Show(
                    this,
                    "Tahsilat tutarı açık borçtan fazla olamaz. Borç: " + FormatCurrency(_debtBalance),
                    "Müşteri Tahsilat",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string payType;
            // Both totals positive give "Partial", and card alone gives "Card". Otherwise the card
            // total is zero and the total was checked positive, so "Cash" is used.
            if (_cashAllocated > 0 && _cardAllocated > 0)
                payType = "Partial";
            else if (_cardAllocated > 0)
                payType = "Card";
            else
                payType = "Cash";

            Result = new CustomerCollectionResult
            {
                CustomerId = _customer.Id,
                CustomerName = _customer.FullName,
                Amount = total,
                CashAmount = _cashAllocated,
                CardAmount = _cardAllocated,
                PaymentType = payType,
                NewBalance = Math.Max(0, _debtBalance - total)
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ClearAll()
        {
            _cashAllocated = 0m;
            _cardAllocated = 0m;
            ResetInput();
            RefreshUi();
        }

        /// <summary>
        /// Redraws everything that depends on the two totals. It is called after each allocation
        /// and clear, when the dialog is shown and when the mouse leaves the banner.
        /// </summary>
        private void RefreshUi()
        {
            decimal total = _cashAllocated + _cardAllocated;
            _lblRemainingBanner.Text = "ALINAN: " + FormatCurrency(total);
            _lblRemainingBanner.ForeColor = Color.Black;
            // Green once more than 0.01 is collected, and the pale orange otherwise; this also
            // undoes the hover colour.
            _lblRemainingBanner.BackColor = total > 0.01m
                ? Color.FromArgb(200, 230, 201)
                : Color.FromArgb(255, 236, 209);
            _lblRemainingBanner.Cursor = GetRemaining() > 0.01m ? Cursors.Hand : Cursors.Default;
            _lblRemainingBanner.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold);

            // The null checks only matter if this runs before the payment columns are built.
            if (_lblCashValue != null)
                _lblCashValue.Text = FormatCurrency(_cashAllocated);
            if (_lblCardValue != null)
                _lblCardValue.Text = FormatCurrency(_cardAllocated);

            // Enabled only with a positive total and a positive debt; Confirm repeats these checks
            // and shows messages for them.
            bool canPay = total > 0 && _debtBalance > 0;
            _btnOk.Enabled = canPay;
            _btnOk.Appearance.BackColor = canPay ? AccentPurple : Color.FromArgb(179, 157, 219);
        }

        /// <summary>
        /// Puts the amount still owed into the input and falls back to the full debt once
        /// everything is allocated; with no debt at all, the input is left as it is. Example: a
        /// debt of 500 with 200 allocated shows 300 as N2 in the current culture.
        /// </summary>
        private void FillInputWithRemaining()
        {
            decimal rem = GetRemaining();
            if (rem <= 0)
                rem = _debtBalance;
            if (rem <= 0) return;
            _txtInput.Text = rem.ToString("N2", CultureInfo.CurrentCulture);
            // Replace mode goes on so that a keypad digit starts over instead of appending to the
            // filled amount.
            _replaceOnNextKey = true;
            _txtInput.Focus();
            _txtInput.SelectAll();
        }

        private decimal GetRemaining()
        {
            // Clamped so that allocations above the debt never yield a negative remaining amount.
            return Math.Max(0m, _debtBalance - _cashAllocated - _cardAllocated);
        }

        /// <summary>
        /// Adds one keypad token to the input text after trimming it and removing the currency
        /// sign. In replace mode the old text is dropped first. A comma is added at most once, with
        /// a leading "0" when the text is empty.
        /// </summary>
        private void AppendKey(string token)
        {
            string cur = (_txtInput.Text ?? string.Empty).Trim().Replace("₺", "");
            if (_replaceOnNextKey)
            {
                cur = string.Empty;
                _replaceOnNextKey = false;
            }

            if (token == ",")
            {
                if (cur.Contains(","))
                    return;
                _txtInput.Text = string.IsNullOrEmpty(cur) ? "0," : cur + ",";
                return;
            }

            // A lone "0" is dropped before a digit, so pressing "5" after "0" gives "5" rather
            // than "05".
            if (cur == "0") cur = string.Empty;
            _txtInput.Text = cur + token;
        }

        /// <summary>
        /// Removes the last character, and an empty or one-character input becomes "0". Replace
        /// mode goes off so the next digit extends what is left.
        /// </summary>
        private void Backspace()
        {
            string cur = (_txtInput.Text ?? string.Empty).Trim();
            _txtInput.Text = string.IsNullOrEmpty(cur) || cur.Length <= 1 ? "0" : cur.Substring(0, cur.Length - 1);
            _replaceOnNextKey = false;
        }

        private void ResetInput()
        {
            // Shows "0" and turns replace mode on, so the next digit replaces it.
            _txtInput.Text = "0";
            _replaceOnNextKey = true;
        }

        /// <summary>
        /// Returns false for input that is blank after trimming and removing the currency sign;
        /// otherwise the two cultures are tried in the order chosen below.
        /// </summary>
        private bool TryParseInput(out decimal value)
        {
            value = 0m;
            string raw = (_txtInput.Text ?? string.Empty).Trim().Replace("₺", "");
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            // The current culture is tried first, so input such as "1.234,56" parses under a
            // Turkish culture. Text with a dot but without the culture's decimal separator, where
            // some dot is not followed by three digits, is read with the invariant culture first,
            // so "12.5" stays twelve and a half while "1.250" stays 1250.
            // NumberStyles.Any also allows signs and currency symbols, and the caller rejects
            // values of zero or less.
            string dec = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Example under a culture whose decimal separator is a comma: "1.234.567" splits into
            // "1", "234" and "567". Every group after the first has three digits, so the current
            // culture reads it first as 1234567.
            if (dec != "." && raw.Contains(".") && !raw.Contains(dec)
                && raw.Split('.').Skip(1).Any(g => g.Length != 3))
                return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                    || decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
            return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value)
                || decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Two decimals with the current culture's separators, then a space and the lira sign;
        /// AppendKey and TryParseInput remove that sign when they read text back.
        /// </summary>
        private static string FormatCurrency(decimal value)
        {
            return value.ToString("N2", CultureInfo.CurrentCulture) + " ₺";
        }

        private static SimpleButton CreateKeyButton(string text)
        {
            // Every key fills its layout cell, so the keypad grid alone decides the key sizes.
            var btn = new SimpleButton { Text = text, Dock = DockStyle.Fill, Cursor = Cursors.Hand };
            // Turning off the default look-and-feel lets this flat style and the Appearance
            // colours below apply instead of the application skin.
            btn.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.Appearance.Font = new Font("Segoe UI Semibold", 15F);
            btn.Appearance.BackColor = Color.FromArgb(236, 240, 248);
            btn.Appearance.ForeColor = Color.FromArgb(24, 28, 38);
            btn.Appearance.BorderColor = Color.FromArgb(180, 188, 204);
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            return btn;
        }

        private static SimpleButton CreateFooterButton(string text, Color back, Color fore)
        {
            // Footer buttons share the flat style; the caller sets their colours, and the border
            // colour is left to that style.
            var btn = new SimpleButton { Text = text, Dock = DockStyle.Fill, Cursor = Cursors.Hand };
            btn.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.Appearance.Font = new Font("Segoe UI Semibold", 10.25F, FontStyle.Bold);
            btn.Appearance.BackColor = back;
            btn.Appearance.ForeColor = fore;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = false;
            return btn;
        }
    }
}
