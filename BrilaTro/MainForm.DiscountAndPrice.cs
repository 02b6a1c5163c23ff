/*
 * Builds the sale screen's search row, its three price-level buttons and four quick-action
 * buttons, then routes those buttons and the pos menu popup to handlers that check sales and
 * permissions first. InitializeDiscountButtons creates the buttons, takes the header buttons out
 * of tableLayoutRightQuick, rebuilds tableLayoutBarcode, styles gridCart and wires the click
 * handlers. Each sale handler first calls IsSaleOperationsBlocked and then a DesktopPosPermissions
 * rule, and only then opens FrmIadeIslemi or FrmFiyatDegistir or changes the input mode. Results
 * from those dialogs update the shared _products list, the visible product cards and any matching
 * gridCart rows. The price-change path then starts a product sync in the background.
 */
using DevExpress.XtraEditors;
using BrilaTro.Services;
using BrilaTro.Controls;
using BrilaTro.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.Controls;
using BrilaTro.Models;
using System.Drawing;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Reads tableLayoutRightQuick, tableLayoutBarcode, txtBarcode, btnBarcodeSearch and
        /// gridCart directly, so those controls must already exist when it runs. Each call creates
        /// new button instances and attaches another pair of focus handlers to txtBarcode.
        /// </summary>
        private void InitializeDiscountButtons()
        {
            // These buttons are not added to any layout in this method. They are still needed: the
            // pos menu popup passes them as senders, and their click handlers are attached below.
            btnIade = new SimpleButton();
            btnGlobalDiscount = new SimpleButton();
            btnPriceView = new SimpleButton();
            btnChangePrice = new SimpleButton();

            // SuspendLayout batches the removals and changes below, so the panel lays out once, at
            // the ResumeLayout and PerformLayout pair at the end.
            tableLayoutRightQuick.SuspendLayout();

            // Removing a control that is not in the collection leaves the collection unchanged, so
            // the just-created buttons pass through these calls harmlessly.
            tableLayoutRightQuick.Controls.Remove(btnActionCustomer);
            tableLayoutRightQuick.Controls.Remove(btnRightQuickDayEnd);
            tableLayoutRightQuick.Controls.Remove(btnActionHold);
            tableLayoutRightQuick.Controls.Remove(btnActionCustomerCollection);
            tableLayoutRightQuick.Controls.Remove(btnIade);
            tableLayoutRightQuick.Controls.Remove(btnGlobalDiscount);
            tableLayoutRightQuick.Controls.Remove(btnPriceView);
            tableLayoutRightQuick.Controls.Remove(btnChangePrice);

            // The customer panel is both detached and hidden. The null check covers the case where
            // the panel does not exist.
            if (panelSelectedCustomer != null && tableLayoutRightQuick.Controls.Contains(panelSelectedCustomer))
            {
                tableLayoutRightQuick.Controls.Remove(panelSelectedCustomer);
                panelSelectedCustomer.Visible = false;
            }

            PlaceHeaderActionButtons();
            EnsureHeaderCustomerBadge();

            // Three percent columns (33.33 + 33.33 + 33.34 = 100) give one column to each
            // price-level button. Row 0 takes the remaining height, and row 1 is a fixed 45-pixel
            // strip for those buttons.
            tableLayoutBarcode.ColumnCount = 3;
            tableLayoutBarcode.ColumnStyles.Clear();
            tableLayoutBarcode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tableLayoutBarcode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tableLayoutBarcode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));

            tableLayoutBarcode.RowCount = 2;
            tableLayoutBarcode.RowStyles.Clear();
            tableLayoutBarcode.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tableLayoutBarcode.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));

            // The search row has two columns. Column 0 stretches, and column 1 has the fixed width
            // ProductCardMinWidth for the search button.
            var panelSearch = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            panelSearch.ColumnCount = 2;
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ProductCardMinWidth));
            panelSearch.RowCount = 1;
            panelSearch.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // txtBarcode leaves the barcode table here so that it can sit inside searchContainer
            // instead. A WinForms control can have only one parent.
            tableLayoutBarcode.Controls.Remove(txtBarcode);

            var searchContainer = new PremiumSearchContainer
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 4)
            };

            // With no border and a white background, the editor blends into searchContainer.
            // Anchor None stops it from stretching along with the container's edges.
            txtBarcode.BorderStyle = BorderStyles.NoBorder;
            txtBarcode.BackColor = Color.White;
            txtBarcode.Properties.Appearance.BackColor = Color.White;
            txtBarcode.Properties.Appearance.Font = new Font("Segoe UI", 15F);
            txtBarcode.Anchor = AnchorStyles.None;
            searchContainer.Controls.Add(txtBarcode);
            _barcodeSearchContainer = searchContainer;

            // The hint label is created only when none exists or the existing one is disposed. A
            // live label is reused and moved into the new container below.
            if ((_lblScanQtyHint == null || _lblScanQtyHint.IsDisposed))
            {
                _lblScanQtyHint = new Label
                {
                    AutoSize = false,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(21, 128, 61),
                    Font = new Font("Segoe UI Semibold", 8.5f),
                    TextAlign = ContentAlignment.MiddleRight,
                    Visible = false,
                    Text = string.Empty
                };
            }

            // The label is added only when its parent differs. BringToFront then places it above
            // txtBarcode, which was added to the container first.
            if (_lblScanQtyHint != null && !_lblScanQtyHint.IsDisposed && _lblScanQtyHint.Parent != searchContainer)
                searchContainer.Controls.Add(_lblScanQtyHint);

            // The null-forgiving operator holds because the block above always leaves a live label
            // here.
            _lblScanQtyHint!.BringToFront();

            // LayoutScanQtyHint repositions the hint on every resize of the container, and it is
            // also called once now for the starting size.
            searchContainer.Resize += (s, e) => LayoutScanQtyHint();
            LayoutScanQtyHint();

            // IsFocused mirrors the editor's focus, and Invalidate forces a repaint so the
            // container redraws for the new focus state.
            txtBarcode.GotFocus += (s, e) =>
            {
                searchContainer.IsFocused = true;
                searchContainer.Invalidate();
            };
            txtBarcode.LostFocus += (s, e) =>
            {
                searchContainer.IsFocused = false;
                searchContainer.Invalidate();
            };

            panelSearch.Controls.Add(searchContainer, 0, 0);

            // The designer's btnBarcodeSearch is hidden but kept. The new btnSearch forwards its
            // clicks with PerformClick, so all searches still go through btnBarcodeSearch's own
            // Click handlers.
            btnBarcodeSearch.Visible = false;

            var btnSearch = new PremiumSearchButton
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 0, 0, 4)
            };

            btnSearch.Click += (s, e) => btnBarcodeSearch.PerformClick();

            panelSearch.Controls.Add(btnSearch, 1, 0);
            tableLayoutBarcode.Controls.Add(panelSearch, 0, 0);
            // The span puts the search row across all three columns of row 0.
            tableLayoutBarcode.SetColumnSpan(panelSearch, 3);

            // Satır 1: fiyat düğmeleri; fiyat seçimi ApplySalePriceLevel ile uygulanır.
            var btnP1 = new PremiumPriceButton { Dock = DockStyle.Fill, Title = "FİYAT 1", IsActive = true, Margin = new Padding(0, 4, 4, 0) };
            // The margins are 4 on the inner edges and 0 on the outer edges, which keeps the gaps
            // between the three buttons even.
            var btnP2 = new PremiumPriceButton { Dock = DockStyle.Fill, Title = "FİYAT 2", IsActive = false, Margin = new Padding(4, 4, 4, 0) };
            var btnP3 = new PremiumPriceButton { Dock = DockStyle.Fill, Title = "FİYAT 3", IsActive = false, Margin = new Padding(4, 4, 0, 0) };

            btnP1.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnP2.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnP3.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

            // Each button makes itself the only active one and repaints all three so that the old
            // highlight clears, then passes its level number. FİYAT 1 starts active in its
            // initializer, but ApplySalePriceLevel is not called here, so the current level stays
            // unchanged until a click.
            btnP1.Click += (s, e) => {
                btnP1.IsActive = true; btnP2.IsActive = false; btnP3.IsActive = false;
                btnP1.Invalidate(); btnP2.Invalidate(); btnP3.Invalidate();
                ApplySalePriceLevel(1);
            };

            btnP2.Click += (s, e) => {
                btnP1.IsActive = false; btnP2.IsActive = true; btnP3.IsActive = false;
                btnP1.Invalidate(); btnP2.Invalidate(); btnP3.Invalidate();
                ApplySalePriceLevel(2);
            };

            btnP3.Click += (s, e) => {
                btnP1.IsActive = false; btnP2.IsActive = false; btnP3.IsActive = true;
                btnP1.Invalidate(); btnP2.Invalidate(); btnP3.Invalidate();
                ApplySalePriceLevel(3);
            };

            // The three price buttons fill row 1, one per column, from 0 to 2.
            tableLayoutBarcode.Controls.Add(btnP1, 0, 1);
            tableLayoutBarcode.Controls.Add(btnP2, 1, 1);
            tableLayoutBarcode.Controls.Add(btnP3, 2, 1);

            // EnableHeadersVisualStyles must be false; otherwise visual styles override the header
            // BackColor and ForeColor set below.
            gridCart.EnableHeadersVisualStyles = false;
            gridCart.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            gridCart.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 246, 248);
            gridCart.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(50, 50, 50);
            gridCart.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            gridCart.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            gridCart.ColumnHeadersHeight = 45;
            gridCart.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            gridCart.GridColor = Color.FromArgb(235, 235, 235);

            // Indexing Columns by a name that does not exist returns null, so setting HeaderText
            // on it throws. The empty catch then also skips every rename after the failing one.
            try
            {
                gridCart.Columns["ColProduct"].HeaderText = "Ürün";
                gridCart.Columns["ColPrice"].HeaderText = "Fiyat";
                gridCart.Columns["ColQty"].HeaderText = "Miktar";
                gridCart.Columns["ColDisc"].HeaderText = "İndirim";
                gridCart.Columns["ColLine"].HeaderText = "Tutar (₺)";
            }
            catch { }

            // btnIade and btnGlobalDiscount share one colour. Each pair of buttons uses a right
            // margin of 6 on one button and 0 on the other.
            ApplyTouchColoredFlat(btnIade, Color.FromArgb(0, 150, 136), Color.White);
            btnIade.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Regular);
            btnIade.Appearance.Options.UseFont = true;
            btnIade.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            btnIade.Appearance.Options.UseTextOptions = true;
            btnIade.Dock = DockStyle.Fill;
            btnIade.Margin = new Padding(0, 4, 6, 0);
            btnIade.Text = "İade";
            // The pos menu popup calls these same handlers directly, so a menu choice and a button
            // click run the same block and permission checks.
            btnIade.Click += btnIade_Click;

            ApplyTouchColoredFlat(btnGlobalDiscount, Color.FromArgb(0, 150, 136), Color.White);
            btnGlobalDiscount.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Regular);
            btnGlobalDiscount.Appearance.Options.UseFont = true;
            btnGlobalDiscount.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            btnGlobalDiscount.Appearance.Options.UseTextOptions = true;
            btnGlobalDiscount.Dock = DockStyle.Fill;
            btnGlobalDiscount.Margin = new Padding(0, 4, 0, 0);
            btnGlobalDiscount.Text = ("Genel İndirim");
            btnGlobalDiscount.Click += btnGlobalDiscount_Click;

            ApplyTouchColoredFlat(btnPriceView, Color.FromArgb(41, 128, 185), Color.White);
            btnPriceView.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Regular);
            btnPriceView.Appearance.Options.UseFont = true;
            btnPriceView.Dock = DockStyle.Fill;
            btnPriceView.Margin = new Padding(0, 4, 6, 0);
            btnPriceView.Text = ("Fiyat Gör");
            btnPriceView.Click += btnPriceView_Click;

            ApplyTouchColoredFlat(btnChangePrice, Color.FromArgb(239, 108, 0), Color.White);
            btnChangePrice.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Regular);
            btnChangePrice.Appearance.Options.UseFont = true;
            btnChangePrice.Dock = DockStyle.Fill;
            btnChangePrice.Margin = new Padding(0, 4, 0, 0);
            btnChangePrice.Text = ("Fiyat Değiştir");
            btnChangePrice.Click += btnChangePrice_Click;

            // ResumeLayout(false) skips an immediate layout, and PerformLayout then forces a
            // single pass after all the changes.
            tableLayoutRightQuick.ResumeLayout(false);
            tableLayoutRightQuick.PerformLayout();
        }

        /// <summary>
        /// Maps each key returned by the popup to a click handler and passes the matching button as
        /// the sender, as a real click would. An unrecognised key does nothing, and no key maps to
        /// btnPriceView.
        /// </summary>
        private void btnPosMenu_Click(object? sender, EventArgs e)
        {
            var popup = new Controls.PosActionMenuPopup(actionKey =>
            {
                switch (actionKey)
                {
                    case "customer":
                        btnActionCustomer_Click(btnActionCustomer, EventArgs.Empty);
                        break;
                    case "reports":
                        btnReports_Click(btnRightQuickDayEnd, EventArgs.Empty);
                        break;
                    case "definitions":
                        btnActionHold_Click(btnActionHold, EventArgs.Empty);
                        break;
                    case "collection":
                        btnActionCustomerCollection_Click(btnActionCustomerCollection, EventArgs.Empty);
                        break;
                    case "refund":
                        btnIade_Click(btnIade, EventArgs.Empty);
                        break;
                    case "discount":
                        btnGlobalDiscount_Click(btnGlobalDiscount, EventArgs.Empty);
                        break;
                    case "changeprice":
                        btnChangePrice_Click(btnChangePrice, EventArgs.Empty);
                        break;
                }
            });
            // When tableLayoutRightQuick is null, the popup is anchored to btnPosMenu instead.
            popup.ShowNear(tableLayoutRightQuick ?? btnPosMenu as Control, this);
        }

        /// <summary>
        /// Recurses through every descendant, so a click on any nested label or panel opens the
        /// customer action. Removing the handler before adding it leaves exactly one subscription
        /// per control, even after repeated calls.
        /// </summary>
        private void HookCustomerPanelClick(Control? root)
        {
            if (root == null)
                return;

            root.Click -= CustomerPanel_Click;
            root.Click += CustomerPanel_Click;
            root.Cursor = Cursors.Hand;

            foreach (Control child in root.Controls)
                HookCustomerPanelClick(child);
        }

        private void CustomerPanel_Click(object? sender, EventArgs e)
        {
            this.btnActionCustomer_Click(this.btnActionCustomer, EventArgs.Empty);
        }

        /// <summary>
        /// Each wrapper asks DesktopPosPermissions. Quantity and price changes use dedicated
        /// methods instead of key strings.
        /// </summary>
        private bool CurrentUserHasIndirimYapPermission()
        {
            return DesktopPosPermissions.Allows("DesktopSatis.GenelIndirim");
        }

        private bool CurrentUserHasFiyatDegistirPermission()
        {
            return DesktopPosPermissions.Allows("DesktopSatis.FiyatDegistir");
        }

        private bool CurrentUserHasCartQuantityPermission()
        {
            return DesktopPosPermissions.AllowsCartQuantityChange();
        }

        private bool CurrentUserHasCartPricePermission()
        {
            return DesktopPosPermissions.AllowsCartPriceChange();
        }

        private bool CurrentUserHasIadeYapPermission()
        {
            return DesktopPosPermissions.Allows("DesktopSatis.Iade");
        }

        /// <summary>
        /// The blocked-sale check runs first, so while sales are blocked no permission warning is
        /// shown.
        /// </summary>
        private void btnIade_Click(object sender, EventArgs e)
        {
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasIadeYapPermission())
            {
                TortadorMessageBox.Show(
                    this,
                    "Bu işlem için iade yetkiniz bulunmuyor.",
                    "Yetki Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            OpenIadePanel();
        }

        /// <summary>
        /// Resolves the operator's local name and optional cloud id, and opens FrmIadeIslemi
        /// modally with a callback for stock increases. After the dialog closes, it sends pending
        /// sales and returns focus to the barcode input.
        /// </summary>
        private void OpenIadePanel()
        {
            var op = FindCurrentOperatorRecord();
            // Falls back to CurrentUserDisplayName when there is no record or its DisplayName is
            // blank, and a null fallback becomes an empty string. For example, a DisplayName of "
            // Kasa 1 " becomes "Kasa 1".
            var operatorLocal = op != null && !string.IsNullOrWhiteSpace(op.DisplayName)
                ? op.DisplayName.Trim()
                : (CurrentUserDisplayName ?? string.Empty).Trim();
            // Unlike the local name, the cloud id stays null rather than empty when it is missing.
            var operatorCloud = op != null && !string.IsNullOrWhiteSpace(op.CloudPersonelId)
                ? op.CloudPersonelId!.Trim()
                : null;

            using (var iadeForm = new BrilaTro.Forms.FrmIadeIslemi(stockIncreases =>
            {
                if (stockIncreases == null) return;

                foreach (var (localDbId, deltaQty) in stockIncreases)
                {
                    // A null list is ignored, and entries with a non-positive id or quantity are
                    // skipped. For example, (42, 2) raises product 42's StockQty by 2 and
                    // refreshes its card, while (0, 3) and (42, -1) are dropped.
                    if (localDbId <= 0 || deltaQty <= 0m) continue;

                    // Local öncelikli: kart listesini bellekte hemen güncelle.
                    ProductDto? prod = _products.FirstOrDefault(x => x.LocalDbId == localDbId);
                    // Only the first product in _products with this LocalDbId changes. An id that
                    // is not in the in-memory list is not updated here.
                    if (prod != null)
                    {
                        prod.StockQty += deltaQty;
                        UpdateVisibleProductCardFields(prod);
                    }
                }
            }, operatorLocal, operatorCloud))
            {
                // ShowDialog blocks until the form closes. The sync call therefore runs after the
                // form closes but before the using block disposes it.
                iadeForm.ShowDialog(this);

                // İade alma ekranı kapandığında bekleyen satışları hemen gönder
                SyncPendingSalesImmediately();
            }

            ScheduleFocusBarcodeInput();
        }

        private void btnGlobalDiscount_Click(object sender, EventArgs e)
        {
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasIndirimYapPermission())
            {
                TortadorMessageBox.Show(
                    this,
                    "Bu işlem için indirim yapma yetkiniz bulunmuyor.",
                    "Yetki Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            SetInputMode(InputMode.GlobalDiscount);
        }

        private void btnPriceView_Click(object sender, EventArgs e)
        {
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasPriceViewPermission())
            {
                TortadorMessageBox.Show(
                    this,
                    "Fiyat görüntüleme için yetkiniz bulunmamaktadır.",
                    "Yetki Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            OpenPricePanel(BrilaTro.Forms.FrmFiyatDegistir.PanelMode.View);
        }

        private void btnChangePrice_Click(object sender, EventArgs e)
        {
            if (IsSaleOperationsBlocked()) return;
            if (!CurrentUserHasFiyatDegistirPermission())
            {
                TortadorMessageBox.Show(
                    this,
                    "Bu işlem için fiyat değiştirme yetkiniz bulunmuyor.",
                    "Yetki Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            OpenPricePanel(BrilaTro.Forms.FrmFiyatDegistir.PanelMode.Change);
        }

        /// <summary>
        /// The dialog is pre-filled with the barcode of the selected cart row, if there is one. In
        /// View mode it gets a callback that adds the chosen product to the cart. In Change mode
        /// the callback stays null, and only an OK result with a SelectedProduct changes the price.
        /// </summary>
        private void OpenPricePanel(BrilaTro.Forms.FrmFiyatDegistir.PanelMode mode)
        {
            string? currentBarcode = null;
            // The new-row placeholder, and rows whose Tag is not a ProductDto, leave
            // currentBarcode null.
            if (gridCart != null && gridCart.CurrentRow != null && !gridCart.CurrentRow.IsNewRow)
            {
                var product = gridCart.CurrentRow.Tag as ProductDto;
                if (product != null)
                {
                    currentBarcode = product.Barcode;
                }
            }

            Action<BrilaTro.Models.LocalProduct>? selectProductAction = null;
            if (mode == BrilaTro.Forms.FrmFiyatDegistir.PanelMode.View)
            {
                // Products picked from the price panel are added with skipCartExpansion set to
                // true.
                selectProductAction = local =>
                {
                    var dto = MapLocalProductToCartDto(local);
                    if (dto != null)
                    {
                        TryAddProductConsideringVariants(dto, skipCartExpansion: true);
                    }
                };
            }

            using (var form = new BrilaTro.Forms.FrmFiyatDegistir(mode, isEmbedded: false, currentBarcode, selectProductAction))
            {
                // Cancelling, or OK in View mode, changes nothing after the dialog closes.
                if (form.ShowDialog(this) == DialogResult.OK && mode == BrilaTro.Forms.FrmFiyatDegistir.PanelMode.Change)
                {
                    if (form.SelectedProduct != null)
                    {
                        ApplySalePriceUpdateFromPanel(form.SelectedProduct, form.NewPrice);
                    }
                }
            }
            ScheduleFocusBarcodeInput();
        }

        /// <summary>
        /// Looks for an existing DTO first: by LocalDbId when the local id is positive, then by
        /// cloud id, ignoring case. A known product therefore returns the shared instance from
        /// _products. A new ProductDto is built only when neither lookup matches.
        /// </summary>
        private ProductDto? MapLocalProductToCartDto(LocalProduct? p)
        {
            if (p == null)
                return null;

            if (p.Id > 0)
            {
                var byLocalId = _products.FirstOrDefault(x => x.LocalDbId == p.Id);
                if (byLocalId != null)
                    return byLocalId;
            }

            string cloudId = p.GetUiProductId();
            if (!string.IsNullOrWhiteSpace(cloudId))
            {
                var byCloud = _products.FirstOrDefault(x =>
                    string.Equals(x.Id, cloudId, StringComparison.OrdinalIgnoreCase));
                if (byCloud != null)
                    return byCloud;
            }

            // These defaults are used when the group lookup throws or finds no group: "all" and no
            // fiscal section. The exception is swallowed so that the product still maps.
            string groupId = "all";
            int? fiscalSectionNo = null;
            try
            {
                var groups = _productGroupLocalService.GetAllGroups();
                var gr = groups?.FirstOrDefault(x => x.Id == p.ProductGroupId);
                if (gr != null)
                {
                    groupId = gr.GetUiGroupId();
                    fiscalSectionNo = gr.FiscalSectionNo;
                }
            }
            catch { /* grup yoksa "all" */ }

            // A blank Name becomes "-" and a blank Unit becomes "Adet"; otherwise both are
            // trimmed. A null Barcode, Code or ImageUrl becomes an empty string. HasLocalImage is
            // true only for a non-empty ImageBlob.
            return new ProductDto
            {
                Id = cloudId,
                LocalDbId = p.Id,
                Name = string.IsNullOrWhiteSpace(p.Name) ? "-" : p.Name.Trim(),
                Price = p.Price,
                Price2 = p.Price2,
                Price3 = p.Price3,
                StockQty = p.StockQuantity,
                GroupId = groupId,
                Barcode = p.Barcode ?? string.Empty,
                Code = p.Code ?? string.Empty,
                Swatch = SwatchFromProductKey(cloudId),
                ImageUrl = p.ImageUrl ?? string.Empty,
                ImageBytes = p.ImageBlob,
                HasLocalImage = p.ImageBlob != null && p.ImageBlob.Length > 0,
                VatRate = p.VatRate,
                FiscalSectionNo = fiscalSectionNo,
                IsScaleProduct = p.IsScaleProduct,
                AutoScaleEnabled = p.AutoScaleEnabled,
                Unit = string.IsNullOrWhiteSpace(p.Unit) ? "Adet" : p.Unit.Trim(),
            };
        }

        /// <summary>
        /// Follows the same unit rule as the mapping above. The ! holds because IsNullOrWhiteSpace
        /// returned false, so both product and Unit are non-null.
        /// </summary>
        private static string FormatCartUnit(ProductDto? product)
        {
            return string.IsNullOrWhiteSpace(product?.Unit) ? "Adet" : product!.Unit.Trim();
        }

        /// <summary>
        /// Stores the new price first and stops with an error box if that fails, so nothing in
        /// memory changes unless the store call succeeds. Then it updates the LocalProduct, the
        /// cached DTO and its card, every matching cart row and the footer totals. Last, it starts
        /// a product sync in the background.
        /// </summary>
        private void ApplySalePriceUpdateFromPanel(LocalProduct local, decimal newPrice)
        {
            if (local == null || local.Id <= 0)
                return;

            if (!_productLocalService.TryUpdateProductForCloudSync(local.Id, newPrice))
            {
                TortadorMessageBox.Show(this, "Fiyat güncellenemedi.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            local.Price = newPrice;

            var dto = _products.FirstOrDefault(x => x.LocalDbId == local.Id);
            if (dto != null)
            {
                dto.Price = newPrice;
                UpdateVisibleProductCardFields(dto);
            }

            if (gridCart != null)
            {
                foreach (DataGridViewRow r in gridCart.Rows)
                {
                    if (r.IsNewRow) continue;
                    if (r.Tag is not ProductDto p) continue;
                    // A row matches by LocalDbId, or by cloud id, ignoring case, when
                    // local.CloudId is set. A blank CloudId therefore cannot match rows whose Id
                    // is also empty.
                    bool isThisProduct = p.LocalDbId == local.Id
                        || (!string.IsNullOrWhiteSpace(local.CloudId) && string.Equals(p.Id, local.CloudId, StringComparison.OrdinalIgnoreCase));
                    if (!isThisProduct) continue;

                    p.Price = newPrice;
                    // Formats with N2 and the invariant culture before NormalizeCartMoneyDisplay;
                    // for example, 1234.5 becomes "1,234.50". The raw decimal goes in the cell's
                    // Tag, and ToolTipText is set to "MANUAL".
                    r.Cells["ColPrice"].Value = NormalizeCartMoneyDisplay(newPrice.ToString("N2", CultureInfo.InvariantCulture));
                    r.Cells["ColPrice"].Tag = newPrice;
                    r.Cells["ColPrice"].ToolTipText = "MANUAL";
                    // Each changed row's line total is recomputed here, and the footer totals are
                    // refreshed once after the loop, not once per row.
                    UpdateCartRowLineTotal(r);
                }
                RefreshCartFooterTotals();
            }

            // The sync runs on a thread-pool task that is not awaited, and any exception is
            // discarded, so a failed sync never reaches the UI.
            _ = Task.Run(async () =>
            {
                try { await new ProductOutboundSyncService(_appSettings).SyncPendingProductsAsync().ConfigureAwait(false); }
                catch { /* ignore */ }
            });
        }
    }
}
