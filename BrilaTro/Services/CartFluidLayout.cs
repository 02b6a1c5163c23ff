/*
 * Computes the width of each cart grid column from the visible width, then writes that layout onto
 * a DataGridView, with `Compute` and `Apply` kept as separate steps. `Compute` takes a `Spec` of
 * fixed widths, gives the product column whatever width remains, and returns a `Plan`. `Apply`
 * reads only that `Plan`: it finds columns by name, sets a fixed left-to-right order, and pins
 * every column except the product one to a width that cannot be resized. The product column then
 * either gets a set width with both scrollbars, or fills the leftover width with only a vertical
 * scrollbar.
 */
using System;
using System.Windows.Forms;

namespace BrilaTro.Services
{
    /// <summary>
    /// Saf sepet kolon genişliği planlayıcı. Ürün kolonu ProductMinimum altına düşerse
    /// önce küçük resim kolonu gizlenir, yine sığmazsa yatay kaydırma açılır.
    /// </summary>
    internal static class CartFluidLayout
    {
        internal struct Spec
        {
            public int DisplayWidth;
            public int PriceWidth;
            public int LineWidth;
            public int QtyWidth;
            public int UnitWidth;
            public int MinusWidth;
            public int PlusWidth;
            public int DeleteWidth;
            public int ThumbWidth;
            public int ProductMinimum;
            public bool PreferThumb;
            public bool PreferPrice;
        }

        internal struct Plan
        {
            public bool ShowThumb;
            public bool ShowPrice;
            public bool NeedsHorizontalScroll;
            public int Thumb;
            public int Product;
            public int Price;
            public int Minus;
            public int Qty;
            public int Plus;
            public int Unit;
            public int Line;
            public int Delete;
            public int UsedWidth
            {
                get
                {
                    // Thumb and Price count only when shown. `Compute` never reads this sum. In
                    // the scroll case it is larger than the display width.
                    return (ShowThumb ? Thumb : 0) + Product + (ShowPrice ? Price : 0) + Minus + Qty + Plus + Unit + Line + Delete;
                }
            }
        }

        internal static Plan Compute(Spec spec)
        {
            // Clamps bad input: a display width of zero or less becomes 1, and the product minimum
            // never drops below 24.
            int display = Math.Max(1, spec.DisplayWidth);
            int productMin = Math.Max(24, spec.ProductMinimum);
            bool showThumb = spec.PreferThumb;
            bool showPrice = spec.PreferPrice;
            int fixedWidth = ComputeFixed(showThumb, showPrice, spec);
            int product = display - fixedWidth;
            // Only the thumb can be given up. `PreferPrice` passes through unchanged, so the price
            // column is never hidden here.
            if (product < productMin && showThumb)
            {
                showThumb = false;
                fixedWidth = ComputeFixed(showThumb, showPrice, spec);
                product = display - fixedWidth;
            }
            bool scroll = product < productMin;
            // When even the thumbless layout is too narrow, the product column is held at its
            // minimum and the grid is left to scroll horizontally.
            if (scroll) product = productMin;
            return new Plan
            {
                ShowThumb = showThumb,
                ShowPrice = showPrice,
                NeedsHorizontalScroll = scroll,
                Thumb = spec.ThumbWidth,
                Product = product,
                Price = spec.PriceWidth,
                Minus = spec.MinusWidth,
                Qty = spec.QtyWidth,
                Plus = spec.PlusWidth,
                Unit = spec.UnitWidth,
                Line = spec.LineWidth,
                Delete = spec.DeleteWidth
            };
        }

        internal static void Apply(DataGridView grid, Plan plan)
        {
            // If the grid has no product column, nothing is touched at all.
            if (grid == null || grid.Columns.Count == 0 || !grid.Columns.Contains("ColProduct")) return;
            // Grid-level autosizing is switched off while fixed widths are written. Only the
            // non-scroll branch turns Fill back on.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Column order is fixed here. Any named column missing from the grid is skipped by
            // `SetDisplayIndex`.
            SetDisplayIndex(grid, "ColThumb", 0);
            SetDisplayIndex(grid, "ColProduct", 1);
            SetDisplayIndex(grid, "ColPrice", 2);
            SetDisplayIndex(grid, "ColMinus", 3);
            SetDisplayIndex(grid, "ColQty", 4);
            SetDisplayIndex(grid, "ColPlus", 5);
            SetDisplayIndex(grid, "ColUnit", 6);
            SetDisplayIndex(grid, "ColDisc", 7);
            SetDisplayIndex(grid, "ColLine", 8);
            SetDisplayIndex(grid, "ColDelete", 9);
            SetFixed(grid, "ColThumb", plan.Thumb, plan.ShowThumb);
            SetFixed(grid, "ColPrice", plan.Price, plan.ShowPrice);
            SetFixed(grid, "ColMinus", plan.Minus, true);
            SetFixed(grid, "ColQty", plan.Qty, true);
            SetFixed(grid, "ColPlus", plan.Plus, true);
            SetFixed(grid, "ColUnit", plan.Unit, true);
            SetFixed(grid, "ColLine", plan.Line, true);
            SetFixed(grid, "ColDelete", plan.Delete, true);
            DataGridViewColumn product = grid.Columns["ColProduct"];
            product.Visible = true;
            // The minimum is lowered before a new width is written, so a larger minimum from an
            // earlier call cannot hold the column wider.
            product.MinimumWidth = 2;
            if (plan.NeedsHorizontalScroll)
            {
                product.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                product.Width = Math.Max(24, plan.Product);
                // Locking the minimum to the width stops the grid from shrinking the product
                // column below the width that forced the scroll.
                product.MinimumWidth = product.Width;
                grid.ScrollBars = ScrollBars.Both;
            }
            else
            {
                /* Sabit kolonlar grid içine sığıyor; ColProduct'ı Fill modda tutup
                 * yalnızca dikey scrollbar'ı açık bırak. */
                int productMinimum = Math.Max(24, Math.Min(plan.Product, 64));
                product.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                product.FillWeight = 100f;
                product.MinimumWidth = productMinimum;
                grid.ScrollBars = ScrollBars.Vertical;
                // Grid Fill mode is on, but only the product column is in Fill mode, so it takes
                // all the width the fixed columns leave.
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            }
        }

        private static void SetDisplayIndex(DataGridView grid, string name, int index)
        {
            if (grid.Columns.Contains(name))
                grid.Columns[name].DisplayIndex = index;
        }

        private static void SetFixed(DataGridView grid, string name, int width, bool visible)
        {
            if (!grid.Columns.Contains(name)) return;
            DataGridViewColumn column = grid.Columns[name];
            // Widths under 16 are raised to 16, so a zero width in the plan still gives a 16-pixel
            // column, even when it is hidden.
            int fixedWidth = Math.Max(16, width);
            column.Visible = visible;
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            // Lowering the minimum, writing the width, then raising the minimum to that width
            // keeps the column pinned, whether it grows or shrinks.
            column.MinimumWidth = 2;
            column.Width = fixedWidth;
            column.MinimumWidth = fixedWidth;
            column.Resizable = DataGridViewTriState.False;
        }

        private static int ComputeFixed(bool thumb, bool price, Spec spec)
        {
            // Must list the same columns as `Plan.UsedWidth` apart from the product, or the
            // product width computed here will not match what `Apply` lays out.
            return (thumb ? spec.ThumbWidth : 0) + (price ? spec.PriceWidth : 0)
                + spec.MinusWidth + spec.QtyWidth + spec.PlusWidth + spec.UnitWidth
                + spec.LineWidth + spec.DeleteWidth;
        }
    }
}
