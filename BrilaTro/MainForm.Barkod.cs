/*
 * Adds products to the cart grid, keeps the cart footer totals and the customer display up to
 * date, and runs a delayed live-search dropdown under the barcode box. Products usually enter
 * through TryAddProductConsideringVariants, which may pick a color/size variant and then calls
 * AddProductToCart. AddProductToCart either merges into a matching row through
 * TryIncrementCartLineForProduct or appends a new row, and each path ends in
 * RefreshCartFooterTotals. Cart rows are the shared state: row.Tag holds the ProductDto used for
 * matching, and the ColQty, ColPrice and ColLine cells hold display text that ParseMoney reads
 * back. The live search restarts a 200 ms timer on every keystroke and filters _products on a
 * background task. It cancels the previous search and shows results only if the barcode text has
 * not changed since the search began.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Sets the service fee toggle's look from current state: the caption reads % or ₺ from
        /// ServiceFeeSettings.IsPercent, and the background shows whether the active basket has the
        /// fee on. It returns early while the button is not yet created, and
        /// RefreshCartFooterTotals calls it so the look follows every recalculation.
        /// </summary>
        private void RefreshServiceFeeButton()
        {
            if (btnServiceFee == null)
                return;

            btnServiceFee.Text = ServiceFeeSettings.IsPercent ? "Hizmet Bedeli %" : "Hizmet Bedeli ₺";
            var on = IsActiveBasketServiceFeeEnabled();
            // The darker teal means the fee is on for the active basket, and the lighter teal
            // means it is off.
            btnServiceFee.Appearance.BackColor = on ? Color.FromArgb(11, 107, 96) : Color.FromArgb(13, 148, 136);
            btnServiceFee.Appearance.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            btnServiceFee.Appearance.ForeColor = Color.White;
            btnServiceFee.Appearance.Options.UseBackColor = true;
            btnServiceFee.Appearance.Options.UseFont = true;
            btnServiceFee.Appearance.Options.UseForeColor = true;
            btnServiceFee.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            btnServiceFee.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            btnServiceFee.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            btnServiceFee.Appearance.Options.UseTextOptions = true;
        }

        /// <summary>
        /// Toggles the service fee for the active basket, then recomputes every line and the footer
        /// through RecalcTotals. Nothing happens while sale operations are blocked.
        /// </summary>
        private void btnServiceFee_Click(object sender, EventArgs e)
        {
            if (IsSaleOperationsBlocked())
                return;

            // Only switching the fee on is refused when the configured value is zero or less. A
            // basket that already has the fee on can still switch it off.
            if (!IsActiveBasketServiceFeeEnabled() && ServiceFeeSettings.Value <= 0m)
            {
                TortadorMessageBox.Show(this, "Hizmet bedeli değeri 0. Genel Ayarlar → Hizmet Bedeli bölümünden yüzde veya tutar tanımlayın.",
                    "Hizmet Bedeli", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetActiveBasketServiceFeeEnabled(!IsActiveBasketServiceFeeEnabled());
            RefreshServiceFeeButton();
            RecalcTotals();
        }

        /// <summary>
        /// Rebuilds every footer figure from the grid's cell text: subtotal sums ColLine, and the
        /// product count sums ColQty, so it counts units rather than rows. The discount is capped
        /// against the subtotal. The service fee is charged on the whole discounted basket or row
        /// by row, and its VAT is taken as included in the fee. Total tax is the cart's inclusive
        /// VAT after discount plus the fee VAT.
        /// </summary>
        private void RefreshCartFooterTotals()
        {
            decimal subtotal = 0m;
            decimal lineProductQty = 0m;
            foreach (DataGridViewRow row in gridCart.Rows)
            {
                if (row.IsNewRow) continue;
                subtotal += ParseMoney(row.Cells["ColLine"].Value);
                lineProductQty += ParseMoney(row.Cells["ColQty"].Value);
            }

            var discountAmt = PosBasketDiscountMath.CapDiscountToSubtotal(subtotal, _globalDiscountAmount);
            var serviceFeeSelected = IsActiveBasketServiceFeeEnabled();
            decimal serviceFeeAmt = 0m;
            decimal serviceFeeVat = 0m;
            // The fee is computed only when the basket has it on and the configured value is
            // positive. If the setting is later set to zero, a basket that still has the fee on
            // shows no fee.
            if (serviceFeeSelected && ServiceFeeSettings.Value > 0m)
            {
                // The per-basket base is the discounted subtotal. For example, a subtotal of 200
                // with a discount of 20 gives a fee computed on 180.
                if (ServiceFeeSettings.IsPerBasket)
                {
                    serviceFeeAmt = ServiceFeeCalculator.ComputeBasketFee(
                        ServiceFeeSettings.Mode,
                        ServiceFeeSettings.Value,
                        subtotal - discountAmt);
                    if (serviceFeeAmt > 0m)
                        serviceFeeVat = ExtractVatFromInclusiveAmount(serviceFeeAmt, ServiceFeeCalculator.VatRatePercent);
                }
                else
                {
                    // Per-row mode passes the basket subtotal and the discount to each row's
                    // calculation. Rows with no positive fee are skipped, so they add neither fee
                    // nor VAT.
                    foreach (DataGridViewRow row in gridCart.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var rowFee = ComputeGridRowServiceFee(row, subtotal, discountAmt);
                        if (rowFee <= 0m) continue;
                        serviceFeeAmt += rowFee;
                        serviceFeeVat += ExtractVatFromInclusiveAmount(rowFee, ServiceFeeCalculator.VatRatePercent);
                    }
                }
            }

            var grandTotal = PosBasketDiscountMath.ComputeGrandTotal(subtotal, discountAmt, serviceFeeAmt);
            var taxTotal = ComputeInclusiveCartVat(subtotal, discountAmt) + serviceFeeVat;

            if (lblSubtotalCaption != null)
                lblSubtotalCaption.Text = "Toplam Ürün";
            if (lblSubtotalValue != null)
            {
                var culture = CultureInfo.CurrentCulture;
                // Whole unit counts are shown without decimals and fractional counts with up to
                // two decimals. For example, 3 gives "3", and 2.5 kg plus 1 unit gives "3.5" in
                // the current culture's format.
                lblSubtotalValue.Text = lineProductQty == Math.Truncate(lineProductQty)
                    ? ((int)lineProductQty).ToString(culture)
                    : lineProductQty.ToString("0.##", culture);
            }

            lblDiscountValue.Text = "₺" + discountAmt.ToString("N2");
            if (lblServiceFeeCaption != null && lblServiceFeeValue != null)
            {
                // The fee caption and value are visible only when the fee is on and the amount is
                // positive. The value text is still written while the labels are hidden.
                var showFee = serviceFeeSelected && serviceFeeAmt > 0m;
                lblServiceFeeCaption.Visible = showFee;
                lblServiceFeeValue.Visible = showFee;
                lblServiceFeeValue.Text = "₺" + serviceFeeAmt.ToString("N2");
                // Showing or hiding the fee labels can change the totals panel, so it is laid out
                // again, but only once _cartTotalsChromeApplied has been set.
                if (_cartTotalsChromeApplied)
                    AdaptCartTotalsLayout();
            }
            lblTaxValue.Text = "₺" + taxTotal.ToString("N2");
            lblGrandValue.Text = "₺" + grandTotal.ToString("N2");
            // Later consumers all receive the freshly computed figures: the toggle button, the
            // digital sale total (given the grand total), the basket strip once it is prepared,
            // and the customer display.
            RefreshServiceFeeButton();
            UpdateDigitalSaleTotal(grandTotal);
            if (_posBasketStripPrepared)
                RefreshPosBasketStripUi();
            RefreshCustomerDisplay();
        }

        /// <summary>
        /// Sends a snapshot of the cart to the customer display whenever the service is enabled.
        /// The lines carry the raw cell text for quantity, unit price and line total. The totals
        /// are worked out independently of the footer: the discount is capped at the subtotal, the
        /// grand total is clamped at zero, and no service fee is included.
        /// </summary>
        private void RefreshCustomerDisplay()
        {
            if (!CustomerDisplayService.IsEnabled)
                return;

            try
            {
                var lines = new List<CustomerDisplayCartLine>();
                decimal subtotal = 0m;
                if (gridCart != null)
                {
                    foreach (DataGridViewRow row in gridCart.Rows)
                    {
                        if (row.IsNewRow)
                            continue;
                        var lineVal = ParseMoney(row.Cells["ColLine"].Value);
                        subtotal += lineVal;
                        lines.Add(new CustomerDisplayCartLine
                        {
                            ProductName = GetCartLineProductName(row),
                            QuantityText = Convert.ToString(row.Cells["ColQty"].Value) ?? string.Empty,
                            UnitPriceText = Convert.ToString(row.Cells["ColPrice"].Value) ?? string.Empty,
                            LineTotalText = Convert.ToString(row.Cells["ColLine"].Value) ?? string.Empty
                        });
                    }
                }

                // For example, a global discount of 50 on a subtotal of 30 shows a discount of 30
                // and a grand total of 0.
                var displayDiscount = _globalDiscountAmount;
                if (displayDiscount > subtotal)
                    displayDiscount = subtotal;

                var grandTotal = subtotal - displayDiscount;
                if (grandTotal < 0m)
                    grandTotal = 0m;

                var taxTotal = ComputeInclusiveCartVat(subtotal, displayDiscount);

                CustomerDisplayService.UpdateCart(new CustomerDisplayCartView
                {
                    CompanyName = CustomerDisplayService.ResolveCompanyName(),
                    FooterMessage = CustomerDisplayService.ResolveFooterMessage(),
                    ActiveBasketIndex = _activeBasketIndex,
                    Lines = lines,
                    Subtotal = subtotal,
                    Discount = displayDiscount,
                    Tax = taxTotal,
                    GrandTotal = grandTotal
                });
            }
            catch
            {
                // Müşteri ekranı yoksa POS'u engelleme
            }
        }
        /// <summary>
        /// Flashes a row's quantity cell blue for 180 ms after its quantity changes. A single timer
        /// is created on first use and reused, and only one row is tracked at a time in
        /// _qtyPulseRow.
        /// </summary>
        private void PulseCartQtyCell(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow || !gridCart.Columns.Contains("ColQty"))
                return;

            _qtyPulseRow = row;
            row.Cells["ColQty"].Style.ForeColor = Color.FromArgb(41, 128, 185);
            if (_cartQtyPulseTimer == null)
            {
                _cartQtyPulseTimer = new System.Windows.Forms.Timer { Interval = 180 };
                _cartQtyPulseTimer.Tick += (_, __) =>
                {
                    _cartQtyPulseTimer.Stop();
                    // The DataGridView check skips the color reset when the row has already been
                    // removed from the grid before the tick.
                    if (_qtyPulseRow != null && _qtyPulseRow.DataGridView != null)
                        _qtyPulseRow.Cells["ColQty"].Style.ForeColor = Color.FromArgb(33, 37, 41);
                    _qtyPulseRow = null;
                };
            }

            // Stopping before starting restarts the 180 ms countdown, so rapid repeated increments
            // keep the cell colored until the last one settles.
            _cartQtyPulseTimer.Stop();
            _cartQtyPulseTimer.Start();
        }
        /// <summary>
        /// Returns a copy of the product that carries the variant's id, stock, color and size. The
        /// variant's barcode replaces the product's only when it is not blank. Only the fields
        /// listed are carried over, and p comes back unchanged when either argument is null.
        /// </summary>
        private static ProductDto CloneWithVariant(ProductDto p, BrilaTro.Models.LocalProductVariant v)
        {
            if (p == null || v == null) return p;
            return new ProductDto
            {
                Id = p.Id,
                LocalDbId = p.LocalDbId,
                Name = p.Name,
                Price = p.Price,
                Price2 = p.Price2,
                Price3 = p.Price3,
                StockQty = v.StockQuantity,
                GroupId = p.GroupId,
                Swatch = p.Swatch,
                Barcode = string.IsNullOrWhiteSpace(v.Barcode) ? p.Barcode : v.Barcode,
                Code = p.Code,
                ImageUrl = p.ImageUrl,
                ImageBytes = p.ImageBytes,
                HasLocalImage = p.HasLocalImage,
                VatRate = p.VatRate,
                FiscalSectionNo = p.FiscalSectionNo,
                IsScaleProduct = p.IsScaleProduct,
                AutoScaleEnabled = p.AutoScaleEnabled,
                VariantId = v.Id,
                Color = v.Color,
                Size = v.Size,
                Unit = p.Unit
            };
        }

        /// <summary>
        /// Returns a copy priced for an alternative barcode, such as a pack. All three price levels
        /// are multiplied by the multiplier and rounded to 2 decimals, so a price of 12.50 with a
        /// multiplier of 6 gives 75.00. A multiplier of zero or less is treated as 1. The
        /// alternative unit replaces the product unit only when it is set.
        /// </summary>
        private static ProductDto CloneWithAlternativeBarcode(ProductDto p, BrilaTro.Models.LocalProductAlternativeBarcode alt)
        {
            if (p == null || alt == null) return p;
            var mul = alt.Multiplier > 0m ? alt.Multiplier : 1m;
            return new ProductDto
            {
                Id = p.Id,
                LocalDbId = p.LocalDbId,
                Name = p.Name,
                Price = Math.Round(p.Price * mul, 2),
                Price2 = Math.Round(p.Price2 * mul, 2),
                Price3 = Math.Round(p.Price3 * mul, 2),
                StockQty = p.StockQty,
                GroupId = p.GroupId,
                Swatch = p.Swatch,
                Barcode = p.Barcode,
                Code = p.Code,
                ImageUrl = p.ImageUrl,
                ImageBytes = p.ImageBytes,
                HasLocalImage = p.HasLocalImage,
                VatRate = p.VatRate,
                SearchNormalizedName = p.SearchNormalizedName,
                FiscalSectionNo = p.FiscalSectionNo,
                IsScaleProduct = p.IsScaleProduct,
                AutoScaleEnabled = p.AutoScaleEnabled,
                VariantId = p.VariantId,
                Color = p.Color,
                Size = p.Size,
                Unit = !string.IsNullOrWhiteSpace(alt.Unit) ? alt.Unit : p.Unit,
                AlternativeBarcode = alt.Barcode,
                Multiplier = mul,
                AltUnit = alt.Unit,
                AlternativeBarcodes = p.AlternativeBarcodes
            };
        }

        /// <summary>
        /// Adds a product and lets the user resolve color/size variants first, after checking the
        /// sell permission. It goes straight to AddProductToCart when variants are not used, when
        /// the product already is a variant, when it has no local id, or when it has no active
        /// variants. A single active variant is picked automatically, and several open a picker
        /// dialog. Cancelling the dialog returns false without adding anything.
        /// </summary>
        private bool TryAddProductConsideringVariants(ProductDto p, bool incrementIfExists = false, bool showMissingVariantsMessage = false, bool skipCartExpansion = false)
        {
            if (p == null) return false;
            if (!DesktopPosPermissions.Allows("DesktopSatis.SatisYap"))
            {
                TortadorMessageBox.Show(this, "Satış Yap için yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!RetailSectorSettings.Features.UsesColorSizeVariants || p.VariantId > 0)
                return AddProductToCart(p, incrementIfExists);

            if (p.LocalDbId <= 0)
                return AddProductToCart(p, incrementIfExists);

            var variants = new BrilaTro.Services.ProductVariantLocalService().GetActiveByProduct(p.LocalDbId);
            if (variants == null || variants.Count == 0)
                return AddProductToCart(p, incrementIfExists);

            if (variants.Count == 1)
                return AddProductToCart(CloneWithVariant(p, variants[0]), incrementIfExists);

            using (var frm = new BrilaTro.Forms.FrmVariantPick(p.Name, variants))
            {
                if (frm.ShowDialog(this) != DialogResult.OK || frm.Selected == null)
                    return false;

                return AddProductToCart(CloneWithVariant(p, frm.Selected), incrementIfExists);
            }
        }

        /// <summary>
        /// Central add path. It checks the block and the shift, resolves the quantity, sends
        /// auto-scale products to the live scale weight, and then either merges into an existing
        /// row or appends a new one. It returns true only when a row was added or changed.
        /// </summary>
        private bool AddProductToCart(ProductDto p, bool incrementIfExists = false, decimal? quantityOverride = null, bool playSuccessSound = true, bool applyGroupSetting = true)
        {
            var perf = System.Diagnostics.Stopwatch.StartNew();
            if (IsSaleOperationsBlocked())
                return false;

            if (!TryPrepareShiftForSale())
                return false;

            bool quantityFromBarcode = false;
            if (!quantityOverride.HasValue)
            {
                // A pending scan quantity is taken only when the caller passed no explicit
                // quantity. quantityFromBarcode records that it came from the barcode box, so the
                // prefix is cleared only after a successful add.
                var qOverride = ConsumePendingScanQuantity();
                if (qOverride.HasValue)
                {
                    quantityOverride = qOverride;
                    quantityFromBarcode = true;
                }
            }

            // TryAddScaleProductFromLiveWeight calls back into this method with the weight as
            // quantityOverride, so the second pass skips this branch.
            if (p != null
                && p.IsScaleProduct
                && p.AutoScaleEnabled
                && !quantityOverride.HasValue)
                return TryAddScaleProductFromLiveWeight(p, playSuccessSound);

            // The quantity defaults to 1. A zero or negative quantity is rejected here, although
            // TryIncrementCartLineForProduct itself accepts negative deltas.
            var delta = quantityOverride ?? 1m;
            if (delta <= 0m)
                return false;

            // With the default applyGroupSetting of true, SaleListGroupSettings.Enabled decides
            // whether to merge, and incrementIfExists is used only when applyGroupSetting is
            // false. When no matching row is found, the code falls through and adds a new row.
            if ((applyGroupSetting ? SaleListGroupSettings.Enabled : incrementIfExists) && TryIncrementCartLineForProduct(p, delta))
            {
                PosUiPerfProfiler.MarkPhaseMs("AddProductToCart.increment", perf.ElapsedMilliseconds);
                if (playSuccessSound)
                    PosScanSound.PlaySuccess();
                if (quantityFromBarcode)
                    ClearBarcodeQuantityPrefixAfterUse();
                return true;
            }

            // Rows.Add returns the new row's index. An index outside the grid aborts the add
            // without touching the totals.
            var idx = gridCart.Rows.Add();
            if (idx < 0 || idx >= gridCart.RowCount)
                return false;

            var row = gridCart.Rows[idx];
            var displayName = RetailSectorFeatures.FormatCartName(p.Name, p.Color, p.Size);
            // A pack sold by alternative barcode gets its unit appended to the name only when the
            // multiplier exceeds 1. For example, name "X", AltUnit "Koli" and multiplier 12 give
            // "X (Koli)".
            if (!string.IsNullOrWhiteSpace(p.AlternativeBarcode) && !string.IsNullOrWhiteSpace(p.AltUnit) && p.Multiplier > 1m)
                displayName = displayName + " (" + p.AltUnit + ")";
            // The price for the active price level is stored twice: as N2 text in the cell and as
            // a decimal in ColPrice.Tag. row.Tag keeps the ProductDto that
            // TryIncrementCartLineForProduct matches on. The line-total placeholder is overwritten
            // by UpdateCartRowLineTotal before the footer refresh.
            var activePrice = PriceForActiveLevel(p);
            FillCartRowCells(row, p, displayName, FormatCartQuantity(delta), activePrice.ToString("N2"), "₺0,00", activePrice.ToString("N2"));
            row.Cells["ColPrice"].Tag = activePrice;
            row.Tag = p;
            UpdateCartRowLineTotal(row);
            RefreshCartFooterTotals();
            gridCart.ClearSelection();
            row.Selected = true;
            if (gridCart.Columns.Contains("ColProduct"))
                gridCart.CurrentCell = row.Cells["ColProduct"];

            PosUiPerfProfiler.MarkPhaseMs("AddProductToCart.newRow", perf.ElapsedMilliseconds);
            if (playSuccessSound)
                PosScanSound.PlaySuccess();
            if (quantityFromBarcode)
                ClearBarcodeQuantityPrefixAfterUse();
            return true;
        }

        /// <summary>
        /// Reads a fresh, stable weight from the scale and adds that many kilograms of the product.
        /// It refuses products whose unit is counted in pieces, and it shows the scale's own error
        /// (trimmed) or a default message when no positive weight is available.
        /// </summary>
        private bool TryAddScaleProductFromLiveWeight(ProductDto p, bool playSuccessSound = true)
        {
            if (p == null)
                return false;

            ScaleService.Instance.EnsureStarted(_appSettings);
            if (!IsScaleProductUnitAllowed(p, out var unitError))
            {
                TortadorMessageBox.Show(this, unitError, "Terazi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!ScaleService.Instance.TryGetFreshStableWeightKg(out var qtyKg, out var error)
                || qtyKg <= 0m)
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(error) ? "Teraziden ağırlık okunamadı." : error.Trim(), "Terazi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // This total is written only to the log and rounds half away from zero. For example,
            // 0.245 kg at 89.90 gives 22.0255, which rounds to 22.03. The cart's own line total
            // comes from UpdateCartRowLineTotal.
            var scaleLineTotal = Math.Round(qtyKg * p.Price, 2, MidpointRounding.AwayFromZero);
            SyncPerfLog.Write("[SCALE-CART]",
                "product=" + p.Name +
                " kg=" + qtyKg.ToString("0.###", CultureInfo.InvariantCulture) +
                " unitPrice=" + p.Price.ToString("0.##", CultureInfo.InvariantCulture) +
                " total=" + scaleLineTotal.ToString("0.##", CultureInfo.InvariantCulture));
            return AddProductToCart(p, false, qtyKg, playSuccessSound, true);
        }

        /// <summary>
        /// Decides whether a scale product's unit allows weighing. The unit is read from the local
        /// product record rather than from p.Unit, and a failed lookup leaves it blank. Blank and
        /// unrecognized units pass. Only piece-type units are rejected, compared without regard to
        /// case, so "adet" fails while "Litre" passes.
        /// </summary>
        private bool IsScaleProductUnitAllowed(ProductDto p, out string errorMessage)
        {
            errorMessage = null;
            string unit = null;
            try
            {
                if (p.LocalDbId > 0)
                    unit = _productLocalService.GetById(p.LocalDbId)?.Unit;
            }
            catch
            {
                // ignore
            }

            unit = (unit ?? string.Empty).Trim();
            if (unit.Length == 0)
                return true;

            if (unit.Equals("Kg", StringComparison.OrdinalIgnoreCase) ||
                unit.Equals("Kilogram", StringComparison.OrdinalIgnoreCase) ||
                unit.Equals("kg.", StringComparison.OrdinalIgnoreCase))
                return true;

            if (unit.Equals("Adet", StringComparison.OrdinalIgnoreCase) ||
                unit.Equals("Ad", StringComparison.OrdinalIgnoreCase) ||
                unit.Equals("Pcs", StringComparison.OrdinalIgnoreCase) ||
                unit.Equals("Piece", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Tartım ürününün birimi Kg olmalıdır.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the first row with the same Id (ignoring case), the same VariantId and the same
        /// alternative barcode (null counts as empty), and adds delta to its quantity. It returns
        /// false when the Id is blank, when delta is zero, or when no row matches, which tells the
        /// caller to add a new row.
        /// </summary>
        private bool TryIncrementCartLineForProduct(ProductDto p, decimal delta = 1m)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Id) || delta == decimal.Zero)
                return false;

            foreach (DataGridViewRow row in gridCart.Rows)
            {
                if (row.IsNewRow) continue;
                if (!(row.Tag is ProductDto other)) continue;
                if (!string.Equals(other.Id, p.Id, StringComparison.OrdinalIgnoreCase)) continue;
                if (other.VariantId != p.VariantId) continue;
                if (!string.Equals(other.AlternativeBarcode ?? string.Empty, p.AlternativeBarcode ?? string.Empty, StringComparison.OrdinalIgnoreCase)) continue;
                var curStr = row.Cells["ColQty"].Value?.ToString();
                // The current quantity is read back from the cell's display text with ParseMoney.
                var newQ = ParseMoney(curStr) + delta;
                // A negative delta that brings the quantity to zero or below removes the row
                // without confirmation and still counts as handled. For example, a quantity of 2
                // with a delta of -2 removes the row.
                if (newQ <= 0m)
                {
                    TryRemoveCartRow(row, requireConfirmation: false);
                    return true;
                }

                row.Cells["ColQty"].Value = FormatCartQuantity(newQ);
                UpdateCartRowLineTotal(row);
                RefreshCartFooterTotals();
                PulseCartQtyCell(row);
                gridCart.ClearSelection();
                row.Selected = true;
                if (gridCart.Columns.Contains("ColQty"))
                    gridCart.CurrentCell = row.Cells["ColQty"];
                return true;
            }

            return false;
        }
        /// <summary>
        /// Whole quantities are written without decimals, so 3 becomes "3". Fractional quantities
        /// get three decimals with the Turkish comma, so 1.25 becomes "1,250".
        /// </summary>
        private static string FormatCartQuantity(decimal qty)
        {
            if (qty == decimal.Truncate(qty))
                return decimal.Truncate(qty).ToString("0", CultureInfo.InvariantCulture);
            return qty.ToString("0.000", CultureInfo.GetCultureInfo("tr-TR"));
        }

        /// <summary>
        /// Removes the current cart row without asking for confirmation. It does nothing while
        /// sales are blocked or when no real row is current.
        /// </summary>
        private void RemoveSelectedCartRow()
        {
            if (IsSaleOperationsBlocked())
                return;

            if (gridCart.CurrentRow == null || gridCart.CurrentRow.IsNewRow)
                return;
            TryRemoveCartRow(gridCart.CurrentRow, requireConfirmation: false);
        }
        /// <summary>
        /// Recomputes every row's line total first and then refreshes the footer once, so the
        /// footer sums the updated ColLine values.
        /// </summary>
        private void RecalcTotals()
        {
            foreach (DataGridViewRow row in gridCart.Rows)
            {
                if (row.IsNewRow) continue;

                UpdateCartRowLineTotal(row);
            }

            RefreshCartFooterTotals();
        }

        /// <summary>
        /// Turns cell text into a decimal. Null, blank and unparseable text all yield 0, and the ₺
        /// sign is stripped first. The keypad parser gets the first attempt. The invariant fallback
        /// accepts group separators, so "1,234.50" yields 1234.50.
        /// </summary>
        private static decimal ParseMoney(object v)
        {
            if (v == null) return 0m;
            var s = v.ToString().Replace("₺", "").Trim();
            if (s.Length == 0) return 0m;
            if (BrilaTro.Controls.CartRowPricePopup.TryParseKeypadAmount(s, out var kp))
                return kp;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                return d;
            return 0m;
        }
        /// <summary>
        /// Builds the hidden dropdown grid for live search and the 200 ms timer that drives the
        /// search. The grid is added to the form itself and brought to front so it can overlay
        /// other controls. The 36 px row height matches the height calculation in
        /// ShowLiveSearchResults.
        /// </summary>
        private void InitLiveSearchGrid()
        {
            _liveSearchTimer = new System.Windows.Forms.Timer { Interval = 200 };
            _liveSearchTimer.Tick += LiveSearchTimer_Tick;

            _liveSearchGrid = new DataGridView
            {
                Visible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersVisible = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                Cursor = Cursors.Hand
            };

            _liveSearchGrid.RowTemplate.Height = 36;
            _liveSearchGrid.DefaultCellStyle.Font = new Font("Segoe UI", 11F);
            _liveSearchGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(230, 240, 255);
            _liveSearchGrid.DefaultCellStyle.SelectionForeColor = Color.Black;

            _liveSearchGrid.Columns.Clear();
            var colName = new DataGridViewTextBoxColumn
            {
                Name = "ColName",
                HeaderText = "Ürün Adı",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 160
            };
            var colPrice = new DataGridViewTextBoxColumn
            {
                Name = "ColPrice",
                HeaderText = "Fiyat / Stok",
                Width = 180,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
            colPrice.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            _liveSearchGrid.Columns.Add(colName);
            _liveSearchGrid.Columns.Add(colPrice);
            _liveSearchGrid.CellClick += LiveSearchGrid_CellClick;
            _liveSearchGrid.CellDoubleClick += LiveSearchGrid_CellDoubleClick;
            _liveSearchGrid.KeyDown += LiveSearchGrid_KeyDown;

            Controls.Add(_liveSearchGrid);
            _liveSearchGrid.BringToFront();
        }
        private void TxtBarcode_TextChanged(object sender, EventArgs e)
        {
            // One change is skipped when _ignoreNextBarcodeTextChange is set, and the flag is
            // cleared so only that single change is skipped.
            if (_ignoreNextBarcodeTextChange)
            {
                _ignoreNextBarcodeTextChange = false;
                return;
            }
            var text = txtBarcode?.Text ?? string.Empty;
            // The pending quantity is synced on every accepted change, even before the timer
            // exists.
            SyncPendingQuantityFromBarcodeText(text);
            if (_liveSearchTimer == null) return;

            // Every keystroke stops the timer and restarts it, so a search runs only after 200 ms
            // without typing. Empty text or a quantity prefix alone hides the dropdown instead.
            _liveSearchTimer.Stop();
            if (string.IsNullOrWhiteSpace(text) || PosQuantityPrefix.IsPrefixOnly(text))
            {
                HideLiveSearch();
                return;
            }
            _liveSearchTimer.Start();
        }

        /// <summary>
        /// Runs the delayed search. Any quantity prefix is removed so only the remaining text is
        /// searched, and a prefix with nothing after it hides the dropdown.
        /// </summary>
        private void LiveSearchTimer_Tick(object sender, EventArgs e)
        {
            _liveSearchTimer.Stop();
            var raw = txtBarcode?.Text ?? string.Empty;
            var text = raw;
            if (PosQuantityPrefix.TrySplit(text, out _, out var rest))
            {
                if (rest.Length == 0)
                {
                    HideLiveSearch();
                    return;
                }
                text = rest;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                HideLiveSearch();
                return;
            }

            // A repeat of the last searched text is skipped only while the dropdown is still
            // visible, so a hidden dropdown can be filled again for the same text.
            if (text == _lastSearchText && _liveSearchGrid != null && _liveSearchGrid.Visible)
                return;
            _lastSearchText = text;

            // İptal edilebilir aramayı başlat
            _liveSearchCts?.Cancel();
            _liveSearchCts = new CancellationTokenSource();
            var ct = _liveSearchCts.Token;

            // Filtering runs on the thread pool, keeps matches ranked by TurkishSearchHelper and
            // then by name, and takes at most 15. Any exception discards the search silently.
            Task.Run(() =>
            {
                try
                {
                    var query = text.Trim();
                    var results = _products
                        .Where(p => TurkishSearchHelper.MatchesProduct(
                            p.Name, p.Barcode, p.Code, p.AlternativeBarcodes, query))
                        .OrderBy(p => TurkishSearchHelper.GetMatchRank(
                            p.Name, p.Barcode, p.Code, p.AlternativeBarcodes, query))
                        .ThenBy(p => p.Name)
                        .Take(15)
                        .ToList();

                    if (ct.IsCancellationRequested) return;

                    // Invoke moves the results back to the UI thread. Both checks there stop stale
                    // results from replacing those of a newer search.
                    Invoke(new Action(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        if ((txtBarcode?.Text ?? string.Empty) != raw) return; // metin değiştiyse gösterme
                        ShowLiveSearchResults(results);
                    }));
                }
                catch { }
            });
        }
        /// <summary>
        /// Fills the dropdown with name and price/stock rows, each tagged with its ProductDto, and
        /// positions it just below the barcode box in form coordinates, clamped at 0. An empty
        /// result set hides the dropdown instead.
        /// </summary>
        private void ShowLiveSearchResults(List<ProductDto> results)
        {
            if (results == null || results.Count == 0)
            {
                HideLiveSearch();
                return;
            }

            _liveSearchGrid.Rows.Clear();
            foreach (var p in results)
            {
                var idx = _liveSearchGrid.Rows.Add();
                var row = _liveSearchGrid.Rows[idx];
                row.Cells["ColName"].Value = p.Name;
                var priceInfo = p.Price.ToString("N2") + " ₺ | Stok: " + p.StockQty.ToString("0.##");
                row.Cells["ColPrice"].Value = priceInfo;
                row.Tag = p;
            }

            if (txtBarcode != null && txtBarcode.IsHandleCreated)
            {
                var loc = txtBarcode.PointToScreen(new Point(0, txtBarcode.Height + 2));
                var locClient = this.PointToClient(loc);
                if (locClient.Y < 0) locClient.Y = 0;
                if (locClient.X < 0) locClient.X = 0;
                _liveSearchGrid.Location = locClient;

                // The width stretches to the search button's right edge when that button is
                // visible, with a minimum of 430. It is then cut to keep a 10 px margin from the
                // form's right edge, but it is never narrower than the barcode box.
                var w = txtBarcode.Width;
                if (btnBarcodeSearch != null && btnBarcodeSearch.Visible)
                    w = btnBarcodeSearch.Right - txtBarcode.Left;

                if (w < 430) w = 430;
                if (locClient.X + w > this.ClientSize.Width - 10)
                    w = this.ClientSize.Width - 10 - locClient.X;
                _liveSearchGrid.Width = Math.Max(w, txtBarcode.Width);
            }

            // The height is 36 px per row plus 2, capped at 280. For example, 3 results give 110
            // px, and from 8 results on the height stays at 280.
            _liveSearchGrid.Height = Math.Min(results.Count * 36 + 2, 280);

            _liveSearchGrid.BringToFront();
            _liveSearchGrid.Visible = true;
            _liveSearchGrid.ClearSelection();
        }

        /// <summary>
        /// Only hides the dropdown. The rows stay in place until the next ShowLiveSearchResults
        /// clears them.
        /// </summary>
        private void HideLiveSearch()
        {
            if (_liveSearchGrid != null)
                _liveSearchGrid.Visible = false;
        }

        /// <summary>
        /// A click on the header row (index -1) is ignored. A data row hands its tagged ProductDto
        /// to AddLiveSearchProductToCart.
        /// </summary>
        private void LiveSearchGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            var p = _liveSearchGrid.Rows[e.RowIndex]?.Tag as ProductDto;
            if (p != null)
                AddLiveSearchProductToCart(p);
        }

        /// <summary>
        /// A double click follows the same path as a single click, handing the row's ProductDto to
        /// AddLiveSearchProductToCart.
        /// </summary>
        private void LiveSearchGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            var p = _liveSearchGrid.Rows[e.RowIndex]?.Tag as ProductDto;
            if (p != null)
                AddLiveSearchProductToCart(p);
        }
    }
}
