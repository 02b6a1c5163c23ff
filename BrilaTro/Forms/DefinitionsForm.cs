/*
 * Builds a settings window with six left-side tabs: fast-sale groups, the products assigned to
 * each group, POS operators, and three hardware cards for the scale, the printers and the fiscal
 * register. The constructor first builds every control, then fills them from storage. Operators
 * come from PosOperatorStore, hardware values from AppSettingsService, and fast-sale data from
 * FastSaleLocalService and ProductLocalService. Fast-sale edits live in BindingLists bound to
 * DevExpress grids and reach storage only when a save button runs; the exception is deleting a
 * stored group, which goes to the service at once after a confirmation. Group deletion and both
 * fast-sale saves call the callback passed to the constructor so the caller can rebuild its
 * catalog layout. Shared static fonts, colours and styling helpers give all tabs the same look.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Svg;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>Sade, çerçeveli sekmeler (modern yazılımlardaki gibi) + alttan Kapat.</summary>
    public sealed class DefinitionsForm : XtraForm
    {
        /// <summary>
        /// Page background shared by the form, the root layout and the bottom bar, so they read as
        /// one surface.
        /// </summary>
        private static readonly Color PageBack = Color.FromArgb(248, 249, 252);
        /// <summary>
        /// Border colour reused by group boxes, editors, the lookup and the assigned-products
        /// panel.
        /// </summary>
        private static readonly Color CardBorder = Color.FromArgb(228, 232, 240);
        private static readonly Color MutedText = Color.FromArgb(100, 103, 112);

        private static readonly Font UiFontTitle = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Point);

        private static readonly Font UiFontHint = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font UiFontTabHeader = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font UiFontButton = new Font("Segoe UI", 11f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font UiFontGroupCaption = new Font("Segoe UI Semibold", 11.5f, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>Liste / kullanıcı grid gövde metni.</summary>
        private static readonly Font UiFontGridBody = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>Kolon başlıkları.</summary>
        private static readonly Font UiFontGridHeader = new Font("Segoe UI Semibold", 11f, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>Hardware form alan etiketleri.</summary>
        private static readonly Font UiFontFieldLabel = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>
        /// Assigned as the form's Font in the constructor, so controls that do not set their own
        /// font inherit it.
        /// </summary>
        private static readonly Font UiFontFormBase = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>
        /// Shared button height for CreateThemedButton; it is set both as Height and as the height
        /// of MinimumSize.
        /// </summary>
        private const int UiButtonHeight = 46;

        /// <summary>
        /// Height for single-line editors, used together with AutoHeight = false so the editor
        /// keeps this height instead of sizing itself from its font. Also used as the row height of
        /// the lookup popup and the users grid.
        /// </summary>
        private const int UiTextFieldHeight = 40;

        /// <summary>
        /// Row height for list boxes built by CreateProductListBox.
        /// </summary>
        private const int UiListItemHeight = 34;

        /// <summary>
        /// Gives a grid view fixed 48-pixel rows with vertically centred text, and centred headers
        /// that can grow to fit their caption. RowAutoHeight is turned off first so that the fixed
        /// RowHeight is the one used.
        /// </summary>
        private static void ApplyTouchFastSaleGridView(GridView view)
        {
            view.OptionsView.RowAutoHeight = false;
            view.RowHeight = 48;
            view.Appearance.Row.Font = UiFontGridBody;
            view.Appearance.Row.TextOptions.VAlignment = VertAlignment.Center;
            view.Appearance.HeaderPanel.Font = UiFontGridHeader;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.HeaderPanel.TextOptions.VAlignment = VertAlignment.Center;
            view.OptionsView.ColumnHeaderAutoHeight = DefaultBoolean.True;
        }

        /// <summary>
        /// Adds row and focus colouring. Only even rows get a tint, odd rows keep the skin default,
        /// and the focused row and the header panel get fixed colours. Each BackColor or ForeColor
        /// needs its Options.Use flag turned on, or the skin colour is used instead.
        /// </summary>
        private static void ApplyPremiumPosGridChrome(GridView view)
        {
            view.OptionsView.EnableAppearanceEvenRow = true;
            view.Appearance.EvenRow.BackColor = Color.FromArgb(250, 251, 254);
            view.Appearance.EvenRow.Options.UseBackColor = true;
            view.OptionsView.EnableAppearanceOddRow = false;
            view.OptionsSelection.EnableAppearanceFocusedRow = true;
            view.Appearance.FocusedRow.BackColor = Color.FromArgb(224, 234, 252);
            view.Appearance.FocusedRow.ForeColor = Color.FromArgb(28, 32, 42);
            view.Appearance.FocusedRow.Options.UseBackColor = true;
            view.Appearance.FocusedRow.Options.UseForeColor = true;
            view.Appearance.HeaderPanel.BackColor = Color.FromArgb(244, 246, 252);
            view.Appearance.HeaderPanel.ForeColor = Color.FromArgb(52, 58, 72);
            view.Appearance.HeaderPanel.Options.UseBackColor = true;
            view.Appearance.HeaderPanel.Options.UseForeColor = true;
        }

        /// <summary>
        /// Settings store read by LoadHardwareFromSettings and written by the three hardware save
        /// methods; SaveScale also hands it to ScaleService.
        /// </summary>
        private readonly AppSettingsService _settings = new AppSettingsService();
        /// <summary>
        /// Single service instance for every fast-sale group and item read and write in this form.
        /// </summary>
        private readonly FastSaleLocalService _fastSaleSvc = new FastSaleLocalService();

        private GridControl _gridFsGroups;
        private GridView _viewFsGroups;
        /// <summary>
        /// Rows bound to the groups grid. Grid edits change these objects in memory only.
        /// SaveFastSaleGroupsFromGrid writes them, and ReloadFastSaleGroupGrid replaces the whole
        /// list, so any unsaved edits are lost on reload.
        /// </summary>
        private BindingList<FastSaleGroup> _fsGroupRows;

        /// <summary>
        /// Group chooser on the products tab. Its EditValue is a group Id (ValueMember), and each
        /// change of it reloads the assigned-product list.
        /// </summary>
        private SearchLookUpEdit _sleFsGroup;
        private GridControl _gridFsAssigned;
        private GridView _viewFsAssigned;
        /// <summary>
        /// Products shown for the selected group, in the order that
        /// SaveFastSaleItemsForCurrentGroup persists.
        /// </summary>
        private BindingList<FsAssignedRow> _fsAssignedRows;
        /// <summary>
        /// Cache of active products keyed by Id, used to turn stored product ids into display rows.
        /// It is rebuilt when the lookup reloads, after items are saved, and in the picker flow
        /// when a picked id is missing from it.
        /// </summary>
        private Dictionary<long, LocalProduct> _fsProductById = new Dictionary<long, LocalProduct>();
        /// <summary>
        /// Callback supplied by the caller. It may be null, which NotifyPosCatalogChanged
        /// tolerates.
        /// </summary>
        private readonly Action _onPosCatalogLayoutChanged;

        /// <summary>
        /// Operator grid. SaveUsers reads its cells back by column Name, so those names and the
        /// value order used by Rows.Add must stay in step.
        /// </summary>
        private DataGridView gridUsers;
        /// <summary>
        /// Hardware editors created by the Build*Fields methods and filled by
        /// LoadHardwareFromSettings; they are null until BuildUi has run.
        /// </summary>
        private CheckEdit chkScaleEnabled;
        private ComboBoxEdit comboScaleBrand;
        private TextEdit txtScalePort, txtScaleBaud, txtScaleTimeout;
        private TextEdit txtPrinterReceipt, txtPrinterInfo, txtPrinterReport;
        private ComboBoxEdit comboFiscalBrand;
        private TextEdit txtFiscalPort;
        private ComboBoxEdit comboFiscalConn;
        private TextEdit txtFiscalModel;
        /// <summary>Fiş / ÖKC sağlayıcıları.</summary>
        private static readonly string[] FiscalBrandChoices =
            { "Paygo", "InPOS", "Beko", "Hugin", "Propay" };

        /// <summary>Bağlantı tipi seçenekleri.</summary>
        private static readonly string[] FiscalConnectionTypeChoices =
            { "COM", "TCP/IP", "USB", "Diğer" };

        /// <summary>
        /// Order matters here. BuildUi creates every control field, and the three load steps after
        /// it write into those controls, so they must come after it. The fade-in is wired last,
        /// before the window is first shown.
        /// </summary>
        public DefinitionsForm(Action onPosCatalogLayoutChanged)
        {
            _onPosCatalogLayoutChanged = onPosCatalogLayoutChanged;
            Text = "Tanımlamalar";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Font = UiFontFormBase;
            ClientSize = new Size(1080, 720);
            MinimumSize = new Size(960, 620);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            LookAndFeel.Style = LookAndFeelStyle.Skin;
            LookAndFeel.UseDefaultLookAndFeel = true;
            BackColor = PageBack;
            // KeyPreview lets the form see Escape before the focused child control does, so Escape
            // closes the window from any tab; Handled stops the key from going further.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };

            BuildUi();
            LoadUsersTab();
            LoadHardwareFromSettings();
            InitFastSaleTabsAfterBuild();
            WirePremiumFormFadeIn(this);
        }

        /// <summary>
        /// Starts the form fully transparent and, once it is shown, raises Opacity by 0.14 every 20
        /// ms on a Windows Forms timer. Seven ticks reach about 0.98, and the eighth is clamped to
        /// 1.0 by Math.Min. At that point the timer stops and is disposed, so the fade takes
        /// roughly 160 ms.
        /// </summary>
        private static void WirePremiumFormFadeIn(XtraForm form)
        {
            form.Opacity = 0d;
            form.Shown += (sShown, eShown) =>
            {
                var t = new Timer { Interval = 20 };
                t.Tick += (st, et) =>
                {
                    form.Opacity = Math.Min(1.0, form.Opacity + 0.14);
                    if (form.Opacity >= 1.0)
                    {
                        t.Stop();
                        t.Dispose();
                    }
                };
                t.Start();
            };
        }

        /// <summary>
        /// Lays out four rows in a single-column table: the title (64 px), the hint strip (58 px),
        /// the tab control taking the remaining height, and the bottom bar with Kapat (58 px).
        /// </summary>
        private void BuildUi()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(22, 18, 22, 16),
                BackColor = PageBack
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

            var title = new LabelControl
            {
                Text = "Tanımlamalar",
                Dock = DockStyle.Fill,
            };
            title.Appearance.Font = UiFontTitle;
            title.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            title.AutoSizeMode = LabelAutoSizeMode.None;

            // Hint strip: a tinted, padded panel around a single label that ellipsizes when the
            // window is too narrow for the text.
            var subRow = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder,
                Padding = new Padding(16, 12, 16, 12),
                Margin = new Padding(0, 0, 0, 8)
            };
            subRow.Appearance.BackColor = Color.FromArgb(240, 242, 247);
            subRow.Appearance.Options.UseBackColor = true;
            var sub = new LabelControl
            {
                Dock = DockStyle.Fill,
                Text = "Hızlı satış grupları, hızlı satış ürünleri ve cihaz ayarlarını buradan düzenleyebilirsiniz."
            };
            sub.Appearance.Font = UiFontHint;
            sub.Appearance.ForeColor = MutedText;
            sub.AutoEllipsis = true;
            sub.AutoSizeMode = LabelAutoSizeMode.None;
            subRow.Controls.Add(sub);

            // Tab headers sit on the left, and the control inherits the form's look and feel so
            // skin changes reach it too.
            var tabs = new XtraTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 0),
                LookAndFeel = { ParentLookAndFeel = LookAndFeel, Style = LookAndFeelStyle.Skin, UseDefaultLookAndFeel = true },
                HeaderLocation = TabHeaderLocation.Left,
                ShowTabHeader = DefaultBoolean.True,
                BorderStyle = BorderStyles.NoBorder
            };
            ApplyTouchTabStrip(tabs);

            // Each Build* call also assigns the form fields its tab needs, so these calls must run
            // before the load methods called from the constructor.
            tabs.TabPages.Add(WrapTabPage("Hızlı Satış Grupları", BuildFastSaleGroupsTab()));
            tabs.TabPages.Add(WrapTabPage("Hızlı Satış Ürünleri", BuildFastSaleItemsTab()));
            tabs.TabPages.Add(WrapTabPage("Kullanıcı tanımları", BuildTabUsersContent()));
            tabs.TabPages.Add(WrapTabPage("Terazi ayarları", BuildTabScaleContent()));
            tabs.TabPages.Add(WrapTabPage("Yazıcı ayarları", BuildTabPrintersContent()));
            tabs.TabPages.Add(WrapTabPage("Yazarkasa ayarları", BuildTabFiscalContent()));

            // Bottom bar hosting Kapat. It only closes the window; anything pending in the tabs is
            // not saved.
            var bottomBar = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder,
                Margin = new Padding(0, 10, 0, 0),
                Padding = new Padding(0, 4, 0, 0)
            };
            bottomBar.Appearance.BackColor = PageBack;
            bottomBar.Appearance.Options.UseBackColor = true;
            var strip = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Padding = new Padding(0)
            };
            // The percent column takes all spare width and the AutoSize column fits the button,
            // which pushes Kapat to the right edge; the empty panel fills the spare cell.
            strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            strip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            strip.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }, 0, 0);
            var closeBtn = CreateThemedButton("Kapat", 132);
            ApplyPosToolbarButtonChrome(closeBtn);
            closeBtn.Click += (sClose, eClose) => Close();
            closeBtn.Margin = new Padding(12, 0, 0, 0);
            strip.Controls.Add(closeBtn, 1, 0);
            bottomBar.Controls.Add(strip);

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(subRow, 0, 1);
            root.Controls.Add(tabs, 0, 2);
            root.Controls.Add(bottomBar, 0, 3);

            Controls.Add(root);
        }

        /// <summary>
        /// Puts a tab's content inside a padded page and docks it to fill the page, overwriting
        /// whatever Dock the caller set.
        /// </summary>
        private static XtraTabPage WrapTabPage(string title, Control inner)
        {
            var page = new XtraTabPage
            {
                Text = title,
                Padding = new Padding(18, 16, 18, 16)
            };
            inner.Dock = DockStyle.Fill;
            page.Controls.Add(inner);
            return page;
        }

        /// <summary>
        /// Applies one bold header font to the normal, active and hot-tracked states and a
        /// regular-weight copy to disabled headers, then centres header text in each state.
        /// UseTextOptions must be on for the alignment to take effect.
        /// </summary>
        private static void ApplyTouchTabStrip(XtraTabControl tabs)
        {
            var f = UiFontTabHeader;
            tabs.AppearancePage.Header.Font = f;
            tabs.AppearancePage.HeaderActive.Font = f;
            tabs.AppearancePage.HeaderHotTracked.Font = f;
            // new Font(f, style) creates a separate Font object each time this method runs.
            tabs.AppearancePage.HeaderDisabled.Font = new Font(f, FontStyle.Regular);
            tabs.AppearancePage.Header.Options.UseTextOptions = true;
            tabs.AppearancePage.Header.TextOptions.HAlignment = HorzAlignment.Center;
            tabs.AppearancePage.Header.TextOptions.VAlignment = VertAlignment.Center;
            tabs.AppearancePage.HeaderActive.Options.UseTextOptions = true;
            tabs.AppearancePage.HeaderActive.TextOptions.HAlignment = HorzAlignment.Center;
            tabs.AppearancePage.HeaderActive.TextOptions.VAlignment = VertAlignment.Center;
            tabs.AppearancePage.HeaderHotTracked.Options.UseTextOptions = true;
            tabs.AppearancePage.HeaderHotTracked.TextOptions.HAlignment = HorzAlignment.Center;
            tabs.AppearancePage.HeaderHotTracked.TextOptions.VAlignment = VertAlignment.Center;
        }

        /// <summary>
        /// Styles a text editor as a full-width search box: a placeholder while it is empty, a
        /// fixed 40-pixel height, a white background and the shared border colour. It returns the
        /// same instance so calls can be chained.
        /// </summary>
        private static TextEdit StyleSearchEdit(TextEdit te)
        {
            te.Dock = DockStyle.Fill;
            te.Margin = new Padding(0, 0, 0, 8);
            te.Properties.NullText = "Ürün ara (isim / barkod)...";
            te.Properties.BorderStyle = BorderStyles.Simple;
            te.Properties.AutoHeight = false;
            te.Height = UiTextFieldHeight;
            te.Properties.Appearance.Font = UiFontGridBody;
            te.Properties.Appearance.BackColor = Color.White;
            te.Properties.Appearance.Options.UseBackColor = true;
            te.Properties.Appearance.BorderColor = CardBorder;
            te.Properties.Appearance.Options.UseBorderColor = true;
            return te;
        }

        /// <summary>
        /// Creates a list box with 34-pixel rows, horizontal scrolling and hover highlighting,
        /// using the grid body font and a white background.
        /// </summary>
        private static ListBoxControl CreateProductListBox()
        {
            var lb = new ListBoxControl
            {
                Dock = DockStyle.Fill,
            };
            lb.BorderStyle = BorderStyles.Simple;
            lb.HorizontalScrollbar = true;
            lb.ItemHeight = UiListItemHeight;
            lb.HotTrackItems = true;
            lb.HighlightedItemStyle = HighlightStyle.Skinned;
            lb.Appearance.BackColor = Color.White;
            lb.Appearance.ForeColor = Color.FromArgb(44, 48, 58);
            lb.AppearanceDisabled.BackColor = Color.FromArgb(250, 250, 252);
            lb.Font = UiFontGridBody;
            lb.Appearance.Options.UseBackColor = true;
            lb.Appearance.Options.UseForeColor = true;
            return lb;
        }

        /// <summary>
        /// Sets up a search lookup for FsGroupPickRow items. The popup grid shows only the Caption
        /// column, while the hidden Id column and ValueMember make EditValue the group's Id.
        /// Columns are cleared first so that calling this again does not duplicate them.
        /// </summary>
        private void StyleSearchLookUp(SearchLookUpEdit sle)
        {
            sle.Properties.AutoHeight = false;
            sle.Height = 44;
            sle.Properties.BorderStyle = BorderStyles.Simple;
            sle.Properties.Appearance.Font = UiFontGridBody;
            sle.Properties.Appearance.BorderColor = CardBorder;
            sle.Properties.Appearance.Options.UseBorderColor = true;
            sle.Properties.TextEditStyle = TextEditStyles.Standard;
            sle.Properties.PopupFormMinSize = new Size(420, 360);
            sle.Properties.NullValuePromptShowForEmptyValue = true;
            sle.Properties.View.OptionsView.ShowGroupPanel = false;
            sle.Properties.View.OptionsView.ShowIndicator = false;
            sle.Properties.View.OptionsSelection.EnableAppearanceFocusedCell = false;
            sle.Properties.View.RowHeight = UiTextFieldHeight;
            sle.Properties.View.Appearance.Row.Font = UiFontGridBody;
            sle.Properties.View.Appearance.HeaderPanel.Font = UiFontGridHeader;
            sle.Properties.View.OptionsView.ColumnHeaderAutoHeight = DefaultBoolean.True;
            ApplyPremiumPosGridChrome(sle.Properties.View);
            sle.Properties.View.Columns.Clear();
            sle.Properties.View.Columns.Add(new GridColumn
            {
                FieldName = "Caption",
                Caption = "Grup",
                Visible = true,
                VisibleIndex = 0,
                Width = 320
            });
            sle.Properties.View.Columns.Add(new GridColumn
            {
                FieldName = "Id",
                Caption = "Id",
                Visible = false
            });
            sle.Properties.DisplayMember = "Caption";
            sle.Properties.ValueMember = "Id";
        }

        /// <summary>
        /// Creates a skinned button at least minWidth by 46 pixels. A long caption may widen it,
        /// but it never shrinks below that size. The right margin of 10 spaces buttons placed in a
        /// row.
        /// </summary>
        private DevExpress.XtraEditors.SimpleButton CreateThemedButton(string text, int minWidth = 120)
        {
            var b = new DevExpress.XtraEditors.SimpleButton
            {
                Text = text,
                MinimumSize = new Size(minWidth, UiButtonHeight),
                Height = UiButtonHeight,
                Margin = new Padding(0, 0, 10, 0),
                Cursor = Cursors.Hand,
                TabStop = true
            };
            b.Appearance.Font = UiFontButton;
            b.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            b.LookAndFeel.Style = LookAndFeelStyle.Skin;
            b.LookAndFeel.UseDefaultLookAndFeel = true;
            return b;
        }

        /// <summary>
        /// Sets the hover and pressed back colours; the Use flags are needed for them to override
        /// the skin.
        /// </summary>
        private static void ApplyPosToolbarButtonChrome(DevExpress.XtraEditors.SimpleButton b)
        {
            b.AppearanceHovered.BackColor = Color.FromArgb(238, 242, 252);
            b.AppearanceHovered.Options.UseBackColor = true;
            b.AppearancePressed.BackColor = Color.FromArgb(226, 232, 246);
            b.AppearancePressed.Options.UseBackColor = true;
        }

        /// <summary>
        /// Parses SVG markup into a 20×20 image shown to the left of the button text. Empty input
        /// or a null result leaves the button unchanged, and any parse error is swallowed, so the
        /// button keeps working without an icon.
        /// </summary>
        private static void TryApplyToolbarSvg(DevExpress.XtraEditors.SimpleButton b, string svgXml)
        {
            try
            {
                if (string.IsNullOrEmpty(svgXml))
                    return;
                // SvgImage.FromStream reads from a stream, so the UTF-8 bytes of the markup are
                // wrapped in a MemoryStream that is disposed after parsing.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(svgXml)))
                {
                    var svg = SvgImage.FromStream(ms);
                    if (svg == null)
                        return;
                    b.ImageOptions.SvgImage = svg;
                    b.ImageOptions.SvgImageSize = new Size(20, 20);
                    b.ImageOptions.ImageToTextAlignment = DevExpress.XtraEditors.ImageAlignToText.LeftCenter;
                }
            }
            catch
            {
                /* Görsel amaçlı; işlev aynı kalır. */
            }
        }

        /// <summary>
        /// Converts a grid cell value to bool. Null and DBNull give false, and a bool is returned
        /// as is. Anything else is true only when its text equals "true" in any case, so "True"
        /// gives true, while "1" or "yes" give false.
        /// </summary>
        private static bool GetBool(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            if (v is bool b) return b;
            return String.Equals(System.Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a one-row strip that right-aligns the given buttons. Column 0 is a 100% filler
        /// and each button gets an AutoSize column after it. With three buttons the table has four
        /// columns, and the buttons land in columns 1 to 3 in argument order.
        /// </summary>
        private static Control CreateButtonStripBottom(params DevExpress.XtraEditors.SimpleButton[] list)
        {
            var p = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = list.Length + 1,
                RowCount = 1,
                Padding = new Padding(0, 10, 0, 0)
            };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int j = 0; j < list.Length; j++)
                p.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            p.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }, 0, 0);
            for (int j = 0; j < list.Length; j++)
            {
                // The margin and anchor set here override the ones the buttons were created with.
                list[j].Margin = new Padding(0, 0, 10, 0);
                list[j].Anchor = AnchorStyles.Top | AnchorStyles.Left;
                p.Controls.Add(list[j], j + 1, 0);
            }
            return p;
        }

        /// <summary>
        /// One-button form of the bottom strip: a 100% filler column, then an AutoSize column
        /// holding the button with a 12-pixel left margin.
        /// </summary>
        private static Control CreateButtonStripRight(DevExpress.XtraEditors.SimpleButton primaryButton)
        {
            var p = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 10, 0, 0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100f),
                    new ColumnStyle(SizeType.AutoSize)
                }
            };
            p.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }, 0, 0);
            primaryButton.Margin = new Padding(12, 0, 0, 0);
            p.Controls.Add(primaryButton, 1, 0);
            return p;
        }

        /// <summary>
        /// Runs after BuildUi because both reloads write into the fast-sale grid and lookup. Groups
        /// load first, then the lookup is filled from the same service.
        /// </summary>
        private void InitFastSaleTabsAfterBuild()
        {
            ReloadFastSaleGroupGrid();
            ReloadFastSaleItemsComboAndLists();
        }

        /// <summary>
        /// Invokes the caller's callback, if there is one, after fast-sale data has changed.
        /// </summary>
        private void NotifyPosCatalogChanged()
        {
            _onPosCatalogLayoutChanged?.Invoke();
        }

        /// <summary>
        /// Groups tab: an editable grid bound to _fsGroupRows above a strip with add, delete and
        /// save buttons. Adding touches only the in-memory list, deleting a stored group goes to
        /// the service at once, and Kaydet writes everything else.
        /// </summary>
        private Control BuildFastSaleGroupsTab()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.White,
                Padding = new Padding(0)
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));

            var gb = new GroupControl
            {
                Dock = DockStyle.Fill,
                Text = "Hızlı satış grupları",
                Padding = new Padding(12, 6, 12, 12),
                AppearanceCaption = { Font = UiFontGroupCaption, ForeColor = Color.FromArgb(40, 44, 52) }
            };
            gb.Appearance.BorderColor = CardBorder;
            gb.Appearance.Options.UseBorderColor = true;
            gb.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            gb.LookAndFeel.UseDefaultLookAndFeel = true;

            _gridFsGroups = new GridControl { Dock = DockStyle.Fill };
            _gridFsGroups.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            _gridFsGroups.LookAndFeel.UseDefaultLookAndFeel = true;
            // The view is built against the grid and then set as MainView. The grid shows no data
            // until ReloadFastSaleGroupGrid assigns _fsGroupRows.
            _viewFsGroups = new GridView(_gridFsGroups);
            _gridFsGroups.MainView = _viewFsGroups;
            _viewFsGroups.OptionsView.ShowGroupPanel = false;
            _viewFsGroups.OptionsBehavior.Editable = true;
            _viewFsGroups.OptionsView.ColumnAutoWidth = true;
            // Field names must match FastSaleGroup property names for binding to work; Id stays as
            // a hidden column.
            _viewFsGroups.Columns.AddField("Id").Visible = false;
            _viewFsGroups.Columns.AddVisible("Name", "Grup adı");
            _viewFsGroups.Columns.AddVisible("DisplayOrder", "Sıra").Width = 72;
            _viewFsGroups.Columns.AddVisible("IsActive", "Aktif").Width = 60;
            ApplyTouchFastSaleGridView(_viewFsGroups);
            ApplyPremiumPosGridChrome(_viewFsGroups);

            gb.Controls.Add(_gridFsGroups);

            var addBtn = CreateThemedButton("Grup ekle", 148);
            var delBtn = CreateThemedButton("Sil", 112);
            var saveBtn = CreateThemedButton("Kaydet", 132);

            addBtn.Click += (sAdd, eAdd) =>
            {
                // The list may still be null if the button is pressed before any reload has run.
                if (_fsGroupRows == null)
                    _fsGroupRows = new BindingList<FastSaleGroup>();
                // The new row goes after the current highest order: orders 0, 1 and 5 give 6, and
                // an empty list gives 0. Id 0 marks the row as not yet stored, which
                // SaveFastSaleGroupsFromGrid turns into an insert.
                int o = _fsGroupRows.Count == 0 ? 0 : _fsGroupRows.Max(x => x.DisplayOrder) + 1;
                _fsGroupRows.Add(new FastSaleGroup
                {
                    Id = 0,
                    Name = "Yeni grup",
                    DisplayOrder = o,
                    IsActive = true
                });
                // The BindingList was changed directly, so the grid is told to re-read its source.
                _gridFsGroups.RefreshDataSource();
            };

            delBtn.Click += (sDel, eDel) =>
            {
                // GetRow gives null when no row is focused, and then nothing happens.
                var row = _viewFsGroups.GetRow(_viewFsGroups.FocusedRowHandle) as FastSaleGroup;
                if (row == null)
                    return;
                // Only stored groups (Id > 0) need a confirmation and a service delete; the prompt
                // says this also removes the group's fast-sale products. Rows that were never
                // saved are simply dropped from the list.
                if (row.Id > 0)
                {
                    var ask = XtraMessageBox.Show(
                        this,
                        "Grup ve bağlı tüm hızlı satış ürünleri silinsin mi?",
                        Text,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    if (ask != DialogResult.Yes)
                        return;
                    _fastSaleSvc.DeleteGroup(row.Id);
                }
                // Removing the row does not save other pending edits in the grid; those still need
                // Kaydet.
                _fsGroupRows.Remove(row);
                _gridFsGroups.RefreshDataSource();
                // The deleted group may have been the one selected on the products tab, so the
                // lookup and its product list are rebuilt, and the caller is told the catalog
                // changed.
                ReloadFastSaleItemsComboAndLists();
                NotifyPosCatalogChanged();
            };

            saveBtn.Click += (sSave, eSave) => { SaveFastSaleGroupsFromGrid(); };

            var btnStrip = CreateButtonStripBottom(addBtn, delBtn, saveBtn);

            table.Controls.Add(gb, 0, 0);
            table.Controls.Add(btnStrip, 0, 1);
            return table;
        }

        /// <summary>
        /// Replaces _fsGroupRows with a fresh list from the service in stored order, which drops
        /// any unsaved grid edits. The grid check covers a call made before the groups tab exists.
        /// </summary>
        private void ReloadFastSaleGroupGrid()
        {
            _fsGroupRows = new BindingList<FastSaleGroup>(_fastSaleSvc.GetAllGroupsOrdered().ToList());
            if (_gridFsGroups != null)
            {
                _gridFsGroups.DataSource = _fsGroupRows;
                _gridFsGroups.RefreshDataSource();
            }
        }

        /// <summary>
        /// Writes every row in display order and renumbers DisplayOrder as 0, 1, 2… with no gaps.
        /// Rows sort by DisplayOrder, then by Id. For example, orders 0, 2, 2 with Ids 5, 0, 3 sort
        /// as (0,5), (2,0), (2,3). They are saved with orders 0, 1 and 2: the Id 0 row is inserted
        /// and the others are updated.
        /// </summary>
        private void SaveFastSaleGroupsFromGrid()
        {
            if (_fsGroupRows == null)
                return;
            var list = _fsGroupRows.OrderBy(x => x.DisplayOrder).ThenBy(x => x.Id).ToList();
            int newOrder = 0;
            foreach (var g in list)
            {
                // Blank names are stored as a dash rather than as empty text.
                if (string.IsNullOrWhiteSpace(g.Name))
                    g.Name = "—";
                // InsertGroup returns the new Id, which is written back so the row is no longer
                // treated as new.
                if (g.Id <= 0)
                    g.Id = _fastSaleSvc.InsertGroup(g.Name, newOrder, g.IsActive);
                else
                    _fastSaleSvc.UpdateGroup(g.Id, g.Name, newOrder, g.IsActive);
                // DisplayOrder is updated after the write so the in-memory row matches what was
                // stored.
                g.DisplayOrder = newOrder;
                newOrder++;
            }
            // Reloading afterwards makes the grid show exactly what the service now holds, and
            // gives the products-tab lookup any renamed or added groups.
            ReloadFastSaleGroupGrid();
            ReloadFastSaleItemsComboAndLists();
            XtraMessageBox.Show(this, "Hızlı satış grupları kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            NotifyPosCatalogChanged();
        }

        /// <summary>
        /// Products tab: a top row with the group lookup and five action buttons, above a read-only
        /// grid of the group's products. Ürün ekle, Satır sil, Yukarı and Aşağı change only
        /// _fsAssignedRows; only Ürünleri kaydet writes to the service.
        /// </summary>
        private Control BuildFastSaleItemsTab()
        {
            // Created here, before any reload, because ReloadFastSaleAssignedList returns early
            // while this list is null.
            _fsAssignedRows = new BindingList<FsAssignedRow>();
            var fillHost = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder,
                Padding = new Padding(2, 2, 2, 2)
            };
            fillHost.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            fillHost.LookAndFeel.UseDefaultLookAndFeel = true;
            fillHost.Appearance.BackColor = Color.White;
            fillHost.Appearance.Options.UseBackColor = true;
            var layoutPane = new LayoutControl
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 8, 8, 8)
            };
            layoutPane.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            layoutPane.LookAndFeel.UseDefaultLookAndFeel = true;
            layoutPane.Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            layoutPane.Root.GroupBordersVisible = false;
            layoutPane.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(0);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 4)
            };
            // Three columns: a fixed 132-pixel label, the lookup taking the spare width, and the
            // button row sized to its content.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var grpLbl = new LabelControl
            {
                Text = "Hızlı satış grubu",
                Dock = DockStyle.Fill
            };
            grpLbl.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            grpLbl.Appearance.ForeColor = MutedText;
            grpLbl.Appearance.Font = UiFontFieldLabel;
            _sleFsGroup = new SearchLookUpEdit
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 12, 4)
            };
            _sleFsGroup.Properties.NullText = "Grup ara veya seçin…";
            StyleSearchLookUp(_sleFsGroup);
            // Every group change rebuilds the assigned list from stored data, so unsaved additions
            // or reordering for the previous group are discarded.
            _sleFsGroup.EditValueChanged += (sEv, eEv) => ReloadFastSaleAssignedList();

            var pickBtn = CreateThemedButton("Ürün ekle", 128);
            var remBtn = CreateThemedButton("Satır sil", 118);
            var upB = CreateThemedButton("Yukarı", 100);
            var dnB = CreateThemedButton("Aşağı", 100);
            var saveItemsBtn = CreateThemedButton("Ürünleri kaydet", 158);
            ApplyPosToolbarButtonChrome(pickBtn);
            ApplyPosToolbarButtonChrome(remBtn);
            ApplyPosToolbarButtonChrome(upB);
            ApplyPosToolbarButtonChrome(dnB);
            ApplyPosToolbarButtonChrome(saveItemsBtn);
            // Icons are optional; TryApplyToolbarSvg leaves a button text-only if its markup
            // cannot be used.
            TryApplyToolbarSvg(pickBtn, FsToolbarSvg.Add);
            TryApplyToolbarSvg(remBtn, FsToolbarSvg.RemoveRow);
            TryApplyToolbarSvg(upB, FsToolbarSvg.Up);
            TryApplyToolbarSvg(dnB, FsToolbarSvg.Down);
            TryApplyToolbarSvg(saveItemsBtn, FsToolbarSvg.Save);

            pickBtn.Click += (sAdd, eAdd) => FsOpenProductPicker();
            remBtn.Click += (sDel, eDel) => FsRemoveAssignedRow();
            // Delta -1 moves the focused row one place up, and +1 one place down.
            upB.Click += (sUp, eUp) => FsMoveAssignedRow(-1);
            dnB.Click += (sDn, eDn) => FsMoveAssignedRow(1);
            saveItemsBtn.Click += (sSave, eSave) => SaveFastSaleItemsForCurrentGroup();

            var actionRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 2, 0, 2)
            };
            foreach (var x in new[] { pickBtn, remBtn, upB, dnB, saveItemsBtn })
            {
                x.Margin = new Padding(0, 0, 8, 0);
                actionRow.Controls.Add(x);
            }

            body.Controls.Add(grpLbl, 0, 0);
            body.Controls.Add(_sleFsGroup, 1, 0);
            body.Controls.Add(actionRow, 2, 0);

            var assignedSection = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.Simple,
                Padding = new Padding(10, 8, 10, 10)
            };
            assignedSection.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            assignedSection.LookAndFeel.UseDefaultLookAndFeel = true;
            assignedSection.Appearance.BackColor = Color.FromArgb(252, 253, 255);
            assignedSection.Appearance.BorderColor = CardBorder;
            assignedSection.Appearance.Options.UseBorderColor = true;
            assignedSection.Appearance.Options.UseBackColor = true;

            var titleAssigned = new LabelControl
            {
                Text = "Bu gruptaki ürünler",
                Dock = DockStyle.Top,
                Height = 28
            };
            titleAssigned.Appearance.Font = UiFontGroupCaption;
            titleAssigned.Appearance.ForeColor = Color.FromArgb(40, 44, 52);
            titleAssigned.AutoSizeMode = LabelAutoSizeMode.None;

            _gridFsAssigned = new GridControl { Dock = DockStyle.Fill };
            _gridFsAssigned.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            _gridFsAssigned.LookAndFeel.UseDefaultLookAndFeel = true;
            _viewFsAssigned = new GridView(_gridFsAssigned);
            _gridFsAssigned.MainView = _viewFsAssigned;
            _viewFsAssigned.OptionsView.ShowGroupPanel = false;
            // Not editable: rows change only through the toolbar buttons, and
            // ResequenceFsAssignedRows maintains Seq.
            _viewFsAssigned.OptionsBehavior.Editable = false;
            _viewFsAssigned.OptionsSelection.EnableAppearanceFocusedCell = false;
            _viewFsAssigned.OptionsView.ColumnAutoWidth = false;
            _viewFsAssigned.Columns.AddVisible("Seq", "Sıra").Width = 64;
            _viewFsAssigned.Columns.AddVisible("Barcode", "Barkod").Width = 140;
            _viewFsAssigned.Columns.AddVisible("Name", "Ürün adı").Width = 280;
            var colPr = _viewFsAssigned.Columns.AddVisible("Price", "Fiyat");
            colPr.Width = 100;
            // Price and Stock are shown with two decimals (n2) and right-aligned.
            colPr.DisplayFormat.FormatType = FormatType.Numeric;
            colPr.DisplayFormat.FormatString = "n2";
            colPr.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            var colSt = _viewFsAssigned.Columns.AddVisible("Stock", "Stok");
            colSt.Width = 90;
            colSt.DisplayFormat.FormatType = FormatType.Numeric;
            colSt.DisplayFormat.FormatString = "n2";
            colSt.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            // LocalProductId is bound but hidden. It is the value that gets saved and matched
            // against the picker's selection.
            _viewFsAssigned.Columns.AddField("LocalProductId").Visible = false;
            ApplyTouchFastSaleGridView(_viewFsAssigned);
            ApplyPremiumPosGridChrome(_viewFsAssigned);
            // Bound once here; later reloads change the contents of this same BindingList rather
            // than replacing it.
            _gridFsAssigned.DataSource = _fsAssignedRows;

            var assignedHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 0)
            };
            assignedHost.Controls.Add(titleAssigned);
            assignedHost.Controls.Add(_gridFsAssigned);
            assignedSection.Controls.Add(assignedHost);

            // The top row's height is held between 52 and 56 pixels, with a minimum width of 400.
            // The assigned section added next gets the rest of the pane.
            var topBlock = new LayoutControlItem(layoutPane, body) { TextVisible = false };
            topBlock.SizeConstraintsType = SizeConstraintsType.Custom;
            topBlock.MinSize = new Size(400, 52);
            topBlock.MaxSize = new Size(0, 56);
            topBlock.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 8);

            var asItem = new LayoutControlItem(layoutPane, assignedSection) { TextVisible = false };
            asItem.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);

            fillHost.Controls.Add(layoutPane);
            return fillHost;
        }

        /// <summary>
        /// Refreshes the product cache, refills the group lookup and then the assigned list,
        /// keeping the previous selection when possible. It returns early if the products tab has
        /// not been built.
        /// </summary>
        private void ReloadFastSaleItemsComboAndLists()
        {
            if (_sleFsGroup == null)
                return;
            // Read before DataSource is replaced, because this selection is what gets restored.
            long? sel = TryGetSelectedFastSaleGroupId();
            _fsProductById = new ProductLocalService().GetActiveProducts()
                .Where(p => p.Id > 0).ToDictionary(p => p.Id, p => p);

            // Caption is the trimmed name, or a dash if the name is blank, followed by two spaces
            // and the Id. A name of " Drinks " with Id 7 gives "Drinks  (#7)".
            var groups = _fastSaleSvc.GetAllGroupsOrdered()
                .Select(g => new FsGroupPickRow
                {
                    Id = g.Id,
                    Caption = (string.IsNullOrWhiteSpace(g.Name) ? "—" : g.Name.Trim()) + "  (#" + g.Id + ")"
                }).ToList();
            _sleFsGroup.Properties.DataSource = groups;
            if (groups.Count > 0)
            {
                // The earlier group is kept if it is still listed; otherwise the first group is
                // picked, as happens after the selected group is deleted.
                long pick = sel != null && groups.Any(r => r.Id == sel.Value) ? sel.Value : groups[0].Id;
                _sleFsGroup.EditValue = pick;
                _sleFsGroup.Enabled = true;
            }
            else
            {
                // With no groups, the lookup is cleared and disabled, and the assigned list below
                // ends up empty.
                _sleFsGroup.EditValue = null;
                _sleFsGroup.Enabled = false;
            }
            // Called directly so the list is rebuilt whether or not the assignment above raised
            // EditValueChanged.
            ReloadFastSaleAssignedList();
        }

        /// <summary>
        /// Turns the lookup's EditValue into a group Id, or null when nothing usable is selected. A
        /// long is returned directly, and any other value is parsed from its text. A boxed int 7 or
        /// the string "7" both give 7, and text that does not parse gives null.
        /// </summary>
        private long? TryGetSelectedFastSaleGroupId()
        {
            if (_sleFsGroup == null)
                return null;
            var v = _sleFsGroup.EditValue;
            if (v == null || v == DBNull.Value)
                return null;
            if (v is long l)
                return l;
            if (long.TryParse(Convert.ToString(v), out long lv))
                return lv;
            return null;
        }

        /// <summary>
        /// Rebuilds the rows for the selected group from the service's stored product ids, in the
        /// order it returns them. Ids missing from _fsProductById are skipped, and Seq counts only
        /// the rows added: ids 10, 11 and 12 with 11 missing give Seq 1 and 2. The list is cleared
        /// first, so when no group is selected it stays empty.
        /// </summary>
        private void ReloadFastSaleAssignedList()
        {
            if (_fsAssignedRows == null)
                return;
            _fsAssignedRows.Clear();
            var gid = TryGetSelectedFastSaleGroupId();
            if (gid == null)
            {
                _gridFsAssigned?.RefreshDataSource();
                return;
            }
            int seq = 1;
            foreach (long pid in _fastSaleSvc.GetActiveProductIdsForGroup(gid.Value))
            {
                if (!_fsProductById.TryGetValue(pid, out var p))
                    continue;
                _fsAssignedRows.Add(new FsAssignedRow
                {
                    Seq = seq++,
                    Barcode = string.IsNullOrWhiteSpace(p.Barcode) ? "—" : p.Barcode.Trim(),
                    Name = string.IsNullOrWhiteSpace(p.Name) ? "—" : p.Name.Trim(),
                    Price = p.Price,
                    Stock = p.StockQuantity,
                    LocalProductId = p.Id
                });
            }
            _gridFsAssigned?.RefreshDataSource();
        }

        /// <summary>Sıra numaralarını listedeki sıraya göre yeniler.</summary>
        private void ResequenceFsAssignedRows()
        {
            if (_fsAssignedRows == null)
                return;
            // Clearing and re-adding makes the BindingList raise list-change events, so the bound
            // grid picks up the new Seq values; FsAssignedRow itself raises no change
            // notifications. Seq is 1-based.
            var rows = _fsAssignedRows.ToList();
            _fsAssignedRows.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                r.Seq = i + 1;
                _fsAssignedRows.Add(r);
            }
            _gridFsAssigned?.RefreshDataSource();
        }

        /// <summary>
        /// Opens the product picker for the selected group and takes its result as the group's
        /// complete new selection. Rows the user unticked are removed, newly ticked products are
        /// appended in picker order, and rows that were kept stay where they were. Nothing is saved
        /// until Ürünleri kaydet.
        /// </summary>
        private void FsOpenProductPicker()
        {
            if (TryGetSelectedFastSaleGroupId() == null)
            {
                XtraMessageBox.Show(this, "Önce bir hızlı satış grubu seçin.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Read again after the check, then passed to the picker together with the active
            // groups and the ids already assigned.
            var gid = TryGetSelectedFastSaleGroupId();
            // Products already in the list are passed to the picker, which shows them ticked.
            var alreadyAssigned = new HashSet<long>(_fsAssignedRows.Select(r => r.LocalProductId));
            using (var pick = new FastSaleProductPickForm(
                       LookAndFeel,
                       alreadyAssigned,
                       _fastSaleSvc.GetActiveGroupsOrdered(),
                       gid))
            {
                // Cancelling the dialog leaves the current rows untouched.
                if (pick.ShowDialog(this) != DialogResult.OK)
                    return;
                /* Çoklu seçim; id tekilleştirilir, ekrandaki sıranın sonuna alınır */
                var pickedIds = (pick.SelectedLocalProductIds != null)
                    ? pick.SelectedLocalProductIds.Distinct().ToList()
                    : (pick.SelectedLocalProductId.HasValue
                        ? new List<long> { pick.SelectedLocalProductId.Value }
                        : new List<long>());
                // A set gives fast membership checks in the removal loop that follows.
                var pickSet = new HashSet<long>(pickedIds);
                /* Izgarada kalan ama artık seçilmeyenler çıkarılır */
                for (int i = _fsAssignedRows.Count - 1; i >= 0; i--)
                {
                    // The loop walks backward so RemoveAt does not shift the indexes of rows not
                    // yet visited.
                    if (!pickSet.Contains(_fsAssignedRows[i].LocalProductId))
                        _fsAssignedRows.RemoveAt(i);
                }
                // Ids already in the grid are skipped, so a kept product keeps its position.
                foreach (var id in pickedIds)
                {
                    if (_fsAssignedRows.Any(r => r.LocalProductId == id))
                        continue;
                    if (!_fsProductById.TryGetValue(id, out var p))
                    {
                        // A picked id that is not in the cache triggers one rebuild of the cache
                        // from active products. If the id is still absent afterwards, no row is
                        // added for it.
                        _fsProductById = new ProductLocalService().GetActiveProducts()
                            .Where(x => x.Id > 0)
                            .ToDictionary(x => x.Id, x => x);
                        if (!_fsProductById.TryGetValue(id, out p))
                            continue;
                    }
                    // This Seq is provisional; ResequenceFsAssignedRows renumbers all rows once
                    // the loop ends.
                    _fsAssignedRows.Add(new FsAssignedRow
                    {
                        Seq = _fsAssignedRows.Count + 1,
                        Barcode = string.IsNullOrWhiteSpace(p.Barcode) ? "—" : p.Barcode.Trim(),
                        Name = string.IsNullOrWhiteSpace(p.Name) ? "—" : p.Name.Trim(),
                        Price = p.Price,
                        Stock = p.StockQuantity,
                        LocalProductId = p.Id
                    });
                }
                ResequenceFsAssignedRows();
            }
        }

        /// <summary>
        /// Removes the focused row from the in-memory list and renumbers the rest. An empty list,
        /// or a focus that maps to no list index, shows a prompt instead.
        /// </summary>
        private void FsRemoveAssignedRow()
        {
            if (_viewFsAssigned == null || _fsAssignedRows == null || _fsAssignedRows.Count == 0)
            {
                XtraMessageBox.Show(this, "Silmek için bir satır seçin.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The focused row handle is mapped to its index in _fsAssignedRows, so sorting or
            // filtering the view does not change which row is removed.
            var rowIndex = _viewFsAssigned.GetDataSourceRowIndex(_viewFsAssigned.FocusedRowHandle);
            if (rowIndex < 0 || rowIndex >= _fsAssignedRows.Count)
            {
                XtraMessageBox.Show(this, "Silmek için bir satır seçin.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The row leaves only the in-memory list; storage changes when Ürünleri kaydet runs.
            _fsAssignedRows.RemoveAt(rowIndex);
            ResequenceFsAssignedRows();
        }

        /// <summary>
        /// Moves the focused row by delta places and keeps the focus on it. The move is ignored at
        /// either edge: with three rows and the last one focused, delta +1 gives j = 3, which is
        /// out of range.
        /// </summary>
        private void FsMoveAssignedRow(int delta)
        {
            if (_viewFsAssigned == null || _fsAssignedRows == null || _fsAssignedRows.Count == 0)
                return;
            int rowIndex = _viewFsAssigned.GetDataSourceRowIndex(_viewFsAssigned.FocusedRowHandle);
            int j = rowIndex + delta;
            if (rowIndex < 0 || j < 0 || j >= _fsAssignedRows.Count) return;
            // Removing and then inserting at j shifts the rows in between by one place; for a
            // one-place move this amounts to a swap.
            var t = _fsAssignedRows[rowIndex];
            _fsAssignedRows.RemoveAt(rowIndex);
            _fsAssignedRows.Insert(j, t);
            ResequenceFsAssignedRows();
            // The focus follows the moved row; GetRowHandle maps the list index back to a view row
            // handle.
            _viewFsAssigned.FocusedRowHandle = _viewFsAssigned.GetRowHandle(j);
        }

        /// <summary>
        /// Sends the row ids in on-screen order as the group's full item list, then reloads from
        /// storage so the grid shows what was stored. A group must be selected.
        /// </summary>
        private void SaveFastSaleItemsForCurrentGroup()
        {
            var gid = TryGetSelectedFastSaleGroupId();
            if (gid == null)
            {
                XtraMessageBox.Show(this, "Önce bir grup seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The order of this list is the saved order. An empty list is sent too, when every row
            // was removed.
            var ids = _fsAssignedRows.Select(r => r.LocalProductId).ToList();
            _fastSaleSvc.SaveItemsForGroup(gid.Value, ids);
            /* Yeni ürün eklemiş olabilir; sırayı ızgaraya yeniden al */
            _fsProductById = new ProductLocalService().GetActiveProducts()
                .Where(p => p.Id > 0).ToDictionary(p => p.Id, p => p);
            ReloadFastSaleAssignedList();
            XtraMessageBox.Show(this, "Hızlı satış ürünleri kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            NotifyPosCatalogChanged();
        }

        /// <summary>
        /// Row model for the assigned grid; its property names must match the column field names
        /// set in BuildFastSaleItemsTab.
        /// </summary>
        private sealed class FsAssignedRow
        {
            public int Seq { get; set; }
            public string Barcode { get; set; }
            public string Name { get; set; }
            public decimal Price { get; set; }
            public decimal Stock { get; set; }
            public long LocalProductId { get; set; }
        }

        /// <summary>
        /// Lookup item whose Id and Caption are the ValueMember and DisplayMember set in
        /// StyleSearchLookUp.
        /// </summary>
        private sealed class FsGroupPickRow
        {
            public long Id { get; set; }
            public string Caption { get; set; }
        }

        /// <summary>
        /// Inline SVG markup handed to TryApplyToolbarSvg for the five toolbar buttons on the
        /// products tab.
        /// </summary>
        private static class FsToolbarSvg
        {
            public const string Add = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><path fill=\"#4f5d73\" d=\"M11 5h2v6h6v2h-6v6h-2v-6H5V11h6z\"/></svg>";
            public const string RemoveRow = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><path fill=\"#4f5d73\" d=\"M6 7h12v2H6zm3 3h2v9H9zm4 0h2v9h-2zM9 4h6l1 1h4v2H4V5h4z\"/></svg>";
            public const string Up = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><path fill=\"#4f5d73\" d=\"M12 6l-5 7h3v7h4v-7h3l-5-7z\"/></svg>";
            public const string Down = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><path fill=\"#4f5d73\" d=\"M12 18l5-7h-3V4h-4v7H7l5 7z\"/></svg>";
            public const string Save = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><path fill=\"#4f5d73\" d=\"M5 3h11l3 3v14H5zm2 2v7h10V5H7zm8 10H9v4h6zm-6-8h2v3H9z\"/></svg>";
        }

        /// <summary>
        /// Users tab: an unbound DataGridView filled from PosOperatorStore and read back row by row
        /// when Kaydet is pressed. Adding and deleting change only the grid.
        /// </summary>
        private Control BuildTabUsersContent()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.White,
                Padding = new Padding(0)
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));

            var gb = new GroupControl
            {
                Dock = DockStyle.Fill,
                Text = "POS kullanıcıları ve yetkiler",
                Padding = new Padding(12, 6, 12, 12),
                AppearanceCaption = { Font = UiFontGroupCaption, ForeColor = Color.FromArgb(40, 44, 52) }
            };
            gb.Appearance.BorderColor = CardBorder;
            gb.Appearance.Options.UseBorderColor = true;
            gb.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            gb.LookAndFeel.UseDefaultLookAndFeel = true;

            gridUsers = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(232, 234, 240),
                EnableHeadersVisualStyles = false,
                Font = UiFontGridBody,
                ColumnHeadersHeight = 44,
                RowTemplate = { Height = UiTextFieldHeight }
            };
            gridUsers.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 242, 247);
            gridUsers.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(52, 56, 64);
            gridUsers.ColumnHeadersDefaultCellStyle.Font = UiFontGridHeader;
            gridUsers.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 4, 8, 4);
            gridUsers.DefaultCellStyle.Padding = new Padding(8, 4, 8, 4);
            gridUsers.DefaultCellStyle.SelectionBackColor = Color.FromArgb(210, 228, 255);
            gridUsers.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 24, 32);
            // The column Names are the keys SaveUsers uses to read cells; the three check-box
            // columns hold the three permission flags.
            gridUsers.Columns.Add(new DataGridViewTextBoxColumn { Name = "ColName", HeaderText = "Ad", FillWeight = 30 });
            gridUsers.Columns.Add(new DataGridViewTextBoxColumn { Name = "ColPin", HeaderText = "Pin", FillWeight = 15 });
            gridUsers.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ColDef", HeaderText = "Tanımlamalar", FillWeight = 18 });
            gridUsers.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ColRep", HeaderText = "Raporlar", FillWeight = 18 });
            gridUsers.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ColRm", HeaderText = "Satır sil", FillWeight = 18 });

            gb.Controls.Add(gridUsers);

            var addB = CreateThemedButton("Kullanıcı ekle", 168);
            var delB = CreateThemedButton("Kullanıcıyı sil", 160);
            var saveB = CreateThemedButton("Kaydet", 132);

            addB.Click += (sAdd, eAdd) =>
            {
                // Values follow the column order: a name, PIN "123", Tanımlamalar off, and
                // Raporlar and Satır sil on.
                gridUsers.Rows.Add("Yeni kullanıcı", "123", false, true, true);
            };
            delB.Click += (sDel, eDel) =>
            {
                // Removes only the current row and never the new-row placeholder; nothing is
                // persisted until Kaydet.
                if (gridUsers.CurrentRow != null && !gridUsers.CurrentRow.IsNewRow)
                    gridUsers.Rows.Remove(gridUsers.CurrentRow);
            };
            saveB.Click += (sSave, eSave) => { SaveUsers(); };

            var btnStrip = CreateButtonStripBottom(addB, delB, saveB);

            table.Controls.Add(gb, 0, 0);
            table.Controls.Add(btnStrip, 0, 1);
            return table;
        }

        /// <summary>
        /// Each hardware tab is one card, built from its editor controls, a title and a save button
        /// wired to the matching Save method.
        /// </summary>
        private Control BuildTabScaleContent()
        {
            return BuildHardwareCard("Terazi bağlantısı", BuildScaleFields(), "Terazi ayarlarını kaydet", (s, e) => SaveScale());
        }

        private Control BuildTabPrintersContent()
        {
            return BuildHardwareCard("Yazıcılar", BuildPrinterFields(), "Yazıcı ayarlarını kaydet", (s, e) => SavePrinters());
        }

        private Control BuildTabFiscalContent()
        {
            return BuildHardwareCard("Yazarkasa (ÖKC)", BuildFiscalFields(), "Yazarkasa ayarlarını kaydet", (s, e) => SaveFiscal());
        }

        /// <summary>
        /// The five scale controls, in the order BuildHardwareCard labels them: enabled flag,
        /// brand, serial port, baud and timeout.
        /// </summary>
        private Control[] BuildScaleFields()
        {
            chkScaleEnabled = new CheckEdit { Text = "Terazi etkin", Dock = DockStyle.Fill };
            chkScaleEnabled.Properties.Appearance.Font = UiFontGridBody;
            comboScaleBrand = StyleCombo(new ComboBoxEdit());
            // HideTextEditor means the brand can only be picked from the list, not typed.
            comboScaleBrand.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            comboScaleBrand.Properties.Items.AddRange(ScaleBrands.All);
            txtScalePort = StyleEdit(new TextEdit());
            txtScaleBaud = StyleEdit(new TextEdit());
            txtScaleTimeout = StyleEdit(new TextEdit());
            return new Control[] { chkScaleEnabled, comboScaleBrand, txtScalePort, txtScaleBaud, txtScaleTimeout };
        }

        /// <summary>
        /// Three printer name boxes: receipt, info slip and report.
        /// </summary>
        private Control[] BuildPrinterFields()
        {
            txtPrinterReceipt = StyleEdit(new TextEdit());
            txtPrinterInfo = StyleEdit(new TextEdit());
            txtPrinterReport = StyleEdit(new TextEdit());
            return new Control[] { txtPrinterReceipt, txtPrinterInfo, txtPrinterReport };
        }

        /// <summary>
        /// The four fiscal controls. The brand and connection combos list fixed choices, but their
        /// text box keeps the standard style, so text can also be typed.
        /// </summary>
        private Control[] BuildFiscalFields()
        {
            comboFiscalBrand = StyleCombo(new ComboBoxEdit());
            comboFiscalBrand.Properties.Items.AddRange(FiscalBrandChoices);
            txtFiscalPort = StyleEdit(new TextEdit());
            comboFiscalConn = StyleCombo(new ComboBoxEdit());
            comboFiscalConn.Properties.Items.AddRange(FiscalConnectionTypeChoices);
            txtFiscalModel = StyleEdit(new TextEdit());
            return new Control[] { comboFiscalBrand, txtFiscalPort, comboFiscalConn, txtFiscalModel };
        }

        /// <summary>
        /// Builds a titled card with one labelled 48-pixel row per field and a bottom strip holding
        /// the save button. Labels are chosen from the field count and the first control's type, so
        /// each field array must keep the count and order its Build*Fields method uses.
        /// </summary>
        private Control BuildHardwareCard(string title, Control[] fields, string saveText, EventHandler onSave)
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));

            var gb = new GroupControl
            {
                Dock = DockStyle.Fill,
                Text = title,
                Padding = new Padding(16, 8, 16, 12),
                MinimumSize = new Size(200, 120),
                AppearanceCaption = { Font = UiFontGroupCaption, ForeColor = Color.FromArgb(40, 44, 52) }
            };
            gb.Appearance.BorderColor = CardBorder;
            gb.Appearance.Options.UseBorderColor = true;
            gb.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            gb.LookAndFeel.UseDefaultLookAndFeel = true;

            // Terazi: durum + terazi markası + 3 alan = 5 satır. Yazıcı: 3. Yazarkasa/Diğer: 4 alan.
            var rows = fields.Length + 1;
            // One extra row at the end holds a spacer that takes the leftover height, which keeps
            // the field rows packed at the top.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = rows,
                Padding = new Padding(0, 4, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            string[] labels;
            // Scale passes 5 fields starting with a CheckEdit and printers pass 3. Fiscal passes 4
            // fields without a CheckEdit, so it falls to the last branch.
            if (fields.Length == 5 && fields[0] is CheckEdit)
                labels = new[] { "Durum", "Terazi Markası", "Seri port", "Baud", "Timeout (ms)" };
            else if (fields.Length == 4 && fields[0] is CheckEdit)
                labels = new[] { "Durum", "Seri port", "Baud", "Timeout (ms)" };
            else if (fields.Length == 3)
                labels = new[] { "Fiş yazıcısı", "Bilgi fişi", "Rapor yazıcısı" };
            else
                labels = new[] { "Marka", "Port / adres", "Bağlantı tipi", "Model" };
            for (int i = 0; i < fields.Length; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                var lb = new LabelControl
                {
                    Text = labels[i],
                    Dock = DockStyle.Fill
                };
                lb.Appearance.TextOptions.VAlignment = VertAlignment.Center;
                lb.Appearance.ForeColor = MutedText;
                lb.Appearance.Font = UiFontFieldLabel;
                // The Dock and Margin set by the Style helpers are overridden here, so every field
                // sits the same way in its cell.
                fields[i].Dock = DockStyle.Fill;
                fields[i].Margin = new Padding(0, 2, 0, 6);
                grid.Controls.Add(lb, 0, i);
                grid.Controls.Add(fields[i], 1, i);
            }
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var gridSpacer = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            grid.Controls.Add(gridSpacer, 0, fields.Length);
            // The spacer spans both columns of the last row.
            grid.SetColumnSpan(gridSpacer, 2);
            gb.Controls.Add(grid);

            var saveBtn = CreateThemedButton(saveText, 260);
            saveBtn.Click += onSave;
            var btnStrip = CreateButtonStripBottom(saveBtn);

            table.Controls.Add(gb, 0, 0);
            table.Controls.Add(btnStrip, 0, 1);
            return table;
        }

        /// <summary>
        /// Applies the shared editor look: a fixed 40-pixel height with AutoHeight off, fill
        /// docking, a simple border and the body font. It returns the same instance.
        /// </summary>
        private static TextEdit StyleEdit(TextEdit te)
        {
            te.Properties.AutoHeight = false;
            te.Height = UiTextFieldHeight;
            te.Dock = DockStyle.Fill;
            te.Properties.BorderStyle = BorderStyles.Simple;
            te.Properties.Appearance.Font = UiFontGridBody;
            te.Properties.Appearance.BorderColor = CardBorder;
            te.Properties.Appearance.Options.UseBorderColor = true;
            return te;
        }

        /// <summary>
        /// Same styling as StyleEdit, applied to combo boxes.
        /// </summary>
        private static ComboBoxEdit StyleCombo(ComboBoxEdit c)
        {
            c.Properties.AutoHeight = false;
            c.Height = UiTextFieldHeight;
            c.Dock = DockStyle.Fill;
            c.Properties.BorderStyle = BorderStyles.Simple;
            c.Properties.Appearance.Font = UiFontGridBody;
            c.Properties.Appearance.BorderColor = CardBorder;
            c.Properties.Appearance.Options.UseBorderColor = true;
            return c;
        }

        /// <summary>
        /// Clears the users grid and refills it from the stored operators. Rows.Add values follow
        /// the column order, so AuthKullaniciAyarlari goes to Tanımlamalar, AuthRaporGor to
        /// Raporlar and AuthSepetteUrunSil to Satır sil.
        /// </summary>
        private void LoadUsersTab()
        {
            gridUsers.Rows.Clear();
            foreach (var o in PosOperatorStore.Load())
            {
                gridUsers.Rows.Add(o.DisplayName, o.Pin, o.AuthKullaniciAyarlari, o.AuthRaporGor, o.AuthSepetteUrunSil);
            }
        }

        /// <summary>
        /// Reads every grid row into an operator record and saves them as the full list. Rows with
        /// a blank name are skipped without notice and names are trimmed. A null PIN becomes empty,
        /// and check cells go through GetBool. If no named row remains, the save is refused with a
        /// warning and nothing is written.
        /// </summary>
        private void SaveUsers()
        {
            var list = new List<PosOperatorRecord>();
            foreach (DataGridViewRow row in gridUsers.Rows)
            {
                if (row.IsNewRow) continue;
                string name = Convert.ToString(row.Cells["ColName"].Value);
                if (string.IsNullOrWhiteSpace(name)) continue;
                list.Add(new PosOperatorRecord
                {
                    DisplayName = name.Trim(),
                    Pin = Convert.ToString(row.Cells["ColPin"].Value) ?? string.Empty,
                    AuthKullaniciAyarlari = GetBool(row.Cells["ColDef"].Value),
                    AuthRaporGor = GetBool(row.Cells["ColRep"].Value),
                    AuthSepetteUrunSil = GetBool(row.Cells["ColRm"].Value)
                });
            }
            if (list.Count == 0)
            {
                XtraMessageBox.Show(this, "En az bir kullanıcı olmalıdır.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            PosOperatorStore.Save(list);
            XtraMessageBox.Show(this, "Kullanıcılar kaydedildi. Yeni liste bir sonraki girişte kullanılır.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Fills every hardware editor from the effective settings map. The scale counts as enabled
        /// when the stored text is "true" in any case, or exactly "1".
        /// </summary>
        private void LoadHardwareFromSettings()
        {
            var eff = _settings.GetAllEffective();
            chkScaleEnabled.Checked = String.Equals(eff["ScaleEnabled"], "true", StringComparison.OrdinalIgnoreCase)
                                      || eff["ScaleEnabled"] == "1";
            // A missing or blank brand falls back to "Serial Terazi".
            string brand;
            if (eff.TryGetValue("ScaleBrand", out string loadedBrand) && !string.IsNullOrWhiteSpace(loadedBrand))
                brand = loadedBrand.Trim();
            else
                brand = "Serial Terazi";
            if (comboScaleBrand != null)
            {
                // A stored brand equal to "Ası Seles" is replaced by "SELES" before the list
                // lookup, and any brand not in the list selects "Serial Terazi".
                if (string.Equals(brand, "Ası Seles", StringComparison.OrdinalIgnoreCase))
                    brand = "SELES";
                if (comboScaleBrand.Properties.Items.Contains(brand))
                    comboScaleBrand.SelectedItem = brand;
                else
                    comboScaleBrand.SelectedItem = "Serial Terazi";
            }
            // Port, baud and timeout are shown as stored text; they are only checked when saving.
            txtScalePort.Text = eff["ScaleSerialPort"];
            txtScaleBaud.Text = eff["ScaleBaudRate"];
            txtScaleTimeout.Text = eff["ScaleTimeoutMs"];
            txtPrinterReceipt.Text = eff["PrinterReceipt"];
            txtPrinterInfo.Text = eff["PrinterInfoSlip"];
            txtPrinterReport.Text = eff["PrinterReport"];
            // Fiş / ÖKC — kayıtlı değer liste dışındaysa ilk öğe
            string fiscalBrand = (eff["FiscalBrand"] ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(fiscalBrand) && comboFiscalBrand.Properties.Items.Contains(fiscalBrand))
                comboFiscalBrand.SelectedItem = fiscalBrand;
            else if (comboFiscalBrand.Properties.Items.Count > 0)
                comboFiscalBrand.SelectedIndex = 0;
            txtFiscalPort.Text = eff["FiscalComPort"];
            // The connection type follows the same rule as the brand: an empty value, or one not
            // in the list, selects the first choice.
            string fiscalConnectionType = (eff["FiscalConnectionType"] ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(fiscalConnectionType) && comboFiscalConn.Properties.Items.Contains(fiscalConnectionType))
                comboFiscalConn.SelectedItem = fiscalConnectionType;
            else if (comboFiscalConn.Properties.Items.Count > 0)
                comboFiscalConn.SelectedIndex = 0;
            txtFiscalModel.Text = eff["FiscalModel"];
        }

        /// <summary>
        /// Validates baud and timeout, normalizes them, saves the five scale keys in one SaveMany
        /// call and then pushes the settings to ScaleService. Any invalid value shows a warning and
        /// nothing is saved.
        /// </summary>
        private void SaveScale()
        {
            string bStr = txtScaleBaud.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(bStr))
            {
                // Baud must parse as an invariant-culture integer from 300 to 921600 inclusive. An
                // empty field is allowed and is later replaced by the default.
                if (!int.TryParse(bStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) || b < 300 || b > 921600)
                {
                    XtraMessageBox.Show(this, "BaudRate 300 ile 921600 arasında olmalıdır (veya boş).", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            string tStr = txtScaleTimeout.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(tStr))
            {
                // Timeout follows the same rule, with a range of 100 to 120000 ms.
                if (!int.TryParse(tStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ms) || ms < 100 || ms > 120000)
                {
                    XtraMessageBox.Show(this, "Timeout 100 ile 120000 ms arasında olmalıdır (veya boş).", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Empty fields take the AppSettingsService default. Other values are parsed and
            // printed back, so "+9600" or "09600" is stored as "9600". Parse cannot fail here,
            // because the same text passed TryParse above.
            string baudNorm = string.IsNullOrEmpty(bStr)
                ? AppSettingsService.DefaultValues["ScaleBaudRate"]
                : int.Parse(bStr, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            string tmsNorm = string.IsNullOrEmpty(tStr)
                ? AppSettingsService.DefaultValues["ScaleTimeoutMs"]
                : int.Parse(tStr, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

            // Blank brand text falls back to "Serial Terazi", the same default used on load.
            string brand = comboScaleBrand?.Text?.Trim();
            if (string.IsNullOrEmpty(brand)) brand = "Serial Terazi";
            _settings.SaveMany(new[]
            {
                new KeyValuePair<string, string>("ScaleEnabled", chkScaleEnabled.Checked ? "true" : "false"),
                new KeyValuePair<string, string>("ScaleBrand", brand),
                new KeyValuePair<string, string>("ScaleSerialPort", txtScalePort.Text?.Trim() ?? string.Empty),
                new KeyValuePair<string, string>("ScaleBaudRate", baudNorm),
                new KeyValuePair<string, string>("ScaleTimeoutMs", tmsNorm),
            });
            // Errors from applying the settings to ScaleService are ignored. The settings are
            // already saved at this point, and the success message still appears.
            try { ScaleService.Instance.ApplySettings(_settings); } catch { }
            XtraMessageBox.Show(this, "Terazi ayarları kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Saves the three printer names trimmed; empty text is stored as empty.
        /// </summary>
        private void SavePrinters()
        {
            _settings.SaveMany(new[]
            {
                new KeyValuePair<string, string>("PrinterReceipt", txtPrinterReceipt.Text?.Trim() ?? string.Empty),
                new KeyValuePair<string, string>("PrinterInfoSlip", txtPrinterInfo.Text?.Trim() ?? string.Empty),
                new KeyValuePair<string, string>("PrinterReport", txtPrinterReport.Text?.Trim() ?? string.Empty),
            });
            XtraMessageBox.Show(this, "Yazıcı ayarları kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Saves the fiscal settings trimmed. The first-choice fallback applies only when a combo's
        /// Text is null; an empty string is stored as it is.
        /// </summary>
        private void SaveFiscal()
        {
            _settings.SaveMany(new[]
            {
                new KeyValuePair<string, string>("FiscalBrand", comboFiscalBrand.Text?.Trim() ?? FiscalBrandChoices[0]),
                new KeyValuePair<string, string>("FiscalComPort", txtFiscalPort.Text?.Trim() ?? string.Empty),
                new KeyValuePair<string, string>("FiscalConnectionType", comboFiscalConn.Text?.Trim() ?? FiscalConnectionTypeChoices[0]),
                new KeyValuePair<string, string>("FiscalModel", txtFiscalModel.Text?.Trim() ?? string.Empty),
            });
            XtraMessageBox.Show(this, "Yazarkasa ayarları kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
