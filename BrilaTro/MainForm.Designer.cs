namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, System.Windows.Forms.IMessageFilter
    {
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle gridHeaderStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle gridCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            panelRoot = new System.Windows.Forms.Panel();
            tableLayoutRoot = new System.Windows.Forms.TableLayoutPanel();
            panelHeader = new System.Windows.Forms.Panel();
            tableLayoutHeader = new System.Windows.Forms.TableLayoutPanel();
            lblHeaderBrand = new System.Windows.Forms.Label();
            flowHeaderMid = new System.Windows.Forms.FlowLayoutPanel();
            lblHeaderUser = new System.Windows.Forms.Label();
            lblHeaderBranch = new System.Windows.Forms.Label();
            panelHeaderFill = new System.Windows.Forms.Panel();
            flowHeaderRight = new System.Windows.Forms.FlowLayoutPanel();
            lblHeaderCloudSyncBadge = new System.Windows.Forms.Label();
            btnHeaderFiscalMode = new DevExpress.XtraEditors.SimpleButton();
            btnHeaderCloudConnection = new DevExpress.XtraEditors.SimpleButton();
            btnHeaderSettings = new DevExpress.XtraEditors.SimpleButton();
            lblClock = new System.Windows.Forms.Label();
            btnHeaderClose = new DevExpress.XtraEditors.SimpleButton();
            tableLayoutMain = new System.Windows.Forms.TableLayoutPanel();
            panelLeftOuter = new System.Windows.Forms.Panel();
            panelLeftCard = new System.Windows.Forms.Panel();
            tableLayoutLeft = new System.Windows.Forms.TableLayoutPanel();
            panelProductSearch = new System.Windows.Forms.Panel();
            tableLayoutProductSearch = new System.Windows.Forms.TableLayoutPanel();
            lblCaptionProductSearch = new System.Windows.Forms.Label();
            txtProductSearch = new DevExpress.XtraEditors.TextEdit();
            lblCaptionGroups = new System.Windows.Forms.Label();
            panelGroupScroll = new System.Windows.Forms.Panel();
            flowGroups = new System.Windows.Forms.FlowLayoutPanel();
            lblCaptionProducts = new System.Windows.Forms.Label();
            panelProductHost = new System.Windows.Forms.Panel();
            flowProducts = new System.Windows.Forms.FlowLayoutPanel();
            panelCenterOuter = new System.Windows.Forms.Panel();
            panelCenterCard = new System.Windows.Forms.Panel();
            tableLayoutCenter = new System.Windows.Forms.TableLayoutPanel();
            panelBarcodeRow = new System.Windows.Forms.Panel();
            tableLayoutBarcode = new System.Windows.Forms.TableLayoutPanel();
            txtBarcode = new DevExpress.XtraEditors.TextEdit();
            btnBarcodeSearch = new DevExpress.XtraEditors.SimpleButton();
            gridCart = new System.Windows.Forms.DataGridView();
            ColProduct = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColQty = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColPrice = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColDisc = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColLine = new System.Windows.Forms.DataGridViewTextBoxColumn();
            panelCartFooter = new System.Windows.Forms.Panel();
            tableLayoutCartFooter = new System.Windows.Forms.TableLayoutPanel();
            tableLayoutTotals = new System.Windows.Forms.TableLayoutPanel();
            lblSubtotalCaption = new System.Windows.Forms.Label();
            lblSubtotalValue = new System.Windows.Forms.Label();
            lblServiceFeeCaption = new System.Windows.Forms.Label();
            lblServiceFeeValue = new System.Windows.Forms.Label();
            lblDiscountCaption = new System.Windows.Forms.Label();
            lblDiscountValue = new System.Windows.Forms.Label();
            lblTaxCaption = new System.Windows.Forms.Label();
            lblTaxValue = new System.Windows.Forms.Label();
            lblGrandCaption = new System.Windows.Forms.Label();
            lblGrandValue = new System.Windows.Forms.Label();
            tableLayoutCartFooterActions = new System.Windows.Forms.TableLayoutPanel();
            btnClearCart = new DevExpress.XtraEditors.SimpleButton();
            btnCancelReceipt = new DevExpress.XtraEditors.SimpleButton();
            panelRightOuter = new System.Windows.Forms.Panel();
            panelRightCard = new System.Windows.Forms.Panel();
            tableLayoutRightRoot = new System.Windows.Forms.TableLayoutPanel();
            tableLayoutRightQuick = new System.Windows.Forms.TableLayoutPanel();
            panelSelectedCustomer = new System.Windows.Forms.Panel();
            tableLayoutSelectedCustomer = new System.Windows.Forms.TableLayoutPanel();
            lblSelectedCustomerName = new System.Windows.Forms.Label();
            lblSelectedCustomerPhone = new System.Windows.Forms.Label();
            lblSelectedCustomerBalance = new System.Windows.Forms.Label();
            btnActionCustomer = new DevExpress.XtraEditors.SimpleButton();
            btnRightQuickDayEnd = new DevExpress.XtraEditors.SimpleButton();
            btnActionHold = new DevExpress.XtraEditors.SimpleButton();
            btnActionCustomerCollection = new DevExpress.XtraEditors.SimpleButton();
            panelRightNumpadHost = new System.Windows.Forms.Panel();
            tableLayoutRightPayments = new System.Windows.Forms.TableLayoutPanel();
            btnPayCash = new DevExpress.XtraEditors.SimpleButton();
            btnPayCard = new DevExpress.XtraEditors.SimpleButton();
            btnPayCredit = new DevExpress.XtraEditors.SimpleButton();
            btnPayMeal = new DevExpress.XtraEditors.SimpleButton();
            btnServiceFee = new DevExpress.XtraEditors.SimpleButton();
            btnPayPartial = new DevExpress.XtraEditors.SimpleButton();
            btnInvoice = new DevExpress.XtraEditors.SimpleButton();
            panelRoot.SuspendLayout();
            tableLayoutRoot.SuspendLayout();
            panelHeader.SuspendLayout();
            tableLayoutHeader.SuspendLayout();
            flowHeaderMid.SuspendLayout();
            flowHeaderRight.SuspendLayout();
            tableLayoutMain.SuspendLayout();
            panelLeftOuter.SuspendLayout();
            panelLeftCard.SuspendLayout();
            tableLayoutLeft.SuspendLayout();
            panelProductSearch.SuspendLayout();
            tableLayoutProductSearch.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(txtProductSearch.Properties)).BeginInit();
            panelGroupScroll.SuspendLayout();
            panelProductHost.SuspendLayout();
            panelCenterOuter.SuspendLayout();
            panelCenterCard.SuspendLayout();
            tableLayoutCenter.SuspendLayout();
            panelBarcodeRow.SuspendLayout();
            tableLayoutBarcode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(txtBarcode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridCart)).BeginInit();
            panelCartFooter.SuspendLayout();
            tableLayoutCartFooter.SuspendLayout();
            tableLayoutTotals.SuspendLayout();
            tableLayoutCartFooterActions.SuspendLayout();
            panelRightOuter.SuspendLayout();
            panelRightCard.SuspendLayout();
            tableLayoutRightRoot.SuspendLayout();
            tableLayoutRightQuick.SuspendLayout();
            panelSelectedCustomer.SuspendLayout();
            tableLayoutSelectedCustomer.SuspendLayout();
            tableLayoutRightPayments.SuspendLayout();
            SuspendLayout();
            // 
            // panelRoot
            // 
            panelRoot.BackColor = System.Drawing.Color.FromArgb(251, 248, 250);
            panelRoot.Controls.Add(tableLayoutRoot);
            panelRoot.Dock = System.Windows.Forms.DockStyle.Fill;
            panelRoot.Location = new System.Drawing.Point(0, 0);
            panelRoot.Name = "panelRoot";
            panelRoot.Size = new System.Drawing.Size(1280, 780);
            panelRoot.TabIndex = 0;
            // 
            // tableLayoutRoot
            // 
            tableLayoutRoot.ColumnCount = 1;
            tableLayoutRoot.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutRoot.Controls.Add(panelHeader, 0, 0);
            tableLayoutRoot.Controls.Add(tableLayoutMain, 0, 1);
            tableLayoutRoot.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutRoot.Location = new System.Drawing.Point(0, 0);
            tableLayoutRoot.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutRoot.Name = "tableLayoutRoot";
            tableLayoutRoot.RowCount = 2;
            tableLayoutRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 78F));
            tableLayoutRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutRoot.Size = new System.Drawing.Size(1280, 780);
            tableLayoutRoot.TabIndex = 0;
            // 
            // panelHeader
            // 
            panelHeader.BackColor = System.Drawing.Color.White;
            panelHeader.Controls.Add(tableLayoutHeader);
            panelHeader.Dock = System.Windows.Forms.DockStyle.Fill;
            panelHeader.Location = new System.Drawing.Point(3, 3);
            panelHeader.Name = "panelHeader";
            panelHeader.Padding = new System.Windows.Forms.Padding(16, 8, 16, 8);
            panelHeader.Size = new System.Drawing.Size(1274, 72);
            panelHeader.TabIndex = 1;
            // 
            // tableLayoutHeader
            // 
            tableLayoutHeader.ColumnCount = 4;
            tableLayoutHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutHeader.Controls.Add(lblHeaderBrand, 0, 0);
            tableLayoutHeader.Controls.Add(flowHeaderMid, 1, 0);
            tableLayoutHeader.Controls.Add(panelHeaderFill, 2, 0);
            tableLayoutHeader.Controls.Add(flowHeaderRight, 3, 0);
            tableLayoutHeader.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutHeader.Location = new System.Drawing.Point(16, 8);
            tableLayoutHeader.Name = "tableLayoutHeader";
            tableLayoutHeader.RowCount = 1;
            tableLayoutHeader.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutHeader.Size = new System.Drawing.Size(1242, 56);
            tableLayoutHeader.TabIndex = 0;
            // 
            // lblHeaderBrand
            // 
            lblHeaderBrand.AutoSize = true;
            lblHeaderBrand.Dock = System.Windows.Forms.DockStyle.Fill;
            lblHeaderBrand.Font = new System.Drawing.Font("Segoe UI Semibold", 14.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblHeaderBrand.ForeColor = System.Drawing.Color.FromArgb(32, 34, 42);
            lblHeaderBrand.Location = new System.Drawing.Point(0, 0);
            lblHeaderBrand.Margin = new System.Windows.Forms.Padding(0, 0, 28, 0);
            lblHeaderBrand.Name = "lblHeaderBrand";
            lblHeaderBrand.Size = new System.Drawing.Size(170, 56);
            lblHeaderBrand.TabIndex = 0;
            lblHeaderBrand.Text = "PelvaZa POS";
            lblHeaderBrand.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // flowHeaderMid
            // 
            flowHeaderMid.AutoSize = true;
            flowHeaderMid.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flowHeaderMid.BackColor = System.Drawing.Color.White;
            flowHeaderMid.Controls.Add(lblHeaderUser);
            flowHeaderMid.Controls.Add(lblHeaderBranch);
            flowHeaderMid.Dock = System.Windows.Forms.DockStyle.Fill;
            flowHeaderMid.Location = new System.Drawing.Point(198, 0);
            flowHeaderMid.Margin = new System.Windows.Forms.Padding(0);
            flowHeaderMid.Name = "flowHeaderMid";
            flowHeaderMid.Size = new System.Drawing.Size(278, 56);
            flowHeaderMid.TabIndex = 1;
            flowHeaderMid.WrapContents = false;
            // 
            // lblHeaderUser
            // 
            lblHeaderUser.AutoSize = true;
            lblHeaderUser.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblHeaderUser.ForeColor = System.Drawing.Color.FromArgb(90, 94, 102);
            lblHeaderUser.Location = new System.Drawing.Point(0, 9);
            lblHeaderUser.Margin = new System.Windows.Forms.Padding(0, 9, 20, 0);
            lblHeaderUser.Name = "lblHeaderUser";
            lblHeaderUser.Size = new System.Drawing.Size(55, 19);
            lblHeaderUser.TabIndex = 0;
            lblHeaderUser.Text = "Kasiyer:";
            // 
            // lblHeaderBranch
            // 
            lblHeaderBranch.AutoSize = true;
            lblHeaderBranch.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblHeaderBranch.ForeColor = System.Drawing.Color.FromArgb(90, 94, 102);
            lblHeaderBranch.Location = new System.Drawing.Point(75, 9);
            lblHeaderBranch.Margin = new System.Windows.Forms.Padding(0, 9, 20, 0);
            lblHeaderBranch.Name = "lblHeaderBranch";
            lblHeaderBranch.Size = new System.Drawing.Size(183, 19);
            lblHeaderBranch.TabIndex = 1;
            lblHeaderBranch.Text = "Şube / Kasa: Merkez · Kasa 1";
            // 
            // panelHeaderFill
            // 
            panelHeaderFill.BackColor = System.Drawing.Color.White;
            panelHeaderFill.Dock = System.Windows.Forms.DockStyle.Fill;
            panelHeaderFill.Location = new System.Drawing.Point(476, 0);
            panelHeaderFill.Margin = new System.Windows.Forms.Padding(0);
            panelHeaderFill.Name = "panelHeaderFill";
            panelHeaderFill.Size = new System.Drawing.Size(166, 56);
            panelHeaderFill.TabIndex = 2;
            // 
            // flowHeaderRight
            // 
            flowHeaderRight.AutoSize = true;
            flowHeaderRight.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flowHeaderRight.BackColor = System.Drawing.Color.White;
            flowHeaderRight.Controls.Add(lblHeaderCloudSyncBadge);
            flowHeaderRight.Controls.Add(btnHeaderFiscalMode);
            flowHeaderRight.Controls.Add(btnHeaderCloudConnection);
            flowHeaderRight.Controls.Add(btnHeaderSettings);
            flowHeaderRight.Controls.Add(lblClock);
            flowHeaderRight.Controls.Add(btnHeaderClose);
            flowHeaderRight.Dock = System.Windows.Forms.DockStyle.Fill;
            flowHeaderRight.Location = new System.Drawing.Point(642, 0);
            flowHeaderRight.Margin = new System.Windows.Forms.Padding(0);
            flowHeaderRight.Name = "flowHeaderRight";
            flowHeaderRight.Size = new System.Drawing.Size(600, 56);
            flowHeaderRight.TabIndex = 3;
            flowHeaderRight.WrapContents = false;
            // 
            // lblHeaderCloudSyncBadge
            // 
            lblHeaderCloudSyncBadge.AutoSize = true;
            lblHeaderCloudSyncBadge.BackColor = System.Drawing.Color.FromArgb(230, 232, 238);
            lblHeaderCloudSyncBadge.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblHeaderCloudSyncBadge.ForeColor = System.Drawing.Color.FromArgb(90, 94, 102);
            lblHeaderCloudSyncBadge.Location = new System.Drawing.Point(0, 8);
            lblHeaderCloudSyncBadge.Margin = new System.Windows.Forms.Padding(0, 8, 8, 0);
            lblHeaderCloudSyncBadge.Name = "lblHeaderCloudSyncBadge";
            lblHeaderCloudSyncBadge.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblHeaderCloudSyncBadge.Size = new System.Drawing.Size(45, 23);
            lblHeaderCloudSyncBadge.TabIndex = 5;
            lblHeaderCloudSyncBadge.Text = "  …  ";
            lblHeaderCloudSyncBadge.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnHeaderFiscalMode
            // 
            btnHeaderFiscalMode.Appearance.BackColor = System.Drawing.Color.FromArgb(46, 125, 50);
            btnHeaderFiscalMode.Appearance.BorderColor = System.Drawing.Color.FromArgb(27, 94, 32);
            btnHeaderFiscalMode.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnHeaderFiscalMode.Appearance.ForeColor = System.Drawing.Color.White;
            btnHeaderFiscalMode.Appearance.Options.UseBackColor = true;
            btnHeaderFiscalMode.Appearance.Options.UseBorderColor = true;
            btnHeaderFiscalMode.Appearance.Options.UseFont = true;
            btnHeaderFiscalMode.Appearance.Options.UseForeColor = true;
            btnHeaderFiscalMode.Cursor = System.Windows.Forms.Cursors.Hand;
            btnHeaderFiscalMode.Location = new System.Drawing.Point(53, 2);
            btnHeaderFiscalMode.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnHeaderFiscalMode.LookAndFeel.UseDefaultLookAndFeel = false;
            btnHeaderFiscalMode.Margin = new System.Windows.Forms.Padding(0, 2, 10, 0);
            btnHeaderFiscalMode.MinimumSize = new System.Drawing.Size(82, 34);
            btnHeaderFiscalMode.Name = "btnHeaderFiscalMode";
            btnHeaderFiscalMode.Size = new System.Drawing.Size(82, 34);
            btnHeaderFiscalMode.TabIndex = 6;
            btnHeaderFiscalMode.Text = "Online";
            btnHeaderFiscalMode.Click += btnHeaderFiscalMode_Click;
            // 
            // btnHeaderCloudConnection
            // 
            btnHeaderCloudConnection.Appearance.BackColor = System.Drawing.Color.FromArgb(240, 248, 255);
            btnHeaderCloudConnection.Appearance.BorderColor = System.Drawing.Color.FromArgb(180, 210, 245);
            btnHeaderCloudConnection.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnHeaderCloudConnection.Appearance.ForeColor = System.Drawing.Color.FromArgb(25, 118, 210);
            btnHeaderCloudConnection.Appearance.Options.UseBackColor = true;
            btnHeaderCloudConnection.Appearance.Options.UseBorderColor = true;
            btnHeaderCloudConnection.Appearance.Options.UseFont = true;
            btnHeaderCloudConnection.Appearance.Options.UseForeColor = true;
            btnHeaderCloudConnection.Cursor = System.Windows.Forms.Cursors.Hand;
            btnHeaderCloudConnection.Location = new System.Drawing.Point(145, 2);
            btnHeaderCloudConnection.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnHeaderCloudConnection.LookAndFeel.UseDefaultLookAndFeel = false;
            btnHeaderCloudConnection.Margin = new System.Windows.Forms.Padding(0, 2, 10, 0);
            btnHeaderCloudConnection.MinimumSize = new System.Drawing.Size(132, 34);
            btnHeaderCloudConnection.Name = "btnHeaderCloudConnection";
            btnHeaderCloudConnection.Size = new System.Drawing.Size(132, 34);
            btnHeaderCloudConnection.TabIndex = 4;
            btnHeaderCloudConnection.Text = "Bulut Bağlantı";
            btnHeaderCloudConnection.Click += btnHeaderCloudConnection_Click;
            // 
            // btnHeaderSettings
            // 
            btnHeaderSettings.Appearance.BackColor = System.Drawing.Color.White;
            btnHeaderSettings.Appearance.BorderColor = System.Drawing.Color.FromArgb(210, 214, 222);
            btnHeaderSettings.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnHeaderSettings.Appearance.ForeColor = System.Drawing.Color.FromArgb(56, 60, 70);
            btnHeaderSettings.Appearance.Options.UseBackColor = true;
            btnHeaderSettings.Appearance.Options.UseBorderColor = true;
            btnHeaderSettings.Appearance.Options.UseFont = true;
            btnHeaderSettings.Appearance.Options.UseForeColor = true;
            btnHeaderSettings.Cursor = System.Windows.Forms.Cursors.Hand;
            btnHeaderSettings.Location = new System.Drawing.Point(287, 2);
            btnHeaderSettings.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnHeaderSettings.LookAndFeel.UseDefaultLookAndFeel = false;
            btnHeaderSettings.Margin = new System.Windows.Forms.Padding(0, 2, 10, 0);
            btnHeaderSettings.MinimumSize = new System.Drawing.Size(138, 34);
            btnHeaderSettings.Name = "btnHeaderSettings";
            btnHeaderSettings.Size = new System.Drawing.Size(138, 34);
            btnHeaderSettings.TabIndex = 3;
            btnHeaderSettings.Text = "Yazarkasa Bağlan";
            btnHeaderSettings.Click += btnHeaderSettings_Click;
            // 
            // lblClock
            // 
            lblClock.AutoSize = true;
            lblClock.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblClock.ForeColor = System.Drawing.Color.FromArgb(44, 48, 58);
            lblClock.Location = new System.Drawing.Point(435, 8);
            lblClock.Margin = new System.Windows.Forms.Padding(0, 8, 12, 0);
            lblClock.Name = "lblClock";
            lblClock.Size = new System.Drawing.Size(65, 20);
            lblClock.TabIndex = 0;
            lblClock.Text = "00:00:00";
            // 
            // btnHeaderClose
            // 
            btnHeaderClose.Appearance.BackColor = System.Drawing.Color.FromArgb(198, 40, 40);
            btnHeaderClose.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnHeaderClose.Appearance.ForeColor = System.Drawing.Color.White;
            btnHeaderClose.Appearance.Options.UseBackColor = true;
            btnHeaderClose.Appearance.Options.UseFont = true;
            btnHeaderClose.Appearance.Options.UseForeColor = true;
            btnHeaderClose.Location = new System.Drawing.Point(512, 2);
            btnHeaderClose.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnHeaderClose.LookAndFeel.UseDefaultLookAndFeel = false;
            btnHeaderClose.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            btnHeaderClose.MinimumSize = new System.Drawing.Size(88, 34);
            btnHeaderClose.Name = "btnHeaderClose";
            btnHeaderClose.Size = new System.Drawing.Size(88, 34);
            btnHeaderClose.TabIndex = 2;
            btnHeaderClose.Text = "Kapat";
            btnHeaderClose.Click += btnHeaderClose_Click;
            // 
            // tableLayoutMain
            // 
            tableLayoutMain.ColumnCount = 3;
            tableLayoutMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 39.5F));
            tableLayoutMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 37.5F));
            tableLayoutMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 23F));
            tableLayoutMain.Controls.Add(panelLeftOuter, 0, 0);
            tableLayoutMain.Controls.Add(panelCenterOuter, 1, 0);
            tableLayoutMain.Controls.Add(panelRightOuter, 2, 0);
            tableLayoutMain.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutMain.Location = new System.Drawing.Point(3, 81);
            tableLayoutMain.Name = "tableLayoutMain";
            tableLayoutMain.Padding = new System.Windows.Forms.Padding(10, 8, 10, 10);
            tableLayoutMain.RowCount = 1;
            tableLayoutMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutMain.Size = new System.Drawing.Size(1274, 696);
            tableLayoutMain.TabIndex = 0;
            // 
            // panelLeftOuter
            // 
            panelLeftOuter.BackColor = System.Drawing.Color.Transparent;
            panelLeftOuter.Controls.Add(panelLeftCard);
            panelLeftOuter.Dock = System.Windows.Forms.DockStyle.Fill;
            panelLeftOuter.Location = new System.Drawing.Point(13, 11);
            panelLeftOuter.Name = "panelLeftOuter";
            panelLeftOuter.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            panelLeftOuter.Size = new System.Drawing.Size(489, 672);
            panelLeftOuter.TabIndex = 1;
            // 
            // panelLeftCard
            // 
            panelLeftCard.BackColor = System.Drawing.Color.White;
            panelLeftCard.Controls.Add(tableLayoutLeft);
            panelLeftCard.Dock = System.Windows.Forms.DockStyle.Fill;
            panelLeftCard.Location = new System.Drawing.Point(0, 0);
            panelLeftCard.Name = "panelLeftCard";
            panelLeftCard.Padding = new System.Windows.Forms.Padding(8);
            panelLeftCard.Size = new System.Drawing.Size(481, 672);
            panelLeftCard.TabIndex = 0;
            // 
            // tableLayoutLeft
            // 
            tableLayoutLeft.ColumnCount = 1;
            tableLayoutLeft.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutLeft.Controls.Add(panelProductSearch, 0, 0);
            tableLayoutLeft.Controls.Add(lblCaptionGroups, 0, 1);
            tableLayoutLeft.Controls.Add(panelGroupScroll, 0, 2);
            tableLayoutLeft.Controls.Add(lblCaptionProducts, 0, 3);
            tableLayoutLeft.Controls.Add(panelProductHost, 0, 4);
            tableLayoutLeft.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutLeft.Location = new System.Drawing.Point(8, 8);
            tableLayoutLeft.Name = "tableLayoutLeft";
            tableLayoutLeft.RowCount = 5;
            tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 96F));
            tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 56F));
            tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutLeft.Size = new System.Drawing.Size(465, 656);
            tableLayoutLeft.TabIndex = 0;
            // 
            // panelProductSearch
            // 
            panelProductSearch.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            panelProductSearch.Controls.Add(tableLayoutProductSearch);
            panelProductSearch.Dock = System.Windows.Forms.DockStyle.Fill;
            panelProductSearch.Location = new System.Drawing.Point(0, 0);
            panelProductSearch.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            panelProductSearch.Name = "panelProductSearch";
            panelProductSearch.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            panelProductSearch.Size = new System.Drawing.Size(465, 92);
            panelProductSearch.TabIndex = 4;
            // 
            // tableLayoutProductSearch
            // 
            tableLayoutProductSearch.ColumnCount = 1;
            tableLayoutProductSearch.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutProductSearch.Controls.Add(lblCaptionProductSearch, 0, 0);
            tableLayoutProductSearch.Controls.Add(txtProductSearch, 0, 1);
            tableLayoutProductSearch.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutProductSearch.Location = new System.Drawing.Point(8, 6);
            tableLayoutProductSearch.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutProductSearch.Name = "tableLayoutProductSearch";
            tableLayoutProductSearch.RowCount = 2;
            tableLayoutProductSearch.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutProductSearch.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            tableLayoutProductSearch.Size = new System.Drawing.Size(449, 80);
            tableLayoutProductSearch.TabIndex = 0;
            // 
            // lblCaptionProductSearch
            // 
            lblCaptionProductSearch.AutoSize = true;
            lblCaptionProductSearch.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCaptionProductSearch.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblCaptionProductSearch.ForeColor = System.Drawing.Color.FromArgb(120, 124, 134);
            lblCaptionProductSearch.Location = new System.Drawing.Point(0, 0);
            lblCaptionProductSearch.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            lblCaptionProductSearch.Name = "lblCaptionProductSearch";
            lblCaptionProductSearch.Size = new System.Drawing.Size(449, 15);
            lblCaptionProductSearch.TabIndex = 0;
            lblCaptionProductSearch.Text = "ÜRÜN ARA";
            // 
            // txtProductSearch
            // 
            txtProductSearch.Dock = System.Windows.Forms.DockStyle.Fill;
            txtProductSearch.Location = new System.Drawing.Point(0, 21);
            txtProductSearch.Margin = new System.Windows.Forms.Padding(0);
            txtProductSearch.Name = "txtProductSearch";
            txtProductSearch.Properties.Appearance.BackColor = System.Drawing.Color.White;
            txtProductSearch.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 10.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            txtProductSearch.Properties.Appearance.Options.UseBackColor = true;
            txtProductSearch.Properties.Appearance.Options.UseFont = true;
            txtProductSearch.Properties.Appearance.Options.UseTextOptions = true;
            txtProductSearch.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            txtProductSearch.Properties.AutoHeight = false;
            txtProductSearch.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            txtProductSearch.Properties.NullValuePrompt = "İsim veya barkod…";
            txtProductSearch.Size = new System.Drawing.Size(449, 59);
            txtProductSearch.TabIndex = 1;
            // 
            // lblCaptionGroups
            // 
            lblCaptionGroups.AutoSize = true;
            lblCaptionGroups.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCaptionGroups.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblCaptionGroups.ForeColor = System.Drawing.Color.FromArgb(120, 124, 134);
            lblCaptionGroups.Location = new System.Drawing.Point(0, 100);
            lblCaptionGroups.Margin = new System.Windows.Forms.Padding(0, 4, 0, 8);
            lblCaptionGroups.Name = "lblCaptionGroups";
            lblCaptionGroups.Size = new System.Drawing.Size(465, 15);
            lblCaptionGroups.TabIndex = 0;
            lblCaptionGroups.Text = "HIZLI MENÜ GRUPLARI";
            // 
            // panelGroupScroll
            // 
            panelGroupScroll.AutoScroll = true;
            panelGroupScroll.AutoScrollMargin = new System.Drawing.Size(0, 8);
            panelGroupScroll.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            panelGroupScroll.Controls.Add(flowGroups);
            panelGroupScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            panelGroupScroll.Location = new System.Drawing.Point(0, 123);
            panelGroupScroll.Margin = new System.Windows.Forms.Padding(0);
            panelGroupScroll.Name = "panelGroupScroll";
            panelGroupScroll.Size = new System.Drawing.Size(465, 56);
            panelGroupScroll.TabIndex = 1;
            // 
            // flowGroups
            // 
            flowGroups.BackColor = System.Drawing.Color.Transparent;
            flowGroups.Location = new System.Drawing.Point(0, 0);
            flowGroups.Margin = new System.Windows.Forms.Padding(0);
            flowGroups.Name = "flowGroups";
            flowGroups.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            flowGroups.Size = new System.Drawing.Size(302, 48);
            flowGroups.TabIndex = 0;
            // 
            // lblCaptionProducts
            // 
            lblCaptionProducts.AutoSize = true;
            lblCaptionProducts.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCaptionProducts.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblCaptionProducts.ForeColor = System.Drawing.Color.FromArgb(120, 124, 134);
            lblCaptionProducts.Location = new System.Drawing.Point(0, 179);
            lblCaptionProducts.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            lblCaptionProducts.Name = "lblCaptionProducts";
            lblCaptionProducts.Size = new System.Drawing.Size(465, 15);
            lblCaptionProducts.TabIndex = 2;
            lblCaptionProducts.Text = "HIZLI MENÜ ÜRÜNLERİ";
            // 
            // panelProductHost
            // 
            panelProductHost.AutoScrollMargin = new System.Drawing.Size(0, 8);
            panelProductHost.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            panelProductHost.Controls.Add(flowProducts);
            panelProductHost.Dock = System.Windows.Forms.DockStyle.Fill;
            panelProductHost.Location = new System.Drawing.Point(0, 202);
            panelProductHost.Margin = new System.Windows.Forms.Padding(0);
            panelProductHost.Name = "panelProductHost";
            panelProductHost.Padding = new System.Windows.Forms.Padding(4);
            panelProductHost.Size = new System.Drawing.Size(465, 454);
            panelProductHost.TabIndex = 3;
            // 
            // flowProducts
            // 
            flowProducts.BackColor = System.Drawing.Color.Transparent;
            flowProducts.Location = new System.Drawing.Point(8, 8);
            flowProducts.Margin = new System.Windows.Forms.Padding(0);
            flowProducts.Name = "flowProducts";
            flowProducts.Padding = new System.Windows.Forms.Padding(4);
            flowProducts.Size = new System.Drawing.Size(286, 492);
            flowProducts.TabIndex = 0;
            // 
            // panelCenterOuter
            // 
            panelCenterOuter.BackColor = System.Drawing.Color.Transparent;
            panelCenterOuter.Controls.Add(panelCenterCard);
            panelCenterOuter.Dock = System.Windows.Forms.DockStyle.Fill;
            panelCenterOuter.Location = new System.Drawing.Point(508, 11);
            panelCenterOuter.Name = "panelCenterOuter";
            panelCenterOuter.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
            panelCenterOuter.Size = new System.Drawing.Size(464, 672);
            panelCenterOuter.TabIndex = 0;
            // 
            // panelCenterCard
            // 
            panelCenterCard.BackColor = System.Drawing.Color.White;
            panelCenterCard.Controls.Add(tableLayoutCenter);
            panelCenterCard.Dock = System.Windows.Forms.DockStyle.Fill;
            panelCenterCard.Location = new System.Drawing.Point(4, 0);
            panelCenterCard.Name = "panelCenterCard";
            panelCenterCard.Padding = new System.Windows.Forms.Padding(14);
            panelCenterCard.Size = new System.Drawing.Size(456, 672);
            panelCenterCard.TabIndex = 0;
            // 
            // tableLayoutCenter
            // 
            tableLayoutCenter.ColumnCount = 1;
            tableLayoutCenter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutCenter.Controls.Add(panelBarcodeRow, 0, 0);
            tableLayoutCenter.Controls.Add(gridCart, 0, 1);
            tableLayoutCenter.Controls.Add(panelCartFooter, 0, 2);
            tableLayoutCenter.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutCenter.Location = new System.Drawing.Point(14, 14);
            tableLayoutCenter.Name = "tableLayoutCenter";
            tableLayoutCenter.RowCount = 3;
            tableLayoutCenter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            tableLayoutCenter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutCenter.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutCenter.Size = new System.Drawing.Size(428, 644);
            tableLayoutCenter.TabIndex = 0;
            // 
            // panelBarcodeRow
            // 
            panelBarcodeRow.Controls.Add(tableLayoutBarcode);
            panelBarcodeRow.Dock = System.Windows.Forms.DockStyle.Fill;
            panelBarcodeRow.Location = new System.Drawing.Point(0, 0);
            panelBarcodeRow.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            panelBarcodeRow.MinimumSize = new System.Drawing.Size(0, 46);
            panelBarcodeRow.Name = "panelBarcodeRow";
            panelBarcodeRow.Size = new System.Drawing.Size(428, 46);
            panelBarcodeRow.TabIndex = 0;
            // 
            // tableLayoutBarcode
            // 
            tableLayoutBarcode.ColumnCount = 2;
            tableLayoutBarcode.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutBarcode.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 108F));
            tableLayoutBarcode.Controls.Add(txtBarcode, 0, 0);
            tableLayoutBarcode.Controls.Add(btnBarcodeSearch, 1, 0);
            tableLayoutBarcode.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutBarcode.Location = new System.Drawing.Point(0, 0);
            tableLayoutBarcode.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutBarcode.Name = "tableLayoutBarcode";
            tableLayoutBarcode.RowCount = 1;
            tableLayoutBarcode.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 52F));
            tableLayoutBarcode.Size = new System.Drawing.Size(428, 46);
            tableLayoutBarcode.TabIndex = 0;
            // 
            // txtBarcode
            // 
            txtBarcode.Dock = System.Windows.Forms.DockStyle.Fill;
            txtBarcode.Location = new System.Drawing.Point(0, 0);
            txtBarcode.Margin = new System.Windows.Forms.Padding(0);
            txtBarcode.Name = "txtBarcode";
            txtBarcode.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            txtBarcode.Properties.Appearance.Options.UseFont = true;
            txtBarcode.Properties.Appearance.Options.UseTextOptions = true;
            txtBarcode.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            txtBarcode.Properties.AutoHeight = false;
            txtBarcode.Properties.NullValuePrompt = "Barkod okutun veya ürün ara…";
            txtBarcode.Size = new System.Drawing.Size(320, 52);
            txtBarcode.TabIndex = 0;
            // 
            // btnBarcodeSearch
            // 
            btnBarcodeSearch.Appearance.BackColor = System.Drawing.Color.FromArgb(233, 30, 99);
            btnBarcodeSearch.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnBarcodeSearch.Appearance.ForeColor = System.Drawing.Color.White;
            btnBarcodeSearch.Appearance.Options.UseBackColor = true;
            btnBarcodeSearch.Appearance.Options.UseFont = true;
            btnBarcodeSearch.Appearance.Options.UseForeColor = true;
            btnBarcodeSearch.Dock = System.Windows.Forms.DockStyle.Fill;
            btnBarcodeSearch.Location = new System.Drawing.Point(330, 0);
            btnBarcodeSearch.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnBarcodeSearch.LookAndFeel.UseDefaultLookAndFeel = false;
            btnBarcodeSearch.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            btnBarcodeSearch.Name = "btnBarcodeSearch";
            btnBarcodeSearch.Size = new System.Drawing.Size(98, 52);
            btnBarcodeSearch.TabIndex = 1;
            btnBarcodeSearch.Text = "Ara";
            btnBarcodeSearch.Click += Search_Click;
            // 
            // gridCart
            // 
            gridCart.AllowUserToAddRows = false;
            gridCart.AllowUserToDeleteRows = false;
            gridCart.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            gridCart.BackgroundColor = System.Drawing.Color.White;
            gridCart.BorderStyle = System.Windows.Forms.BorderStyle.None;
            gridHeaderStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            gridHeaderStyle.BackColor = System.Drawing.Color.FromArgb(246, 247, 250);
            gridHeaderStyle.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            gridHeaderStyle.ForeColor = System.Drawing.Color.FromArgb(70, 74, 82);
            gridHeaderStyle.SelectionBackColor = System.Drawing.Color.FromArgb(246, 247, 250);
            gridHeaderStyle.SelectionForeColor = System.Drawing.Color.FromArgb(70, 74, 82);
            gridHeaderStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            gridCart.ColumnHeadersDefaultCellStyle = gridHeaderStyle;
            gridCart.ColumnHeadersHeight = 36;
            gridCart.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { ColProduct, ColQty, ColPrice, ColDisc, ColLine });
            gridCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            gridCellStyle.BackColor = System.Drawing.Color.White;
            gridCellStyle.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            gridCellStyle.ForeColor = System.Drawing.Color.FromArgb(40, 40, 40);
            gridCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(214, 231, 247);
            gridCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(33, 37, 41);
            gridCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            gridCart.DefaultCellStyle = gridCellStyle;
            gridCart.Dock = System.Windows.Forms.DockStyle.Fill;
            gridCart.EnableHeadersVisualStyles = false;
            gridCart.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            gridCart.Location = new System.Drawing.Point(0, 50);
            gridCart.Margin = new System.Windows.Forms.Padding(0);
            gridCart.MultiSelect = false;
            gridCart.Name = "gridCart";
            gridCart.RowHeadersVisible = false;
            gridCart.RowTemplate.Height = 34;
            gridCart.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            gridCart.Size = new System.Drawing.Size(428, 415);
            gridCart.TabIndex = 1;
            // 
            // ColProduct
            // 
            ColProduct.FillWeight = 38F;
            ColProduct.HeaderText = "Ürün";
            ColProduct.Name = "ColProduct";
            // 
            // ColQty
            // 
            ColQty.FillWeight = 12F;
            ColQty.HeaderText = "Miktar";
            ColQty.Name = "ColQty";
            // 
            // ColPrice
            // 
            ColPrice.FillWeight = 18F;
            ColPrice.HeaderText = "Fiyat";
            ColPrice.Name = "ColPrice";
            // 
            // ColDisc
            // 
            ColDisc.FillWeight = 14F;
            ColDisc.HeaderText = "İndirim";
            ColDisc.Name = "ColDisc";
            // 
            // ColLine
            // 
            ColLine.FillWeight = 18F;
            ColLine.HeaderText = "Satır toplam";
            ColLine.Name = "ColLine";
            // 
            // panelCartFooter
            // 
            panelCartFooter.AutoSize = true;
            panelCartFooter.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            panelCartFooter.Controls.Add(tableLayoutCartFooter);
            panelCartFooter.Dock = System.Windows.Forms.DockStyle.Fill;
            panelCartFooter.Location = new System.Drawing.Point(0, 475);
            panelCartFooter.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            panelCartFooter.Name = "panelCartFooter";
            panelCartFooter.Size = new System.Drawing.Size(428, 169);
            panelCartFooter.TabIndex = 2;
            // 
            // tableLayoutCartFooter
            // 
            tableLayoutCartFooter.AutoSize = true;
            tableLayoutCartFooter.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tableLayoutCartFooter.ColumnCount = 1;
            tableLayoutCartFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutCartFooter.Controls.Add(tableLayoutTotals, 0, 0);
            tableLayoutCartFooter.Controls.Add(tableLayoutCartFooterActions, 0, 1);
            tableLayoutCartFooter.Dock = System.Windows.Forms.DockStyle.Top;
            tableLayoutCartFooter.Location = new System.Drawing.Point(0, 0);
            tableLayoutCartFooter.Name = "tableLayoutCartFooter";
            tableLayoutCartFooter.RowCount = 2;
            tableLayoutCartFooter.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutCartFooter.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutCartFooter.Size = new System.Drawing.Size(428, 169);
            tableLayoutCartFooter.TabIndex = 0;
            // 
            // tableLayoutTotals
            // 
            tableLayoutTotals.AutoSize = true;
            tableLayoutTotals.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tableLayoutTotals.ColumnCount = 2;
            tableLayoutTotals.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 55F));
            tableLayoutTotals.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45F));
            tableLayoutTotals.Controls.Add(lblSubtotalCaption, 0, 0);
            tableLayoutTotals.Controls.Add(lblSubtotalValue, 1, 0);
            tableLayoutTotals.Controls.Add(lblServiceFeeCaption, 0, 1);
            tableLayoutTotals.Controls.Add(lblServiceFeeValue, 1, 1);
            tableLayoutTotals.Controls.Add(lblDiscountCaption, 0, 2);
            tableLayoutTotals.Controls.Add(lblDiscountValue, 1, 2);
            tableLayoutTotals.Controls.Add(lblTaxCaption, 0, 3);
            tableLayoutTotals.Controls.Add(lblTaxValue, 1, 3);
            tableLayoutTotals.Controls.Add(lblGrandCaption, 0, 4);
            tableLayoutTotals.Controls.Add(lblGrandValue, 1, 4);
            tableLayoutTotals.Dock = System.Windows.Forms.DockStyle.Top;
            tableLayoutTotals.Location = new System.Drawing.Point(0, 8);
            tableLayoutTotals.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            tableLayoutTotals.Name = "tableLayoutTotals";
            tableLayoutTotals.Padding = new System.Windows.Forms.Padding(12, 10, 12, 8);
            tableLayoutTotals.RowCount = 5;
            tableLayoutTotals.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutTotals.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutTotals.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutTotals.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutTotals.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutTotals.Size = new System.Drawing.Size(428, 105);
            tableLayoutTotals.TabIndex = 0;
            // 
            // lblSubtotalCaption
            // 
            lblSubtotalCaption.AutoSize = true;
            lblSubtotalCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            lblSubtotalCaption.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblSubtotalCaption.ForeColor = System.Drawing.Color.FromArgb(90, 94, 102);
            lblSubtotalCaption.Location = new System.Drawing.Point(15, 10);
            lblSubtotalCaption.Name = "lblSubtotalCaption";
            lblSubtotalCaption.Size = new System.Drawing.Size(216, 19);
            lblSubtotalCaption.TabIndex = 0;
            lblSubtotalCaption.Text = "Ara toplam";
            lblSubtotalCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblSubtotalValue
            // 
            lblSubtotalValue.AutoSize = true;
            lblSubtotalValue.Dock = System.Windows.Forms.DockStyle.Fill;
            lblSubtotalValue.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblSubtotalValue.ForeColor = System.Drawing.Color.FromArgb(44, 48, 58);
            lblSubtotalValue.Location = new System.Drawing.Point(237, 10);
            lblSubtotalValue.Name = "lblSubtotalValue";
            lblSubtotalValue.Size = new System.Drawing.Size(176, 19);
            lblSubtotalValue.TabIndex = 1;
            lblSubtotalValue.Text = "₺0,00";
            lblSubtotalValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblServiceFeeCaption
            // 
            lblServiceFeeCaption.AutoSize = true;
            lblServiceFeeCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            lblServiceFeeCaption.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblServiceFeeCaption.ForeColor = System.Drawing.Color.FromArgb(13, 110, 100);
            lblServiceFeeCaption.Location = new System.Drawing.Point(15, 29);
            lblServiceFeeCaption.Name = "lblServiceFeeCaption";
            lblServiceFeeCaption.Size = new System.Drawing.Size(216, 19);
            lblServiceFeeCaption.TabIndex = 8;
            lblServiceFeeCaption.Text = "Hizmet Bedeli";
            lblServiceFeeCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblServiceFeeCaption.Visible = false;
            // 
            // lblServiceFeeValue
            // 
            lblServiceFeeValue.AutoSize = true;
            lblServiceFeeValue.Dock = System.Windows.Forms.DockStyle.Fill;
            lblServiceFeeValue.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblServiceFeeValue.ForeColor = System.Drawing.Color.FromArgb(13, 110, 100);
            lblServiceFeeValue.Location = new System.Drawing.Point(237, 29);
            lblServiceFeeValue.Name = "lblServiceFeeValue";
            lblServiceFeeValue.Size = new System.Drawing.Size(176, 19);
            lblServiceFeeValue.TabIndex = 9;
            lblServiceFeeValue.Text = "₺0,00";
            lblServiceFeeValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblServiceFeeValue.Visible = false;
            // 
            // lblDiscountCaption
            // 
            lblDiscountCaption.AutoSize = true;
            lblDiscountCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            lblDiscountCaption.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblDiscountCaption.ForeColor = System.Drawing.Color.FromArgb(90, 94, 102);
            lblDiscountCaption.Location = new System.Drawing.Point(15, 29);
            lblDiscountCaption.Name = "lblDiscountCaption";
            lblDiscountCaption.Size = new System.Drawing.Size(216, 19);
            lblDiscountCaption.TabIndex = 2;
            lblDiscountCaption.Text = "İndirim";
            lblDiscountCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblDiscountValue
            // 
            lblDiscountValue.AutoSize = true;
            lblDiscountValue.Dock = System.Windows.Forms.DockStyle.Fill;
            lblDiscountValue.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblDiscountValue.ForeColor = System.Drawing.Color.FromArgb(44, 48, 58);
            lblDiscountValue.Location = new System.Drawing.Point(237, 29);
            lblDiscountValue.Name = "lblDiscountValue";
            lblDiscountValue.Size = new System.Drawing.Size(176, 19);
            lblDiscountValue.TabIndex = 3;
            lblDiscountValue.Text = "₺0,00";
            lblDiscountValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblTaxCaption
            // 
            lblTaxCaption.AutoSize = true;
            lblTaxCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            lblTaxCaption.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblTaxCaption.ForeColor = System.Drawing.Color.FromArgb(90, 94, 102);
            lblTaxCaption.Location = new System.Drawing.Point(15, 48);
            lblTaxCaption.Name = "lblTaxCaption";
            lblTaxCaption.Size = new System.Drawing.Size(216, 19);
            lblTaxCaption.TabIndex = 4;
            lblTaxCaption.Text = "KDV";
            lblTaxCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblTaxValue
            // 
            lblTaxValue.AutoSize = true;
            lblTaxValue.Dock = System.Windows.Forms.DockStyle.Fill;
            lblTaxValue.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblTaxValue.ForeColor = System.Drawing.Color.FromArgb(44, 48, 58);
            lblTaxValue.Location = new System.Drawing.Point(237, 48);
            lblTaxValue.Name = "lblTaxValue";
            lblTaxValue.Size = new System.Drawing.Size(176, 19);
            lblTaxValue.TabIndex = 5;
            lblTaxValue.Text = "₺0,00";
            lblTaxValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblGrandCaption
            // 
            lblGrandCaption.AutoSize = true;
            lblGrandCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            lblGrandCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblGrandCaption.ForeColor = System.Drawing.Color.FromArgb(90, 94, 102);
            lblGrandCaption.Location = new System.Drawing.Point(15, 67);
            lblGrandCaption.Name = "lblGrandCaption";
            lblGrandCaption.Size = new System.Drawing.Size(216, 30);
            lblGrandCaption.TabIndex = 6;
            lblGrandCaption.Text = "Genel toplam";
            lblGrandCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblGrandValue
            // 
            lblGrandValue.AutoSize = true;
            lblGrandValue.Dock = System.Windows.Forms.DockStyle.Fill;
            lblGrandValue.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblGrandValue.ForeColor = System.Drawing.Color.FromArgb(27, 120, 55);
            lblGrandValue.Location = new System.Drawing.Point(237, 67);
            lblGrandValue.Name = "lblGrandValue";
            lblGrandValue.Size = new System.Drawing.Size(176, 30);
            lblGrandValue.TabIndex = 7;
            lblGrandValue.Text = "₺0,00";
            lblGrandValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tableLayoutCartFooterActions
            // 
            tableLayoutCartFooterActions.AutoSize = true;
            tableLayoutCartFooterActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tableLayoutCartFooterActions.ColumnCount = 2;
            tableLayoutCartFooterActions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutCartFooterActions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutCartFooterActions.Controls.Add(btnClearCart, 0, 0);
            tableLayoutCartFooterActions.Controls.Add(btnCancelReceipt, 1, 0);
            tableLayoutCartFooterActions.Dock = System.Windows.Forms.DockStyle.Top;
            tableLayoutCartFooterActions.Location = new System.Drawing.Point(0, 123);
            tableLayoutCartFooterActions.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            tableLayoutCartFooterActions.Name = "tableLayoutCartFooterActions";
            tableLayoutCartFooterActions.RowCount = 1;
            tableLayoutCartFooterActions.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 46F));
            tableLayoutCartFooterActions.Size = new System.Drawing.Size(428, 46);
            tableLayoutCartFooterActions.TabIndex = 1;
            // 
            // btnClearCart
            // 
            btnClearCart.Appearance.BackColor = System.Drawing.Color.FromArgb(52, 152, 219);
            btnClearCart.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnClearCart.Appearance.ForeColor = System.Drawing.Color.White;
            btnClearCart.Appearance.Options.UseBackColor = true;
            btnClearCart.Appearance.Options.UseFont = true;
            btnClearCart.Appearance.Options.UseForeColor = true;
            btnClearCart.Dock = System.Windows.Forms.DockStyle.Fill;
            btnClearCart.Location = new System.Drawing.Point(0, 0);
            btnClearCart.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnClearCart.LookAndFeel.UseDefaultLookAndFeel = false;
            btnClearCart.Margin = new System.Windows.Forms.Padding(0, 0, 4, 0);
            btnClearCart.MinimumSize = new System.Drawing.Size(0, 46);
            btnClearCart.Name = "btnClearCart";
            btnClearCart.Size = new System.Drawing.Size(210, 46);
            btnClearCart.TabIndex = 1;
            btnClearCart.Text = "Sepeti temizle";
            btnClearCart.Click += btnClearCart_Click;
            // 
            // btnCancelReceipt
            // 
            btnCancelReceipt.Appearance.BackColor = System.Drawing.Color.FromArgb(198, 40, 40);
            btnCancelReceipt.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnCancelReceipt.Appearance.ForeColor = System.Drawing.Color.White;
            btnCancelReceipt.Appearance.Options.UseBackColor = true;
            btnCancelReceipt.Appearance.Options.UseFont = true;
            btnCancelReceipt.Appearance.Options.UseForeColor = true;
            btnCancelReceipt.Dock = System.Windows.Forms.DockStyle.Fill;
            btnCancelReceipt.Location = new System.Drawing.Point(218, 0);
            btnCancelReceipt.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnCancelReceipt.LookAndFeel.UseDefaultLookAndFeel = false;
            btnCancelReceipt.Margin = new System.Windows.Forms.Padding(4, 0, 0, 0);
            btnCancelReceipt.MinimumSize = new System.Drawing.Size(0, 46);
            btnCancelReceipt.Name = "btnCancelReceipt";
            btnCancelReceipt.Size = new System.Drawing.Size(210, 46);
            btnCancelReceipt.TabIndex = 2;
            btnCancelReceipt.Text = "Fiş İptal";
            btnCancelReceipt.Click += btnCancelReceipt_Click;
            // 
            // panelRightOuter
            // 
            panelRightOuter.BackColor = System.Drawing.Color.Transparent;
            panelRightOuter.Controls.Add(panelRightCard);
            panelRightOuter.Dock = System.Windows.Forms.DockStyle.Fill;
            panelRightOuter.Location = new System.Drawing.Point(978, 11);
            panelRightOuter.Name = "panelRightOuter";
            panelRightOuter.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            panelRightOuter.Size = new System.Drawing.Size(283, 672);
            panelRightOuter.TabIndex = 2;
            // 
            // panelRightCard
            // 
            panelRightCard.BackColor = System.Drawing.Color.White;
            panelRightCard.Controls.Add(tableLayoutRightRoot);
            panelRightCard.Dock = System.Windows.Forms.DockStyle.Fill;
            panelRightCard.Location = new System.Drawing.Point(8, 0);
            panelRightCard.Name = "panelRightCard";
            panelRightCard.Padding = new System.Windows.Forms.Padding(12);
            panelRightCard.Size = new System.Drawing.Size(275, 672);
            panelRightCard.TabIndex = 0;
            // 
            // tableLayoutRightRoot
            // 
            tableLayoutRightRoot.BackColor = System.Drawing.Color.White;
            tableLayoutRightRoot.ColumnCount = 1;
            tableLayoutRightRoot.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutRightRoot.Controls.Add(tableLayoutRightQuick, 0, 0);
            tableLayoutRightRoot.Controls.Add(panelRightNumpadHost, 0, 1);
            tableLayoutRightRoot.Controls.Add(tableLayoutRightPayments, 0, 2);
            tableLayoutRightRoot.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutRightRoot.Location = new System.Drawing.Point(12, 12);
            tableLayoutRightRoot.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutRightRoot.Name = "tableLayoutRightRoot";
            tableLayoutRightRoot.Padding = new System.Windows.Forms.Padding(4);
            tableLayoutRightRoot.RowCount = 3;
            tableLayoutRightRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 42F));
            tableLayoutRightRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 28F));
            tableLayoutRightRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 30F));
            tableLayoutRightRoot.Size = new System.Drawing.Size(251, 648);
            tableLayoutRightRoot.TabIndex = 0;
            // 
            // tableLayoutRightQuick
            // 
            tableLayoutRightQuick.BackColor = System.Drawing.Color.White;
            tableLayoutRightQuick.ColumnCount = 1;
            tableLayoutRightQuick.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutRightQuick.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutRightQuick.Location = new System.Drawing.Point(4, 4);
            tableLayoutRightQuick.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutRightQuick.Name = "tableLayoutRightQuick";
            tableLayoutRightQuick.RowCount = 1;
            tableLayoutRightQuick.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutRightQuick.Size = new System.Drawing.Size(243, 50);
            tableLayoutRightQuick.TabIndex = 0;
            // 
            // panelSelectedCustomer
            // 
            panelSelectedCustomer.BackColor = System.Drawing.Color.White;
            panelSelectedCustomer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            panelSelectedCustomer.Controls.Add(tableLayoutSelectedCustomer);
            panelSelectedCustomer.Dock = System.Windows.Forms.DockStyle.Fill;
            panelSelectedCustomer.Location = new System.Drawing.Point(0, 0);
            panelSelectedCustomer.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            panelSelectedCustomer.Name = "panelSelectedCustomer";
            panelSelectedCustomer.Padding = new System.Windows.Forms.Padding(10, 8, 10, 8);
            panelSelectedCustomer.Size = new System.Drawing.Size(243, 64);
            panelSelectedCustomer.TabIndex = 9;
            // 
            // tableLayoutSelectedCustomer
            // 
            tableLayoutSelectedCustomer.ColumnCount = 2;
            tableLayoutSelectedCustomer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 68F));
            tableLayoutSelectedCustomer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 32F));
            tableLayoutSelectedCustomer.Controls.Add(lblSelectedCustomerName, 0, 0);
            tableLayoutSelectedCustomer.Controls.Add(lblSelectedCustomerPhone, 0, 1);
            tableLayoutSelectedCustomer.Controls.Add(lblSelectedCustomerBalance, 1, 0);
            tableLayoutSelectedCustomer.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutSelectedCustomer.Location = new System.Drawing.Point(10, 8);
            tableLayoutSelectedCustomer.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutSelectedCustomer.Name = "tableLayoutSelectedCustomer";
            tableLayoutSelectedCustomer.RowCount = 2;
            tableLayoutSelectedCustomer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 56F));
            tableLayoutSelectedCustomer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 44F));
            tableLayoutSelectedCustomer.Size = new System.Drawing.Size(221, 46);
            tableLayoutSelectedCustomer.TabIndex = 0;
            // 
            // lblSelectedCustomerName
            // 
            lblSelectedCustomerName.AutoEllipsis = true;
            lblSelectedCustomerName.Dock = System.Windows.Forms.DockStyle.Fill;
            lblSelectedCustomerName.Font = new System.Drawing.Font("Segoe UI Semibold", 10.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblSelectedCustomerName.ForeColor = System.Drawing.Color.FromArgb(17, 24, 39);
            lblSelectedCustomerName.Location = new System.Drawing.Point(0, 0);
            lblSelectedCustomerName.Margin = new System.Windows.Forms.Padding(0);
            lblSelectedCustomerName.Name = "lblSelectedCustomerName";
            lblSelectedCustomerName.Size = new System.Drawing.Size(150, 25);
            lblSelectedCustomerName.TabIndex = 1;
            lblSelectedCustomerName.Text = "Müşteri seçilmedi";
            lblSelectedCustomerName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblSelectedCustomerPhone
            // 
            lblSelectedCustomerPhone.AutoEllipsis = true;
            lblSelectedCustomerPhone.Dock = System.Windows.Forms.DockStyle.Fill;
            lblSelectedCustomerPhone.Font = new System.Drawing.Font("Segoe UI", 9.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblSelectedCustomerPhone.ForeColor = System.Drawing.Color.FromArgb(75, 85, 99);
            lblSelectedCustomerPhone.Location = new System.Drawing.Point(0, 25);
            lblSelectedCustomerPhone.Margin = new System.Windows.Forms.Padding(0);
            lblSelectedCustomerPhone.Name = "lblSelectedCustomerPhone";
            lblSelectedCustomerPhone.Size = new System.Drawing.Size(150, 21);
            lblSelectedCustomerPhone.TabIndex = 3;
            lblSelectedCustomerPhone.Text = "Telefon: -";
            lblSelectedCustomerPhone.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblSelectedCustomerBalance
            // 
            lblSelectedCustomerBalance.Dock = System.Windows.Forms.DockStyle.Fill;
            lblSelectedCustomerBalance.Font = new System.Drawing.Font("Segoe UI Semibold", 12.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            lblSelectedCustomerBalance.ForeColor = System.Drawing.Color.FromArgb(22, 101, 52);
            lblSelectedCustomerBalance.Location = new System.Drawing.Point(150, 0);
            lblSelectedCustomerBalance.Margin = new System.Windows.Forms.Padding(0);
            lblSelectedCustomerBalance.Name = "lblSelectedCustomerBalance";
            tableLayoutSelectedCustomer.SetRowSpan(lblSelectedCustomerBalance, 2);
            lblSelectedCustomerBalance.Size = new System.Drawing.Size(71, 46);
            lblSelectedCustomerBalance.TabIndex = 2;
            lblSelectedCustomerBalance.Text = "₺0,00";
            lblSelectedCustomerBalance.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btnActionCustomer
            // 
            btnActionCustomer.Appearance.BackColor = System.Drawing.Color.FromArgb(90, 140, 188);
            btnActionCustomer.Appearance.BorderColor = System.Drawing.Color.FromArgb(72, 118, 168);
            btnActionCustomer.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnActionCustomer.Appearance.ForeColor = System.Drawing.Color.White;
            btnActionCustomer.Appearance.Options.UseBackColor = true;
            btnActionCustomer.Appearance.Options.UseBorderColor = true;
            btnActionCustomer.Appearance.Options.UseFont = true;
            btnActionCustomer.Appearance.Options.UseForeColor = true;
            btnActionCustomer.Dock = System.Windows.Forms.DockStyle.Fill;
            btnActionCustomer.Location = new System.Drawing.Point(0, 72);
            btnActionCustomer.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnActionCustomer.LookAndFeel.UseDefaultLookAndFeel = false;
            btnActionCustomer.Margin = new System.Windows.Forms.Padding(0, 0, 6, 4);
            btnActionCustomer.Name = "btnActionCustomer";
            btnActionCustomer.Size = new System.Drawing.Size(115, 94);
            btnActionCustomer.TabIndex = 8;
            btnActionCustomer.Text = "Müşteri";
            btnActionCustomer.Click += btnActionCustomer_Click;
            // 
            // btnRightQuickDayEnd
            // 
            btnRightQuickDayEnd.Appearance.BackColor = System.Drawing.Color.FromArgb(46, 125, 50);
            btnRightQuickDayEnd.Appearance.BorderColor = System.Drawing.Color.FromArgb(39, 105, 42);
            btnRightQuickDayEnd.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnRightQuickDayEnd.Appearance.ForeColor = System.Drawing.Color.White;
            btnRightQuickDayEnd.Appearance.Options.UseBackColor = true;
            btnRightQuickDayEnd.Appearance.Options.UseBorderColor = true;
            btnRightQuickDayEnd.Appearance.Options.UseFont = true;
            btnRightQuickDayEnd.Appearance.Options.UseForeColor = true;
            btnRightQuickDayEnd.Dock = System.Windows.Forms.DockStyle.Fill;
            btnRightQuickDayEnd.Location = new System.Drawing.Point(121, 72);
            btnRightQuickDayEnd.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnRightQuickDayEnd.LookAndFeel.UseDefaultLookAndFeel = false;
            btnRightQuickDayEnd.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            btnRightQuickDayEnd.Name = "btnRightQuickDayEnd";
            btnRightQuickDayEnd.Size = new System.Drawing.Size(122, 94);
            btnRightQuickDayEnd.TabIndex = 0;
            btnRightQuickDayEnd.Text = "Raporlar";
            btnRightQuickDayEnd.Click += btnReports_Click;
            // 
            // btnActionHold
            // 
            btnActionHold.Appearance.BackColor = System.Drawing.Color.FromArgb(84, 110, 140);
            btnActionHold.Appearance.BorderColor = System.Drawing.Color.FromArgb(81, 106, 134);
            btnActionHold.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnActionHold.Appearance.ForeColor = System.Drawing.Color.White;
            btnActionHold.Appearance.Options.UseBackColor = true;
            btnActionHold.Appearance.Options.UseBorderColor = true;
            btnActionHold.Appearance.Options.UseFont = true;
            btnActionHold.Appearance.Options.UseForeColor = true;
            btnActionHold.Dock = System.Windows.Forms.DockStyle.Fill;
            btnActionHold.Location = new System.Drawing.Point(0, 174);
            btnActionHold.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnActionHold.LookAndFeel.UseDefaultLookAndFeel = false;
            btnActionHold.Margin = new System.Windows.Forms.Padding(0, 4, 6, 0);
            btnActionHold.Name = "btnActionHold";
            btnActionHold.Size = new System.Drawing.Size(115, 94);
            btnActionHold.TabIndex = 1;
            btnActionHold.Text = "Tanımlamalar";
            btnActionHold.Click += btnActionHold_Click;
            // 
            // btnActionCustomerCollection
            // 
            btnActionCustomerCollection.Appearance.BackColor = System.Drawing.Color.FromArgb(103, 58, 183);
            btnActionCustomerCollection.Appearance.BorderColor = System.Drawing.Color.FromArgb(82, 46, 148);
            btnActionCustomerCollection.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnActionCustomerCollection.Appearance.ForeColor = System.Drawing.Color.White;
            btnActionCustomerCollection.Appearance.Options.UseBackColor = true;
            btnActionCustomerCollection.Appearance.Options.UseBorderColor = true;
            btnActionCustomerCollection.Appearance.Options.UseFont = true;
            btnActionCustomerCollection.Appearance.Options.UseForeColor = true;
            btnActionCustomerCollection.Appearance.Options.UseTextOptions = true;
            btnActionCustomerCollection.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            btnActionCustomerCollection.Dock = System.Windows.Forms.DockStyle.Fill;
            btnActionCustomerCollection.Location = new System.Drawing.Point(121, 174);
            btnActionCustomerCollection.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnActionCustomerCollection.LookAndFeel.UseDefaultLookAndFeel = false;
            btnActionCustomerCollection.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            btnActionCustomerCollection.Name = "btnActionCustomerCollection";
            btnActionCustomerCollection.Size = new System.Drawing.Size(122, 94);
            btnActionCustomerCollection.TabIndex = 2;
            btnActionCustomerCollection.Text = "Müşteri Tahsilat";
            btnActionCustomerCollection.Click += btnActionCustomerCollection_Click;
            // 
            // panelRightNumpadHost
            // 
            panelRightNumpadHost.BackColor = System.Drawing.Color.White;
            panelRightNumpadHost.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            panelRightNumpadHost.Dock = System.Windows.Forms.DockStyle.Fill;
            panelRightNumpadHost.Location = new System.Drawing.Point(4, 272);
            panelRightNumpadHost.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            panelRightNumpadHost.Name = "panelRightNumpadHost";
            panelRightNumpadHost.Padding = new System.Windows.Forms.Padding(10, 8, 10, 10);
            panelRightNumpadHost.Size = new System.Drawing.Size(243, 175);
            panelRightNumpadHost.TabIndex = 1;
            // 
            // tableLayoutRightPayments
            // 
            tableLayoutRightPayments.BackColor = System.Drawing.Color.White;
            tableLayoutRightPayments.ColumnCount = 4;
            tableLayoutRightPayments.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.Controls.Add(btnPayCash, 0, 0);
            tableLayoutRightPayments.Controls.Add(btnPayCard, 0, 1);
            tableLayoutRightPayments.Controls.Add(btnPayCredit, 0, 2);
            tableLayoutRightPayments.Controls.Add(btnPayMeal, 2, 2);
            tableLayoutRightPayments.Controls.Add(btnServiceFee, 3, 2);
            tableLayoutRightPayments.Controls.Add(btnPayPartial, 0, 3);
            tableLayoutRightPayments.Controls.Add(btnInvoice, 2, 3);
            tableLayoutRightPayments.SetColumnSpan(btnPayCredit, 2);
            tableLayoutRightPayments.SetColumnSpan(btnPayPartial, 2);
            tableLayoutRightPayments.SetColumnSpan(btnInvoice, 2);
            tableLayoutRightPayments.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutRightPayments.Location = new System.Drawing.Point(4, 451);
            tableLayoutRightPayments.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutRightPayments.Name = "tableLayoutRightPayments";
            tableLayoutRightPayments.RowCount = 4;
            tableLayoutRightPayments.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            tableLayoutRightPayments.Size = new System.Drawing.Size(243, 193);
            tableLayoutRightPayments.TabIndex = 2;
            // 
            // btnPayCash
            // 
            btnPayCash.Appearance.BackColor = System.Drawing.Color.FromArgb(46, 125, 50);
            btnPayCash.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnPayCash.Appearance.ForeColor = System.Drawing.Color.White;
            btnPayCash.Appearance.Options.UseBackColor = true;
            btnPayCash.Appearance.Options.UseFont = true;
            btnPayCash.Appearance.Options.UseForeColor = true;
            tableLayoutRightPayments.SetColumnSpan(btnPayCash, 4);
            btnPayCash.Dock = System.Windows.Forms.DockStyle.Fill;
            btnPayCash.Location = new System.Drawing.Point(0, 0);
            btnPayCash.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnPayCash.LookAndFeel.UseDefaultLookAndFeel = false;
            btnPayCash.Margin = new System.Windows.Forms.Padding(0, 0, 0, 3);
            btnPayCash.Name = "btnPayCash";
            btnPayCash.Size = new System.Drawing.Size(243, 45);
            btnPayCash.TabIndex = 3;
            btnPayCash.Text = "Nakit ( F5 )";
            btnPayCash.Click += btnPayCash_Click;
            // 
            // btnPayCard
            // 
            btnPayCard.Appearance.BackColor = System.Drawing.Color.FromArgb(33, 150, 243);
            btnPayCard.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnPayCard.Appearance.ForeColor = System.Drawing.Color.White;
            btnPayCard.Appearance.Options.UseBackColor = true;
            btnPayCard.Appearance.Options.UseFont = true;
            btnPayCard.Appearance.Options.UseForeColor = true;
            tableLayoutRightPayments.SetColumnSpan(btnPayCard, 4);
            btnPayCard.Dock = System.Windows.Forms.DockStyle.Fill;
            btnPayCard.Location = new System.Drawing.Point(0, 48);
            btnPayCard.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnPayCard.LookAndFeel.UseDefaultLookAndFeel = false;
            btnPayCard.Margin = new System.Windows.Forms.Padding(0, 0, 0, 3);
            btnPayCard.Name = "btnPayCard";
            btnPayCard.Size = new System.Drawing.Size(243, 45);
            btnPayCard.TabIndex = 4;
            btnPayCard.Text = "Kredi Kartı ( F7 )";
            btnPayCard.Click += btnPayCard_Click;
            // 
            // btnPayCredit
            // 
            btnPayCredit.Appearance.BackColor = System.Drawing.Color.FromArgb(216, 27, 96);
            btnPayCredit.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnPayCredit.Appearance.ForeColor = System.Drawing.Color.White;
            btnPayCredit.Appearance.Options.UseBackColor = true;
            btnPayCredit.Appearance.Options.UseFont = true;
            btnPayCredit.Appearance.Options.UseForeColor = true;
            btnPayCredit.Dock = System.Windows.Forms.DockStyle.Fill;
            btnPayCredit.Location = new System.Drawing.Point(0, 96);
            btnPayCredit.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnPayCredit.LookAndFeel.UseDefaultLookAndFeel = false;
            btnPayCredit.Margin = new System.Windows.Forms.Padding(0, 0, 2, 3);
            btnPayCredit.Name = "btnPayCredit";
            btnPayCredit.Size = new System.Drawing.Size(119, 45);
            btnPayCredit.TabIndex = 6;
            btnPayCredit.Text = "Veresiye ( F9 )";
            btnPayCredit.Click += btnPayCredit_Click;
            // 
            // btnPayMeal
            // 
            btnPayMeal.Appearance.BackColor = System.Drawing.Color.FromArgb(109, 40, 217);
            btnPayMeal.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnPayMeal.Appearance.ForeColor = System.Drawing.Color.White;
            btnPayMeal.Appearance.Options.UseBackColor = true;
            btnPayMeal.Appearance.Options.UseFont = true;
            btnPayMeal.Appearance.Options.UseForeColor = true;
            btnPayMeal.Dock = System.Windows.Forms.DockStyle.Fill;
            btnPayMeal.Location = new System.Drawing.Point(123, 96);
            btnPayMeal.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnPayMeal.LookAndFeel.UseDefaultLookAndFeel = false;
            btnPayMeal.Margin = new System.Windows.Forms.Padding(2, 0, 0, 3);
            btnPayMeal.Name = "btnPayMeal";
            btnPayMeal.Size = new System.Drawing.Size(120, 45);
            btnPayMeal.TabIndex = 8;
            btnPayMeal.Text = "Yemek Çeki";
            btnPayMeal.Click += btnPayMeal_Click;
            // 
            // btnServiceFee
            // 
            btnServiceFee.Appearance.BackColor = System.Drawing.Color.FromArgb(13, 148, 136);
            btnServiceFee.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnServiceFee.Appearance.ForeColor = System.Drawing.Color.White;
            btnServiceFee.Appearance.Options.UseBackColor = true;
            btnServiceFee.Appearance.Options.UseFont = true;
            btnServiceFee.Appearance.Options.UseForeColor = true;
            btnServiceFee.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            btnServiceFee.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            btnServiceFee.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            btnServiceFee.Appearance.Options.UseTextOptions = true;
            btnServiceFee.Dock = System.Windows.Forms.DockStyle.Fill;
            btnServiceFee.Location = new System.Drawing.Point(184, 96);
            btnServiceFee.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnServiceFee.LookAndFeel.UseDefaultLookAndFeel = false;
            btnServiceFee.Margin = new System.Windows.Forms.Padding(2, 0, 0, 3);
            btnServiceFee.Name = "btnServiceFee";
            btnServiceFee.Size = new System.Drawing.Size(59, 45);
            btnServiceFee.TabIndex = 9;
            btnServiceFee.Text = "Hizmet Bedeli %";
            btnServiceFee.Click += btnServiceFee_Click;
            // 
            // btnPayPartial
            // 
            btnPayPartial.Appearance.BackColor = System.Drawing.Color.FromArgb(214, 132, 55);
            btnPayPartial.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnPayPartial.Appearance.ForeColor = System.Drawing.Color.White;
            btnPayPartial.Appearance.Options.UseBackColor = true;
            btnPayPartial.Appearance.Options.UseFont = true;
            btnPayPartial.Appearance.Options.UseForeColor = true;
            btnPayPartial.Dock = System.Windows.Forms.DockStyle.Fill;
            btnPayPartial.Location = new System.Drawing.Point(0, 144);
            btnPayPartial.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnPayPartial.Margin = new System.Windows.Forms.Padding(0, 0, 2, 4);
            btnPayPartial.Name = "btnPayPartial";
            btnPayPartial.Size = new System.Drawing.Size(119, 45);
            btnPayPartial.TabIndex = 5;
            btnPayPartial.Text = "Parçalı";
            btnPayPartial.Click += btnPayPartial_Click;
            // 
            // btnInvoice
            // 
            btnInvoice.Appearance.BackColor = System.Drawing.Color.FromArgb(158, 158, 158);
            btnInvoice.Appearance.BorderColor = System.Drawing.Color.FromArgb(117, 117, 117);
            btnInvoice.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            btnInvoice.Appearance.ForeColor = System.Drawing.Color.White;
            btnInvoice.Appearance.Options.UseBackColor = true;
            btnInvoice.Appearance.Options.UseBorderColor = true;
            btnInvoice.Appearance.Options.UseFont = true;
            btnInvoice.Appearance.Options.UseForeColor = true;
            btnInvoice.Dock = System.Windows.Forms.DockStyle.Fill;
            btnInvoice.Location = new System.Drawing.Point(123, 144);
            btnInvoice.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnInvoice.Margin = new System.Windows.Forms.Padding(2, 0, 0, 4);
            btnInvoice.Name = "btnInvoice";
            btnInvoice.Size = new System.Drawing.Size(120, 45);
            btnInvoice.TabIndex = 7;
            btnInvoice.Text = "Fatura kes";
            btnInvoice.Click += btnInvoice_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(1280, 780);
            Controls.Add(panelRoot);
            DoubleBuffered = true;
            MinimumSize = new System.Drawing.Size(1024, 640);
            Name = "MainForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "PelvaZa POS";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            panelRoot.ResumeLayout(false);
            tableLayoutRoot.ResumeLayout(false);
            panelHeader.ResumeLayout(false);
            tableLayoutHeader.ResumeLayout(false);
            tableLayoutHeader.PerformLayout();
            flowHeaderMid.ResumeLayout(false);
            flowHeaderMid.PerformLayout();
            flowHeaderRight.ResumeLayout(false);
            flowHeaderRight.PerformLayout();
            tableLayoutMain.ResumeLayout(false);
            panelLeftOuter.ResumeLayout(false);
            panelLeftCard.ResumeLayout(false);
            tableLayoutLeft.ResumeLayout(false);
            tableLayoutLeft.PerformLayout();
            panelProductSearch.ResumeLayout(false);
            tableLayoutProductSearch.ResumeLayout(false);
            tableLayoutProductSearch.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(txtProductSearch.Properties)).EndInit();
            panelGroupScroll.ResumeLayout(false);
            panelProductHost.ResumeLayout(false);
            panelCenterOuter.ResumeLayout(false);
            panelCenterCard.ResumeLayout(false);
            tableLayoutCenter.ResumeLayout(false);
            tableLayoutCenter.PerformLayout();
            panelBarcodeRow.ResumeLayout(false);
            tableLayoutBarcode.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(txtBarcode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridCart)).EndInit();
            panelCartFooter.ResumeLayout(false);
            panelCartFooter.PerformLayout();
            tableLayoutCartFooter.ResumeLayout(false);
            tableLayoutCartFooter.PerformLayout();
            tableLayoutTotals.ResumeLayout(false);
            tableLayoutTotals.PerformLayout();
            tableLayoutCartFooterActions.ResumeLayout(false);
            panelRightOuter.ResumeLayout(false);
            panelRightCard.ResumeLayout(false);
            tableLayoutRightRoot.ResumeLayout(false);
            tableLayoutRightQuick.ResumeLayout(false);
            panelSelectedCustomer.ResumeLayout(false);
            tableLayoutSelectedCustomer.ResumeLayout(false);
            tableLayoutRightPayments.ResumeLayout(false);
            ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panelRoot;
        private System.Windows.Forms.TableLayoutPanel tableLayoutRoot;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.TableLayoutPanel tableLayoutHeader;
        private System.Windows.Forms.FlowLayoutPanel flowHeaderMid;
        private System.Windows.Forms.Label lblHeaderBrand;
        private System.Windows.Forms.Label lblHeaderUser;
        private System.Windows.Forms.Label lblHeaderBranch;
        private System.Windows.Forms.Panel panelHeaderFill;
        private System.Windows.Forms.FlowLayoutPanel flowHeaderRight;
        private System.Windows.Forms.Label lblHeaderCloudSyncBadge;
        private DevExpress.XtraEditors.SimpleButton btnHeaderFiscalMode;
        private DevExpress.XtraEditors.SimpleButton btnHeaderCloudConnection;
        private DevExpress.XtraEditors.SimpleButton btnHeaderSettings;
        private System.Windows.Forms.Label lblClock;
        private DevExpress.XtraEditors.SimpleButton btnHeaderClose;
        private System.Windows.Forms.TableLayoutPanel tableLayoutMain;
        private System.Windows.Forms.Panel panelLeftOuter;
        private System.Windows.Forms.Panel panelLeftCard;
        private System.Windows.Forms.TableLayoutPanel tableLayoutLeft;
        private System.Windows.Forms.Panel panelProductSearch;
        private System.Windows.Forms.TableLayoutPanel tableLayoutProductSearch;
        private System.Windows.Forms.Label lblCaptionProductSearch;
        private DevExpress.XtraEditors.TextEdit txtProductSearch;
        private System.Windows.Forms.Label lblCaptionGroups;
        private System.Windows.Forms.Panel panelGroupScroll;
        private System.Windows.Forms.FlowLayoutPanel flowGroups;
        private System.Windows.Forms.Label lblCaptionProducts;
        private System.Windows.Forms.Panel panelProductHost;
        private System.Windows.Forms.FlowLayoutPanel flowProducts;
        private System.Windows.Forms.Panel panelCenterOuter;
        private System.Windows.Forms.Panel panelCenterCard;
        private System.Windows.Forms.TableLayoutPanel tableLayoutCenter;
        private System.Windows.Forms.Panel panelBarcodeRow;
        private System.Windows.Forms.TableLayoutPanel tableLayoutBarcode;
        private DevExpress.XtraEditors.TextEdit txtBarcode;
        private DevExpress.XtraEditors.SimpleButton btnBarcodeSearch;
        private System.Windows.Forms.DataGridView gridCart;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColProduct;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColQty;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColPrice;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColDisc;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColLine;
        private System.Windows.Forms.Panel panelCartFooter;
        private System.Windows.Forms.TableLayoutPanel tableLayoutCartFooter;
        private System.Windows.Forms.TableLayoutPanel tableLayoutTotals;
        private System.Windows.Forms.Label lblSubtotalCaption;
        private System.Windows.Forms.Label lblSubtotalValue;
        private System.Windows.Forms.Label lblServiceFeeCaption;
        private System.Windows.Forms.Label lblServiceFeeValue;
        private System.Windows.Forms.Label lblDiscountCaption;
        private System.Windows.Forms.Label lblDiscountValue;
        private System.Windows.Forms.Label lblTaxCaption;
        private System.Windows.Forms.Label lblTaxValue;
        private System.Windows.Forms.Label lblGrandCaption;
        private System.Windows.Forms.Label lblGrandValue;
        private System.Windows.Forms.TableLayoutPanel tableLayoutCartFooterActions;
        private DevExpress.XtraEditors.SimpleButton btnClearCart;
        private DevExpress.XtraEditors.SimpleButton btnCancelReceipt;
        private System.Windows.Forms.Panel panelRightOuter;
        private System.Windows.Forms.Panel panelRightCard;
        private System.Windows.Forms.TableLayoutPanel tableLayoutRightRoot;
        private System.Windows.Forms.TableLayoutPanel tableLayoutRightQuick;
        private System.Windows.Forms.Panel panelSelectedCustomer;
        private System.Windows.Forms.TableLayoutPanel tableLayoutSelectedCustomer;
        private System.Windows.Forms.Label lblSelectedCustomerName;
        private System.Windows.Forms.Label lblSelectedCustomerPhone;
        private System.Windows.Forms.Label lblSelectedCustomerBalance;
        private DevExpress.XtraEditors.SimpleButton btnActionCustomer;
        private DevExpress.XtraEditors.SimpleButton btnRightQuickDayEnd;
        private DevExpress.XtraEditors.SimpleButton btnActionHold;
        private DevExpress.XtraEditors.SimpleButton btnActionCustomerCollection;
        private System.Windows.Forms.Panel panelRightNumpadHost;
        private System.Windows.Forms.TableLayoutPanel tableLayoutRightPayments;
        private DevExpress.XtraEditors.SimpleButton btnPayCash;
        private DevExpress.XtraEditors.SimpleButton btnPayCard;
        private DevExpress.XtraEditors.SimpleButton btnPayCredit;
        private DevExpress.XtraEditors.SimpleButton btnPayMeal;
        private DevExpress.XtraEditors.SimpleButton btnServiceFee;
        private DevExpress.XtraEditors.SimpleButton btnPayPartial;
        private DevExpress.XtraEditors.SimpleButton btnInvoice;
    }
}
