/*
 * Runs one background sync pass after the connection returns. Pending sales go first. Then, if
 * cloud catalog settings exist, it syncs accounts and meal vouchers and downloads the catalog. A
 * successful download adds a UI refresh, an outbound product drain and a fast-sale menu sync, and
 * the catalog hub is restarted at the end. A static gate allows one pass at a time. A call made
 * while a pass is running returns at once and is not queued. Most steps catch their own failures
 * so that later steps still run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Bağlantı geri geldiğinde bekleyen satışları, hesapları ve katalogu arka planda senkronize eder.
    /// </summary>
    public static class OfflineReconnectService
    {
        /// <summary>
        /// 0 means idle and 1 means a pass is running.
        /// </summary>
        private static int _syncGate;

        public static void RunAfterOnline(AppSettingsService settings, Action refreshCatalogUi, Action restartCatalogHub)
        {
            if (settings == null)
            {
                return;
            }

            // Only the caller that changes the gate from 0 to 1 starts a pass.
            if (Interlocked.CompareExchange(ref _syncGate, 1, 0) != 0)
            {
                return;
            }

            // Fire-and-forget: the method returns before any sync has run.
            Task.Run(async () =>
            {
                try
                {
                    // Sales sync runs when the setting is missing, because the default is true.
                    if (settings.GetBool("PosSyncEnabled", true))
                    {
                        try
                        {
                            var salesSync = new PosSyncClientService(settings);
                            // Runs before the pending-sales send so that its effect applies to
                            // this same pass.
                            salesSync.UnblockTransientFailuresAfterReconnect();
                            await salesSync.SyncPendingSalesAsync().ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }

                    if (PosBootstrapGuard.HasMinimumCloudCatalogSettings(settings))
                    {
                        try
                        {
                            await new PosPosAccountSyncService(settings).EnsureSyncedAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            PosAccountSyncLog.Error("reconnect-pos " + ex.Message);
                        }

                        try
                        {
                            await new PosMealVoucherSyncService(settings).EnsureSyncedAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Services.MealVoucherSyncLog.Error("reconnect-meal " + ex.Message);
                        }

                        var sync = new ProductCatalogSyncService(settings);
                        // An exception here is not caught locally. It goes to the outer catch,
                        // which skips the hub restart, and the gate is still released.
                        var r = await sync.SyncFromCloudAsync().ConfigureAwait(false);
                        if (r.Success)
                        {
                            ProductGroupSyncAlert.ShowBackground(r.MissingProductGroups, r.AmbiguousProductGroups);
                            // The callbacks run on a thread-pool thread, so UI work inside them
                            // must be marshalled by the caller; their exceptions are swallowed.
                            try { refreshCatalogUi?.Invoke(); } catch { }
                            try
                            {
                                // The outbound drain is awaited before the menu sync, so the two
                                // steps never overlap.
                                await ProductOutboundSyncService.DrainPendingAndWaitAsync(settings).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                FastSaleMenuSyncLog.Error("reconnect-outbound " + (ex.Message ?? string.Empty));
                            }

                            try
                            {
                                await new FastSaleMenuSyncService(settings).SyncAfterOnlineAsync().ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                FastSaleMenuSyncLog.Error("reconnect-menu " + (ex.Message ?? string.Empty));
                            }
                        }

                        // The hub restarts whether the catalog download succeeded or reported
                        // failure.
                        try { restartCatalogHub?.Invoke(); } catch { }
                    }
                }
                catch
                {
                }
                finally
                {
                    // Releasing the gate in finally lets a later reconnect run even after this
                    // pass failed.
                    Interlocked.Exchange(ref _syncGate, 0);
                }
            });
        }
    }
}
