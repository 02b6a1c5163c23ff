/*
 * Shows a borderless modal picker for choosing which POS account a credit-card collection is
 * written to. TryPick is the entry point. It syncs the accounts, keeps the active ones with one
 * account per trimmed CloudId, and sorts them by name. It then fails with a message, auto-picks a
 * lone account, or opens the form. The form stacks a header, a scrollable grid of owner-drawn
 * PosAccountCardPanel cards, and a footer, and LayoutCards re-flows the cards on every resize.
 * Clicking a card, or the first card being selected on Shown, sets SelectedAccount and enables the
 * continue button; Enter or that button closes with OK, and Escape or Vazgeç closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    public sealed class PosAccountPickerForm : XtraForm
    {
        private static readonly Color AccentOrange = Color.FromArgb(255, 122, 24);
        private static readonly Color HoverTeal = Color.FromArgb(15, 118, 110);
        private static readonly Color PageBack = Color.FromArgb(248, 250, 252);
        private static readonly Color CardBorder = Color.FromArgb(226, 232, 240);
        private static readonly Color Muted = Color.FromArgb(100, 116, 139);
        private static readonly Color TitleInk = Color.FromArgb(30, 41, 59);

        /// <summary>
        /// The list shown in the grid, in the order TryPick sorted it; the card order and the
        /// default first selection follow it.
        /// </summary>
        private readonly List<LocalPosAccount> _accounts;
        private readonly List<PosAccountCardPanel> _cards = new List<PosAccountCardPanel>();
        private PosAccountCardPanel _selectedCard;
        private SimpleButton _btnContinue;
        /// <summary>
        /// Set once ConfirmSelection commits, so a repeated Enter or click cannot run the close
        /// path a second time.
        /// </summary>
        private bool _confirming;
        /// <summary>
        /// The inner panel that holds the cards; its Tag points back to the scrolling viewport,
        /// whose width LayoutCards reads.
        /// </summary>
        private Panel _gridHost;

        /// <summary>
        /// Null until a card is selected; TryPick reads it only after the dialog returns OK.
        /// </summary>
        public LocalPosAccount SelectedAccount { get; private set; }

        private PosAccountPickerForm(List<LocalPosAccount> accounts)
        {
            // A null argument becomes an empty list, so the card-building loop and the Shown
            // handler simply find no cards.
            _accounts = accounts ?? new List<LocalPosAccount>();

            // Scaling is measured against a 96 DPI baseline, so the pixel sizes below are scaled
            // on higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown see Escape even when a card or button has focus.
            KeyPreview = true;
            BackColor = Color.FromArgb(148, 156, 172);
            MinimumSize = new Size(360, 420);
            // DPI anında küçülme / kırpılmayı önlemek için sabit varsayılan boyut
            ClientSize = new Size(720, 520);
            Text = "POS Hesabı Seçin";

            // A thin orange strip docked left; it is added after the fill panel so docking places
            // it first and the border fills the remaining width.
            var shell = new Panel
            {
                Width = 5,
                Dock = DockStyle.Left,
                BackColor = AccentOrange
            };

            var border = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(152, 158, 172),
                Padding = new Padding(2)
            };

            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(18, 16, 18, 14)
            };
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The footer row is a fixed 56 px, the header sizes to its labels, and the card area
            // takes all remaining height.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));

            content.Controls.Add(BuildHeader(), 0, 0);
            content.Controls.Add(BuildCardScrollArea(), 0, 1);
            content.Controls.Add(BuildFooter(), 0, 2);

            border.Controls.Add(content);
            Controls.Add(border);
            Controls.Add(shell);

            // Preselecting the first card on Shown means the continue button starts enabled
            // whenever at least one account exists.
            Shown += delegate
            {
                if (_cards.Count > 0)
                    SelectCard(_cards[0]);
                UpdateContinueState();
            };

            KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Escape)
                    return;

                e.Handled = true;
                e.SuppressKeyPress = true;
                // Setting DialogResult before Close makes ShowDialog in TryPick return Cancel.
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // Form resizes re-flow the cards as well as viewport resizes, so the column count
            // tracks the window width.
            Resize += delegate { LayoutCards(); };
        }

        /// <summary>
        /// Kredi kartı satışından önce tek kaynak havuzundan POS hesabı seçtirir.
        /// </summary>
        public static bool TryPick(IWin32Window owner, out PosAccountSelection selection, out string message)
        {
            selection = null;
            message = null;

            // Accounts are synced before they are read, so the list reflects the latest pool when
            // a card sale starts.
            PosAccountSyncRunner.EnsureSyncedBlocking(new AppSettingsService(), "card-sale-pick");

            // Entries are grouped by trimmed CloudId without regard to case, and the first of each
            // group is kept. All accounts whose CloudId is null or blank share the key "" and
            // collapse into a single entry. The survivors are then sorted by AccountName.
            var accounts = PosPosAccountSyncService.GetActiveAccounts()
                .Where(a => a != null && a.IsActive)
                .GroupBy(a => (a.CloudId ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(a => a.AccountName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            CardPosLog.Info("available count=" + accounts.Count.ToString(CultureInfo.InvariantCulture));

            if (accounts.Count == 0)
            {
                CardPosLog.Error("no active POS accounts after sync");
                message = "POS hesabı bulunamadı. İnternet ve Bulut Bağlantı ayarlarını kontrol edin; panelde banka hesabında \"Bu hesap POS hesabıdır\" işaretli olmalı.";
                return false;
            }

            // With exactly one account, no dialog is shown and the selection is returned
            // immediately, together with its completion line as the message.
            if (accounts.Count == 1)
            {
                selection = PosAccountSelection.From(accounts[0]);
                message = selection.CompletionLine;
                CardPosLog.Info("auto selected name=" + selection.PosAccountName);
                return true;
            }

            using (var form = new PosAccountPickerForm(accounts))
            {
                // Passing the owner keeps the dialog modal to, and centred on, the calling window;
                // without an owner, ShowDialog picks one itself.
                var dr = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                // Both Cancel and an OK without a selection count as cancelled, and message stays
                // null in that case.
                if (dr != DialogResult.OK || form.SelectedAccount == null)
                {
                    CardPosLog.Info("cancelled");
                    return false;
                }

                selection = PosAccountSelection.From(form.SelectedAccount);
                message = selection.CompletionLine;
                CardPosLog.Info("selected name=" + selection.PosAccountName);
                return true;
            }
        }

        private Control BuildHeader()
        {
            var header = new Panel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 0, 10)
            };

            var title = new Label
            {
                Text = "POS / Banka Hesabı Seçin",
                Font = new Font("Segoe UI Semibold", 15f),
                ForeColor = Color.FromArgb(15, 23, 42),
                AutoSize = true,
                Dock = DockStyle.Top
            };

            var subtitle = new Label
            {
                Text = "Kredi kartı tahsilatı hangi POS hesabına yazılsın?",
                Font = new Font("Segoe UI", 10f),
                ForeColor = Muted,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 0)
            };

            // Top-docked controls are laid out from the last added to the first, so adding the
            // subtitle first puts the title above it.
            header.Controls.Add(subtitle);
            header.Controls.Add(title);
            return header;
        }

        private Control BuildCardScrollArea()
        {
            var scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = PageBack,
                Padding = new Padding(0, 4, 4, 4)
            };

            // The grid is not docked; LayoutCards sets its size explicitly so the scroll panel can
            // show a vertical scrollbar when the cards overflow.
            var grid = new Panel
            {
                AutoSize = true,
                MinimumSize = new Size(200, 120),
                BackColor = PageBack,
                Padding = new Padding(0)
            };

            scrollPanel.Controls.Add(grid);
            // Viewport resizes can fire during construction before _gridHost is assigned;
            // LayoutCards returns early in that case.
            scrollPanel.Resize += delegate { LayoutCards(); };

            foreach (var account in _accounts)
            {
                var card = new PosAccountCardPanel(account);
                // OnClick raises Click and then CardSelected, so one click runs SelectCard twice;
                // it only re-applies the same selection state.
                card.Click += delegate { SelectCard(card); };
                card.CardSelected += delegate { SelectCard(card); };
                _cards.Add(card);
                grid.Controls.Add(card);
            }

            grid.Tag = scrollPanel;
            _gridHost = grid;
            return scrollPanel;
        }

        /// <summary>
        /// Places the cards in a grid of one to three columns sized from the viewport width, and
        /// then sizes the grid panel to the cards so the scroll range matches.
        /// </summary>
        private void LayoutCards()
        {
            if (_gridHost == null || _cards.Count == 0)
                return;

            var scrollPanel = _gridHost.Tag as Panel;
            // The width is the viewport's client width less 8, and never below 280; the grid's own
            // width is used only when the Tag is not a Panel.
            var hostWidth = Math.Max(280, (scrollPanel != null ? scrollPanel.ClientSize.Width : _gridHost.Width) - 8);

            // At 640 px or more there are three columns, at 420 px or more two, otherwise one. For
            // example, a width of 650 gives 3 columns and a card width of (650 - 2*10) / 3 = 210.
            var columns = hostWidth >= 640 ? 3 : (hostWidth >= 420 ? 2 : 1);
            const int gap = 10;
            var cardWidth = (hostWidth - gap * (columns - 1)) / columns;
            // This always evaluates to 156, so every card has the same fixed height.
            var cardHeight = Math.Max(148, 156);

            for (var i = 0; i < _cards.Count; i++)
            {
                var card = _cards[i];
                // Cards fill row by row. With 3 columns and a 210 px card width, card index 4
                // lands in column 1 of row 1, at x = 220 and y = 166.
                var col = i % columns;
                var row = i / columns;
                card.Bounds = new Rectangle(col * (cardWidth + gap), row * (cardHeight + gap), cardWidth, cardHeight);
            }

            // This is the ceiling of cards divided by columns. For example, 5 cards in 3 columns
            // give 2 rows and a height of 2*166 - 10 + 4 = 326: the trailing gap is dropped and 4
            // px are added as a margin.
            var rows = (_cards.Count + columns - 1) / columns;
            var totalHeight = rows * (cardHeight + gap) - gap + 4;
            _gridHost.Size = new Size(hostWidth, totalHeight);
        }

        private void SelectCard(PosAccountCardPanel card)
        {
            _selectedCard = card;
            // Every card repaints its selected state, so at most one card shows as selected at a
            // time; passing null clears them all.
            foreach (var item in _cards)
                item.SetSelected(ReferenceEquals(item, card));

            SelectedAccount = card != null ? card.Account : null;
            // The continue button is enabled exactly when an account is selected.
            UpdateContinueState();
        }

        private Control BuildFooter()
        {
            // The two equal percent columns split the footer width evenly between Vazgeç and the
            // continue button.
            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 8, 0, 0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 50f),
                    new ColumnStyle(SizeType.Percent, 50f)
                }
            };

            var cancelButton = CreateFooterButton("Vazgeç", primary: false);
            cancelButton.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            _btnContinue = CreateFooterButton("Seç ve Devam Et", primary: true);
            _btnContinue.Click += delegate { ConfirmSelection(); };

            footer.Controls.Add(cancelButton, 0, 0);
            footer.Controls.Add(_btnContinue, 1, 0);
            return footer;
        }

        private static SimpleButton CreateFooterButton(string text, bool primary)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Height = 48,
                Margin = new Padding(4, 0, 4, 0)
            };
            btn.Appearance.Font = new Font("Segoe UI Semibold", 11f);
            btn.Appearance.ForeColor = primary ? Color.White : Color.FromArgb(51, 65, 85);
            btn.Appearance.BackColor = primary ? AccentOrange : Color.FromArgb(241, 245, 249);
            btn.Appearance.BorderColor = primary ? AccentOrange : Color.FromArgb(203, 213, 225);
            btn.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            return btn;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Modifier bits are masked off, so Shift+Enter or Ctrl+Enter also count as Return.
            var keyCode = keyData & Keys.KeyCode;
            if (keyCode == Keys.Return)
            {
                // Return is consumed here before any child control sees it, and the method reports
                // it as handled even when no confirm happens.
                ConfirmFromKeyboard();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ConfirmFromKeyboard()
        {
            // The method only confirms through the button when the button exists, is enabled and
            // is not disposed. Being enabled already implies that an account is selected.
            if (_confirming || (_btnContinue == null || !_btnContinue.Enabled || _btnContinue.IsDisposed))
                return;

            // Routing through PerformClick keeps the keyboard and mouse paths on the same Click
            // handler and ConfirmSelection.
            _btnContinue.PerformClick();
        }

        private void ConfirmSelection()
        {
            if (_confirming)
                return;

            if (SelectedAccount == null)
                return;

            _confirming = true;
            // This commits the result for TryPick; _confirming was set just before it, so re-entry
            // returns early.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void UpdateContinueState()
        {
            // Shown can run before the footer exists only if construction fails, so a missing
            // button is simply skipped.
            if (_btnContinue == null)
                return;

            _btnContinue.Enabled = SelectedAccount != null;
        }

        /// <summary>
        /// A custom-painted card for one account. It tracks hover and selected state, draws a
        /// rounded gradient box with a shadow, the upper-cased title, a card icon and, when
        /// selected, a "Seçili" badge.
        /// </summary>
        private sealed class PosAccountCardPanel : Panel
        {
            private bool _selected;
            private bool _hover;

            public LocalPosAccount Account { get; }

            public event EventHandler CardSelected;

            public PosAccountCardPanel(LocalPosAccount account)
            {
                Account = account;
                MinimumSize = new Size(160, 130);
                Cursor = Cursors.Hand;
                // A transparent back colour lets the grid's PageBack show in the corners outside
                // the rounded path.
                BackColor = Color.Transparent;
                Padding = new Padding(12);
                DoubleBuffered = true;
            }

            public void SetSelected(bool selected)
            {
                _selected = selected;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // The box is inset 4 px on each side, with one extra pixel taken from width and
                // height, leaving room for the shadow below. For example, on a 156 px card the box
                // spans y = 4 to 151, and the shadow ends at 155.
                var bounds = new Rectangle(4, 4, Width - 9, Height - 9);
                // Selection wins over hover, so a selected card keeps its orange style while the
                // mouse is over it.
                var hoverOnly = _hover && !_selected;

                // The shadow colour follows the same three states: translucent orange when
                // selected, teal on hover, and a faint dark shade otherwise.
                var shadowColor = _selected
                    ? Color.FromArgb(70, AccentOrange)
                    : (hoverOnly ? Color.FromArgb(55, HoverTeal) : Color.FromArgb(28, 15, 23, 42));
                using (var shadowPath = RoundedRect(new Rectangle(bounds.X - 1, bounds.Y + 1, bounds.Width + 2, bounds.Height + 3), 16))
                using (var shadowBrush = new SolidBrush(shadowColor))
                    g.FillPath(shadowBrush, shadowPath);

                Color fillTop;
                Color fillBottom;
                Color borderColor;
                float borderWidth;
                if (_selected)
                {
                    fillTop = Color.FromArgb(255, 247, 237);
                    fillBottom = Color.FromArgb(255, 237, 213);
                    borderColor = AccentOrange;
                    borderWidth = 3f;
                }
                else if (hoverOnly)
                {
                    fillTop = Color.FromArgb(240, 253, 250);
                    fillBottom = Color.FromArgb(204, 251, 241);
                    borderColor = HoverTeal;
                    borderWidth = 2.6f;
                }
                else
                {
                    fillTop = Color.White;
                    fillBottom = Color.FromArgb(252, 253, 255);
                    borderColor = CardBorder;
                    borderWidth = 1.2f;
                }

                using (var path = RoundedRect(bounds, 16))
                using (var fill = new LinearGradientBrush(bounds, fillTop, fillBottom, LinearGradientMode.Vertical))
                using (var pen = new Pen(borderColor, borderWidth))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }

                string title;
                string subtitle;
                // Only the title is drawn; an empty account still gets the fallback title "POS".
                ResolveDisplayNames(Account, out title, out subtitle);

                const int padX = 14;
                // A selected card's title starts 36 px down instead of 22, which keeps it clear of
                // the badge that occupies y + 10 to y + 30.
                var textTop = bounds.Y + (_selected ? 36 : 22);
                var titleHeight = 28;

                using (var titleFont = new Font("Segoe UI Semibold", 12.5f, FontStyle.Bold))
                    TextRenderer.DrawText(
                        g,
                        title.ToUpperInvariant(),
                        titleFont,
                        new Rectangle(bounds.X + padX, textTop, bounds.Width - padX * 2, titleHeight),
                        TitleInk,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                var iconSize = 52;
                var iconX = bounds.X + (bounds.Width - iconSize) / 2;
                // The icon sits 22 px above the box bottom. On a 147 px box starting at y = 4 that
                // is y = 77, below the title, which ends at 54 (unselected) or 68 (selected).
                var iconY = bounds.Bottom - iconSize - 22;
                DrawCardIcon(g, new Rectangle(iconX, iconY, iconSize, iconSize), _selected, hoverOnly);

                if (_selected)
                {
                    using (var badgeFont = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold))
                    {
                        const string badgeText = "Seçili";
                        var badgeSize = TextRenderer.MeasureText(g, badgeText, badgeFont);
                        var badgeWidth = badgeSize.Width + 12;
                        var badgeHeight = 20;
                        // The badge is right-aligned 10 px inside the box, and its width is the
                        // measured text plus 12 px of padding.
                        var badgeX = bounds.Right - badgeWidth - 10;
                        var badgeY = bounds.Y + 10;
                        using (var badgePath = RoundedRect(new Rectangle(badgeX, badgeY, badgeWidth, badgeHeight), 6))
                        using (var badgeBrush = new SolidBrush(Color.FromArgb(30, 41, 59)))
                        {
                            g.FillPath(badgeBrush, badgePath);
                            TextRenderer.DrawText(
                                g,
                                badgeText,
                                badgeFont,
                                new Rectangle(badgeX, badgeY, badgeWidth, badgeHeight),
                                Color.White,
                                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        }
                    }
                }
            }

            /// <summary>
            /// Draws a gradient circle with a small credit-card glyph in it, coloured by the same
            /// selected, hover or idle state as the card.
            /// </summary>
            private static void DrawCardIcon(Graphics g, Rectangle circle, bool selected, bool hover)
            {
                var bg1 = selected ? Color.FromArgb(255, 237, 213) : (hover ? Color.FromArgb(204, 251, 241) : Color.FromArgb(255, 247, 230));
                var bg2 = selected ? Color.FromArgb(254, 215, 170) : (hover ? Color.FromArgb(153, 246, 228) : Color.FromArgb(254, 231, 180));
                var ink = selected ? Color.FromArgb(194, 65, 12) : (hover ? HoverTeal : Color.FromArgb(180, 83, 9));

                using (var iconBg = new GraphicsPath())
                {
                    iconBg.AddEllipse(circle);
                    using (var brush = new LinearGradientBrush(circle, bg1, bg2, LinearGradientMode.ForwardDiagonal))
                        g.FillPath(brush, iconBg);
                }

                // The glyph is 48% by 32% of the circle and centred. For a 52 px icon that is 24 x
                // 16 at an offset of 14, 18; the stripe sits 5 px down and the chip is 6 x 3.
                var cardW = (int)(circle.Width * 0.48f);
                var cardH = (int)(circle.Height * 0.32f);
                var cardX = circle.X + (circle.Width - cardW) / 2;
                var cardY = circle.Y + (circle.Height - cardH) / 2;
                using (var rect = RoundedRect(new Rectangle(cardX, cardY, cardW, cardH), 3))
                using (var pen = new Pen(ink, 1.8f))
                {
                    g.DrawPath(pen, rect);
                    g.DrawLine(pen, cardX + 2, cardY + cardH / 3, cardX + cardW - 2, cardY + cardH / 3);
                    using (var brush = new SolidBrush(ink))
                        g.FillRectangle(brush, cardX + 4, cardY + cardH / 2 + 1, Math.Max(6, cardW / 4), Math.Max(3, cardH / 5));
                }
            }

            /// <summary>
            /// Picks the text for a card from BankName and AccountName, both trimmed. If both are
            /// empty the title is "POS". If only a bank is present it is the bank. If the bank is
            /// empty or overlaps the name, the longer of the two is used. Otherwise the name
            /// becomes the title and the bank the subtitle.
            /// </summary>
            private static void ResolveDisplayNames(LocalPosAccount account, out string title, out string subtitle)
            {
                var bank = (account?.BankName ?? string.Empty).Trim();
                var name = (account?.AccountName ?? string.Empty).Trim();

                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(bank))
                {
                    title = "POS";
                    subtitle = null;
                    return;
                }

                // Cloud hesap adı genelde kurum + POS numarası (örn. VAKIFBANK - POS.1); ayrı bank satırı görünmesin.
                if (string.IsNullOrEmpty(name))
                {
                    title = bank;
                    subtitle = null;
                    return;
                }

                // For example, bank "North Bank" and name "NORTH BANK - POS.2" normalize to
                // NORTHBANK and NORTHBANKPOS2; one contains the other, so the longer name becomes
                // the title.
                if (string.IsNullOrEmpty(bank) || NamesLookSame(bank, name))
                {
                    title = PreferLongerDisplay(name, bank);
                    subtitle = null;
                    return;
                }

                title = name;
                subtitle = bank;
            }

            private static string PreferLongerDisplay(string a, string b)
            {
                if (string.IsNullOrEmpty(b))
                    return a;
                if (string.IsNullOrEmpty(a))
                    return b;
                // On equal lengths the first argument, the account name, wins.
                return a.Length >= b.Length ? a : b;
            }

            /// <summary>
            /// Two names look the same when their normalized forms are equal or one contains the
            /// other. A name that normalizes to nothing, such as "-", never matches.
            /// </summary>
            private static bool NamesLookSame(string a, string b)
            {
                var left = NormalizeName(a);
                var right = NormalizeName(b);
                if (left.Length == 0 || right.Length == 0)
                    return false;

                if (string.Equals(left, right, StringComparison.Ordinal))
                    return true;

                return left.Contains(right) || right.Contains(left);
            }

            private static string NormalizeName(string s)
            {
                if (string.IsNullOrEmpty(s))
                    return string.Empty;

                // Upper-cases without regard to culture and keeps only letters and digits, so
                // spacing, dashes and dots do not affect the comparison.
                return new string(s.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                // The hover flag only changes painting; the selection changes only through a
                // click.
                _hover = true;
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                _hover = false;
                Invalidate();
            }

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                // The Click event has already fired through base.OnClick by this point;
                // CardSelected is raised after it as a second notification.
                CardSelected?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Builds a closed rounded rectangle whose corner radius is capped at half the shorter
            /// side. A 20 px high badge with radius 6 keeps 6, while a 10 px wide box would get 5.
            /// </summary>
            private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
            {
                var path = new GraphicsPath();
                var r = Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2);
                var x = bounds.X;
                var y = bounds.Y;
                // Using width - 1 and height - 1 keeps the arcs on the last pixel inside the
                // rectangle rather than one past it, with a floor of 1 for degenerate sizes.
                var right = Math.Max(1, bounds.Width - 1);
                var bottom = Math.Max(1, bounds.Height - 1);
                path.AddArc(x, y, r * 2, r * 2, 180, 90);
                path.AddArc(x + right - r * 2, y, r * 2, r * 2, 270, 90);
                path.AddArc(x + right - r * 2, y + bottom - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(x, y + bottom - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                return path;
            }
        }
    }
}
