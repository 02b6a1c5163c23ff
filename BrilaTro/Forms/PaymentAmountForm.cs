/*
 * Shows a modal dialog that collects the amount a customer hands over for a sale, paid in cash or
 * by credit card, and returns it through ReceivedAmount with DialogResult.OK. The constructor
 * fixes the net total and the mode, builds the layout through InitializeUI and wires the keys. The
 * banknote, quick-amount, pinpad and clear buttons all edit the text of one TextEdit, and each
 * edit is followed by UpdateChangeAmount, which parses that text again with GetReceivedAmount.
 * Enter, F5 and the submit button all end in Submit, which the _confirming flag keeps from running
 * twice, while Escape, F1 and the cancel button close with Cancel.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace BrilaTro.Forms
{
    public sealed class PaymentAmountForm : XtraForm
    {
        /// <summary>
        /// Amount due, fixed at construction; it feeds the displayed total, the quick-amount
        /// buttons, the change calculation and the cash shortfall check in Submit.
        /// </summary>
        private readonly decimal _netTotal;
        /// <summary>
        /// Selects card mode: the entry box is prefilled with the total, the result label shows the
        /// amount to charge instead of change, and Submit accepts amounts below the total.
        /// </summary>
        private readonly bool _isCreditCard;

        private TextEdit _txtReceivedAmount;
        private LabelControl _lblChangeAmountValue;
        private LabelControl _lblChangeAmountCaption;
        private SimpleButton _btnSubmit;
        private SimpleButton _btnCancel;
        /// <summary>
        /// Set when Submit starts and cleared again only when a cash amount is rejected, so after a
        /// successful submit any further Enter, F5 or click is ignored while the form closes.
        /// </summary>
        private bool _confirming;

        /// <summary>
        /// Assigned only in Submit, right before DialogResult.OK; after a cancel it keeps its
        /// default of zero.
        /// </summary>
        public decimal ReceivedAmount { get; private set; }

        public PaymentAmountForm(decimal netTotal, bool isCreditCard)
        {
            _netTotal = netTotal;
            _isCreditCard = isCreditCard;

            Text = isCreditCard ? "Kredi Kartı Ödemesi" : "Nakit Ödeme";
            StartPosition = FormStartPosition.CenterParent;
            // Positions and sizes below are pixels at 96 DPI; Dpi autoscaling enlarges them on
            // screens with a higher setting.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(960, 640);
            MinimumSize = new Size(960, 640);
            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Lets the form's KeyDown handler see Escape, F1 and F5 before the focused TextEdit or
            // button does.
            KeyPreview = true;
            Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point);
            LookAndFeel.UseDefaultLookAndFeel = true;
            LookAndFeel.Style = LookAndFeelStyle.Skin;
            BackColor = Color.FromArgb(244, 246, 250);

            InitializeUI();

            // Escape and F1 both cancel, and F5 goes through the same guard as Enter; setting
            // Handled keeps the key from reaching the focused control.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
                else if (e.KeyCode == Keys.F1)
                {
                    e.Handled = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
                else if (e.KeyCode == Keys.F5)
                {
                    e.Handled = true;
                    ConfirmFromKeyboard();
                }
            };

            // Runs after InitializeUI has created the TextEdit. Card mode prefills the total with
            // N2 in the current culture, e.g. 123.4 becomes "123,40" under a Turkish culture; cash
            // mode starts at "0", so the first pinpad digit replaces it.
            Load += (_, __) =>
            {
                if (_isCreditCard)
                {
                    _txtReceivedAmount.Text = _netTotal.ToString("N2", CultureInfo.CurrentCulture);
                }
                else
                {
                    _txtReceivedAmount.Text = "0";
                }
                _txtReceivedAmount.Focus();
                // Puts the caret at the end so typed digits append rather than insert at the
                // start.
                _txtReceivedAmount.SelectionStart = _txtReceivedAmount.Text.Length;
                // Called directly so the label matches the prefilled text even when setting Text
                // raised no change event.
                UpdateChangeAmount();
            };
        }

        /// <summary>
        /// Places every control at absolute coordinates in the 960x640 client area: header on top,
        /// banknote columns at x 24 and 696, the center panel between them and the footer at y 540.
        /// It must run before Load and before any handler, since it assigns _txtReceivedAmount, the
        /// change labels and both footer buttons.
        /// </summary>
        private void InitializeUI()
        {
            // 0. Header
            var headerPanel = new PanelControl
            {
                Location = new Point(0, 0),
                Size = new Size(960, 80),
                BorderStyle = BorderStyles.NoBorder
            };
            headerPanel.Appearance.BackColor = Color.FromArgb(33, 43, 54);
            headerPanel.Appearance.Options.UseBackColor = true;

            var lblHeader = new LabelControl
            {
                Text = _isCreditCard ? "Kredi Kartı Ödemesi" : "Nakit Ödeme",
                Location = new Point(24, 16),
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            lblHeader.Appearance.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
            lblHeader.Appearance.ForeColor = Color.White;
            lblHeader.Appearance.Options.UseFont = true;
            lblHeader.Appearance.Options.UseForeColor = true;
            
            var lblSub = new LabelControl
            {
                Text = _isCreditCard ? "Lütfen ödenecek tutarı kontrol edin." : "Müşteriden alınan nakit tutarı giriniz.",
                Location = new Point(24, 46),
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            lblSub.Appearance.Font = new Font("Segoe UI", 11F);
            lblSub.Appearance.ForeColor = Color.FromArgb(145, 158, 171);
            lblSub.Appearance.Options.UseFont = true;
            lblSub.Appearance.Options.UseForeColor = true;

            headerPanel.Controls.Add(lblHeader);
            headerPanel.Controls.Add(lblSub);

            // 1. Left Quick Toolbar (Banknotes)
            var panelQuick = new PanelControl
            {
                Location = new Point(24, 100),
                Size = new Size(240, 420),
                BorderStyle = BorderStyles.NoBorder
            };
            panelQuick.Appearance.BackColor = Color.Transparent;
            panelQuick.Appearance.Options.UseBackColor = true;

            // Each banknote button sits 140 pixels below the previous one, 130 high plus a 10
            // pixel gap, so three of them fill the 420 high panel.
            panelQuick.Controls.Add(CreateBanknoteButton("5 TL", 5m, Color.FromArgb(200, 180, 220), 0, 0));
            panelQuick.Controls.Add(CreateBanknoteButton("10 TL", 10m, Color.FromArgb(240, 180, 180), 0, 140));
            panelQuick.Controls.Add(CreateBanknoteButton("20 TL", 20m, Color.FromArgb(180, 220, 180), 0, 280));

            // Right Quick Toolbar (Banknotes)
            var panelQuickRight = new PanelControl
            {
                Location = new Point(696, 100),
                Size = new Size(240, 420),
                BorderStyle = BorderStyles.NoBorder
            };
            panelQuickRight.Appearance.BackColor = Color.Transparent;
            panelQuickRight.Appearance.Options.UseBackColor = true;

            panelQuickRight.Controls.Add(CreateBanknoteButton("50 TL", 50m, Color.FromArgb(240, 200, 150), 0, 0));
            panelQuickRight.Controls.Add(CreateBanknoteButton("100 TL", 100m, Color.FromArgb(170, 200, 230), 0, 140));
            panelQuickRight.Controls.Add(CreateBanknoteButton("200 TL", 200m, Color.FromArgb(210, 180, 210), 0, 280));

            // 2. Center Panel (Result & Pinpad)
            var panelCenter = new PanelControl
            {
                Location = new Point(288, 100),
                Size = new Size(384, 420),
                BorderStyle = BorderStyles.NoBorder
            };
            panelCenter.Appearance.BackColor = Color.Transparent;
            panelCenter.Appearance.Options.UseBackColor = true;

            // Ödenmesi Gereken
            var lblNetLabel = new LabelControl
            {
                Text = "Ödenmesi Gereken :",
                Location = new Point(0, 5),
                Font = new Font("Segoe UI", 13F),
                ForeColor = Color.FromArgb(60, 64, 72)
            };
            var lblNetValue = new LabelControl
            {
                Text = "₺" + _netTotal.ToString("N2", CultureInfo.CurrentCulture),
                Location = new Point(184, 0),
                Width = 200,
                Height = 36,
                AutoSizeMode = LabelAutoSizeMode.None,
                Font = new Font("Segoe UI Black", 18F, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 36, 44)
            };
            // With AutoSizeMode None and a fixed 200 pixel width, far alignment makes totals of
            // any length end at the same right edge.
            lblNetValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            // Alınan Tutar
            var lblReceivedLabel = new LabelControl
            {
                Text = "Alınan Tutar :",
                Location = new Point(0, 55),
                Font = new Font("Segoe UI", 13F),
                ForeColor = Color.FromArgb(60, 64, 72)
            };
            _txtReceivedAmount = new TextEdit
            {
                Location = new Point(140, 45),
                Width = 200,
                Height = 45
            };
            _txtReceivedAmount.Properties.Appearance.Font = new Font("Segoe UI", 20F, FontStyle.Bold);
            _txtReceivedAmount.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            // Both events recompute the label; UpdateChangeAmount only reads the text and writes
            // the label, so running it twice for one edit gives the same result.
            _txtReceivedAmount.EditValueChanged += (s, e) => UpdateChangeAmount();
            _txtReceivedAmount.TextChanged += (s, e) => UpdateChangeAmount();

            // "X" clear button for text box
            var btnClearText = new SimpleButton
            {
                Text = "X",
                Location = new Point(344, 45),
                Size = new Size(40, 45),
                Font = new Font("Segoe UI", 14F, FontStyle.Bold)
            };
            // Same reset as the pinpad's Temizle key, and it also refocuses the TextEdit because
            // clicking the button took focus away.
            btnClearText.Click += (s, e) =>
            {
                _txtReceivedAmount.Text = "0";
                UpdateChangeAmount();
                _txtReceivedAmount.Focus();
            };

            // Para Üstü
            var changeColor = _isCreditCard ? Color.FromArgb(52, 152, 219) : Color.FromArgb(0, 140, 50);
            // Caption and value share one color, blue in card mode and green in cash mode, and the
            // caption text switches with the mode.
            _lblChangeAmountCaption = new LabelControl
            {
                Text = _isCreditCard ? "Karttan Çekilecek :" : "Para Üstü :",
                Location = new Point(0, 110),
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = changeColor,
                Visible = true
            };
            // UpdateChangeAmount replaces this text on Load, so the initial value shows only until
            // then.
            _lblChangeAmountValue = new LabelControl
            {
                Text = "₺0,00",
                Location = new Point(184, 105),
                Width = 200,
                Height = 36,
                AutoSizeMode = LabelAutoSizeMode.None,
                Font = new Font("Segoe UI Black", 20F, FontStyle.Bold),
                ForeColor = changeColor,
                Visible = true
            };
            _lblChangeAmountValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            // Quick Cash Amounts
            int quickY = 155;
            // Quick buttons replace the entered amount instead of adding to it; Tam Tutar sets
            // exactly the net total.
            var btnQuickExact = CreateFastButton("Tam Tutar", _netTotal, 0, quickY, 90);
            // Rounds the total up to the next multiple of 10; e.g. 123.40 gives 130, 150 and 200
            // for the three buttons. A total that is already a multiple keeps its value, so
            // buttons can show the same amount as "Tam Tutar".
            var valRound10 = Math.Ceiling(_netTotal / 10m) * 10m;
            var btnQuickRound10 = CreateFastButton("₺" + valRound10.ToString(), valRound10, 95, quickY, 90);
            var valRound50 = Math.Ceiling(_netTotal / 50m) * 50m;
            var btnQuickRound50 = CreateFastButton("₺" + valRound50.ToString(), valRound50, 190, quickY, 90);
            var valRound100 = Math.Ceiling(_netTotal / 100m) * 100m;
            // The last button is 99 wide so its right edge lands at 384, the center panel width.
            var btnQuickRound100 = CreateFastButton("₺" + valRound100.ToString(), valRound100, 285, quickY, 99);

            panelCenter.Controls.AddRange(new Control[] { lblNetLabel, lblNetValue, lblReceivedLabel, _txtReceivedAmount, btnClearText, _lblChangeAmountCaption, _lblChangeAmountValue });
            panelCenter.Controls.AddRange(new Control[] { btnQuickExact, btnQuickRound10, btnQuickRound50, btnQuickRound100 });

            // Pinpad Numerical Grid
            int pinpadY = 205;
            int pinpadBtnH = 50;
            int spacing = 5;

            string[] pinButtons = { "1", "2", "3", "4", "5", "6", "7", "8", "9", ",", "0", "00" };
            // Lays out twelve keys in four rows of three; the captions array order decides the
            // position, with ",", "0" and "00" on the bottom row.
            for (int i = 0; i < 12; i++)
            {
                int row = i / 3;
                int col = i % 3;
                // Cells are 90 wide with 5 pixel spacing; e.g. i = 10 ("0") gives row 3 and col 1,
                // so x = 95 and y = 205 + 3 * 55 = 370, and that row ends at 420, the panel
                // height.
                var btnPin = CreatePinpadButton(pinButtons[i], col * (90 + spacing), pinpadY + row * (pinpadBtnH + spacing), 90, pinpadBtnH);
                panelCenter.Controls.Add(btnPin);
            }

            // Backspace & clear pin
            var btnDel = CreatePinpadButton("Sil", 3 * (90 + spacing), pinpadY, 99, pinpadBtnH * 2 + spacing);
            btnDel.Appearance.BackColor = Color.FromArgb(250, 200, 200);
            btnDel.Appearance.ForeColor = Color.FromArgb(180, 40, 40);

            // Temizle starts two rows down at y 315 and, like Sil above it, spans two rows (50 * 2
            // + 5 = 105 high) in a fourth column at x 285.
            var btnClear = CreatePinpadButton("Temizle", 3 * (90 + spacing), pinpadY + 2 * (pinpadBtnH + spacing), 99, pinpadBtnH * 2 + spacing);
            btnClear.Appearance.BackColor = Color.FromArgb(200, 230, 250);
            btnClear.Appearance.ForeColor = Color.FromArgb(40, 100, 180);

            panelCenter.Controls.Add(btnDel);
            panelCenter.Controls.Add(btnClear);

            // 3. Bottom Footer
            var bottomPanel = new PanelControl
            {
                Location = new Point(0, 540),
                Size = new Size(960, 100),
                BorderStyle = BorderStyles.NoBorder
            };
            bottomPanel.Appearance.BackColor = Color.White;
            bottomPanel.Appearance.Options.UseBackColor = true;

            _btnCancel = new SimpleButton
            {
                Text = "X Vazgeç (F1)",
                Location = new Point(230, 20),
                Size = new Size(240, 60),
                Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold)
            };
            _btnCancel.Appearance.BackColor = Color.FromArgb(231, 76, 60);
            _btnCancel.Appearance.ForeColor = Color.White;
            _btnCancel.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnCancel.LookAndFeel.Style = LookAndFeelStyle.Flat;
            // Closes with Cancel without touching ReceivedAmount.
            _btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            _btnSubmit = new SimpleButton
            {
                Text = _isCreditCard ? "Kartla Öde (F5)" : "Tamam (F5)",
                Location = new Point(490, 20),
                Size = new Size(240, 60),
                Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold)
            };
            _btnSubmit.Appearance.BackColor = _isCreditCard ? Color.FromArgb(52, 152, 219) : Color.FromArgb(46, 204, 113);
            _btnSubmit.Appearance.ForeColor = Color.White;
            _btnSubmit.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnSubmit.LookAndFeel.Style = LookAndFeelStyle.Flat;
            // Submit is the single confirmation path; ConfirmFromKeyboard reaches it through
            // PerformClick on this button.
            _btnSubmit.Click += (s, e) => Submit();

            bottomPanel.Controls.Add(_btnCancel);
            bottomPanel.Controls.Add(_btnSubmit);

            // Add panels to form
            Controls.Add(headerPanel);
            Controls.Add(panelQuick);
            Controls.Add(panelQuickRight);
            Controls.Add(panelCenter);
            Controls.Add(bottomPanel);
        }

        /// <summary>
        /// Builds a 240x130 button that adds its value to the amount already in the box, so presses
        /// accumulate: from "0", pressing 20 TL and then 50 TL gives 70, shown as "70,00" under a
        /// Turkish culture.
        /// </summary>
        private SimpleButton CreateBanknoteButton(string text, decimal value, Color bgColor, int x, int y)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(240, 130),
                Cursor = Cursors.Hand
            };
            btn.Appearance.Font = new Font("Segoe UI Black", 28F, FontStyle.Bold);
            btn.Appearance.ForeColor = Color.FromArgb(40, 44, 52);
            btn.Appearance.BackColor = bgColor;
            btn.Appearance.Options.UseFont = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBackColor = true;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;

            // Load banknote image if found
            var path = System.IO.Path.Combine(Application.StartupPath, "Resources", "Banknotes", value.ToString("0") + ".jpg");
            if (System.IO.File.Exists(path))
            {
                btn.Text = "";
                // The picture is redrawn at 230x120 to fit inside the 240x130 button, and the
                // caption is cleared so only the picture shows.
                var img = new Bitmap(Image.FromFile(path), new Size(230, 120));
                btn.Appearance.Image = img;
                btn.ImageOptions.Image = img;
            }

            btn.Click += (s, e) =>
            {
                // Parses the box first, so an amount typed on the pinpad is added to as well.
                var currentValue = GetReceivedAmount();
                currentValue += value;
                _txtReceivedAmount.Text = currentValue.ToString("N2", CultureInfo.CurrentCulture);
                UpdateChangeAmount();
            };
            return btn;
        }

        private SimpleButton CreateFastButton(string text, decimal value, int x, int y, int w)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, 40)
            };
            btn.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            btn.Appearance.ForeColor = Color.FromArgb(60, 64, 72);
            btn.Appearance.BackColor = Color.White;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            // Each button keeps the value it was created with; later edits to the box do not
            // change what it sets.
            btn.Click += (s, e) =>
            {
                _txtReceivedAmount.Text = value.ToString("N2", CultureInfo.CurrentCulture);
                UpdateChangeAmount();
            };
            return btn;
        }

        /// <summary>
        /// Every pinpad key, Sil and Temizle included, shares Pinpad_Click, which tells them apart
        /// only by their caption.
        /// </summary>
        private SimpleButton CreatePinpadButton(string text, int x, int y, int w, int h)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h)
            };
            btn.Appearance.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            btn.Appearance.ForeColor = Color.FromArgb(60, 64, 72);
            btn.Appearance.BackColor = Color.White;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btn.Click += Pinpad_Click;
            return btn;
        }

        private void Pinpad_Click(object sender, EventArgs e)
        {
            // Senders other than a SimpleButton are ignored, since the key is read from the
            // caption.
            if (!(sender is SimpleButton btn)) return;
            string key = btn.Text;

            // Captions are compared exactly as written, so renaming Sil or Temizle would make
            // their text be appended to the amount.
            if (key == "Temizle")
            {
                _txtReceivedAmount.Text = "0";
            }
            else if (key == "Sil")
            {
                // Drops the last character whatever it is, e.g. "12,50" becomes "12,5"; an empty
                // result falls back to "0" so the box never stays blank.
                if (_txtReceivedAmount.Text.Length > 0)
                {
                    _txtReceivedAmount.Text = _txtReceivedAmount.Text.Substring(0, _txtReceivedAmount.Text.Length - 1);
                }
                if (_txtReceivedAmount.Text == "")
                {
                    _txtReceivedAmount.Text = "0";
                }
            }
            else
            {
                // On one of these zero forms a digit replaces the text, so "0" then "7" gives "7"
                // and not "07", while "," and "00" are appended, so "0" then "," gives "0,".
                if (_txtReceivedAmount.Text == "0" || _txtReceivedAmount.Text == "0,00" || _txtReceivedAmount.Text == "0.00")
                {
                    if (key != "," && key != "00")
                    {
                        _txtReceivedAmount.Text = key;
                    }
                    else
                    {
                        _txtReceivedAmount.Text += key;
                    }
                }
                else
                {
                    // The key is appended as plain text; turning it into a number is left to
                    // GetReceivedAmount.
                    _txtReceivedAmount.Text += key;
                }
            }

            UpdateChangeAmount();
            _txtReceivedAmount.Focus();
            // Keeps the caret at the end so typing on the physical keyboard continues after the
            // pinpad input.
            _txtReceivedAmount.SelectionStart = _txtReceivedAmount.Text.Length;
        }

        /// <summary>
        /// Card mode shows the received amount as the sum to charge; cash mode shows received minus
        /// total, floored at zero. E.g. with a total of 123.40, receiving 150 shows 26,60, while
        /// receiving 100 shows 0,00 instead of a negative change.
        /// </summary>
        private void UpdateChangeAmount()
        {
            decimal received = GetReceivedAmount();
            if (_isCreditCard)
            {
                _lblChangeAmountValue.Text = "₺" + received.ToString("N2", CultureInfo.CurrentCulture);
            }
            else
            {
                decimal change = received - _netTotal;
                if (change < 0) change = 0;
                _lblChangeAmountValue.Text = "₺" + change.ToString("N2", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Converts the box text into a decimal and treats empty or unparsable text as zero; Submit
        /// reads that zero as "no amount entered".
        /// </summary>
        private decimal GetReceivedAmount()
        {
            // Removes the lira sign and surrounding spaces before parsing.
            string text = _txtReceivedAmount.Text.Replace("₺", "").Trim();
            if (string.IsNullOrEmpty(text)) return 0m;
            // The current culture is tried first so "1.234,50" in a Turkish locale reads as
            // 1234.50; the invariant culture is the fallback for text typed with a dot decimal
            // separator. NumberStyles.Any also accepts thousands separators, signs and currency
            // symbols.
            // Group separators are only honoured when the culture's decimal separator is present
            // or every dot is followed by three digits, so "12.5" is a dot decimal while "1.250",
            // left by Sil from "1.250,00", stays 1250.
            var styles = text.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                || text.Split('.').Skip(1).All(g => g.Length == 3)
                ? System.Globalization.NumberStyles.Any
                : System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands;
            if (decimal.TryParse(text, styles, CultureInfo.CurrentCulture, out decimal d))
                return d;
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d;
            // Text that neither culture can parse counts as zero instead of throwing.
            return 0m;
        }

        /// <summary>
        /// Catches Enter at form level before the focused control handles it; masking with
        /// Keys.KeyCode drops modifier bits, so Shift+Enter or Ctrl+Enter also confirm, and
        /// returning true marks the key as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((keyData & Keys.KeyCode) == Keys.Return)
            {
                ConfirmFromKeyboard();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Shared by Enter and F5: it does nothing while a submit is running or when the submit
        /// button is missing, disabled or disposed, and otherwise uses PerformClick so keyboard and
        /// mouse reach Submit the same way.
        /// </summary>
        private void ConfirmFromKeyboard()
        {
            if (_confirming || _btnSubmit == null || !_btnSubmit.Enabled || _btnSubmit.IsDisposed)
                return;

            _btnSubmit.PerformClick();
        }

        private void Submit()
        {
            if (_confirming)
                return;

            // Set before any other work so a second trigger, during the warning box or while
            // closing, returns at once.
            _confirming = true;
            decimal val = GetReceivedAmount();
            // A zero amount, which includes empty or unparsable text, is taken as paying exactly
            // the net total, and the box and label are updated to show it.
            if (val == 0m)
            {
                val = _netTotal;
                _txtReceivedAmount.Text = val.ToString("N2", CultureInfo.CurrentCulture);
                UpdateChangeAmount();
            }
            // Only cash must cover the total, e.g. 100 against 123.40 is refused, and the flag is
            // cleared first so the user can correct the amount and submit again; card mode skips
            // this check and passes the value through.
            if (!_isCreditCard && val < _netTotal)
            {
                _confirming = false;
                XtraMessageBox.Show(this, "Alınan tutar ödenecek tutardan düşük olamaz.", "Yetersiz Tutar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtReceivedAmount.Focus();
                return;
            }
            // ReceivedAmount is set before DialogResult, so it holds the final value once the
            // dialog returns OK; in cash mode it can exceed the total, and the difference is the
            // change shown.
            ReceivedAmount = val;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
