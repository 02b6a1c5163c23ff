/*
 * Runs the fast-sale quick-add right-click menu, the header status area (shift label, cloud sync
 * badge, fiscal mode and connect buttons), the shift checks made before a sale, background network
 * probing with pending-sales upload, and teardown when the form closes. Work done off the UI
 * thread runs on Task.Run, and its UI updates are posted back with BeginInvoke after checking
 * IsDisposed and IsHandleCreated. Two integer gates, _networkProbeGate and _pendingSyncGate, are
 * set with Interlocked so that only one probe and one upload run at a time. The probe stores the
 * catalog reachability result in _lastCloudCatalogHttp200Ok, which ApplyHeaderCloudBadgeFromCache
 * later reads. EnsureFastSaleQuickAddContextMenu must run before AttachFastSaleQuickAddMenu, which
 * does nothing while the menu is null.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using FastReport;
using Microsoft.Data.Sqlite;
using BrilaTro.Services;
using BrilaTro.Services.Pavo;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Sağ tık ile hızlı ürün grubu / ürünü ekleme — ürün grubu başlığı ve şerit; hızlı ürünler alanı.
        /// </summary>
        private void EnsureFastSaleQuickAddContextMenu()
        {
            // Later calls return here, so there is only ever one menu instance, and every control
            // it is attached to shares it.
            if (_cmsFastSaleQuickAdd != null)
            {
                return;
            }

            // The menu has to exist before the attach calls below, because
            // AttachFastSaleQuickAddMenu returns early while _cmsFastSaleQuickAdd is null.
            _cmsFastSaleQuickAdd = new ContextMenuStrip { Font = new Font("Segoe UI", 10F) };
            _cmsFastSaleQuickAdd.Items.Add("Hızlı ürün grubu ekle", null, (_, _) => OpenFastSaleGroupEditor());
            _cmsFastSaleQuickAdd.Items.Add("Hızlı ürün ekle", null, (_, _) => OpenFastSaleProductEditor());

            // These controls cover both the group and product captions and their scroll
            // containers, so a right-click on empty space in either area opens the menu; any of
            // them that is a SimpleButton gets the MouseUp route instead.
            AttachFastSaleQuickAddMenu(lblCaptionGroups);
            AttachFastSaleQuickAddMenu(panelGroupScroll);
            AttachFastSaleQuickAddMenu(flowGroups);
            AttachFastSaleQuickAddMenu(lblCaptionProducts);
            AttachFastSaleQuickAddMenu(panelProductHost);
            AttachFastSaleQuickAddMenu(flowProducts);
        }

        /// <summary>SimpleButton üzerinde XtraEditors kendi Zoom/WaitCursor context overlay’ini gösterebilir; ContextMenuStrip yerine MouseUp kullanılır.</summary>
        private void AttachFastSaleQuickAddMenu(Control control, bool useMouseUp = false)
        {
            if (control == null || _cmsFastSaleQuickAdd == null)
            {
                return;
            }

            // The handler is removed before it is added, so calling this again on the same control
            // leaves one subscription; with two, the menu would be shown twice per click.
            if (useMouseUp || control is SimpleButton)
            {
                // The strip is cleared so the button does not also open it through
                // ContextMenuStrip alongside the MouseUp handler.
                control.ContextMenuStrip = null;
                control.MouseUp -= FastSaleQuickAdd_MouseUp;
                control.MouseUp += FastSaleQuickAdd_MouseUp;
                return;
            }

            control.ContextMenuStrip = _cmsFastSaleQuickAdd;
        }

        /// <summary>
        /// Attaches to the root and then to each descendant depth-first, one recursion level per
        /// nesting level; SimpleButtons found in the tree take the MouseUp route in
        /// AttachFastSaleQuickAddMenu.
        /// </summary>
        private void ApplyFastSaleQuickAddMenuToTree(Control root)
        {
            if (root == null)
            {
                return;
            }

            AttachFastSaleQuickAddMenu(root);
            foreach (Control child in root.Controls)
            {
                ApplyFastSaleQuickAddMenuToTree(child);
            }
        }

        private void FastSaleQuickAdd_MouseUp(object? sender, MouseEventArgs e)
        {
            // Only a right-button release opens the menu; left clicks on the same buttons keep
            // their normal behaviour.
            if (e.Button != MouseButtons.Right || _cmsFastSaleQuickAdd == null)
            {
                return;
            }

            if (sender is not Control c)
            {
                return;
            }

            // e.Location is in the sender's client coordinates, which is what Show(control, point)
            // expects, so the menu opens at the cursor.
            _cmsFastSaleQuickAdd.Show(c, e.Location);
        }

        private void OpenFastSaleGroupEditor()
        {
            // The permission check comes before the dialog is created, so users without the
            // definitions permission get only the warning.
            if (!CurrentUserHasDefinitionsPermission())
            {
                TortadorMessageBox.Show(this, "Tanımlamalar ekranı için yetkiniz yok.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dlg = new Forms.FrmHizliMenuGruplari())
            {
                dlg.ShowDialog(this);
            }

            // The dialog result is not checked here, so the catalog is reloaded after every close
            // of the group editor.
            RefreshPosCatalogAfterDefinitionsChange();
        }

        private void OpenFastSaleProductEditor()
        {
            if (!CurrentUserHasDefinitionsPermission())
            {
                TortadorMessageBox.Show(this, "Tanımlamalar ekranı için yetkiniz yok.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var svc = _fastSaleLocalService;
            List<Models.FastSaleGroup> groups = svc.GetActiveGroupsOrdered();
            // Without an active group there is nowhere to put products, so the user is sent to the
            // group editor instead; the product picker is not opened in that call even if a group
            // gets added.
            if (groups == null || groups.Count == 0)
            {
                TortadorMessageBox.Show(this, "Önce bir hızlı menü grubu ekleyin.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                OpenFastSaleGroupEditor();
                return;
            }

            // The active group is used only if its id parses and is among the active groups. For
            // example, if _activeGroupId parses to 12 but the groups have ids 3 and 8, the target
            // falls back to groups[0], id 3.
            var managingGroupId = default(long?);
            if (TryParseFastSaleGroupButtonId(_activeGroupId, out long gidPick)
                && groups.Any(g => g.Id == gidPick))
            {
                managingGroupId = gidPick;
            }

            long targetGroupId = managingGroupId ?? groups[0].Id;
            // Products already in the target group start out ticked in the picker.
            var preSelected = new HashSet<long>(svc.GetActiveProductIdsForGroup(targetGroupId));

            using (var dlg = new Forms.FastSaleProductPickForm(LookAndFeel, preSelected, groups, targetGroupId))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // A multi-select list is preferred and deduplicated; otherwise the single
                // selection is used; otherwise the list is empty, and the merge below then gives
                // an empty list for the destination group.
                var picked = dlg.SelectedLocalProductIds != null
                    ? dlg.SelectedLocalProductIds.Distinct().ToList()
                    : (dlg.SelectedLocalProductId.HasValue
                        ? new List<long> { dlg.SelectedLocalProductId.Value }
                        : new List<long>());

                // The picker may move the selection to another group, so the existing items are
                // read from the destination, not from the group used for the preselection.
                long destGroupId = dlg.SelectedDestinationFastSaleGroupId ?? targetGroupId;
                var destExisting = svc.GetActiveProductIdsForGroup(destGroupId);
                var selected = new HashSet<long>(picked);
                // Existing products that are still ticked keep their order and newly ticked ones
                // are appended. For example, with existing [5, 7, 9] and picked [9, 3, 5], merged
                // becomes [5, 9] and then [5, 9, 3], so 7 is dropped.
                var merged = destExisting.Where(id => selected.Contains(id)).ToList();
                foreach (long pid in picked)
                {
                    if (!merged.Contains(pid))
                    {
                        merged.Add(pid);
                    }
                }

                // The merged list is the group's full new item set, not a set of additions.
                svc.SaveItemsForGroup(destGroupId, merged);
            }

            // Reached only on OK; a cancelled picker returns inside the using block and skips the
            // reload.
            RefreshPosCatalogAfterDefinitionsChange();
        }

        /// <summary>Tanımlamalar sonrası hızlı menü + kategori şeridi + ürün ızgaraları tek noktadan yenilenir.</summary>
        private void RefreshPosCatalogAfterDefinitionsChange()
        {
            // While the products form is still open, the refresh is skipped and only logged, so
            // the POS is not rebuilt while definitions are being edited.
            if (PosModalUiGuard.IsProductsFormOpen())
            {
                ProductsFormLifecycleLog.Log(
                    "RefreshPosCatalogSkipped",
                    "FrmUrunler still open",
                    "RefreshPosCatalogAfterDefinitionsChange");
                return;
            }

            ProductsFormLifecycleLog.Log("RefreshPosCatalog", null, "RefreshPosCatalogAfterDefinitionsChange");
            // SQLite is loaded first, so the rebuilds that follow read the new catalog data; the
            // token is then incremented atomically before any UI rebuild.
            TryLoadCatalogFromSqlite();
            Interlocked.Increment(ref _catalogLoadToken);
            ReloadFastSaleUiState();
            PopulateCategoryButtons();
            // The buttons have to be repopulated before highlighting and filtering, because both
            // of those act on the group buttons.
            HighlightActiveGroup();
            ApplyGroupFilter("RefreshPosCatalogAfterDefinitionsChange");
            RecalcTotals();
            // The cloud sync is only requested, after the local UI is already updated, so this
            // method does not wait on the network.
            FastSaleMenuSyncService.RequestBackgroundSync(_appSettings);
        }

        private void OnQuickMenuLocalApplied()
        {
            // BeginInvoke needs a live window handle, so the call is skipped before the handle
            // exists or after disposal.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    // Checked again inside the posted delegate, because the form can close between
                    // posting and running.
                    if (IsDisposed)
                    {
                        return;
                    }

                    // Unlike RefreshPosCatalogAfterDefinitionsChange, this rebuilds only the quick
                    // menu, category strip and filter, with no SQLite reload, totals recalculation
                    // or sync request.
                    ReloadFastSaleUiState();
                    PopulateCategoryButtons();
                    HighlightActiveGroup();
                    ApplyGroupFilter("OnQuickMenuLocalApplied");
                }));
            }
            catch
            {
                // Form kapanırken Invoke yarışı sessiz geçilir.
            }
        }

        private void OnCatalogHubConnectionChanged(bool connected)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                // The badge is recomputed on the UI thread; it reads the hub state from
                // _catalogLiveSync.IsHubConnected when it runs.
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    ApplyHeaderCloudBadgeFromCache();
                }));
            }
            catch
            {
                // ignore
            }
        }

        private void EnsureHeaderShiftStatusLabel()
        {
            // Creates the label at most once and only when the header flow panel exists;
            // RefreshShiftStatusChrome does nothing until this has run.
            if (_lblHeaderShift != null || flowHeaderMid == null)
            {
                return;
            }

            _lblHeaderShift = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                Margin = new Padding(0, 9, 16, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            flowHeaderMid.Controls.Add(_lblHeaderShift);
        }

        private void RefreshShiftStatusChrome()
        {
            if (_lblHeaderShift == null)
            {
                return;
            }

            // With shift mode off, the label is hidden rather than removed, so switching the mode
            // back on only needs another refresh.
            if (!PosShiftService.IsShiftModeEnabled())
            {
                _lblHeaderShift.Visible = false;
                return;
            }

            _lblHeaderShift.Visible = true;
            // Green text carries the open shift's code; otherwise red text tells the user to open
            // a shift before selling.
            var sh = PosShiftService.GetOpenShift();
            if (sh != null)
            {
                _lblHeaderShift.Text = "Vardiya: " + sh.ShiftCode + " (açık)";
                _lblHeaderShift.ForeColor = Color.FromArgb(27, 120, 55);
            }
            else
            {
                _lblHeaderShift.Text = "Vardiya: kapalı - satış için vardiya açın";
                _lblHeaderShift.ForeColor = Color.FromArgb(198, 40, 40);
            }
        }

        private void NotifyShiftModeOnStartup()
        {
            // The notice runs once per form, and only in shift mode; every other call just
            // refreshes the label.
            if (_shiftStartupNoticeShown || !PosShiftService.IsShiftModeEnabled())
            {
                RefreshShiftStatusChrome();
                return;
            }

            // The flag is set before the attempt, so a failed auto-open is not retried by later
            // calls to this method.
            _shiftStartupNoticeShown = true;
            try
            {
                var open = PosShiftService.GetOpenShift();
                if (open != null)
                {
                    RefreshShiftStatusChrome();
                    return;
                }

                // When no shift is open at startup, one is opened for the current user with a
                // decimal argument of zero, and the label then shows it.
                PosShiftService.OpenShift(CurrentUserDisplayName, 0m);
                RefreshShiftStatusChrome();
            }
            catch (Exception ex)
            {
                RefreshShiftStatusChrome();
                TortadorMessageBox.Show(this, "Otomatik vardiya açılamadı:\r\n" + ex.Message, "Vardiya", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private bool TryPrepareShiftForSale()
        {
            // Callers that only need the yes/no answer discard the shift id.
            return TryRequireActiveOpenShiftForSale(out _);
        }

        private bool TryRequireActiveOpenShiftForSale(out long shiftId)
        {
            // shiftId stays 0 on every path that does not find a shift with a positive id.
            shiftId = 0;
            // Without shift mode, a sale is always allowed; an open shift's id is passed along
            // when there is one with a positive id, and otherwise the id stays 0.
            if (!PosShiftService.IsShiftModeEnabled())
            {
                var openId = PosShiftService.GetOpenShiftId();
                if (openId.HasValue && openId.Value > 0)
                {
                    shiftId = openId.Value;
                }
                return true;
            }

            // An already open shift is used as is, without refreshing the label.
            if (PosShiftService.TryGetRequiredOpenShift(out var open))
            {
                shiftId = open.Id;
                return true;
            }

            try
            {
                // Reaching this point means shift mode is on and no shift was found, so one is
                // created; only a non-null result with a positive id counts as success.
                var s = PosShiftService.EnsureOpenShiftForSale(CurrentUserDisplayName, out _);
                if (s != null && s.Id > 0)
                {
                    shiftId = s.Id;
                    RefreshShiftStatusChrome();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // On an exception, or when the ensure call returns no valid shift, the label is
                // refreshed and the user warned, and the sale is blocked by returning false.
                RefreshShiftStatusChrome();
                TortadorMessageBox.Show(
                    this,
                    "Vardiyalı çalışma aktif fakat otomatik vardiya açılamadı:\r\n" + ex.Message + "\r\nVardiyasız satış yapılamaz.",
                    "Vardiya Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            RefreshShiftStatusChrome();
            TortadorMessageBox.Show(
                this,
                "Aktif vardiya bulunamadı ve oluşturulamadı. Vardiyasız satış yapılamaz.",
                "Vardiya Hatası",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        private bool TryOpenShiftNow()
        {
            try
            {
                // Unlike the startup path, this opens a shift even when shift mode is off, and
                // reports its code and opening time formatted as day.month.year hours:minutes.
                var s = PosShiftService.OpenShift(CurrentUserDisplayName, 0m);
                RefreshShiftStatusChrome();
                TortadorMessageBox.Show(
                    this,
                    "Vardiya başlatıldı." + Environment.NewLine +
                    s.ShiftCode + Environment.NewLine +
                    s.OpenedAt.ToString("dd.MM.yyyy HH:mm"),
                    "Vardiya",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure from OpenShift is shown as its message text, and false is returned.
                TortadorMessageBox.Show(this, ex.Message, "Vardiya Aç", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private void MainForm_FormClosed_FastSaleTimer(object? sender, FormClosedEventArgs e)
        {
            // The handler removes itself first, so the teardown below runs only once even if
            // FormClosed is raised again.
            FormClosed -= MainForm_FormClosed_FastSaleTimer;

            TryBekoDisconnectOnExit();
            // Shutdown is wrapped so that an exception from the customer display cannot stop the
            // rest of the teardown; the scale stop and the font disposals are wrapped the same
            // way.
            try
            {
                CustomerDisplayService.Shutdown();
            }
            catch
            {
            }

            // The resize handler is removed before its timer is disposed, so no resize event can
            // reach a disposed timer.
            Resize -= MainForm_Resize_ResponsiveLayout;
            if (_responsiveLayoutTimer != null)
            {
                _responsiveLayoutTimer.Stop();
                _responsiveLayoutTimer.Dispose();
                _responsiveLayoutTimer = null;
            }

            // The cache values may be null, hence the null-conditional Dispose; the cache is
            // cleared afterwards so no disposed font stays reachable.
            foreach (KeyValuePair<string, Font?> kvp in _uiFontCache)
            {
                try
                {
                    kvp.Value?.Dispose();
                }
                catch
                {
                }
            }

            _uiFontCache.Clear();

            // Both events are unsubscribed before the live sync is disposed, so neither callback
            // can post into the closing form.
            FastSaleMenuSyncService.LocalMenuApplied -= OnQuickMenuLocalApplied;
            if (_catalogLiveSync != null)
            {
                _catalogLiveSync.HubConnectionStateChanged -= OnCatalogHubConnectionChanged;
                _catalogLiveSync.Dispose();
                _catalogLiveSync = null;
            }

            try
            {
                ScaleService.Instance.Stop();
            }
            catch
            {
            }

            // Each timer is stopped, disposed and set to null, so a later null check sees it as
            // gone.
            if (_clockTimer != null)
            {
                _clockTimer.Stop();
                _clockTimer.Dispose();
                _clockTimer = null;
            }

            if (_networkStatusTimer != null)
            {
                _networkStatusTimer.Stop();
                _networkStatusTimer.Dispose();
                _networkStatusTimer = null;
            }

            if (_pendingSalesSyncTimer != null)
            {
                _pendingSalesSyncTimer.Stop();
                _pendingSalesSyncTimer.Dispose();
                _pendingSalesSyncTimer = null;
            }

            if (_applyGroupFilterTimer != null)
            {
                _applyGroupFilterTimer.Stop();
                _applyGroupFilterTimer.Dispose();
                _applyGroupFilterTimer = null;
            }

            if (_productSearchDebounceTimer != null)
            {
                _productSearchDebounceTimer.Stop();
                _productSearchDebounceTimer.Dispose();
                _productSearchDebounceTimer = null;
            }

            if (_cartQtyPulseTimer != null)
            {
                _cartQtyPulseTimer.Stop();
                _cartQtyPulseTimer.Dispose();
                _cartQtyPulseTimer = null;
            }

            if (_cartBtnPressTimer != null)
            {
                _cartBtnPressTimer.Stop();
                _cartBtnPressTimer.Dispose();
                _cartBtnPressTimer = null;
            }

            if (_cartPlaceholderThumb != null)
            {
                _cartPlaceholderThumb.Dispose();
                _cartPlaceholderThumb = null;
            }

            if (_cartActionFontPlus != null)
            {
                _cartActionFontPlus.Dispose();
                _cartActionFontPlus = null;
            }

            if (_cartActionFontDelete != null)
            {
                _cartActionFontDelete.Dispose();
                _cartActionFontDelete = null;
            }

            // The message filter is removed only if it was registered, and the flag is reset to
            // match.
            if (_productHostWheelFilterAdded && _productHostWheelFilter != null)
            {
                try
                {
                    Application.RemoveMessageFilter(_productHostWheelFilter);
                }
                catch
                {
                }

                _productHostWheelFilter = null;
                _productHostWheelFilterAdded = false;
            }

            if (_productTouchScroll != null)
            {
                _productTouchScroll.ValueChanged -= ProductTouchScroll_ValueChanged;
                _productTouchScroll = null;
            }

            DisposeProductCardPool();
            // The cached card layout size is reset to -1, a value no real width or height can
            // have.
            _lastProductCardLayoutWidth = -1;
            _lastProductCardLayoutHeight = -1;

            if (_headerCloudBadgeTip != null)
            {
                _headerCloudBadgeTip.Dispose();
                _headerCloudBadgeTip = null;
            }
        }

        public void RequestNetworkStatusRefresh()
        {
            // A public entry that other forms can call; overlapping requests are dropped by the
            // gate in ScheduleNetworkStatusProbe.
            ScheduleNetworkStatusProbe();
        }

        private void ScheduleNetworkStatusProbe()
        {
            // The gate is changed from 0 to 1 atomically; if it is already 1 a probe is running
            // and this request is dropped. The finally block below sets it back to 0.
            if (Interlocked.CompareExchange(ref _networkProbeGate, 1, 0) != 0)
            {
                return;
            }

            // The URL is taken from the cloud base URL first, then the ApiBaseUrl setting, then
            // the empty string, and it is read on the calling thread before the task starts.
            string url = CloudApiSettings.GetCloudBaseUrl(_appSettings) ?? _appSettings.GetValue("ApiBaseUrl", null) ?? string.Empty;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The previous state is captured before the refresh so the offline-to-online
                    // change can be detected below.
                    bool wasOnline = _wasOnlineLastProbe;
                    await NetworkService.RefreshAsync(url).ConfigureAwait(false);
                    bool online = NetworkService.IsOnline();
                    _wasOnlineLastProbe = online;

                    bool? cloudCatalog200;
                    // The catalog check runs only when the minimum cloud settings exist; missing
                    // settings and any exception from the probe both give false, so this probe
                    // never stores null.
                    if (PosBootstrapGuard.HasMinimumCloudCatalogSettings(_appSettings))
                    {
                        try
                        {
                            bool ok = await CloudCatalogReachabilityProbe.TryIsProductCategoriesHttp200Async(
                                _appSettings, CancellationToken.None).ConfigureAwait(false);
                            cloudCatalog200 = ok;
                        }
                        catch
                        {
                            cloudCatalog200 = false;
                        }
                    }
                    else
                    {
                        cloudCatalog200 = false;
                    }

                    try
                    {
                        // A failure to persist the online state is ignored, so it does not affect
                        // the badge update or the sync steps below.
                        _appSettings.Upsert("LastOnlineState", online ? "true" : "false");
                    }
                    catch
                    {
                        // ignore
                    }

                    // Checked before posting; the catch blocks below cover the form being
                    // disposed, or its handle lost, between this check and BeginInvoke.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }

                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            // The cached result is written only inside the posted delegate, so on
                            // this path the badge and the field are updated together on the UI
                            // thread.
                            _lastCloudCatalogHttp200Ok = cloudCatalog200;
                            ApplyHeaderCloudBadgeFromCache();
                        }));
                    }
                    catch (ObjectDisposedException)
                    {
                        // Form/Control dispose yarışı; sessizce atla.
                    }
                    catch (InvalidOperationException)
                    {
                        // Handle hazır değil; sessizce atla.
                    }

                    // A change from offline to online runs the reconnect sync; staying online only
                    // schedules a non-forced pending upload; while offline nothing is started.
                    if (online)
                    {
                        if (!wasOnline)
                        {
                            TriggerReconnectSync();
                        }
                        else
                        {
                            TrySchedulePendingSalesSync(false);
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _networkProbeGate, 0);
                }
            });
        }

        private void TriggerReconnectSync()
        {
            // After reconnecting, the catalog is refreshed through
            // RefreshCatalogAfterManualBootstrap, and the live sync is then restarted on the UI
            // thread, posted with BeginInvoke when the callback arrives on another thread.
            OfflineReconnectService.RunAfterOnline(_appSettings, RefreshCatalogAfterManualBootstrap, () =>
            {
                if (IsDisposed)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => _catalogLiveSync?.Restart()));
                    return;
                }

                _catalogLiveSync?.Restart();
            });
        }

        /// <summary>
        /// Starts one background upload of the sales waiting in the local queue, unless one is
        /// already running. Without <paramref name="force"/> it runs only while online and with
        /// something queued. The header badge is refreshed afterwards.
        /// </summary>
        private void TrySchedulePendingSalesSync(bool force)
        {
            if (IsDisposed)
                return;
            // Works like the probe gate: only one upload task at a time, and requests made while
            // one runs are dropped, not queued.
            if (Interlocked.CompareExchange(ref _pendingSyncGate, 1, 0) != 0)
                return;
            Task.Run(async () =>
            {
                try
                {
                    var sync = new PosSyncClientService(_appSettings);
                    // force skips both the online check and the pending-count check; without it,
                    // the upload runs only when online and CountPendingSyncWake is above zero.
                    if (force || (NetworkService.IsOnline() && sync.CountPendingSyncWake() > 0))
                        await sync.SyncPendingSalesAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The task is fire-and-forget, so exceptions are logged and not rethrown.
                    SaleSyncLog.Sync("scheduled sync exception=" + ex.Message);
                }
                finally
                {
                    // The gate is released before the badge refresh is posted, so a refresh that
                    // fails cannot leave uploads blocked.
                    Interlocked.Exchange(ref _pendingSyncGate, 0);
                    try
                    {
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(ApplyHeaderCloudBadgeFromCache));
                    }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                }
            });
        }

        /// <summary>Pushes a just-saved sale or collection out at once.</summary>
        private void SyncPendingSalesImmediately()
        {
            // Forcing means the upload is attempted even if the last probe reported offline,
            // unless another upload already holds the gate.
            TrySchedulePendingSalesSync(true);
        }

        /// <summary>Başlık rozeti: bulut erişimi, SignalR ve bekleyen satış durumunu gösterir.</summary>
        private void ApplyHeaderCloudBadgeFromCache()
        {
            if (lblHeaderCloudSyncBadge == null)
            {
                return;
            }

            // The badge has four cases in this order: settings missing, reachability unknown
            // (null), unreachable, and reachable; in the reachable case the live hub and the
            // pending count decide the colour.
            bool hasSettings = PosBootstrapGuard.HasMinimumCloudCatalogSettings(_appSettings);
            bool? reachable = _lastCloudCatalogHttp200Ok;
            bool canSell = PosBootstrapGuard.CanOperateSales(_appSettings);
            // The pending count comes from the form's own _posSyncClient, not from the instance
            // created for each upload.
            int pendingSales = _posSyncClient.CountPendingSales();
            string text;
            string tip;
            Color bg;
            Color fg;

            if (!hasSettings)
            {
                text = canSell ? "Yerel" : "Çevrimdışı";
                tip = canSell
                    ? "Bulut ayarları eksik; satışlar yerelde kaydedilir."
                    : "Bulut için CloudBaseUrl, ApiKey, TenantId ve FirmaId doldurulmalı.";
                bg = canSell ? Color.FromArgb(230, 126, 34) : Color.FromArgb(198, 40, 40);
                fg = Color.White;
            }
            else if (reachable == null)
            {
                text = canSell ? "Yerel" : "…";
                tip = canSell
                    ? "İnternet/API kontrol ediliyor; yerel katalog ile satışa devam edebilirsiniz."
                    : "Bulut API kontrol ediliyor.";
                bg = canSell ? Color.FromArgb(230, 126, 34) : Color.FromArgb(230, 232, 238);
                fg = canSell ? Color.White : Color.FromArgb(90, 94, 102);
            }
            else if (reachable == false)
            {
                text = "Yerel";
                tip = "İnternet veya bulut API yok; satışlar SQLite'a kaydedilir, bağlantı gelince buluta aktarılır.";
                if (pendingSales > 0)
                {
                    tip += " Bekleyen satış: " + pendingSales.ToString(CultureInfo.InvariantCulture) + ".";
                }
                bg = Color.FromArgb(230, 126, 34);
                fg = Color.White;
            }
            else
            {
                bool canUseRt = _catalogLiveSync != null && _catalogLiveSync.IsHubConnected;
                // Pending sales without a live hub show the blue sync state. For example, 3
                // pending with the hub down gives the text Senkron; 3 pending with the hub
                // connected gives Canlı in green, with the count added to the tooltip.
                if (pendingSales > 0 && !canUseRt)
                {
                    text = "Senkron";
                    tip = "Buluta bağlı; bekleyen " + pendingSales.ToString(CultureInfo.InvariantCulture) + " satış aktarılıyor.";
                    bg = Color.FromArgb(21, 101, 192);
                    fg = Color.White;
                }
                else
                {
                    text = canUseRt ? "Canlı" : "Çevrimiçi";
                    tip = canUseRt
                        ? "SignalR açık; ürün/fiyat değişiklikleri otomatik yansır."
                        : "Bulut erişilebilir; SignalR yoksa periyodik katalog güncellemesi yapılır.";
                    if (pendingSales > 0)
                    {
                        tip += " Bekleyen satış: " + pendingSales.ToString(CultureInfo.InvariantCulture) + ".";
                    }
                    bg = Color.FromArgb(46, 125, 50);
                    fg = Color.White;
                }
            }

            // The spaces pad the text so the coloured background extends past the words.
            lblHeaderCloudSyncBadge.Text = "  " + text + "  ";
            lblHeaderCloudSyncBadge.BackColor = bg;
            lblHeaderCloudSyncBadge.ForeColor = fg;
            // The tooltip is set only if the tooltip component exists; the text and colours are
            // applied either way.
            if (_headerCloudBadgeTip != null)
            {
                _headerCloudBadgeTip.SetToolTip(lblHeaderCloudSyncBadge, tip);
            }
        }

        /// <summary>Yazarkasa ayarları kapatıldığında üst çubuktaki aktif mod düğmesini senkronize eder.</summary>
        public void RefreshFiscalOnlineHeader()
        {
            // A public wrapper so other forms can redraw the fiscal mode button.
            ApplyFiscalOnlineHeaderChrome();
        }

        private void ApplyFiscalOnlineHeaderChrome()
        {
            if (btnHeaderFiscalMode == null || btnHeaderFiscalMode.IsDisposed)
            {
                return;
            }

            bool online = YazarkasaIniStore.IsFiscalOnline();
            // The button shows the current mode, green for Online and red for Offline.
            btnHeaderFiscalMode.Text = online ? "Online" : "Offline";
            if (online)
            {
                ApplyTouchColoredFlat(
                    btnHeaderFiscalMode,
                    Color.FromArgb(46, 125, 50),
                    Color.White);
            }
            else
            {
                ApplyTouchColoredFlat(
                    btnHeaderFiscalMode,
                    Color.FromArgb(198, 40, 40),
                    Color.White);
            }

            if (_headerCloudBadgeTip != null)
            {
                _headerCloudBadgeTip.SetToolTip(
                    btnHeaderFiscalMode,
                    online
                        ? "Yazarkasa entegrasyonu aktif. Bu buton interneti kapatmaz."
                        : "Yazarkasa kullanılmıyor. Satışlar yerelde kaydedilir; bulut senkronu devam eder.");
            }

            if (btnHeaderSettings != null && !btnHeaderSettings.IsDisposed)
            {
                string connectBrand = YazarkasaIniStore.GetActiveBrand();
                // Whether connecting is allowed depends on the fiscal mode, the yazarkasa setting,
                // the active brand and whether a connect is already running.
                btnHeaderSettings.Enabled = CashRegisterConnectGate.ShouldEnableConnectButton(
                    online,
                    YazarkasaIniStore.IsYazarkasaEnabled(),
                    connectBrand,
                    _yazarkasaConnectInProgress);
                ApplyPavoHeaderConnectChrome(connectBrand);
                if (_headerCloudBadgeTip != null)
                {
                    // The tooltip is chosen in priority order: connect in progress, PAVO
                    // connected, online mode, INPOS enabled while offline, and otherwise the
                    // offline explanation.
                    string connectTip = _yazarkasaConnectInProgress
                        ? "Yazarkasa bağlantısı sürüyor."
                        : YazarkasaIniStore.IsPavoBrand(connectBrand) && PavoRuntime.LiveConnected
                            ? "PAVO yazarkasa bağlı."
                            : online
                                ? "Aktif yazarkasa markasına bağlan."
                                : YazarkasaIniStore.IsInposBrand(connectBrand) && YazarkasaIniStore.IsYazarkasaEnabled()
                                    ? "INPOS bağlantısını başlat. Satış modu değişmez."
                                    : "Offline modda yazarkasaya bağlanılamaz. Önce Online'a geçin.";
                    _headerCloudBadgeTip.SetToolTip(
                        btnHeaderSettings,
                        connectTip);
                }
            }
        }

        private void ApplyPavoHeaderConnectChrome(string connectBrand)
        {
            if (btnHeaderSettings == null || btnHeaderSettings.IsDisposed)
            {
                return;
            }

            // The button is changed only when PAVO mode is active, or when its text still says
            // PAVO is connected and so needs resetting. For example, after switching the brand
            // away from PAVO, pavoModePermits is false but wasConnected is true, so the text goes
            // back to Yazarkasa Bağlan.
            bool pavoModePermits = YazarkasaIniStore.IsPavoBrand(connectBrand) && YazarkasaIniStore.IsYazarkasaEnabled();
            bool pavoReady = pavoModePermits && PavoRuntime.LiveConnected;
            bool wasConnected = string.Equals(btnHeaderSettings.Text, "PAVO Bağlı", StringComparison.Ordinal);
            if (!pavoModePermits && !wasConnected)
            {
                return;
            }

            if (pavoReady)
            {
                btnHeaderSettings.Text = "PAVO Bağlı";
                ApplyTouchColoredFlat(btnHeaderSettings, Color.FromArgb(46, 125, 50), Color.White);
                return;
            }

            btnHeaderSettings.Text = "Yazarkasa Bağlan";
            ApplyTouchLightChrome(
                btnHeaderSettings,
                Color.White,
                Color.FromArgb(56, 60, 70));
            // The appearance values are set again with their Use flags turned on, so that these
            // colours and the border are the ones drawn.
            btnHeaderSettings.Appearance.BackColor = Color.White;
            btnHeaderSettings.Appearance.ForeColor = Color.FromArgb(56, 60, 70);
            btnHeaderSettings.Appearance.BorderColor = Color.FromArgb(210, 214, 222);
            btnHeaderSettings.Appearance.Options.UseBackColor = true;
            btnHeaderSettings.Appearance.Options.UseForeColor = true;
            btnHeaderSettings.Appearance.Options.UseBorderColor = true;
        }

        private bool IsFiscalModeChangeBlocked()
        {
            // A mode change is blocked while any yazarkasa or receipt-print lock counter is above
            // zero, while a connect is running, or while a PayGo receipt is waiting for payment.
            return _yazarkasaUiLock > 0 || _yazarkasaConnectInProgress || _paygoOpenReceiptAwaitingPayment || _receiptPrintUiLock > 0;
        }

        private async void btnHeaderFiscalMode_Click(object? sender, EventArgs e)
        {
            if (IsFiscalModeChangeBlocked())
            {
                TortadorMessageBox.Show(this, "Devam eden yazarkasa işlemi tamamlandıktan sonra çalışma modu değiştirilebilir.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Switching from Online to Offline happens at once with no device call; switching to
            // Online requires yazarkasa use to be enabled.
            if (YazarkasaIniStore.IsFiscalOnline())
            {
                YazarkasaIniStore.SetFiscalOnline(false);
                ApplyFiscalOnlineHeaderChrome();
                ScheduleFocusBarcodeInput();
                return;
            }

            if (!YazarkasaIniStore.IsYazarkasaEnabled())
            {
                TortadorMessageBox.Show(this, "Online mod için yazarkasa kullanımı aktif olmalıdır.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ScheduleFocusBarcodeInput();
                return;
            }

            YazarkasaIniStore.SetFiscalOnline(true);
            ApplyFiscalOnlineHeaderChrome();
            // ConfigureAwait(true) returns to the UI thread, so focusing the barcode input
            // afterwards runs on that thread.
            await ConnectActiveCashRegisterAsync(false, false, true).ConfigureAwait(true);
            ScheduleFocusBarcodeInput();
        }
    }
}
