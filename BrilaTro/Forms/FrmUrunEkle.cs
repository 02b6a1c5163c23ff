/*
 * A modal dialog for creating one product. The constructor builds the layout in code, loads
 * product groups into a lookup and routes Escape and Enter through the form's KeyDown handler.
 * Saving validates name, group, barcode uniqueness, price and VAT, inserts the product through
 * ProductLocalService and, when colour/size variants are enabled, writes one variant row. The new
 * Id and name are exposed as properties and the dialog closes with DialogResult.OK; Cancel or
 * Escape closes with DialogResult.Cancel and leaves the Id at 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public class FrmUrunEkle : XtraForm
    {
        /// <summary>
        /// Editors are created in BuildUi, so every field stays null until the constructor has run
        /// it; _txtColor and _txtSize stay null when variants are disabled.
        /// </summary>
        private TextEdit _txtName;
        private TextEdit _txtBarcode;
        private TextEdit _txtCode;
        private TextEdit _txtColor;
        private TextEdit _txtSize;
        private LookUpEdit _cmbGroup;
        private SpinEdit _spnPrice;
        private ComboBoxEdit _cmbVat;
        private CheckEdit _chkScale;
        private CheckEdit _chkActive;
        private SimpleButton _btnSave;
        private SimpleButton _btnCancel;
        private System.ComponentModel.IContainer components = null;

        /// <summary>Kaydedilen ürün Id (0 = iptal/hata).</summary>
        public long CreatedProductId { get; private set; }

        /// <summary>Kaydedilen ürün adı.</summary>
        public string CreatedProductName { get; private set; }

        /// <summary>
        /// Each form instance creates its own service objects: one for product insert and barcode
        /// lookup, one for the group list.
        /// </summary>
        private readonly ProductLocalService _productSvc = new ProductLocalService();
        private readonly ProductGroupLocalService _groupSvc = new ProductGroupLocalService();

        /// <summary>
        /// Shared palette: page background, card background, card border, main and muted text, and
        /// the orange used for the Save button.
        /// </summary>
        private static readonly Color BgPage = Color.FromArgb(248, 249, 252);
        private static readonly Color BgCard = Color.White;
        private static readonly Color BorderSoft = Color.FromArgb(226, 232, 240);
        private static readonly Color TextMain = Color.FromArgb(32, 36, 44);
        private static readonly Color TextMuted = Color.FromArgb(100, 103, 112);
        private static readonly Color AccentOrange = Color.FromArgb(249, 115, 22);

        /// <summary>
        /// Order matters: BuildUi creates the editors that LoadGroups and the KeyDown handler use,
        /// and KeyPreview lets the form see keys before the focused editor does.
        /// </summary>
        public FrmUrunEkle()
        {
            InitializeComponent();
            BuildUi();
            LoadGroups();
            KeyPreview = true;
            KeyDown += FrmUrunEkle_KeyDown;
        }

        /// <summary>
        /// Pre-fills the barcode, then moves focus to the name field once the form is shown, since
        /// the barcode no longer needs typing.
        /// </summary>
        public FrmUrunEkle(string initialBarcode)
            : this()
        {
            if (!string.IsNullOrWhiteSpace(initialBarcode) && _txtBarcode != null)
            {
                _txtBarcode.Text = initialBarcode.Trim();
                Shown += (_, __) => { _txtName?.Focus(); };
            }
        }

        /// <summary>
        /// Builds the whole layout in code, and overrides the size and title set in
        /// InitializeComponent.
        /// </summary>
        private void BuildUi()
        {
            Text = "Yeni Ürün";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = BgPage;
            // The taller client height makes room for the two extra Colour and Size rows that
            // appear only when variants are on.
            ClientSize = new Size(480, RetailSectorSettings.Features.UsesColorSizeVariants ? 700 : 560);
            MinimumSize = new Size(420, 360);
            AutoScaleMode = AutoScaleMode.Font;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(20, 16, 20, 16),
                BackColor = BgPage
            };
            // Root rows: a fixed 56-px header, the card taking all remaining height, and a fixed
            // 52-px footer for the buttons.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            var header = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgPage,
                Margin = Padding.Empty
            };
            // Inside the 56-px header row the title sits at y=2 and the subtitle at y=30.
            var title = new LabelControl
            {
                Text = "Yeni Ürün",
                Location = new Point(0, 2),
                Appearance =
                {
                    Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
                    ForeColor = TextMain,
                    Options = { UseFont = true, UseForeColor = true }
                }
            };
            var sub = new LabelControl
            {
                Text = "Ürün bilgilerini girin; kaydetmeden listeye eklenmez.",
                Location = new Point(0, 30),
                Appearance =
                {
                    Font = new Font("Segoe UI", 8.75f),
                    ForeColor = TextMuted,
                    Options = { UseFont = true, UseForeColor = true }
                }
            };
            header.Controls.Add(title);
            header.Controls.Add(sub);

            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgCard,
                Padding = new Padding(18, 14, 18, 14),
                Margin = new Padding(0, 4, 0, 8)
            };
            // Draws a 1-px border; width and height are reduced by one so the right and bottom
            // edges fall inside the panel and stay visible.
            card.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderSoft))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            var useVariants = RetailSectorSettings.Features.UsesColorSizeVariants;
            // Each row is a fixed 58 px, so the content height is the row count times 58: 10 × 58
            // = 580 with variants, 8 × 58 = 464 without.
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                RowCount = useVariants ? 10 : 8,
                BackColor = BgCard
            };
            var rowCount = useVariants ? 10 : 8;
            for (var i = 0; i < rowCount; i++)
                content.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

            _txtName = CreateTextEdit();
            _txtBarcode = CreateTextEdit();
            _txtCode = CreateTextEdit();
            _cmbGroup = new LookUpEdit { Dock = DockStyle.Fill };
            _cmbGroup.Properties.NullText = "Grup seçin";
            _cmbGroup.Properties.ShowHeader = false;
            _cmbGroup.Properties.DisplayMember = "Name";
            // Id is the value member, so EditValue holds the group's Id, which BtnSave_Click
            // parses as a long.
            _cmbGroup.Properties.ValueMember = "Id";
            _cmbGroup.Properties.Columns.Add(new LookUpColumnInfo("Name", "Grup"));

            _spnPrice = new SpinEdit { Dock = DockStyle.Fill };
            // The spinner itself keeps the price between 0 and 99,999,999 with two decimals, shown
            // in the "n2" numeric format.
            _spnPrice.Properties.MinValue = 0;
            _spnPrice.Properties.MaxValue = 99999999;
            _spnPrice.Properties.IsFloatValue = true;
            _spnPrice.Properties.Increment = 0.01m;
            _spnPrice.Properties.EditMask = "n2";
            _spnPrice.Properties.DisplayFormat.FormatType = FormatType.Numeric;
            _spnPrice.Properties.DisplayFormat.FormatString = "n2";
            _spnPrice.Properties.EditFormat.FormatType = FormatType.Numeric;
            _spnPrice.Properties.EditFormat.FormatString = "n2";
            _spnPrice.Value = 0;
            _cmbVat = new ComboBoxEdit { Dock = DockStyle.Fill };
            // Only the listed VAT rates can be chosen, since free typing is disabled; 20 is
            // selected by default.
            _cmbVat.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cmbVat.Properties.Items.AddRange(new object[] { "0", "1", "10", "20" });
            _cmbVat.EditValue = "20";

            _chkScale = new CheckEdit { Text = "Tartım ürünü", Dock = DockStyle.Left, Width = 160 };
            _chkActive = new CheckEdit { Text = "Aktif", Dock = DockStyle.Left, Width = 100, Checked = true };

            content.Controls.Add(MakeField("Ürün adı *", _txtName), 0, 0);
            content.Controls.Add(MakeField("Barkod", _txtBarcode), 0, 1);
            content.Controls.Add(MakeField("Ürün kodu", _txtCode), 0, 2);
            content.Controls.Add(MakeField("Grup / kategori *", _cmbGroup), 0, 3);
            content.Controls.Add(MakeField("Satış fiyatı", _spnPrice), 0, 4);
            content.Controls.Add(MakeField("KDV oranı (%)", _cmbVat), 0, 5);
            // The row index is tracked so the options row lands after the Colour/Size rows when
            // they exist: row 6 without variants, row 8 with them.
            var row = 6;
            if (useVariants)
            {
                _txtColor = CreateTextEdit();
                _txtSize = CreateTextEdit();
                content.Controls.Add(MakeField("Renk", _txtColor), 0, row);
                content.Controls.Add(MakeField("Beden", _txtSize), 0, row + 1);
                row += 2;
            }

            var options = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 18, 0, 0),
                BackColor = BgCard
            };
            options.Controls.Add(_chkScale);
            options.Controls.Add(_chkActive);
            content.Controls.Add(options, 0, row);

            // Content is docked Top with an explicit height, so the card's AutoScroll shows a
            // vertical scrollbar when the window is shorter than the fields; horizontal scrolling
            // is switched off.
            content.Height = rowCount * 58;
            card.AutoScroll = true;
            card.HorizontalScroll.Enabled = false;
            card.HorizontalScroll.Visible = false;
            card.Controls.Add(content);

            // With RightToLeft flow the first control added (Save) sits at the far right and
            // Cancel to its left, separated by Cancel's 10-px right margin.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 6, 0, 0),
                BackColor = BgPage
            };
            _btnSave = new SimpleButton
            {
                Text = "Kaydet",
                Size = new Size(120, 40),
                Cursor = Cursors.Hand,
                Appearance =
                {
                    Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                    BackColor = AccentOrange,
                    ForeColor = Color.White,
                    Options = { UseBackColor = true, UseForeColor = true, UseFont = true }
                }
            };
            _btnSave.Click += BtnSave_Click;
            _btnCancel = new SimpleButton
            {
                Text = "Vazgeç",
                Size = new Size(110, 40),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 10, 0),
                Appearance = { Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold), Options = { UseFont = true } }
            };
            _btnCancel.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            footer.Controls.Add(_btnSave);
            footer.Controls.Add(_btnCancel);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(card, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            FormWorkingAreaFit.Attach(this);
            // No AcceptButton is set; Enter is handled in FrmUrunEkle_KeyDown so a SpinEdit can
            // keep it. Escape is handled there too, besides CancelButton.
            AcceptButton = null;
            CancelButton = _btnCancel;
        }

        private static TextEdit CreateTextEdit()
        {
            return new TextEdit { Dock = DockStyle.Fill };
        }

        /// <summary>
        /// Wraps an editor in a panel, with the label at the top and the editor 20 px below it,
        /// anchored left and right.
        /// </summary>
        private static Control MakeField(string label, Control editor)
        {
            var wrap = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgCard,
                Margin = new Padding(0, 0, 0, 4)
            };
            var lbl = new LabelControl
            {
                Text = label,
                Location = new Point(0, 0),
                Appearance =
                {
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = TextMuted,
                    Options = { UseFont = true, UseForeColor = true }
                }
            };
            editor.Location = new Point(0, 20);
            editor.Size = new Size(400, 28);
            editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            wrap.Controls.Add(lbl);
            wrap.Controls.Add(editor);
            // Keeps the editor as wide as the panel, never narrower than 120 px: a 300-px panel
            // gives 300, an 80-px panel still gives 120.
            wrap.Resize += (_, __) =>
            {
                editor.Width = Math.Max(120, wrap.ClientSize.Width);
            };
            return wrap;
        }

        /// <summary>
        /// Binds all groups and preselects the first one's Id; a null or empty list leaves
        /// EditValue null, so saving stops at the group check.
        /// </summary>
        private void LoadGroups()
        {
            var list = _groupSvc.GetAllGroups();
            _cmbGroup.Properties.DataSource = list;
            if (list != null && list.Count > 0)
                _cmbGroup.EditValue = list[0].Id;
        }

        private void FrmUrunEkle_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            // Enter while a SpinEdit has focus is left to the editor; from any other control it
            // runs the same save path as the Save button.
            if (e.KeyCode == Keys.Enter && !(ActiveControl is SpinEdit))
            {
                e.Handled = true;
                BtnSave_Click(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Checks fields in order and stops at the first failure, showing a warning and focusing
        /// the matching editor; only after every check passes does anything reach the database.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            var name = (_txtName.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                XtraMessageBox.Show(this, "Ürün adı zorunludur.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtName.Focus();
                return;
            }

            // The group's Id is read back from EditValue by turning it to a string and parsing it,
            // so a value such as 5 gives 5; null, text that won't parse, 0 or a negative Id are
            // all rejected.
            if (_cmbGroup.EditValue == null || !long.TryParse(Convert.ToString(_cmbGroup.EditValue), out var groupId)
                || groupId <= 0)
            {
                XtraMessageBox.Show(this, "Grup seçimi zorunludur.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _cmbGroup.Focus();
                return;
            }

            var barcode = (_txtBarcode.Text ?? string.Empty).Trim();
            // Barcode uniqueness is checked only when a barcode was entered; an empty barcode
            // skips the lookup and is later stored as null.
            if (barcode.Length > 0 && _productSvc.IsBarcodeInUse(barcode, CreatedProductId))
            {
                XtraMessageBox.Show(this, "Bu barkod zaten başka bir üründe kullanılıyor.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtBarcode.Focus();
                return;
            }

            var price = _spnPrice.Value;
            // The spinner's MinValue already stops negatives; this check still blocks them at save
            // time.
            if (price < 0)
            {
                XtraMessageBox.Show(this, "Satış fiyatı negatif olamaz.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _spnPrice.Focus();
                return;
            }

            // Stays 20 when nothing is selected. A selected value is parsed with the invariant
            // culture, so "10" gives 10; if parsing fails, the out parameter becomes 0.
            var vat = 20m;
            if (_cmbVat.EditValue != null)
                decimal.TryParse(Convert.ToString(_cmbVat.EditValue), NumberStyles.Any, CultureInfo.InvariantCulture, out vat);
            if (vat < 0) vat = 0;

            try
            {
                var code = (_txtCode.Text ?? string.Empty).Trim();
                // The insert runs only while no Id has been stored yet. If an earlier attempt
                // inserted the product but then failed on the variant step, a retry skips the
                // insert and rewrites only the name and variant.
                if (CreatedProductId <= 0)
                CreatedProductId = _productSvc.InsertProduct(
                    name,
                    string.IsNullOrWhiteSpace(barcode) ? null : barcode,
                    groupId,
                    price,
                    vat,
                    _chkActive.Checked,
                    _chkScale.Checked,
                    string.IsNullOrWhiteSpace(code) ? null : code);
                CreatedProductName = name;

                // Runs only when variants are enabled and an Id exists; a variant is written only
                // when colour or size is non-empty.
                if (RetailSectorSettings.Features.UsesColorSizeVariants && CreatedProductId > 0)
                {
                    var color = (_txtColor?.Text ?? string.Empty).Trim();
                    var size = (_txtSize?.Text ?? string.Empty).Trim();
                    if (color.Length > 0 || size.Length > 0)
                    {
                        // Replaces the product's variants with exactly one active row; an empty
                        // colour or size is stored as null.
                        new ProductVariantLocalService().ReplaceForProduct(CreatedProductId, new[]
                        {
                            new LocalProductVariant
                            {
                                ProductId = CreatedProductId,
                                Color = color.Length == 0 ? null : color,
                                Size = size.Length == 0 ? null : size,
                                IsActive = 1
                            }
                        });
                    }
                }
                // DialogResult and Close are reached only if the insert and any variant write
                // finish without throwing.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception keeps the dialog open with its fields intact so the user can
                // correct them and save again.
                XtraMessageBox.Show(this, "Ürün kaydedilemedi: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Disposes the designer container when it is present, then hands over to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets only the base scaling, size, name and title; BuildUi runs afterwards and replaces
        /// the size and the contents.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(480, 560);
            this.Name = "FrmUrunEkle";
            this.Text = "Yeni Ürün";
            this.ResumeLayout(false);
        }
    }
}
