using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using BrilaTro.Controls;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public sealed class FrmTeraziBarkodTanimlari : XtraForm
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        private TableLayoutPanel _root;
        private PanelControl _leftCard, _rightCard;

        private TextEdit _txtBrand;
        private ListBoxControl _lstBrands;
        private TextEdit _txtExampleBarcode;
        private ComboBoxEdit _cmbBarcodeType;
        private TextEdit _txtStartCode;
        private SpinEdit _spnProductStart, _spnProductLength, _spnValueStart, _spnValueLength;
        private ComboBoxEdit _cmbValueType;
        private TextEdit _txtDivisor;
        private CheckEdit _chkCheckDigit, _chkActive;

        private SimpleButton _btnNew, _btnParse, _btnSave, _btnDelete;
        private ScaleLabelPreviewControl _labelPreview;
        private LabelControl _lblResult, _lblBreakdown;

        private long _editingId;
        private bool _loadingUi;
        private bool _singleColumn;
        private Timer _scanTimer, _revealTimer;
        private List<ScaleBarcodeDefinition> _brands = new List<ScaleBarcodeDefinition>();

        public FrmTeraziBarkodTanimlari()
        {
            Text = "Terazi Barkod Tanımları";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(560, 400);
            Size = new Size(1240, 720);
            BuildUi();
            FormWorkingAreaFit.Attach(this);
            // Brands load before the defaults are applied so the active checkbox default can see
            // whether any brand exists.
            Load += (s, e) => { LoadBrands(0); ApplyDefaultsToUi(); UpdateResponsiveLayout(); };
            Resize += (s, e) => UpdateResponsiveLayout();
            // The timers are disposed on close so a tick cannot touch the preview after the form
            // is gone.
            FormClosed += (s, e) =>
            {
                _scanTimer?.Dispose();
                _revealTimer?.Dispose();
            };
        }

        private void BuildUi()
        {
            Font inputFont = new Font("Segoe UI", 10F, FontStyle.Regular);
            Font smallFont = new Font("Segoe UI", 9F, FontStyle.Regular);
            Color captionColor = Color.FromArgb(96, 102, 114);

            SuspendLayout();

            _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(14), Margin = new Padding(0) };
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(_root);

            // ---------------- sol kart ----------------
            _leftCard = new PanelControl { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 7, 0) };
            _leftCard.Appearance.BackColor = Color.FromArgb(250, 251, 253);
            _leftCard.Appearance.Options.UseBackColor = true;
            _leftCard.BorderStyle = BorderStyles.Simple;
            _root.Controls.Add(_leftCard, 0, 0);

            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16), Margin = new Padding(0), AutoScroll = true };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            _leftCard.Controls.Add(panel);

            int row = 0;
            AddRow(panel, ref row, NewTitle("Terazi Barkod Ayarları"), span: 2);
            AddRow(panel, ref row, NewCaption("Terazi Markası", smallFont, captionColor), span: 2);
            _txtBrand = NewText(inputFont);
            AddRow(panel, ref row, _txtBrand, span: 2);

            AddRow(panel, ref row, NewCaption("Kayıtlı Terazi Markaları", smallFont, captionColor), span: 2);
            _lstBrands = new ListBoxControl { Dock = DockStyle.Fill, MinimumSize = new Size(0, 96), Font = inputFont };
            _lstBrands.Appearance.Font = inputFont;
            _lstBrands.Appearance.Options.UseFont = true;
            _lstBrands.SelectedIndexChanged += (s, e) => OnBrandSelected();
            AddRow(panel, ref row, _lstBrands, span: 2, height: 84);

            AddRow(panel, ref row, NewTitle("Barkod Ayarları"), span: 2);
            AddRow(panel, ref row, NewCaption("Örnek Barkod", smallFont, captionColor), span: 2);
            _txtExampleBarcode = NewText(inputFont);
            // 13 is the EAN-13 length, the only barcode type offered.
            _txtExampleBarcode.Properties.MaxLength = 13;
            AddRow(panel, ref row, _txtExampleBarcode, span: 2);

            AddFieldPair(panel, ref row, "Barkod Tipi", out _cmbBarcodeType, "Başlangıç Kodu", out _txtStartCode, inputFont, smallFont, captionColor);
            _cmbBarcodeType.Properties.Items.Add("EAN-13");
            _cmbBarcodeType.SelectedIndex = 0;
            _txtStartCode.Properties.MaxLength = 6;

            AddSpinPair(panel, ref row, "Ürün Kodu Başlangıcı", out _spnProductStart, "Ürün Kodu Uzunluğu", out _spnProductLength, inputFont, smallFont, captionColor);
            AddSpinPair(panel, ref row, "Ağırlık/Tutar Başlangıcı", out _spnValueStart, "Ağırlık/Tutar Uzunluğu", out _spnValueLength, inputFont, smallFont, captionColor);

            AddFieldPair(panel, ref row, "Değer Türü", out _cmbValueType, "Bölen", out _txtDivisor, inputFont, smallFont, captionColor);
            _cmbValueType.Properties.Items.Add("Ağırlık");
            _cmbValueType.Properties.Items.Add("Tutar");
            _cmbValueType.SelectedIndex = 0;
            _txtDivisor.Properties.NullText = "1000 / 100 / özel";

            _chkCheckDigit = NewCheck("Kontrol Hanesi (EAN-13 son hane) doğrulansın", inputFont);
            _chkCheckDigit.Checked = true;
            AddRow(panel, ref row, _chkCheckDigit, span: 2, height: 26);

            _chkActive = NewCheck("Aktif Terazi Markası (satış ekranında kullanılır)", inputFont);
            AddRow(panel, ref row, _chkActive, span: 2, height: 26);

            // RowCount is taken from the number of styles added, since every helper adds one style
            // for each row it fills.
            panel.RowCount = panel.RowStyles.Count;

            // alt buton şeridi – sol kartın altında sabit
            var buttonBar = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                ColumnCount = 4,
                RowCount = 1,
                Height = 58,
                Padding = new Padding(13, 8, 13, 10),
                Margin = new Padding(0)
            };
            for (int i = 0; i < 4; i++)
            {
                buttonBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }
            buttonBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _btnNew = NewButton("Yeni Marka", Color.FromArgb(71, 85, 105));
            _btnParse = NewButton("Ayrıştır", Color.FromArgb(37, 99, 235));
            _btnSave = NewButton("Kaydet", Color.FromArgb(22, 163, 74));
            _btnDelete = NewButton("Sil", Color.FromArgb(185, 28, 28));

            _btnNew.Click += (s, e) => NewBrand();
            _btnParse.Click += (s, e) => ParseAndPreview();
            _btnSave.Click += (s, e) => SaveBrand();
            _btnDelete.Click += (s, e) => DeleteBrand();

            buttonBar.Controls.Add(_btnNew, 0, 0);
            buttonBar.Controls.Add(_btnParse, 1, 0);
            buttonBar.Controls.Add(_btnSave, 2, 0);
            buttonBar.Controls.Add(_btnDelete, 3, 0);
            _leftCard.Controls.Add(buttonBar);

            // ---------------- sağ önizleme kartı ----------------
            _rightCard = new PanelControl { Dock = DockStyle.Fill, Margin = new Padding(7, 0, 0, 0) };
            _rightCard.Appearance.BackColor = Color.FromArgb(243, 245, 248);
            _rightCard.Appearance.Options.UseBackColor = true;
            _rightCard.BorderStyle = BorderStyles.Simple;
            _root.Controls.Add(_rightCard, 1, 0);

            var host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(16),
                Margin = new Padding(0)
            };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowCount = 4;
            _rightCard.Controls.Add(host);

            var previewTitle = NewTitle("Terazi Etiketi Önizlemesi");
            previewTitle.Margin = new Padding(0, 0, 0, 8);
            host.Controls.Add(previewTitle, 0, 0);

            _labelPreview = new ScaleLabelPreviewControl { Dock = DockStyle.Fill, Margin = new Padding(0) };
            host.Controls.Add(_labelPreview, 0, 1);

            _lblBreakdown = new LabelControl
            {
                Text = "Ayrıştırma için örnek barkod girip Ayrıştır'a basın.",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 12, 0, 0)
            };
            _lblBreakdown.Appearance.Font = smallFont;
            _lblBreakdown.Appearance.ForeColor = captionColor;
            _lblBreakdown.Appearance.Options.UseFont = true;
            _lblBreakdown.Appearance.Options.UseForeColor = true;
            _lblBreakdown.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            host.Controls.Add(_lblBreakdown, 0, 2);

            _lblResult = new LabelControl
            {
                Text = string.Empty,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 0)
            };
            _lblResult.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            _lblResult.Appearance.Options.UseFont = true;
            _lblResult.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            host.Controls.Add(_lblResult, 0, 3);

            ResumeLayout(false);
        }

        private static LabelControl NewTitle(string text)
        {
            var l = new LabelControl { Text = text, AutoSizeMode = LabelAutoSizeMode.None, Margin = new Padding(0, 6, 0, 6) };
            l.Appearance.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            l.Appearance.Options.UseFont = true;
            l.Size = new Size(10, 26);
            l.Dock = DockStyle.Fill;
            return l;
        }

        private static LabelControl NewCaption(string text, Font font, Color color)
        {
            return new LabelControl
            {
                Text = text,
                AutoSize = true,
                Font = font,
                ForeColor = color,
                Margin = new Padding(0, 8, 0, 3)
            };
        }

        private static CheckEdit NewCheck(string text, Font font)
        {
            var c = new CheckEdit
            {
                Text = text,
                Dock = DockStyle.Fill,
                Font = font,
                Margin = new Padding(0, 2, 0, 2)
            };
            c.Properties.AutoHeight = false;
            c.Properties.Appearance.Font = font;
            c.Properties.Appearance.Options.UseFont = true;
            c.Properties.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            c.Properties.Appearance.Options.UseTextOptions = true;
            c.Size = new Size(10, 22);
            return c;
        }

        private static TextEdit NewText(Font font)
        {
            var t = new TextEdit
            {
                Dock = DockStyle.Fill,
                Font = font,
                Margin = new Padding(0)
            };
            t.Properties.AutoHeight = false;
            t.Properties.Appearance.Font = font;
            t.Properties.Appearance.Options.UseFont = true;
            t.Size = new Size(10, 30);
            return t;
        }

        private static SpinEdit NewSpin(Font font)
        {
            var s = new SpinEdit
            {
                Dock = DockStyle.Fill,
                Font = font,
                Margin = new Padding(0)
            };
            s.Properties.AutoHeight = false;
            s.Properties.Appearance.Font = font;
            s.Properties.Appearance.Options.UseFont = true;
            s.Properties.Mask.EditMask = "0";
            s.Properties.Mask.UseMaskAsDisplayFormat = true;
            s.Properties.MinValue = 1;
            s.Properties.MaxValue = 13;
            s.Properties.Increment = 1;
            s.Size = new Size(10, 30);
            return s;
        }

        private static SimpleButton NewButton(string text, Color accent)
        {
            var b = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand,
                Margin = new Padding(3, 0, 3, 0),
                MinimumSize = new Size(0, 36)
            };
            b.Appearance.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            b.Appearance.ForeColor = Color.White;
            b.Appearance.BackColor = accent;
            b.Appearance.Options.UseFont = true;
            b.Appearance.Options.UseForeColor = true;
            b.Appearance.Options.UseBackColor = true;
            b.AppearanceHovered.BackColor = ControlPaint.Light(accent, 0.18F);
            b.AppearanceHovered.Options.UseBackColor = true;
            b.AppearancePressed.BackColor = ControlPaint.Dark(accent, 0.12F);
            b.AppearancePressed.Options.UseBackColor = true;
            return b;
        }

        private static void AddRow(TableLayoutPanel panel, ref int row, Control control, int span, int height = 0)
        {
            panel.RowStyles.Add(new RowStyle(height > 0 ? SizeType.Absolute : SizeType.AutoSize, height));
            panel.Controls.Add(control, 0, row);
            panel.SetColumnSpan(control, span);
            row++;
        }

        private void AddFieldPair(TableLayoutPanel panel, ref int row, string cap1, out ComboBoxEdit combo, string cap2, out TextEdit text, Font font, Font fontSmall, Color captionColor)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var l1 = NewCaption(cap1, fontSmall, captionColor);
            var l2 = NewCaption(cap2, fontSmall, captionColor);
            l2.Margin = new Padding(10, 8, 0, 3);
            panel.Controls.Add(l1, 0, row);
            panel.Controls.Add(l2, 1, row);
            row++;

            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            combo = new ComboBoxEdit { Dock = DockStyle.Fill, Font = font, Margin = new Padding(0, 0, 5, 0) };
            combo.Properties.AutoHeight = false;
            combo.Properties.Appearance.Font = font;
            combo.Properties.Appearance.Options.UseFont = true;
            combo.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            combo.Size = new Size(10, 30);
            text = NewText(font);
            text.Margin = new Padding(5, 0, 0, 0);
            panel.Controls.Add(combo, 0, row);
            panel.Controls.Add(text, 1, row);
            row++;
        }

        private void AddSpinPair(TableLayoutPanel panel, ref int row, string cap1, out SpinEdit spin1, string cap2, out SpinEdit spin2, Font font, Font fontSmall, Color captionColor)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var l1 = NewCaption(cap1, fontSmall, captionColor);
            var l2 = NewCaption(cap2, fontSmall, captionColor);
            l2.Margin = new Padding(10, 8, 0, 3);
            panel.Controls.Add(l1, 0, row);
            panel.Controls.Add(l2, 1, row);
            row++;

            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            spin1 = NewSpin(font);
            spin1.Margin = new Padding(0, 0, 5, 0);
            spin2 = NewSpin(font);
            spin2.Margin = new Padding(5, 0, 0, 0);
            panel.Controls.Add(spin1, 0, row);
            panel.Controls.Add(spin2, 1, row);
            row++;
        }

        // ---------------- responsive ----------------

        private void UpdateResponsiveLayout()
        {
            // Resize can fire before BuildUi has created the cards, so the method returns early
            // until they exist.
            if (_root == null || _leftCard == null || _rightCard == null)
            {
                return;
            }

            // The layout is rebuilt only when the 980-pixel width threshold is crossed, not on
            // every resize event.
            bool singleColumn = ClientSize.Width < 980;
            if (singleColumn == _singleColumn)
            {
                return;
            }
            _singleColumn = singleColumn;

            _root.SuspendLayout();
            try
            {
                // The cards are removed before the grid is reshaped and added back at their new
                // cells, so the column and row counts can change freely.
                _root.Controls.Remove(_leftCard);
                _root.Controls.Remove(_rightCard);

                if (singleColumn)
                {
                    _root.ColumnCount = 1;
                    _root.RowCount = 2;
                    _root.ColumnStyles.Clear();
                    _root.RowStyles.Clear();
                    _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                    _root.RowStyles.Add(new RowStyle(SizeType.Percent, 52F));
                    _root.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
                    _leftCard.Margin = new Padding(0, 0, 0, 7);
                    _rightCard.Margin = new Padding(0, 7, 0, 0);
                    _root.Controls.Add(_leftCard, 0, 0);
                    _root.Controls.Add(_rightCard, 0, 1);
                }
                else
                {
                    _root.ColumnCount = 2;
                    _root.RowCount = 1;
                    _root.ColumnStyles.Clear();
                    _root.RowStyles.Clear();
                    _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
                    _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
                    _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    _leftCard.Margin = new Padding(0, 0, 7, 0);
                    _rightCard.Margin = new Padding(7, 0, 0, 0);
                    _root.Controls.Add(_leftCard, 0, 0);
                    _root.Controls.Add(_rightCard, 1, 0);
                }
            }
            finally
            {
                _root.ResumeLayout(true);
            }
        }

        // ---------------- veri işlemleri ----------------

        private void LoadBrands(long selectId)
        {
            // While the list is rebuilt, OnBrandSelected is suppressed so clearing and refilling
            // items does not overwrite what is in the editors.
            _loadingUi = true;
            try
            {
                _brands = ScaleBarcodeDefinitionStore.GetAll();
                _lstBrands.Items.Clear();
                int selectIndex = -1;
                for (int i = 0; i < _brands.Count; i++)
                {
                    var b = _brands[i];
                    _lstBrands.Items.Add(b.BrandName + (b.IsActive ? "   ● Aktif" : ""));
                    // selectId zero selects nothing, because the list index stays -1 unless a
                    // loaded record has that id.
                    if (b.Id == selectId)
                    {
                        selectIndex = i;
                    }
                }
                _lstBrands.SelectedIndex = selectIndex;
            }
            catch (Exception ex)
            {
                ShowResult("Markalar yüklenemedi: " + ex.Message, false);
            }
            finally
            {
                _loadingUi = false;
            }
        }

        private void OnBrandSelected()
        {
            // Ignores selection changes made by code while _loadingUi is set.
            if (_loadingUi)
            {
                return;
            }
            int i = _lstBrands.SelectedIndex;
            // The list rows and _brands share the same order, so the list index is used directly
            // as the index into _brands.
            if (i < 0 || i >= _brands.Count)
            {
                return;
            }
            LoadDefinitionToUi(_brands[i]);
        }

        private void LoadDefinitionToUi(ScaleBarcodeDefinition def)
        {
            _editingId = def.Id;
            _txtBrand.Text = def.BrandName ?? "";
            _cmbBarcodeType.EditValue = string.IsNullOrWhiteSpace(def.BarcodeType) ? "EAN-13" : def.BarcodeType;
            _txtStartCode.Text = def.StartCode ?? "";
            // Stored positions are clamped to 1..13 because the spin editors reject values outside
            // that range.
            _spnProductStart.Value = ClampPosition(def.ProductCodeStart);
            _spnProductLength.Value = ClampPosition(def.ProductCodeLength);
            _spnValueStart.Value = ClampPosition(def.ValueStart);
            _spnValueLength.Value = ClampPosition(def.ValueLength);
            _cmbValueType.EditValue = ScaleBarcodeValueTypes.Display(def.ValueType);
            // Written with the Turkish culture so it reads back through the divisor parser: 1000
            // shows as "1000" and 0.5 as "0,5".
            _txtDivisor.Text = def.Divisor.ToString("0.###", Tr);
            _chkCheckDigit.Checked = def.CheckDigitEnabled;
            _chkActive.Checked = def.IsActive;
            _txtExampleBarcode.Text = def.ExampleBarcode ?? string.Empty;

            ShowResult(def.IsActive ? "Aktif marka yüklendi: " + def.BrandName : "Marka yüklendi: " + def.BrandName, true);
        }

        private static int ClampPosition(int v)
        {
            return Math.Max(1, Math.Min(13, v));
        }

        private void ApplyDefaultsToUi()
        {
            _editingId = 0;
            _txtBrand.Text = string.Empty;
            _cmbBarcodeType.SelectedIndex = 0;
            // Defaults describe a weight barcode: prefix 29, product code at digits 3 to 7, weight
            // at digits 8 to 12 in grams (divisor 1000), and digit 13 as the check digit.
            _txtStartCode.Text = "29";
            _spnProductStart.Value = 3;
            _spnProductLength.Value = 5;
            _spnValueStart.Value = 8;
            _spnValueLength.Value = 5;
            _cmbValueType.SelectedIndex = 0; // Ağırlık
            _txtDivisor.Text = "1000";
            _chkCheckDigit.Checked = true;
            // The first brand saved is marked active by default; once brands exist, new ones start
            // inactive.
            _chkActive.Checked = _brands.Count == 0;
            _txtExampleBarcode.Text = "2901001002001";

            _labelPreview.DisplayProductName = "—";
            _labelPreview.WeightKg = 0;
            _labelPreview.PricePerKg = 0;
            _labelPreview.TotalAmount = 0;
            _labelPreview.BarcodeText = _txtExampleBarcode.Text;
            _labelPreview.LabelDateText = DateTime.Now.ToString("dd.MM.yyyy", Inv);
            _labelPreview.RefreshPreview();
        }

        private void NewBrand()
        {
            // Clearing the selection first keeps the old record's id from staying in the editors'
            // state; ApplyDefaultsToUi then resets _editingId to zero.
            _lstBrands.SelectedIndex = -1;
            ApplyDefaultsToUi();
            // New brands start inactive even if the list is empty, overriding the default set just
            // above.
            _chkActive.Checked = false;
            ShowResult("Yeni marka için bilgileri girip Kaydet'e basın.", true);
            _txtBrand.Focus();
        }

        /// <summary>
        /// Builds a definition from the editors and returns null with a message in error on the
        /// first failed rule; the divisor is set only after every other check passes.
        /// </summary>
        private ScaleBarcodeDefinition ReadDefinitionFromUi(out string error)
        {
            error = null;
            var def = new ScaleBarcodeDefinition
            {
                Id = _editingId,
                BrandName = (_txtBrand.Text ?? "").Trim(),
                BarcodeType = Convert.ToString(_cmbBarcodeType.EditValue) ?? "EAN-13",
                StartCode = (_txtStartCode.Text ?? "").Trim(),
                ProductCodeStart = (int)_spnProductStart.Value,
                ProductCodeLength = (int)_spnProductLength.Value,
                ValueStart = (int)_spnValueStart.Value,
                ValueLength = (int)_spnValueLength.Value,
                ValueType = ScaleBarcodeValueTypes.FromDisplay(Convert.ToString(_cmbValueType.EditValue)),
                CheckDigitEnabled = _chkCheckDigit.Checked,
                IsActive = _chkActive.Checked,
                ExampleBarcode = (_txtExampleBarcode.Text ?? "").Trim()
            };

            if (def.BrandName.Length == 0)
            {
                error = "Terazi markası girin.";
                return null;
            }
            if (def.StartCode.Length == 0)
            {
                error = "Başlangıç kodu girin (ör. 29).";
                return null;
            }
            // Only ASCII digits 0 to 9 are accepted, so Unicode digits that char.IsDigit would let
            // through are refused as well.
            foreach (char c in def.StartCode)
            {
                if (c < '0' || c > '9')
                {
                    error = "Başlangıç kodu yalnızca rakam içermelidir.";
                    return null;
                }
            }

            // Positions are 1-based and the field must end by digit 13 of an EAN-13; with start 3
            // and length 5 the field covers digits 3 to 7, and start 10 with length 5 would reach
            // digit 14 and is rejected.
            if (def.ProductCodeStart + def.ProductCodeLength - 1 > 13)
            {
                error = "Ürün kodu alanı barkod sınırını (13) aşıyor.";
                return null;
            }
            // The value field obeys the same 13-digit bound; overlap with the product field is not
            // checked.
            if (def.ValueStart + def.ValueLength - 1 > 13)
            {
                error = "Ağırlık/Tutar alanı barkod sınırını (13) aşıyor.";
                return null;
            }

            string divText = (_txtDivisor.Text ?? "").Trim();
            // A divisor written only with dot thousands groups, such as "1.000" or "10.000", has
            // its dots removed so it reads as 1000 or 10000; a lone group like "1.5" does not
            // match and keeps its dot as a decimal point.
            if (System.Text.RegularExpressions.Regex.IsMatch(divText, @"^\d{1,3}(\.\d{3})+$"))
            {
                divText = divText.Replace(".", "");
            }
            else
            {
                // Any other input has commas turned into dots so the invariant parse accepts a
                // Turkish decimal comma: "2,5" becomes 2.5.
                divText = divText.Replace(',', '.');
            }
            decimal div;
            // The divisor must be strictly positive; zero, negatives, empty text and unparsable
            // text all fail here, so a saved definition never carries a divisor that cannot be
            // divided by.
            if (!decimal.TryParse(divText, NumberStyles.Number, Inv, out div) || div <= 0)
            {
                error = "Bölen geçersiz. 1000, 100 veya özel bir değer girin.";
                return null;
            }
            def.Divisor = div;
            return def;
        }

        private void SaveBrand()
        {
            string error;
            ScaleBarcodeDefinition def = ReadDefinitionFromUi(out error);
            if (def == null)
            {
                ShowResult(error, false);
                XtraMessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Store.Save is expected to return the record's id, the new one for an insert, and
                // it becomes the id being edited so a second Save updates instead of inserting
                // again.
                bool wasNew = def.Id <= 0;
                long id = ScaleBarcodeDefinitionStore.Save(def);
                _editingId = id;
                // The list is reloaded because saving an active brand can change which other rows
                // show the active mark.
                LoadBrands(id);
                var reloaded = _brands.Find(b => b.Id == id);
                if (reloaded != null)
                {
                    // The flag stays up while the reloaded record is written back so any selection
                    // event raised meanwhile does not load the form a second time.
                    _loadingUi = true;
                    try
                    {
                        LoadDefinitionToUi(reloaded);
                    }
                    finally
                    {
                        _loadingUi = false;
                    }
                }
                ShowResult((wasNew ? "Kaydedildi: " : "Güncellendi: ") + def.BrandName + (def.IsActive ? " (Aktif)" : ""), true);
            }
            catch (Exception ex)
            {
                ShowResult("Kaydedilemedi: " + ex.Message, false);
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void DeleteBrand()
        {
            int i = _lstBrands.SelectedIndex;
            // An unsaved record (id zero or less) cannot be deleted, and the index check keeps the
            // list and _brands from being read out of step.
            if (i < 0 || i >= _brands.Count || _brands[i].Id <= 0)
            {
                XtraMessageBox.Show(this, "Silmek için kayıtlı bir marka seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var def = _brands[i];
            var answer = XtraMessageBox.Show(this, "'" + def.BrandName + "' markası ve barkod ayarları silinecek. Devam edilsin mi?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return;
            }
            try
            {
                ScaleBarcodeDefinitionStore.Delete(def.Id);
                // After a delete nothing is selected and the form goes back to new-brand defaults,
                // so the deleted id cannot be saved again by accident.
                LoadBrands(0);
                ApplyDefaultsToUi();
                ShowResult("Silindi: " + def.BrandName, true);
            }
            catch (Exception ex)
            {
                ShowResult("Silinemedi: " + ex.Message, false);
            }
        }

        private void ParseAndPreview()
        {
            string error;
            ScaleBarcodeDefinition def = ReadDefinitionFromUi(out error);
            if (def == null)
            {
                ShowResult(error, false);
                return;
            }

            string barcode = (_txtExampleBarcode.Text ?? "").Trim();
            ScaleBarcodeResult parsed;
            if (!ScaleBrandBarcodeParser.TryParse(def, barcode, out parsed))
            {
                _labelPreview.BarcodeText = barcode;
                _labelPreview.RefreshPreview();
                // parsed may be null on failure, so a generic message is used when it carries no
                // error text.
                ShowResult(parsed != null && !string.IsNullOrWhiteSpace(parsed.ErrorMessage) ? parsed.ErrorMessage : "Barkod ayrıştırılamadı.", false);
                string detail = "Ayrıştırma başarısız. Format: " + def.BrandName +
                                " | Başlangıç: " + def.StartCode +
                                " | Ürün: " + def.ProductCodeStart + "+" + def.ProductCodeLength +
                                " | Değer: " + def.ValueStart + "+" + def.ValueLength;
                _lblBreakdown.Text = detail;
                return;
            }

            // Ürün bulma sırası: tarifteki ürün kodu → tam barkod (EAN / ürün barkodu).
            // Bazı teraziler ürün kodu yerine tam EAN üretir; o durumda da ürünle eşleşmeli.
            LocalProduct product = ScaleBarcodeDefinitionStore.FindProductByScaleCode(new[] { parsed.BrandProductCode, parsed.ProductBarcode });
            if (product == null)
            {
                ShowResult("Ürün bulunamadı. Ürün kodu: " + parsed.BrandProductCode, false);
                _lblBreakdown.Text = BreakdownText(def, parsed, null);
                return;
            }
            if (!product.IsScaleProduct)
            {
                ShowResult("Ürün tartılı ürün olarak tanımlanmamış: " + product.Name, false);
                _lblBreakdown.Text = BreakdownText(def, parsed, product);
                return;
            }
            // A zero or negative unit price stops the preview, since a price barcode would divide
            // by it and a weight barcode would give a zero total.
            if (product.Price <= 0)
            {
                ShowResult("Ürün fiyatı sıfır/geçersiz. İşlem yapılmadı: " + product.Name, false);
                _lblBreakdown.Text = BreakdownText(def, parsed, product);
                return;
            }

            // Hesap (önce tutar/ağırlık, sonra KG fiyatı):
            //  - Fiyat barkodunda tutar esas; miktar = tutar / KG fiyatı.
            //  - Ağırlık barkodunda ağırlık esas; tutar = ağırlık × KG fiyatı.
            decimal weightKg;
            decimal totalAmount;
            if (parsed.IsPriceBarcode)
            {
                totalAmount = parsed.PriceAmount;
                // Quantity is rounded to three places, grams: 12.50 TL at 25.00 TL per kg gives
                // 0.500 kg.
                weightKg = product.Price > 0 ? decimal.Round(totalAmount / product.Price, 3, MidpointRounding.AwayFromZero) : 0;
            }
            else
            {
                weightKg = parsed.WeightKg;
                // Total is rounded to two places, away from zero at the midpoint: 0.755 kg at
                // 19.90 per kg is 15.0245, shown as 15.02.
                totalAmount = decimal.Round(weightKg * product.Price, 2, MidpointRounding.AwayFromZero);
            }

            _labelPreview.DisplayProductName = product.Name ?? "—";
            _labelPreview.LabelDateText = DateTime.Now.ToString("dd.MM.yyyy", Inv);
            _labelPreview.WeightKg = weightKg;
            _labelPreview.PricePerKg = product.Price;
            _labelPreview.TotalAmount = totalAmount;
            _labelPreview.BarcodeText = barcode;

            // Adım adım ayrıştırma detayını ekranda göster.
            _lblBreakdown.Text = BreakdownText(def, parsed, product);

            ShowResult(parsed.IsPriceBarcode
                    ? "Tutar barkodu ayrıştırıldı. Tutar esas alındı; miktar kg fiyatından hesaplandı."
                    : "Ağırlık barkodu ayrıştırıldı.",
                true);

            PlayParseAnimation();
        }

        // Adım adım: hangi alan, nasıl değere çevrildi.
        private string BreakdownText(ScaleBarcodeDefinition def, ScaleBarcodeResult parsed, LocalProduct product)
        {
            // The label follows the definition's value type and not the parsed result, so the two
            // lines always match the type chosen in the form.
            string kind = def.IsPriceType ? "Tutar" : "Ağırlık";
            var lines = new List<string>();
            lines.Add("Başlangıç: " + def.StartCode + "   |   Ürün Kodu: " + parsed.BrandProductCode + "   |   " + kind + " Alanı: " + parsed.ValuePart + "   |   Bölen: " + def.Divisor.ToString("0.###", Inv));
            lines.Add(def.IsPriceType
                ? "Hesaplanan Tutar: " + parsed.PriceAmount.ToString("0.00", Tr) + " TL"
                : "Hesaplanan Ağırlık: " + parsed.WeightKg.ToString("0.000", Tr) + " KG");
            if (product != null)
            {
                lines.Add("Ürün: " + product.Name + "   |   KG Fiyatı: " + product.Price.ToString("0.00", Tr) + " TL   |   Tartılı: " + (product.IsScaleProduct ? "Evet" : "Hayır"));
            }
            return string.Join(Environment.NewLine, lines);
        }

        private void ShowResult(string message, bool success)
        {
            if (_lblResult == null)
            {
                return;
            }
            _lblResult.Text = message ?? "";
            _lblResult.Appearance.ForeColor = success ? Color.FromArgb(21, 128, 61) : Color.FromArgb(185, 28, 28);
            _lblResult.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Any running animation is stopped and disposed first, so repeated Parse clicks never
        /// leave two timers drawing the preview at once.
        /// </summary>
        private void PlayParseAnimation()
        {
            _scanTimer?.Stop();
            _scanTimer?.Dispose();
            _revealTimer?.Stop();
            _revealTimer?.Dispose();
            int scanStep = 0;
            _labelPreview.ScanProgress = 0;
            _labelPreview.RevealOffsetY = 10;
            _labelPreview.RefreshPreview();
            // About 60 frames per second; 14 ticks take roughly 0.22 s for the scan sweep from 0
            // to 1.
            _scanTimer = new Timer { Interval = 16 };
            _scanTimer.Tick += (s, e) =>
            {
                scanStep++;
                _labelPreview.ScanProgress = scanStep / 14f;
                if (scanStep >= 14)
                {
                    _scanTimer.Stop();
                    // -1 hides the scan line once the sweep ends, then the reveal animation
                    // starts.
                    _labelPreview.ScanProgress = -1f;
                    StartRevealAnimation();
                }
                _labelPreview.RefreshPreview();
            };
            _scanTimer.Start();
        }

        private void StartRevealAnimation()
        {
            _revealTimer?.Stop();
            int step = 0;
            _revealTimer = new Timer { Interval = 16 };
            _revealTimer.Tick += (s, e) =>
            {
                step++;
                float linear = step / 8f;
                // Ease-out curve: at step 4 linear is 0.5 and eased 0.75, so the offset falls from
                // 10 to 2.5 pixels and slows near the end.
                float eased = 1f - (1f - linear) * (1f - linear);
                _labelPreview.RevealOffsetY = 10f * (1f - eased);
                if (step >= 8)
                {
                    _revealTimer.Stop();
                    // Set exactly to zero at the end so float rounding leaves no leftover offset.
                    _labelPreview.RevealOffsetY = 0;
                }
                _labelPreview.RefreshPreview();
            };
            _revealTimer.Start();
        }
    }
}
