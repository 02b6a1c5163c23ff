/*
 * Runs the product area of the sales screen: a strip of category chips, and a scrolling panel of
 * product cards filtered by search text or by the active fast-sale group. Each filter request
 * takes a new version number and runs ApplyGroupFilterCore. That method drops stale or reentrant
 * requests and lists the matching products, capped at MaxProductCardsOnScreen. It then either
 * rebuilds the whole card pool when its scope key changed, or only shows and hides pooled cards.
 * RelayoutProductHostAndScroll and RefreshFlowProductsHeight keep the card panel's size and the
 * touch scroll bar in step by moving the panel inside the host. Shared state includes
 * _productCardsById, _productCardScopeKey, the request and applied version counters, and flags
 * that hold off layout and rendering while work is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using FastReport;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Picks a stable color for a product key: the same key always maps to the same one of the
        /// 14 palette entries, and a null key is hashed as an empty string.
        /// </summary>
        private static Color SwatchFromProductKey(string key)
        {
            Color[] palette = new Color[]
            {
                Color.FromArgb(144, 202, 249),
                Color.FromArgb(129, 199, 132),
                Color.FromArgb(255, 213, 79),
                Color.FromArgb(188, 170, 164),
                Color.FromArgb(255, 183, 77),
                Color.FromArgb(229, 115, 115),
                Color.FromArgb(165, 214, 167),
                Color.FromArgb(255, 238, 88),
                Color.FromArgb(183, 28, 28),
                Color.FromArgb(100, 181, 246),
                Color.FromArgb(255, 152, 0),
                Color.FromArgb(3, 169, 244),
                Color.FromArgb(171, 71, 188),
                Color.FromArgb(38, 166, 154)
            };
            // 32-bit FNV-1a hash: each char is XORed in, then the value is multiplied, with uint
            // wraparound in the default unchecked context.
            uint h = 2166136261u;
            string subject = key ?? string.Empty;
            for (int i = 0; i < subject.Length; i++)
            {
                char c = subject[i];
                h = (h ^ c) * 16777619u;
            }

            // The modulo works on the unsigned hash, so the index is always 0..13; an int
            // remainder could be negative for hashes above int.MaxValue.
            int index = (int)(h % (uint)palette.Length);
            return palette[index];
        }

        /// <summary>
        /// Replaces both lists with a fixed demo catalog of the "all" category and 32 products; the
        /// products' group ids get no category entries of their own here.
        /// </summary>
        private void BuildDemoCatalog()
        {
            // Both lists are cleared first, so a repeated call does not duplicate entries.
            _categories.Clear();
            _products.Clear();

            _categories.Add(new CategoryDto { Id = "all", Name = "Tümü" });
            Add("p1", "Tam yağlı süt 1 L", 32.50m, "sut", Color.FromArgb(144, 202, 249), "8680001110001", 0, "https://picsum.photos/id/24/480/360");
            Add("p2", "Yoğurt 500 g", 28.00m, "sut", Color.FromArgb(129, 199, 132), "8680001110002", 0, "https://picsum.photos/id/225/480/360");
            Add("p3", "Kaşar dilimli 200 g", 89.90m, "sut", Color.FromArgb(255, 213, 79), "8680001110003", 0, "https://picsum.photos/id/429/480/360");
            Add("p4", "Ekmek somun", 12.00m, "firin", Color.FromArgb(188, 170, 164), "8680002220001", 0, null);
            Add("p5", "Simit (6'lı)", 45.00m, "firin", Color.FromArgb(255, 183, 77), "8680002220002", 0, null);
            Add("p6", "Kruvasan", 22.50m, "firin", Color.FromArgb(255, 204, 128), null, 0, null);
            Add("p7", "Domates kg", 24.90m, "meyve", Color.FromArgb(229, 115, 115), "8680003330001", 0, null);
            Add("p8", "Salatalık kg", 18.50m, "meyve", Color.FromArgb(165, 214, 167), null, 0, null);
            Add("p9", "Muz kg", 42.00m, "meyve", Color.FromArgb(255, 238, 88), "8680003330002", 0, null);
            Add("p10", "Zeytinyağı 500 ml", 189.00m, "sut", Color.FromArgb(189, 189, 189), null, 0, null);

            Add("p11", "COCA COLA 330ML", 25.50m, "icecek", Color.FromArgb(183, 28, 28), "8680004440001", 14, "https://picsum.photos/id/326/480/360");
            Add("p12", "SU 0,5 L", 8.00m, "icecek", Color.FromArgb(100, 181, 246), "8680004440002", 120, "https://picsum.photos/id/15/480/360");
            Add("p13", "KOLİ BANDI 48MM", 45.00m, "temizlik", Color.FromArgb(255, 152, 0), "8680005550001", 35, "https://picsum.photos/id/528/480/360");
            Add("p14", "STREÇ FİLM 300MT", 140.00m, "temizlik", Color.FromArgb(189, 189, 189), "8680005550002", 200, "https://picsum.photos/id/63/480/360");
            Add("p15", "KALEM MAVİ", 12.00m, "temizlik", Color.FromArgb(66, 165, 245), "8680006660001", 500, "https://picsum.photos/id/180/480/360");
            Add("p16", "ÇİKOLATA SÜTLÜ", 18.00m, "atistir", Color.FromArgb(109, 76, 65), "8680006660002", 80, "https://picsum.photos/id/292/480/360");
            Add("p17", "NAYLON POŞET 40X60", 250.00m, "temizlik", Color.FromArgb(236, 239, 241), "8680005550003", 999, "https://picsum.photos/id/111/480/360");
            Add("p18", "Patates kızartması 1 kg", 42.00m, "donuk", Color.FromArgb(255, 235, 59), null, 0, null);
            Add("p19", "Antep fıstığı 250 g", 95.00m, "kuruyemis", Color.FromArgb(139, 195, 74), null, 0, null);
            Add("p20", "Karışık kuruyemiş", 72.00m, "kuruyemis", Color.FromArgb(121, 85, 72), null, 0, null);
            Add("p21", "Kedi maması 2 kg", 210.00m, "pet", Color.FromArgb(171, 71, 188), null, 0, null);
            Add("p22", "Köpek tasması", 45.00m, "pet", Color.FromArgb(66, 165, 245), null, 0, null);
            Add("p23", "Beyaz peynir 400 g", 76.50m, "sut", Color.FromArgb(255, 241, 118), null, 0, null);
            Add("p24", "Poğaça peynirli", 16.00m, "firin", Color.FromArgb(255, 167, 38), null, 0, null);
            Add("p25", "Portakal kg", 32.00m, "meyve", Color.FromArgb(255, 112, 67), null, 0, null);
            Add("p26", "Maden suyu 6'lı", 48.00m, "icecek", Color.FromArgb(38, 166, 154), null, 0, null);
            Add("p27", "Bisküvi paketi", 22.00m, "atistir", Color.FromArgb(161, 136, 127), null, 0, null);
            Add("p28", "Çamaşır suyu 2 L", 39.90m, "temizlik", Color.FromArgb(156, 204, 101), null, 0, null);
            Add("p29", "Brokoli donuk 450 g", 36.00m, "donuk", Color.FromArgb(102, 187, 106), null, 0, null);
            Add("p30", "Fındık içi 200 g", 88.00m, "kuruyemis", Color.FromArgb(205, 220, 57), null, 0, null);
            Add("p31", "Kedi kumu 10 L", 165.00m, "pet", Color.FromArgb(158, 158, 158), null, 0, null);
            Add("p32", "Lor peyniri 250 g", 54.00m, "sut", Color.FromArgb(206, 147, 216), null, 0, null);

            // Local helper: a null barcode or image URL becomes an empty string, Code is always
            // empty and Unit is always "Adet", so readers of these fields need no null checks.
            void Add(string id, string name, decimal price, string groupId, Color swatch, string barcode, decimal stock, string imageUrl)
            {
                _products.Add(new ProductDto
                {
                    Id = id,
                    Name = name,
                    Price = price,
                    GroupId = groupId,
                    Swatch = swatch,
                    Barcode = barcode ?? string.Empty,
                    Code = string.Empty,
                    StockQty = stock,
                    ImageUrl = imageUrl ?? string.Empty,
                    Unit = "Adet",
                });
            }
        }

        // ---------------- Events ----------------
        private void GroupButton_Click(object sender, EventArgs e)
        {
            // Tag holds the category id set in PopulateCategoryButtons; a null tag falls back to
            // the "all" view.
            string groupId = (string)((Control)sender).Tag;
            _activeGroupId = groupId ?? "all";
            HighlightActiveGroup();
            // A pending debounced search render is dropped here, which leaves the group request as
            // the one this click queues.
            CancelProductSearchDebounce();
            RequestApplyGroupFilter(nameof(GroupButton_Click));
        }

        /// <summary>
        /// Marks the chip whose key equals _activeGroupId as active and clears the rest; when no
        /// key matches, no chip is active.
        /// </summary>
        private void HighlightActiveGroup()
        {
            foreach (KeyValuePair<string, FastSaleCategoryChip> kv in _groupButtons)
            {
                kv.Value.Active = kv.Key == _activeGroupId;
            }
        }

        /// <summary>
        /// One chip per category in the group strip. The chips are rebuilt only when the category
        /// ids or names changed; otherwise only the active chip is refreshed.
        /// </summary>
        private void PopulateCategoryButtons()
        {
            if (flowGroups == null)
                return;
            // Fingerprint of the list as one "id TAB name" line per category, e.g. "all\tTümü";
            // any change of id, name or order changes it and forces a rebuild.
            string fingerprint = string.Join("\n", _categories.Select(c => c.Id + "\t" + c.Name));
            if (_groupButtonsBuilt && fingerprint == _categoryButtonsFingerprint)
            {
                HighlightActiveGroup();
                return;
            }

            flowGroups.SuspendLayout();
            try
            {
                // Each old chip is unhooked from the handler, taken out of the strip and disposed,
                // and the dictionary is then refilled from scratch.
                foreach (var chip in _groupButtons.Values)
                {
                    chip.Click -= GroupButton_Click;
                    flowGroups.Controls.Remove(chip);
                    chip.Dispose();
                }
                _groupButtons.Clear();
                foreach (var c in _categories)
                {
                    // Null entries, empty ids and repeated ids are skipped, so the first category
                    // with a given id wins.
                    if (c == null || string.IsNullOrEmpty(c.Id) || _groupButtons.ContainsKey(c.Id))
                        continue;
                    var chip = new FastSaleCategoryChip { Text = c.Name ?? string.Empty, Tag = c.Id };
                    // Width is the measured text plus the horizontal padding plus 4 px of slack.
                    chip.Width = TextRenderer.MeasureText(chip.Text, chip.Font).Width + chip.Padding.Horizontal + 4;
                    chip.Click += GroupButton_Click;
                    _groupButtons[c.Id] = chip;
                    flowGroups.Controls.Add(chip);
                }
            }
            finally
            {
                flowGroups.ResumeLayout(true);
            }
            _categoryButtonsFingerprint = fingerprint;
            _groupButtonsBuilt = true;
            // Set to -1, a value no category count can take, before AdaptLeftGroupChromeForSize
            // runs.
            _groupRowHeightCategoryCount = -1;
            AdaptLeftGroupChromeForSize();
            // Widths are measured again after AdaptLeftGroupChromeForSize, so they match the
            // chips' fonts as they stand after that call.
            foreach (var chip in _groupButtons.Values)
                chip.Width = TextRenderer.MeasureText(chip.Text, chip.Font).Width + chip.Padding.Horizontal + 4;
            ApplyFastSaleQuickAddMenuToTree(flowGroups);
            HighlightActiveGroup();
            // Called directly so the strip gets its scroll width now, without waiting for a Resize
            // event.
            PanelGroupScroll_Resize(panelGroupScroll, EventArgs.Empty);
        }

        /// <summary>
        /// The touch scroll bar docks at the right of the product host, and the wheel filter
        /// scrolls the cards wherever the pointer is over the host. Both are made once.
        /// </summary>
        private void EnsureProductTouchScrollBar()
        {
            if (panelProductHost == null)
                return;
            if (_productTouchScroll == null)
            {
                // Starts hidden; RefreshFlowProductsHeight shows it only when the cards are taller
                // than the host.
                _productTouchScroll = new BrilaTro.Controls.TouchVScrollBar { Dock = DockStyle.Right, Width = ProductTouchScrollWidth, Visible = false, SmallChange = 40 };
                _productTouchScroll.ValueChanged += ProductTouchScroll_ValueChanged;
                panelProductHost.Controls.Add(_productTouchScroll);
            }
            // The flag keeps AddMessageFilter to a single registration, however often this method
            // runs.
            if (!_productHostWheelFilterAdded)
            {
                _productHostWheelFilter = new ProductHostWheelFilter(this);
                Application.AddMessageFilter(_productHostWheelFilter);
                _productHostWheelFilterAdded = true;
            }
        }

        /// <summary>
        /// Usable height inside the host's vertical padding, never negative, and 0 when there is no
        /// host.
        /// </summary>
        private int ProductHostViewportHeight()
            => panelProductHost == null ? 0 : Math.Max(0, panelProductHost.ClientSize.Height - panelProductHost.Padding.Vertical);

        /// <summary>The wrapped cards' height at the given width: the panel's preferred size, or the lowest laid-out card when that is more.</summary>
        private int FlowProductsContentHeight(int width)
        {
            if (flowProducts == null) return 0;
            // The preferred size at a fixed width with height 0 gives the wrapped height the flow
            // panel asks for.
            int height = flowProducts.GetPreferredSize(new Size(Math.Max(1, width), 0)).Height;
            // Card positions are only valid at the panel's current width, so the lowest visible
            // card counts only then; hidden cards are ignored.
            if (width == flowProducts.Width)
                foreach (Control c in flowProducts.Controls)
                    if (c.Visible) height = Math.Max(height, c.Bottom + c.Margin.Bottom + flowProducts.Padding.Bottom);
            return height;
        }

        /// <summary>
        /// The card panel is as tall as its wrapped cards, and never shorter than the host; the
        /// scroll bar range follows it.
        /// </summary>
        private void RefreshFlowProductsHeight()
        {
            if (flowProducts == null || panelProductHost == null)
                return;
            int viewH = ProductHostViewportHeight();
            // The panel is at least as tall as the viewport, so a few cards still fill the host.
            int height = Math.Max(viewH, FlowProductsContentHeight(flowProducts.Width));
            if (flowProducts.Height != height)
                flowProducts.Height = height;
            if (_productTouchScroll == null)
                return;
            // Example: viewport 500 and content 1300 give overflow 800, LargeChange 500 and
            // Maximum 800+500-1 = 1299, so the highest reachable Value is 1299-500+1 = 800,
            // exactly the overflow.
            int overflow = Math.Max(0, height - viewH);
            _productTouchScroll.Visible = overflow > 0;
            _productTouchScroll.Minimum = 0;
            _productTouchScroll.LargeChange = Math.Max(1, viewH);
            _productTouchScroll.Maximum = overflow + _productTouchScroll.LargeChange - 1;
            // Clamps the position after the content shrank, e.g. from 800 down to an overflow of
            // 200 when fewer cards match.
            if (_productTouchScroll.Value > overflow)
                _productTouchScroll.Value = overflow;
            // Called directly because the cards must be repositioned even when Value did not
            // change, e.g. after the bar was hidden.
            ProductTouchScroll_ValueChanged(_productTouchScroll, EventArgs.Empty);
        }

        /// <summary>
        /// Fits the card panel to the host width, leaving room for the scroll bar when the cards
        /// are taller than the host, resizes the cards when that width changed, then refreshes
        /// the height and the scroll position.
        /// </summary>
        private void RelayoutProductHostAndScroll()
        {
            if (flowProducts == null || panelProductHost == null)
                return;
            var pad = panelProductHost.Padding;
            // Width inside the host padding, at least 40 px.
            int fullW = Math.Max(40, panelProductHost.ClientSize.Width - pad.Horizontal);
            // Overflow is tested at the full width, before the bar's width is taken off.
            bool needScroll = _productTouchScroll != null && FlowProductsContentHeight(fullW) > ProductHostViewportHeight();
            // The ! only quiets the nullable check; needScroll is true only when the bar exists.
            int w = needScroll ? Math.Max(40, fullW - _productTouchScroll!.Width) : fullW;
            flowProducts.Left = pad.Left;
            // Cards are resized only when the panel width actually changed.
            if (flowProducts.Width != w)
            {
                flowProducts.Width = w;
                SyncProductCardLayouts();
            }
            // The card pool is filled with layout suspended; this is the one layout pass after it.
            flowProducts.PerformLayout();
            RefreshFlowProductsHeight();
        }

        private void PanelProductHost_Resize(object? sender, EventArgs e)
        {
            // Skipped while the pool is being rebuilt; RebuildProductCardPool runs the relayout
            // itself after it clears the flag.
            if (_isBuildingProductCards)
                return;
            RelayoutProductHostAndScroll();
        }

        /// <summary>The chip strip keeps its natural width, so the group panel scrolls sideways when the chips do not fit.</summary>
        private void PanelGroupScroll_Resize(object? sender, EventArgs e)
        {
            if (panelGroupScroll == null || flowGroups == null)
                return;
            var margin = panelGroupScroll.AutoScrollMargin;
            int h = Math.Max(1, panelGroupScroll.ClientSize.Height - margin.Height);
            // Example: client width 300 with chips that want 520 gives w = 520 and the panel
            // scrolls sideways; chips that want 200 give w = 300.
            int w = Math.Max(panelGroupScroll.ClientSize.Width - margin.Width, flowGroups.GetPreferredSize(new Size(0, h)).Width);
            flowGroups.SetBounds(0, 0, w, h);
        }

        private void ProductTouchScroll_ValueChanged(object? sender, EventArgs e)
        {
            if (flowProducts == null || panelProductHost == null)
                return;
            // A hidden bar means there is no overflow, so offset 0 puts the cards at the top
            // padding.
            int value = _productTouchScroll != null && _productTouchScroll.Visible ? _productTouchScroll.Value : 0;
            // Scrolling moves the whole card panel up by Value pixels inside the host.
            flowProducts.Top = panelProductHost.Padding.Top - value;
        }

        /// <summary>One wheel notch (120) moves the cards by a quarter of the visible height, at least 40 px.</summary>
        private void ApplyProductHostWheelDelta(int delta)
        {
            if (_productTouchScroll == null || !_productTouchScroll.Visible)
                return;
            // Multiplying before dividing lets partial deltas scale: with viewport 600 the base
            // step is 150, so delta 120 gives 150 px, delta 60 gives 75 and delta -240 gives -300;
            // a 100 px viewport still steps 40.
            int step = Math.Max(40, ProductHostViewportHeight() / 4) * delta / 120;
            // The highest reachable Value, equal to the overflow set in RefreshFlowProductsHeight;
            // a positive delta (wheel up) lowers Value and scrolls toward the top.
            int max = Math.Max(0, _productTouchScroll.Maximum - _productTouchScroll.LargeChange + 1);
            _productTouchScroll.Value = Math.Max(0, Math.Min(max, _productTouchScroll.Value - step));
        }

        private bool IsPointOverProductHost(Point screenPoint)
        {
            // A host that is missing, hidden or has no window handle yet never claims the point.
            if (panelProductHost == null || !panelProductHost.Visible || !panelProductHost.IsHandleCreated)
                return false;
            return panelProductHost.RectangleToScreen(panelProductHost.ClientRectangle).Contains(screenPoint);
        }

        /// <summary>
        /// Precedence: a non-empty search matches the whole catalog whatever the group; without
        /// fast-sale groups nothing is shown; "all" shows the ordered union of the active groups; a
        /// parsed group id shows that group's stored order; anything else yields nothing. The
        /// results are lazy and are evaluated when the caller enumerates them.
        /// </summary>
        private IEnumerable<ProductDto> GetFilteredProductsForGrid()
        {
            string q = (txtProductSearch?.Text ?? string.Empty).Trim();
            string qNorm = NormalizeForSearch(q);
            if (qNorm.Length > 0)
            {
                return _products.Where(p => ProductMatchesSearchQuery(p, qNorm));
            }

            if (!_hasFastSaleGroups)
            {
                return Enumerable.Empty<ProductDto>();
            }

            if (_activeGroupId == "all")
            {
                return EnumerateFastSaleUnionInOrder();
            }

            if (TryParseFastSaleGroupButtonId(_activeGroupId, out long gid)
                && _fastSaleGroupOrderedUiIds.TryGetValue(gid, out List<string> uids))
            {
                // Ids with no matching product are dropped, and each id costs a linear scan of
                // _products.
                return uids
                    .Select(uid => _products.FirstOrDefault(p => p.Id == uid))
                    .Where(p => p != null);
            }

            return Enumerable.Empty<ProductDto>();
        }

        /// <summary>Aktif gruplar sırasına göre tüm FastSale UI ürün id'lerini tekilleştir.</summary>
        private IEnumerable<ProductDto> EnumerateFastSaleUnionInOrder()
        {
            // Groups are walked in the order GetActiveGroupsOrdered returns; a product in several
            // groups appears once, at its first position.
            List<Models.FastSaleGroup> groups = _fastSaleLocalService.GetActiveGroupsOrdered();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Models.FastSaleGroup grp in groups)
            {
                if (_fastSaleGroupOrderedUiIds.TryGetValue(grp.Id, out List<string> uids))
                {
                    foreach (string uid in uids)
                    {
                        // HashSet.Add returns false for an id already seen, which skips repeats
                        // both across and within groups.
                        if (!seen.Add(uid)) continue;
                        ProductDto p = _products.FirstOrDefault(x => x.Id == uid);
                        if (p != null)
                        {
                            // Iterator method: nothing runs until enumeration, and the service is
                            // called again on each new enumeration.
                            yield return p;
                        }
                    }
                }
            }
        }

        private static string NormalizeForSearch(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Türkçe ASCII I ↔ İ: TR üst yazımında İ kalıcılığını kapatır; aramaya sadece I.
            return text.Replace('i', 'I').Replace('İ', 'I').Replace('ı', 'I').ToUpper(TrCulture);
        }

        private static bool ProductMatchesSearchQuery(ProductDto p, string queryNormalized)
        {
            // The normalized name is cached on the product at its first search and not recomputed,
            // so it reflects Name as it was then.
            if (p.SearchNormalizedName == null)
            {
                p.SearchNormalizedName = NormalizeForSearch(p.Name);
            }

            if (p.SearchNormalizedName.Contains(queryNormalized))
            {
                return true;
            }

            // Barcodes are checked against the same normalized query; normalization leaves digits
            // unchanged, so "868000" finds every barcode that contains it.
            if (!string.IsNullOrEmpty(p.Barcode)
                && p.Barcode.IndexOf(queryNormalized, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>Kartları yalnızca arama / grup / grup içeriği değişince yeniden kur; gerisinde sadece görünürlük.</summary>
        private static string BuildProductCardScopeKey(string activeGroupId, int catalogCount, int catalogToken, string fastSaleFingerprint)
        {
            // Example: "pool|32|3|cloud". ApplyGroupFilterCore passes the fixed "pool", so a
            // change of active group alone never changes the key; only the catalog size, the load
            // token or the fast-sale fingerprint do.
            return (activeGroupId ?? "all")
                   + "|" + catalogCount.ToString(CultureInfo.InvariantCulture)
                   + "|" + catalogToken.ToString(CultureInfo.InvariantCulture)
                   + "|" + (fastSaleFingerprint ?? string.Empty);
        }

        private string BuildFastSaleScopeFingerprint()
        {
            // Without local fast-sale groups, a constant stands for the scope.
            if (!_hasFastSaleGroups)
            {
                return "cloud";
            }

            // Example: group 5 with 3 ids and group 2 with 7 ids give "2|2:7|5:3".
            StringBuilder sb = new StringBuilder();
            sb.Append(_fastSaleGroupOrderedUiIds.Count.ToString(CultureInfo.InvariantCulture));
            // Keys are sorted so dictionary order does not matter; only counts enter, so
            // reordering ids while each group keeps its size leaves the fingerprint, and so the
            // pool, unchanged.
            foreach (KeyValuePair<long, List<string>> kv in _fastSaleGroupOrderedUiIds.OrderBy(x => x.Key))
            {
                sb.Append('|');
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture));
                sb.Append(':');
                sb.Append((kv.Value?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// One-line diagnostic snapshot for FastSalePanelRenderLog; every part tolerates null, and
        /// panelBefore is -1 when the card panel does not exist.
        /// </summary>
        private string BuildFastSaleRenderState(string stage, string extra = null)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "stage={0} reqVer={1} appliedVer={2} products={3} hasGroups={4} activeGroup={5} search={6} categories={7} union={8} panelBefore={9} extra={10}",
                stage ?? string.Empty,
                Volatile.Read(ref _productPanelRequestVersion),
                Volatile.Read(ref _productPanelAppliedVersion),
                _products?.Count ?? 0,
                _hasFastSaleGroups,
                _activeGroupId ?? string.Empty,
                (txtProductSearch?.Text ?? string.Empty).Trim(),
                _categories?.Count ?? 0,
                _fastSaleUnionUiIds?.Count ?? 0,
                flowProducts?.Controls.Count ?? -1,
                extra ?? string.Empty);
        }

        /// <summary>
        /// Whitespace-only text counts as no search, matching the Trim in
        /// GetFilteredProductsForGrid.
        /// </summary>
        private bool IsProductSearchActive()
        {
            return (txtProductSearch?.Text ?? string.Empty).Trim().Length > 0;
        }

        /// <summary>
        /// Each call takes a new request number; CallerMemberName records who asked, for the render
        /// log.
        /// </summary>
        private void ApplyGroupFilter([CallerMemberName] string caller = null)
        {
            // Interlocked makes the bump atomic; only the newest number gets past the staleness
            // check in ApplyGroupFilterCore.
            int requestVersion = Interlocked.Increment(ref _productPanelRequestVersion);
            ApplyGroupFilterCore(requestVersion, caller ?? nameof(ApplyGroupFilter));
        }

        private void ApplyGroupFilterCore(int requestVersion, string caller)
        {
            // While the definitions modal blocks main-form work, the render is re-requested
            // instead of run, and the applied version is left as it was.
            if (Services.PosModalUiGuard.IsDefinitionsSessionBlockingMainFormWork())
            {
                Services.ProductsFormLifecycleLog.Log(
                    "ApplyGroupFilterDeferred",
                    "definitions modal open",
                    nameof(ApplyGroupFilter));
                RequestApplyGroupFilter(nameof(ApplyGroupFilterCore));
                return;
            }

            // A newer request already exists, so this one is dropped without rendering, e.g.
            // request 4 arriving after request 5 was issued.
            if (requestVersion < Volatile.Read(ref _productPanelRequestVersion))
            {
                Services.FastSalePanelRenderLog.Write(
                    nameof(ApplyGroupFilterCore),
                    BuildFastSaleRenderState(
                        "skip-stale-request",
                        "requestVersion=" + requestVersion.ToString(CultureInfo.InvariantCulture)
                        + " caller=" + (caller ?? string.Empty)));
                return;
            }

            // A reentrant call during a render is only noted; the finally block below re-requests
            // once the current render ends.
            if (_isRenderingProducts)
            {
                _pendingProductRender = true;
                Services.ProductImageFlowLog.RenderSkippedReentry();
                return;
            }

            _isRenderingProducts = true;
            Stopwatch sw = Stopwatch.StartNew();
            string renderMode = "unknown";
            Services.PosStartupPerfLog.Mark("Product render start");
            try
            {
                bool searchMode = IsProductSearchActive();
                List<ProductDto> gridFiltered = GetFilteredProductsForGrid().ToList();
                int filteredBeforeCap = gridFiltered.Count;
                // Only the first MaxProductCardsOnScreen products get cards; filteredBeforeCap
                // keeps the uncapped count for the log.
                if (gridFiltered.Count > MaxProductCardsOnScreen)
                {
                    gridFiltered = gridFiltered.Take(MaxProductCardsOnScreen).ToList();
                }

                Services.ProductImageFlowLog.RenderStart(gridFiltered.Count, filteredBeforeCap);
                Services.FastSalePanelRenderLog.Write(
                    nameof(ApplyGroupFilterCore),
                    BuildFastSaleRenderState(
                        "before-render",
                        "requestVersion=" + requestVersion.ToString(CultureInfo.InvariantCulture)
                        + " caller=" + (caller ?? string.Empty)
                        + " filtered=" + gridFiltered.Count.ToString(CultureInfo.InvariantCulture)));

                // The key contains neither the search nor the group, so both only toggle
                // visibility within one pool.
                string scopeKey = BuildProductCardScopeKey(
                    "pool",
                    _products.Count,
                    Volatile.Read(ref _catalogLoadToken),
                    BuildFastSaleScopeFingerprint());
                // Search never rebuilds the pool: matching cards missing from it are created and
                // appended by ApplyProductCardsVisibility, and the rest are hidden. The return
                // still runs the finally block.
                if (searchMode)
                {
                    renderMode = "visibility-search";
                    Services.ProductImageFlowLog.RenderMode(renderMode);
                    ApplyProductCardsVisibility(gridFiltered);
                    return;
                }

                // A changed catalog or fast-sale layout discards every card; otherwise existing
                // cards are reused and only shown or hidden.
                if (ShouldRebuildProductCardPool(scopeKey))
                {
                    renderMode = "rebuild";
                    Services.ProductImageFlowLog.RenderMode(renderMode);
                    RebuildProductCardPool(scopeKey, gridFiltered);
                }
                else
                {
                    renderMode = "visibility-group";
                    Services.ProductImageFlowLog.RenderMode(renderMode);
                    ApplyProductCardsVisibility(gridFiltered);
                }
            }
            finally
            {
                sw.Stop();
                Services.ProductImageFlowLog.RenderComplete(sw.ElapsedMilliseconds, renderMode);
                Services.PosStartupPerfLog.MarkMs("Product render", sw.ElapsedMilliseconds);
                // Marked applied on every path that entered the try, including the search return
                // and exceptions.
                Volatile.Write(ref _productPanelAppliedVersion, requestVersion);
                // The first render that leaves a visible card moves _initialFastSaleRenderStage
                // from 0 to 1; later renders leave higher stages alone.
                if (flowProducts != null && flowProducts.Controls.Cast<Control>().Any(c => c.Visible))
                {
                    _hasRenderedVisibleProductsAtLeastOnce = true;
                    if (_initialFastSaleRenderStage == 0)
                    {
                        _initialFastSaleRenderStage = 1;
                    }
                }

                Services.FastSalePanelRenderLog.Write(
                    nameof(ApplyGroupFilterCore),
                    BuildFastSaleRenderState(
                        "after-render",
                        "requestVersion=" + requestVersion.ToString(CultureInfo.InvariantCulture)
                        + " caller=" + (caller ?? string.Empty)
                        + " mode=" + renderMode
                        + " panelAfter=" + (flowProducts?.Controls.Count ?? -1).ToString(CultureInfo.InvariantCulture)));
                // Cleared before the pending check so the queued request is not itself turned away
                // as reentrant.
                _isRenderingProducts = false;
                if (_pendingProductRender)
                {
                    _pendingProductRender = false;
                    if (IsHandleCreated && !IsDisposed)
                    {
                        // BeginInvoke queues the rerun until after this call stack unwinds, and
                        // only while the form still has a live handle.
                        BeginInvoke(new Action(() => RequestApplyGroupFilter(nameof(ApplyGroupFilterCore))));
                    }
                }
            }
        }

        private bool ShouldRebuildProductCardPool(string scopeKey)
        {
            // A missing panel or an empty pool always rebuilds, e.g. on the first render.
            if (flowProducts == null || _productCardsById.Count == 0)
            {
                return true;
            }

            return !string.Equals(_productCardScopeKey, scopeKey, StringComparison.Ordinal);
        }

        private void RebuildProductCardPool(string scopeKey, List<ProductDto> filtered)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Services.FastSalePanelRenderLog.Write(
                "RebuildProductCardPool",
                BuildFastSaleRenderState(
                    "before-clear",
                    "incoming=" + (filtered?.Count ?? 0).ToString(CultureInfo.InvariantCulture)
                    + " scope=" + (scopeKey ?? string.Empty)));
            // All old cards are disposed and the new key stored before any new card is made.
            DisposeProductCardPool();
            _productCardScopeKey = scopeKey;
            // Counter snapshots; their differences after the build go into the perf logs.
            int layoutPassBefore = _productHostLayoutPassCount;
            int vatSqlBefore = _cardVatSqlQueryCount;
            int vatMemoryBefore = _cardVatMemoryResolveCount;
            // Keeps PanelProductHost_Resize from relaying out mid-build.
            _isBuildingProductCards = true;
            flowProducts.SuspendLayout();
            if (panelProductHost != null)
            {
                panelProductHost.SuspendLayout();
            }

            long createCardsMs = 0;
            long addRangeMs = 0;
            long layoutMs = 0;
            List<PosProductCardControl> created = new List<PosProductCardControl>(filtered?.Count ?? 0);
            try
            {
                int cardWidth = GetProductCardWidth();
                int cardH = GetProductCardHeightPx(cardWidth);
                Stopwatch cardSw = Stopwatch.StartNew();
                if (filtered != null)
                {
                    foreach (ProductDto p in filtered)
                    {
                        // Products without an id get no card and are not tracked.
                        if (string.IsNullOrEmpty(p.Id)) continue;

                        PosProductCardControl card = CreateProductCard(p, cardWidth);
                        _productCardsById[p.Id] = card;
                        created.Add(card);
                    }
                }
                cardSw.Stop();
                createCardsMs = cardSw.ElapsedMilliseconds;
                Services.PosUiPerfProfiler.MarkPhaseMs(nameof(RebuildProductCardPool) + ".createCards", createCardsMs);
                Services.PosUiPerfProfiler.Inc("ProductCards.Created", created.Count);
                Services.PosUiPerfProfiler.Mark(
                    nameof(RebuildProductCardPool) + ".cards=" + created.Count.ToString(CultureInfo.InvariantCulture));

                Stopwatch addSw = Stopwatch.StartNew();
                if (created.Count > 0)
                {
                    // One AddRange into the suspended panel instead of one Add per card.
                    flowProducts.Controls.AddRange(created.ToArray());
                }
                addSw.Stop();
                addRangeMs = addSw.ElapsedMilliseconds;

                // Recording the card size used here lets ApplyProductCardsVisibility skip a resync
                // until that size changes.
                _lastProductCardLayoutWidth = cardWidth;
                _lastProductCardLayoutHeight = cardH;
                RefreshFlowProductsHeight();
                foreach (PosProductCardControl c in created)
                {
                    c.EnsureImageLayoutAfterGrid();
                }
            }
            finally
            {
                if (panelProductHost != null)
                {
                    // Resumed with false because the one layout pass happens in
                    // RelayoutProductHostAndScroll, after the building flag is cleared.
                    panelProductHost.ResumeLayout(false);
                }

                flowProducts.ResumeLayout(false);
                _isBuildingProductCards = false;
                Stopwatch layoutSw = Stopwatch.StartNew();
                try
                {
                    // Layout errors are swallowed so the timing and logging below, and the
                    // caller's finally block, still run.
                    RelayoutProductHostAndScroll();
                }
                catch
                {
                }
                layoutSw.Stop();
                layoutMs = layoutSw.ElapsedMilliseconds;
                sw.Stop();
                // Per-build differences of the shared counters, e.g. the VAT lookups counted while
                // these cards were created.
                int vatSqlDelta = _cardVatSqlQueryCount - vatSqlBefore;
                int vatMemoryDelta = _cardVatMemoryResolveCount - vatMemoryBefore;
                int layoutPasses = _productHostLayoutPassCount - layoutPassBefore;
                long totalMs = sw.ElapsedMilliseconds;
                Services.PosUiPerfProfiler.MarkPhaseMs("ProductCardCreate", createCardsMs);
                Services.PosUiPerfProfiler.MarkPhaseMs("ProductCardAdd", addRangeMs);
                Services.PosUiPerfProfiler.MarkPhaseMs("ProductLayout", layoutMs);
                Services.PosUiPerfProfiler.MarkPhaseMs(nameof(RebuildProductCardPool) + ".total", totalMs);
                Services.PosStartupPerfLog.MarkMs("ProductCardCreate", createCardsMs);
                Services.PosStartupPerfLog.MarkMs("ProductCardAdd", addRangeMs);
                Services.PosStartupPerfLog.MarkMs("ProductLayout", layoutMs);
                Services.PosStartupPerfLog.Write(
                    "FastSaleRebuild cards=" + created.Count.ToString(CultureInfo.InvariantCulture)
                    + " vatSqlPerCard=" + vatSqlDelta.ToString(CultureInfo.InvariantCulture)
                    + " vatMemoryResolves=" + vatMemoryDelta.ToString(CultureInfo.InvariantCulture)
                    + " layoutPasses=" + layoutPasses.ToString(CultureInfo.InvariantCulture)
                    + " createMs=" + createCardsMs.ToString(CultureInfo.InvariantCulture)
                    + " addMs=" + addRangeMs.ToString(CultureInfo.InvariantCulture)
                    + " layoutMs=" + layoutMs.ToString(CultureInfo.InvariantCulture)
                    + " totalMs=" + totalMs.ToString(CultureInfo.InvariantCulture));
                Services.FastSalePanelRenderLog.Write(
                    nameof(RebuildProductCardPool),
                    BuildFastSaleRenderState(
                        "after-add",
                            "cards=" + created.Count.ToString(CultureInfo.InvariantCulture)
                            + " vatSql=" + vatSqlDelta.ToString(CultureInfo.InvariantCulture)
                            + " vatMem=" + vatMemoryDelta.ToString(CultureInfo.InvariantCulture)
                            + " layoutPasses=" + layoutPasses.ToString(CultureInfo.InvariantCulture)
                            + " createMs=" + createCardsMs.ToString(CultureInfo.InvariantCulture)
                            + " addMs=" + addRangeMs.ToString(CultureInfo.InvariantCulture)
                            + " layoutMs=" + layoutMs.ToString(CultureInfo.InvariantCulture)
                            + " totalMs=" + totalMs.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Shows exactly the pooled cards whose ids are in filtered and hides all others, creating
        /// cards that are not pooled yet; filtered must not be null.
        /// </summary>
        private void ApplyProductCardsVisibility(List<ProductDto> filtered)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Services.FastSalePanelRenderLog.Write(
                nameof(ApplyProductCardsVisibility),
                BuildFastSaleRenderState("enter", "filtered=" + (filtered?.Count ?? 0).ToString(CultureInfo.InvariantCulture)));
            // Ids in filtered are collected ignoring case.
            HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ProductDto p in filtered)
            {
                if (!string.IsNullOrEmpty(p.Id))
                {
                    allowed.Add(p.Id);
                }
            }

            flowProducts.SuspendLayout();
            if (panelProductHost != null)
            {
                panelProductHost.SuspendLayout();
            }
            int added = 0;
            int hidden = 0;
            List<Control> toAdd = new List<Control>();
            try
            {
                int w = GetProductCardWidth();
                int h = GetProductCardHeightPx(w);

                foreach (ProductDto p in filtered)
                {
                    if (string.IsNullOrEmpty(p.Id)) continue;

                    // New cards, and pooled cards no longer in the panel, are gathered for one
                    // AddRange; AddRange appends, so they land after the cards already present,
                    // whatever their place in filtered.
                    if (!_productCardsById.TryGetValue(p.Id, out PosProductCardControl card))
                    {
                        card = CreateProductCard(p, w);
                        _productCardsById[p.Id] = card;
                        toAdd.Add(card);
                        added++;
                    }
                    else if (!flowProducts.Controls.Contains(card))
                    {
                        toAdd.Add(card);
                        added++;
                    }

                    // A card being unhidden also counts as added, so layouts and the host are
                    // refreshed below.
                    if (!card.Visible)
                    {
                        card.Visible = true;
                        // A card shown again needs the same relayout as a new one.
                        added++;
                    }
                }

                if (toAdd.Count > 0)
                {
                    flowProducts.Controls.AddRange(toAdd.ToArray());
                }

                // Second pass over the whole pool: every card outside allowed is hidden, and
                // hidden counts only cards that were visible before.
                foreach (KeyValuePair<string, PosProductCardControl> kv in _productCardsById)
                {
                    bool show = allowed.Contains(kv.Key);
                    if (kv.Value.Visible != show)
                    {
                        kv.Value.Visible = show;
                        if (!show)
                        {
                            hidden++;
                        }
                    }
                }

                // Card layouts are synced when cards were added or shown, or when the card size
                // differs from the last sync, e.g. after the host width changed.
                if (added > 0 || w != _lastProductCardLayoutWidth || h != _lastProductCardLayoutHeight)
                {
                    SyncProductCardLayouts(true);
                    _lastProductCardLayoutWidth = w;
                    _lastProductCardLayoutHeight = h;
                }

                if (added > 0 || hidden > 0)
                {
                    RefreshFlowProductsHeight();
                }
            }
            finally
            {
                // If nothing was added, shown or hidden, layout resumes without a pass and no
                // relayout is run.
                bool needsHostRelayout = added > 0 || hidden > 0;
                if (panelProductHost != null)
                {
                    panelProductHost.ResumeLayout(needsHostRelayout);
                }

                flowProducts.ResumeLayout(needsHostRelayout);
                if (needsHostRelayout)
                {
                    try
                    {
                        RelayoutProductHostAndScroll();
                    }
                    catch
                    {
                    }
                }

                sw.Stop();
                // Logs the allowed id count, the pool size, the added and hidden counts and the
                // elapsed time.
                Services.ProductImageFlowLog.RenderVisibility(allowed.Count, _productCardsById.Count, added, hidden, sw.ElapsedMilliseconds);
            }
        }
    }
}
