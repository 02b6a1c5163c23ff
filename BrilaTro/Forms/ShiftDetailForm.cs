/*
 * Shows one shift's header line, a five-figure summary strip and the list of its sales in a
 * borderless, read-only dialog. The constructor calls BuildUi, which reads the shift, its summary
 * and its sales from PosShiftService before it builds any control. Nothing is reloaded after that,
 * so the dialog shows the data as it was when it opened. BuildUi fills a four-row table with a
 * title panel, the strip from BuildSummaryPanel (one SummaryCell per figure), the grid from
 * BuildSalesGrid and a close button. The button or the Escape key closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Bir vardiyanın özet bilgilerini + o vardiya boyunca kesilen fişlerin
    /// listesini gösterir.
    /// </summary>
    public sealed class ShiftDetailForm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// PageBack is used both for the page and for the title panel, so the header blends into
        /// the page background.
        /// </summary>
        private static readonly Color PageBack = Color.FromArgb(252, 252, 254);
        private static readonly Color Accent = Color.FromArgb(21, 101, 192);
        private readonly long _shiftId;

        public ShiftDetailForm(long shiftId, string userDisplayName)
        {
            _shiftId = shiftId;
            BuildUi(shiftId);
        }

        private void BuildUi(long shiftId)
        {
            // Only shift is null-checked further down; summary and sales are handed straight to
            // BuildSummaryPanel and BuildSalesGrid.
            var shift = PosShiftService.GetShift(shiftId);
            var summary = PosShiftService.GetShiftSummary(shiftId);
            var sales = PosShiftService.GetShiftSales(shiftId);

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            // With no system border, the frame is drawn from panels: the form's 8-px padding shows
            // its grey BackColor as an outer edge, a 5-px accent bar sits on the left, and the
            // frame panel's 2-px padding forms the inner line around the page.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown handler receive Escape even while the grid has
            // focus.
            KeyPreview = true;
            Padding = new Padding(8);
            BackColor = Color.FromArgb(158, 164, 178);
            ClientSize = new Size(760, 540);
            // If GetShift returned null, the window text, the title and the subtitle fall back to
            // generic text or an empty string.
            Text = shift != null ? $"Vardiya — {shift.ShiftCode}" : "Vardiya detayı";

            var leftBar = new Panel { Width = 5, Dock = DockStyle.Left, BackColor = Accent };
            var frame = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(152, 158, 172),
                Padding = new Padding(2)
            };

            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(16, 14, 16, 12)
            };
            // The title and summary rows size to their content, the grid row takes all remaining
            // height (100%), and the button row is a fixed 48 px.
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

            var title = new LabelControl
            {
                Text = shift != null ? $"{shift.ShiftCode}  ·  {shift.OpenedAt:dd.MM.yyyy HH:mm}" : "Vardiya",
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            title.Appearance.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
            title.Appearance.ForeColor = Color.FromArgb(22, 26, 36);
            // Status is compared case-insensitively, so "OPEN" or "open" both show "Açık" and any
            // other value shows "Kapalı"; the closing time is appended only when ClosedAt has a
            // value.
            var subtitle = new LabelControl
            {
                Text = shift != null
                    ? $"Kasiyer: {shift.OpenedBy}   |   Durum: {(string.Equals(shift.Status, "Open", StringComparison.OrdinalIgnoreCase) ? "Açık" : "Kapalı")}" +
                      (shift.ClosedAt.HasValue ? $"   |   Kapanış: {shift.ClosedAt:dd.MM.yyyy HH:mm}" : string.Empty)
                    : string.Empty,
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            subtitle.Appearance.Font = new Font("Segoe UI", 9.25f);
            subtitle.Appearance.ForeColor = Color.FromArgb(78, 84, 96);

            // Title and subtitle are positioned by absolute coordinates inside this panel, with
            // the subtitle at y=28 so it sits below the 14-pt title.
            var titlePanel = new Panel { Dock = DockStyle.Fill, AutoSize = true, Height = 48, BackColor = PageBack };
            title.Location = new Point(0, 0);
            subtitle.Location = new Point(0, 28);
            titlePanel.Controls.Add(title);
            titlePanel.Controls.Add(subtitle);
            page.Controls.Add(titlePanel, 0, 0);

            // --- Özet kutu ---
            var summaryPanel = BuildSummaryPanel(summary, shift);
            page.Controls.Add(summaryPanel, 0, 1);

            // --- Satış listesi ---
            var grid = BuildSalesGrid(sales);
            page.Controls.Add(grid, 0, 2);

            var closeBtn = new SimpleButton
            {
                Text = "Kapat",
                Dock = DockStyle.Fill,
                Appearance = { Font = new Font("Segoe UI Semibold", 10.25f), BackColor = Color.FromArgb(198, 40, 40), ForeColor = Color.White, Options = { UseBackColor = true, UseForeColor = true } },
                Cursor = Cursors.Hand,
                LookAndFeel = { Style = LookAndFeelStyle.Flat, UseDefaultLookAndFeel = false }
            };
            closeBtn.Click += (_, _) => Close();
            page.Controls.Add(closeBtn, 0, 3);

            // frame is added before leftBar; WinForms docks the later-added control first, so
            // leftBar claims the left 5 px and frame fills the rest.
            frame.Controls.Add(page);
            Controls.Add(frame);
            Controls.Add(leftBar);

            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Marking the key as handled keeps Escape from reaching the focused control
                    // after the form begins closing.
                    e.Handled = true;
                    Close();
                }
            };
        }

        /// <summary>
        /// Splits the strip into five equal 20% columns and fills one cell per figure. Amounts use
        /// N2 under the current culture with a lira sign in front; for example, 1234.5 shows as
        /// "₺1.234,50" under a Turkish culture.
        /// </summary>
        private static Control BuildSummaryPanel(PosShiftSummary summary, PosShift? shift)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 72,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = Color.FromArgb(236, 242, 255),
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 8, 0, 8)
            };
            for (int i = 0; i < 5; i++)
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));

            // The local function only forwards to SummaryCell, which keeps the five Add calls
            // short.
            Control cell(string label, string value) =>
                SummaryCell(label, value);

            panel.Controls.Add(cell("Satış", summary.SaleCount.ToString()), 0, 0);
            panel.Controls.Add(cell("Nakit", $"₺{summary.CashTotal:N2}"), 1, 0);
            panel.Controls.Add(cell("Kart", $"₺{summary.CardTotal:N2}"), 2, 0);
            panel.Controls.Add(cell("İade", $"₺{summary.RefundTotal:N2}"), 3, 0);
            panel.Controls.Add(cell("Net", $"₺{summary.NetTotal:N2}"), 4, 0);
            return panel;
        }

        private static Control SummaryCell(string label, string value)
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            var caption = new Label
            {
                Text = label,
                Dock = DockStyle.Top,
                Height = 18,
                ForeColor = Color.FromArgb(78, 84, 96),
                Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.BottomLeft
            };
            var val = new Label
            {
                Text = value,
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(22, 26, 36),
                Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                TextAlign = ContentAlignment.TopLeft
            };
            // The value label is added before the caption: the caption, added last, docks to the
            // top first, and the value fills the space beneath it.
            panel.Controls.Add(val);
            panel.Controls.Add(caption);
            return panel;
        }

        private static GridControl BuildSalesGrid(List<PosShiftSaleRow> sales)
        {
            // The view is created for this grid and then set as MainView and registered in
            // ViewCollection. Editing is off, and each column binds by property name to a
            // display-string property of PosShiftSaleRow.
            var grid = new GridControl { Dock = DockStyle.Fill };
            var view = new GridView(grid);
            grid.MainView = view;
            grid.ViewCollection.Add(view);
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.RowHeight = 32;
            view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            view.Appearance.HeaderPanel.BackColor = Color.FromArgb(236, 240, 248);
            view.Appearance.Row.Font = new Font("Segoe UI", 9.5f);
            view.OptionsView.EnableAppearanceEvenRow = true;
            view.Appearance.EvenRow.BackColor = Color.FromArgb(248, 250, 254);

            view.Columns.AddVisible("LocalDocumentNo", "Fiş No").Width = 120;
            view.Columns.AddVisible("SaleDateDisplay", "Tarih").Width = 120;
            view.Columns.AddVisible("PaymentDisplay", "Ödeme").Width = 90;
            view.Columns.AddVisible("CustomerName", "Müşteri").Width = 140;
            var totalCol = view.Columns.AddVisible("TotalDisplay", "Tutar");
            // Only the amount column is right-aligned, so the figures line up by their last digit.
            totalCol.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            totalCol.Width = 90;

            // ToList copies the rows, so the grid's BindingList does not share the caller's list.
            grid.DataSource = new System.ComponentModel.BindingList<PosShiftSaleRow>(sales.ToList());
            // BestFitColumns runs after binding and resizes each column to its content, which
            // overrides the fixed widths set above.
            view.BestFitColumns();
            return grid;
        }
    }
}
