using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace BrilaTro.Forms
{
    partial class FrmTeraziAyarlari
    {
        private System.ComponentModel.IContainer components = null;

        private PanelControl pnlTop;
        private LabelControl lblTitle;
        private SimpleButton btnKapat;

        private PanelControl pnlMain;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private CheckEdit chkScaleEnabled;
        private ComboBoxEdit cboScaleBrand;
        private ComboBoxEdit txtScalePort;
        private TextEdit txtScaleBaud;
        private TextEdit txtScaleTimeout;
        private SimpleButton btnSave;
        private SimpleButton btnTest;
        private MemoEdit txtTestResult;

        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemBrand;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemTest;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemResult;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlTop = new DevExpress.XtraEditors.PanelControl();
            lblTitle = new DevExpress.XtraEditors.LabelControl();
            btnKapat = new DevExpress.XtraEditors.SimpleButton();
            pnlMain = new DevExpress.XtraEditors.PanelControl();
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            chkScaleEnabled = new DevExpress.XtraEditors.CheckEdit();
            cboScaleBrand = new DevExpress.XtraEditors.ComboBoxEdit();
            txtScalePort = new DevExpress.XtraEditors.ComboBoxEdit();
            txtScaleBaud = new DevExpress.XtraEditors.TextEdit();
            txtScaleTimeout = new DevExpress.XtraEditors.TextEdit();
            btnSave = new DevExpress.XtraEditors.SimpleButton();
            btnTest = new DevExpress.XtraEditors.SimpleButton();
            txtTestResult = new DevExpress.XtraEditors.MemoEdit();
            Root = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemBrand = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemTest = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemResult = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)pnlTop).BeginInit();
            pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMain).BeginInit();
            pnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chkScaleEnabled.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboScaleBrand.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtScalePort.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtScaleBaud.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtScaleTimeout.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemBrand).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem4).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTest).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemResult).BeginInit();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            pnlTop.Appearance.BackColor = Color.White;
            pnlTop.Appearance.Options.UseBackColor = true;
            pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(btnKapat);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Padding = new Padding(20);
            pnlTop.Size = new Size(800, 80);
            pnlTop.TabIndex = 0;
            // 
            // lblTitle
            // 
            lblTitle.Appearance.Font = new Font("Segoe UI", 20.25F, FontStyle.Bold, GraphicsUnit.Point, 162);
            lblTitle.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.Location = new Point(23, 22);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(189, 37);
            lblTitle.TabIndex = 1;
            lblTitle.Text = "Terazi Ayarları";
            // 
            // btnKapat
            // 
            btnKapat.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnKapat.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, 162);
            btnKapat.Appearance.Options.UseFont = true;
            btnKapat.Cursor = Cursors.Hand;
            btnKapat.Location = new Point(645, 17);
            btnKapat.Name = "btnKapat";
            btnKapat.Size = new Size(132, 46);
            btnKapat.TabIndex = 0;
            btnKapat.Text = "Kapat";
            btnKapat.Click += btnKapat_Click;
            // 
            // pnlMain
            // 
            pnlMain.Appearance.BackColor = Color.FromArgb(248, 249, 252);
            pnlMain.Appearance.Options.UseBackColor = true;
            pnlMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlMain.Controls.Add(layoutControl1);
            pnlMain.Dock = DockStyle.Fill;
            pnlMain.Location = new Point(0, 80);
            pnlMain.Name = "pnlMain";
            pnlMain.Padding = new Padding(20);
            pnlMain.Size = new Size(800, 520);
            pnlMain.TabIndex = 1;
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(chkScaleEnabled);
            layoutControl1.Controls.Add(cboScaleBrand);
            layoutControl1.Controls.Add(txtScalePort);
            layoutControl1.Controls.Add(txtScaleBaud);
            layoutControl1.Controls.Add(txtScaleTimeout);
            layoutControl1.Controls.Add(btnSave);
            layoutControl1.Controls.Add(btnTest);
            layoutControl1.Controls.Add(txtTestResult);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(20, 20);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(760, 480);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = "layoutControl1";
            // 
            // chkScaleEnabled
            // 
            chkScaleEnabled.Location = new Point(12, 12);
            chkScaleEnabled.Name = "chkScaleEnabled";
            chkScaleEnabled.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            chkScaleEnabled.Properties.Appearance.Options.UseFont = true;
            chkScaleEnabled.Properties.Caption = "Terazi etkin";
            chkScaleEnabled.Size = new Size(736, 24);
            chkScaleEnabled.StyleController = layoutControl1;
            chkScaleEnabled.TabIndex = 4;
            // 
            // cboScaleBrand
            // 
            cboScaleBrand.Location = new Point(117, 40);
            cboScaleBrand.Name = "cboScaleBrand";
            cboScaleBrand.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            cboScaleBrand.Properties.Appearance.Options.UseFont = true;
            cboScaleBrand.Properties.AutoHeight = false;
            cboScaleBrand.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cboScaleBrand.Properties.Items.AddRange(new object[] { "Serial Terazi", "I SCALE", "SELES" });
            cboScaleBrand.Size = new Size(631, 40);
            cboScaleBrand.StyleController = layoutControl1;
            cboScaleBrand.TabIndex = 5;
            cboScaleBrand.SelectedIndexChanged += cboScaleBrand_SelectedIndexChanged;
            // 
            // txtScalePort
            // 
            txtScalePort.Location = new Point(117, 84);
            txtScalePort.Name = "txtScalePort";
            txtScalePort.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtScalePort.Properties.Appearance.Options.UseFont = true;
            txtScalePort.Properties.AutoHeight = false;
            txtScalePort.Size = new Size(631, 40);
            txtScalePort.StyleController = layoutControl1;
            txtScalePort.TabIndex = 6;
            // 
            // txtScaleBaud
            // 
            txtScaleBaud.Location = new Point(117, 128);
            txtScaleBaud.Name = "txtScaleBaud";
            txtScaleBaud.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtScaleBaud.Properties.Appearance.Options.UseFont = true;
            txtScaleBaud.Properties.AutoHeight = false;
            txtScaleBaud.Size = new Size(631, 40);
            txtScaleBaud.StyleController = layoutControl1;
            txtScaleBaud.TabIndex = 7;
            // 
            // txtScaleTimeout
            // 
            txtScaleTimeout.Location = new Point(117, 172);
            txtScaleTimeout.Name = "txtScaleTimeout";
            txtScaleTimeout.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtScaleTimeout.Properties.Appearance.Options.UseFont = true;
            txtScaleTimeout.Properties.AutoHeight = false;
            txtScaleTimeout.Size = new Size(631, 40);
            txtScaleTimeout.StyleController = layoutControl1;
            txtScaleTimeout.TabIndex = 8;
            // 
            // btnSave
            // 
            btnSave.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            btnSave.Appearance.Options.UseFont = true;
            btnSave.Cursor = Cursors.Hand;
            btnSave.Location = new Point(12, 216);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(736, 46);
            btnSave.StyleController = layoutControl1;
            btnSave.TabIndex = 9;
            btnSave.Text = "Terazi ayarlarını kaydet";
            btnSave.Click += btnSave_Click;
            // 
            // btnTest
            // 
            btnTest.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            btnTest.Appearance.Options.UseFont = true;
            btnTest.Cursor = Cursors.Hand;
            btnTest.Location = new Point(12, 266);
            btnTest.Name = "btnTest";
            btnTest.Size = new Size(736, 42);
            btnTest.StyleController = layoutControl1;
            btnTest.TabIndex = 10;
            btnTest.Text = "Teraziyi Test Et (Tartım Oku)";
            btnTest.Click += btnTest_Click;
            // 
            // txtTestResult
            // 
            txtTestResult.Location = new Point(12, 312);
            txtTestResult.Name = "txtTestResult";
            txtTestResult.Properties.Appearance.Font = new Font("Segoe UI", 9.75F);
            txtTestResult.Properties.Appearance.Options.UseFont = true;
            txtTestResult.Properties.ReadOnly = true;
            txtTestResult.Size = new Size(736, 156);
            txtTestResult.StyleController = layoutControl1;
            txtTestResult.TabIndex = 11;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.False;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem1, layoutControlItemBrand, layoutControlItem2, layoutControlItem3, layoutControlItem4, layoutControlItem5, layoutControlItemTest, layoutControlItemResult });
            Root.Name = "Root";
            Root.Size = new Size(760, 480);
            Root.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = chkScaleEnabled;
            layoutControlItem1.Location = new Point(0, 0);
            layoutControlItem1.Name = "layoutControlItem1";
            layoutControlItem1.Size = new Size(740, 28);
            layoutControlItem1.TextSize = new Size(0, 0);
            layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItemBrand
            // 
            layoutControlItemBrand.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            layoutControlItemBrand.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItemBrand.Control = cboScaleBrand;
            layoutControlItemBrand.Location = new Point(0, 28);
            layoutControlItemBrand.MinSize = new Size(155, 44);
            layoutControlItemBrand.Name = "layoutControlItemBrand";
            layoutControlItemBrand.Size = new Size(740, 44);
            layoutControlItemBrand.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItemBrand.Text = "Terazi Markası";
            layoutControlItemBrand.TextSize = new Size(93, 20);
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem2.Control = txtScalePort;
            layoutControlItem2.Location = new Point(0, 72);
            layoutControlItem2.MinSize = new Size(155, 44);
            layoutControlItem2.Name = "layoutControlItem2";
            layoutControlItem2.Size = new Size(740, 44);
            layoutControlItem2.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItem2.Text = "Seri Port (COM)";
            layoutControlItem2.TextSize = new Size(93, 20);
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem3.Control = txtScaleBaud;
            layoutControlItem3.Location = new Point(0, 116);
            layoutControlItem3.MinSize = new Size(155, 44);
            layoutControlItem3.Name = "layoutControlItem3";
            layoutControlItem3.Size = new Size(740, 44);
            layoutControlItem3.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItem3.Text = "Baud";
            layoutControlItem3.TextSize = new Size(93, 20);
            // 
            // layoutControlItem4
            // 
            layoutControlItem4.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            layoutControlItem4.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem4.Control = txtScaleTimeout;
            layoutControlItem4.Location = new Point(0, 160);
            layoutControlItem4.MinSize = new Size(155, 44);
            layoutControlItem4.Name = "layoutControlItem4";
            layoutControlItem4.Size = new Size(740, 44);
            layoutControlItem4.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItem4.Text = "Timeout (ms)";
            layoutControlItem4.TextSize = new Size(93, 20);
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = btnSave;
            layoutControlItem5.Location = new Point(0, 204);
            layoutControlItem5.MinSize = new Size(80, 50);
            layoutControlItem5.Name = "layoutControlItem5";
            layoutControlItem5.Size = new Size(740, 50);
            layoutControlItem5.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItem5.TextSize = new Size(0, 0);
            layoutControlItem5.TextVisible = false;
            // 
            // layoutControlItemTest
            // 
            layoutControlItemTest.Control = btnTest;
            layoutControlItemTest.Location = new Point(0, 254);
            layoutControlItemTest.MinSize = new Size(80, 46);
            layoutControlItemTest.Name = "layoutControlItemTest";
            layoutControlItemTest.Size = new Size(740, 46);
            layoutControlItemTest.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItemTest.TextSize = new Size(0, 0);
            layoutControlItemTest.TextVisible = false;
            // 
            // layoutControlItemResult
            // 
            layoutControlItemResult.Control = txtTestResult;
            layoutControlItemResult.Location = new Point(0, 300);
            layoutControlItemResult.MinSize = new Size(80, 100);
            layoutControlItemResult.Name = "layoutControlItemResult";
            layoutControlItemResult.Size = new Size(740, 160);
            layoutControlItemResult.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItemResult.TextSize = new Size(0, 0);
            layoutControlItemResult.TextVisible = false;
            // 
            // FrmTeraziAyarlari
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(248, 249, 252);
            ClientSize = new Size(800, 600);
            Controls.Add(pnlMain);
            Controls.Add(pnlTop);
            KeyPreview = true;
            MinimumSize = new Size(560, 400);
            Name = "FrmTeraziAyarlari";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Serial Terazi Ayarları";
            Load += FrmTeraziAyarlari_Load;
            KeyDown += FrmTeraziAyarlari_KeyDown;
            ((System.ComponentModel.ISupportInitialize)pnlTop).EndInit();
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMain).EndInit();
            pnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)chkScaleEnabled.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboScaleBrand.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtScalePort.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtScaleBaud.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtScaleTimeout.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtTestResult.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemBrand).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem4).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTest).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemResult).EndInit();
            this.ResumeLayout(false);
        }
    }
}
