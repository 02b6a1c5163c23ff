using DevExpress.Drawing;
using System.Drawing;

namespace BrilaTro.Forms
{
    partial class FrmKullaniciYetkilendirme
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.PanelControl panelTop;
        private DevExpress.XtraEditors.PanelControl panelToolbar;
        private DevExpress.XtraEditors.SimpleButton btnSelectAll;
        private DevExpress.XtraEditors.SimpleButton btnClearAll;
        private DevExpress.XtraEditors.LabelControl lblUserInfo;
        
        private DevExpress.XtraEditors.PanelControl panelBottom;
        private DevExpress.XtraEditors.SimpleButton btnSave;
        private DevExpress.XtraEditors.SimpleButton btnCancel;

        private DevExpress.XtraEditors.GroupControl groupPosYetkileri;
        private System.Windows.Forms.TableLayoutPanel tableYetkiler;
        private DevExpress.XtraEditors.CheckEdit chkAuthUrunSil;
        private DevExpress.XtraEditors.CheckEdit chkAuthSepetSil;
        private DevExpress.XtraEditors.CheckEdit chkAuthSepetteUrunSil;
        private DevExpress.XtraEditors.CheckEdit chkAuthIndirimYap;
        private DevExpress.XtraEditors.CheckEdit chkAuthFiyatDegistir;
        private DevExpress.XtraEditors.CheckEdit chkAuthMusteriTahsilat;
        private DevExpress.XtraEditors.CheckEdit chkAuthVeresiyeSatis;
        private DevExpress.XtraEditors.CheckEdit chkAuthNakitSatis;
        private DevExpress.XtraEditors.CheckEdit chkAuthKartliSatis;
        private DevExpress.XtraEditors.CheckEdit chkAuthParcaliOdeme;
        private DevExpress.XtraEditors.CheckEdit chkAuthRaporGor;
        private DevExpress.XtraEditors.CheckEdit chkAuthKullaniciAyarlari;
        private DevExpress.XtraEditors.CheckEdit chkAuthTeraziAyarlari;
        private DevExpress.XtraEditors.CheckEdit chkAuthYaziciAyarlari;
        private DevExpress.XtraEditors.CheckEdit chkAuthYazarkasaAyarlari;
        private DevExpress.XtraEditors.CheckEdit chkAuthFaturaKes;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelTop = new DevExpress.XtraEditors.PanelControl();
            this.panelToolbar = new DevExpress.XtraEditors.PanelControl();
            this.btnSelectAll = new DevExpress.XtraEditors.SimpleButton();
            this.btnClearAll = new DevExpress.XtraEditors.SimpleButton();
            this.lblUserInfo = new DevExpress.XtraEditors.LabelControl();

            this.panelBottom = new DevExpress.XtraEditors.PanelControl();
            this.btnSave = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancel = new DevExpress.XtraEditors.SimpleButton();

            this.groupPosYetkileri = new DevExpress.XtraEditors.GroupControl();
            this.tableYetkiler = new System.Windows.Forms.TableLayoutPanel();
            this.chkAuthUrunSil = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthSepetSil = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthSepetteUrunSil = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthIndirimYap = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthFiyatDegistir = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthMusteriTahsilat = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthVeresiyeSatis = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthNakitSatis = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthKartliSatis = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthParcaliOdeme = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthRaporGor = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthKullaniciAyarlari = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthTeraziAyarlari = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthYaziciAyarlari = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthYazarkasaAyarlari = new DevExpress.XtraEditors.CheckEdit();
            this.chkAuthFaturaKes = new DevExpress.XtraEditors.CheckEdit();

            ((System.ComponentModel.ISupportInitialize)(this.panelTop)).BeginInit();
            this.panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelToolbar)).BeginInit();
            this.panelToolbar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelBottom)).BeginInit();
            this.panelBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.groupPosYetkileri)).BeginInit();
            this.groupPosYetkileri.SuspendLayout();
            this.tableYetkiler.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthUrunSil.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthSepetSil.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthSepetteUrunSil.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthIndirimYap.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthFiyatDegistir.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthMusteriTahsilat.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthVeresiyeSatis.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthNakitSatis.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthKartliSatis.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthParcaliOdeme.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthRaporGor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthKullaniciAyarlari.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthTeraziAyarlari.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthYaziciAyarlari.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthYazarkasaAyarlari.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthFaturaKes.Properties)).BeginInit();
            this.SuspendLayout();

            // Form Properties
            this.Name = "FrmKullaniciYetkilendirme";
            this.Text = "Kullanıcı Yetkilendirme";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(720, 520);
            this.MinimumSize = new System.Drawing.Size(480, 360);
            this.Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            // panelTop
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelTop.Appearance.BackColor = System.Drawing.Color.White;
            this.panelTop.Appearance.Options.UseBackColor = true;
            this.panelTop.Location = new System.Drawing.Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Padding = new System.Windows.Forms.Padding(20, 20, 20, 20);
            this.panelTop.Size = new System.Drawing.Size(720, 110);
            this.panelTop.TabIndex = 0;
            this.panelTop.Controls.Add(this.panelToolbar);
            this.panelTop.Controls.Add(this.lblUserInfo);

            // panelToolbar
            this.panelToolbar.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelToolbar.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelToolbar.Location = new System.Drawing.Point(20, 48);
            this.panelToolbar.Name = "panelToolbar";
            this.panelToolbar.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.panelToolbar.Size = new System.Drawing.Size(680, 52);
            this.panelToolbar.TabIndex = 1;
            this.panelToolbar.Controls.Add(this.btnSelectAll);
            this.panelToolbar.Controls.Add(this.btnClearAll);

            // btnSelectAll
            this.btnSelectAll.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnSelectAll.Text = "Tümünü Seç";
            this.btnSelectAll.Name = "btnSelectAll";
            this.btnSelectAll.Location = new System.Drawing.Point(0, 10);
            this.btnSelectAll.Size = new System.Drawing.Size(120, 42);
            this.btnSelectAll.TabIndex = 0;
            this.btnSelectAll.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.btnSelectAll.Appearance.Options.UseFont = true;

            // btnClearAll
            this.btnClearAll.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnClearAll.Text = "Temizle";
            this.btnClearAll.Name = "btnClearAll";
            this.btnClearAll.Location = new System.Drawing.Point(120, 10);
            this.btnClearAll.Size = new System.Drawing.Size(120, 42);
            this.btnClearAll.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this.btnClearAll.TabIndex = 1;
            this.btnClearAll.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.btnClearAll.Appearance.Options.UseFont = true;

            // lblUserInfo
            this.lblUserInfo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblUserInfo.Location = new System.Drawing.Point(20, 20);
            this.lblUserInfo.Name = "lblUserInfo";
            this.lblUserInfo.Size = new System.Drawing.Size(147, 30);
            this.lblUserInfo.TabIndex = 0;
            this.lblUserInfo.Text = "Seçili Kullanıcı: ";
            this.lblUserInfo.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.lblUserInfo.Appearance.Options.UseFont = true;

            // panelBottom
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelBottom.Location = new System.Drawing.Point(0, 432);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Padding = new System.Windows.Forms.Padding(20, 20, 20, 20);
            this.panelBottom.Size = new System.Drawing.Size(720, 88);
            this.panelBottom.TabIndex = 2;
            this.panelBottom.Controls.Add(this.btnSave);
            this.panelBottom.Controls.Add(this.btnCancel);

            // btnSave
            this.btnSave.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnSave.Text = "Kaydet";
            this.btnSave.Name = "btnSave";
            this.btnSave.Location = new System.Drawing.Point(440, 20);
            this.btnSave.Size = new System.Drawing.Size(130, 48);
            this.btnSave.TabIndex = 0;
            this.btnSave.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.btnSave.Appearance.Options.UseFont = true;

            // btnCancel
            this.btnCancel.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnCancel.Text = "Kapat";
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Location = new System.Drawing.Point(570, 20);
            this.btnCancel.Size = new System.Drawing.Size(130, 48);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.btnCancel.Appearance.Options.UseFont = true;

            // groupPosYetkileri
            this.groupPosYetkileri.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupPosYetkileri.Text = "POS Yetkileri";
            this.groupPosYetkileri.Name = "groupPosYetkileri";
            this.groupPosYetkileri.Location = new System.Drawing.Point(20, 110);
            this.groupPosYetkileri.Size = new System.Drawing.Size(680, 322);
            this.groupPosYetkileri.TabIndex = 1;
            this.groupPosYetkileri.AppearanceCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.groupPosYetkileri.AppearanceCaption.Options.UseFont = true;
            this.groupPosYetkileri.Controls.Add(this.tableYetkiler);

            // tableYetkiler
            this.tableYetkiler.ColumnCount = 2;
            this.tableYetkiler.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableYetkiler.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableYetkiler.Controls.Add(this.chkAuthUrunSil, 0, 0);
            this.tableYetkiler.Controls.Add(this.chkAuthSepetSil, 0, 1);
            this.tableYetkiler.Controls.Add(this.chkAuthSepetteUrunSil, 0, 2);
            this.tableYetkiler.Controls.Add(this.chkAuthIndirimYap, 0, 3);
            this.tableYetkiler.Controls.Add(this.chkAuthFiyatDegistir, 0, 4);
            this.tableYetkiler.Controls.Add(this.chkAuthMusteriTahsilat, 0, 5);
            this.tableYetkiler.Controls.Add(this.chkAuthVeresiyeSatis, 0, 6);
            this.tableYetkiler.Controls.Add(this.chkAuthNakitSatis, 0, 7);
            this.tableYetkiler.Controls.Add(this.chkAuthKartliSatis, 1, 0);
            this.tableYetkiler.Controls.Add(this.chkAuthParcaliOdeme, 1, 1);
            this.tableYetkiler.Controls.Add(this.chkAuthRaporGor, 1, 2);
            this.tableYetkiler.Controls.Add(this.chkAuthKullaniciAyarlari, 1, 3);
            this.tableYetkiler.Controls.Add(this.chkAuthTeraziAyarlari, 1, 4);
            this.tableYetkiler.Controls.Add(this.chkAuthYaziciAyarlari, 1, 5);
            this.tableYetkiler.Controls.Add(this.chkAuthYazarkasaAyarlari, 1, 6);
            this.tableYetkiler.Controls.Add(this.chkAuthFaturaKes, 1, 7);
            this.tableYetkiler.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableYetkiler.Location = new System.Drawing.Point(2, 28);
            this.tableYetkiler.Name = "tableYetkiler";
            this.tableYetkiler.Padding = new System.Windows.Forms.Padding(15, 15, 15, 15);
            this.tableYetkiler.Size = new System.Drawing.Size(676, 292);
            this.tableYetkiler.RowCount = 8;
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 12.5F));
            this.tableYetkiler.TabIndex = 0;

            System.Drawing.Font checkFont = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));

            // chkAuthUrunSil
            this.chkAuthUrunSil.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthUrunSil.Text = "Ürün Silme";
            this.chkAuthUrunSil.Name = "chkAuthUrunSil";
            this.chkAuthUrunSil.Location = new System.Drawing.Point(18, 18);
            this.chkAuthUrunSil.Size = new System.Drawing.Size(317, 26);
            this.chkAuthUrunSil.TabIndex = 0;
            this.chkAuthUrunSil.Properties.Appearance.Font = checkFont;
            this.chkAuthUrunSil.Properties.Appearance.Options.UseFont = true;

            // chkAuthSepetSil
            this.chkAuthSepetSil.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthSepetSil.Text = "Sepet Silme";
            this.chkAuthSepetSil.Name = "chkAuthSepetSil";
            this.chkAuthSepetSil.Location = new System.Drawing.Point(18, 50);
            this.chkAuthSepetSil.Size = new System.Drawing.Size(317, 26);
            this.chkAuthSepetSil.TabIndex = 1;
            this.chkAuthSepetSil.Properties.Appearance.Font = checkFont;
            this.chkAuthSepetSil.Properties.Appearance.Options.UseFont = true;

            // chkAuthSepetteUrunSil
            this.chkAuthSepetteUrunSil.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthSepetteUrunSil.Text = "Sepetten Ürün Silebilme";
            this.chkAuthSepetteUrunSil.Name = "chkAuthSepetteUrunSil";
            this.chkAuthSepetteUrunSil.Location = new System.Drawing.Point(18, 82);
            this.chkAuthSepetteUrunSil.Size = new System.Drawing.Size(317, 26);
            this.chkAuthSepetteUrunSil.TabIndex = 2;
            this.chkAuthSepetteUrunSil.Properties.Appearance.Font = checkFont;
            this.chkAuthSepetteUrunSil.Properties.Appearance.Options.UseFont = true;

            // chkAuthIndirimYap
            this.chkAuthIndirimYap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthIndirimYap.Text = "İndirim Yapabilme";
            this.chkAuthIndirimYap.Name = "chkAuthIndirimYap";
            this.chkAuthIndirimYap.Location = new System.Drawing.Point(18, 114);
            this.chkAuthIndirimYap.Size = new System.Drawing.Size(317, 26);
            this.chkAuthIndirimYap.TabIndex = 3;
            this.chkAuthIndirimYap.Properties.Appearance.Font = checkFont;
            this.chkAuthIndirimYap.Properties.Appearance.Options.UseFont = true;

            // chkAuthFiyatDegistir
            this.chkAuthFiyatDegistir.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthFiyatDegistir.Text = "Fiyat Değiştirebilme";
            this.chkAuthFiyatDegistir.Name = "chkAuthFiyatDegistir";
            this.chkAuthFiyatDegistir.Location = new System.Drawing.Point(18, 146);
            this.chkAuthFiyatDegistir.Size = new System.Drawing.Size(317, 26);
            this.chkAuthFiyatDegistir.TabIndex = 4;
            this.chkAuthFiyatDegistir.Properties.Appearance.Font = checkFont;
            this.chkAuthFiyatDegistir.Properties.Appearance.Options.UseFont = true;

            // chkAuthMusteriTahsilat
            this.chkAuthMusteriTahsilat.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthMusteriTahsilat.Text = "Müşteri Tahsilatı Yapabilme";
            this.chkAuthMusteriTahsilat.Name = "chkAuthMusteriTahsilat";
            this.chkAuthMusteriTahsilat.Location = new System.Drawing.Point(18, 178);
            this.chkAuthMusteriTahsilat.Size = new System.Drawing.Size(317, 26);
            this.chkAuthMusteriTahsilat.TabIndex = 5;
            this.chkAuthMusteriTahsilat.Properties.Appearance.Font = checkFont;
            this.chkAuthMusteriTahsilat.Properties.Appearance.Options.UseFont = true;

            // chkAuthVeresiyeSatis
            this.chkAuthVeresiyeSatis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthVeresiyeSatis.Text = "Veresiye Satış Yapabilme";
            this.chkAuthVeresiyeSatis.Name = "chkAuthVeresiyeSatis";
            this.chkAuthVeresiyeSatis.Location = new System.Drawing.Point(18, 210);
            this.chkAuthVeresiyeSatis.Size = new System.Drawing.Size(317, 26);
            this.chkAuthVeresiyeSatis.TabIndex = 6;
            this.chkAuthVeresiyeSatis.Properties.Appearance.Font = checkFont;
            this.chkAuthVeresiyeSatis.Properties.Appearance.Options.UseFont = true;

            // chkAuthNakitSatis
            this.chkAuthNakitSatis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthNakitSatis.Text = "Nakit Satış Yapabilme";
            this.chkAuthNakitSatis.Name = "chkAuthNakitSatis";
            this.chkAuthNakitSatis.Location = new System.Drawing.Point(18, 242);
            this.chkAuthNakitSatis.Size = new System.Drawing.Size(317, 32);
            this.chkAuthNakitSatis.TabIndex = 7;
            this.chkAuthNakitSatis.Properties.Appearance.Font = checkFont;
            this.chkAuthNakitSatis.Properties.Appearance.Options.UseFont = true;

            // chkAuthKartliSatis
            this.chkAuthKartliSatis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthKartliSatis.Text = "Kredi Kartı Satış Yapabilme";
            this.chkAuthKartliSatis.Name = "chkAuthKartliSatis";
            this.chkAuthKartliSatis.Location = new System.Drawing.Point(341, 18);
            this.chkAuthKartliSatis.Size = new System.Drawing.Size(317, 26);
            this.chkAuthKartliSatis.TabIndex = 8;
            this.chkAuthKartliSatis.Properties.Appearance.Font = checkFont;
            this.chkAuthKartliSatis.Properties.Appearance.Options.UseFont = true;

            // chkAuthParcaliOdeme
            this.chkAuthParcaliOdeme.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthParcaliOdeme.Text = "Parçalı Ödeme Yapabilme";
            this.chkAuthParcaliOdeme.Name = "chkAuthParcaliOdeme";
            this.chkAuthParcaliOdeme.Location = new System.Drawing.Point(341, 50);
            this.chkAuthParcaliOdeme.Size = new System.Drawing.Size(317, 26);
            this.chkAuthParcaliOdeme.TabIndex = 9;
            this.chkAuthParcaliOdeme.Properties.Appearance.Font = checkFont;
            this.chkAuthParcaliOdeme.Properties.Appearance.Options.UseFont = true;

            // chkAuthRaporGor
            this.chkAuthRaporGor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthRaporGor.Text = "Raporları Görebilme";
            this.chkAuthRaporGor.Name = "chkAuthRaporGor";
            this.chkAuthRaporGor.Location = new System.Drawing.Point(341, 82);
            this.chkAuthRaporGor.Size = new System.Drawing.Size(317, 26);
            this.chkAuthRaporGor.TabIndex = 10;
            this.chkAuthRaporGor.Properties.Appearance.Font = checkFont;
            this.chkAuthRaporGor.Properties.Appearance.Options.UseFont = true;

            // chkAuthKullaniciAyarlari
            this.chkAuthKullaniciAyarlari.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthKullaniciAyarlari.Text = "Kullanıcı Ayarlarına Girebilme";
            this.chkAuthKullaniciAyarlari.Name = "chkAuthKullaniciAyarlari";
            this.chkAuthKullaniciAyarlari.Location = new System.Drawing.Point(341, 114);
            this.chkAuthKullaniciAyarlari.Size = new System.Drawing.Size(317, 26);
            this.chkAuthKullaniciAyarlari.TabIndex = 11;
            this.chkAuthKullaniciAyarlari.Properties.Appearance.Font = checkFont;
            this.chkAuthKullaniciAyarlari.Properties.Appearance.Options.UseFont = true;

            // chkAuthTeraziAyarlari
            this.chkAuthTeraziAyarlari.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthTeraziAyarlari.Text = "Terazi Ayarlarına Girebilme";
            this.chkAuthTeraziAyarlari.Name = "chkAuthTeraziAyarlari";
            this.chkAuthTeraziAyarlari.Location = new System.Drawing.Point(341, 146);
            this.chkAuthTeraziAyarlari.Size = new System.Drawing.Size(317, 26);
            this.chkAuthTeraziAyarlari.TabIndex = 12;
            this.chkAuthTeraziAyarlari.Properties.Appearance.Font = checkFont;
            this.chkAuthTeraziAyarlari.Properties.Appearance.Options.UseFont = true;

            // chkAuthYaziciAyarlari
            this.chkAuthYaziciAyarlari.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthYaziciAyarlari.Text = "Yazıcı Ayarlarına Girebilme";
            this.chkAuthYaziciAyarlari.Name = "chkAuthYaziciAyarlari";
            this.chkAuthYaziciAyarlari.Location = new System.Drawing.Point(341, 178);
            this.chkAuthYaziciAyarlari.Size = new System.Drawing.Size(317, 26);
            this.chkAuthYaziciAyarlari.TabIndex = 13;
            this.chkAuthYaziciAyarlari.Properties.Appearance.Font = checkFont;
            this.chkAuthYaziciAyarlari.Properties.Appearance.Options.UseFont = true;

            // chkAuthYazarkasaAyarlari
            this.chkAuthYazarkasaAyarlari.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthYazarkasaAyarlari.Text = "Yazarkasa Ayarlarına Girebilme";
            this.chkAuthYazarkasaAyarlari.Name = "chkAuthYazarkasaAyarlari";
            this.chkAuthYazarkasaAyarlari.Location = new System.Drawing.Point(341, 210);
            this.chkAuthYazarkasaAyarlari.Size = new System.Drawing.Size(317, 26);
            this.chkAuthYazarkasaAyarlari.TabIndex = 14;
            this.chkAuthYazarkasaAyarlari.Properties.Appearance.Font = checkFont;
            this.chkAuthYazarkasaAyarlari.Properties.Appearance.Options.UseFont = true;

            // chkAuthFaturaKes
            this.chkAuthFaturaKes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chkAuthFaturaKes.Text = "Fatura Kesebilme";
            this.chkAuthFaturaKes.Name = "chkAuthFaturaKes";
            this.chkAuthFaturaKes.Location = new System.Drawing.Point(341, 242);
            this.chkAuthFaturaKes.Size = new System.Drawing.Size(317, 32);
            this.chkAuthFaturaKes.TabIndex = 15;
            this.chkAuthFaturaKes.Properties.Appearance.Font = checkFont;
            this.chkAuthFaturaKes.Properties.Appearance.Options.UseFont = true;

            // Add controls to form
            this.Controls.Add(this.groupPosYetkileri);
            this.Controls.Add(this.panelBottom);
            this.Controls.Add(this.panelTop);

            ((System.ComponentModel.ISupportInitialize)(this.panelTop)).EndInit();
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelToolbar)).EndInit();
            this.panelToolbar.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelBottom)).EndInit();
            this.panelBottom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.groupPosYetkileri)).EndInit();
            this.groupPosYetkileri.ResumeLayout(false);
            this.tableYetkiler.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthUrunSil.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthSepetSil.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthSepetteUrunSil.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthIndirimYap.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthFiyatDegistir.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthMusteriTahsilat.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthVeresiyeSatis.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthNakitSatis.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthKartliSatis.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthParcaliOdeme.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthRaporGor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthKullaniciAyarlari.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthTeraziAyarlari.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthYaziciAyarlari.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthYazarkasaAyarlari.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuthFaturaKes.Properties)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
