/*
 * Decides whether the current operator may perform sale actions, keeps the sale controls enabled
 * or disabled to match the lock state, and builds the right-hand numpad with its quantity and
 * discount entry strip above the keys. Each permission check asks DesktopPosPermissions for one
 * fixed key. The lock state combines firm suspension, the _saleOperationsLocked flag, an
 * in-progress yazarkasa connect, and two counters that Enter/Leave pairs raise and lower; every
 * counter change repaints the controls through ApplySaleOperationLockChrome. Numpad keys go
 * through KeyPress_Click and NumpadEnterClicked, which ignore input while sales are blocked and
 * otherwise act on _currentInputMode. Product panel refresh requests share one 60 ms timer, so a
 * burst of requests ends in a single ApplyGroupFilterCore call that carries the newest request
 * version.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.Utils;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraEditors.Repository;
using BrilaTro.Services;
using System.ComponentModel;
using System.Threading;
using System.Runtime.InteropServices;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Debounces product panel refreshes. Every call bumps the shared request version and
        /// restarts one timer, so only the last call in a burst leads to work. For example, three
        /// calls 20 ms apart set the version to 1, 2 and 3, and 60 ms after the third the tick runs
        /// ApplyGroupFilterCore once with version 3.
        /// </summary>
        private void RequestApplyGroupFilter([System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = null)
        {
            // Without a window handle the WinForms timer could not be relied on to tick, and on a
            // disposed form it must not, so the request is dropped without bumping the version.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // Interlocked keeps the counter consistent even if a request arrives off the UI
            // thread; ApplyGroupFilterCore receives this number and can compare it with the latest
            // one.
            int requestVersion = System.Threading.Interlocked.Increment(ref _productPanelRequestVersion);
            // Only the most recent caller is kept. When calls overlap, the tick reports the last
            // caller, not the first, and null becomes an empty string so the tick can test Length.
            _pendingProductRenderCaller = caller ?? string.Empty;
            BrilaTro.Services.FastSalePanelRenderLog.Write(
                "RequestApplyGroupFilter",
                BuildFastSaleRenderState("queued", $"version={requestVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)} caller={_pendingProductRenderCaller}"));
            // The timer and its handler are created once and reused, so only one Tick handler is
            // ever attached.
            if (_applyGroupFilterTimer == null)
            {
                _applyGroupFilterTimer = new System.Windows.Forms.Timer
                {
                    Interval = 60
                };
                _applyGroupFilterTimer.Tick += (_, __) =>
                {
                    // Stopping first makes this a one-shot tick per burst; the timer only runs
                    // again when another request restarts it.
                    _applyGroupFilterTimer.Stop();
                    if (!IsDisposed)
                    {
                        // Reads the newest version at tick time rather than the one captured when
                        // the request was queued, so requests that arrive after this one are
                        // folded into the same render.
                        int current = System.Threading.Volatile.Read(ref _productPanelRequestVersion);
                        // With no caller name, the method's own name is reported instead, and
                        // ".Timer" is added so log lines show that the render came from the
                        // debounce path.
                        string effectiveCaller = (_pendingProductRenderCaller.Length == 0
                            ? nameof(RequestApplyGroupFilter)
                            : _pendingProductRenderCaller) + ".Timer";
                        ApplyGroupFilterCore(current, effectiveCaller);
                    }
                };
            }

            // Stop followed by Start resets the 60 ms countdown on every request. This restart is
            // what merges rapid requests into one.
            _applyGroupFilterTimer.Stop();
            _applyGroupFilterTimer.Start();
        }

        /// <summary>
        /// Reloads the operator store on every call and returns the first record whose DisplayName
        /// matches the current user, ignoring case, or null when none matches. In this file the
        /// record is only used for the permission log.
        /// </summary>
        private Services.PosOperatorRecord FindCurrentOperatorRecord()
        {
            return Services.PosOperatorStore.Load().FirstOrDefault(x =>
                string.Equals(x.DisplayName, CurrentUserDisplayName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each CurrentUserHas... method asks DesktopPosPermissions.Allows about one fixed key.
        /// Only the remove-line and clear-cart checks also write a log line.
        /// </summary>
        private bool CurrentUserHasDefinitionsPermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopMenu.Tanimlamalar");
        }

        private bool CurrentUserHasReportPermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopMenu.Raporlar");
        }

        private bool CurrentUserHasRemoveLinePermission()
        {
            // The operator record may be null here; LogPermissionCheck then logs empty fields, and
            // the decision itself does not depend on the record.
            var op = FindCurrentOperatorRecord();
            // The result comes only from Allows. The logged code string is free text for the log
            // line and does not take part in the decision.
            bool allowed = BrilaTro.Services.DesktopPosPermissions.Allows("DesktopSatis.SatisIptal");
            LogPermissionCheck(op, "Satis.SatisYap|Satis.SatisIptal|Satis.SepetteUruno ", allowed);
            return allowed;
        }

        private bool CurrentUserHasClearCartPermission()
        {
            var op = FindCurrentOperatorRecord();
            bool allowed = BrilaTro.Services.DesktopPosPermissions.Allows("DesktopSatis.SepetiTemizle");
            LogPermissionCheck(op, "Satis.SatisIptal|Satis.SepetSil|Satis.SepetTemizle", allowed);
            return allowed;
        }

        /// <summary>
        /// Appends one line to permission_debug.txt under LocalApplicationData\BrilaTro\logs and
        /// creates the folder on demand. Any exception is swallowed, so a logging failure never
        /// changes or interrupts the permission result.
        /// </summary>
        private static void LogPermissionCheck(Services.PosOperatorRecord op, string code, bool allowed)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                Directory.CreateDirectory(dir);
                // Uses the invariant culture so the "O" round-trip timestamp and the boolean are
                // written the same way on every machine locale. A null operator gives empty id and
                // group and a permission count of 0.
                string line = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:O} | [Permission] PersonelId={1} Group={2} PermCount={3} Code={4} Allowed={5}{6}",
                    DateTime.Now,
                    op?.CloudPersonelId ?? "",
                    op?.YetkiGrubuAdi ?? "",
                    op?.Permissions?.Count ?? 0,
                    code,
                    allowed,
                    Environment.NewLine);
                SafeFileLogger.AppendText(Path.Combine(dir, "permission_debug.txt"), line, null);
            }
            catch { }
        }

        /// <summary>
        /// Payment and menu gates below follow the same pattern: one key per action, with no
        /// logging and no operator lookup.
        /// </summary>
        private bool CurrentUserHasCreditSalePermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopOdeme.Veresiye");
        }

        private bool CurrentUserHasCustomerCollectionPermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopMenu.MusteriTahsilat");
        }

        private bool CurrentUserHasCustomerSelectPermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopMenu.Musteri");
        }

        private bool CurrentUserHasPriceViewPermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopSatis.FiyatGor");
        }

        private bool CurrentUserHasCashSalePermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopOdeme.Nakit");
        }

        private bool CurrentUserHasCardSalePermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopOdeme.KrediKarti");
        }

        private bool CurrentUserHasPartialPaymentPermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopOdeme.Parcali");
        }

        private bool CurrentUserHasInvoicePermission()
        {
            return BrilaTro.Services.DesktopPosPermissions.Allows("DesktopOdeme.FaturaKes");
        }

        /// <summary>
        /// Firma askıdaysa kilit ekranını gösterir; yazarkasa veya fiş yazdırma işlemi sürerken de satış işlemleri kilitlidir.
        /// </summary>
        private bool IsSaleOperationsBlocked()
        {
            // Suspension is checked first and has a side effect: every caller of this check shows
            // the lock form, and that includes the UI refresh in ApplySaleOperationLockChrome.
            if (BrilaTro.Services.FirmSuspensionService.IsSuspended)
            {
                BrilaTro.Forms.FirmSuspendedLockForm.ShowLock();
                return true;
            }

            // Any one of these sources is enough to block sales. The two counters must return to
            // zero through their Leave methods before sales reopen.
            return _saleOperationsLocked
                || _yazarkasaConnectInProgress
                || _yazarkasaUiLock > 0
                || _receiptPrintUiLock > 0;
        }

        /// <summary>
        /// Brings every sale control in line with IsSaleOperationsBlocked. It runs again after each
        /// lock counter change, so it must be safe to call repeatedly.
        /// </summary>
        private void ApplySaleOperationLockChrome()
        {
            // The warning strip update is isolated so that a failure there cannot stop the lock
            // from being applied to the controls below.
            try { UpdateBootstrapWarningStripVisibility(); }
            catch { }

            // Computed once so that all controls below are set from the same answer, even if a
            // lock counter changes while they are being set.
            bool locked = IsSaleOperationsBlocked();

            // TextBox benzeri alanlar
            if (txtBarcode != null) txtBarcode.Enabled = !locked;
            if (btnBarcodeSearch != null) btnBarcodeSearch.Enabled = !locked;
            if (txtProductSearch != null) txtProductSearch.Enabled = !locked;

            // Ürün akış paneli (tıklama bloklansın)
            if (flowProducts != null)
                flowProducts.Enabled = !locked;

            // Sepet
            if (gridCart != null)
            {
                // Enabled true KALIR (scroll çalışsın). Sadece readonly yapıyoruz.
                gridCart.ReadOnly = locked;
                // Row deletion stays off whether locked or not, so cart rows are never removed
                // through the grid's own delete key.
                gridCart.AllowUserToDeleteRows = false;
            }

            // Ödeme
            SetSaleButtonLockState(btnPayCash, ref locked);
            SetSaleButtonLockState(btnPayCard, ref locked);
            SetSaleButtonLockState(btnPayPartial, ref locked);
            SetSaleButtonLockState(btnPayCredit, ref locked);
            SetSaleButtonLockState(btnPayMeal, ref locked);
            if (btnClearCart != null) btnClearCart.Enabled = !locked;
            // Receipt cancel needs both an unlocked state and no cancel in progress
            // (_receiptCancelBusy == 0).
            if (btnCancelReceipt != null) btnCancelReceipt.Enabled = !locked && _receiptCancelBusy == 0;

            if (btnActionCustomerCollection != null) btnActionCustomerCollection.Enabled = !locked;

            // Sağ numpad ve operasyon host tüm alt düğmeleri
            if (panelRightNumpadHost != null)
            {
                // The host panel itself stays enabled and only its children are toggled. The
                // recursion reaches every nested key, including the inline mode and type buttons.
                foreach (Control c in panelRightNumpadHost.Controls)
                    SetChildControlsEnabledRecursive(c, !locked);
            }

            if (_panelOperationHost != null)
            {
                // Unlike the numpad host, the operation host itself is disabled too, because the
                // recursive helper starts by setting its root.
                SetChildControlsEnabledRecursive(_panelOperationHost, !locked);
            }

            // The header badges are refreshed last so they reflect the lock state just applied.
            // Their failures are swallowed so they cannot undo the work above.
            try
            {
                // Başlıktaki bulut rozetini güncelle
                ApplyHeaderCloudBadgeFromCache();
                // Fiscal online/offline header rozeti de kilit durumuna göre güncellensin
                ApplyFiscalOnlineHeaderChrome();
            }
            catch { }
        }

        /// <summary>
        /// Sets the root and then every descendant, depth first. Unlocking therefore enables every
        /// descendant, regardless of any enabled state set on it elsewhere.
        /// </summary>
        private static void SetChildControlsEnabledRecursive(Control root, bool enabled)
        {
            root.Enabled = enabled;
            foreach (Control c in root.Controls)
                SetChildControlsEnabledRecursive(c, enabled);
        }

        /// <summary>
        /// A null button is skipped, so the layout may lack some payment buttons without causing an
        /// error.
        /// </summary>
        private static void SetSaleButtonLockState(SimpleButton btn, ref bool locked)
        {
            if (btn != null)
                btn.Enabled = !locked;
        }

        private void AddNumpadButton(TableLayoutPanel pad, int column, int row, string key)
        {
            // The lambda captures this call's key, so each button sends its own label, such as
            // "00" or ".", to KeyPress_Click.
            SimpleButton button = CreateNumpadWhiteButton(key);
            button.Click += (s, e) => KeyPress_Click(key);
            pad.Controls.Add(button, column, row);
        }

        /// <summary>
        /// Digits, "." and "00" go to the value being typed; DEL takes off the last character;
        /// CLR leaves a discount, price or quantity entry, and in normal mode drops the pending
        /// quantity and the barcode text.
        /// </summary>
        private void KeyPress_Click(string key)
        {
            // A blocked state swallows the key press. If the firm is suspended, this check also
            // shows the lock form.
            if (IsSaleOperationsBlocked())
                return;
            switch (key)
            {
                case "DEL":
                    NumpadBackspace();
                    break;
                case "CLR":
                    // In any entry mode other than Normal, CLR cancels that entry and leaves the
                    // pending quantity and barcode untouched.
                    if (_currentInputMode != InputMode.Normal)
                    {
                        InlineCancel();
                        break;
                    }
                    DiscardPendingScanQuantity();
                    ClearBarcodeInputAndFocus();
                    break;
                default:
                    // Every key that is neither DEL nor CLR, including "." and "00", is passed on
                    // as text.
                    AppendBarcodeToken(key);
                    break;
            }
        }

        /// <summary>Enter applies an open discount, price or quantity entry; otherwise it commits the barcode box.</summary>
        private void NumpadEnterClicked()
        {
            if (IsSaleOperationsBlocked())
                return;
            if (_currentInputMode != InputMode.Normal)
            {
                InlineApply();
                return;
            }
            // A blank or whitespace-only barcode box, or a missing box, does not commit a scan;
            // Enter then only puts focus back on the box.
            if (!string.IsNullOrWhiteSpace(txtBarcode?.Text))
                TryCommitBarcodeScan(true);
            else
                FocusBarcodeInput();
        }

        /// <summary>
        /// The counter lets print jobs nest: two Enter calls need two Leave calls before this
        /// source stops blocking sales.
        /// </summary>
        private void EnterReceiptPrintUiLock()
        {
            _receiptPrintUiLock++;
            ApplySaleOperationLockChrome();
        }

        private void LeaveReceiptPrintUiLock()
        {
            // Clamped at zero, so an extra Leave cannot drive the counter negative and leave a
            // later Enter with no effect.
            if (_receiptPrintUiLock > 0)
                _receiptPrintUiLock--;
            ApplySaleOperationLockChrome();
        }

        /// <summary>
        /// Same counting rule as the receipt-print lock, kept separately for yazarkasa work.
        /// </summary>
        private void EnterYazarkasaUiLock()
        {
            _yazarkasaUiLock++;
            ApplySaleOperationLockChrome();
        }

        private void LeaveYazarkasaUiLock()
        {
            if (_yazarkasaUiLock > 0)
                _yazarkasaUiLock--;
            ApplySaleOperationLockChrome();
        }

        /// <summary>
        /// Rebuilds the whole right panel. The old children are cleared first, so calling it again
        /// replaces the numpad instead of adding a second copy.
        /// </summary>
        private void BuildRightPanelNumpad()
        {
            if (panelRightNumpadHost == null) return;

            // The operation host row has to exist before the panels are built, because
            // EnsureNumpadCellsFit reads _panelOperationHost to size the inline rows.
            EnsureOperationHostRow();
            panelRightNumpadHost.Controls.Clear();
            // Cleared together with the panel's children so that no reference is kept to a label
            // removed by Controls.Clear.
            _lblNormalInput = null;

            // Built before the combined table so _panelInlineOp can be placed into its top row.
            BuildInlinePanelUI();

            // Toplu kart: üst operasyon + alt numpad
            _tableLayoutPinPadCombined = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.White,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Name = "tableLayoutPinPadCombined"
            };
            _tableLayoutPinPadCombined.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The top row has a fixed height of 104 px in a short window and 116 px otherwise; the
            // key grid gets all remaining height.
            _tableLayoutPinPadCombined.RowStyles.Add(new RowStyle(SizeType.Absolute, PosLayout.IsShortWindow ? 104f : 116f));
            _tableLayoutPinPadCombined.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            if (_panelInlineOp != null)
            {
                _panelInlineOp.Dock = DockStyle.Fill;
                _panelInlineOp.Margin = Padding.Empty;
                _panelInlineOp.Visible = true;
                // The inline panel always shows here, starting with the discount part inactive and
                // its title label hidden and empty.
                _tableLayoutPinPadCombined.Controls.Add(_panelInlineOp, 0, 0);
                if (_lblInlineTitle != null)
                {
                    _lblInlineTitle.Visible = false;
                    _lblInlineTitle.Text = string.Empty;
                }
                SetInlineDiscountPanelActive(false);
                EnsureNumpadCellsFit();
            }

            // A 3 by 5 grid: digits in rows 0 to 2, ".", "0" and "00" in row 3, and Sil, Temizle
            // and Enter in row 4.
            TableLayoutPanel pad = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 5,
                BackColor = Color.White,
                Margin = Padding.Empty,
                Name = "tableLayoutNumpadKeys"
            };

            // Equal percentages keep every key the same size. With 20% per row, all five rows
            // share the height evenly.
            for (int c = 0; c < 3; c++) pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333f));
            for (int r = 0; r < 5; r++) pad.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));

            AddNumpadButton(pad, 0, 0, "1");
            AddNumpadButton(pad, 1, 0, "2");
            AddNumpadButton(pad, 2, 0, "3");
            AddNumpadButton(pad, 0, 1, "4");
            AddNumpadButton(pad, 1, 1, "5");
            AddNumpadButton(pad, 2, 1, "6");
            AddNumpadButton(pad, 0, 2, "7");
            AddNumpadButton(pad, 1, 2, "8");
            AddNumpadButton(pad, 2, 2, "9");
            AddNumpadButton(pad, 0, 3, ".");
            AddNumpadButton(pad, 1, 3, "0");
            AddNumpadButton(pad, 2, 3, "00");

            // Sil, Temizle and Enter take the same paths as the keyboard-style keys, so the
            // blocked-state check in KeyPress_Click and NumpadEnterClicked also covers them.
            SimpleButton btnDel = CreateNumpadDeleteButton("Sil");
            btnDel.Click += (s, e) => KeyPress_Click("DEL");
            pad.Controls.Add(btnDel, 0, 4);
            _btnNumpadClear = CreateNumpadActionButton("Temizle", Color.FromArgb(219, 39, 119), Color.White);
            _btnNumpadClear.Click += (s, e) => KeyPress_Click("CLR");
            pad.Controls.Add(_btnNumpadClear, 1, 4);
            _btnNumpadEnter = CreateNumpadActionButton("Enter", Color.FromArgb(34, 197, 94), Color.White);
            _btnNumpadEnter.Click += (s, e) => NumpadEnterClicked();
            pad.Controls.Add(_btnNumpadEnter, 2, 4);

            // FixedSize makes the grid refuse any cell past the fifteen placed above; WinForms
            // throws instead of adding a row or column.
            pad.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            // The keys are placed by explicit bounds (FitNumpadKeyGrid), so they follow the table
            // whenever its size changes.
            pad.Resize += (s, e) => FitNumpadKeyGrid();

            _tableLayoutPinPadCombined.Controls.Add(pad, 0, 1);
            panelRightNumpadHost.Controls.Add(_tableLayoutPinPadCombined);
            panelRightNumpadHost.Padding = new Padding(6, 4, 6, 6);
            panelRightNumpadHost.BorderStyle = BorderStyle.FixedSingle;

            // Run after the new controls are in place, so any "Kapat" button they contain is found
            // and taken out.
            RemoveStrayRightPanelKapat(tableLayoutRightQuick);
            RemoveStrayRightPanelKapat(panelRightNumpadHost);
            // Called last because it depends on the finished control tree.
            AdaptNumpadChromeForSize();
        }

        /// <summary>
        /// Verilen kontrol altında kalan "Kapat" düğmelerini kaldırır (başlıktaki kapat düğmesi korunur).
        /// </summary>
        private void RemoveStrayRightPanelKapat(Control root)
        {
            // Collecting first and removing afterwards keeps the Controls collections unchanged
            // while they are being enumerated. The header close button is checked again here as
            // well.
            if (root == null) return;
            var found = new List<Control>();
            CollectStrayRightPanelKapat(root, found);
            foreach (Control c in found)
            {
                if (c != null && !c.IsDisposed && c != btnHeaderClose)
                {
                    // A removed button is also hidden, so it stays invisible even if something
                    // adds it back to a parent later.
                    if (c.Parent != null) c.Parent.Controls.Remove(c);
                    c.Visible = false;
                }
            }
        }

        private void CollectStrayRightPanelKapat(Control root, List<Control> found)
        {
            if (root == null) return;
            foreach (Control c in root.Controls)
            {
                // Named buttons are never collected even if their text is "Kapat". Their children
                // are still searched, because the HasChildren check below runs for every control.
                if (c == btnHeaderClose || c == _btnInlineTypeTutar || c == _btnInlineTypeYuzde || c == _btnPinpadMiktar || c == _btnPinpadIndirim) { }
                else if (c is SimpleButton || c is Button)
                {
                    // The match trims the text and ignores case, so " kapat " counts, while a null
                    // Text is treated as empty and never matches.
                    if (string.Equals((c.Text ?? string.Empty).Trim(), "Kapat", StringComparison.OrdinalIgnoreCase))
                        found.Add(c);
                }

                if (c.HasChildren)
                    CollectStrayRightPanelKapat(c, found);
            }
        }

        /// <summary>
        /// Builds the three-row strip above the keys: the Miktar/İndirim mode buttons, the
        /// Tutar/Yüzde type buttons, and the value display. The display is a Label, not a text box,
        /// so typing into it only happens through the numpad.
        /// </summary>
        private void BuildInlinePanelUI()
        {
            UiLayoutProfile pl = PosLayout;
            _panelInlineOp = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.White,
                Margin = Padding.Empty,
                Padding = new Padding(Math.Max(2, pl.ControlGap), 2, Math.Max(2, pl.ControlGap), 2)
            };
            _panelInlineOp.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            _panelInlineOp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _panelInlineOp.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            _panelInlineOp.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            _panelInlineOp.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            // Sets the same 34/28/28 heights as the row styles just added; later resizes go
            // through the same method.
            ApplyInlinePanelHeight(34, 28, 28);

            _panelPinpadMode = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 2),
                Padding = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            _panelPinpadMode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _panelPinpadMode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _btnPinpadMiktar = CreatePinpadModeButton("Miktar");
            _btnPinpadIndirim = CreatePinpadModeButton("İndirim");
            _btnPinpadMiktar.Click += PinpadMiktarClick;
            _btnPinpadIndirim.Click += PinpadIndirimClick;
            _panelPinpadMode.Controls.Add(_btnPinpadMiktar, 0, 0);
            _panelPinpadMode.Controls.Add(_btnPinpadIndirim, 1, 0);
            _panelInlineOp.Controls.Add(_panelPinpadMode, 0, 0);

            _panelInlineType = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            _panelInlineType.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _panelInlineType.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            _btnInlineTypeTutar = new SimpleButton { Text = "Tutar", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 2, 0) };
            _btnInlineTypeYuzde = new SimpleButton { Text = "Yüzde", Dock = DockStyle.Fill, Margin = new Padding(2, 0, 0, 0) };
            _btnInlineTypeTutar.Appearance.Font = MakeUiFont("Segoe UI Semibold", pl.CompactFontPt + 0.5f, FontStyle.Regular);
            _btnInlineTypeYuzde.Appearance.Font = MakeUiFont("Segoe UI Semibold", pl.CompactFontPt + 0.5f, FontStyle.Regular);
            _btnInlineTypeTutar.Appearance.Options.UseFont = true;
            _btnInlineTypeYuzde.Appearance.Options.UseFont = true;
            ApplyTouchColoredFlat(_btnInlineTypeTutar, Color.FromArgb(37, 99, 235), Color.White);
            ApplyTouchColoredFlat(_btnInlineTypeYuzde, Color.FromArgb(241, 245, 249), Color.FromArgb(71, 85, 105));
            // Both type buttons do nothing unless a global or row discount entry is open, so
            // _isDiscountPercentage only changes while a discount is being typed.
            _btnInlineTypeTutar.Click += (s, e) =>
            {
                if (!IsInlineDiscountEntryActive()) return;
                _isDiscountPercentage = false;
                UpdateInlineTypeButtons();
            };
            _btnInlineTypeYuzde.Click += (s, e) =>
            {
                if (!IsInlineDiscountEntryActive()) return;
                _isDiscountPercentage = true;
                UpdateInlineTypeButtons();
            };

            _panelInlineType.Controls.Add(_btnInlineTypeTutar, 0, 0);
            _panelInlineType.Controls.Add(_btnInlineTypeYuzde, 1, 0);
            _panelInlineOp.Controls.Add(_panelInlineType, 0, 1);

            // Starts at "0" in gray. The label's text and colour are the only visible state of the
            // value being entered.
            _txtInlineInput = new Label
            {
                Dock = DockStyle.Fill,
                Text = "0",
                Font = MakeUiFont("Segoe UI Semibold", Math.Max(16f, pl.BodyFontPt + 6f), FontStyle.Bold),
                ForeColor = Color.FromArgb(156, 163, 175),
                TextAlign = ContentAlignment.MiddleRight,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(243, 244, 246),
                Padding = new Padding(0, 0, 8, 0),
                Margin = new Padding(0, 2, 0, 2),
                AutoSize = false
            };

            // The display sits in a one-cell table so that it fills the third row with the same
            // docking rules as the other two rows.
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            row.Controls.Add(_txtInlineInput, 0, 0);
            _panelInlineOp.Controls.Add(row, 0, 2);

            // Run once at build time so the mode buttons show the current mode before any click.
            UpdatePinpadModeButtons();
            // The inline panel is not attached to the right panel yet, so it is checked for stray
            // "Kapat" buttons on its own.
            RemoveStrayRightPanelKapat(_panelInlineOp);
        }

        private SimpleButton CreatePinpadModeButton(string text)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                TabStop = false,
                AutoSize = false
            };
            // Only "Miktar" gets a right margin and every other text gets a left one, which leaves
            // a 2 px gap between the two halves of the mode row.
            btn.Margin = new Padding(text == "Miktar" ? 0 : 2, 0, text == "Miktar" ? 2 : 0, 0);
            btn.Appearance.Font = MakeUiFont("Segoe UI Semibold", PosLayout.CompactFontPt + 0.5f, FontStyle.Regular);
            btn.Appearance.Options.UseFont = true;
            return btn;
        }

        /// <summary>
        /// Sets the three row heights as absolute pixels. If fewer than three row styles exist,
        /// only the docking and size limits are reset.
        /// </summary>
        private void ApplyInlinePanelHeight(int titleH, int typeH, int inputH)
        {
            if (_panelInlineOp == null) return;
            _panelInlineOp.AutoSize = false;
            _panelInlineOp.Dock = DockStyle.Fill;
            // Clearing minimum and maximum sizes lets the docked panel follow its parent instead
            // of being held at an earlier size.
            _panelInlineOp.MinimumSize = Size.Empty;
            _panelInlineOp.MaximumSize = Size.Empty;
            if (_panelInlineOp.RowStyles.Count >= 3)
            {
                _panelInlineOp.RowStyles[0].SizeType = SizeType.Absolute;
                _panelInlineOp.RowStyles[0].Height = titleH;
                _panelInlineOp.RowStyles[1].SizeType = SizeType.Absolute;
                _panelInlineOp.RowStyles[1].Height = typeH;
                _panelInlineOp.RowStyles[2].SizeType = SizeType.Absolute;
                _panelInlineOp.RowStyles[2].Height = inputH;
            }
        }

        private void ApplyInlineDiscountProfileSizes()
        {
            if (_panelInlineOp == null) return;
            UiLayoutProfile pl = PosLayout;

            if (_lblInlineTitle != null)
            {
                _lblInlineTitle.Visible = false;
                _lblInlineTitle.Text = string.Empty;
            }

            // A short window uses 32/24/24 and a normal one 34/28/28.
            ApplyInlinePanelHeight(PosLayout.IsShortWindow ? 32 : 34, PosLayout.IsShortWindow ? 24 : 28, PosLayout.IsShortWindow ? 24 : 28);

            if (_btnPinpadMiktar != null)
                _btnPinpadMiktar.Appearance.Font = MakeUiFont("Segoe UI Semibold", pl.CompactFontPt, FontStyle.Regular);
            if (_btnPinpadIndirim != null)
                _btnPinpadIndirim.Appearance.Font = MakeUiFont("Segoe UI Semibold", pl.CompactFontPt, FontStyle.Regular);

            if (_lblInlineTitle != null)
                _lblInlineTitle.Font = MakeUiFont("Segoe UI Semibold", pl.CaptionFontPt, FontStyle.Bold);
            if (_txtInlineInput != null)
                _txtInlineInput.Font = MakeUiFont("Segoe UI", Math.Min(14f, pl.BodyFontPt + 4f), FontStyle.Bold);
            if (_btnInlineTypeTutar != null)
                _btnInlineTypeTutar.Appearance.Font = MakeUiFont("Segoe UI Semibold", pl.CompactFontPt, FontStyle.Regular);
            if (_btnInlineTypeYuzde != null)
                _btnInlineTypeYuzde.Appearance.Font = MakeUiFont("Segoe UI Semibold", pl.CompactFontPt, FontStyle.Regular);
        }

        /// <summary>
        /// Satır yüksekliklerini operasyon panelinin iç yüksekliğine göre ayarlar.
        /// </summary>
        private void EnsureNumpadCellsFit()
        {
            // Row heights are only computed when the operation host exists and the inline panel is
            // visible.
            if (_panelInlineOp == null || _panelOperationHost == null) return;
            if (!_panelInlineOp.Visible) return;

            // Below 24 px of inner height, the current row heights are left as they are instead of
            // being squeezed further.
            int hostInner = _panelOperationHost.ClientSize.Height - _panelOperationHost.Padding.Vertical;
            if (hostInner < 24)
                return;

            int inlinePad = _panelInlineOp.Padding.Vertical;
            int budget = Math.Max(24, hostInner - inlinePad);

            if (_lblInlineTitle != null)
            {
                _lblInlineTitle.Visible = false;
                _lblInlineTitle.Text = string.Empty;
            }
            bool hasType = _panelInlineType != null && _panelInlineType.Visible;

            int titleH = 34;
            int inputH;
            int typeH;

            // The first row always keeps 34 px, and the remainder is split between the other rows.
            // For example, a budget of 138 gives afterTop 104, typeH min(28, max(24, 52)) = 28 and
            // inputH 76.
            int afterTop = Math.Max(24, budget - titleH);
            if (hasType)
            {
                typeH = Math.Min(28, Math.Max(24, afterTop / 2));
                inputH = afterTop - typeH;
                // With a tight budget of 60, afterTop is 26, typeH becomes 24 and inputH 2. The
                // fallback then sets inputH to 24 and typeH to max(22, 2) = 22.
                if (inputH < 24)
                {
                    inputH = Math.Min(afterTop, 24);
                    typeH = Math.Max(22, afterTop - inputH);
                }
            }
            else
            {
                // With the type row hidden, the value display takes the whole remainder.
                typeH = 0;
                inputH = afterTop;
            }

            ApplyInlinePanelHeight(titleH, typeH, inputH);
        }

        /// <summary>
        /// Gives the disabled appearance the same colours as the enabled one, so a disabled type
        /// button looks unchanged while it cannot be pressed.
        /// </summary>
        private static void MuteInlineTypeButton(SimpleButton btn, Color bg, Color fg, Color edge)
        {
            if (btn == null) return;
            ApplyTouchColoredFlat(btn, bg, fg);
            btn.Cursor = Cursors.Default;
            btn.AppearanceDisabled.BackColor = bg;
            btn.AppearanceDisabled.ForeColor = fg;
            btn.AppearanceDisabled.BorderColor = edge;
            btn.AppearanceDisabled.Options.UseBackColor = true;
            btn.AppearanceDisabled.Options.UseForeColor = true;
            btn.AppearanceDisabled.Options.UseBorderColor = true;
        }

        private bool IsInlineDiscountEntryActive()
        {
            // Both global and row discount count as discount entry; quantity and price entry do
            // not.
            return _currentInputMode == InputMode.GlobalDiscount || _currentInputMode == InputMode.RowDiscount;
        }

        private void UpdatePinpadModeButtons()
        {
            // Only GlobalDiscount highlights İndirim. Every other mode, including RowDiscount,
            // highlights Miktar.
            bool discountMode = _currentInputMode == InputMode.GlobalDiscount;
            StylePinpadModeButton(_btnPinpadMiktar, !discountMode);
            StylePinpadModeButton(_btnPinpadIndirim, discountMode);
        }

        private static void StylePinpadModeButton(SimpleButton btn, bool active)
        {
            if (btn == null) return;
            if (active)
                ApplyTouchColoredFlat(btn, Color.FromArgb(15, 23, 42), Color.White);
            else
                ApplyTouchColoredFlat(btn, Color.FromArgb(248, 250, 252), Color.FromArgb(100, 116, 139));
        }

        /// <summary>
        /// Leaves global discount entry back to Normal. In any other mode the click only restores
        /// the highlight, so the Miktar button cannot start or cancel a row-level entry.
        /// </summary>
        private void PinpadMiktarClick(object sender, EventArgs e)
        {
            if (_currentInputMode == InputMode.GlobalDiscount)
                SetInputMode(InputMode.Normal);
            else
                UpdatePinpadModeButtons();
        }

        private void PinpadIndirimClick(object sender, EventArgs e)
        {
            // While sales are blocked, or while a quantity, price or row discount entry is open,
            // the click is refused and only the highlight is restored.
            if (IsSaleOperationsBlocked() || _currentInputMode == InputMode.QtyChange || _currentInputMode == InputMode.PriceChange || _currentInputMode == InputMode.RowDiscount)
            {
                UpdatePinpadModeButtons();
                return;
            }

            // The permission is checked on each attempt, so a denied user gets the warning every
            // time and stays in the current mode.
            if (!CurrentUserHasIndirimYapPermission())
            {
                TortadorMessageBox.Show(this, "Bu işlem için indirim yapma yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                UpdatePinpadModeButtons();
                return;
            }

            // A second click while already in global discount does nothing, so the value already
            // typed is kept.
            if (_currentInputMode != InputMode.GlobalDiscount)
                SetInputMode(InputMode.GlobalDiscount);
        }
    }
}
