/*
 * Tests the definitions screen's card layout in two phases. The first runs the pure column planner
 * in DefinitionsFluidLayout with the metrics for three DPI values. It probes the exact widths
 * where the column count changes and checks that a wide plan fills its width with balanced side
 * padding. The second shows the real FrmTanimlamalar off-screen, resizes it, and inspects the
 * visible cards inside the control named flpCards after Application.DoEvents lets the form lay out
 * again. Cards are sorted into reading order and checked for equal size, no overlap, no overflow
 * and the expected column count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using BrilaTro.Forms;
using BrilaTro.Services;

namespace BrilaTro
{
    internal static class DefinitionsFluidLayoutSelfTest
    {
        /// <summary>
        /// Runs the planner tests before the form tests. Any exception returns 1 immediately, and
        /// the DPI line is printed only after every check has passed, using a throwaway form.
        /// </summary>
        public static int Run()
        {
            int failures = 0;
            try
            {
                failures += TestColumnPlan();
                failures += TestFormResize();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FAIL exception " + ex);
                return 1;
            }
            if (failures != 0)
            {
                Console.Error.WriteLine("FAIL DefinitionsFluidLayoutSelfTest count=" + failures.ToString(CultureInfo.InvariantCulture));
                return 1;
            }
            Console.WriteLine("PASS DefinitionsFluidLayoutSelfTest");
            using (Form dpiForm = new Form())
                Console.WriteLine("PROCESS DPI=" + BrilaTro.Services.ResponsiveLayoutService.ReadDeviceDpiOrZero(dpiForm).ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("NOT RUN: gercek 1366x768, 1600x900 ve 1920x1080 monitör görüntüsü. DPI %125 ve %150 ayri ekranda calistirilmadi.");
            return 0;
        }

        private static int TestColumnPlan()
        {
            int failures = 0;
            // 96, 120 and 144 DPI correspond to 100%, 125% and 150% scaling. threeWidth is the
            // narrowest width that fits three minimum-width cards, two gaps and both side margins.
            // For example, with MinCardWidth 300, Gap 16 and Side 24 it is 900 + 32 + 48 = 980,
            // and 979 must drop to two columns. twoWidth bounds two columns against one in the
            // same way.
            foreach (int dpi in new int[] { 96, 120, 144 })
            {
                DefinitionsFluidLayout.Metrics m = DefinitionsFluidLayout.MetricsAtDpi(dpi);
                int threeWidth = (m.MinCardWidth * 3) + (m.Gap * 2) + (m.Side * 2);
                int twoWidth = (m.MinCardWidth * 2) + m.Gap + (m.Side * 2);
                failures += Check(DefinitionsFluidLayout.ChooseColumns(threeWidth, m) == 3, "3 sutun " + dpi);
                failures += Check(DefinitionsFluidLayout.ChooseColumns(threeWidth - 1, m) == 2, "2 sutun siniri " + dpi);
                failures += Check(DefinitionsFluidLayout.ChooseColumns(twoWidth, m) == 2, "2 sutun " + dpi);
                failures += Check(DefinitionsFluidLayout.ChooseColumns(twoWidth - 1, m) == 1, "1 sutun siniri " + dpi);
                DefinitionsFluidLayout.Plan wide = DefinitionsFluidLayout.Compute(1600, m);
                failures += Check(wide.Columns == 3, "1600 uc sutun " + dpi);
                failures += Check(wide.CardWidth >= m.MinCardWidth, "kart tabani " + dpi);
                // The occupied sum counts one gap per column, so the gap after the last card
                // belongs to the right side. The balance check below therefore compares LeftPad
                // with RightPad plus that trailing gap, allowing 1 pixel for an odd leftover.
                int occupied = wide.LeftPad + (wide.Columns * wide.CardWidth) + (wide.Columns * wide.Gap) + wide.RightPad;
                failures += Check(occupied == 1600, "genislik dolu " + dpi + " occupied=" + occupied);
                int horizontalDelta = Math.Abs(wide.LeftPad - (wide.RightPad + wide.Gap));
                failures += Check(horizontalDelta <= 1, "yan bosluk dengeli " + dpi + " delta=" + horizontalDelta);
            }
            // At 96 DPI, 420 pixels must give a single column and 1280 must give three, with wider
            // cards at 1280.
            DefinitionsFluidLayout.Plan narrow = DefinitionsFluidLayout.Compute(420, DefinitionsFluidLayout.MetricsAtDpi(96));
            DefinitionsFluidLayout.Plan wideNormal = DefinitionsFluidLayout.Compute(1280, DefinitionsFluidLayout.MetricsAtDpi(96));
            failures += Check(narrow.Columns == 1 && wideNormal.Columns == 3, "genislik sutun degistirir");
            failures += Check(wideNormal.CardWidth > narrow.CardWidth, "genis pencerede kart buyur");
            return failures;
        }

        private static int TestFormResize()
        {
            int failures = 0;
            // An empty anonymous delegate fills the constructor's argument. None of the checks
            // depend on it being invoked.
            using (FrmTanimlamalar form = new FrmTanimlamalar(delegate { }))
            {
                form.StartPosition = FormStartPosition.Manual;
                // Shown far off-screen so the real form can lay out without being visible.
                form.Location = new Point(-3200, -3200);
                form.ShowInTaskbar = false;
                form.Opacity = 1;
                form.Show();
                Application.DoEvents();
                Console.WriteLine("FORM DPI=" + BrilaTro.Services.ResponsiveLayoutService.ReadDeviceDpiOrZero(form).ToString(CultureInfo.InvariantCulture)
                    + " client=" + form.ClientSize.Width + "x" + form.ClientSize.Height);
                Control panel = Find(form, "flpCards");
                failures += Check(panel != null, "kart alani var");
                // Every later check reads the panel's children, so the test stops here if the
                // panel was not found.
                if (panel == null) return failures;
                // At each of these sizes the panel must show all cards in three columns, with the
                // first card no more than 40 pixels from the panel top.
                foreach (Size size in new Size[] { new Size(1366, 768), new Size(1600, 900), new Size(1920, 1080) })
                {
                    form.ClientSize = size;
                    Application.DoEvents();
                    Console.WriteLine("SIZE " + size.Width + " actual=" + form.ClientSize.Width + "x" + form.ClientSize.Height);
                    List<Control> cards = VisibleCards(panel);
                    // Fourteen visible cards (eleven from the designer, three built in code) is the
                    // expected count for this screen at every tested size.
                    failures += Check(cards.Count == 14, size.Width + " kart sayisi " + cards.Count);
                    failures += CheckGrid(cards, panel, 3, size.Width.ToString(CultureInfo.InvariantCulture));
                    failures += Check(cards.Count > 0 && cards[0].Top <= 40, size.Width + " kartlar ustte");
                }
                // Shrinking the client area must reflow the cards to two columns at 700 wide and
                // to one at 460, where the panel must also have AutoScroll on so the cards below
                // stay reachable.
                form.ClientSize = new Size(700, 640);
                Application.DoEvents();
                List<Control> two = VisibleCards(panel);
                failures += CheckGrid(two, panel, 2, "700");
                form.ClientSize = new Size(460, 640);
                Application.DoEvents();
                List<Control> one = VisibleCards(panel);
                failures += CheckGrid(one, panel, 1, "460");
                ScrollableControl scrollable = panel as ScrollableControl;
                failures += Check(scrollable != null && scrollable.AutoScroll, "dar ekranda kaydirma");
                // Hides three named cards so the next layout can be checked with 14 - 3 = 11
                // visible cards. Hidden cards must leave no gaps in the grid.
                foreach (Control card in panel.Controls)
                    if (card.Name == "btnUrunGruplari" || card.Name == "btnKullaniciAyarlari" || card.Name == "btnRaporTanimlama")
                        card.Visible = false;
                form.ClientSize = new Size(1100, 720);
                Application.DoEvents();
                List<Control> shrunk = VisibleCards(panel);
                failures += Check(shrunk.Count == 11, "gizli kartlar yer kaplamaz " + shrunk.Count);
                failures += CheckGrid(shrunk, panel, 3, "10kart");
                // With 11 cards in three columns the rows hold 3, 3, 3 and 2 cards. Index 6 opens
                // the third row and index 7 follows it, so that row must start at the first card's
                // left edge and keep one top.
                if (shrunk.Count >= 8)
                {
                    failures += Check(shrunk[6].Left == shrunk[0].Left, "son satir sola hizali");
                    failures += Check(shrunk[7].Top == shrunk[6].Top, "son satir ayni hizada");
                }
                form.Close();
            }
            return failures;
        }

        /// <summary>
        /// Takes the first card's size and top as the reference. While walking cards in reading
        /// order, a top more than 2 pixels below the current row closes that row, and the largest
        /// row count seen becomes the column count. For example, tops 10, 10, 10, 150, 150 give
        /// rows of 3 and 2, so the count is 3.
        /// </summary>
        private static int CheckGrid(List<Control> cards, Control panel, int expectedColumns, string label)
        {
            int failures = 0;
            failures += Check(cards.Count > 0, label + " kart var");
            if (cards.Count == 0) return failures;
            int width = cards[0].Width, height = cards[0].Height, columns = 1, rowTop = cards[0].Top;
            foreach (Control card in cards)
            {
                failures += Check(card.Width == width && card.Height == height, label + " esit kart " + card.Name);
                failures += Check(card.Right <= panel.ClientSize.Width + 1, label + " saga tasmaz " + card.Name);
                failures += Check(card.Left >= 0, label + " sola tasmaz " + card.Name);
                if (Math.Abs(card.Top - rowTop) > 2 && card.Top > rowTop)
                {
                    columns = Math.Max(columns, CountInRow(cards, rowTop));
                    rowTop = card.Top;
                }
            }
            columns = Math.Max(columns, CountInRow(cards, rowTop));
            failures += Check(columns == expectedColumns, label + " sutun " + columns + " beklenen " + expectedColumns);
            // Returns at the first overlapping pair with a single added failure, so later pairs
            // and the right-gap check are skipped.
            for (int i = 0; i < cards.Count; i++)
                for (int j = i + 1; j < cards.Count; j++)
                    if (cards[i].Bounds.IntersectsWith(cards[j].Bounds))
                        return failures + Check(false, label + " ust uste " + cards[i].Name + " " + cards[j].Name);
            // Finds the right edge of the rightmost card in the first row. At most 48 pixels of
            // the panel may stay unused to its right, which catches layouts that leave a wide
            // empty band.
            int lastRight = 0;
            foreach (Control card in cards)
                if (Math.Abs(card.Top - cards[0].Top) <= 2 && card.Right > lastRight) lastRight = card.Right;
            failures += Check(panel.ClientSize.Width - lastRight <= 48,
                label + " sag bosluk " + (panel.ClientSize.Width - lastRight));
            return failures;
        }

        /// <summary>
        /// Uses the same 2-pixel tolerance as CheckGrid, so cards a pixel or two apart vertically
        /// still count as one row.
        /// </summary>
        private static int CountInRow(List<Control> cards, int top)
        {
            int count = 0;
            foreach (Control card in cards)
                if (Math.Abs(card.Top - top) <= 2) count++;
            return count;
        }

        /// <summary>
        /// Hidden cards are excluded so they count neither as cards nor as taking space. Sorting by
        /// top and then left gives reading order, which CheckGrid's row walk depends on.
        /// </summary>
        private static List<Control> VisibleCards(Control panel)
        {
            List<Control> list = new List<Control>();
            foreach (Control control in panel.Controls)
                if (control.Visible) list.Add(control);
            list.Sort(delegate (Control a, Control b)
            {
                int top = a.Top.CompareTo(b.Top);
                return top == 0 ? a.Left.CompareTo(b.Left) : top;
            });
            return list;
        }

        /// <summary>
        /// Depth-first search that returns the first control with a matching name, including the
        /// root itself, or null if none matches.
        /// </summary>
        private static Control Find(Control root, string name)
        {
            if (root == null) return null;
            if (root.Name == name) return root;
            foreach (Control child in root.Controls)
            {
                Control found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Unlike the cart test, this writes both PASS and FAIL lines to standard output.
        /// </summary>
        private static int Check(bool ok, string name)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
            return ok ? 0 : 1;
        }
    }
}
