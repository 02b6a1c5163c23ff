using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Cari Yönetimi: the local customer list with search, new customer, movements and collection.
    /// Choosing a customer raises CustomerSelected; the caller decides whether that starts a
    /// credit sale or a collection.
    /// </summary>
    public sealed class CustomersForm : XtraForm
    {
        private readonly CustomerService _service = new CustomerService();
        private List<Customer> _all = new List<Customer>();
        private Panel panelHeader;
        private LabelControl _lblTitle;
        private LabelControl _lblSubtitle;
        private TextEdit _txtSearch;
        private GridControl _grid;
        private GridView _view;
        private SimpleButton _btnSelect;

        public event Action<Customer> CustomerSelected;

        /// <summary>After "Yeni Müşteri" saves, the new customer is chosen at once.</summary>
        public bool AutoSelectNewlyCreatedCustomer { get; set; }

        public bool CreditSaleSelection { get; set; }

        public bool CustomerSelectionMode { get; set; }

        public SimpleButton NewCustomerButton { get; private set; }

        public CustomersForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Cari Yönetimi";
            ClientSize = new Size(980, 620);
            MinimumSize = new Size(760, 480);
            BackColor = Color.FromArgb(245, 246, 248);
            KeyPreview = true;

            panelHeader = new Panel { Name = "panelHeader", Dock = DockStyle.Top, Height = 76, BackColor = Color.White };
            _lblTitle = new LabelControl { Text = "Cari Yönetimi", Location = new Point(20, 12), AutoSizeMode = LabelAutoSizeMode.Default };
            _lblTitle.Appearance.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold);
            _lblTitle.Appearance.Options.UseFont = true;
            _lblSubtitle = new LabelControl { Text = "Müşteri listesi", Location = new Point(20, 44), AutoSizeMode = LabelAutoSizeMode.Default };
            _lblSubtitle.Appearance.ForeColor = Color.FromArgb(75, 85, 99);
            _lblSubtitle.Appearance.Options.UseForeColor = true;

            NewCustomerButton = new SimpleButton { Text = "Yeni Müşteri", Size = new Size(170, 44), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            NewCustomerButton.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            NewCustomerButton.Appearance.ForeColor = Color.White;
            NewCustomerButton.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            NewCustomerButton.Appearance.Options.UseBackColor = true;
            NewCustomerButton.Appearance.Options.UseForeColor = true;
            NewCustomerButton.Appearance.Options.UseFont = true;
            NewCustomerButton.ImageOptions.Image = CreatePersonAddIcon();
            NewCustomerButton.ImageOptions.ImageToTextAlignment = ImageAlignToText.LeftCenter;
            NewCustomerButton.Click += (_, __) => AddNewCustomer();
            panelHeader.Controls.Add(NewCustomerButton);
            panelHeader.Controls.Add(_lblSubtitle);
            panelHeader.Controls.Add(_lblTitle);
            panelHeader.Resize += (_, __) => NewCustomerButton.Location =
                new Point(panelHeader.ClientSize.Width - NewCustomerButton.Width - 20, (panelHeader.Height - NewCustomerButton.Height) / 2);

            var searchRow = new Panel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(20, 8, 20, 8) };
            _txtSearch = new TextEdit { Dock = DockStyle.Fill };
            _txtSearch.Properties.NullValuePrompt = "Ad, telefon veya cari kodu ile ara";
            _txtSearch.Properties.NullValuePromptShowForEmptyValue = true;
            _txtSearch.Properties.Appearance.Font = new Font("Segoe UI", 11F);
            _txtSearch.Properties.Appearance.Options.UseFont = true;
            _txtSearch.EditValueChanged += (_, __) => ApplyFilter();
            searchRow.Controls.Add(_txtSearch);

            _grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = true;
            _view.Columns.AddVisible("CariKodu", "Cari Kodu");
            _view.Columns.AddVisible("FullName", "Ad Soyad / Cari Adı");
            _view.Columns.AddVisible("Phone", "Telefon");
            var colBalance = _view.Columns.AddVisible("Balance", "Bakiye");
            colBalance.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colBalance.DisplayFormat.FormatString = "n2";
            _view.DoubleClick += (_, __) => { if (CustomerSelectionMode) SelectCurrent(); else OpenEdit(); };
            var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 0) };
            gridHost.Controls.Add(_grid);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(16, 8, 16, 8), FlowDirection = FlowDirection.RightToLeft };
            _btnSelect = MakeButton("Seç", Color.FromArgb(25, 118, 210), SelectCurrent);
            buttons.Controls.Add(MakeButton("Kapat", Color.FromArgb(107, 114, 128), Close));
            buttons.Controls.Add(_btnSelect);
            buttons.Controls.Add(MakeButton("Tahsilat", Color.FromArgb(103, 58, 183), CollectCurrent));
            buttons.Controls.Add(MakeButton("Hareketler", Color.FromArgb(55, 65, 81), ShowMovements));
            buttons.Controls.Add(MakeButton("Düzenle", Color.FromArgb(55, 65, 81), OpenEdit));

            Controls.Add(gridHost);
            Controls.Add(buttons);
            Controls.Add(searchRow);
            Controls.Add(panelHeader);

            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
                else if (e.KeyCode == Keys.Enter && CustomerSelectionMode) { e.Handled = true; SelectCurrent(); }
            };
            Shown += (_, __) => _txtSearch.Focus();
            ReloadCustomers();
        }

        private static SimpleButton MakeButton(string text, Color back, Action onClick)
        {
            var b = new SimpleButton { Text = text, Size = new Size(130, 42), Margin = new Padding(6, 0, 0, 0) };
            b.Appearance.BackColor = back;
            b.Appearance.ForeColor = Color.White;
            b.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            b.Appearance.Options.UseBackColor = true;
            b.Appearance.Options.UseForeColor = true;
            b.Appearance.Options.UseFont = true;
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>Reads the list again from the local database and applies the current search.</summary>
        public void ReloadCustomers()
        {
            _all = _service.GetCustomers().Where(c => c.IsActive && !c.IsDeleted).ToList();
            _lblSubtitle.Text = !CustomerSelectionMode
                ? "Müşteri listesi"
                : CreditSaleSelection ? "Veresiye satış için müşteri seçin" : "Tahsilat için müşteri seçin";
            _btnSelect.Text = CustomerSelectionMode ? "Seç" : "Sepete Seç";
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            string q = (_txtSearch.Text ?? string.Empty).Trim();
            var rows = q.Length == 0
                ? _all
                : _all.Where(c => Contains(c.FullName, q) || Contains(c.Phone, q) || Contains(c.CariKodu, q)).ToList();
            _grid.DataSource = rows;
            _grid.RefreshDataSource();
        }

        private static bool Contains(string value, string q) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private Customer CurrentCustomer(bool warn = true)
        {
            var c = _view.GetFocusedRow() as Customer;
            if (c == null && warn)
                XtraMessageBox.Show(this, "Lütfen bir müşteri seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return c;
        }

        private void AddNewCustomer()
        {
            using (var dlg = new CustomerEditForm())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SavedCustomer == null)
                    return;
                _txtSearch.Text = string.Empty;
                ReloadCustomers();
                FocusCustomer(dlg.SavedCustomer.Id);
                if (AutoSelectNewlyCreatedCustomer)
                    RaiseSelected(_service.GetById(dlg.SavedCustomer.Id) ?? dlg.SavedCustomer);
            }
        }

        private void FocusCustomer(int id)
        {
            for (int h = 0; h < _view.RowCount; h++)
            {
                if (_view.GetRow(h) is Customer c && c.Id == id)
                {
                    _view.FocusedRowHandle = h;
                    return;
                }
            }
        }

        private void OpenEdit()
        {
            var c = CurrentCustomer();
            if (c == null)
                return;
            using (var dlg = new CustomerEditForm(c))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    ReloadCustomers();
                    FocusCustomer(c.Id);
                }
            }
        }

        private void ShowMovements()
        {
            var c = CurrentCustomer();
            if (c == null)
                return;
            using (var dlg = new CustomerMovementsForm(c))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// Collection straight from the list: the amounts the dialog returns are recorded for the
        /// open shift, split by payment type as on the sale screen.
        /// </summary>
        private void CollectCurrent()
        {
            var c = CurrentCustomer();
            if (c == null || !CustomerCollectionForm.TryCollect(this, c, out var r))
                return;
            try
            {
                long? shiftId = PosShiftService.GetOpenShiftId();
                string by = (Owner as MainForm)?.CurrentUserDisplayName ?? string.Empty;
                if (r.CashAmount > 0)
                    CustomerCollectionService.RecordCollection(r.CustomerId, r.CustomerName, r.CashAmount, "Cash", shiftId, by);
                if (r.CardAmount > 0)
                    CustomerCollectionService.RecordCollection(r.CustomerId, r.CustomerName, r.CardAmount, "Card", shiftId, by);
                if (r.CashAmount <= 0 && r.CardAmount <= 0 && r.Amount > 0)
                    CustomerCollectionService.RecordCollection(r.CustomerId, r.CustomerName, r.Amount,
                        string.IsNullOrWhiteSpace(r.PaymentType) ? "Cash" : r.PaymentType, shiftId, by);
                ReloadCustomers();
                FocusCustomer(c.Id);
                XtraMessageBox.Show(this, r.CustomerName + Environment.NewLine + "Toplam tahsilat: " + r.Amount.ToString("N2") + " ₺",
                    "Tahsilat tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, "Tahsilat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void SelectCurrent()
        {
            var c = CurrentCustomer();
            if (c != null)
                RaiseSelected(c);
        }

        /// <summary>
        /// The event runs before the form closes, because the caller drops its pending credit
        /// sale or collection when the form closes.
        /// </summary>
        private void RaiseSelected(Customer c)
        {
            CustomerSelected?.Invoke(c);
            Close();
        }

        private static Bitmap CreatePersonAddIcon()
        {
            var bmp = new Bitmap(20, 20);
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(Color.White, 2f))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(Brushes.White, 3, 1, 8, 8);
                g.FillPie(Brushes.White, 0, 10, 14, 14, 180, 180);
                g.DrawLine(pen, 16, 6, 16, 14);
                g.DrawLine(pen, 12, 10, 20, 10);
            }
            return bmp;
        }

        /// <summary>Layout of the header row, for the UI self-test.</summary>
        internal CustomersFormActionRowSnapshot CaptureActionRowSnapshot()
        {
            var b = NewCustomerButton;
            Rectangle btn = RectangleToClient(b.RectangleToScreen(b.ClientRectangle));
            Rectangle search = RectangleToClient(_txtSearch.RectangleToScreen(_txtSearch.ClientRectangle));
            Rectangle title = RectangleToClient(_lblTitle.RectangleToScreen(_lblTitle.ClientRectangle));
            Rectangle sub = RectangleToClient(_lblSubtitle.RectangleToScreen(_lblSubtitle.ClientRectangle));
            return new CustomersFormActionRowSnapshot
            {
                ButtonVisible = b.Visible && b.Width > 0 && b.Height > 0,
                ButtonEnabled = b.Enabled,
                ButtonParent = b.Parent?.Name,
                ButtonLocation = b.Location,
                ButtonSize = b.Size,
                SearchLocation = search.Location,
                SearchSize = search.Size,
                SearchOverlapsButton = search.IntersectsWith(btn),
                OverlapsHeaderText = btn.IntersectsWith(title) || btn.IntersectsWith(sub),
                ButtonInsideHeader = panelHeader.ClientRectangle.Contains(b.Bounds),
                RightInset = panelHeader.ClientSize.Width - b.Right,
                ButtonText = b.Text,
                HasIcon = b.ImageOptions.Image != null,
                FormClientSize = ClientSize,
                DeviceDpi = ReadDpi()
            };
        }

        /// <summary>96 where the runtime has no Control.DeviceDpi (Mono).</summary>
        private int ReadDpi()
        {
            try { return ResponsiveLayoutService.ReadDeviceDpi(this); }
            catch (MissingMethodException) { return 96; }
        }

        /// <summary>Saves a picture of the header row (title, new-customer button) as PNG.</summary>
        internal void SaveActionRowPng(string path)
        {
            using (var bmp = new Bitmap(Math.Max(1, panelHeader.Width), Math.Max(1, panelHeader.Height)))
            {
                panelHeader.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                bmp.Save(path, ImageFormat.Png);
            }
        }
    }
}
