/*
 * Tests the cart grid's width planner in two phases. The first feeds CartFluidLayout.Compute the
 * same Spec at several display widths and checks the Plan arithmetic. The second applies plans to
 * a real DataGridView in an off-screen form and measures the column widths that actually result.
 * Sample builds the spec in both phases, so only the display width changes between cases. Each
 * check adds 0 or 1 to a running count, and Run turns any nonzero count or any exception into exit
 * code 1.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using BrilaTro.Forms;
using BrilaTro.Services;

namespace BrilaTro
{
    internal static class CartFluidLayoutSelfTest
    {
        /// <summary>
        /// Returns 0 only when both groups report zero failures. An exception stops the run at
        /// once, so TestGridFill is skipped if TestPlan throws, and no failure count is printed.
        /// </summary>
        public static int Run()
        {
            int failures = 0;
            try
            {
                failures += TestPlan();
                failures += TestGridFill();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FAIL exception " + ex);
                return 1;
            }
            if (failures != 0)
            {
                Console.Error.WriteLine("FAIL CartFluidLayoutSelfTest count=" + failures.ToString(CultureInfo.InvariantCulture));
                return 1;
            }
            Console.WriteLine("PASS CartFluidLayoutSelfTest");
            // Lists the full-window resolutions and DPI scales that this run does not exercise.
            Console.WriteLine("NOT RUN: 1366x768, 1600x900 ve 1920x1080 tam pencere goruntusu. DPI %125 ve %150 ayri ekranda calistirilmadi.");
            return 0;
        }

        private static int TestPlan()
        {
            int failures = 0;
            // Holds the product width planned at 640 so the 1100 case can assert that it grew.
            // This relies on 640 coming before 1100 in the width array.
            int fortyPx = 0;
            foreach (int width in new int[] { 360, 480, 640, 860, 1100, 1400 })
            {
                CartFluidLayout.Plan p = CartFluidLayout.Compute(Sample(width));
                failures += Check(p.Minus > 0 && p.Plus > 0 && p.Delete > 0, "buton genisligi " + width);
                // A scrolling plan must pin the product column at ProductMinimum (64) and plan a
                // row wider than the display. A non-scrolling plan must fill the display exactly.
                if (p.NeedsHorizontalScroll)
                {
                    failures += Check(p.Product == 64, "dar ekranda urun tabani " + width);
                    failures += Check(p.UsedWidth > width, "sigmayan alan kaydirilir " + width);
                }
                else
                {
                    failures += Check(p.UsedWidth == width, "satir genisligi dolu " + width);
                    failures += Check(p.Product >= 64, "urun adi kaliyor " + width);
                }
                if (width == 640) fortyPx = p.Product;
                if (width == 1100) failures += Check(p.Product > fortyPx, "genis ekranda urun adi buyur");
            }
            // The button columns must keep the same width at 420 and at 1200, so only the other
            // columns absorb the width change.
            CartFluidLayout.Plan narrow = CartFluidLayout.Compute(Sample(420));
            CartFluidLayout.Plan wide = CartFluidLayout.Compute(Sample(1200));
            failures += Check(narrow.Minus == wide.Minus && narrow.Delete == wide.Delete, "buton olcusu sabit");
            failures += Check(wide.ShowPrice && wide.ShowThumb, "genis sepette fiyat ve gorsel");
            return failures;
        }

        private static int TestGridFill()
        {
            int failures = 0;
            using (Form form = new Form())
            {
                form.StartPosition = FormStartPosition.Manual;
                // Places the form far off-screen so it can be shown and laid out without appearing
                // on the desktop.
                form.Location = new System.Drawing.Point(-2400, -2400);
                form.FormBorderStyle = FormBorderStyle.FixedSingle;
                form.ShowInTaskbar = false;
                form.ClientSize = new System.Drawing.Size(640, 360);
                DataGridView grid = CreateGrid();
                grid.Dock = DockStyle.Fill;
                form.Controls.Add(grid);
                form.Show();
                // Pumps pending messages so the form and grid finish creating handles and laying
                // out before anything is measured.
                Application.DoEvents();
                Console.WriteLine("PROCESS DPI " + BrilaTro.Services.ResponsiveLayoutService.ReadDeviceDpiOrZero(form).ToString(CultureInfo.InvariantCulture));
                int previousProduct = 0;
                foreach (int width in new int[] { 480, 640, 900, 1200 })
                {
                    form.ClientSize = new System.Drawing.Size(width, 360);
                    Application.DoEvents();
                    // The plan is computed from the grid's measured display width rather than the
                    // form width, because a visible vertical scroll bar narrows the area the
                    // columns must fill.
                    CartFluidLayout.Plan p = CartFluidLayout.Compute(Sample(DisplayWidth(grid)));
                    CartFluidLayout.Apply(grid, p);
                    Application.DoEvents();
                    int used = grid.Columns.GetColumnsWidth(DataGridViewElementStates.Visible);
                    int display = DisplayWidth(grid);
                    // A 3-pixel tolerance absorbs rounding between planned and applied widths.
                    // Scrolling plans are skipped because they overflow on purpose.
                    if (!p.NeedsHorizontalScroll)
                        failures += Check(Math.Abs(used - display) <= 3,
                            "grid bosluk yok " + width + " used=" + used + " display=" + display);
                    int product = grid.Columns["ColProduct"].Width;
                    // Widths rise from step to step, so between two non-scrolling steps the
                    // product column may grow or stay the same but must never shrink.
                    if (previousProduct > 0 && !p.NeedsHorizontalScroll)
                        failures += Check(product >= previousProduct, "resize urun sutunu " + width);
                    previousProduct = product;
                    failures += Check(grid.Columns["ColMinus"].Visible && grid.Columns["ColPlus"].Visible && grid.Columns["ColDelete"].Visible,
                        "butonlar gorunur " + width);
                }
            }
            return failures;
        }

        /// <summary>
        /// Builds nine columns with the cart grid's names. Auto-sizing is off and only vertical
        /// scrolling is allowed, so column widths come only from Apply. Rows = { 8 } adds eight
        /// rows, which can bring up the vertical bar that DisplayWidth subtracts.
        /// </summary>
        private static DataGridView CreateGrid()
        {
            return new DataGridView
            {
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.Vertical,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                Columns =
                {
                    new DataGridViewImageColumn { Name = "ColThumb" },
                    new DataGridViewTextBoxColumn { Name = "ColProduct", HeaderText = "Ürün" },
                    new DataGridViewTextBoxColumn { Name = "ColPrice" },
                    new DataGridViewButtonColumn { Name = "ColMinus" },
                    new DataGridViewTextBoxColumn { Name = "ColQty" },
                    new DataGridViewButtonColumn { Name = "ColPlus" },
                    new DataGridViewTextBoxColumn { Name = "ColUnit" },
                    new DataGridViewTextBoxColumn { Name = "ColLine" },
                    new DataGridViewButtonColumn { Name = "ColDelete" }
                },
                Rows = { 8 }
            };
        }

        /// <summary>
        /// Subtracts the width of any visible VScrollBar child from the client width. The result is
        /// clamped to at least 1, so a collapsed grid never yields zero or a negative width.
        /// </summary>
        private static int DisplayWidth(DataGridView grid)
        {
            int width = grid.ClientSize.Width;
            for (int i = 0; i < grid.Controls.Count; i++)
            {
                VScrollBar bar = grid.Controls[i] as VScrollBar;
                if (bar != null && bar.Visible) width -= bar.Width;
            }
            return Math.Max(1, width);
        }

        /// <summary>
        /// The fixed widths here total 514 pixels, or 578 with the 64-pixel product minimum. The
        /// tested widths fall on both sides of that sum.
        /// </summary>
        private static CartFluidLayout.Spec Sample(int width)
        {
            return new CartFluidLayout.Spec
            {
                DisplayWidth = width, PriceWidth = 90, LineWidth = 100, QtyWidth = 92, UnitWidth = 72,
                MinusWidth = 30, PlusWidth = 30, DeleteWidth = 60, ThumbWidth = 40,
                ProductMinimum = 64, PreferThumb = true, PreferPrice = true
            };
        }

        /// <summary>
        /// Returns 1 on failure so callers can sum the results. Failures are written to standard
        /// error, passes to standard output.
        /// </summary>
        private static int Check(bool ok, string name)
        {
            if (ok) { Console.WriteLine("PASS " + name); return 0; }
            Console.Error.WriteLine("FAIL " + name);
            return 1;
        }
    }
}
