/*
 * Lays out the fast-sale product cards in a fluid grid and sets up and drives the touch cart grid.
 * ResolveFluidCardRow turns the host's usable width into a column count, card width and margin.
 * CreateProductCard and SyncProductCardLayouts then use those values, growing each row's cards so
 * the longest name in that row fits. Enter in the product search box can add a product directly
 * when a barcode or the text matches exactly one product. The cart grid's minus, plus and delete
 * buttons, the row price and quantity setters, and the price popup all end by recomputing the row
 * total and the footer totals. LogResponsiveUiRuntime writes a snapshot of these layout figures to
 * a log file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Controls;
using BrilaTro.Services;
using FRConsts = FastReport.Utils.Consts;
using Newtonsoft.Json.Linq;

namespace BrilaTro;

public partial class MainForm : XtraForm, IMessageFilter
{
    /// <summary>
    /// Tears down every card in the product flow panel and resets the card index and scope key, so
    /// the next build starts from an empty pool.
    /// </summary>
    private void DisposeProductCardPool()
    {
        // With no flow panel there are no controls to dispose, but the cached index and scope key
        // are still reset so they don't point at cards that no longer exist.
        if (flowProducts == null)
        {
            _productCardsById.Clear();
            _productCardScopeKey = string.Empty;
            return;
        }

        // Copied into an array first because Controls.Clear changes the collection being read; the
        // copy also gives the count for the log line.
        var cards = flowProducts.Controls.Cast<Control>().ToArray();
        FastSalePanelRenderLog.Write(nameof(DisposeProductCardPool), BuildFastSaleRenderState("controls-clear", "beforeClear=" + cards.Length.ToString(CultureInfo.InvariantCulture)));

        // The cards are removed from the panel before being disposed, so the panel does no layout
        // work on controls that are already disposed.
        flowProducts.Controls.Clear();
        foreach (var child in cards)
        {
            child.Dispose();
        }
        _productCardsById.Clear();
        _productCardScopeKey = string.Empty;
    }

    /// <summary>
    /// Only Enter is handled; every other key falls through to the normal text input and the
    /// debounced search.
    /// </summary>
    private void ProductSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Return)
        {
            return;
        }

        // Marking the key handled and suppressed keeps Enter from reaching the text box as a
        // keystroke.
        e.Handled = true;
        e.SuppressKeyPress = true;
        // The pending debounce is cancelled and the filter is applied at once, so the visible
        // cards match the typed text before the commit attempt and a late timer doesn't filter a
        // second time.
        CancelProductSearchDebounce();
        ApplyGroupFilter("ProductSearch_KeyDown");
        TryCommitProductSearchFromEnter();
    }

    /// <summary>
    /// Adds a product from the search text only when the match is unambiguous; with zero or several
    /// matches nothing is added and the text stays for the user to refine.
    /// </summary>
    private void TryCommitProductSearchFromEnter()
    {
        if (IsSaleOperationsBlocked())
        {
            return;
        }

        var q = (txtProductSearch?.Text ?? string.Empty).Trim();
        if (q.Length == 0)
        {
            return;
        }

        // An exact barcode hit takes priority over the text search. It counts only when the
        // normalized barcode maps to exactly one product, so a barcode shared by two products
        // falls through to the name match.
        EnsureBarcodeIndex();
        if (_barcodeIndex.TryGetValue(NormalizeBarcode(q), out var byBar) && byBar.Count == 1)
        {
            TryAddProductConsideringVariants(byBar[0], showMissingVariantsMessage: true);
            // The box is cleared after a successful add so the next scan or entry starts from
            // empty.
            txtProductSearch.Text = string.Empty;
            return;
        }

        // The text match runs over the whole _products list through ProductMatchesSearchQuery on
        // the normalized query. It adds only when exactly one product matches.
        var qNorm = NormalizeForSearch(q);
        var visible = _products.Where(p => ProductMatchesSearchQuery(p, qNorm)).ToList();
        if (visible.Count == 1)
        {
            TryAddProductConsideringVariants(visible[0], showMissingVariantsMessage: true);
            txtProductSearch.Text = string.Empty;
        }
    }

    /// <summary>
    /// Runs the full row calculation and keeps only the width. As a side effect it also updates
    /// _productCardLayoutMargin.
    /// </summary>
    private int GetProductCardWidth()
    {
        ResolveFluidCardRow(out _, out var w);
        return w;
    }

    /// <summary>
    /// Finds how many cards fit across the host and how wide each can be, given a per-card margin
    /// on both sides. Columns start at ProductCardFluidMinColumns and grow one at a time, at most
    /// 12, while each card would still be at least 155 px wide.
    /// </summary>
    private void ResolveFluidCardRow(out int columns, out int cardWidth)
    {
        var usable = GetProductHostUsableWidth();
        // When the host reports almost no width (for example before its first layout), the panel's
        // client width minus its padding is used instead, with a floor of 16.
        if (usable < 16 && panelProductHost != null)
        {
            usable = Math.Max(16, panelProductHost.ClientSize.Width - panelProductHost.Padding.Horizontal);
        }

        // Two pixels are held back from the usable width, and the result is never below 16.
        usable = Math.Max(16, usable - 2);

        const int maxCols = 12;
        var margin = ProductCardRowMargin(usable);

        // Shrinks the margin while the gutters of the minimum column count alone would use up the
        // whole width. Each card takes margin * 2 of gutter, and margin stops at zero at the
        // lowest.
        for (; margin > 0 && usable <= ProductCardFluidMinColumns * margin * 2; margin--)
        {
        }

        // slot is the horizontal gutter per card: left plus right margin.
        var slot = margin * 2;
        var minRowCardWidth = (int)Math.Round(154.56);
        columns = ProductCardFluidMinColumns;
        // Worked case: usable 1000 and slot 8. Six columns give (1000 - 48) / 6 = 158, which is at
        // least 155, so six is accepted. Seven give (1000 - 56) / 7 = 134, so the loop stops at
        // six columns and the cards are 158 px wide (assuming it started below six).
        while (columns < maxCols)
        {
            var next = columns + 1;
            var widthAtNext = (usable - next * slot) / Math.Max(1, next);
            if (widthAtNext < minRowCardWidth)
            {
                break;
            }

            columns = next;
        }

        // Integer division rounds down, so the cards plus gutters end up no wider than usable. The
        // spare pixels remain as right-hand slack.
        cardWidth = (usable - columns * slot) / Math.Max(1, columns);
        if (cardWidth < 1)
        {
            cardWidth = 1;
        }

        // FlowLayoutPanel WrapContents blur: yüzde/pixel yuvarlama toplamı usable aşıyordu
        if (columns * (cardWidth + slot) > usable)
        {
            cardWidth = Math.Max(1, (usable - columns * slot) / Math.Max(1, columns));
        }

        // Stored for SyncProductCardLayouts and CreateProductCard. Those apply it as each card's
        // Margin, so they must run after this calculation for the gaps to match the computed
        // width.
        _productCardLayoutMargin = margin;
    }

    /// <summary>
    /// Sizes every card to the current fluid width and makes all cards in a row as tall as that
    /// row's tallest name block. Unless force is set, it returns early when the width hasn't
    /// changed and every card already has its target size.
    /// </summary>
    private void SyncProductCardLayouts(bool force = false)
    {
        if (flowProducts == null)
        {
            return;
        }

        ResolveFluidCardRow(out var cols, out var w);
        if (cols < 1)
        {
            cols = ProductCardFluidMinColumns;
        }

        var cards = new List<PosProductCardControl>();
        foreach (Control child in flowProducts.Controls)
        {
            if (child is PosProductCardControl card)
            {
                cards.Add(card);
            }
        }

        // Each card's product is read from its Tag, and its name block height is measured at the
        // new width before any card is resized.
        var requiredNameHeights = new int[cards.Count];
        for (var i = 0; i < cards.Count; i++)
        {
            var dtoForName = cards[i].Tag as ProductDto;
            var productName = FormatProductNameForCard(dtoForName?.Name);
            requiredNameHeights[i] = MeasureProductNameBlockHeight(w, productName);
        }

        // Rows are taken as consecutive runs of cols cards in control order. This matches the flow
        // panel's wrapping only while the cards fill each row exactly as ResolveFluidCardRow
        // predicted.
        for (var i = 0; i < cards.Count; i += cols)
        {
            var rowEnd = Math.Min(cards.Count, i + cols);
            var rowMax = 0;
            for (var j = i; j < rowEnd; j++)
            {
                if (requiredNameHeights[j] > rowMax)
                {
                    rowMax = requiredNameHeights[j];
                }
            }

            for (var j = i; j < rowEnd; j++)
            {
                requiredNameHeights[j] = rowMax;
            }
        }

        // Only the base name height is needed here. The card height grows by however much a row's
        // name block exceeds it.
        GetFluidCardMetrics(w, out var baseNameHeight, out var _, out var _, out var _);
        var baseCardH = GetProductCardHeightPx(w);
        // uniformH ends as the tallest row height. It is saved as _lastProductCardLayoutHeight
        // once sizes are applied.
        var uniformH = baseCardH;
        // The fast check only applies when the width is unchanged and there are cards. A width
        // change, force, or an empty panel goes through the else branch and a full reapply.
        if (!force && w == _lastProductCardLayoutWidth && cards.Count > 0)
        {
            // Fast path: only re-apply sizes when the width changed or a card is stale.
            var allFresh = true;
            for (var i = 0; i < cards.Count; i++)
            {
                // The height grows only by the amount the name block needs beyond baseNameHeight, taken
                // from GetFluidCardMetrics. A short name never makes a card shorter than
                // baseCardH.
                var rowRequired = baseCardH + Math.Max(0, requiredNameHeights[i] - baseNameHeight);
                if (rowRequired > uniformH)
                {
                    uniformH = rowRequired;
                }

                // A single card whose size differs is enough to reapply the layout to all cards.
                if (cards[i].Width != w || cards[i].Height != rowRequired)
                {
                    allFresh = false;
                    break;
                }
            }

            if (allFresh)
            {
                return;
            }
        }
        else
        {
            for (var i = 0; i < cards.Count; i++)
            {
                var rowRequired = baseCardH + Math.Max(0, requiredNameHeights[i] - baseNameHeight);
                if (rowRequired > uniformH)
                {
                    uniformH = rowRequired;
                }
            }
        }

        // Layout is suspended so the margin and size changes on many cards cause no reflow after
        // each one. ResumeLayout(false) resumes without forcing an immediate layout pass.
        flowProducts.SuspendLayout();
        try
        {
            for (var i = 0; i < cards.Count; i++)
            {
                var rowRequired = baseCardH + Math.Max(0, requiredNameHeights[i] - baseNameHeight);
                cards[i].Margin = new Padding(_productCardLayoutMargin);
                cards[i].ApplyLayout(w, rowRequired);
            }

            _lastProductCardLayoutWidth = w;
            _lastProductCardLayoutHeight = uniformH;
        }
        finally
        {
            flowProducts.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Builds one card at the given width and the base height for that width. Taller rows for long
    /// names are applied later by SyncProductCardLayouts.
    /// </summary>
    private PosProductCardControl CreateProductCard(ProductDto p, int cardWidth)
    {
        var blobLen = p.ImageBytes?.Length ?? 0;
        var cardH = GetProductCardHeightPx(cardWidth);
        ProductImageFlowLog.CardCheck(
            "productId=" + (p.Id ?? string.Empty) +
            " name=" + (p.Name ?? string.Empty) +
            " blobBytes=" + blobLen.ToString(CultureInfo.InvariantCulture) +
            " cardW=" + cardWidth.ToString(CultureInfo.InvariantCulture) +
            " cardH=" + cardH.ToString(CultureInfo.InvariantCulture));

        // The card receives two callbacks: a tap adds the product through the variant-aware path
        // without the missing-variants message, and images are loaded by local id from the local
        // product service.
        var card = new PosProductCardControl(
            p,
            cardWidth,
            cardH,
            dto => TryAddProductConsideringVariants(dto, showMissingVariantsMessage: false),
            localId => _productLocalService.GetImageBlob(localId));
        // Uses the margin from the most recent ResolveFluidCardRow run, so cardWidth should come
        // from the same calculation, as GetProductCardWidth gives it.
        card.Margin = new Padding(_productCardLayoutMargin);
        card.ApplyLayout(cardWidth, cardH);
        // Attaches the fast-sale quick-add menu to the new card's control tree before the card is
        // returned.
        ApplyFastSaleQuickAddMenuToTree(card);
        return card;
    }

    /// <summary>Saha/dokunmatik: responsive-ui-runtime.log — exe + ölçüler + kart satırı.</summary>
    public void LogResponsiveUiRuntime(string reason)
    {
        // Any failure while collecting or writing the snapshot is caught below and written to a
        // separate error log, so logging never breaks the form.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro", "logs");
            Directory.CreateDirectory(dir);
            // WriteAllText replaces the file on each call, so the log holds only the most recent
            // snapshot.
            var path = Path.Combine(dir, "responsive-ui-runtime.log");
            var exe = Application.ExecutablePath ?? string.Empty;
            var ver = GetAppDisplayVersion();
            FileInfo? fi = !string.IsNullOrEmpty(exe) && File.Exists(exe) ? new FileInfo(exe) : null;
            var sb = new StringBuilder();
            sb.AppendLine("==== " + DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + " | " + reason + " ====");
            sb.AppendLine("EXE=" + exe);
            sb.AppendLine("Version=" + ver);
            sb.AppendLine("EXE_UTC=" + (fi != null ? fi.LastWriteTimeUtc.ToString("o") : "₺"));
            sb.AppendLine("EXE_Len=" + (fi != null ? fi.Length.ToString(CultureInfo.InvariantCulture) : "₺"));
            sb.AppendLine("Form.ClientSize=" + ClientSize.Width + "x" + ClientSize.Height);
            sb.AppendLine("Form.Bounds=" + Bounds);
            if (panelProductHost != null)
            {
                sb.AppendLine("Host.Name=" + panelProductHost.Name + " Type=" + panelProductHost.GetType().FullName);
                sb.AppendLine("Host.Width=" + panelProductHost.Width + " ClientWidth=" + panelProductHost.ClientSize.Width);
                sb.AppendLine("Host.AutoScroll=" + panelProductHost.AutoScroll);
                sb.AppendLine("Host.Padding=" + panelProductHost.Padding);
            }

            if (flowProducts != null)
            {
                sb.AppendLine("Flow.Name=" + flowProducts.Name + " Type=" + flowProducts.GetType().FullName);
                sb.AppendLine("Flow.Width=" + flowProducts.Width + " ClientWidth=" + flowProducts.ClientSize.Width);
                sb.AppendLine("Flow.AutoScroll=" + flowProducts.AutoScroll);
                sb.AppendLine("Flow.WrapContents=" + flowProducts.WrapContents);
                sb.AppendLine("Flow.FlowDirection=" + flowProducts.FlowDirection);
                sb.AppendLine("Flow.AutoSize=" + flowProducts.AutoSize);
                sb.AppendLine("Flow.Controls=" + flowProducts.Controls.Count);
            }

            // The computed layout figures are logged next to the real control sizes so the two can
            // be compared.
            var gridW = GetProductHostUsableWidth();
            var gridCol = GetProductGridColumns();
            var cardW = GetProductCardWidth();
            var cardH = GetProductCardHeightPx(cardW);
            sb.AppendLine("usableWidth=" + gridW + " columnCount=" + gridCol + " cardWidth=" + cardW + " cardHeight=" + cardH);

            // Samples up to 12 visible cards and prints details of the first 4. sameRow counts
            // sampled cards whose Top lies within 4 px of the first card's, which roughly gives
            // the cards actually placed in the first row, to compare with columnCount.
            var sampled = 0;
            var firstTop = int.MinValue;
            var sameRow = 0;
            if (flowProducts != null)
            {
                foreach (Control child in flowProducts.Controls)
                {
                    if (child is not PosProductCardControl card || !card.Visible)
                    {
                        continue;
                    }

                    if (sampled < 4)
                    {
                        sb.AppendLine("Card[" + sampled + "] W=" + card.Width + " H=" + card.Height + " Loc=" + card.Location + " Margin=" + card.Margin);
                    }

                    if (sampled == 0)
                    {
                        firstTop = card.Top;
                        sameRow = 1;
                    }
                    else if (Math.Abs(card.Top - firstTop) <= 4)
                    {
                        sameRow++;
                    }

                    sampled++;
                    if (sampled >= 12)
                    {
                        break;
                    }
                }
            }

            sb.AppendLine("VisibleCardsSampled=" + sampled + " SameRowAsFirstApprox=" + sameRow);

            if (gridCart != null)
            {
                sb.AppendLine("gridCart Bounds=" + gridCart.Bounds + " Dock=" + gridCart.Dock + " Cols=" + gridCart.ColumnCount);
            }

            if (panelCartFooter != null)
            {
                sb.AppendLine("panelCartFooter Bounds=" + panelCartFooter.Bounds + " Dock=" + panelCartFooter.Dock);
            }

            if (lblSelectedCustomerName != null)
            {
                sb.AppendLine("lblSelectedCustomerName Bounds=" + lblSelectedCustomerName.Bounds +
                              " AutoSize=" + lblSelectedCustomerName.AutoSize +
                              " AutoEllipsis=" + lblSelectedCustomerName.AutoEllipsis +
                              " Text=" + (lblSelectedCustomerName.Text ?? string.Empty));
            }

            // Logged only when the main table has at least three column styles, so the indexes 0
            // to 2 exist.
            if (tableLayoutMain != null && tableLayoutMain.ColumnStyles.Count >= 3)
            {
                sb.AppendLine("MainCols%=" + tableLayoutMain.ColumnStyles[0].Width + "/" + tableLayoutMain.ColumnStyles[1].Width + "/" + tableLayoutMain.ColumnStyles[2].Width);
            }

            sb.AppendLine();
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            try
            {
                Console.WriteLine(sb.ToString());
            }
            catch
            {
                /* stdout yoksa dosya yeterli */
            }
        }
        catch (Exception ex)
        {
            // The error path has its own catch, so a failure to write the error log is swallowed
            // as well.
            try
            {
                var err = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro", "logs", "responsive-ui-runtime-error.log");
                Directory.CreateDirectory(Path.GetDirectoryName(err)!);
                File.WriteAllText(err, DateTime.Now.ToString("o") + " | " + ex);
                Console.WriteLine("LogResponsiveUiRuntime ERROR: " + ex.Message);
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Rebuilds the cart grid's columns and styling for touch use and wires its event handlers. The
    /// flag is set before any work, so later calls return at once.
    /// </summary>
    private void ConfigureTouchCartGrid()
    {
        if (_touchCartConfigured || gridCart == null)
        {
            return;
        }

        _touchCartConfigured = true;
        gridCart.SuspendLayout();
        // Existing columns are dropped. The cart code finds cells by the names set below, such as
        // ColQty and ColPrice, so those names must stay in step with them.
        gridCart.Columns.Clear();

        // Fixed widths go through DpiPx so buttons and thumbnails keep a touch-friendly size at
        // higher display scaling.
        var colThumb = new DataGridViewImageColumn
        {
            Name = "ColThumb",
            HeaderText = "",
            Width = DpiPx(44),
            MinimumWidth = DpiPx(40),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            ReadOnly = true
        };
        var colProduct = new DataGridViewTextBoxColumn
        {
            Name = "ColProduct",
            HeaderText = "Ürün",
            FillWeight = 52F,
            MinimumWidth = DpiPx(64),
            ReadOnly = true
        };
        var colPrice = new DataGridViewTextBoxColumn
        {
            Name = "ColPrice",
            HeaderText = "Fiyat",
            FillWeight = 14F,
            MinimumWidth = DpiPx(68),
            ReadOnly = true
        };
        var colMinus = new DataGridViewButtonColumn
        {
            Name = "ColMinus",
            HeaderText = "",
            Text = "-",
            UseColumnTextForButtonValue = true,
            Width = DpiPx(32),
            MinimumWidth = DpiPx(28),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            FlatStyle = FlatStyle.Flat
        };
        var colQty = new DataGridViewTextBoxColumn
        {
            Name = "ColQty",
            HeaderText = "Miktar",
            Width = DpiPx(88),
            MinimumWidth = DpiPx(72),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            ReadOnly = true
        };
        var colPlus = new DataGridViewButtonColumn
        {
            Name = "ColPlus",
            HeaderText = "",
            Text = "+",
            UseColumnTextForButtonValue = true,
            Width = DpiPx(32),
            MinimumWidth = DpiPx(28),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            FlatStyle = FlatStyle.Flat
        };
        var colUnit = new DataGridViewTextBoxColumn
        {
            Name = "ColUnit",
            HeaderText = "Birim",
            Width = DpiPx(72),
            MinimumWidth = DpiPx(56),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            ReadOnly = true
        };
        // The discount column is hidden but still created, so cells can be read or written by the
        // name ColDisc.
        var colDisc = new DataGridViewTextBoxColumn
        {
            Name = "ColDisc",
            HeaderText = "İndirim",
            Visible = false,
            ReadOnly = true
        };
        var colLine = new DataGridViewTextBoxColumn
        {
            Name = "ColLine",
            HeaderText = "Tutar",
            FillWeight = 14F,
            MinimumWidth = DpiPx(68),
            ReadOnly = true
        };
        var colDelete = new DataGridViewButtonColumn
        {
            Name = "ColDelete",
            HeaderText = "",
            Text = "X",
            UseColumnTextForButtonValue = true,
            Width = DpiPx(55),
            MinimumWidth = DpiPx(50),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            FlatStyle = FlatStyle.Flat
        };

        // Column order here sets the on-screen order: thumbnail, product, price, minus, quantity,
        // plus, unit, hidden discount, line total, delete.
        gridCart.Columns.AddRange(new DataGridViewColumn[]
        {
            colThumb, colProduct, colPrice, colMinus, colQty, colPlus, colUnit, colDisc, colLine, colDelete
        });
        // A fixed 48 px (scaled) row height with row resizing off keeps every row the same height
        // for touch targets.
        gridCart.RowTemplate.Height = DpiPx(48);
        gridCart.ColumnHeadersHeight = DpiPx(32);
        gridCart.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        gridCart.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        gridCart.AllowUserToResizeRows = false;
        gridCart.ScrollBars = ScrollBars.Vertical;
        gridCart.EnableHeadersVisualStyles = false;
        gridCart.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        gridCart.DefaultCellStyle.SelectionBackColor = Color.FromArgb(245, 248, 252);
        gridCart.DefaultCellStyle.SelectionForeColor = Color.FromArgb(33, 37, 41);
        gridCart.DefaultCellStyle.Padding = new Padding(2, 4, 2, 4);
        gridCart.DefaultCellStyle.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular, GraphicsUnit.Point);
        gridCart.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
        gridCart.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(248, 249, 252);
        gridCart.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(33, 37, 41);
        gridCart.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(248, 249, 252);
        gridCart.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(33, 37, 41);
        gridCart.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(252, 253, 255);
        gridCart.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        gridCart.GridColor = Color.FromArgb(232, 236, 242);
        gridCart.BorderStyle = BorderStyle.None;

        colProduct.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        colProduct.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold, GraphicsUnit.Point);
        colPrice.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        colPrice.DefaultCellStyle.ForeColor = Color.FromArgb(100, 110, 125);
        colPrice.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        colQty.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        colQty.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold, GraphicsUnit.Point);
        colQty.DefaultCellStyle.Padding = new Padding(4, 4, 4, 4);
        colQty.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        colQty.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        colLine.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        colLine.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point);
        colLine.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;

        StyleCartActionButtonColumn(colMinus, Color.FromArgb(41, 128, 185), Color.White);
        StyleCartActionButtonColumn(colPlus, Color.FromArgb(41, 128, 185), Color.White);
        StyleCartActionButtonColumn(colDelete, Color.FromArgb(255, 245, 245), Color.FromArgb(198, 40, 40));

        // Each handler is removed before it is added, so it is never subscribed twice.
        gridCart.CellContentClick -= GridCart_CellContentClick;
        gridCart.CellContentClick += GridCart_CellContentClick;
        gridCart.CellClick -= GridCart_CellClick;
        gridCart.CellClick += GridCart_CellClick;
        gridCart.CellPainting -= GridCart_CellPainting;
        gridCart.CellPainting += GridCart_CellPainting;
        gridCart.SizeChanged -= GridCart_FluidResize;
        gridCart.SizeChanged += GridCart_FluidResize;

        // Column sizing for the current grid width runs after layout resumes. The SizeChanged
        // handler is hooked for later resizes.
        gridCart.ResumeLayout();
        AdaptTouchCartColumns();
    }

    /// <summary>
    /// Gives a button column a white face, a light pressed or selected background, the caller's
    /// foreground colour, centred bold text and no padding.
    /// </summary>
    private static void StyleCartActionButtonColumn(DataGridViewButtonColumn col, Color back, Color fore)
    {
        var btnFace = Color.White; // beyaz kare: sepet/footer BackColor ile uyumlu, koyu gri yok
        var btnDown = Color.FromArgb(245, 248, 252);
        col.DefaultCellStyle.BackColor = btnFace;
        col.DefaultCellStyle.ForeColor = fore;
        col.DefaultCellStyle.SelectionBackColor = btnDown;
        col.DefaultCellStyle.SelectionForeColor = fore;
        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        col.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point);
        col.DefaultCellStyle.Padding = new Padding(0);
    }

    /// <summary>
    /// Overrides a row's unit price. Only rows with a Tag are changed, and only when the user has
    /// the cart price permission; otherwise a warning is shown and nothing changes.
    /// </summary>
    private void ApplyRowPrice(DataGridViewRow row, decimal newPrice)
    {
        if (row == null || row.IsNewRow || row.Tag == null)
        {
            return;
        }

        if (!CurrentUserHasCartPricePermission())
        {
            TortadorMessageBox.Show(this, "Sepette birim fiyat değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The cell shows the formatted text, while the decimal is kept in the cell Tag.
        // ToolTipText "MANUAL" marks the price as set by hand.
        row.Cells["ColPrice"].Value = "₺" + newPrice.ToString("N2");
        row.Cells["ColPrice"].Tag = newPrice;
        row.Cells["ColPrice"].ToolTipText = "MANUAL";
        // The row's line total is recomputed before the footer totals are refreshed.
        UpdateCartRowLineTotal(row);
        RefreshCartFooterTotals();
    }

    /// <summary>
    /// Sets a row's quantity. The Contains check ignores a row that is no longer in the grid, such
    /// as one removed while a popup was open.
    /// </summary>
    private void ApplyRowQuantity(DataGridViewRow row, decimal qty)
    {
        if (row == null || row.IsNewRow || !gridCart.Rows.Contains(row))
        {
            return;
        }

        if (!CurrentUserHasCartQuantityPermission())
        {
            TortadorMessageBox.Show(this, "Sepette miktar değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A quantity of zero or less removes the row rather than storing it. TryRemoveCartRow may
        // refuse and show its locked message.
        if (qty <= 0)
        {
            TryRemoveCartRow(row, showLockedMessage: true);
            return;
        }

        // After the value is written, the line total is updated, the quantity cell pulses, and the
        // footer totals are refreshed.
        row.Cells["ColQty"].Value = FormatCartQuantity(qty);
        UpdateCartRowLineTotal(row);
        PulseCartQtyCell(row);
        RefreshCartFooterTotals();
    }

    /// <summary>
    /// Shows the shared price popup just under the given cell, kept inside the form. The popup is
    /// created once and reused; its cancel action hides it and moves focus back to the barcode box.
    /// </summary>
    private void ShowCartRowPopup(DataGridViewRow row, int columnIndex)
    {
        if (_cartRowPricePopup == null)
        {
            _cartRowPricePopup = new CartRowPricePopup();
            _cartRowPricePopup.OnCancelAction = () =>
            {
                _cartRowPricePopup.Visible = false;
                txtBarcode.Focus();
            };
            Controls.Add(_cartRowPricePopup);
        }

        // Calculate position just under the cell
        var cellRect = gridCart.GetCellDisplayRectangle(columnIndex, row.Index, false);
        // The cell's bottom-left corner is converted from grid coordinates to screen coordinates
        // to form coordinates, because the popup is a child of the form, not the grid.
        var screenPoint = gridCart.PointToScreen(new Point(cellRect.X, cellRect.Bottom));
        var clientPoint = this.PointToClient(screenPoint);

        // Ensure popup is within bounds of the main form
        if (clientPoint.X + _cartRowPricePopup.Width > this.ClientSize.Width)
        {
            clientPoint.X = this.ClientSize.Width - _cartRowPricePopup.Width - 10;
        }
        if (clientPoint.Y + _cartRowPricePopup.Height > this.ClientSize.Height)
        {
            clientPoint.Y = this.ClientSize.Height - _cartRowPricePopup.Height - 10;
        }

        if (clientPoint.X < 8)
        {
            clientPoint.X = 8;
        }

        // Avoid going under the header
        var minTop = panelHeader != null ? panelHeader.Bottom + 4 : 80;
        if (clientPoint.Y < minTop)
        {
            clientPoint.Y = minTop;
        }

        _cartRowPricePopup.Location = clientPoint;
        _cartRowPricePopup.BringToFront();
        _cartRowPricePopup.Visible = true;
        _cartRowPricePopup.Focus();
    }

    /// <summary>
    /// Handles the minus, plus and delete buttons. Header clicks (row index -1) and the new-row
    /// placeholder are ignored, and nothing happens while sale operations are blocked.
    /// </summary>
    private void GridCart_CellContentClick(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        if (IsSaleOperationsBlocked())
        {
            return;
        }

        var colName = gridCart.Columns[e.ColumnIndex].Name;
        var row = gridCart.Rows[e.RowIndex];
        if (row.IsNewRow)
        {
            return;
        }

        if (colName == "ColMinus")
        {
            if (IsSaleOperationsBlocked())
            {
                return;
            }

            if (!CurrentUserHasCartQuantityPermission())
            {
                TortadorMessageBox.Show(this, "Sepette miktar değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The quantity is read back from its display text with ParseMoney. Minus only acts
            // above 1, so 2.5 becomes 1.5, while 1 or 0.5 stays as it is; the button never removes
            // a row.
            var qty = ParseMoney(row.Cells["ColQty"].Value);
            if (qty > 1M)
            {
                row.Cells["ColQty"].Value = FormatCartQuantity(qty - 1M);
                UpdateCartRowLineTotal(row);
                RefreshCartFooterTotals();
                FlashCartActionButton(e.RowIndex, e.ColumnIndex);
            }
        }
        else if (colName == "ColPlus")
        {
            if (IsSaleOperationsBlocked())
            {
                return;
            }

            if (!CurrentUserHasCartQuantityPermission())
            {
                TortadorMessageBox.Show(this, "Sepette miktar değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Plus always adds one whole unit, so 0.5 becomes 1.5.
            var qty = ParseMoney(row.Cells["ColQty"].Value);
            row.Cells["ColQty"].Value = FormatCartQuantity(qty + 1M);
            UpdateCartRowLineTotal(row);
            RefreshCartFooterTotals();
            FlashCartActionButton(e.RowIndex, e.ColumnIndex);
        }
        else if (colName == "ColDelete")
        {
            // The button flash is triggered before the row is removed, while e.RowIndex still
            // refers to it.
            FlashCartActionButton(e.RowIndex, e.ColumnIndex);
            TryRemoveCartRow(row, showLockedMessage: true);
        }
    }
}
