using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Forms
{
    public partial class FrmYazarkasaAyarlari : DevExpress.XtraEditors.XtraForm
    {
        private void InitializeComponent()
        {
            pnlTop = new DevExpress.XtraEditors.PanelControl();
            btnKapat = new DevExpress.XtraEditors.SimpleButton();
            lblTitle = new DevExpress.XtraEditors.LabelControl();
            pnlMain = new DevExpress.XtraEditors.PanelControl();
            tabMarka = new DevExpress.XtraTab.XtraTabControl();
            tabPaygo = new DevExpress.XtraTab.XtraTabPage();
            layoutControlPaygo = new DevExpress.XtraLayout.LayoutControl();
            lciPaygoConnectionType = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoSerialPort = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoSerialActions = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoIp = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoPort = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoTcpActions = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoSicil = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoCashierId = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoCashierPwd = new DevExpress.XtraLayout.LayoutControlItem();
            lciYazarkasaEnabled = new DevExpress.XtraLayout.LayoutControlItem();
            lciMarka = new DevExpress.XtraLayout.LayoutControlItem();
            lciPaygoPair = new DevExpress.XtraLayout.LayoutControlItem();
            emptySpacePaygo = new DevExpress.XtraLayout.EmptySpaceItem();
            RootPaygo = new DevExpress.XtraLayout.LayoutControlGroup();
            cmbPaygoConnectionType = new DevExpress.XtraEditors.ComboBoxEdit();
            cboPaygoPort = new DevExpress.XtraEditors.ComboBoxEdit();
            pnlPaygoSerialActions = new DevExpress.XtraEditors.PanelControl();
            btnPaygoRefreshPorts = new DevExpress.XtraEditors.SimpleButton();
            btnPaygoOpenPort = new DevExpress.XtraEditors.SimpleButton();
            btnPaygoClosePort = new DevExpress.XtraEditors.SimpleButton();
            txtPaygoIp = new DevExpress.XtraEditors.TextEdit();
            txtPaygoPort = new DevExpress.XtraEditors.TextEdit();
            pnlPaygoTcpActions = new DevExpress.XtraEditors.PanelControl();
            btnPaygoConnect = new DevExpress.XtraEditors.SimpleButton();
            btnPaygoDisconnect = new DevExpress.XtraEditors.SimpleButton();
            txtPaygoSicil = new DevExpress.XtraEditors.TextEdit();
            cmbPaygoCashierId = new DevExpress.XtraEditors.ComboBoxEdit();
            txtPaygoCashierPwd = new DevExpress.XtraEditors.TextEdit();
            chkYazarkasaEnabled = new DevExpress.XtraEditors.CheckEdit();
            cmbMarka = new DevExpress.XtraEditors.ComboBoxEdit();
            pnlPaygoFiscalActions = new DevExpress.XtraEditors.PanelControl();
            btnPaygoPair = new DevExpress.XtraEditors.SimpleButton();
            btnPaygoCashierLogin = new DevExpress.XtraEditors.SimpleButton();
            btnPaygoCashierLogout = new DevExpress.XtraEditors.SimpleButton();
            btnPaygoReceiptCancel = new DevExpress.XtraEditors.SimpleButton();
            tabInpos = new DevExpress.XtraTab.XtraTabPage();
            layoutControlInpos = new DevExpress.XtraLayout.LayoutControl();
            txtInposIp = new DevExpress.XtraEditors.TextEdit();
            txtInposPort = new DevExpress.XtraEditors.TextEdit();
            txtInposSicilNo = new DevExpress.XtraEditors.TextEdit();
            txtInposUygulamaNo = new DevExpress.XtraEditors.TextEdit();
            btnInposConnect = new DevExpress.XtraEditors.SimpleButton();
            lciInposIp = new DevExpress.XtraLayout.LayoutControlItem();
            lciInposPort = new DevExpress.XtraLayout.LayoutControlItem();
            lciInposSicilNo = new DevExpress.XtraLayout.LayoutControlItem();
            lciInposUygulamaNo = new DevExpress.XtraLayout.LayoutControlItem();
            lciInposConnect = new DevExpress.XtraLayout.LayoutControlItem();
            emptySpaceInpos = new DevExpress.XtraLayout.EmptySpaceItem();
            RootInpos = new DevExpress.XtraLayout.LayoutControlGroup();
            tabBekoX30 = new DevExpress.XtraTab.XtraTabPage();
            lblBekoInfo = new DevExpress.XtraEditors.LabelControl();
            pnlMainFooter = new DevExpress.XtraEditors.PanelControl();
            btnSave = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)pnlTop).BeginInit();
            pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMain).BeginInit();
            pnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)tabMarka).BeginInit();
            tabMarka.SuspendLayout();
            tabPaygo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControlPaygo).BeginInit();
            layoutControlPaygo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cmbPaygoConnectionType.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboPaygoPort.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlPaygoSerialActions).BeginInit();
            pnlPaygoSerialActions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtPaygoIp.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPaygoPort.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlPaygoTcpActions).BeginInit();
            pnlPaygoTcpActions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtPaygoSicil.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbPaygoCashierId.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPaygoCashierPwd.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkYazarkasaEnabled.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbMarka.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlPaygoFiscalActions).BeginInit();
            pnlPaygoFiscalActions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)RootPaygo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoConnectionType).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoSerialPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoSerialActions).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoIp).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoTcpActions).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoSicil).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoCashierId).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoCashierPwd).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciYazarkasaEnabled).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciMarka).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoPair).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpacePaygo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlMainFooter).BeginInit();
            pnlMainFooter.SuspendLayout();
            tabInpos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControlInpos).BeginInit();
            layoutControlInpos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtInposIp.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtInposPort.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtInposSicilNo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtInposUygulamaNo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciInposIp).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciInposPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciInposSicilNo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciInposUygulamaNo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lciInposConnect).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceInpos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)RootInpos).BeginInit();
            tabBekoX30.SuspendLayout();
            SuspendLayout();

            // pnlTop
            pnlTop.Appearance.BackColor = Color.White;
            pnlTop.Appearance.Options.UseBackColor = true;
            pnlTop.BorderStyle = BorderStyles.NoBorder;
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(btnKapat);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Padding = new Padding(20);
            pnlTop.Size = new Size(800, 80);
            pnlTop.TabIndex = 0;

            // lblTitle
            lblTitle.Appearance.Font = new Font("Segoe UI", 20.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)162));
            lblTitle.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.Location = new Point(23, 22);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(236, 37);
            lblTitle.TabIndex = 1;
            lblTitle.Text = "Yazarkasa Ayarları";

            // btnKapat
            btnKapat.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnKapat.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)162));
            btnKapat.Appearance.Options.UseFont = true;
            btnKapat.Cursor = Cursors.Hand;
            btnKapat.Location = new Point(645, 17);
            btnKapat.Name = "btnKapat";
            btnKapat.Size = new Size(132, 46);
            btnKapat.TabIndex = 0;
            btnKapat.Text = "Kapat";
            btnKapat.Click += new System.EventHandler(this.btnKapat_Click);

            // pnlMain
            pnlMain.Appearance.BackColor = Color.FromArgb(248, 249, 252);
            pnlMain.Appearance.Options.UseBackColor = true;
            pnlMain.BorderStyle = BorderStyles.NoBorder;
            pnlMain.Controls.Add(tabMarka);
            pnlMain.Dock = DockStyle.Fill;
            pnlMain.Location = new Point(0, 80);
            pnlMain.Name = "pnlMain";
            pnlMain.Padding = new Padding(20);
            pnlMain.Size = new Size(800, 700);
            pnlMain.TabIndex = 1;

            // ============================================================
            // tabMarka — Paygo + INPOS + Beko X30
            // ============================================================
            tabMarka.Appearance.Font = new Font("Segoe UI", 11.25F);
            tabMarka.Appearance.Options.UseFont = true;
            tabMarka.AppearancePage.Header.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            tabMarka.AppearancePage.Header.Options.UseFont = true;
            tabMarka.Dock = DockStyle.Fill;
            tabMarka.Location = new Point(20, 20);
            tabMarka.Name = "tabMarka";
            tabMarka.SelectedTabPage = tabPaygo;
            tabMarka.Size = new Size(760, 614);
            tabMarka.TabIndex = 0;
            tabMarka.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { tabPaygo, tabInpos, tabBekoX30 });

            // ============================================================
            // tabPaygo — Paygo Yazarkasa ayarları
            // ============================================================
            tabPaygo.AutoScroll = true;
            tabPaygo.Controls.Add(layoutControlPaygo);
            tabPaygo.Name = "tabPaygo";
            tabPaygo.Size = new Size(758, 582);
            tabPaygo.Text = "Paygo";

            // layoutControlPaygo
            layoutControlPaygo.Controls.Add(cboPaygoPort);
            layoutControlPaygo.Controls.Add(pnlPaygoSerialActions);
            layoutControlPaygo.Controls.Add(txtPaygoIp);
            layoutControlPaygo.Controls.Add(txtPaygoPort);
            layoutControlPaygo.Controls.Add(pnlPaygoTcpActions);
            layoutControlPaygo.Controls.Add(txtPaygoSicil);
            layoutControlPaygo.Controls.Add(cmbPaygoCashierId);
            layoutControlPaygo.Controls.Add(txtPaygoCashierPwd);
            layoutControlPaygo.Controls.Add(chkYazarkasaEnabled);
            layoutControlPaygo.Controls.Add(cmbMarka);
            layoutControlPaygo.Controls.Add(pnlPaygoFiscalActions);
            layoutControlPaygo.Controls.Add(cmbPaygoConnectionType);
            layoutControlPaygo.Dock = DockStyle.Fill;
            layoutControlPaygo.Location = new Point(0, 0);
            layoutControlPaygo.Name = "layoutControlPaygo";
            layoutControlPaygo.Root = RootPaygo;
            layoutControlPaygo.Size = new Size(758, 582);
            layoutControlPaygo.TabIndex = 0;
            layoutControlPaygo.Text = "layoutControlPaygo";

            // cmbPaygoConnectionType
            cmbPaygoConnectionType.Location = new Point(120, 12);
            cmbPaygoConnectionType.Name = "cmbPaygoConnectionType";
            cmbPaygoConnectionType.Properties.AutoHeight = false;
            cmbPaygoConnectionType.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            cmbPaygoConnectionType.Properties.Appearance.Options.UseFont = true;
            cmbPaygoConnectionType.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbPaygoConnectionType.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbPaygoConnectionType.Properties.Items.AddRange(new object[] { "SERIAL", "TCP" });
            cmbPaygoConnectionType.Size = new Size(626, 40);
            cmbPaygoConnectionType.StyleController = layoutControlPaygo;
            cmbPaygoConnectionType.TabIndex = 4;

            // cboPaygoPort
            cboPaygoPort.Location = new Point(120, 56);
            cboPaygoPort.Name = "cboPaygoPort";
            cboPaygoPort.Properties.AutoHeight = false;
            cboPaygoPort.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            cboPaygoPort.Properties.Appearance.Options.UseFont = true;
            cboPaygoPort.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboPaygoPort.Size = new Size(626, 40);
            cboPaygoPort.StyleController = layoutControlPaygo;
            cboPaygoPort.TabIndex = 5;

            // pnlPaygoSerialActions
            pnlPaygoSerialActions.BorderStyle = BorderStyles.NoBorder;
            pnlPaygoSerialActions.Controls.Add(btnPaygoRefreshPorts);
            pnlPaygoSerialActions.Controls.Add(btnPaygoOpenPort);
            pnlPaygoSerialActions.Controls.Add(btnPaygoClosePort);
            pnlPaygoSerialActions.Location = new Point(12, 100);
            pnlPaygoSerialActions.Name = "pnlPaygoSerialActions";
            pnlPaygoSerialActions.Size = new Size(734, 48);
            pnlPaygoSerialActions.TabIndex = 11;

            // btnPaygoRefreshPorts
            btnPaygoRefreshPorts.Location = new Point(0, 4);
            btnPaygoRefreshPorts.Name = "btnPaygoRefreshPorts";
            btnPaygoRefreshPorts.Size = new Size(110, 40);
            btnPaygoRefreshPorts.TabIndex = 0;
            btnPaygoRefreshPorts.Text = "Refresh";
            btnPaygoRefreshPorts.Click += new System.EventHandler(this.btnPaygoRefreshPorts_Click);

            // btnPaygoOpenPort
            btnPaygoOpenPort.Location = new Point(120, 4);
            btnPaygoOpenPort.Name = "btnPaygoOpenPort";
            btnPaygoOpenPort.Size = new Size(110, 40);
            btnPaygoOpenPort.TabIndex = 1;
            btnPaygoOpenPort.Text = "Open Port";
            btnPaygoOpenPort.Click += new System.EventHandler(this.btnPaygoOpenPort_Click);

            // btnPaygoClosePort
            btnPaygoClosePort.Location = new Point(240, 4);
            btnPaygoClosePort.Name = "btnPaygoClosePort";
            btnPaygoClosePort.Size = new Size(110, 40);
            btnPaygoClosePort.TabIndex = 2;
            btnPaygoClosePort.Text = "Close Port";
            btnPaygoClosePort.Click += new System.EventHandler(this.btnPaygoClosePort_Click);

            // txtPaygoIp
            txtPaygoIp.Location = new Point(120, 152);
            txtPaygoIp.Name = "txtPaygoIp";
            txtPaygoIp.Properties.AutoHeight = false;
            txtPaygoIp.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtPaygoIp.Properties.Appearance.Options.UseFont = true;
            txtPaygoIp.Size = new Size(626, 40);
            txtPaygoIp.StyleController = layoutControlPaygo;
            txtPaygoIp.TabIndex = 6;

            // txtPaygoPort
            txtPaygoPort.Location = new Point(120, 196);
            txtPaygoPort.Name = "txtPaygoPort";
            txtPaygoPort.Properties.AutoHeight = false;
            txtPaygoPort.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtPaygoPort.Properties.Appearance.Options.UseFont = true;
            txtPaygoPort.Size = new Size(626, 40);
            txtPaygoPort.StyleController = layoutControlPaygo;
            txtPaygoPort.TabIndex = 7;

            // pnlPaygoTcpActions
            pnlPaygoTcpActions.BorderStyle = BorderStyles.NoBorder;
            pnlPaygoTcpActions.Controls.Add(btnPaygoConnect);
            pnlPaygoTcpActions.Controls.Add(btnPaygoDisconnect);
            pnlPaygoTcpActions.Location = new Point(12, 240);
            pnlPaygoTcpActions.Name = "pnlPaygoTcpActions";
            pnlPaygoTcpActions.Size = new Size(734, 48);
            pnlPaygoTcpActions.TabIndex = 12;

            // btnPaygoConnect
            btnPaygoConnect.Location = new Point(0, 4);
            btnPaygoConnect.Name = "btnPaygoConnect";
            btnPaygoConnect.Size = new Size(120, 40);
            btnPaygoConnect.TabIndex = 0;
            btnPaygoConnect.Text = "Connect";
            btnPaygoConnect.Click += new System.EventHandler(this.btnPaygoConnect_Click);

            // btnPaygoDisconnect
            btnPaygoDisconnect.Location = new Point(130, 4);
            btnPaygoDisconnect.Name = "btnPaygoDisconnect";
            btnPaygoDisconnect.Size = new Size(120, 40);
            btnPaygoDisconnect.TabIndex = 1;
            btnPaygoDisconnect.Text = "Disconnect";
            btnPaygoDisconnect.Click += new System.EventHandler(this.btnPaygoDisconnect_Click);

            // txtPaygoSicil
            txtPaygoSicil.Location = new Point(120, 292);
            txtPaygoSicil.Name = "txtPaygoSicil";
            txtPaygoSicil.Properties.AutoHeight = false;
            txtPaygoSicil.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtPaygoSicil.Properties.Appearance.Options.UseFont = true;
            txtPaygoSicil.Size = new Size(626, 40);
            txtPaygoSicil.StyleController = layoutControlPaygo;
            txtPaygoSicil.TabIndex = 8;

            // ============================================================
            // cmbPaygoCashierId — 00..03 (Paygo CashierId listesi)
            // ============================================================
            cmbPaygoCashierId.Location = new Point(120, 336);
            cmbPaygoCashierId.Name = "cmbPaygoCashierId";
            cmbPaygoCashierId.Properties.AutoHeight = false;
            cmbPaygoCashierId.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            cmbPaygoCashierId.Properties.Appearance.Options.UseFont = true;
            cmbPaygoCashierId.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbPaygoCashierId.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbPaygoCashierId.Properties.Items.AddRange(new object[] { "00", "01", "02", "03" });
            cmbPaygoCashierId.Size = new Size(626, 40);
            cmbPaygoCashierId.StyleController = layoutControlPaygo;
            cmbPaygoCashierId.TabIndex = 12;

            // ============================================================
            // txtPaygoCashierPwd — 4 hane
            // ============================================================
            txtPaygoCashierPwd.Location = new Point(120, 380);
            txtPaygoCashierPwd.Name = "txtPaygoCashierPwd";
            txtPaygoCashierPwd.Properties.AutoHeight = false;
            txtPaygoCashierPwd.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtPaygoCashierPwd.Properties.Appearance.Options.UseFont = true;
            txtPaygoCashierPwd.Properties.MaxLength = 4;
            txtPaygoCashierPwd.Properties.PasswordChar = '*';
            txtPaygoCashierPwd.Size = new Size(626, 40);
            txtPaygoCashierPwd.StyleController = layoutControlPaygo;
            txtPaygoCashierPwd.TabIndex = 13;

            // chkYazarkasaEnabled
            chkYazarkasaEnabled.EditValue = false;
            chkYazarkasaEnabled.Location = new Point(12, 424);
            chkYazarkasaEnabled.Name = "chkYazarkasaEnabled";
            chkYazarkasaEnabled.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            chkYazarkasaEnabled.Properties.Appearance.Options.UseFont = true;
            chkYazarkasaEnabled.Properties.Caption = "Yazarkasa Kullanılıyor";
            chkYazarkasaEnabled.Properties.ValueChecked = true;
            chkYazarkasaEnabled.Properties.ValueUnchecked = false;
            chkYazarkasaEnabled.Size = new Size(734, 24);
            chkYazarkasaEnabled.StyleController = layoutControlPaygo;
            chkYazarkasaEnabled.TabIndex = 9;
            chkYazarkasaEnabled.Checked = false;

            // cmbMarka
            cmbMarka.Location = new Point(120, 452);
            cmbMarka.Name = "cmbMarka";
            cmbMarka.Properties.AutoHeight = false;
            cmbMarka.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            cmbMarka.Properties.Appearance.Options.UseFont = true;
            cmbMarka.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbMarka.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbMarka.Properties.Items.AddRange(new object[] { "Paygo", "InPOS", "BekoX30", "Hugin", "PAVO", "ProPay" });
            cmbMarka.Size = new Size(626, 40);
            cmbMarka.StyleController = layoutControlPaygo;
            cmbMarka.TabIndex = 10;

            // pnlPaygoFiscalActions
            pnlPaygoFiscalActions.BorderStyle = BorderStyles.NoBorder;
            pnlPaygoFiscalActions.Controls.Add(btnPaygoPair);
            pnlPaygoFiscalActions.Controls.Add(btnPaygoCashierLogin);
            pnlPaygoFiscalActions.Controls.Add(btnPaygoCashierLogout);
            pnlPaygoFiscalActions.Controls.Add(btnPaygoReceiptCancel);
            pnlPaygoFiscalActions.Location = new Point(12, 496);
            pnlPaygoFiscalActions.Name = "pnlPaygoFiscalActions";
            pnlPaygoFiscalActions.Size = new Size(734, 48);
            pnlPaygoFiscalActions.TabIndex = 15;

            // btnPaygoPair — Modern "İkincil Aksiyon" Mavi Pill
            btnPaygoPair.Appearance.BackColor = Color.FromArgb(219, 234, 254);     // açık mavi
            btnPaygoPair.Appearance.Font = new Font("Segoe UI Semibold", 10.25F, FontStyle.Bold);
            btnPaygoPair.Appearance.ForeColor = Color.FromArgb(30, 64, 120);        // koyu mavi
            btnPaygoPair.Appearance.Options.UseBackColor = true;
            btnPaygoPair.Appearance.Options.UseFont = true;
            btnPaygoPair.Appearance.Options.UseForeColor = true;
            btnPaygoPair.AppearanceHovered.BackColor = Color.FromArgb(191, 219, 254);
            btnPaygoPair.AppearanceHovered.Options.UseBackColor = true;
            btnPaygoPair.AppearancePressed.BackColor = Color.FromArgb(147, 197, 253);
            btnPaygoPair.AppearancePressed.Options.UseBackColor = true;
            btnPaygoPair.ButtonStyle = BorderStyles.Simple;
            btnPaygoPair.Location = new Point(0, 4);
            btnPaygoPair.Name = "btnPaygoPair";
            btnPaygoPair.Size = new Size(176, 40);
            btnPaygoPair.TabIndex = 0;
            btnPaygoPair.Text = "Eşleştir";
            btnPaygoPair.Click += new System.EventHandler(this.btnPaygoPair_Click);

            // btnPaygoCashierLogin
            btnPaygoCashierLogin.Appearance.Font = new Font("Segoe UI Semibold", 10.25F, FontStyle.Bold);
            btnPaygoCashierLogin.Appearance.Options.UseFont = true;
            btnPaygoCashierLogin.Location = new Point(186, 4);
            btnPaygoCashierLogin.Name = "btnPaygoCashierLogin";
            btnPaygoCashierLogin.Size = new Size(176, 40);
            btnPaygoCashierLogin.TabIndex = 1;
            btnPaygoCashierLogin.Text = "Kasiyer Giriş";
            btnPaygoCashierLogin.Click += new System.EventHandler(this.btnPaygoCashierLogin_Click);

            // btnPaygoCashierLogout
            btnPaygoCashierLogout.Appearance.Font = new Font("Segoe UI Semibold", 10.25F, FontStyle.Bold);
            btnPaygoCashierLogout.Appearance.Options.UseFont = true;
            btnPaygoCashierLogout.Location = new Point(372, 4);
            btnPaygoCashierLogout.Name = "btnPaygoCashierLogout";
            btnPaygoCashierLogout.Size = new Size(176, 40);
            btnPaygoCashierLogout.TabIndex = 2;
            btnPaygoCashierLogout.Text = "Kasiyer Çıkış";
            btnPaygoCashierLogout.Click += new System.EventHandler(this.btnPaygoCashierLogout_Click);

            // btnPaygoReceiptCancel
            btnPaygoReceiptCancel.Appearance.Font = new Font("Segoe UI Semibold", 10.25F, FontStyle.Bold);
            btnPaygoReceiptCancel.Appearance.Options.UseFont = true;
            btnPaygoReceiptCancel.Location = new Point(558, 4);
            btnPaygoReceiptCancel.Name = "btnPaygoReceiptCancel";
            btnPaygoReceiptCancel.Size = new Size(176, 40);
            btnPaygoReceiptCancel.TabIndex = 3;
            btnPaygoReceiptCancel.Text = "Fiş İptal";
            btnPaygoReceiptCancel.Click += new System.EventHandler(this.btnPaygoReceiptCancel_Click);

            // RootPaygo
            RootPaygo.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            RootPaygo.GroupBordersVisible = false;
            RootPaygo.Items.AddRange(new BaseLayoutItem[] {
                lciPaygoConnectionType, lciPaygoSerialPort, lciPaygoSerialActions, lciPaygoIp, lciPaygoPort,
                lciPaygoTcpActions, lciPaygoSicil, lciPaygoCashierId, lciPaygoCashierPwd,
                lciYazarkasaEnabled, lciMarka, lciPaygoPair, emptySpacePaygo});
            RootPaygo.Name = "RootPaygo";
            RootPaygo.Size = new Size(758, 582);
            RootPaygo.TextVisible = false;

            // emptySpacePaygo
            emptySpacePaygo.AllowHotTrack = false;
            emptySpacePaygo.Location = new Point(0, 536);
            emptySpacePaygo.Name = "emptySpacePaygo";
            emptySpacePaygo.Size = new Size(738, 26);
            emptySpacePaygo.TextSize = new Size(0, 0);

            // lciPaygoConnectionType
            lciPaygoConnectionType.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciPaygoConnectionType.AppearanceItemCaption.Options.UseFont = true;
            lciPaygoConnectionType.Control = cmbPaygoConnectionType;
            lciPaygoConnectionType.Location = new Point(0, 0);
            lciPaygoConnectionType.MinSize = new Size(160, 44);
            lciPaygoConnectionType.Name = "lciPaygoConnectionType";
            lciPaygoConnectionType.Size = new Size(738, 44);
            lciPaygoConnectionType.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoConnectionType.Text = "Bağlantı Tipi";
            lciPaygoConnectionType.TextSize = new Size(96, 20);

            // lciPaygoSerialPort
            lciPaygoSerialPort.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciPaygoSerialPort.AppearanceItemCaption.Options.UseFont = true;
            lciPaygoSerialPort.Control = cboPaygoPort;
            lciPaygoSerialPort.Location = new Point(0, 44);
            lciPaygoSerialPort.MinSize = new Size(160, 44);
            lciPaygoSerialPort.Name = "lciPaygoSerialPort";
            lciPaygoSerialPort.Size = new Size(738, 44);
            lciPaygoSerialPort.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoSerialPort.Text = "Serial Port";
            lciPaygoSerialPort.TextSize = new Size(96, 20);

            // lciPaygoSerialActions
            lciPaygoSerialActions.Control = pnlPaygoSerialActions;
            lciPaygoSerialActions.Location = new Point(0, 88);
            lciPaygoSerialActions.MinSize = new Size(104, 52);
            lciPaygoSerialActions.Name = "lciPaygoSerialActions";
            lciPaygoSerialActions.Size = new Size(738, 52);
            lciPaygoSerialActions.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoSerialActions.TextSize = new Size(0, 0);
            lciPaygoSerialActions.TextVisible = false;

            // lciPaygoIp
            lciPaygoIp.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciPaygoIp.AppearanceItemCaption.Options.UseFont = true;
            lciPaygoIp.Control = txtPaygoIp;
            lciPaygoIp.Location = new Point(0, 140);
            lciPaygoIp.MinSize = new Size(160, 44);
            lciPaygoIp.Name = "lciPaygoIp";
            lciPaygoIp.Size = new Size(738, 44);
            lciPaygoIp.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoIp.Text = "Server IP";
            lciPaygoIp.TextSize = new Size(96, 20);

            // lciPaygoPort
            lciPaygoPort.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciPaygoPort.AppearanceItemCaption.Options.UseFont = true;
            lciPaygoPort.Control = txtPaygoPort;
            lciPaygoPort.Location = new Point(0, 184);
            lciPaygoPort.MinSize = new Size(160, 44);
            lciPaygoPort.Name = "lciPaygoPort";
            lciPaygoPort.Size = new Size(738, 44);
            lciPaygoPort.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoPort.Text = "Server Port";
            lciPaygoPort.TextSize = new Size(96, 20);

            // lciPaygoTcpActions
            lciPaygoTcpActions.Control = pnlPaygoTcpActions;
            lciPaygoTcpActions.Location = new Point(0, 228);
            lciPaygoTcpActions.MinSize = new Size(104, 52);
            lciPaygoTcpActions.Name = "lciPaygoTcpActions";
            lciPaygoTcpActions.Size = new Size(738, 52);
            lciPaygoTcpActions.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoTcpActions.TextSize = new Size(0, 0);
            lciPaygoTcpActions.TextVisible = false;

            // lciPaygoSicil
            lciPaygoSicil.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciPaygoSicil.AppearanceItemCaption.Options.UseFont = true;
            lciPaygoSicil.Control = txtPaygoSicil;
            lciPaygoSicil.Location = new Point(0, 280);
            lciPaygoSicil.MinSize = new Size(160, 44);
            lciPaygoSicil.Name = "lciPaygoSicil";
            lciPaygoSicil.Size = new Size(738, 44);
            lciPaygoSicil.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoSicil.Text = "Paygo Sicil";
            lciPaygoSicil.TextSize = new Size(96, 20);

            // lciPaygoCashierId — 00..03
            lciPaygoCashierId.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciPaygoCashierId.AppearanceItemCaption.Options.UseFont = true;
            lciPaygoCashierId.Control = cmbPaygoCashierId;
            lciPaygoCashierId.Location = new Point(0, 324);
            lciPaygoCashierId.MinSize = new Size(160, 44);
            lciPaygoCashierId.Name = "lciPaygoCashierId";
            lciPaygoCashierId.Size = new Size(738, 44);
            lciPaygoCashierId.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoCashierId.Text = "Kasiyer Id";
            lciPaygoCashierId.TextSize = new Size(96, 20);

            // lciPaygoCashierPwd — 4 hane
            lciPaygoCashierPwd.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciPaygoCashierPwd.AppearanceItemCaption.Options.UseFont = true;
            lciPaygoCashierPwd.Control = txtPaygoCashierPwd;
            lciPaygoCashierPwd.Location = new Point(0, 368);
            lciPaygoCashierPwd.MinSize = new Size(160, 44);
            lciPaygoCashierPwd.Name = "lciPaygoCashierPwd";
            lciPaygoCashierPwd.Size = new Size(738, 44);
            lciPaygoCashierPwd.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoCashierPwd.Text = "Kasiyer Şifre";
            lciPaygoCashierPwd.TextSize = new Size(96, 20);

            // lciYazarkasaEnabled
            lciYazarkasaEnabled.Control = chkYazarkasaEnabled;
            lciYazarkasaEnabled.Location = new Point(0, 412);
            lciYazarkasaEnabled.Name = "lciYazarkasaEnabled";
            lciYazarkasaEnabled.Size = new Size(738, 28);
            lciYazarkasaEnabled.TextSize = new Size(0, 0);
            lciYazarkasaEnabled.TextVisible = false;

            // lciMarka
            lciMarka.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciMarka.AppearanceItemCaption.Options.UseFont = true;
            lciMarka.Control = cmbMarka;
            lciMarka.Location = new Point(0, 440);
            lciMarka.MinSize = new Size(160, 44);
            lciMarka.Name = "lciMarka";
            lciMarka.Size = new Size(738, 44);
            lciMarka.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciMarka.Text = "Marka";
            lciMarka.TextSize = new Size(96, 20);

            // lciPaygoPair
            lciPaygoPair.Control = pnlPaygoFiscalActions;
            lciPaygoPair.Location = new Point(0, 484);
            lciPaygoPair.MinSize = new Size(104, 52);
            lciPaygoPair.Name = "lciPaygoPair";
            lciPaygoPair.Size = new Size(738, 52);
            lciPaygoPair.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciPaygoPair.TextSize = new Size(0, 0);
            lciPaygoPair.TextVisible = false;

            // ============================================================
            // tabInpos — INPOS ayarları
            // ============================================================
            tabInpos.AutoScroll = true;
            tabInpos.Controls.Add(layoutControlInpos);
            tabInpos.Name = "tabInpos";
            tabInpos.Size = new Size(758, 582);
            tabInpos.Text = "INPOS";

            // layoutControlInpos
            layoutControlInpos.Controls.Add(txtInposIp);
            layoutControlInpos.Controls.Add(txtInposPort);
            layoutControlInpos.Controls.Add(txtInposSicilNo);
            layoutControlInpos.Controls.Add(txtInposUygulamaNo);
            layoutControlInpos.Controls.Add(btnInposConnect);
            layoutControlInpos.Dock = DockStyle.Fill;
            layoutControlInpos.Location = new Point(0, 0);
            layoutControlInpos.Name = "layoutControlInpos";
            layoutControlInpos.Root = RootInpos;
            layoutControlInpos.Size = new Size(758, 582);
            layoutControlInpos.TabIndex = 0;
            layoutControlInpos.Text = "layoutControlInpos";

            // txtInposIp
            txtInposIp.Location = new Point(120, 12);
            txtInposIp.Name = "txtInposIp";
            txtInposIp.Properties.AutoHeight = false;
            txtInposIp.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtInposIp.Properties.Appearance.Options.UseFont = true;
            txtInposIp.Size = new Size(626, 40);
            txtInposIp.StyleController = layoutControlInpos;
            txtInposIp.TabIndex = 4;

            // txtInposPort
            txtInposPort.Location = new Point(120, 56);
            txtInposPort.Name = "txtInposPort";
            txtInposPort.Properties.AutoHeight = false;
            txtInposPort.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtInposPort.Properties.Appearance.Options.UseFont = true;
            txtInposPort.Size = new Size(626, 40);
            txtInposPort.StyleController = layoutControlInpos;
            txtInposPort.TabIndex = 5;

            // txtInposSicilNo
            txtInposSicilNo.Location = new Point(120, 100);
            txtInposSicilNo.Name = "txtInposSicilNo";
            txtInposSicilNo.Properties.AutoHeight = false;
            txtInposSicilNo.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtInposSicilNo.Properties.Appearance.Options.UseFont = true;
            txtInposSicilNo.Properties.MaxLength = 12;
            txtInposSicilNo.Size = new Size(626, 40);
            txtInposSicilNo.StyleController = layoutControlInpos;
            txtInposSicilNo.TabIndex = 6;

            // txtInposUygulamaNo
            txtInposUygulamaNo.Location = new Point(120, 144);
            txtInposUygulamaNo.Name = "txtInposUygulamaNo";
            txtInposUygulamaNo.Properties.AutoHeight = false;
            txtInposUygulamaNo.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            txtInposUygulamaNo.Properties.Appearance.Options.UseFont = true;
            txtInposUygulamaNo.Size = new Size(626, 40);
            txtInposUygulamaNo.StyleController = layoutControlInpos;
            txtInposUygulamaNo.TabIndex = 7;

            // btnInposConnect
            btnInposConnect.Appearance.Font = new Font("Segoe UI Semibold", 11.25F, FontStyle.Bold);
            btnInposConnect.Appearance.Options.UseFont = true;
            btnInposConnect.Location = new Point(120, 188);
            btnInposConnect.Name = "btnInposConnect";
            btnInposConnect.Size = new Size(626, 40);
            btnInposConnect.StyleController = layoutControlInpos;
            btnInposConnect.TabIndex = 8;
            btnInposConnect.Text = "Connect";
            btnInposConnect.Click += new System.EventHandler(this.btnInposConnect_Click);

            // RootInpos
            RootInpos.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            RootInpos.GroupBordersVisible = false;
            RootInpos.Items.AddRange(new BaseLayoutItem[] {
                emptySpaceInpos, lciInposIp, lciInposPort, lciInposSicilNo, lciInposUygulamaNo, lciInposConnect});
            RootInpos.Name = "RootInpos";
            RootInpos.Size = new Size(758, 582);
            RootInpos.TextVisible = false;

            // emptySpaceInpos
            emptySpaceInpos.AllowHotTrack = false;
            emptySpaceInpos.Location = new Point(0, 220);
            emptySpaceInpos.Name = "emptySpaceInpos";
            emptySpaceInpos.Size = new Size(738, 342);
            emptySpaceInpos.TextSize = new Size(0, 0);

            // lciInposIp
            lciInposIp.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciInposIp.AppearanceItemCaption.Options.UseFont = true;
            lciInposIp.Control = txtInposIp;
            lciInposIp.Location = new Point(0, 0);
            lciInposIp.MinSize = new Size(160, 44);
            lciInposIp.Name = "lciInposIp";
            lciInposIp.Size = new Size(738, 44);
            lciInposIp.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciInposIp.Text = "Yazarkasa IP";
            lciInposIp.TextSize = new Size(96, 20);

            // lciInposPort
            lciInposPort.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciInposPort.AppearanceItemCaption.Options.UseFont = true;
            lciInposPort.Control = txtInposPort;
            lciInposPort.Location = new Point(0, 44);
            lciInposPort.MinSize = new Size(160, 44);
            lciInposPort.Name = "lciInposPort";
            lciInposPort.Size = new Size(738, 44);
            lciInposPort.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciInposPort.Text = "Port";
            lciInposPort.TextSize = new Size(96, 20);

            // lciInposSicilNo
            lciInposSicilNo.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciInposSicilNo.AppearanceItemCaption.Options.UseFont = true;
            lciInposSicilNo.Control = txtInposSicilNo;
            lciInposSicilNo.Location = new Point(0, 88);
            lciInposSicilNo.MinSize = new Size(160, 44);
            lciInposSicilNo.Name = "lciInposSicilNo";
            lciInposSicilNo.Size = new Size(738, 44);
            lciInposSicilNo.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciInposSicilNo.Text = "Sicil No (12)";
            lciInposSicilNo.TextSize = new Size(96, 20);

            // lciInposUygulamaNo
            lciInposUygulamaNo.AppearanceItemCaption.Font = new Font("Segoe UI", 11.25F);
            lciInposUygulamaNo.AppearanceItemCaption.Options.UseFont = true;
            lciInposUygulamaNo.Control = txtInposUygulamaNo;
            lciInposUygulamaNo.Location = new Point(0, 132);
            lciInposUygulamaNo.MinSize = new Size(160, 44);
            lciInposUygulamaNo.Name = "lciInposUygulamaNo";
            lciInposUygulamaNo.Size = new Size(738, 44);
            lciInposUygulamaNo.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciInposUygulamaNo.Text = "Uygulama No";
            lciInposUygulamaNo.TextSize = new Size(96, 20);

            // lciInposConnect
            lciInposConnect.Control = btnInposConnect;
            lciInposConnect.Location = new Point(0, 176);
            lciInposConnect.MinSize = new Size(160, 44);
            lciInposConnect.Name = "lciInposConnect";
            lciInposConnect.Size = new Size(738, 44);
            lciInposConnect.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lciInposConnect.Text = " ";
            lciInposConnect.TextSize = new Size(96, 20);

            // ============================================================
            // tabBekoX30 — placeholder
            // ============================================================
            tabBekoX30.AutoScroll = true;
            tabBekoX30.Controls.Add(lblBekoInfo);
            tabBekoX30.Name = "tabBekoX30";
            tabBekoX30.Size = new Size(758, 582);
            tabBekoX30.Text = "Beko X30";

            // lblBekoInfo
            lblBekoInfo.Appearance.Font = new Font("Segoe UI", 11.25F);
            lblBekoInfo.Appearance.ForeColor = Color.Gray;
            lblBekoInfo.Appearance.Options.UseFont = true;
            lblBekoInfo.Appearance.Options.UseForeColor = true;
            lblBekoInfo.Location = new Point(16, 16);
            lblBekoInfo.Name = "lblBekoInfo";
            lblBekoInfo.Size = new Size(282, 20);
            lblBekoInfo.TabIndex = 0;
            lblBekoInfo.Text = "Beko X30 entegrasyonu yakında eklenecek.";

            // ============================================================
            // pnlMainFooter
            // ============================================================
            pnlMainFooter.BorderStyle = BorderStyles.NoBorder;
            pnlMainFooter.Controls.Add(btnSave);
            pnlMainFooter.Dock = DockStyle.Bottom;
            pnlMainFooter.Location = new Point(0, 714);
            pnlMainFooter.Name = "pnlMainFooter";
            pnlMainFooter.Padding = new Padding(20, 8, 20, 12);
            pnlMainFooter.Size = new Size(800, 66);
            pnlMainFooter.TabIndex = 2;

            // btnSave — POS yeşil
            btnSave.Appearance.BackColor = Color.FromArgb(200, 236, 214);
            btnSave.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            btnSave.Appearance.ForeColor = Color.FromArgb(27, 94, 52);
            btnSave.Appearance.Options.UseBackColor = true;
            btnSave.Appearance.Options.UseFont = true;
            btnSave.Appearance.Options.UseForeColor = true;
            btnSave.AppearanceHovered.BackColor = Color.FromArgb(176, 224, 196);
            btnSave.AppearanceHovered.Options.UseBackColor = true;
            btnSave.AppearancePressed.BackColor = Color.FromArgb(156, 214, 180);
            btnSave.AppearancePressed.Options.UseBackColor = true;
            btnSave.ButtonStyle = BorderStyles.Simple;
            btnSave.Cursor = Cursors.Hand;
            btnSave.Location = new Point(0, 0);
            btnSave.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btnSave.LookAndFeel.UseDefaultLookAndFeel = false;
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(760, 46);
            btnSave.TabIndex = 0;
            btnSave.Text = "Yazarkasa ayarlarını kaydet";
            btnSave.Click += new System.EventHandler(this.btnSave_Click);

            // ============================================================
            // FrmYazarkasaAyarlari
            // ============================================================
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(800, 780);
            Controls.Add(pnlMain);
            Controls.Add(pnlMainFooter);
            Controls.Add(pnlTop);
            KeyPreview = true;
            MinimumSize = new Size(560, 420);
            Name = "FrmYazarkasaAyarlari";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Yazarkasa Ayarları";
            Load += new System.EventHandler(FrmYazarkasaAyarlari_Load);
            KeyDown += new KeyEventHandler(FrmYazarkasaAyarlari_KeyDown);

            ((System.ComponentModel.ISupportInitialize)pnlTop).EndInit();
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMain).EndInit();
            pnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)tabMarka).EndInit();
            tabMarka.ResumeLayout(false);
            tabPaygo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControlPaygo).EndInit();
            layoutControlPaygo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)cmbPaygoConnectionType.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboPaygoPort.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlPaygoSerialActions).EndInit();
            pnlPaygoSerialActions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtPaygoIp.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPaygoPort.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlPaygoTcpActions).EndInit();
            pnlPaygoTcpActions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtPaygoSicil.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbPaygoCashierId.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPaygoCashierPwd.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkYazarkasaEnabled.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbMarka.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlPaygoFiscalActions).EndInit();
            pnlPaygoFiscalActions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)RootPaygo).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoConnectionType).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoSerialPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoSerialActions).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoIp).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoTcpActions).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoSicil).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoCashierId).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoCashierPwd).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciYazarkasaEnabled).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciMarka).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciPaygoPair).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpacePaygo).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlMainFooter).EndInit();
            pnlMainFooter.ResumeLayout(false);
            tabInpos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControlInpos).EndInit();
            layoutControlInpos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtInposIp.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtInposPort.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtInposSicilNo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtInposUygulamaNo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciInposIp).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciInposPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciInposSicilNo).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciInposUygulamaNo).EndInit();
            ((System.ComponentModel.ISupportInitialize)lciInposConnect).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceInpos).EndInit();
            ((System.ComponentModel.ISupportInitialize)RootInpos).EndInit();
            tabBekoX30.ResumeLayout(false);
            tabBekoX30.PerformLayout();
            ResumeLayout(false);
        }
    }
}
