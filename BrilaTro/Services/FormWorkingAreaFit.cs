/*
 * Keeps a WinForms form inside the working area of its screen, and gives scrollable hosts a
 * vertical-only scroll range. Attach hooks Apply to Load and Shown. Apply finds the working area
 * through ResolveScreen and derives DPI-scaled size limits with Scale. It then writes MinimumSize
 * and MaximumSize, clamps the current size, centres the form, and pulls it back inside the right
 * and bottom edges. ClampMin reuses the same limit formula for callers that set a minimum size
 * themselves, while EnableVerticalScroll and RefreshVerticalScroll size the scroll range from the
 * lowest visible child.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Services
{
    /// <summary>Formun boyutunu ve konumunu bulunduğu ekranın çalışma alanına sığdırır.</summary>
    public static class FormWorkingAreaFit
    {
        public static void Attach(Form form)
        {
            if (form == null)
                return;
            // One delegate serves both events, so Apply runs at Load and again at Shown, after the
            // Load phase has finished; neither handler is ever removed here.
            EventHandler handler = (_, __) => Apply(form);
            form.Load += handler;
            form.Shown += handler;
        }

        public static void Apply(Form form)
        {
            if (form == null || form.IsDisposed)
                return;

            var wa = ResolveWorkingArea(form);
            // An empty working area (Rectangle.Empty, which ResolveWorkingArea returns when no
            // screen is found) leaves the form unchanged instead of shrinking it to nothing.
            if (wa.Width <= 0 || wa.Height <= 0)
                return;

            // The limits are the working area minus a 12-logical-pixel margin, but never below
            // 320×280 scaled; e.g. at 96 DPI on a 1366×728 working area, maxW is 1354 and maxH is
            // 716.
            var margin = Scale(form, 12);
            var maxW = Math.Max(Scale(form, 320), wa.Width - margin);
            var maxH = Math.Max(Scale(form, 280), wa.Height - margin);

            // An existing MinimumSize is kept unless it exceeds the max limit; without one the
            // default is 360×280 scaled. Either way minW ≤ maxW and minH ≤ maxH, so the clamps
            // below cannot contradict each other.
            var minW = form.MinimumSize.Width > 0
                ? Math.Min(form.MinimumSize.Width, maxW)
                : Math.Min(Scale(form, 360), maxW);
            var minH = form.MinimumSize.Height > 0
                ? Math.Min(form.MinimumSize.Height, maxH)
                : Math.Min(Scale(form, 280), maxH);

            if (form.MinimumSize.Width != minW || form.MinimumSize.Height != minH)
                form.MinimumSize = new Size(minW, minH);

            // MaximumSize is the whole working area, one margin larger than maxW and maxH, so the
            // user can still enlarge the form to fill the area.
            form.MaximumSize = new Size(wa.Width, wa.Height);

            // Clamps the current size into [min, max]; e.g. a 1400×800 form on the 1366×728 area
            // above becomes 1354×716.
            var targetW = form.Width;
            var targetH = form.Height;
            if (targetW > maxW)
                targetW = maxW;
            if (targetH > maxH)
                targetH = maxH;
            if (targetW < minW)
                targetW = minW;
            if (targetH < minH)
                targetH = minH;

            if (form.Width != targetW || form.Height != targetH)
                form.Size = new Size(targetW, targetH);

            // Centres the form using its new size, and a form wider or taller than the area starts
            // at the area's left or top edge; 1354×716 in 1366×728 lands at (6, 6) relative to the
            // area.
            var x = wa.Left + Math.Max(0, (wa.Width - form.Width) / 2);
            var y = wa.Top + Math.Max(0, (wa.Height - form.Height) / 2);

            // Pulls the form back inside the right and bottom edges, but never past the left or
            // top edge, so the top-left corner stays inside the area.
            if (x + form.Width > wa.Right)
                x = Math.Max(wa.Left, wa.Right - form.Width);
            if (y + form.Height > wa.Bottom)
                y = Math.Max(wa.Top, wa.Bottom - form.Height);

            form.Location = new Point(x, y);
        }

        /// <summary>İstenen minimum boyutu çalışma alanına göre sınırlar.</summary>
        public static Size ClampMin(Form form, int width, int height)
        {
            // With a null form, ResolveScreen falls back to the screen under the cursor and Scale
            // uses 96 DPI.
            var wa = ResolveWorkingArea(form);
            var margin = Scale(form, 12);
            // Uses the same max formula as Apply; if the working area is empty, wa.Width - margin
            // is negative and the scaled 320×280 floor applies.
            var maxW = Math.Max(Scale(form, 320), wa.Width - margin);
            var maxH = Math.Max(Scale(form, 280), wa.Height - margin);
            // Requested values are raised to at least 1 and capped at the max; e.g. 1600×900 on a
            // 1366×728 area at 96 DPI returns 1354×716.
            return new Size(
                Math.Min(Math.Max(width, 1), maxW),
                Math.Min(Math.Max(height, 1), maxH));
        }

        public static void EnableVerticalScroll(ScrollableControl host)
        {
            if (host == null)
                return;
            // Auto-scroll is turned on but the horizontal bar is disabled and hidden, then the
            // range is computed from the current children.
            host.AutoScroll = true;
            host.HorizontalScroll.Enabled = false;
            host.HorizontalScroll.Visible = false;
            RefreshVerticalScroll(host);
        }

        public static void RefreshVerticalScroll(ScrollableControl host)
        {
            if (host == null)
                return;
            // Only visible direct children count: the range reaches the lowest bottom edge plus
            // that child's bottom margin.
            var maxBottom = 0;
            foreach (Control c in host.Controls)
            {
                if (c == null || !c.Visible)
                    continue;
                maxBottom = Math.Max(maxBottom, c.Bottom + c.Margin.Bottom);
            }

            // Width 0 sets no horizontal minimum, and 16 pixels of slack are added; e.g. a lowest
            // child ending at 500 with margin 3 gives 519, and an empty host gives 16. Call again
            // whenever children move, resize or change visibility.
            host.AutoScrollMinSize = new Size(0, maxBottom + 16);
            try
            {
                // The horizontal bar is hidden again after the range changes; any exception from
                // this is ignored.
                host.HorizontalScroll.Visible = false;
            }
            catch
            {
            }
        }

        public static Rectangle ResolveWorkingArea(Form form)
        {
            var screen = ResolveScreen(form);
            return screen != null ? screen.WorkingArea : Rectangle.Empty;
        }

        public static Screen ResolveScreen(Form form)
        {
            try
            {
                // The owner's screen wins, so an owned dialog is fitted to its owner's monitor;
                // the form's own screen is used only once its handle exists.
                if (form != null && form.Owner != null && form.Owner.IsHandleCreated)
                    return Screen.FromControl(form.Owner);
                if (form != null && form.IsHandleCreated)
                    return Screen.FromControl(form);
            }
            catch
            {
            }

            // This is reached when there is no form or no handle yet, or when either lookup threw;
            // the screen under the mouse pointer is used.
            return Screen.FromPoint(Cursor.Position);
        }

        private static int Scale(Form form, int logical)
        {
            // Converts logical pixels to device pixels at the form's DPI, keeping 96 when the DPI
            // reads as zero, negative or throws; e.g. 12 at 144 DPI gives 18, and 320 at 120 DPI
            // gives 400. The result is at least 1.
            var dpi = 96;
            try
            {
                if (form != null && ResponsiveLayoutService.ReadDeviceDpi(form) > 0)
                    dpi = ResponsiveLayoutService.ReadDeviceDpi(form);
            }
            catch
            {
            }

            return Math.Max(1, (int)Math.Round(logical * (dpi / 96f)));
        }
    }
}
