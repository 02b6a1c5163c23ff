/*
 * Shows point-of-sale reports and closes the day-end or Z period from them. The top bar picks a
 * report kind and a period: today, a date range or one of the listed shifts. ShowReport checks the
 * kind's permission, turns the choice into a date range with BuildRange, fills the grid from
 * BuildTable and remembers that range in _shownRange. Changing any choice clears _shownRange, and
 * CloseReportPeriod works only on a remembered range, so a period can be closed only after the
 * matching report was shown. A second bar runs permission-checked shift actions, resets sales data
 * and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Raporlar: a report kind and a period (today, a date range or a shift) are picked, the
    /// report rows are shown, and the day-end or Z report can be closed for the period.
    /// </summary>
    public sealed class ReportsModalForm : XtraForm
    {
        /// <summary>
        /// A combo entry pairing a shown caption with the value the code reads back: a report kind,
        /// the string today or range, or a shift row.
        /// </summary>
        private sealed class Item
        {
            public string Caption;
            public object Value;
            public override string ToString() => Caption;
        }

        private readonly string _userDisplayName;
        private readonly ComboBoxEdit _cmbKind;
        private readonly ComboBoxEdit _cmbPeriod;
        private readonly DateTimePicker _dtStart;
        private readonly DateTimePicker _dtEnd;
        private readonly LabelControl _lblInfo;
        private readonly GridControl _grid;
        private readonly GridView _view;
        private readonly SimpleButton _btnClose;
        /// <summary>
        /// The range of the report now in the grid. It is null before the first successful show and
        /// after any change of kind, period or date.
        /// </summary>
        private PosReportDateRange _shownRange;

        /// <summary>The sale screen's shift open and close (with its report), for the DesktopRapor shift permissions.</summary>
        public Func<bool> OpenShift, CloseShift;

        public ReportsModalForm(string userDisplayName)
        {
            _userDisplayName = userDisplayName ?? string.Empty;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Raporlar";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 640);
            BackColor = Color.FromArgb(245, 246, 248);
            KeyPreview = true;
            // With KeyPreview on, Escape closes the window from any control.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 10, 12, 6), WrapContents = false };
            _cmbKind = new ComboBoxEdit { Width = 210 };
            _cmbKind.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            foreach (PosReportKind k in new[] { PosReportKind.DayEnd, PosReportKind.ProductSales, PosReportKind.DepartmentSales,
                         PosReportKind.CashRegister, PosReportKind.CancelledSales, PosReportKind.XReport, PosReportKind.ZReport })
                _cmbKind.Properties.Items.Add(new Item { Caption = MainForm.GetPosReportLabel(k), Value = k });
            // Day-end is the default kind.
            _cmbKind.SelectedIndex = 0;

            _cmbPeriod = new ComboBoxEdit { Width = 220 };
            _cmbPeriod.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            _cmbPeriod.Properties.Items.Add(new Item { Caption = "Bugün", Value = "today" });
            _cmbPeriod.Properties.Items.Add(new Item { Caption = "Tarih aralığı", Value = "range" });
            // After the two fixed periods come the shifts from ListShifts(50). Each is captioned
            // with its code and opening time and carries the whole row as its value.
            foreach (var s in PosShiftService.ListShifts(50))
                _cmbPeriod.Properties.Items.Add(new Item
                {
                    Caption = "Vardiya " + s.ShiftCode + " (" + s.OpenedAt.ToString("dd.MM.yyyy HH:mm") + ")",
                    Value = s
                });
            _cmbPeriod.SelectedIndex = 0;

            _dtStart = new DateTimePicker { Width = 150, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Value = DateTime.Today };
            // The default range covers today from 00:00 to 23:59.
            _dtEnd = new DateTimePicker { Width = 150, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Value = DateTime.Today.AddDays(1).AddMinutes(-1) };
            var btnShow = MakeButton("Göster", Color.FromArgb(25, 118, 210));
            btnShow.Click += (_, __) => ShowReport();
            _btnClose = MakeButton("Gün Sonu Al", Color.FromArgb(220, 38, 38));
            _btnClose.Click += (_, __) => CloseReportPeriod();
            _cmbKind.EditValueChanged += (_, __) => UpdateCloseButton();
            // The date pickers are enabled only while the range period is chosen.
            _cmbPeriod.EditValueChanged += (_, __) => _dtStart.Enabled = _dtEnd.Enabled = PeriodValue() as string == "range";
            // Set here because SelectedIndex was set before the period handler was attached.
            _dtStart.Enabled = _dtEnd.Enabled = false;
            // A changed kind, period or date leaves the shown rows and range behind: the close needs Göster again.
            EventHandler stale = (_, __) => _shownRange = null;
            _cmbKind.EditValueChanged += stale; _cmbPeriod.EditValueChanged += stale; _dtStart.ValueChanged += stale; _dtEnd.ValueChanged += stale;
            top.Controls.AddRange(new Control[] { _cmbKind, _cmbPeriod, _dtStart, _dtEnd, btnShow, _btnClose });

            var shiftBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 4, 12, 4), WrapContents = false };
            foreach (var (caption, key, action) in new (string, string, Action)[]
            {
                ("Vardiya Aç", DesktopPosPermissions.VardiyaAc, () => OpenShift?.Invoke()),
                ("Vardiya Kapat", DesktopPosPermissions.VardiyaKapat, () => CloseShift?.Invoke()),
                ("Vardiyalar", DesktopPosPermissions.Vardiyalar, () => { using (var f = new ShiftsListForm(_userDisplayName)) f.ShowDialog(this); }),
            })
            {
                var b = MakeButton(caption, Color.FromArgb(38, 112, 42));
                // The action runs only when Deny returns false. Open and close shift do nothing
                // when the sale screen has not set the delegate.
                b.Click += (_, __) => { if (!DesktopPosPermissions.Deny(this, key, caption)) action(); };
                shiftBar.Controls.Add(b);
            }
            // The sales reset runs only after TryAuthorizeReset's admin password check.
            var btnReset = MakeButton("Satışları Sıfırla", Color.FromArgb(140, 48, 48));
            btnReset.Click += (_, __) =>
            {
                if (!PosSalesResetService.TryAuthorizeReset(this))
                    return;
                TortadorMessageBox.Show(this, PosSalesResetService.ClearAllSalesData().ToSummaryText(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the current report so the grid reflects the cleared data.
                ShowReport();
            };
            shiftBar.Controls.Add(btnReset);
            var btnExit = MakeButton("Kapat", Color.FromArgb(100, 116, 139));
            btnExit.Click += (_, __) => Close();
            shiftBar.Controls.Add(btnExit);

            _lblInfo = new LabelControl { Dock = DockStyle.Top, Height = 28, AutoSizeMode = LabelAutoSizeMode.None, Padding = new Padding(14, 4, 0, 0) };
            _lblInfo.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            _lblInfo.Appearance.Options.UseFont = true;

            _grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = true;

            // The Fill grid is added first and laid out last. top is added last and docks at the
            // very top, with the shift bar and then the info label below it.
            Controls.Add(_grid);
            Controls.Add(_lblInfo);
            Controls.Add(shiftBar);
            Controls.Add(top);
            // Sets the close button for the default kind, because SelectedIndex was set before the
            // kind handler was attached.
            UpdateCloseButton();
            // The first report loads when the window appears, going through the same permission
            // check as the Göster button.
            Shown += (_, __) => ShowReport();
        }

        private static SimpleButton MakeButton(string text, Color back)
        {
            var b = new SimpleButton { Text = text, Size = new Size(130, 34) };
            b.Appearance.BackColor = back;
            b.Appearance.ForeColor = Color.White;
            b.Appearance.Options.UseBackColor = true;
            b.Appearance.Options.UseForeColor = true;
            return b;
        }

        /// <summary>The DesktopRapor permission each report kind is shown under.</summary>
        private static string KindPermission(PosReportKind kind)
        {
            // Day-end falls to the default case and is gated by GunSonu.
            switch (kind)
            {
                case PosReportKind.ProductSales: return DesktopPosPermissions.UrunSatisRaporu;
                case PosReportKind.DepartmentSales: return DesktopPosPermissions.DepartmanSatisRaporu;
                case PosReportKind.CashRegister: return DesktopPosPermissions.KasaRaporu;
                case PosReportKind.CancelledSales: return DesktopPosPermissions.IptalSatislar;
                case PosReportKind.XReport: return DesktopPosPermissions.XRaporu;
                case PosReportKind.ZReport: return DesktopPosPermissions.ZRaporu;
                default: return DesktopPosPermissions.GunSonu;
            }
        }

        /// <summary>
        /// The kind combo hides its text editor and starts at index 0, so the selected item is one
        /// of the Item entries added in the constructor.
        /// </summary>
        private PosReportKind SelectedKind => (PosReportKind)((Item)_cmbKind.SelectedItem).Value;

        /// <summary>
        /// Null when nothing is selected, which BuildRange treats like today.
        /// </summary>
        private object PeriodValue() => (_cmbPeriod.SelectedItem as Item)?.Value;

        private void UpdateCloseButton()
        {
            var kind = SelectedKind;
            _btnClose.Visible = kind == PosReportKind.DayEnd || kind == PosReportKind.ZReport;
            _btnClose.Text = kind == PosReportKind.ZReport ? "Z Raporu Al" : "Gün Sonu Al";
        }

        /// <summary>
        /// X and Z reports always cover the period since the last Z; the others use the chosen
        /// period. Null means the chosen range is invalid.
        /// </summary>
        private PosReportDateRange BuildRange()
        {
            var kind = SelectedKind;
            // For X and Z, the period combo and date pickers are ignored.
            if (kind == PosReportKind.XReport || kind == PosReportKind.ZReport)
                return PosZReportService.GetCurrentPeriodRange();
            var p = PeriodValue();
            if (p is PosShiftListRow shift)
                return PosReportDataService.ForShift(shift.OpenedAt, shift.ClosedAt, shift.Id);
            if (p as string == "range")
            {
                // An end equal to or before the start is refused. With both set to 10:00, the
                // warning shows and no report runs.
                if (_dtEnd.Value <= _dtStart.Value)
                {
                    XtraMessageBox.Show(this, "Bitiş tarihi başlangıçtan sonra olmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
                return new PosReportDateRange { Start = _dtStart.Value, End = _dtEnd.Value };
            }
            // Today, and any value that is neither a shift nor range, uses GetTodayRange.
            return PosReportDataService.GetTodayRange();
        }

        private DataTable BuildTable(PosReportKind kind, PosReportDateRange range)
        {
            switch (kind)
            {
                case PosReportKind.DayEnd: return Transpose(PosReportDataService.GetDayEndSummary(range, _userDisplayName));
                case PosReportKind.ProductSales: return PosReportDataService.GetProductSales(range);
                case PosReportKind.DepartmentSales: return PosReportDataService.GetDepartmentSales(range);
                case PosReportKind.CashRegister: return PosReportDataService.GetCashReportDetails(range);
                case PosReportKind.CancelledSales: return PosReportDataService.GetCancelledSales(range, _userDisplayName);
                // Only X and Z reach here. The table starts as a payment summary for the five
                // listed payment keys. One row per VAT line follows, with its description and VAT
                // value filling the table's first two columns.
                default:
                    var t = PosReportDataService.GetPaymentSummary(range, "Cash", "Card", "YemekCeki", "Credit", "Refund");
                    foreach (DataRow r in PosReportDataService.GetVatTotals(range).Rows)
                        t.Rows.Add(r["aciklama"], r["kdv"]);
                    return t;
            }
        }

        /// <summary>A one-row summary reads better as caption/value lines.</summary>
        private static DataTable Transpose(DataTable one)
        {
            // Each column of the first row becomes a caption/value line. Columns Toplam=1500 and
            // Nakit=900 give the rows (Toplam, 1500) and (Nakit, 900). Rows after the first are
            // ignored, and an empty input gives an empty two-column table.
            var t = new DataTable();
            t.Columns.Add("Başlık", typeof(string));
            t.Columns.Add("Değer", typeof(string));
            if (one.Rows.Count == 0)
                return t;
            foreach (DataColumn c in one.Columns)
                t.Rows.Add(c.ColumnName, Convert.ToString(one.Rows[0][c]));
            return t;
        }

        private void ShowReport()
        {
            var kind = SelectedKind;
            // A denied permission stops before any query runs.
            if (DesktopPosPermissions.Deny(this, KindPermission(kind), MainForm.GetPosReportLabel(kind)))
                return;
            var range = BuildRange();
            if (range == null)
                return;
            try
            {
                var table = BuildTable(kind, range);
                // Unbinding and clearing the columns first keeps the previous kind's columns from
                // lingering. PopulateColumns then builds fresh columns from the new table.
                _grid.DataSource = null;
                _view.Columns.Clear();
                _grid.DataSource = table;
                _view.PopulateColumns();
                // Set only after the table is bound, so a query that throws leaves _shownRange as
                // it was.
                _shownRange = range;
                // The info line holds the report label, start and end, Z No when ZNo is above
                // zero, and the row count.
                _lblInfo.Text = MainForm.GetPosReportLabel(kind) + "  ·  " + range.Start.ToString("dd.MM.yyyy HH:mm") + " – " +
                                range.End.ToString("dd.MM.yyyy HH:mm") + (range.ZNo > 0 ? "  ·  Z No " + range.ZNo : "") +
                                "  ·  " + table.Rows.Count + " satır";
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Rapor alınamadı: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Saves the day-end or closes the Z period for the range shown, queued under this
        /// device's code.
        /// </summary>
        private void CloseReportPeriod()
        {
            var kind = SelectedKind;
            // Requires a report shown after the last change of kind, period or dates. Because a
            // kind change clears _shownRange, the kind read here matches the one shown.
            if (_shownRange == null)
            {
                XtraMessageBox.Show(this, "Önce raporu görüntüleyin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string what = kind == PosReportKind.ZReport ? "Z raporu alınsın ve dönem kapatılsın mı?" : "Gün sonu kaydı alınsın mı?";
            if (XtraMessageBox.Show(this, what, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                // The device code is read from a new settings instance on each close.
                string device = CloudApiSettings.GetDeviceCode(new AppSettingsService());
                // The button is visible only for day-end and Z, so any kind other than Z takes the
                // day-end path.
                long id = kind == PosReportKind.ZReport
                    ? PosZReportService.CloseCurrentPeriod(_userDisplayName, _shownRange, device)
                    : PosDayEndReportService.SaveAndEnqueue(_userDisplayName, _shownRange, device);
                // The PDF is built from the table in the grid, which is the report for
                // _shownRange. Archiving runs after the save, so an exception here reaches the
                // catch after the record was already saved.
                string pdf = PosFastReportService.ArchiveReportPdf((DataTable)_grid.DataSource, kind, MainForm.GetPosReportLabel(kind));
                XtraMessageBox.Show(this, MainForm.GetPosReportLabel(kind) + " kaydedildi (No " + id + ").\n" + pdf, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the report; for Z, BuildRange asks GetCurrentPeriodRange again.
                ShowReport();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
