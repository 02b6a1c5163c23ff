/*
 * Maps the F5, F7 and F9 keys onto the cash, card and credit pay buttons, handles the header's
 * cloud and settings buttons, and offers two catalog refresh entry points that may be called from
 * any thread. A pay key is filtered in TryHandleSalePayShortcut and debounced through the shared
 * _payShortcutTick. It is then queued with BeginInvoke, so InvokeExistingPayButtonClick runs that
 * button's own click handler after the key message is done, with _payShortcutBusy blocking
 * re-entry.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Web.WebView2.WinForms;
using BrilaTro.Forms;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>Əsas satış pəncərəsi.</summary>
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Returns true when the key is consumed and false to let it pass on; while the firm is
        /// suspended every key is consumed here and shows the lock form, before the key is even
        /// checked.
        /// </summary>
        private bool TryHandleSalePayShortcut(Keys key, bool isRepeat)
        {
            if (FirmSuspensionService.IsSuspended)
            {
                Forms.FirmSuspendedLockForm.ShowLock();
                return true;
            }

            SimpleButton payButton;
            if (key == Keys.F5)
            {
                payButton = btnPayCash;
            }
            else if (key == Keys.F7)
            {
                payButton = btnPayCard;
            }
            else if (key == Keys.F9)
            {
                payButton = btnPayCredit;
            }
            else
            {
                return false;
            }

            // Pay keys pressed with a modifier, such as Ctrl+F5, are passed on rather than treated
            // as shortcuts.
            if ((ModifierKeys & Keys.Modifiers) != 0)
            {
                return false;
            }

            // From here on a pay key is always swallowed, even when nothing runs, so auto-repeat
            // or a disabled button does not fall through to other handlers.
            if (isRepeat || payButton == null || payButton.IsDisposed || !payButton.Enabled)
            {
                return true;
            }

            if (IsSaleInProgress || IsSaleOperationsBlocked())
            {
                return true;
            }
            // A press at tick 10000 after one at 9700 gives 300, under 400, and is dropped; one at
            // 10500 gives 500 and goes through.
            int tickPay = Environment.TickCount;
            if (Math.Abs(tickPay - _payShortcutTick) < 400)
            {
                return true;
            }

            _payShortcutTick = tickPay;

            BeginInvoke((Action)(() => InvokeExistingPayButtonClick(payButton)));

            return true;
        }

        private void InvokeExistingPayButtonClick(SimpleButton target)
        {
            // State is checked again because it may have changed between queuing and running the
            // call.
            if (_payShortcutBusy || IsDisposed || target == null || target.IsDisposed
                || !target.Enabled || IsSaleInProgress
                || IsSaleOperationsBlocked())
            {
                return;
            }

            // The flag stays set while the handler runs, so a shortcut reaching here during it
            // returns early; finally clears it even if the handler throws.
            _payShortcutBusy = true;
            try
            {
                // Only the three known pay buttons are dispatched; any other target does nothing.
                if (target == btnPayCash)
                {
                    btnPayCash_Click(target, EventArgs.Empty);
                }
                else if (target == btnPayCard)
                {
                    btnPayCard_Click(target, EventArgs.Empty);
                }
                else if (target == btnPayCredit)
                {
                    btnPayCredit_Click(target, EventArgs.Empty);
                }
            }
            finally
            {
                _payShortcutBusy = false;
            }
        }
        

        private void btnHeaderCloudConnection_Click(object sender, EventArgs e)
        {
            AppSettingsService settings = new AppSettingsService();
            // The account sync starts in the background before the dialog opens; network status
            // and sale state are refreshed only after it closes.
            PosAccountSyncRunner.RunInBackground(settings, "cloud-button-click");
            using (CloudConnectionForm form = new CloudConnectionForm())
            {
                form.ShowDialog(this);
                RequestNetworkStatusRefresh();
                RefreshBootstrapSaleStateAfterSettings();
            }
            ScheduleFocusBarcodeInput();
        }
        private void btnHeaderSettings_Click(object sender, EventArgs e)
        {
            ConnectYazarkasaFromHeader();
            ScheduleFocusBarcodeInput();
        }

        /// <summary>Manual catalog sync from cloud.</summary>
        public void RefreshCatalogAfterManualBootstrap()
        {
            // Off the UI thread this re-posts itself and returns at once, so the refresh runs
            // later on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => RefreshCatalogAfterManualBootstrap()));
                return;
            }

            FastSalePanelRenderLog.Write(
                nameof(RefreshCatalogAfterManualBootstrap),
                "stage=manual-bootstrap");

            ReloadBootstrapCatalogAndLockFlag(true);
            // Runs after the reload so the lock chrome reflects the newly loaded lock flag.
            ApplySaleOperationLockChrome();
        }

        /// <summary>Background product-only sync.</summary>
        public void RefreshCatalogAfterLiveSync()
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => RefreshCatalogAfterLiveSync()));
                return;
            }

            FastSalePanelRenderLog.Write(
                nameof(RefreshCatalogAfterLiveSync),
                "stage=live-sync-callback");

            // Unlike the manual path, this only updates product fields from SQLite and notifies
            // open product forms, without reloading the catalog or lock flag.
            ApplySilentProductFieldUpdatesFromSqlite();
            PosModalUiGuard.NotifyOpenProductsFormsInboundRefresh();
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Components are released only on an explicit Dispose call, not from the finalizer
            // path.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
