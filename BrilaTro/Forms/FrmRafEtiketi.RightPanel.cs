// ============================================================
//  FrmRafEtiketi.cs
//  --------------------------------------------------------
//  Raf etiketi (shelf label) form.
//
//    Right panel:
//      - Preview GroupControl (top)
//      - Settings Panel height = 372:
//          - Fields Panel (top):
//              - Design ComboBox at X=12, Y=28
//              - "New Design…"         at X=12,  Y=62, W=140
//              - "Edit…"               at X=158, Y=62, W=140
//              - "Save as New…"        at X=304, Y=62, W=148
//              - Printer ComboBox       at X=12, Y=154
//              - "Yatay"               at X=12,  Y=188
//              - "Dikey"               at X=236, Y=188
//              - "Settings" save button at X=12, Y=226
//          - Print bar (bottom, h=102):
//              - "Print"               at X=12,  Y=8,  W=216, H=44
//              - "PDF Olarak Kaydet"   at X=236, Y=8,  W=216, H=44
//              - "Close"               at X=12,  Y=58, W=440, H=36
// ============================================================

using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public sealed partial class FrmRafEtiketi : XtraForm
    {
        /// <summary>
        /// Builds the whole right side of the form and stores the interactive controls in fields
        /// for the other partial files to use. The preview group fills whatever space is left above
        /// the 372-pixel settings panel docked at the bottom. That settings panel is split into a
        /// fields area that fills and scrolls, plus a 102-pixel print bar at its bottom. In each
        /// container the Fill control is added before its edge-docked siblings, because WinForms
        /// docks the last-added control first. In the reverse order the Fill child would take the
        /// whole area and cover the others.
        /// </summary>
        private void BuildRightPreviewAndControlPanel(PanelControl pnlRight)
        {
            // Right preview group
            var grpPreview = new GroupControl
            {
                Text = "Etiket Önizleme",
                Dock = DockStyle.Fill
            };
            grpPreview.AppearanceCaption.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            grpPreview.AppearanceCaption.ForeColor = Color.FromArgb(30, 41, 59);

            var pnlPreviewArea = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder
            };
            // The light background and the 12-pixel padding leave a visible margin around the
            // white picture box. That margin lets the picture edge read as the label boundary.
            pnlPreviewArea.Appearance.BackColor = Color.FromArgb(241, 245, 249);
            pnlPreviewArea.Appearance.Options.UseBackColor = true;
            pnlPreviewArea.Padding = new Padding(12);

            // The picture docks to fill and is added before the navigation bar. So it takes only
            // the height left above the 70-pixel bar.
            _picPreview = new PictureEdit
            {
                Dock = DockStyle.Fill
            };
            // Zoom scales the rendered label to fit the box while keeping its aspect ratio.
            // MiddleCenter then centers it in the spare space on the longer side.
            _picPreview.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            // Turning the menu off removes PictureEdit's built-in context menu, so the preview
            // image cannot be cut, replaced or loaded by the user.
            _picPreview.Properties.ShowMenu = false;
            _picPreview.Properties.Padding = new Padding(0);
            _picPreview.Properties.PictureAlignment = ContentAlignment.MiddleCenter;
            _picPreview.Properties.Appearance.BackColor = Color.White;
            _picPreview.Properties.Appearance.Options.UseBackColor = true;
            _picPreview.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;

            // The preview is re-rendered on resize only when _portraitOrientation is true. In
            // landscape mode a resize only rescales the existing image through Zoom.
            _picPreview.SizeChanged += (s, e) =>
            {
                if (_portraitOrientation)
                    UpdatePreview();
            };

            // Bottom navigation bar
            var pnlNav = new PanelControl
            {
                Dock = DockStyle.Bottom,
                Height = 70,
                BorderStyle = BorderStyles.NoBorder
            };
            pnlNav.Appearance.BackColor = Color.Transparent;
            pnlNav.Appearance.Options.UseBackColor = true;

            // These are the Previous and Next buttons, which step _currentPreviewIndex through
            // _queue one item at a time and do not wrap around at either end.
            _btnPrevPreview = new SimpleButton
            {
                Text = "◄ Önceki",
                Dock = DockStyle.Left,
                Width = 80,
                Cursor = Cursors.Hand
            };
            _btnPrevPreview.Appearance.Font = new Font("Segoe UI", 9f);
            _btnPrevPreview.Click += (s, e) =>
            {
                // The index never goes below 0. At the first item a click does nothing and does
                // not trigger another render.
                if (_currentPreviewIndex > 0)
                {
                    _currentPreviewIndex--;
                    UpdatePreview();
                }
            };

            // The label fills the space between the two 80-pixel buttons, which dock left and
            // right inside pnlTopInfo. Its initial text is "0 / 0".
            _lblPreviewInfo = new LabelControl
            {
                Text = "0 / 0",
                Dock = DockStyle.Fill,
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None
            };
            // Alignment takes effect only because UseTextOptions is set below. AutoSizeMode None
            // keeps the label at its docked size, so the text centers across the strip.
            _lblPreviewInfo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblPreviewInfo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblPreviewInfo.Appearance.Font = new Font("Segoe UI Semibold", 9f);
            _lblPreviewInfo.Appearance.Options.UseFont = true;
            _lblPreviewInfo.Appearance.Options.UseTextOptions = true;

            _btnNextPreview = new SimpleButton
            {
                Text = "Sonraki ►",
                Dock = DockStyle.Right,
                Width = 80,
                Cursor = Cursors.Hand
            };
            _btnNextPreview.Appearance.Font = new Font("Segoe UI", 9f);
            _btnNextPreview.Click += (s, e) =>
            {
                // Upper bound is the last queue index. With three items, index 2 is the last step.
                // With an empty queue Count - 1 is -1, so index 0 fails the test and the click
                // does nothing.
                if (_currentPreviewIndex < (_queue.Count - 1))
                {
                    _currentPreviewIndex++;
                    UpdatePreview();
                }
            };

            // The full-screen button fills pnlBottomActions. That panel sits below the 32-pixel
            // info strip inside the 70-pixel bar, so the button gets 70 - 32 - 4 - 6 = 28 pixels
            // of height after padding.
            _btnFullPreview = new SimpleButton
            {
                Text = "🔍 Tam Ekran Önizle",
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand
            };
            _btnFullPreview.Appearance.Font = new Font("Segoe UI Semibold", 9.5f);
            _btnFullPreview.Appearance.BackColor = Color.FromArgb(239, 246, 255); // Very light blue
            _btnFullPreview.Appearance.ForeColor = Color.FromArgb(29, 78, 216); // Modern blue text
            _btnFullPreview.Appearance.Options.UseBackColor = true;
            _btnFullPreview.Appearance.Options.UseForeColor = true;
            _btnFullPreview.Click += (s, e) => OnFullScreenPreview();

            // The top strip holds the counter and both navigation buttons. Its 32-pixel height
            // plus pnlBottomActions' fill together make up the 70-pixel nav bar.
            var pnlTopInfo = new PanelControl
            {
                Dock = DockStyle.Top,
                Height = 32,
                BorderStyle = BorderStyles.NoBorder,
                Padding = new Padding(8, 4, 8, 0)
            };
            pnlTopInfo.Appearance.BackColor = Color.Transparent;
            pnlTopInfo.Appearance.Options.UseBackColor = true;
            // The Fill label is added first, so the left and right buttons added after it are
            // docked first and the label gets the middle.
            pnlTopInfo.Controls.Add(_lblPreviewInfo);
            pnlTopInfo.Controls.Add(_btnPrevPreview);
            pnlTopInfo.Controls.Add(_btnNextPreview);

            var pnlBottomActions = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder,
                Padding = new Padding(8, 4, 8, 6)
            };
            pnlBottomActions.Appearance.BackColor = Color.Transparent;
            pnlBottomActions.Appearance.Options.UseBackColor = true;
            
            // Sadece Tam Ekran Önizle butonu burada ortalanır
            pnlBottomActions.Controls.Add(_btnFullPreview);

            // pnlBottomActions fills and is added before pnlTopInfo, so the top strip claims its
            // 32 pixels first.
            pnlNav.Controls.Add(pnlBottomActions); // Fill
            pnlNav.Controls.Add(pnlTopInfo);       // Top

            // The picture is added before the bottom-docked nav bar, so the bar is laid out first
            // and the picture fills what remains.
            pnlPreviewArea.Controls.Add(_picPreview);
            pnlPreviewArea.Controls.Add(pnlNav);

            grpPreview.Controls.Add(pnlPreviewArea);

            // Right settings panel
            _pnlSettings = new PanelControl
            {
                Dock = DockStyle.Bottom,
                Height = 372,
                BorderStyle = BorderStyles.NoBorder
            };
            _pnlSettings.Appearance.BackColor = Color.White;
            _pnlSettings.Appearance.Options.UseBackColor = true;
            // With no padding, the inner fields panel and print bar dock flush against the
            // settings panel edges.
            _pnlSettings.Padding = Padding.Empty;

            // Inner scrollable panel for the fields
            _lblDesign = new LabelControl
            {
                Text = "Şablon Tasarımı:",
                Location = new Point(12, 8)
            };
            _lblDesign.Appearance.Font = new Font("Segoe UI Semibold", 9.5f);
            _lblDesign.Appearance.ForeColor = Color.FromArgb(51, 65, 85);

            // The design combo lists label template files. Choosing one drives _currentDesign, the
            // delete-button state and the preview.
            _cboDesign = new ComboBoxEdit
            {
                Location = new Point(12, 28),
                Size = new Size(440, 28)
            };
            // DisableTextEditor stops typing in the box. _cboDesign can only take one of its
            // listed items.
            _cboDesign.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboDesign.Properties.Appearance.Font = new Font("Segoe UI", 9.5f);

            // Each selection change maps the chosen file name to a design type. Matching is
            // ordinal and ignores case, so "yatayraf.FRX" still maps to YatayRaf. Raf_Etiketi.frx,
            // BK-2052.frx and any other name, including a null result from
            // GetCurrentDesignFileName, all end up as Horizontal100x38.
            _cboDesign.SelectedIndexChanged += (s, e) =>
            {
                // string.Equals is the static overload. A null file name is compared without an
                // exception and just fails each test, falling through to the default.
                string file = GetCurrentDesignFileName();
                if (string.Equals(file, "YatayRaf.frx", StringComparison.OrdinalIgnoreCase))
                    _currentDesign = ShelfLabelDesignType.YatayRaf;
                else if (string.Equals(file, "DikeyRaf.frx", StringComparison.OrdinalIgnoreCase))
                    _currentDesign = ShelfLabelDesignType.DikeyRaf;
                else if (string.Equals(file, "Raf_Etiketi.frx", StringComparison.OrdinalIgnoreCase))
                    _currentDesign = ShelfLabelDesignType.Horizontal100x38;
                else if (string.Equals(file, "BK-2052.frx", StringComparison.OrdinalIgnoreCase))
                    _currentDesign = ShelfLabelDesignType.Horizontal100x38;
                else
                    _currentDesign = ShelfLabelDesignType.Horizontal100x38;

                // _currentDesign is assigned before these two calls, so both of them see the newly
                // selected design.
                UpdateDeleteButtonState();
                UpdatePreview();
            };

            // Row 1: New Design… (140)  Edit… (140)  Save as New… (148)
            _btnNewDesign = new SimpleButton
            {
                Text = "+ Yeni Tasarım",
                Location = new Point(12, 62),
                Size = new Size(140, 30),
                Cursor = Cursors.Hand
            };
            _btnNewDesign.Appearance.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            _btnNewDesign.Appearance.BackColor = Color.FromArgb(239, 246, 255);
            _btnNewDesign.Appearance.ForeColor = Color.FromArgb(29, 78, 216);
            _btnNewDesign.Appearance.Options.UseBackColor = true;
            _btnNewDesign.Appearance.Options.UseForeColor = true;
            _btnNewDesign.Appearance.Options.UseFont = true;
            // Word wrap lets a caption break onto a second line inside the 30-pixel height if it
            // does not fit the button width. It only applies because UseTextOptions is enabled on
            // the next line.
            _btnNewDesign.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnNewDesign.Appearance.Options.UseTextOptions = true;
            _btnNewDesign.ToolTip = "FastReport Designer ile yeni bir raf etiketi şablonu oluşturun";
            // Each design button only forwards its click to a handler method, so the dialog and
            // file logic live outside this layout code.
            _btnNewDesign.Click += (s, e) => OnNewDesign();

            _btnEditDesign = new SimpleButton
            {
                Text = "✏️ Düzenle",
                Location = new Point(158, 62),
                Size = new Size(140, 30),
                Cursor = Cursors.Hand
            };
            _btnEditDesign.Appearance.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            _btnEditDesign.Appearance.BackColor = Color.FromArgb(254, 243, 199);
            _btnEditDesign.Appearance.ForeColor = Color.FromArgb(180, 83, 9);
            _btnEditDesign.Appearance.Options.UseBackColor = true;
            _btnEditDesign.Appearance.Options.UseForeColor = true;
            _btnEditDesign.Appearance.Options.UseFont = true;
            _btnEditDesign.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnEditDesign.Appearance.Options.UseTextOptions = true;
            _btnEditDesign.ToolTip = "Seçili şablonu FastReport Designer ile açıp düzenleyin";
            _btnEditDesign.Click += (s, e) => OnEditDesign();

            _btnSaveAsNewDesign = new SimpleButton
            {
                Text = "💾 Farklı Kaydet",
                Location = new Point(304, 62),
                Size = new Size(148, 30),
                Cursor = Cursors.Hand
            };
            _btnSaveAsNewDesign.Appearance.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            _btnSaveAsNewDesign.Appearance.BackColor = Color.FromArgb(241, 245, 249);
            _btnSaveAsNewDesign.Appearance.ForeColor = Color.FromArgb(51, 65, 85);
            _btnSaveAsNewDesign.Appearance.Options.UseBackColor = true;
            _btnSaveAsNewDesign.Appearance.Options.UseForeColor = true;
            _btnSaveAsNewDesign.Appearance.Options.UseFont = true;
            _btnSaveAsNewDesign.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnSaveAsNewDesign.Appearance.Options.UseTextOptions = true;
            _btnSaveAsNewDesign.ToolTip = "Seçili şablonu yeni bir adla 'raporlar' klasörüne kaydedin";
            _btnSaveAsNewDesign.Click += (s, e) => OnSaveAsNewDesign();

            // Row 2: Add Design (216)  Delete Design (216)
            _btnAddDesign = new SimpleButton
            {
                Text = "📂 Tasarım Ekle...",
                Location = new Point(12, 98),
                Size = new Size(216, 30),
                Cursor = Cursors.Hand
            };
            _btnAddDesign.Appearance.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            _btnAddDesign.Appearance.BackColor = Color.FromArgb(240, 253, 244);
            _btnAddDesign.Appearance.ForeColor = Color.FromArgb(21, 128, 61);
            _btnAddDesign.Appearance.Options.UseBackColor = true;
            _btnAddDesign.Appearance.Options.UseForeColor = true;
            _btnAddDesign.Appearance.Options.UseFont = true;
            _btnAddDesign.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnAddDesign.Appearance.Options.UseTextOptions = true;
            _btnAddDesign.ToolTip = "Bilgisayarınızdan bir .frx dosyasını 'raporlar' klasörüne kopyalayın";
            _btnAddDesign.Click += (s, e) => OnAddDesign();

            // The delete button's enabled state is refreshed by UpdateDeleteButtonState on every
            // design selection change, wired above.
            _btnDeleteDesign = new SimpleButton
            {
                Text = "🗑️ Tasarımı Sil",
                Location = new Point(236, 98),
                Size = new Size(216, 30),
                Cursor = Cursors.Hand
            };
            _btnDeleteDesign.Appearance.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            _btnDeleteDesign.Appearance.BackColor = Color.FromArgb(254, 242, 242);
            _btnDeleteDesign.Appearance.ForeColor = Color.FromArgb(185, 28, 28);
            _btnDeleteDesign.Appearance.Options.UseBackColor = true;
            _btnDeleteDesign.Appearance.Options.UseForeColor = true;
            _btnDeleteDesign.Appearance.Options.UseFont = true;
            _btnDeleteDesign.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnDeleteDesign.Appearance.Options.UseTextOptions = true;
            _btnDeleteDesign.ToolTip = "Seçili özel şablonu silin (Varsayılan şablonlar silinemez)";
            _btnDeleteDesign.Click += (s, e) => OnDeleteDesign();

            _lblPrinter = new LabelControl
            {
                Text = "Yazıcı:",
                Location = new Point(12, 134)
            };
            _lblPrinter.Appearance.Font = new Font("Segoe UI Semibold", 9.5f);
            _lblPrinter.Appearance.ForeColor = Color.FromArgb(51, 65, 85);

            // The printer combo has the same disabled text editor as the design combo, so only
            // listed entries can be selected.
            _cboPrinter = new ComboBoxEdit
            {
                Location = new Point(12, 154),
                Size = new Size(440, 28)
            };
            _cboPrinter.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboPrinter.Properties.Appearance.Font = new Font("Segoe UI", 9.5f);

            // The two orientation buttons pass false for horizontal and true for vertical to
            // SetPortraitOrientation. That same portrait flag decides whether a preview resize
            // triggers a re-render.
            _btnOrientHorizontal = new SimpleButton
            {
                Text = "Yatay",
                Location = new Point(12, 188),
                Size = new Size(216, 32),
                Cursor = Cursors.Hand
            };
            _btnOrientHorizontal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnOrientHorizontal.Appearance.Options.UseTextOptions = true;
            _btnOrientHorizontal.Click += (s, e) => SetPortraitOrientation(false);

            _btnOrientVertical = new SimpleButton
            {
                Text = "Dikey",
                Location = new Point(236, 188),
                Size = new Size(216, 32),
                Cursor = Cursors.Hand
            };
            _btnOrientVertical.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnOrientVertical.Appearance.Options.UseTextOptions = true;
            _btnOrientVertical.Click += (s, e) => SetPortraitOrientation(true);

            // The save button ends at Y = 226 + 32 = 258. That fits inside the 270-pixel fields
            // area, so no scrollbar is needed at the initial size.
            _btnSaveSettings = new SimpleButton
            {
                Text = "Ayarları Kaydet",
                Location = new Point(12, 226),
                Size = new Size(440, 32),
                Cursor = Cursors.Hand
            };
            // Leaving the default skin would let it paint over the custom background colour.
            // Switching this button to the flat style lets its green Appearance.BackColor show.
            _btnSaveSettings.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnSaveSettings.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            _btnSaveSettings.Appearance.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            _btnSaveSettings.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            _btnSaveSettings.Appearance.ForeColor = Color.White;
            _btnSaveSettings.Appearance.Options.UseBackColor = true;
            _btnSaveSettings.Appearance.Options.UseForeColor = true;
            _btnSaveSettings.Appearance.Options.UseFont = true;
            _btnSaveSettings.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnSaveSettings.Appearance.Options.UseTextOptions = true;
            // Hovered and pressed states use progressively darker greens, so the button still
            // gives visible feedback after the skin is turned off.
            _btnSaveSettings.AppearanceHovered.BackColor = Color.FromArgb(5, 150, 105);
            _btnSaveSettings.AppearanceHovered.ForeColor = Color.White;
            _btnSaveSettings.AppearanceHovered.Options.UseBackColor = true;
            _btnSaveSettings.AppearanceHovered.Options.UseForeColor = true;
            _btnSaveSettings.AppearancePressed.BackColor = Color.FromArgb(4, 120, 87);
            _btnSaveSettings.AppearancePressed.ForeColor = Color.White;
            _btnSaveSettings.AppearancePressed.Options.UseBackColor = true;
            _btnSaveSettings.AppearancePressed.Options.UseForeColor = true;
            _btnSaveSettings.Click += (s, e) => SaveShelfLabelSettings();
            // This call is placed after both orientation buttons and the save button are created,
            // so every button it may touch already exists.
            ApplyOrientationButtonStyles();

            // AutoScroll adds scrollbars if the fields panel becomes shorter than its controls,
            // for example below 258 pixels. In that case the layout scrolls rather than clipping.
            _pnlFields = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.White
            };

            // The fields panel gets all controls in the same order as their rows: design picker,
            // two button rows, printer, orientation and save.
            _pnlFields.Controls.Add(_lblDesign);
            _pnlFields.Controls.Add(_cboDesign);
            _pnlFields.Controls.Add(_btnNewDesign);
            _pnlFields.Controls.Add(_btnEditDesign);
            _pnlFields.Controls.Add(_btnSaveAsNewDesign);
            _pnlFields.Controls.Add(_btnAddDesign);
            _pnlFields.Controls.Add(_btnDeleteDesign);
            _pnlFields.Controls.Add(_lblPrinter);
            _pnlFields.Controls.Add(_cboPrinter);
            _pnlFields.Controls.Add(_btnOrientHorizontal);
            _pnlFields.Controls.Add(_btnOrientVertical);
            _pnlFields.Controls.Add(_btnSaveSettings);

            // Print bar (bottom)
            _pnlPrintBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 102,
                BackColor = Color.White
            };

            // The print and PDF buttons sit side by side in the two 216-pixel columns. They end at
            // Y = 8 + 44 = 52.
            _btnPrint = new SimpleButton
            {
                Text = "Yazdır",
                Location = new Point(12, 8),
                Size = new Size(216, 44),
                Cursor = Cursors.Hand
            };
            _btnPrint.Appearance.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            _btnPrint.Appearance.BackColor = Color.FromArgb(37, 99, 235);
            _btnPrint.Appearance.ForeColor = Color.White;
            _btnPrint.Appearance.Options.UseBackColor = true;
            _btnPrint.Appearance.Options.UseForeColor = true;
            _btnPrint.Appearance.Options.UseFont = true;
            _btnPrint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnPrint.Appearance.Options.UseTextOptions = true;
            _btnPrint.Click += (s, e) => OnPrint();

            _btnExportPdf = new SimpleButton
            {
                Text = "PDF Olarak Kaydet",
                Location = new Point(236, 8),
                Size = new Size(216, 44),
                Cursor = Cursors.Hand
            };
            // The PDF button turns off the default look-and-feel for the same reason as the save
            // button, so its dark slate colours are actually painted.
            _btnExportPdf.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnExportPdf.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            _btnExportPdf.Appearance.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            _btnExportPdf.Appearance.BackColor = Color.FromArgb(48, 59, 75);
            _btnExportPdf.Appearance.ForeColor = Color.White;
            _btnExportPdf.Appearance.Options.UseBackColor = true;
            _btnExportPdf.Appearance.Options.UseForeColor = true;
            _btnExportPdf.Appearance.Options.UseFont = true;
            _btnExportPdf.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnExportPdf.Appearance.Options.UseTextOptions = true;
            _btnExportPdf.AppearanceHovered.BackColor = Color.FromArgb(36, 45, 58);
            _btnExportPdf.AppearanceHovered.ForeColor = Color.White;
            _btnExportPdf.AppearanceHovered.Options.UseBackColor = true;
            _btnExportPdf.AppearanceHovered.Options.UseForeColor = true;
            _btnExportPdf.AppearancePressed.BackColor = Color.FromArgb(27, 34, 44);
            _btnExportPdf.AppearancePressed.ForeColor = Color.White;
            _btnExportPdf.AppearancePressed.Options.UseBackColor = true;
            _btnExportPdf.AppearancePressed.Options.UseForeColor = true;
            _btnExportPdf.Click += (s, e) => OnExportPdf();

            // The close button starts at Y=58, leaving a 6-pixel gap below the 52-pixel print row.
            // It ends at 94, which keeps an 8-pixel margin inside the 102-pixel bar.
            _btnClose = new SimpleButton
            {
                Text = "Kapat",
                Location = new Point(12, 58),
                Size = new Size(440, 36),
                Cursor = Cursors.Hand
            };
            _btnClose.Appearance.Font = new Font("Segoe UI", 9.5f);
            _btnClose.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _btnClose.Appearance.Options.UseTextOptions = true;
            _btnClose.Click += (s, e) => Close();

            _pnlPrintBar.Controls.Add(_btnPrint);
            _pnlPrintBar.Controls.Add(_btnExportPdf);
            _pnlPrintBar.Controls.Add(_btnClose);

            // Both the fields panel and the print bar re-run LayoutRightPanelControls whenever
            // their size changes. So the control positions set above are only the starting layout.
            _pnlFields.SizeChanged += (s, e) => LayoutRightPanelControls();
            _pnlPrintBar.SizeChanged += (s, e) => LayoutRightPanelControls();

            // Fields are added before the print bar, so the bottom-docked bar is placed first and
            // the fields panel fills the remaining 270 pixels.
            _pnlSettings.Controls.Add(_pnlFields);
            _pnlSettings.Controls.Add(_pnlPrintBar);

            // The preview group fills and is added before the bottom-docked settings panel. So the
            // preview gets all the height above the 372-pixel settings area.
            pnlRight.Controls.Add(grpPreview);
            pnlRight.Controls.Add(_pnlSettings);
            // One explicit layout pass runs once everything is attached. It does not wait for the
            // first SizeChanged event, which only fires when a size actually changes.
            LayoutRightPanelControls();
        }
    }
}
