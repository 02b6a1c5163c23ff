/*
 * Shows and saves the receipt printer settings: the chosen Windows printer, a template text, three
 * receipt-printing flags and an output mode. On Load, LoadSettings fills the printer list and the
 * editors from AppSettingsService. The two change handlers are attached only after that, so
 * loading fires neither of them. The output-mode radio group holds "Print", "Preview" or "Design";
 * choosing Design opens the designer and reverts the selection. _lastOutputMode remembers the mode
 * to revert to, and _suppressOutputModeChange mutes the handler during changes made in code. Save
 * writes every key in one batch from the current editor state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public class FrmYaziciAyarlari : XtraForm
    {
        private bool _suppressOutputModeChange;

        /// <summary>
        /// One settings service instance is used both for reading in LoadSettings and for writing
        /// in btnSave_Click.
        /// </summary>
        private readonly AppSettingsService _settings = new AppSettingsService();
        /// <summary>
        /// Starts as "Print" and is replaced in LoadSettings; it is the value RestoreLastOutputMode
        /// reverts the radio group to after Design is chosen.
        /// </summary>
        private string _lastOutputMode = "Print";

        public FrmYaziciAyarlari()
        {
            InitializeComponent();
            FormWorkingAreaFit.Attach(this);
        }

        private void FrmYaziciAyarlari_Load(object sender, EventArgs e)
        {
            LoadSettings();
            // Attached after LoadSettings, so setting Checked while loading does not run this
            // lambda; that is why LoadSettings also sets chkAskBeforePrint.Enabled itself.
            chkPrintReceipt.CheckedChanged += (s, ev) =>
            {
                chkAskBeforePrint.Enabled = chkPrintReceipt.Checked;
            };
            rdoOutputMode.SelectedIndexChanged += RdoOutputMode_SelectedIndexChanged;
        }

        private void LoadSettings()
        {
            cboPrinter.Properties.Items.Clear();
            // The empty first entry lets the user select no printer; saving it stores an empty
            // string.
            cboPrinter.Properties.Items.Add("");
            // Lists the names of the printers installed on this machine, after the empty entry, in
            // the order the system returns them.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cboPrinter.Properties.Items.Add(printer);
            }

            // The two printer keys are read with the indexer and no ContainsKey check, so this
            // expects GetAllEffective to supply them; a missing key makes the dictionary indexer
            // throw KeyNotFoundException.
            IReadOnlyDictionary<string, string> values = _settings.GetAllEffective();
            cboPrinter.EditValue = values["InvoicePrinterName"];
            txtTemplate.Text = values["InvoiceTemplate"];
            // The three flags are read through GetBool with a default of false and are later saved
            // as the strings "true" or "false".
            chkPrintReceipt.Checked = _settings.GetBool("PrintInfoReceiptEnabled", false);
            chkAskBeforePrint.Checked = _settings.GetBool("AskBeforePrintReceipt", false);
            // Asking before printing only applies when receipt printing is on, so its enabled
            // state follows chkPrintReceipt here and in the CheckedChanged handler.
            chkAskBeforePrint.Enabled = chkPrintReceipt.Checked;
            chkPrintCreditReceipt.Checked = _settings.GetBool("PrintCreditInfoReceiptEnabled", false);
            // A missing key falls back to "Print", and NormalizeOutputMode turns any stored value
            // other than "Preview" (in any case) into "Print", so _lastOutputMode is only ever
            // "Print" or "Preview".
            _lastOutputMode = NormalizeOutputMode(values.ContainsKey("InfoReceiptOutputMode")
                ? values["InfoReceiptOutputMode"]
                : "Print");
            // The flag keeps RdoOutputMode_SelectedIndexChanged from acting on this programmatic
            // change; the handler is also attached only after LoadSettings runs in Load.
            _suppressOutputModeChange = true;
            rdoOutputMode.EditValue = _lastOutputMode;
            _suppressOutputModeChange = false;
        }

        private void RdoOutputMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressOutputModeChange)
            {
                return;
            }

            // Convert.ToString turns a null EditValue into an empty string, which
            // NormalizeOutputMode then maps to "Print".
            string selected = Convert.ToString(rdoOutputMode.EditValue);
            // "Design" is an action, not a stored mode: it opens the designer and then snaps the
            // radio group back to the previous mode, so "Design" is never kept in _lastOutputMode.
            if (string.Equals(selected, "Design", StringComparison.OrdinalIgnoreCase))
            {
                // RestoreLastOutputMode runs only after OpenDesigner returns, so the radio group
                // shows Design until then.
                InfoReceiptPrintService.OpenDesigner(this);
                RestoreLastOutputMode();
                return;
            }

            _lastOutputMode = NormalizeOutputMode(selected);
        }

        /// <summary>
        /// Reverts the radio group to the last real mode with the flag set, so the reverted
        /// selection does not reach the handler again.
        /// </summary>
        private void RestoreLastOutputMode()
        {
            _suppressOutputModeChange = true;
            rdoOutputMode.EditValue = NormalizeOutputMode(_lastOutputMode);
            _suppressOutputModeChange = false;
        }

        /// <summary>
        /// Saves what the editors show now. A disabled chkAskBeforePrint still saves its Checked
        /// state, and the output mode comes from the radio group rather than from _lastOutputMode.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // All keys are written in one SaveMany call. InfoReceiptDesignMode is always written
            // as "0", and the output mode is normalized, so only "Print" or "Preview" is saved.
            _settings.SaveMany(new[]
            {
                new KeyValuePair<string, string>("InvoicePrinterName", Convert.ToString(cboPrinter.EditValue) ?? string.Empty),
                new KeyValuePair<string, string>("InvoiceTemplate", txtTemplate.Text ?? string.Empty),
                new KeyValuePair<string, string>("InfoReceiptDesignMode", "0"),
                new KeyValuePair<string, string>("PrintInfoReceiptEnabled", chkPrintReceipt.Checked ? "true" : "false"),
                new KeyValuePair<string, string>("AskBeforePrintReceipt", chkAskBeforePrint.Checked ? "true" : "false"),
                new KeyValuePair<string, string>("PrintCreditInfoReceiptEnabled", chkPrintCreditReceipt.Checked ? "true" : "false"),
                new KeyValuePair<string, string>("InfoReceiptOutputMode", GetSelectedOutputMode())
            });

            // Shown only after SaveMany returns; if SaveMany throws, no confirmation appears.
            XtraMessageBox.Show(this, "Yazıcı ayarları kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private string GetSelectedOutputMode()
        {
            // Because choosing Design reverts the radio group, this normally reads "Print" or
            // "Preview". Normalizing still maps anything else, for example "Design" or an empty
            // value, to "Print".
            return NormalizeOutputMode(Convert.ToString(rdoOutputMode.EditValue));
        }

        /// <summary>
        /// Only "Preview", compared ignoring case, is kept; null, empty, "Design" or any other text
        /// becomes "Print". For example "preview" gives "Preview" and "Design" gives "Print".
        /// </summary>
        private static string NormalizeOutputMode(string mode)
        {
            if (string.Equals(mode, "Preview", StringComparison.OrdinalIgnoreCase))
            {
                return "Preview";
            }

            return "Print";
        }

        /// <summary>
        /// Closes without saving, so any edits not yet saved with btnSave are dropped.
        /// </summary>
        private void btnKapat_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Works because KeyPreview is true, so the form sees Escape before the focused editor
        /// does.
        /// </summary>
        private void FrmYaziciAyarlari_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Marking the key handled stops the focused editor from also acting on Escape
                // before the form closes.
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// components is never assigned in InitializeComponent, so it stays null and only
        /// base.Dispose does work here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        private PanelControl pnlTop;
        private LabelControl lblTitle;
        private SimpleButton btnKapat;
        private PanelControl pnlMain;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private ComboBoxEdit cboPrinter;
        private MemoEdit txtTemplate;
        private SimpleButton btnSave;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private PanelControl pnlReceiptOptions;
        private CheckEdit chkPrintReceipt;
        private CheckEdit chkAskBeforePrint;
        private CheckEdit chkPrintCreditReceipt;
        private LabelControl lblPrintReceiptHint;
        private RadioGroup rdoOutputMode;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;

        /// <summary>
        /// Each BeginInit and SuspendLayout call near the top is paired with an EndInit or
        /// ResumeLayout call at the end. The layout items stack vertically inside Root at y offsets
        /// 0, 64, 92, 144, 200 and 406. The radio items use the values "Print", "Preview" and
        /// "Design", which are the exact strings the handlers compare against.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlTop = new PanelControl();
            this.lblTitle = new LabelControl();
            this.btnKapat = new SimpleButton();

            this.pnlMain = new PanelControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.cboPrinter = new ComboBoxEdit();
            this.txtTemplate = new MemoEdit();
            this.btnSave = new SimpleButton();

            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
             this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
             this.pnlReceiptOptions = new PanelControl();
             this.chkPrintReceipt = new CheckEdit();
             this.chkAskBeforePrint = new CheckEdit();
             this.chkPrintCreditReceipt = new CheckEdit();
             this.lblPrintReceiptHint = new LabelControl();
             this.rdoOutputMode = new RadioGroup();
             this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
             this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
             this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
             ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).BeginInit();
             this.pnlTop.SuspendLayout();
             ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).BeginInit();
             this.pnlMain.SuspendLayout();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
             this.layoutControl1.SuspendLayout();
             ((System.ComponentModel.ISupportInitialize)(this.cboPrinter.Properties)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.txtTemplate.Properties)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.pnlReceiptOptions)).BeginInit();
             this.pnlReceiptOptions.SuspendLayout();
             ((System.ComponentModel.ISupportInitialize)(this.chkPrintReceipt.Properties)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.chkAskBeforePrint.Properties)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.chkPrintCreditReceipt.Properties)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.rdoOutputMode.Properties)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
             this.SuspendLayout();
            
            // pnlTop
            this.pnlTop.Dock = DockStyle.Top;
            this.pnlTop.Location = new Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new Size(800, 80);
            this.pnlTop.TabIndex = 0;
            this.pnlTop.Padding = new Padding(20);
            this.pnlTop.Appearance.BackColor = Color.White;
            this.pnlTop.Appearance.Options.UseBackColor = true;
            this.pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlTop.Controls.Add(this.lblTitle);
            this.pnlTop.Controls.Add(this.btnKapat);

            // lblTitle
            this.lblTitle.Appearance.Font = new Font("Segoe UI", 20.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.lblTitle.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.Location = new Point(23, 22);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(182, 37);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "Yazıcı Ayarları";

            // btnKapat
            this.btnKapat.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnKapat.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.btnKapat.Appearance.Options.UseFont = true;
            this.btnKapat.Cursor = Cursors.Hand;
            this.btnKapat.Location = new Point(645, 17);
            this.btnKapat.Name = "btnKapat";
            this.btnKapat.Size = new Size(132, 46);
            this.btnKapat.TabIndex = 0;
            this.btnKapat.Text = "Kapat";
            this.btnKapat.Click += new EventHandler(this.btnKapat_Click);

            // pnlMain
            this.pnlMain.Dock = DockStyle.Fill;
            this.pnlMain.Location = new Point(0, 80);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new Size(800, 520);
            this.pnlMain.TabIndex = 1;
            this.pnlMain.Padding = new Padding(20);
            this.pnlMain.Appearance.BackColor = Color.FromArgb(248, 249, 252);
            this.pnlMain.Appearance.Options.UseBackColor = true;
            this.pnlMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlMain.Controls.Add(this.layoutControl1);

             // pnlReceiptOptions
             this.pnlReceiptOptions.BorderStyle = BorderStyles.NoBorder;
             this.pnlReceiptOptions.Controls.Add(this.chkPrintReceipt);
             this.pnlReceiptOptions.Controls.Add(this.chkAskBeforePrint);
             this.pnlReceiptOptions.Controls.Add(this.chkPrintCreditReceipt);
             this.pnlReceiptOptions.Location = new Point(12, 96);
             this.pnlReceiptOptions.Name = "pnlReceiptOptions";
             this.pnlReceiptOptions.Size = new Size(736, 24);
             this.pnlReceiptOptions.TabIndex = 8;

             // chkPrintReceipt
             this.chkPrintReceipt.Location = new Point(0, 0);
             this.chkPrintReceipt.Name = "chkPrintReceipt";
             this.chkPrintReceipt.Size = new Size(120, 24);
             this.chkPrintReceipt.TabIndex = 0;
             this.chkPrintReceipt.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
             this.chkPrintReceipt.Properties.Appearance.Options.UseFont = true;
             this.chkPrintReceipt.Properties.Caption = "Fiş yazdır";

             // chkAskBeforePrint
             this.chkAskBeforePrint.Location = new Point(130, 0);
             this.chkAskBeforePrint.Name = "chkAskBeforePrint";
             this.chkAskBeforePrint.Size = new Size(200, 24);
             this.chkAskBeforePrint.TabIndex = 1;
             this.chkAskBeforePrint.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
             this.chkAskBeforePrint.Properties.Appearance.Options.UseFont = true;
             this.chkAskBeforePrint.Properties.Caption = "Fiş yazdırırken sor";

             // chkPrintCreditReceipt
             this.chkPrintCreditReceipt.Location = new Point(340, 0);
             this.chkPrintCreditReceipt.Name = "chkPrintCreditReceipt";
             this.chkPrintCreditReceipt.Size = new Size(220, 24);
             this.chkPrintCreditReceipt.TabIndex = 2;
             this.chkPrintCreditReceipt.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
             this.chkPrintCreditReceipt.Properties.Appearance.Options.UseFont = true;
             this.chkPrintCreditReceipt.Properties.Caption = "Veresiyede fiş yazdır";

             // lblPrintReceiptHint
             this.lblPrintReceiptHint.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(162)));
             this.lblPrintReceiptHint.Appearance.ForeColor = Color.Gray;
             this.lblPrintReceiptHint.Appearance.Options.UseFont = true;
             this.lblPrintReceiptHint.Appearance.Options.UseForeColor = true;
             this.lblPrintReceiptHint.Appearance.Options.UseTextOptions = true;
             this.lblPrintReceiptHint.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
             this.lblPrintReceiptHint.AutoSizeMode = LabelAutoSizeMode.Vertical;
             this.lblPrintReceiptHint.Location = new Point(12, 124);
             this.lblPrintReceiptHint.Name = "lblPrintReceiptHint";
             this.lblPrintReceiptHint.Size = new Size(736, 34);
             this.lblPrintReceiptHint.StyleController = this.layoutControl1;
             this.lblPrintReceiptHint.TabIndex = 9;
             this.lblPrintReceiptHint.Text = "Fiş yazdır: yazarkasa yoksa satış sonrası bilgi fişi basılır. Veresiyede fiş yazdır: yazarkasa bağlı olsa bile veresiye satış sonrası Windows fiş yazıcısından bilgi fişi basılır. Tasarım yalnızca şablonu düzenler; satışta açılmaz.";

             // rdoOutputMode
             this.rdoOutputMode.Location = new Point(12, 182);
             this.rdoOutputMode.Name = "rdoOutputMode";
             this.rdoOutputMode.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
             this.rdoOutputMode.Properties.Appearance.Options.UseFont = true;
             this.rdoOutputMode.Properties.BorderStyle = BorderStyles.NoBorder;
             this.rdoOutputMode.Properties.Columns = 3;
             this.rdoOutputMode.Properties.Items.AddRange(new RadioGroupItem[] {
                 new RadioGroupItem("Print", "Hemen Yazdır"),
                 new RadioGroupItem("Preview", "Önizle"),
                 new RadioGroupItem("Design", "Tasarım")});
             this.rdoOutputMode.Size = new Size(736, 32);
             this.rdoOutputMode.StyleController = this.layoutControl1;
             this.rdoOutputMode.TabIndex = 10;
             this.rdoOutputMode.EditValue = "Print";

             // layoutControl1
             this.layoutControl1.Controls.Add(this.cboPrinter);
             this.layoutControl1.Controls.Add(this.pnlReceiptOptions);
             this.layoutControl1.Controls.Add(this.lblPrintReceiptHint);
             this.layoutControl1.Controls.Add(this.rdoOutputMode);
             this.layoutControl1.Controls.Add(this.txtTemplate);
             this.layoutControl1.Controls.Add(this.btnSave);
             this.layoutControl1.Dock = DockStyle.Fill;
             this.layoutControl1.Location = new Point(20, 20);
             this.layoutControl1.Name = "layoutControl1";
             this.layoutControl1.Root = this.Root;
             this.layoutControl1.Size = new Size(760, 480);
             this.layoutControl1.TabIndex = 0;
             this.layoutControl1.Text = "layoutControl1";
            
            // cboPrinter
            this.cboPrinter.Location = new Point(12, 32);
            this.cboPrinter.Name = "cboPrinter";
            this.cboPrinter.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            this.cboPrinter.Properties.Appearance.Options.UseFont = true;
            this.cboPrinter.Properties.AutoHeight = false;
            this.cboPrinter.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.cboPrinter.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            this.cboPrinter.Size = new Size(736, 40);
            this.cboPrinter.StyleController = this.layoutControl1;
            this.cboPrinter.TabIndex = 4;

            // txtTemplate
            this.txtTemplate.Location = new Point(12, 238);
            this.txtTemplate.Name = "txtTemplate";
            this.txtTemplate.Properties.Appearance.Font = new Font("Courier New", 11.25F);
            this.txtTemplate.Properties.Appearance.Options.UseFont = true;
            this.txtTemplate.Size = new Size(736, 176);
            this.txtTemplate.StyleController = this.layoutControl1;
            this.txtTemplate.TabIndex = 5;

            // btnSave
            this.btnSave.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            this.btnSave.Appearance.Options.UseFont = true;
            this.btnSave.Cursor = Cursors.Hand;
            this.btnSave.Location = new Point(12, 418);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(736, 50);
            this.btnSave.StyleController = this.layoutControl1;
            this.btnSave.TabIndex = 6;
            this.btnSave.Text = "Yazıcı ayarlarını kaydet";
            this.btnSave.Click += new EventHandler(this.btnSave_Click);

            // Root
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
             this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                 this.layoutControlItem1,
                 this.layoutControlItem5,
                 this.layoutControlItem6,
                 this.layoutControlItem7,
                 this.layoutControlItem2,
             this.layoutControlItem3});
             this.Root.Name = "Root";
             this.Root.Size = new Size(760, 480);
             this.Root.TextVisible = false;

             // layoutControlItem1
             this.layoutControlItem1.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
             this.layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
             this.layoutControlItem1.Control = this.cboPrinter;
             this.layoutControlItem1.Location = new Point(0, 0);
             this.layoutControlItem1.MinSize = new Size(50, 64);
             this.layoutControlItem1.Name = "layoutControlItem1";
             this.layoutControlItem1.Size = new Size(740, 64);
             this.layoutControlItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
             this.layoutControlItem1.Text = "Fiş Yazıcısı (Windows Yazıcı Adı)";
             this.layoutControlItem1.TextLocation = DevExpress.Utils.Locations.Top;
             this.layoutControlItem1.TextSize = new Size(217, 20);

             // layoutControlItem5 — receipt options row
             this.layoutControlItem5.Control = this.pnlReceiptOptions;
             this.layoutControlItem5.Location = new Point(0, 64);
             this.layoutControlItem5.Name = "layoutControlItem5";
             this.layoutControlItem5.Size = new Size(740, 28);
             this.layoutControlItem5.TextSize = new Size(0, 0);
             this.layoutControlItem5.TextVisible = false;

             // layoutControlItem6 — hint text
             this.layoutControlItem6.Control = this.lblPrintReceiptHint;
             this.layoutControlItem6.Location = new Point(0, 92);
             this.layoutControlItem6.Name = "layoutControlItem6";
             this.layoutControlItem6.Size = new Size(740, 52);
             this.layoutControlItem6.TextSize = new Size(0, 0);
             this.layoutControlItem6.TextVisible = false;

             // layoutControlItem7
             this.layoutControlItem7.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
             this.layoutControlItem7.AppearanceItemCaption.Options.UseFont = true;
             this.layoutControlItem7.Control = this.rdoOutputMode;
             this.layoutControlItem7.Location = new Point(0, 144);
             this.layoutControlItem7.MinSize = new Size(50, 56);
             this.layoutControlItem7.Name = "layoutControlItem7";
             this.layoutControlItem7.Size = new Size(740, 56);
             this.layoutControlItem7.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
             this.layoutControlItem7.Text = "Fiş Çıktı Şekli";
             this.layoutControlItem7.TextLocation = DevExpress.Utils.Locations.Top;
             this.layoutControlItem7.TextSize = new Size(217, 20);

             // layoutControlItem2
             this.layoutControlItem2.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
             this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
             this.layoutControlItem2.Control = this.txtTemplate;
             this.layoutControlItem2.Location = new Point(0, 200);
             this.layoutControlItem2.Name = "layoutControlItem2";
             this.layoutControlItem2.Size = new Size(740, 206);
             this.layoutControlItem2.Text = "Fiş Şablonu (ZPL / ESC-POS vb.)";
             this.layoutControlItem2.TextLocation = DevExpress.Utils.Locations.Top;
             this.layoutControlItem2.TextSize = new Size(217, 20);
            
            // layoutControlItem3
            this.layoutControlItem3.Control = this.btnSave;
             this.layoutControlItem3.Location = new Point(0, 406);
             this.layoutControlItem3.MinSize = new Size(80, 54);
             this.layoutControlItem3.Name = "layoutControlItem3";
             this.layoutControlItem3.Size = new Size(740, 54);
             this.layoutControlItem3.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
             this.layoutControlItem3.TextSize = new Size(0, 0);
             this.layoutControlItem3.TextVisible = false;

            // FrmYaziciAyarlari
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.FromArgb(248, 249, 252);
            this.ClientSize = new Size(800, 600);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.pnlTop);
            this.KeyPreview = true;
            this.MinimumSize = new Size(560, 400);
             this.Name = "FrmYaziciAyarlari";
             this.StartPosition = FormStartPosition.CenterScreen;
             this.Text = "Yazıcı Ayarları";
             this.Load += new EventHandler(this.FrmYaziciAyarlari_Load);
             this.KeyDown += new KeyEventHandler(this.FrmYaziciAyarlari_KeyDown);
             ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).EndInit();
             this.pnlTop.ResumeLayout(false);
             this.pnlTop.PerformLayout();
             ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).EndInit();
             this.pnlMain.ResumeLayout(false);
             ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
             this.layoutControl1.ResumeLayout(false);
             ((System.ComponentModel.ISupportInitialize)(this.cboPrinter.Properties)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.txtTemplate.Properties)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.chkAskBeforePrint.Properties)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.chkPrintReceipt.Properties)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.chkPrintCreditReceipt.Properties)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.pnlReceiptOptions)).EndInit();
             this.pnlReceiptOptions.ResumeLayout(false);
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.rdoOutputMode.Properties)).EndInit();
             ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
             this.ResumeLayout(false);
        }
        #endregion
    }
}
