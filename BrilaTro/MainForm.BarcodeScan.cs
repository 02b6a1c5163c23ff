/*
 * Drives barcode entry on the sale screen: the barcode box, its live-search grid, the product pick
 * dialog, the not-found prompt, and the clear-cart and receipt-cancel buttons. Enter in the box is
 * handled by Barcode_KeyDown, which classifies the normalized text. It then either commits it
 * through TryCommitBarcodeScan, takes a product from the live-search grid or opens the pick
 * dialog. TryCommitBarcodeScan tries, in order, an exact barcode match, the active brand scale
 * definition and the generic scale parser, and otherwise shows the not-found prompt. Exact matches
 * come from a shared barcode dictionary that EnsureBarcodeIndex rebuilds when the catalog load
 * token changes. Interlocked integer gates stop scan commit, the not-found prompt, cart clearing
 * and receipt cancel from re-entering while one of them is running.
 */
using DevExpress.XtraEditors;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Handles keys while focus is in the live-search grid. Return adds the chosen row's
        /// product, Escape closes the grid and returns to the barcode box, and Up from the first
        /// row (or with no current row) hands focus back to the box. Any other key, including Up on
        /// a lower row, is left to the grid's own navigation.
        /// </summary>
        private void LiveSearchGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Marking the key handled and suppressed keeps the grid from also moving its
                // current row down on Return.
                e.Handled = true;
                e.SuppressKeyPress = true;
                // A full-row selection is preferred, and the current row covers a grid that has a
                // current cell but no selected row.
                DataGridViewRow row = null;
                if (_liveSearchGrid.SelectedRows.Count > 0)
                    row = _liveSearchGrid.SelectedRows[0];
                else if (_liveSearchGrid.CurrentRow != null)
                    row = _liveSearchGrid.CurrentRow;
                // Each row carries its ProductDto in Tag; a row with no product there makes Return
                // do nothing beyond swallowing the key.
                var p = row?.Tag as ProductDto;
                if (p != null)
                    AddLiveSearchProductToCart(p);
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                HideLiveSearch();
                txtBarcode?.Focus();
                return;
            }
            if (e.KeyCode == Keys.Up)
            {
                // With no current row idx is -1, so both "no row" and "first row" send focus back
                // to the box.
                var idx = _liveSearchGrid.CurrentRow != null ? _liveSearchGrid.CurrentRow.Index : -1;
                if (idx <= 0)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    txtBarcode?.Focus();
                    // The caret goes to the end so further typing appends to the existing text.
                    if (txtBarcode != null && txtBarcode.Text != null)
                        txtBarcode.SelectionStart = txtBarcode.Text.Length;
                }
                // On Up from a lower row the event is left unhandled, so the grid itself moves up
                // one row.
                return;
            }
        }

        /// <summary>
        /// Shared by Return in the grid and by Barcode_KeyDown when a grid row is picked. It closes
        /// the grid, empties the box and adds the product through the variant-aware path with the
        /// same flag the scan path passes.
        /// </summary>
        private void AddLiveSearchProductToCart(ProductDto p)
        {
            HideLiveSearch();
            // The flag is raised before the Text reset below, so the text change caused by that
            // reset is the one it marks.
            _ignoreNextBarcodeTextChange = true;
            if (txtBarcode != null)
            {
                txtBarcode.Text = string.Empty;
                txtBarcode.Focus();
            }
            TryAddProductConsideringVariants(p, true);
        }

        /// <summary>
        /// Handles keys in the barcode box. Escape and Down act only while the live-search grid is
        /// visible, and Return decides between a direct scan commit, the grid, and the pick dialog.
        /// </summary>
        private void Barcode_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape is consumed only when it closes the grid; otherwise it passes through
            // untouched.
            if (e.KeyCode == Keys.Escape && _liveSearchGrid != null && _liveSearchGrid.Visible)
            {
                HideLiveSearch();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            // Down enters the grid on its first row and makes that row both selected and current,
            // so a following Return in the grid finds it.
            if (e.KeyCode == Keys.Down && _liveSearchGrid != null && _liveSearchGrid.Visible && _liveSearchGrid.Rows.Count > 0)
            {
                _liveSearchGrid.Focus();
                _liveSearchGrid.Rows[0].Selected = true;
                if (_liveSearchGrid.Rows[0].Cells.Count > 0)
                    _liveSearchGrid.CurrentCell = _liveSearchGrid.Rows[0].Cells[0];
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // A quantity prefix is stripped here only for classification; TryCommitBarcodeScan
                // reads txtBarcode again and handles the prefix itself.
                var rawReturn = txtBarcode?.Text ?? string.Empty;
                if (PosQuantityPrefix.TrySplit(rawReturn, out _, out var bodyReturn))
                    rawReturn = bodyReturn;
                var barcodeReturn = NormalizeBarcode(rawReturn);
                // The index is brought up to date before the exact lookup so a catalog reload
                // since the last scan is reflected.
                EnsureBarcodeIndex();
                var exactMatch = TryGetExactBarcodeProduct(barcodeReturn, out var productExact, out _);
                // The resolver is given the exact-match result plus a callback that says whether a
                // barcode prefix belongs to a scale product, using the same lookup the commit path
                // uses.
                var kind = PosBarcodeScanResolver.Resolve(barcodeReturn, exactMatch, prefix =>
                {
                    var pp = FindProductForScaleBarcode(prefix);
                    return pp != null && pp.IsScaleProduct;
                });
                // A recognised exact or scale barcode skips the suggestions, so a scanner's
                // trailing Enter commits even while the grid is showing matches.
                if (!string.IsNullOrEmpty(barcodeReturn)
                    && (kind == PosBarcodeScanKind.ExactProduct || kind == PosBarcodeScanKind.ScaleBarcode))
                {
                    HideLiveSearch();
                    TryCommitBarcodeScan(true);
                    return;
                }
                // With suggestions visible, a selected row wins, a single unselected row is taken,
                // and several unselected rows open the pick dialog filtered by the typed text.
                if (_liveSearchGrid != null && _liveSearchGrid.Visible && _liveSearchGrid.Rows.Count > 0)
                {
                    if (_liveSearchGrid.SelectedRows.Count > 0)
                    {
                        var p = _liveSearchGrid.SelectedRows[0]?.Tag as ProductDto;
                        if (p != null)
                        {
                            AddLiveSearchProductToCart(p);
                            return;
                        }
                    }
                    else if (_liveSearchGrid.Rows.Count == 1)
                    {
                        var p = _liveSearchGrid.Rows[0]?.Tag as ProductDto;
                        if (p != null)
                        {
                            AddLiveSearchProductToCart(p);
                            return;
                        }
                    }
                    else
                    {
                        HideLiveSearch();
                        OpenProductSearchPickModal(barcodeReturn);
                        return;
                    }
                }
                // Reached with no visible grid, an empty grid, or a chosen row without a product;
                // the commit may then open the unfiltered dialog on empty input or show the
                // not-found prompt.
                HideLiveSearch();
                TryCommitBarcodeScan(true);
                return;
            }
        }
       
        /// <summary>
        /// Opens the pick dialog filtered by the box text without its quantity prefix; the
        /// live-search grid is closed first.
        /// </summary>
        private void Search_Click(object sender, EventArgs e)
        {
            HideLiveSearch();
            var raw = txtBarcode?.Text ?? string.Empty;
            if (PosQuantityPrefix.TrySplit(raw, out _, out var body))
                raw = body;
            // Trim removes only outer spaces here; OpenProductSearchPickModal normalizes the
            // filter again, which also drops inner whitespace.
            var initialFilter = (raw ?? string.Empty).Trim();
            OpenProductSearchPickModal(initialFilter);
        }

        /// <summary>
        /// Commits the box text as a scan. When openModalOnMiss is true, empty input opens the
        /// unfiltered pick dialog.
        /// </summary>
        private void TryCommitBarcodeScan(bool openModalOnMiss)
        {
            // CompareExchange moves the gate from 0 to 1 and returns the old value, so a call made
            // while another commit is still running (for example from a dialog opened below)
            // returns at once; finally puts it back to 0.
            if (Interlocked.CompareExchange(ref _barcodeScanGate, 1, 0) != 0)
                return;
            try
            {
                if (IsSaleOperationsBlocked())
                    return;
                // With an empty catalog, a load from the local SQLite store is attempted, and on
                // success the sale UI, category buttons and group filter are refreshed before any
                // lookup.
                if (_products.Count == 0 && TryLoadCatalogFromSqlite())
                {
                    ReloadFastSaleUiState();
                    PopulateCategoryButtons();
                    ApplyGroupFilter("TryCommitBarcodeScan");
                }

                EnsureBarcodeIndex();
                var rawInput = txtBarcode?.Text ?? string.Empty;
                // A quantity prefix arms the pending quantity and shows its formatted value before
                // the barcode body is examined.
                var hasQtyPrefix = PosQuantityPrefix.TrySplit(rawInput, out var scanQtyPrefix, out var barcodeBody);
                if (hasQtyPrefix)
                {
                    _barcodeQtyPrefixArmed = true;
                    ShowPendingScanQuantity(PosQuantityPrefix.FormatQuantityText(scanQtyPrefix));
                    // A prefix with nothing after it only arms the quantity; the method returns
                    // without clearing the box, so the barcode can still be typed or scanned after
                    // it.
                    if (barcodeBody.Length == 0)
                    {
                        return;
                    }
                    rawInput = barcodeBody;
                }

                var barcode = NormalizeBarcode(rawInput);
                // Input that normalizes to nothing never reaches the not-found prompt.
                if (barcode.Length == 0)
                {
                    if (openModalOnMiss)
                        OpenProductSearchPickModal(string.Empty);
                    return;
                }

                var exactMatch = TryGetExactBarcodeProduct(barcode, out var exactProduct, out var matchCount);
                bool IsExactScaleIndex(string prefix)
                {
                    var pp = FindProductForScaleBarcode(prefix);
                    return pp != null && pp.IsScaleProduct;
                }
                var scanKind = PosBarcodeScanResolver.Resolve(barcode, exactMatch, IsExactScaleIndex);

                if (scanKind == PosBarcodeScanKind.ExactProduct)
                {
                    // A count above one means the index key is shared by several products, so the
                    // cashier chooses in the dialog filtered by that barcode.
                    if (matchCount > 1)
                    {
                        OpenProductSearchPickModal(barcode);
                        ClearBarcodeInputAndFocus();
                        return;
                    }
                    if (exactProduct != null)
                    {
                        // Scale products with auto scale on go straight to AddProductToCart with
                        // the flags shown; every other exact match goes through the variant-aware
                        // path.
                        if (exactProduct.IsScaleProduct && exactProduct.AutoScaleEnabled)
                        {
                            AddProductToCart(exactProduct, false, null, true, true);
                        }
                        else
                        {
                            TryAddProductConsideringVariants(exactProduct, true);
                        }

                        ClearBarcodeInputAndFocus();
                        return;
                    }
                }

                // The active brand-specific scale definition is tried before the generic parser.
                // Parsed or Invalid from it ends the scan, so the generic format is only reached
                // when the brand definition is NotApplicable.
                var scanResult = TryParseActiveBrandBarcode(barcode, out var brandScale);
                if (scanResult == ScaleBrandParseStatus.Parsed)
                {
                    // If the brand product code is itself a known product, it replaces
                    // ProductBarcode, so TryAddScaleBarcodeToCart looks up that code.
                    if (FindProductForScaleBarcode(brandScale.BrandProductCode) != null)
                        brandScale.ProductBarcode = brandScale.BrandProductCode;
                    TryAddScaleBarcodeToCart(brandScale);
                    // After a scale line the pending quantity display is reset to "0", whether or
                    // not the line was added.
                    ShowPendingScanQuantity("0");
                    ClearBarcodeInputAndFocus();
                    return;
                }
                if (scanResult == ScaleBrandParseStatus.Invalid)
                {
                    TortadorMessageBox.Show(this,
                        string.IsNullOrWhiteSpace(brandScale?.ErrorMessage) ? "Terazi barkodu geçersiz." : brandScale.ErrorMessage,
                        "Barkod", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    DiscardPendingScanQuantity();
                    ClearBarcodeInputAndFocus();
                    return;
                }

                // If the resolver reports ScaleBarcode but TryParse fails, neither this branch nor
                // the next applies, and the scan ends in the not-found prompt.
                if (scanKind == PosBarcodeScanKind.ScaleBarcode
                    && ScaleBarcodeParser.TryParse(barcode, out var scale))
                {
                    TryAddScaleBarcodeToCart(scale);
                    ShowPendingScanQuantity("0");
                    ClearBarcodeInputAndFocus();
                    return;
                }

                if (scanKind == PosBarcodeScanKind.ScaleFormatInvalid)
                {
                    // The parse is run again only to obtain its error message for the box.
                    ScaleBarcodeParser.TryParse(barcode, out var invalidScale);
                    TortadorMessageBox.Show(this,
                        string.IsNullOrWhiteSpace(invalidScale?.ErrorMessage) ? "Terazi barkodu geçersiz." : invalidScale.ErrorMessage,
                        "Barkod", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    DiscardPendingScanQuantity();
                    ClearBarcodeInputAndFocus();
                    return;
                }

                // Any scan not handled above drops the pending quantity before the not-found
                // prompt opens.
                DiscardPendingScanQuantity();
                HandleProductNotFound(barcode);
            }
            finally
            {
                Interlocked.Exchange(ref _barcodeScanGate, 0);
            }
        }

        /// <summary>
        /// Looks up a barcode in four steps: the in-memory index, the local store's main barcode,
        /// the alternative-barcode table, and, only for sectors using colour/size variants, the
        /// variant table. Each store call that throws counts as no match, and the lookup moves on
        /// to the next step.
        /// </summary>
        private bool TryGetExactBarcodeProduct(string barcode, out ProductDto product, out int matchCount)
        {
            product = null;
            matchCount = 0;
            var normalized = NormalizeBarcode(barcode);
            if (normalized.Length == 0)
                return false;
            EnsureBarcodeIndex();
            if (_barcodeIndex.TryGetValue(normalized, out var list) && list != null && list.Count > 0)
            {
                matchCount = list.Count;
                // The first product in catalog order is returned; callers use matchCount to detect
                // that the barcode is ambiguous.
                product = list[0];
                return true;
            }
            LocalProduct localMatch = null;
            try
            {
                localMatch = _productLocalService.GetActiveByBarcode(normalized);
            }
            catch
            {
            }
            // GetActiveByBarcode also answers for alternative barcodes; those go on to the
            // alternative-barcode step, which keeps the pack unit and multiplier.
            if (localMatch != null && string.Equals(NormalizeBarcode(localMatch.Barcode), normalized, StringComparison.OrdinalIgnoreCase))
            {
                product = MapLocalProductToCartDto(localMatch);
                // A main-barcode match that cannot be mapped ends the lookup with false, without
                // trying alternative or variant barcodes.
                if (product == null) return false;
                matchCount = 1;
                return true;
            }
            LocalProductAlternativeBarcode alts = null;
            try
            {
                alts = new ProductAlternativeBarcodeLocalService().FindActiveByBarcode(normalized);
            }
            catch
            {
            }
            if (alts != null && alts.ProductId > 0)
            {
                // The parent is taken from the loaded catalog when present and read from the store
                // by id otherwise; the result is a clone carrying the alternative barcode's data.
                var parent = _products.FirstOrDefault(x => x.LocalDbId == alts.ProductId);
                if (parent == null)
                {
                    LocalProduct p = null;
                    try
                    {
                        p = _productLocalService.GetById(alts.ProductId);
                    }
                    catch
                    {
                    }
                    if (p != null) parent = MapLocalProductToCartDto(p);
                }
                if (parent != null)
                {
                    product = CloneWithAlternativeBarcode(parent, alts);
                    matchCount = 1;
                    return true;
                }
            }
            if (!RetailSectorSettings.Features.UsesColorSizeVariants)
                return false;
            LocalProductVariant localVar = null;
            try
            {
                localVar = new ProductVariantLocalService().FindActiveByBarcode(normalized);
            }
            catch
            {
            }
            if (localVar == null)
                return false;
            // As with alternative barcodes, the catalog copy of the parent is preferred over a
            // fresh store read.
            ProductDto parentDto = _products.FirstOrDefault(x => x.LocalDbId == localVar.ProductId);
            if (parentDto == null)
            {
                LocalProduct parentLocal = null;
                try
                {
                    parentLocal = _productLocalService.GetById(localVar.ProductId);
                }
                catch
                {
                }
                // A failed GetById leaves parentLocal null; MapLocalProductToCartDto is then relied on to
                // yield null, which returns false below.
                parentDto = MapLocalProductToCartDto(parentLocal);
            }
            if (parentDto == null)
                return false;
            product = CloneWithVariant(parentDto, localVar);
            matchCount = 1;
            return true;
        }

        /// <summary>
        /// Returns NotApplicable when no brand definition is active or when anything throws, so a
        /// faulty definition lets the generic scale parser run.
        /// </summary>
        private ScaleBrandParseStatus TryParseActiveBrandBarcode(string barcode, out ScaleBarcodeResult result)
        {
            result = null;
            try
            {
                var def = ScaleBarcodeDefinitionStore.GetActive();
                if (def == null)
                    return ScaleBrandParseStatus.NotApplicable;
                return ScaleBrandBarcodeParser.TryParseForSales(def, barcode, out result);
            }
            catch
            {
                return ScaleBrandParseStatus.NotApplicable;
            }
        }

        /// <summary>
        /// Checks a parsed scale barcode, finds its product and adds it to the cart by weight. Each
        /// rejection shows a message box and returns false; otherwise the result of
        /// AddProductToCart is returned.
        /// </summary>
        private bool TryAddScaleBarcodeToCart(ScaleBarcodeResult scale)
        {
            if (scale == null || !scale.IsValid)
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(scale?.ErrorMessage) ? "Terazi barkodu geçersiz." : scale.ErrorMessage, "Barkod", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // Weight barcodes need a positive weight, while price barcodes are checked later
            // against the unit price.
            if (!scale.IsPriceBarcode && scale.WeightKg <= 0)
            {
                TortadorMessageBox.Show(this, "Tartım miktarı geçersiz.", "Barkod", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            var product = FindProductForScaleBarcode(scale.ProductBarcode);
            if (product == null)
            {
                TortadorMessageBox.Show(this, "Terazi barkoduna ait ürün bulunamadı.", "Barkod", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (!product.IsScaleProduct)
            {
                TortadorMessageBox.Show(this, "Bu barkod bir tartım barkodudur ancak ürün tartım ürünü olarak tanımlı değildir.", "Barkod", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            decimal weight = scale.WeightKg;
            if (scale.IsPriceBarcode)
            {
                if (product.Price > 0)
                {
                    // A price barcode is turned into a weight: for example an amount of 12.50 at a
                    // unit price of 40 gives 0.3125, which rounds away from zero to 0.313 kg.
                    weight = Math.Round(scale.PriceAmount / product.Price, 3, MidpointRounding.AwayFromZero);
                }
                else
                {
                    TortadorMessageBox.Show(this, "Fiyatlı barkod ağırlık hesaplaması için ürünün birim fiyatı 0 olamaz.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }

            return AddProductToCart(product, false, weight);
        }

        /// <summary>
        /// Finds the product for a scale barcode's product part by combining the index with the
        /// local store. An index hit wins, but its IsScaleProduct and AutoScaleEnabled are
        /// overwritten from the store row, which changes the shared in-memory DTO. A store-only hit
        /// is mapped and given the same two flags. If the store call throws, the index entry keeps
        /// its own flags.
        /// </summary>
        private ProductDto FindProductForScaleBarcode(string productBarcode)
        {
            var normalized = NormalizeBarcode(productBarcode);
            if (normalized.Length == 0)
                return null;
            EnsureBarcodeIndex();
            var fromCache = FindInBarcodeIndex(normalized);
            LocalProduct fromSqlite = null;
            try
            {
                fromSqlite = _productLocalService.GetActiveByBarcode(normalized);
            }
            catch
            {
            }
            if (fromCache == null && fromSqlite != null)
            {
                var mapped = MapLocalProductToCartDto(fromSqlite);
                if (mapped != null)
                {
                    mapped.IsScaleProduct = fromSqlite.IsScaleProduct;
                    mapped.AutoScaleEnabled = fromSqlite.AutoScaleEnabled;
                }
                return mapped;
            }
            if (fromCache != null && fromSqlite != null)
            {
                fromCache.IsScaleProduct = fromSqlite.IsScaleProduct;
                fromCache.AutoScaleEnabled = fromSqlite.AutoScaleEnabled;
            }
            return fromCache;
        }

        /// <summary>
        /// Reads the index without rebuilding it, so callers run EnsureBarcodeIndex first.
        /// </summary>
        private ProductDto FindInBarcodeIndex(string key)
        {
            var normalized = NormalizeBarcode(key);
            if (normalized.Length == 0)
                return null;
            if (_barcodeIndex.TryGetValue(normalized, out var list) && list != null && list.Count > 0)
                return list[0];
            return null;
        }

        /// <summary>
        /// Rebuilds the index when the catalog was reloaded since the last build (a new load
        /// token), or when products exist but the index is empty.
        /// </summary>
        private void EnsureBarcodeIndex()
        {
            // Volatile.Read makes the comparison use the latest written load token; the index is
            // also rebuilt when the products exist but the index is empty.
            if (_barcodeIndexCatalogVersion != Volatile.Read(ref _catalogLoadToken)
                || (_barcodeIndex.Count == 0 && _products.Count > 0))
                RebuildBarcodeIndex();
        }

        /// <summary>
        /// Maps each product's main barcode, code and alternative barcodes to the product; a key
        /// shared by several products lists all of them, in catalog order.
        /// </summary>
        private void RebuildBarcodeIndex()
        {
            // The shared dictionary is cleared and refilled in place rather than replaced.
            _barcodeIndex.Clear();
            void Index(string key, ProductDto p)
            {
                var k = NormalizeBarcode(key);
                if (k.Length == 0) return;
                if (!_barcodeIndex.TryGetValue(k, out var list))
                    _barcodeIndex[k] = list = new List<ProductDto>();
                // The Contains check keeps one entry per product when its barcode equals its code
                // or an alternative; for example Barcode and Code both "123" give a single entry,
                // so matchCount stays 1.
                if (!list.Contains(p)) list.Add(p);
            }
            foreach (var p in _products)
            {
                if (p == null) continue;
                Index(p.Barcode, p);
                Index(p.Code, p);
                if (p.AlternativeBarcodes != null)
                    foreach (var alt in p.AlternativeBarcodes)
                        Index(alt, p);
            }
            // The index is stamped with the token read after the rebuild, which EnsureBarcodeIndex
            // later compares against.
            _barcodeIndexCatalogVersion = Volatile.Read(ref _catalogLoadToken);
        }

        /// <summary>Trims the scanned text and drops spaces, tabs and line breaks a scanner may add.</summary>
        private static string NormalizeBarcode(string barcode)
        {
            // Whitespace and control characters are removed everywhere, not only at the ends; for
            // example " 86 90\r\n" becomes "8690".
            if (string.IsNullOrWhiteSpace(barcode)) return string.Empty;
            var sb = new System.Text.StringBuilder(barcode.Length);
            foreach (var ch in barcode.Trim())
                if (!char.IsWhiteSpace(ch) && !char.IsControl(ch)) sb.Append(ch);
            return sb.ToString();
        }

        private void ClearBarcodeInputAndFocus()
        {
            if (txtBarcode == null)
                return;
            // Focus is scheduled rather than set at once, after the text is cleared.
            txtBarcode.Text = string.Empty;
            ScheduleFocusBarcodeInput();
        }

      
        /// <summary>
        /// Runs the not-found flow: a prompt, then the add-product form prefilled with the barcode,
        /// a catalog reload, and adding the new product through the variant-aware path. Blank input
        /// only clears the box. The _productNotFoundModalOpen gate stops a second prompt from
        /// stacking while one is open. Exceptions are logged rather than shown, and finally always
        /// clears and refocuses the box.
        /// </summary>
        private void HandleProductNotFound(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                ClearBarcodeInputAndFocus();
                return;
            }
            var barcodeClean = barcode.Trim();
            if (Interlocked.CompareExchange(ref _productNotFoundModalOpen, 1, 0) != 0)
                return;
            try
            {
                using (var prompt = new ProductNotFoundPromptForm(barcodeClean))
                {
                    if (prompt.ShowDialog(this) != DialogResult.OK)
                        return;
                    using (var addForm = new FrmUrunEkle(barcodeClean))
                    {
                        if (addForm.ShowDialog(this) != DialogResult.OK || addForm.CreatedProductId <= 0)
                            return;
                        // The catalog is reloaded before the lookup by CreatedProductId so the new
                        // product is already in _products.
                        ReloadBootstrapCatalogAndLockFlag(rebuildProductGrid: true);
                        var created = _products.FirstOrDefault(x => x.LocalDbId == addForm.CreatedProductId);
                        if (created != null)
                            TryAddProductConsideringVariants(created, true);
                    }
                }
            }
            catch (Exception ex)
            {
                FastSalePanelRenderLog.Write("HandleProductNotFound", "error=" + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _productNotFoundModalOpen, 0);
                ClearBarcodeInputAndFocus();
            }
        }

        /// <summary>
        /// Opens the pick dialog over the whole catalog, loading it from SQLite first if it is
        /// empty. Cancelling only refocuses and keeps the typed text, while a confirmed pick adds
        /// each selection and clears the box.
        /// </summary>
        private void OpenProductSearchPickModal(string initialFilter)
        {
            if (IsSaleOperationsBlocked())
                return;
            if (_products.Count == 0 && TryLoadCatalogFromSqlite())
            {
                ReloadFastSaleUiState();
                PopulateCategoryButtons();
                ApplyGroupFilter("OpenProductSearchPickModal");
            }
            // Pick items are projected from the catalog each time the dialog opens, so they
            // reflect the current _products.
            var items = _products.Select(ToPickItem).ToList();
            if (items.Count == 0)
            {
                TortadorMessageBox.Show(this, "Yerel katalogda ürün yok. \"Bulut bağlantı\"dan katalog çekimini (bootstrap) çalıştırın; API\'de ürün varsa sunucuda CategoryId dolu olmalı.", "Arama", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var filterForModal = NormalizeBarcode(initialFilter);
            using (var dlg = new ProductSearchPickForm(items, filterForModal))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedForCart == null)
                {
                    ScheduleFocusBarcodeInput();
                    return;
                }
                foreach (var it in dlg.SelectedForCart)
                {
                    // Selections are matched back by Id, not LocalDbId; a selection with no
                    // matching catalog product is skipped without a message.
                    var p = _products.FirstOrDefault(x => x.Id == it.Id);
                    if (p != null)
                        TryAddProductConsideringVariants(p, true);
                }
            }
            ClearBarcodeInputAndFocus();
        }

        private static PosProductPickItem ToPickItem(ProductDto p)
        {
            return new PosProductPickItem
            {
                Id = p.Id,
                Name = p.Name,
                Barcode = p.Barcode ?? string.Empty,
                Code = p.Code ?? string.Empty,
                Price = p.Price,
                StockQty = p.StockQty,
                AlternativeBarcodes = p.AlternativeBarcodes != null ? new List<string>(p.AlternativeBarcodes) : null
            };
        }

        /// <summary>
        /// Clears the cart by first saving it as a cancelled sale. The checks run in order: block
        /// state, permission, non-empty cart, an open receipt on the device that must be voided,
        /// and a confirmation. If saving fails, the cart is kept and the error is shown.
        /// </summary>
        private void btnClearCart_Click(object sender, EventArgs e)
        {
            if (IsSaleOperationsBlocked())
                return;
            if (!CurrentUserHasClearCartPermission())
            {
                TortadorMessageBox.Show(this, "Bu işlem için sepeti temizleme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var linesForVoidReceipt = BuildCartLines();
            if (linesForVoidReceipt == null || linesForVoidReceipt.Count == 0)
                return;
            if (_paygoOpenReceiptAwaitingPayment)
            {
                var choice = TortadorMessageBox.Show(
                    this,
                    "Yazarkasada açık fiş var. Sepeti temizlemek için önce fişi iptal etmeniz gerekir.",
                    "Yazarkasa",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2,
                    "Fişi iptal et",
                    "Vazgeç");
                if (choice != DialogResult.Yes) return;
                TryVoidPaygoOpenReceipt();
                // The awaiting-payment flag is cleared after the void call, and the cashier is
                // still asked to confirm the clear below.
                _paygoOpenReceiptAwaitingPayment = false;
            }
            if (TortadorMessageBox.Show(
                this,
                "Sepetteki ürünler iptal satış olarak kaydedilecek. Devam edilsin mi₺",
                "Sepeti temizle",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Exchange returns the previous value, so 1 means another clear is already saving; the
            // gate is taken only after every prompt is answered.
            if (Interlocked.Exchange(ref _clearCartGate, 1) == 1)
            {
                TortadorMessageBox.Show(this, "İptal kaydı devam ediyor, lütfen bekleyin.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                if (!TryPersistActiveCartAsCancelledSale(
                        linesForVoidReceipt,
                        "Sepet temizlendi",
                        true,
                        out var persistError))
                {
                    TortadorMessageBox.Show(this, "İptal satışı kaydedilemedi; sepet korunuyor." + Environment.NewLine + (persistError ?? string.Empty),
                        "POS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The UI is cleared only after the cancelled sale has been recorded.
                ClearActiveCartUiAfterCancelledSaleRecorded();
            }
            finally
            {
                Interlocked.Exchange(ref _clearCartGate, 0);
            }
        }

        /// <summary>
        /// Cancels the receipt open on the fiscal device. Checks run in order: block state,
        /// permission and a busy gate, then the cancel buttons are disabled and the active device
        /// type decides the path. The first device check runs before the clear-cart permission and
        /// the generic confirmation, because its flow asks for its own confirmation. The finally
        /// block runs on every return, releasing the gate and calling ApplySaleOperationLockChrome.
        /// </summary>
        private void btnCancelReceipt_Click(object sender, EventArgs e)
        {
            if (IsSaleOperationsBlocked())
                return;
            if (!DesktopPosPermissions.Allows("DesktopSatis.FisIptal"))
            {
                TortadorMessageBox.Show(this, "Fiş İptal için yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A second press while a cancel is running returns silently, without a message.
            if (Interlocked.Exchange(ref _receiptCancelBusy, 1) == 1)
                return;

            if (btnCancelReceipt != null) btnCancelReceipt.Enabled = false;
            SetPayButtonsEnabled(false);
            try
            {
                if (YazarkasaIniStore.IsHuginYazarkasaActive())
                {
                    RunHuginManualReceiptCancelFromSaleScreen();
                    return;
                }

                if (!CurrentUserHasClearCartPermission())
                {
                    TortadorMessageBox.Show(this, "Bu işlem için satış iptal yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (TortadorMessageBox.Show(
                    this,
                    "Yazarkasadaki açık fiş iptal edilecek. Devam etmek istiyor musunuz₺",
                    "Fiş İptal",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                if (YazarkasaIniStore.IsInposYazarkasaActive())
                {
                    RunReceiptCancelInpos();
                    return;
                }
                if (YazarkasaIniStore.IsPaygoYazarkasaActive())
                {
                    // With an empty cart and no receipt waiting for payment there is nothing to
                    // cancel on this device.
                    if (BuildCartLines().Count == 0 && !_paygoOpenReceiptAwaitingPayment)
                    {
                        TortadorMessageBox.Show(this, "Açık fiş yok.", "Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    RunReceiptCancelPaygo();
                    return;
                }
                if (YazarkasaIniStore.IsBekoX30YazarkasaActive())
                {
                    TortadorMessageBox.Show(this, "Beko X30 fiş iptal işlemi henüz doğrulanmadı.", "Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                TortadorMessageBox.Show(this, "Fiş iptali yalnızca INPOS, PAYGO ve Hugin yazarkasalarında desteklenir.", "Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                Interlocked.Exchange(ref _receiptCancelBusy, 0);
                ApplySaleOperationLockChrome();
            }
        }

        /// <summary>
        /// Each pay button is null-checked separately, so a missing control is simply skipped.
        /// </summary>
        private void SetPayButtonsEnabled(bool enabled)
        {
            if (btnPayCash != null) btnPayCash.Enabled = enabled;
            if (btnPayCard != null) btnPayCard.Enabled = enabled;
            if (btnPayPartial != null) btnPayPartial.Enabled = enabled;
            if (btnPayCredit != null) btnPayCredit.Enabled = enabled;
            if (btnPayMeal != null) btnPayMeal.Enabled = enabled;
        }

        /// <summary>
        /// Fiş İptal on Hugin: the document open on the device is looked up and, after the
        /// cashier confirms, cancelled through the recovery path.
        /// </summary>
        private void RunHuginManualReceiptCancelFromSaleScreen()
        {
            // The checks stop before any prompt when the probe fails, the transport is down, no
            // document is open, or the probe says it cannot cancel safely; only then is the
            // cashier asked, and FinishHuginCancel gets the document id and the pending state from
            // Peek.
            HuginPcLinkOpenDocument.ProbeResult probe = null;
            try
            {
                probe = RunHuginRecoveryWork("Hugin açık belge sorgulanıyor...", () => HuginPcLinkOpenDocument.Probe());
            }
            catch (Exception ex)
            {
                TortadorMessageBox.Show(this, "Hugin durum sorgusu başarısız." + Environment.NewLine + ex.Message, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (probe == null || !probe.TransportOk)
            {
                TortadorMessageBox.Show(this, probe?.ErrorMessage ?? "Hugin durum sorgusu başarısız.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!probe.HasOpenDocument || string.IsNullOrWhiteSpace(probe.DocumentId))
            {
                TortadorMessageBox.Show(this, "Hugin yazarkasada açık fiş bulunmuyor.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!probe.CanCancelSafely)
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(probe.BlockedReason) ? "Açık belgede tahsilat var veya sonuç belirsiz; fiş iptal edilmedi." : probe.BlockedReason,
                    "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (TortadorMessageBox.Show(this, "Hugin yazarkasadaki açık fiş iptal edilsin mi?", "Fiş İptal",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            FinishHuginCancel(probe.DocumentId, HuginPcLinkPending.Peek());
        }

        /// <summary>
        /// Runs the device cancel on a thread-pool task while the UI thread waits in 50 ms steps
        /// and calls Application.DoEvents, so the connecting form keeps painting. The UI lock is
        /// entered before the form opens and left in finally. The result is reported only after the
        /// form is closed.
        /// </summary>
        private void RunReceiptCancelInpos()
        {
            BrilaTro.Services.InPosFiscalResult cancelResult = null;
            Exception cancelEx = null;
            YazarkasaConnectingForm connectingFormCancelInpos = null;
            EnterYazarkasaUiLock();
            try
            {
                connectingFormCancelInpos = new BrilaTro.Forms.YazarkasaConnectingForm("INPOS");
                connectingFormCancelInpos.SetStatus("Fiş iptal ediliyor...");
                connectingFormCancelInpos.Show(this);
                var cancelTask = Task.Run(() => BrilaTro.Services.InPosFiscalService.Instance.CancelCurrentSale());
                // An exception thrown inside the task is raised here by Wait wrapped in an
                // AggregateException and caught below as cancelEx.
                while (!cancelTask.Wait(50))
                {
                    Application.DoEvents();
                }
                cancelResult = cancelTask.Result;
            }
            catch (Exception ex)
            {
                cancelEx = ex;
            }
            finally
            {
                // Closing is wrapped in its own try so that a failure while closing the form still
                // lets LeaveYazarkasaUiLock run.
                try { if (connectingFormCancelInpos != null && !connectingFormCancelInpos.IsDisposed) connectingFormCancelInpos.Close(); } catch { }
                LeaveYazarkasaUiLock();
            }

            if (cancelEx != null)
            {
                TortadorMessageBox.Show(this, "Fiş iptal edilemedi." + Environment.NewLine + cancelEx.Message, "Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (cancelResult == null || !cancelResult.Success)
            {
                var msg = cancelResult != null && !string.IsNullOrWhiteSpace(cancelResult.Message) ? cancelResult.Message : "Cihaz iptali başarısız.";
                TortadorMessageBox.Show(this, "Fiş iptal edilemedi." + Environment.NewLine + msg, "Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The UI is reset only when the device reports success; a failure leaves the cart and
            // screen unchanged.
            ApplySuccessfulReceiptCancelUi();
        }

    }
}
