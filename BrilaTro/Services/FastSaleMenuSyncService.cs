/*
 * Keeps the local quick-sale menu tables (FastSaleGroups and FastSaleItems) in step with a single
 * cloud quick-menu document, using a GET, a revision-checked POST and local state kept through
 * FastSaleMenuSyncState. All entry points pass through one static gate, so only one sync runs per
 * process at a time. A request that arrives while a sync is running sets a pending flag, and that
 * flag schedules a debounced background run once the current sync ends. The first sync picks one
 * of scenarios A to D from whether the cloud document exists, whether it has groups, and whether
 * local groups exist. Later syncs compare the cloud revision and the local dirty flag with the
 * last synced revision, then pull, push, merge or record a conflict. Groups and products are
 * matched only by cloud id; cloud products with no local match are stored as unmatched and
 * retried, and a local push is held while any active menu product has no cloud id.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Dapper;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Buluttaki POS Hızlı Satış ürün menüsü ile yerel FastSale* tabloları senkronlar.
    /// Ad/barkod ile kayıt UYDURMAZ: sadece CloudId eşleşmesi. Profesyonel revizyon: <c>GET /api/pos-sync/quick-menu</c>, <c>POST /api/pos-sync/quick-menu/upsert</c>, <c>pos_fast_sale_menu_*</c>.
    /// Eşleşmeyen CloudId ürünler asla katalog olarak içeri alınmaz.
    /// </summary>
    public sealed class FastSaleMenuSyncService
    {
        /// <summary>
        /// Each new request within this window restarts the one-shot timer, so a burst of requests
        /// leads to a single background run about 500 ms after the last one.
        /// </summary>
        private const int BackgroundDebounceMs = 500;

        /// <summary>
        /// Guards creating and resetting the debounce timer, so two callers cannot each create a
        /// timer at the same moment.
        /// </summary>
        private static readonly object BackgroundGate = new object();
        /// <summary>
        /// 1 while a sync holds the gate, 0 otherwise. It is changed only through Interlocked and
        /// is static, so every instance of the service shares one gate.
        /// </summary>
        private static int _syncGate;
        /// <summary>
        /// Set to 1 when a sync or background run is refused because one is already active. The
        /// code that releases the gate reads it and clears it in one Interlocked.Exchange, then
        /// requests one more background run.
        /// </summary>
        private static int _syncPending;
        /// <summary>
        /// 1 while a background task is queued or running. It stops timer callbacks from starting
        /// overlapping tasks.
        /// </summary>
        private static int _bgRunning;
        /// <summary>
        /// One-shot timer (period Infinite). It is created once and afterwards only re-armed with
        /// Change.
        /// </summary>
        private static System.Threading.Timer _bgDebounceTimer;

        private readonly AppSettingsService _settings;
        private readonly FastSaleLocalService _local;

        /// <summary>Bulut menüsü yerele yazıldıktan sonra tetiklenir (ör. Hızlı Satış UI yenileme).</summary>
        public static event System.Action LocalMenuApplied;

        /// <summary>
        /// A null argument gets a fresh AppSettingsService. The local store is always created here,
        /// while the gate and timer state stay static and shared by all instances.
        /// </summary>
        public FastSaleMenuSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
            _local = new FastSaleLocalService();
        }

        /// <summary>
        /// İlk senkron yalnız ilk açılışta; sonraki açılışlarda sessiz canlı senkron.
        /// UI thread üstünden çağrılır; asla beklenmez.
        /// </summary>
        public static void RequestBackgroundSync(AppSettingsService settings = null)
        {
            lock (BackgroundGate)
            {
                if (_bgDebounceTimer == null)
                {
                    // Fires once after the debounce delay. The lambda captures the settings passed
                    // to the call that created the timer; later calls that only re-arm it with
                    // Change keep running with those first settings.
                    _bgDebounceTimer = new System.Threading.Timer(_ => RunBackground(settings), null, BackgroundDebounceMs, System.Threading.Timeout.Infinite);
                }
                else
                {
                    try
                    {
                        // Pushes the due time back from now. For example, calls at 0 ms and 300 ms
                        // lead to a single run at about 800 ms.
                        _bgDebounceTimer.Change(BackgroundDebounceMs, System.Threading.Timeout.Infinite);
                    }
                    catch (ObjectDisposedException)
                    {
                        // If Change throws ObjectDisposedException, a new timer replaces the old
                        // one and captures the settings of this call.
                        _bgDebounceTimer = new System.Threading.Timer(_ => RunBackground(settings), null, BackgroundDebounceMs, System.Threading.Timeout.Infinite);
                    }
                }
            }
        }

        private static void RunBackground(AppSettingsService settings)
        {
            // Only the caller that moves the flag from 0 to 1 starts a task. Any other caller
            // marks the work as pending and returns, and the running task's finally block picks
            // that up.
            if (Interlocked.CompareExchange(ref _bgRunning, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _syncPending, 1);
                return;
            }

            // The sync work goes to the thread pool, so the timer callback returns at once and
            // nothing waits for the sync.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var sync = new FastSaleMenuSyncService(settings);
                    // Picks live or initial sync from the first-sync flag. SyncLiveAsync falls
                    // back to the initial path on its own, so an out-of-date flag here only
                    // decides which method is entered.
                    if (FastSaleMenuSyncState.IsFirstSyncCompleted(settings))
                        await sync.SyncLiveAsync().ConfigureAwait(false);
                    else
                        await sync.SyncInitialAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // No caller awaits this task, so exceptions are logged and dropped instead of
                    // being rethrown.
                    FastSaleMenuSyncLog.Error("background " + (ex.Message ?? string.Empty));
                }
                finally
                {
                    // The running flag is cleared before the pending check, so the run requested
                    // below can get past the CompareExchange in RunBackground.
                    Interlocked.Exchange(ref _bgRunning, 0);
                    // Exchange reads and clears the flag in one step, so one pending mark leads to
                    // exactly one new request even when several threads check it.
                    if (Interlocked.Exchange(ref _syncPending, 0) == 1)
                        RequestBackgroundSync(settings);
                }
            });
        }

        /// <summary>Çevrimdışı→çevrimiçi / ilk ürün sync sonrası menüyü buluta hizalar.</summary>
        public System.Threading.Tasks.Task<FastSaleMenuSyncResult> SyncAfterOnlineAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Chooses the path from the persisted first-sync flag. Both target methods take the
            // gate themselves.
            if (FastSaleMenuSyncState.IsFirstSyncCompleted(_settings))
                return SyncLiveAsync(cancellationToken);

            return SyncInitialAsync(cancellationToken);
        }

        /// <summary>App açılışı — ilk başarılı menü senkronu için bir kez.</summary>
        public async System.Threading.Tasks.Task<FastSaleMenuSyncResult> SyncInitialAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Does not wait when another sync holds the gate. It returns Skip, and the pending
            // flag set in TryEnterSync makes ExitSync schedule a background run later.
            if (!TryEnterSync())
                return FastSaleMenuSyncResult.Skip("Hızlı menü senkronu zaten çalışıyor.");

            try
            {
                return await SyncInitialCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The gate is released in finally, so an early return or an exception cannot leave
                // it held.
                ExitSync();
            }
        }

        /// <summary>Canlı senkron: sessiz GET → karşılaştır → biliniyorsa yaz; UI engellenmez.</summary>
        public async System.Threading.Tasks.Task<FastSaleMenuSyncResult> SyncLiveAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            if (!TryEnterSync())
                return FastSaleMenuSyncResult.Skip("Hızlı menü senkronu zaten çalışıyor.");

            try
            {
                // Runs before the first-sync flag is read, so the check below sees state for the
                // current scope.
                FastSaleMenuSyncState.EnsureScope(_settings);
                // The core methods do not take the gate, so falling back to the initial core while
                // holding it cannot block.
                if (!FastSaleMenuSyncState.IsFirstSyncCompleted(_settings))
                    return await SyncInitialCoreAsync(cancellationToken).ConfigureAwait(false);

                return await SyncLiveCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                ExitSync();
            }
        }

        /// <summary>
        /// Compare-and-set from 0 to 1. A caller that loses records a pending request so the work
        /// is not lost.
        /// </summary>
        private static bool TryEnterSync()
        {
            if (Interlocked.CompareExchange(ref _syncGate, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _syncPending, 1);
                return false;
            }

            return true;
        }

        private void ExitSync()
        {
            Interlocked.Exchange(ref _syncGate, 0);
            // Reads and clears the pending flag in one step and turns any request that was refused
            // meanwhile into a single debounced background sync.
            if (Interlocked.Exchange(ref _syncPending, 0) == 1)
                RequestBackgroundSync(_settings);
        }

        private async System.Threading.Tasks.Task<FastSaleMenuSyncResult> SyncInitialCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Run order: scope, settings, connectivity, product cloud ids, then GET. Any skip
                // before the GET leaves local tables untouched.
                FastSaleMenuSyncState.EnsureScope(_settings);
                if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings))
                    return FastSaleMenuSyncResult.Skip("Bulut API ayarları eksik.");

                if (!await EnsureOnlineAsync().ConfigureAwait(false))
                    return FastSaleMenuSyncResult.Skip("Çevrimdışı; yerel hızlı menü korundu.");

                // Menu products without a cloud id are pushed out and awaited first, so
                // BuildUpsertFromLocal can later resolve as many links as possible.
                await EnsureMenuProductCloudIdsAsync().ConfigureAwait(false);

                // Checked again after the awaits above. If the first sync is already marked done
                // by now, the live path handles it instead.
                if (FastSaleMenuSyncState.IsFirstSyncCompleted(_settings))
                    return await SyncLiveCoreAsync(cancellationToken).ConfigureAwait(false);

                // The tuple holds (HTTP success and parsed, parsed body). A failed request,
                // unreadable body or missing data ends the run with Fail before any local write.
                var respTuple = await GetQuickMenuAsync(cancellationToken).ConfigureAwait(false);
                var resp = respTuple.Item2;
                if (!respTuple.Item1 || resp == null || resp.Data == null)
                    return FastSaleMenuSyncResult.Fail("Hızlı menü GET başarısız. Yerel kayıtlar korundu.");

                var cloud = resp.Data;
                var localGroups = _local.GetAllGroupsOrdered();
                // Counts every local group, inactive ones included, so a menu made only of
                // inactive groups still counts as local content.
                var hasLocal = localGroups.Count > 0;

                FastSaleMenuSyncLog.Info(
                    $"get exists={(cloud.Exists ? 1 : 0)} revision={cloud.Revision} cloudGroups={(cloud.Groups == null ? 0 : cloud.Groups.Count)} localGroups={localGroups.Count} firstDone=0");

                // A conflict already recorded for this exact revision stops the run, so the same
                // rejected merge is not posted again.
                if (FastSaleMenuSyncState.HasOpenConflict(_settings, cloud.Revision))
                {
                    FastSaleMenuSyncLog.Info("scenario=C skip-open-conflict revision=" + cloud.Revision);
                    return FastSaleMenuSyncResult.Skip("Açık hızlı menü çakışması; aynı POST tekrarlanmadı.");
                }

                // Scenario choice: no cloud document leads to A; a document with no groups leads
                // to D; cloud groups with no local groups lead to B; content on both sides leads
                // to C.
                if (!cloud.Exists)
                    return await RunScenarioAAsync(hasLocal, cancellationToken).ConfigureAwait(false);

                if (cloud.Groups == null || cloud.Groups.Count == 0)
                    return RunScenarioD(hasLocal, cloud);

                if (!hasLocal)
                    return RunScenarioB(cloud);

                return await RunScenarioCAsync(cloud, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception, including one rolled back inside ApplyCloudDocument, becomes a
                // Fail result that carries the message.
                FastSaleMenuSyncLog.Error(ex.Message);
                return FastSaleMenuSyncResult.Fail("Hızlı menü senkronu hata verdi; yerel kayıtlar korundu. " + ex.Message);
            }
        }

        /// <summary>
        /// Post-first-sync path. It uses the dirty flag (local changes not yet pushed) and the last
        /// synced revision to decide between pull, push, repair, merge and conflict.
        /// </summary>
        private async System.Threading.Tasks.Task<FastSaleMenuSyncResult> SyncLiveCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings))
                    return FastSaleMenuSyncResult.Skip("Bulut API ayarları eksik.");

                if (!await EnsureOnlineAsync().ConfigureAwait(false))
                    return FastSaleMenuSyncResult.Skip("Çevrimdışı; yerel hızlı menü korundu.");

                await EnsureMenuProductCloudIdsAsync().ConfigureAwait(false);

                var respTuple = await GetQuickMenuAsync(cancellationToken).ConfigureAwait(false);
                var resp = respTuple.Item2;
                if (!respTuple.Item1 || resp == null || resp.Data == null)
                    return FastSaleMenuSyncResult.Fail("Hızlı menü GET başarısız. Yerel kayıtlar korundu.");

                var cloud = resp.Data;
                var dirty = FastSaleMenuSyncState.IsDirty(_settings);
                var lastRev = FastSaleMenuSyncState.LastRevision(_settings);
                var applied = false;

                FastSaleMenuSyncLog.Info(
                    $"live exists={(cloud.Exists ? 1 : 0)} revision={cloud.Revision} last={lastRev} dirty={(dirty ? 1 : 0)}");

                if (!cloud.Exists)
                {
                    TryApplyUnmatched(cloud, ref applied);
                    // With no cloud document, local content is pushed with expected revision 0
                    // only when there are unpushed local changes. Otherwise the local menu is kept
                    // and nothing is sent.
                    if (dirty)
                        return await PushLocalAsync(0, cloud, "live-create", cancellationToken).ConfigureAwait(false);

                    return FastSaleMenuSyncResult.Ok("Bulut kaydı yok; yerel hızlı menü silinmedi.", "live-exists-false", false);
                }

                // An open conflict at this revision blocks pushing dirty changes. The unmatched
                // retry above still adds any products that now match.
                if (FastSaleMenuSyncState.HasOpenConflict(_settings, cloud.Revision) && dirty)
                {
                    TryApplyUnmatched(cloud, ref applied);
                    return FastSaleMenuSyncResult.Skip("Açık revizyon çakışması; aynı POST tekrarlanmadı.");
                }

                // Same revision as last time means the cloud has not changed since the last sync,
                // so only local state can need sending.
                if (cloud.Revision == lastRev)
                {
                    TryApplyUnmatched(cloud, ref applied);
                    var buildSame = BuildUpsertFromLocal();
                    if (buildSame.IsIncomplete)
                        return HoldIncompletePush(buildSame, "live-same-revision");

                    if (!dirty)
                    {
                        // Repair push when the cloud is unchanged and nothing is dirty, but local
                        // groups hold more resolved products than the cloud, or an earlier push
                        // was held for product ids. For example, a local group with 5 resolved
                        // products against 3 in the cloud gets posted again at the current
                        // revision.
                        if (LocalMappedAheadOfCloud(cloud, buildSame) || FastSaleMenuSyncState.IsAwaitingProductIds(_settings))
                        {
                            FastSaleMenuSyncState.MarkLocalChanged(_settings);
                            return await PushLocalAsync(cloud.Revision, cloud, "live-repair", cancellationToken).ConfigureAwait(false);
                        }

                        if (applied)
                            RaiseLocalApplied();
                        return FastSaleMenuSyncResult.Ok("Aynı revizyon; yerel yazım atlandı.", "live-same-revision", applied);
                    }

                    // Dirty and cloud unchanged: the local menu is posted with the fetched
                    // revision as the expected one.
                    return await PushLocalAsync(cloud.Revision, cloud, "live-push", cancellationToken).ConfigureAwait(false);
                }

                if (!dirty)
                {
                    // Cloud moved and nothing local is pending, so the cloud wins. Mapped items
                    // are replaced, local groups with cloud ids missing from the cloud are
                    // deleted, local products without a cloud id are kept, and names and order are
                    // updated.
                    var unmatched = ApplyCloudDocument(cloud, replaceMappedItems: true, deleteMissingMapped: true, keepLocalOnlyProducts: true, updateMappedMetadata: true);
                    FastSaleMenuSyncState.SaveUnmatched(_settings, unmatched);
                    FastSaleMenuSyncState.MarkSynced(_settings, cloud.Revision, true);
                    RaiseLocalApplied();
                    FastSaleMenuSyncLog.Info($"live-applied revision={cloud.Revision} unmatched={unmatched.Count}");
                    return FastSaleMenuSyncResult.Ok("Bulut hızlı menü yerelde uygulandı.", "live-pull", true);
                }

                // Dirty and the cloud has moved, so the two are merged. Group cloud ids are filled
                // in and local groups are read before cloud-only groups are inserted. Groups
                // inserted below are then absent from this snapshot and are not compared in
                // CanSafeMerge.
                _local.AssignMissingCloudGroupIds();
                var localGroups = _local.GetAllGroupsOrdered();
                if (InsertCloudOnlyGroups(cloud))
                    applied = true;

                var build = BuildUpsertFromLocal();
                if (build.IsIncomplete)
                    return HoldIncompletePush(build, "live-merge");

                // If any group present on both sides differs in name, order or products, nothing
                // is posted. The conflict is stored with the cloud JSON and both sides are left as
                // they are.
                if (!CanSafeMerge(cloud, localGroups))
                {
                    FastSaleMenuSyncState.RecordConflict(
                        _settings,
                        "Canlı senkron: aynı CloudGroupId iki tarafta farklı. Yerel ve bulut korundu; otomatik ezme yok.",
                        cloud.Revision,
                        SerializeCloud(cloud));
                    if (applied)
                        RaiseLocalApplied();
                    return FastSaleMenuSyncResult.Ok("Çakışma kaydedildi; mevcut hızlı menüler korundu.", "live-conflict", applied);
                }

                if (applied)
                    RaiseLocalApplied();
                // The union of local groups and the cloud-only groups just inserted is posted at
                // the fetched revision.
                return await PushLocalAsync(cloud.Revision, cloud, "live-merge", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FastSaleMenuSyncLog.Error("live " + ex.Message);
                return FastSaleMenuSyncResult.Fail("Hızlı menü canlı senkronu hata verdi; yerel kayıtlar korundu. " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // A — ilk açılışta bulut yok
        // ------------------------------------------------------------------
        private async System.Threading.Tasks.Task<FastSaleMenuSyncResult> RunScenarioAAsync(bool hasLocal, System.Threading.CancellationToken cancellationToken)
        {
            // Empty on both sides: the menu is marked synced at revision 0 and the unmatched list
            // is cleared.
            if (!hasLocal)
            {
                FastSaleMenuSyncState.MarkSynced(_settings, 0, true);
                FastSaleMenuSyncState.SaveUnmatched(_settings, new List<FastSaleUnmatchedProduct>());
                FastSaleMenuSyncLog.Info("scenario=A empty-empty");
                return FastSaleMenuSyncResult.Ok("Bulutta ve yerelde hızlı menü yok.", "A", false);
            }

            // When the state says local pushes are held, the menu is marked synced at 0 without
            // posting, so the local menu is not sent.
            if (FastSaleMenuSyncState.ShouldHoldLocalPush(_settings))
            {
                FastSaleMenuSyncState.MarkSynced(_settings, 0, true);
                FastSaleMenuSyncLog.Info("scenario=A hold-local-push");
                return FastSaleMenuSyncResult.Ok("Firma değişimi: yerel hızlı menü yeni firmaya gönderilmedi.", "A", false);
            }

            // Groups without a cloud group id are left out of the upsert build, so ids are
            // assigned first to include every active group.
            _local.AssignMissingCloudGroupIds();
            // Marked dirty before posting, so a failed or held push leaves the change for a later
            // live sync to retry.
            FastSaleMenuSyncState.MarkLocalChanged(_settings);
            var build = BuildUpsertFromLocal();
            if (build.IsIncomplete)
                return HoldIncompletePush(build, "scenario-A");

            var payload = build.Request;
            // Expected revision 0 states that no cloud document exists yet.
            payload.ExpectedRevision = 0;

            var post = await PostQuickMenuAsync(payload, cancellationToken).ConfigureAwait(false);
            // On 409 the revision and document from the server's reply are stored when the reply
            // carries them; nothing local is changed.
            if (post.Conflict)
            {
                FastSaleMenuSyncState.RecordConflict(_settings,
                    "HTTP 409: bulut belgesi korundu, yerel menü silinmedi.",
                    post.Data != null ? post.Data.Revision : (long?)null,
                    SerializeCloud(post.Data));
                return FastSaleMenuSyncResult.Fail("Hızlı menü çakışması (409). Yerel kayıtlar korundu.");
            }

            if (!post.Success || post.Data == null)
                return FastSaleMenuSyncResult.Fail(post.Message ?? "Hızlı menü POST başarısız. Dirty korundu.");

            // The server's saved document must contain every posted group with no product ids that
            // were not posted. Otherwise the awaiting-product-ids flag is set and the menu is not
            // marked synced.
            if (!SavedProductLinksMatch(payload, post.Data))
            {
                FastSaleMenuSyncLog.Error("scenario=A saved-product-mismatch");
                FastSaleMenuSyncState.MarkAwaitingProductIds(_settings, true);
                return FastSaleMenuSyncResult.Fail("Hızlı menü kaydı doğrulanamadı; yerel bağlantılar korundu.");
            }

            // The revision returned by the server becomes the last synced revision. The unmatched
            // list is cleared because the local menu was the source.
            FastSaleMenuSyncState.MarkSynced(_settings, post.Data.Revision, true);
            FastSaleMenuSyncState.SaveUnmatched(_settings, new List<FastSaleUnmatchedProduct>());
            FastSaleMenuSyncLog.Info("scenario=A pushed revision=" + post.Data.Revision);
            return FastSaleMenuSyncResult.Ok("Yerel hızlı menü buluta kaydedildi.", "A", false);
        }

        // ------------------------------------------------------------------
        // B — bulutta menü var, yerelde yok
        // ------------------------------------------------------------------
        private FastSaleMenuSyncResult RunScenarioB(QuickMenuDto cloud)
        {
            // Counted before applying, for the log and for telling a document with groups but no
            // product ids apart from one with unmatched products.
            var cloudPidCount = CountCloudProductIds(cloud);
            // Local is empty here, so no groups are deleted and there are no local-only products
            // to keep. Each cloud group is inserted with its matched products.
            var unmatched = ApplyCloudDocument(cloud, replaceMappedItems: true, deleteMissingMapped: false, keepLocalOnlyProducts: false, updateMappedMetadata: true);
            FastSaleMenuSyncState.SaveUnmatched(_settings, unmatched);
            FastSaleMenuSyncState.MarkSynced(_settings, cloud.Revision, true);
            RaiseLocalApplied();

            FastSaleMenuSyncLog.Info($"scenario=B applied groups={(cloud.Groups == null ? 0 : cloud.Groups.Count)} cloudProducts={cloudPidCount} unmatched={unmatched.Count}");

            // Groups arrived but the document lists no product ids at all, so the groups are
            // created empty. This case returns a distinct message.
            if (cloud.Groups != null && cloud.Groups.Count > 0 && cloudPidCount == 0)
            {
                FastSaleMenuSyncLog.Info("scenario=B cloud-groups-without-product-ids");
                return FastSaleMenuSyncResult.Ok("Bulut grupları alındı; ürün kimlikleri belgede yok, ürünler geri yüklenmedi.", "B", true);
            }

            if (unmatched.Count > 0)
                return FastSaleMenuSyncResult.Ok("Bulut grupları alındı; bazı ürünler katalog eşleşmesi bekliyor.", "B", true);

            return FastSaleMenuSyncResult.Ok("Bulut hızlı menü yerelde oluşturuldu.", "B", true);
        }

        // ------------------------------------------------------------------
        // C — her ikisi de menü içeriyor
        // ------------------------------------------------------------------
        private async System.Threading.Tasks.Task<FastSaleMenuSyncResult> RunScenarioCAsync(QuickMenuDto cloud, System.Threading.CancellationToken cancellationToken)
        {
            // Same merge order as the live path: fill in group ids, take a snapshot, then insert
            // cloud-only groups.
            _local.AssignMissingCloudGroupIds();
            var localGroups = _local.GetAllGroupsOrdered();
            var applied = InsertCloudOnlyGroups(cloud);

            // The build runs after the cloud-only groups are inserted, so those groups and their
            // matched products are part of the union payload.
            var build = BuildUpsertFromLocal();
            if (build.IsIncomplete)
                return HoldIncompletePush(build, "scenario-C");

            // Groups are never matched by name here. A shared cloud group id with differing
            // content stores a conflict and stops the push.
            if (!CanSafeMerge(cloud, localGroups))
            {
                FastSaleMenuSyncState.RecordConflict(_settings,
                    "Senaryo C: aynı CloudGroupId iki tarafta farklı. İsimle eşleştirme yapılmadı; mevcut kayıtlar korundu.",
                    cloud.Revision,
                    SerializeCloud(cloud));
                FastSaleMenuSyncLog.Info("scenario=C conflict-keep");
                if (applied)
                    RaiseLocalApplied();
                return FastSaleMenuSyncResult.Ok("Çakışma kaydedildi; mevcut hızlı menüler korundu.", "C", applied);
            }

            // While local pushes are held, the menu is marked synced at the cloud revision. Only
            // the cloud-only groups inserted above remain as the result of this run.
            if (FastSaleMenuSyncState.ShouldHoldLocalPush(_settings))
            {
                FastSaleMenuSyncState.MarkSynced(_settings, cloud.Revision, true);
                FastSaleMenuSyncLog.Info("scenario=C hold-local-push");
                if (applied)
                    RaiseLocalApplied();
                return FastSaleMenuSyncResult.Ok("Firma değişimi: yerel menü yeni firmaya birleştirilmedi; bulut grupları eklendi.", "C", applied);
            }

            // Dirty is set before the POST, so a failed union post is retried later by the live
            // path.
            FastSaleMenuSyncState.MarkLocalChanged(_settings);
            if (applied)
                RaiseLocalApplied();

            var unionPayload = build.Request;
            unionPayload.ExpectedRevision = cloud.Revision;

            var post = await PostQuickMenuAsync(unionPayload, cancellationToken).ConfigureAwait(false);
            if (post.Conflict)
            {
                // The reply's revision and document are stored when present; otherwise the fetched
                // revision and document are stored.
                FastSaleMenuSyncState.RecordConflict(_settings,
                    "Senaryo C HTTP 409: birleştirme yazılamadı. Yerel ve bulut korundu.",
                    post.Data != null ? post.Data.Revision : cloud.Revision,
                    SerializeCloud(post.Data ?? cloud));
                return FastSaleMenuSyncResult.Fail("Hızlı menü çakışması (409). Yerel kayıtlar korundu.");
            }

            if (!post.Success || post.Data == null)
                return FastSaleMenuSyncResult.Fail(post.Message ?? "Hızlı menü POST başarısız. Dirty korundu.");

            if (!SavedProductLinksMatch(unionPayload, post.Data))
            {
                FastSaleMenuSyncLog.Error("scenario=C saved-product-mismatch");
                FastSaleMenuSyncState.MarkAwaitingProductIds(_settings, true);
                return FastSaleMenuSyncResult.Fail("Hızlı menü kaydı doğrulanamadı; yerel bağlantılar korundu.");
            }

            FastSaleMenuSyncState.MarkSynced(_settings, post.Data.Revision, true);
            FastSaleMenuSyncLog.Info("scenario=C union-posted revision=" + post.Data.Revision);
            return FastSaleMenuSyncResult.Ok("Yerel ve bulut hızlı menüleri güvenli birleştirildi.", "C", applied);
        }

        // ------------------------------------------------------------------
        // D — bulutta grup yok (revizyon korunurken) — yerel menü asla silinmez
        // ------------------------------------------------------------------
        private FastSaleMenuSyncResult RunScenarioD(bool hasLocal, QuickMenuDto cloud)
        {
            // A cloud document with zero groups is not treated as a delete. Local groups are
            // neither removed nor pushed, and a conflict is recorded instead.
            if (hasLocal)
            {
                FastSaleMenuSyncState.RecordConflict(_settings,
                    "Senaryo D: bulutta bilinçli boş menü var; yerel menü otomatik gönderilmedi ve silinmedi.",
                    cloud.Revision,
                    SerializeCloud(cloud));
                return FastSaleMenuSyncResult.Ok("Boş bulut menüsü ile yerel menü çakışması korundu.", "D", false);
            }

            // Empty on both sides: the empty cloud menu is accepted at its revision.
            FastSaleMenuSyncState.SaveUnmatched(_settings, new List<FastSaleUnmatchedProduct>());
            FastSaleMenuSyncState.MarkSynced(_settings, cloud.Revision, true);
            FastSaleMenuSyncLog.Info("scenario=D empty-cloud accepted revision=" + cloud.Revision);
            return FastSaleMenuSyncResult.Ok("Yeni kurulum: boş bulut hızlı menüsü kabul edildi.", "D", false);
        }

        // ------------------------------------------------------------------
        // POST from local only
        // ------------------------------------------------------------------
        private async System.Threading.Tasks.Task<FastSaleMenuSyncResult> PushLocalAsync(
            long expectedRevision,
            QuickMenuDto cloud,
            string reason,
            System.Threading.CancellationToken cancellationToken)
        {
            // Shared POST path for the live flow. The hold and open-conflict checks run first, so
            // a blocked push never builds or sends a request.
            if (FastSaleMenuSyncState.ShouldHoldLocalPush(_settings))
                return FastSaleMenuSyncResult.Skip("Firma değişimi: yerel hızlı menü yeni firmaya gönderilmedi.");

            // Checked against the revision about to be sent, so a push that already got a conflict
            // at that revision is not repeated.
            if (FastSaleMenuSyncState.HasOpenConflict(_settings, expectedRevision))
                return FastSaleMenuSyncResult.Skip("Açık revizyon çakışması; aynı POST tekrarlanmadı.");

            _local.AssignMissingCloudGroupIds();
            var build = BuildUpsertFromLocal();
            if (build.IsIncomplete)
                return HoldIncompletePush(build, reason);

            var payload = build.Request;
            // Callers pass 0 when no cloud document exists, or the fetched revision otherwise.
            payload.ExpectedRevision = expectedRevision;

            var post = await PostQuickMenuAsync(payload, cancellationToken).ConfigureAwait(false);
            if (post.Conflict)
            {
                FastSaleMenuSyncState.RecordConflict(_settings,
                    "HTTP 409 (" + reason + "): bulut belgesi korundu, yerel dirty silinmedi.",
                    post.Data != null ? post.Data.Revision : expectedRevision,
                    SerializeCloud(post.Data ?? cloud));
                return FastSaleMenuSyncResult.Fail("Hızlı menü çakışması (409). Yerel kayıtlar korundu.");
            }

            if (!post.Success || post.Data == null)
                return FastSaleMenuSyncResult.Fail(post.Message ?? "Hızlı menü POST başarısız. Dirty korundu.");

            if (!SavedProductLinksMatch(payload, post.Data))
            {
                FastSaleMenuSyncLog.Error(reason + " saved-product-mismatch");
                FastSaleMenuSyncState.MarkAwaitingProductIds(_settings, true);
                return FastSaleMenuSyncResult.Fail("Hızlı menü kaydı doğrulanamadı; yerel bağlantılar korundu.");
            }

            FastSaleMenuSyncState.MarkSynced(_settings, post.Data.Revision, true);
            FastSaleMenuSyncLog.Info(reason + " posted revision=" + post.Data.Revision + " products=" + build.ResolvedProductCount);
            // Success returns an empty message with the reason as the scenario tag, and reports
            // nothing applied locally.
            return FastSaleMenuSyncResult.Ok(string.Empty, reason, false);
        }

        private void TryApplyUnmatched(QuickMenuDto cloud, ref bool applied)
        {
            // The pending list holds (cloud group id, cloud product id) pairs that found no local
            // product on an earlier apply.
            var pending = FastSaleMenuSyncState.LoadUnmatched(_settings);
            if (pending == null || pending.Count == 0)
                return;
            if (cloud == null || cloud.Groups == null || cloud.Groups.Count == 0)
                return;

            // Only the pending products are retried; the rest of the cloud document would put back
            // products the user has removed locally since.
            var pendingOnly = new List<QuickMenuGroupDto>();
            foreach (var cg in cloud.Groups)
            {
                if (cg == null)
                    continue;
                // Keeps, per group, only the product ids still listed as pending for that same
                // group. Groups with no pending ids stay in the document with empty lists.
                var pids = (cg.ProductIds ?? new List<Guid>()).FindAll(p => pending.Exists(u => u != null && u.GroupId == cg.Id && u.ProductId == p));
                pendingOnly.Add(new QuickMenuGroupDto { Id = cg.Id, Name = cg.Name, Sort = cg.Sort, ProductIds = pids });
            }

            // Items are only added, never removed, and group names and order are not touched.
            // Groups that do not exist locally are looked up but not created, so they are skipped.
            var left = ApplyCloudDocument(new QuickMenuDto { Exists = true, Revision = cloud.Revision, Groups = pendingOnly }, replaceMappedItems: false, deleteMissingMapped: false, keepLocalOnlyProducts: true, updateMappedMetadata: false);
            FastSaleMenuSyncState.SaveUnmatched(_settings, left);
            // A smaller list means some products were linked. For example, 3 pending with 2 now
            // matching leaves 1, and applied becomes true.
            if (left.Count != pending.Count)
                applied = true;

            FastSaleMenuSyncLog.Info("unmatched-retry left=" + left.Count);
        }

        /// <summary>Bulutta olup yerel CloudGroupId ile hiç eşleşmeyen grupları ekler (silme yok).</summary>
        private bool InsertCloudOnlyGroups(QuickMenuDto cloud)
        {
            // Set of cloud group ids already linked to local groups. Blank or unparsable ids are
            // left out, so they never hide a cloud group.
            var localIds = new HashSet<Guid>();
            foreach (var g in _local.GetAllGroupsOrdered())
            {
                if (Guid.TryParse((g.CloudGroupId ?? string.Empty).Trim(), out var id) && id != Guid.Empty)
                    localIds.Add(id);
            }

            var cloudOnly = new System.Collections.Generic.List<QuickMenuGroupDto>();
            foreach (var cg in cloud.Groups ?? new System.Collections.Generic.List<QuickMenuGroupDto>())
            {
                if (cg == null || cg.Id == Guid.Empty)
                    continue;
                // A cloud group with an empty id is never inserted. Any other id not found locally
                // counts as cloud-only.
                if (!localIds.Contains(cg.Id))
                    cloudOnly.Add(cg);
            }

            if (cloudOnly.Count == 0)
                return false;

            var partial = new QuickMenuDto
            {
                Exists = true,
                Revision = cloud.Revision,
                Groups = cloudOnly,
            };
            // These groups are new locally, so replacing their items only inserts them. No
            // deletion of other groups happens here.
            ApplyCloudDocument(partial, replaceMappedItems: true, deleteMissingMapped: false, keepLocalOnlyProducts: false, updateMappedMetadata: true);
            FastSaleMenuSyncLog.Info("cloud-only-inserted=" + cloudOnly.Count);
            return true;
        }

        /// <summary>
        /// Aynı CloudGroupId varsa isim/sıra/ürün listesi aynı değilse güvenli birleşim yapılmaz.
        /// Bulut grubunun ürün listesi boşsa yerel ürünler eşdeğer kabul edilir.
        /// </summary>
        private bool CanSafeMerge(QuickMenuDto cloud, List<Models.FastSaleGroup> localGroups)
        {
            // When two local groups share a cloud id, the first in the ordered list is the one
            // compared.
            var localByCloudId = new Dictionary<Guid, Models.FastSaleGroup>();
            foreach (var lg in localGroups ?? new List<Models.FastSaleGroup>())
            {
                if (!Guid.TryParse((lg.CloudGroupId ?? string.Empty).Trim(), out var cid) || cid == Guid.Empty)
                    continue;
                if (!localByCloudId.ContainsKey(cid))
                    localByCloudId[cid] = lg;
            }

            // With no cloud groups there is nothing shared to disagree on, so the merge is
            // allowed.
            if (cloud == null || cloud.Groups == null)
                return true;

            foreach (var cg in cloud.Groups)
            {
                if (cg == null || cg.Id == Guid.Empty)
                    continue;
                // Only groups present on both sides are compared; cloud-only and local-only groups
                // never block a merge.
                if (!localByCloudId.TryGetValue(cg.Id, out var lg) || lg == null)
                    continue;

                if (!MappedGroupEquals(lg, cg))
                    return false;
            }

            return true;
        }

        private bool MappedGroupEquals(Models.FastSaleGroup local, QuickMenuGroupDto cloud)
        {
            // Names match after trimming and ignoring case, so " Drinks" and "drinks" count as
            // equal. Display order must match the cloud sort exactly.
            var ln = (local.Name ?? string.Empty).Trim();
            var cn = (cloud.Name ?? string.Empty).Trim();
            if (!string.Equals(ln, cn, StringComparison.OrdinalIgnoreCase))
                return false;
            if (local.DisplayOrder != cloud.Sort)
                return false;

            var localPids = new List<Guid>();
            var unresolved = false;
            // Local product cloud ids are collected in link order. Any link without a valid cloud
            // id makes the group unequal.
            foreach (var link in _local.GetActiveItemLinksForGroup(local.Id))
            {
                if (!Guid.TryParse((link.CloudId ?? string.Empty).Trim(), out var pid) || pid == Guid.Empty)
                    unresolved = true;
                else
                    localPids.Add(pid);
            }

            var cloudPids = new List<Guid>();
            var seen = new HashSet<Guid>();
            // Empty ids and repeats are dropped from the cloud list, keeping first positions. For
            // example, [A, A, B] becomes [A, B].
            foreach (var p in cloud.ProductIds ?? new List<Guid>())
            {
                if (p == Guid.Empty || !seen.Add(p))
                    continue;
                cloudPids.Add(p);
            }

            if (unresolved)
                return false;
            // A cloud group with no products is treated as matching any local product list.
            if (cloudPids.Count == 0 && localPids.Count > 0)
                return true;
            if (localPids.Count != cloudPids.Count)
                return false;

            // Order matters: local [A, B] against cloud [B, A] is not equal.
            for (int i = 0; i < localPids.Count; i++)
            {
                if (localPids[i] != cloudPids[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Central local write. All changes go through one transaction, and the method returns the
        /// cloud products that matched no local product. The flags pick replace or add-only for
        /// items, deletion of mapped groups missing from the cloud, keeping items with no cloud id,
        /// and whether groups are created or updated or only looked up.
        /// </summary>
        private List<FastSaleUnmatchedProduct> ApplyCloudDocument(
            QuickMenuDto cloud,
            bool replaceMappedItems,
            bool deleteMissingMapped,
            bool keepLocalOnlyProducts,
            bool updateMappedMetadata)
        {
            var unmatched = new List<FastSaleUnmatchedProduct>();
            // Map from cloud product id to local product id, read once for the whole document.
            var localByCloudProduct = _local.GetLocalProductIdsByCloudId();
            // Holds the cloud ids in "D" form, compared ignoring case so stored upper-case ids
            // still match.
            var keepCloudIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var groups = cloud != null && cloud.Groups != null
                ? cloud.Groups
                : new List<QuickMenuGroupDto>();

            // Paired with EndCloudApply in finally, so the end call also runs when the apply
            // throws.
            FastSaleMenuSyncState.BeginCloudApply();
            try
            {
                using (var cn = LocalDbContext.CreateOpenConnection())
                using (var tx = cn.BeginTransaction())
                {
                    try
                    {
                        foreach (var cg in groups)
                        {
                            if (cg == null || cg.Id == Guid.Empty)
                                continue;

                            // Recorded before the local lookup, so a cloud group that fails to map
                            // still protects its local counterpart from deletion.
                            keepCloudIds.Add(cg.Id.ToString("D"));
                            // With metadata updates on, the group is created or updated. Otherwise
                            // only an existing group is found, and 0 means it is skipped.
                            var localGroupId = updateMappedMetadata
                                ? UpsertCloudGroupTx(cn, tx, cg.Id, cg.Name, cg.Sort, true)
                                : FindCloudGroupTx(cn, tx, cg.Id);
                            if (localGroupId <= 0)
                                continue;

                            var ordered = new List<Tuple<long, int>>();
                            var seen = new HashSet<long>();
                            var ord = 0;
                            foreach (var cloudPid in cg.ProductIds ?? new List<Guid>())
                            {
                                if (cloudPid == Guid.Empty)
                                    continue;

                                // Unmatched products are reported and logged but never create a
                                // product or a link.
                                if (!localByCloudProduct.TryGetValue(cloudPid, out var localPid) || localPid <= 0)
                                {
                                    unmatched.Add(new FastSaleUnmatchedProduct { GroupId = cg.Id, ProductId = cloudPid });
                                    FastSaleMenuSyncLog.Unmatched(cg.Id, cloudPid);
                                    continue;
                                }

                                // Two cloud ids that map to the same local product are linked
                                // once.
                                if (!seen.Add(localPid))
                                    continue;

                                // Order numbers count only added items. For cloud [P1, P2
                                // (unmatched), P3, P1], the result is P1 at 0 and P3 at 1.
                                ordered.Add(Tuple.Create(localPid, ord++));
                            }

                            if (replaceMappedItems)
                            {
                                if (keepLocalOnlyProducts)
                                    AppendLocalOnlyProductsTx(cn, tx, localGroupId, ordered, seen, ref ord);
                                // AppendLocalOnlyProductsTx must run before this, because the
                                // replace deletes the rows it reads.
                                ReplaceItemsTx(cn, tx, localGroupId, ordered);
                            }
                            else
                                EnsureItemsTx(cn, tx, localGroupId, ordered);
                        }

                        // Runs after every cloud group has been processed, so the keep set is
                        // complete.
                        if (deleteMissingMapped)
                            DeleteMappedGroupsNotInCloudTx(cn, tx, keepCloudIds);

                        tx.Commit();
                    }
                    catch
                    {
                        // A failing rollback is ignored so the original exception is the one
                        // rethrown.
                        try { tx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
            finally
            {
                FastSaleMenuSyncState.EndCloudApply();
            }

            return unmatched;
        }

        /// <summary>
        /// Adds the group's current items whose product has no valid cloud id, after the
        /// cloud-ordered items, continuing the same order counter. Products that have a cloud id
        /// but are absent from the cloud list are not added back, so the replace drops them.
        /// </summary>
        private static void AppendLocalOnlyProductsTx(
            System.Data.IDbConnection cn,
            System.Data.IDbTransaction tx,
            long groupId,
            List<Tuple<long, int>> ordered,
            HashSet<long> seen,
            ref int ord)
        {
            // The inner join skips items whose product row is missing. Order follows the current
            // display order, with row id breaking ties.
            const string sql = @"
SELECT fi.ProductId, p.CloudId
FROM FastSaleItems fi
INNER JOIN Products p ON p.Id = fi.ProductId
WHERE fi.FastSaleGroupId = @g
ORDER BY fi.DisplayOrder, fi.Id";

            foreach (var row in cn.Query<(long PId, string CloudId)>(sql, new { g = groupId }, tx))
            {
                // Only products without a usable cloud id are kept. The seen set stops one product
                // from being added twice.
                if (!Guid.TryParse((row.CloudId ?? string.Empty).Trim(), out var cid) || cid == Guid.Empty)
                {
                    if (seen.Add(row.PId))
                        ordered.Add(Tuple.Create(row.PId, ord++));
                }
            }
        }

        /// <summary>
        /// Deletes each local group whose cloud id is valid but absent from the cloud document.
        /// Groups without a cloud id are never deleted here.
        /// </summary>
        private static void DeleteMappedGroupsNotInCloudTx(System.Data.IDbConnection cn, System.Data.IDbTransaction tx, HashSet<string> keepCloudIds)
        {
            const string localSql = @"
SELECT Id, CloudGroupId FROM FastSaleGroups";

            foreach (var row in cn.Query<(long Id, string CloudGroupId)>(localSql, null, tx))
            {
                if (!Guid.TryParse((row.CloudGroupId ?? string.Empty).Trim(), out var cid) || cid == Guid.Empty)
                    continue;

                // Normalised to "D" form so it matches how keepCloudIds was filled.
                var key = cid.ToString("D");
                if (keepCloudIds != null && keepCloudIds.Contains(key))
                    continue;

                // Items are deleted before their group within the same transaction.
                cn.Execute("DELETE FROM FastSaleItems WHERE FastSaleGroupId = @id", new { id = row.Id }, tx);
                cn.Execute("DELETE FROM FastSaleGroups WHERE Id = @id", new { id = row.Id }, tx);
            }
        }

        /// <summary>
        /// Returns the local row id for a cloud group id, or 0 when none exists.
        /// </summary>
        private static long FindCloudGroupTx(System.Data.IDbConnection cn, System.Data.IDbTransaction tx, Guid cloudGroupId)
        {
            // Trimming and lower-casing both sides lets stored ids with spaces or upper case still
            // match. If several rows match, one is returned.
            const string sql = @"
SELECT Id FROM FastSaleGroups
WHERE CloudGroupId IS NOT NULL AND lower(trim(CloudGroupId)) = lower(@cid)
LIMIT 1";
            var existing = cn.QueryFirstOrDefault<long?>(sql, new { cid = cloudGroupId.ToString("D") }, tx);
            return existing ?? 0;
        }

        /// <summary>
        /// Looks up the group by cloud id, updates name, order and active state if it exists,
        /// otherwise inserts it, and returns the local id.
        /// </summary>
        private static long UpsertCloudGroupTx(
            System.Data.IDbConnection cn,
            System.Data.IDbTransaction tx,
            Guid cloudGroupId,
            string name,
            int displayOrder,
            bool isActive)
        {
            var existing = FindCloudGroupTx(cn, tx, cloudGroupId);

            // Blank names are stored as "—" so a group is never saved with an empty name.
            var safeName = string.IsNullOrWhiteSpace(name) ? "—" : name.Trim();
            const string update = @"
UPDATE FastSaleGroups
SET Name = @Name, DisplayOrder = @DisplayOrder, IsActive = @IsActive
WHERE Id = @Id";

            const string insert = @"
INSERT INTO FastSaleGroups (Name, DisplayOrder, IsActive, CloudGroupId)
VALUES (@Name, @DisplayOrder, @IsActive, @CloudGroupId)";

            // The only caller passes isActive true, so an existing inactive group that is mapped
            // becomes active again.
            if (existing > 0)
            {
                cn.Execute(update, new
                {
                    Id = existing,
                    Name = safeName,
                    DisplayOrder = displayOrder,
                    IsActive = isActive ? 1 : 0
                }, tx);
                return existing;
            }

            cn.Execute(insert, new
            {
                Name = safeName,
                DisplayOrder = displayOrder,
                IsActive = isActive ? 1 : 0,
                CloudGroupId = cloudGroupId.ToString("D")
            }, tx);

            // last_insert_rowid is per connection in SQLite, so it reads the row inserted just
            // above on this same connection and transaction.
            return cn.QuerySingle<long>("SELECT last_insert_rowid();", null, tx);
        }

        /// <summary>
        /// Clears every item of the group, inactive ones included, then inserts the given list in
        /// its order.
        /// </summary>
        private static void ReplaceItemsTx(
            System.Data.IDbConnection cn,
            System.Data.IDbTransaction tx,
            long groupId,
            List<Tuple<long, int>> ordered)
        {
            // Deletion comes first so the insert-if-missing below writes every row with its new
            // order.
            cn.Execute("DELETE FROM FastSaleItems WHERE FastSaleGroupId = @g", new { g = groupId }, tx);
            EnsureItemsTx(cn, tx, groupId, ordered);
        }

        /// <summary>
        /// Adds each (product, order) pair only when the group does not already link that product.
        /// Existing rows keep their display order and active state.
        /// </summary>
        private static void EnsureItemsTx(
            System.Data.IDbConnection cn,
            System.Data.IDbTransaction tx,
            long groupId,
            List<Tuple<long, int>> ordered)
        {
            // The NOT EXISTS guard makes the insert a no-op for a product already linked to the
            // group.
            const string sql = @"
INSERT INTO FastSaleItems (FastSaleGroupId, ProductId, DisplayOrder, IsActive)
SELECT @g, @p, @o, 1
WHERE NOT EXISTS (
    SELECT 1 FROM FastSaleItems WHERE FastSaleGroupId = @g AND ProductId = @p
);";

            foreach (var item in ordered)
                cn.Execute(sql, new { g = groupId, p = item.Item1, o = item.Item2 }, tx);
        }

        /// <summary>
        /// Tüm AKTİF FastSale grupları: grup adı/sırası + çözümlenen aktif ürünler.
        /// Eşleştirilemeyen ürün varsa yapı eksik işaretlenir ve POST edilmez.
        /// </summary>
        private LocalMenuUpsertBuild BuildUpsertFromLocal()
        {
            // Builds the POST body from active local groups that have a cloud group id. Links
            // without a cloud id are resolved through unique barcode or code and bound on success,
            // and any leftover unresolved link marks the whole build incomplete.
            _local.AssignMissingCloudGroupIds();
            // Only products whose barcode or code maps to exactly one cloud id are expected in
            // these maps.
            var barcodeMap = _local.GetUniqueCloudIdByBarcode();
            var codeMap = _local.GetUniqueCloudIdByCode();
            var groupsDto = new List<QuickMenuGroupDto>();
            var localProductCount = 0;
            var resolved = 0;
            var unresolved = 0;
            var holdIncomplete = false;

            foreach (var g in _local.GetAllGroupsOrdered())
            {
                // Inactive groups and groups without a cloud id are left out of the payload
                // entirely.
                if (!g.IsActive)
                    continue;

                var hasCloudGroupId = Guid.TryParse((g.CloudGroupId ?? string.Empty).Trim(), out Guid gid);
                if (!hasCloudGroupId || gid == Guid.Empty)
                    continue;

                var pids = new List<Guid>();
                var seen = new HashSet<Guid>();
                var groupLocalCount = 0;
                var groupUnresolved = 0;

                foreach (var link in _local.GetActiveItemLinksForGroup(g.Id))
                {
                    groupLocalCount++;
                    localProductCount++;
                    Guid cloudProductId;
                    var hasCloudId = Guid.TryParse((link.CloudId ?? string.Empty).Trim(), out cloudProductId);

                    // Fallback for links without a cloud id: a unique barcode, then a unique code.
                    if (!hasCloudId || cloudProductId == Guid.Empty)
                    {
                        cloudProductId = ResolveUniqueCloudId(link, barcodeMap, codeMap);
                        if (cloudProductId != Guid.Empty)
                        {
                            // The match is written back to the local product, so later builds read
                            // it directly from the link.
                            _local.TryBindCloudId(link.LocalProductId, cloudProductId);
                            FastSaleMenuSyncLog.Info("resolved-unique group=" + gid + " product=" + link.LocalProductId + " cloud=" + cloudProductId);
                        }
                    }

                    if (cloudProductId == Guid.Empty)
                    {
                        groupUnresolved++;
                        unresolved++;
                        FastSaleMenuSyncLog.Info("unresolved-local group=" + gid + " product=" + link.LocalProductId + " barcode=" + (link.Barcode ?? string.Empty) + " code=" + (link.Code ?? string.Empty));
                        continue;
                    }

                    // Duplicate cloud ids in one group are sent once and counted once as resolved.
                    if (seen.Add(cloudProductId))
                    {
                        pids.Add(cloudProductId);
                        resolved++;
                    }
                }

                // One unresolved product in any group holds the whole push. For example, a group
                // with 4 links where 3 resolve makes IsIncomplete true.
                if (groupLocalCount > 0 && groupUnresolved > 0)
                    holdIncomplete = true;

                groupsDto.Add(new QuickMenuGroupDto
                {
                    Id = gid,
                    Name = g.Name ?? string.Empty,
                    Sort = g.DisplayOrder,
                    ProductIds = pids
                });
            }

            // The counts go into the hold log and the push log.
            return new LocalMenuUpsertBuild
            {
                Request = new QuickMenuUpsertRequest
                {
                    Name = "Varsayılan",
                    Groups = groupsDto
                },
                LocalProductCount = localProductCount,
                ResolvedProductCount = resolved,
                UnresolvedProductCount = unresolved,
                IsIncomplete = holdIncomplete
            };
        }

        /// <summary>
        /// Returns the cloud id found by barcode, else by code, else Guid.Empty.
        /// </summary>
        private static Guid ResolveUniqueCloudId(
            FastSaleMenuProductLink link,
            Dictionary<string, Guid> barcodeMap,
            Dictionary<string, Guid> codeMap)
        {
            // The lookup key is the trimmed, lower-cased value, so only map keys in that same form
            // can match. Empty values skip the lookup.
            var barcode = (link?.Barcode ?? string.Empty).Trim().ToLowerInvariant();
            if (barcode.Length > 0 && barcodeMap != null && barcodeMap.TryGetValue(barcode, out var byBarcode) && byBarcode != Guid.Empty)
                return byBarcode;

            var code = (link?.Code ?? string.Empty).Trim().ToLowerInvariant();
            if (code.Length > 0 && codeMap != null && codeMap.TryGetValue(code, out var byCode) && byCode != Guid.Empty)
                return byCode;

            return Guid.Empty;
        }

        /// <summary>Hızlı menü kaydı öncesi CloudId'si olmayan menü ürünlerini bulut gönderim kuyruğuna ekler ve kuyruğun boşalmasını bekler.</summary>
        private async System.Threading.Tasks.Task EnsureMenuProductCloudIdsAsync()
        {
            // Menu products that have no cloud id yet.
            var missing = _local.GetMenuProductIdsMissingCloudId();
            if (missing.Count == 0)
                return;

            FastSaleMenuSyncLog.Info("ensure-cloudid missing=" + missing.Count);
            // Each is queued for outbound product sync, and the code then waits for the queue to
            // drain.
            foreach (var id in missing)
                ProductOutboundSyncService.EnqueueProduct(id);

            try
            {
                // Drain failures are logged and swallowed. Products still missing a cloud id are
                // caught later when BuildUpsertFromLocal marks the build incomplete.
                await ProductOutboundSyncService.DrainPendingAndWaitAsync(_settings).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FastSaleMenuSyncLog.Error("ensure-cloudid outbound " + (ex.Message ?? string.Empty));
            }

            // Counted again only for the log; the result does not change the flow.
            missing = _local.GetMenuProductIdsMissingCloudId();
            FastSaleMenuSyncLog.Info("ensure-cloudid remaining=" + missing.Count);
        }

        /// <summary>
        /// Shared outcome when a build is incomplete: nothing is posted and local links stay as
        /// they are.
        /// </summary>
        private FastSaleMenuSyncResult HoldIncompletePush(LocalMenuUpsertBuild build, string reason)
        {
            // This flag later makes a same-revision live sync attempt a repair push.
            FastSaleMenuSyncState.MarkAwaitingProductIds(_settings, true);
            FastSaleMenuSyncLog.Info(
                reason + " hold-incomplete local=" + build.LocalProductCount +
                " resolved=" + build.ResolvedProductCount +
                " unresolved=" + build.UnresolvedProductCount);
            return FastSaleMenuSyncResult.Skip("Hızlı menü ürün kimlikleri henüz bulutta oluşmadı; yerel bağlantılar korundu.");
        }

        /// <summary>Yerelde bulutta olmayan çözümlenmiş ürün var mı? (restart sonrası repair)</summary>
        private static bool LocalMappedAheadOfCloud(QuickMenuDto cloud, LocalMenuUpsertBuild build)
        {
            // Incomplete builds and builds with no resolved products never count as ahead.
            if (build == null || build.Request == null || build.Request.Groups == null)
                return false;
            if (build.IsIncomplete || build.ResolvedProductCount <= 0)
                return false;

            // Product counts per cloud group. A group missing from the cloud counts as 0.
            var cloudCounts = new Dictionary<Guid, int>();
            foreach (var cg in cloud != null && cloud.Groups != null ? cloud.Groups : new List<QuickMenuGroupDto>())
            {
                if (cg == null || cg.Id == Guid.Empty)
                    continue;
                cloudCounts[cg.Id] = cg.ProductIds == null ? 0 : cg.ProductIds.Count;
            }

            foreach (var lg in build.Request.Groups)
            {
                if (lg == null)
                    continue;
                // Compares counts only, not ids. Local 3 against cloud 2 returns true, while local
                // 2 against cloud 3 does not.
                cloudCounts.TryGetValue(lg.Id, out var cloudCount);
                var localCount = lg.ProductIds == null ? 0 : lg.ProductIds.Count;
                if (localCount > cloudCount)
                    return true;
            }

            return false;
        }

        /// <summary>Bulut belgesindeki toplam ürün kimliği sayısı.</summary>
        private static int CountCloudProductIds(QuickMenuDto cloud)
        {
            // Counts raw entries, so duplicate and empty ids in the document are included.
            var n = 0;
            var groups = cloud != null && cloud.Groups != null ? cloud.Groups : new List<QuickMenuGroupDto>();
            foreach (var g in groups)
            {
                if (g != null && g.ProductIds != null)
                    n += g.ProductIds.Count;
            }
            return n;
        }

        /// <summary>POST sonucu her istenen grubun kaydedildiğini ve kaydedilen ürünlerin istenenler arasında olduğunu doğrular.</summary>
        private static bool SavedProductLinksMatch(QuickMenuUpsertRequest payload, QuickMenuDto saved)
        {
            // Checks the server's saved document against the request: every requested group must
            // be present, and its saved ids must be a subset of the requested ids.
            if (payload == null || payload.Groups == null || saved == null)
                return false;

            var savedGroups = new Dictionary<Guid, QuickMenuGroupDto>();
            // Saved groups with empty ids are ignored, and for a repeated id the first one is
            // used.
            foreach (var g in saved.Groups ?? new List<QuickMenuGroupDto>())
            {
                if (g == null || g.Id == Guid.Empty || savedGroups.ContainsKey(g.Id))
                    continue;

                savedGroups[g.Id] = g;
            }

            foreach (var want in payload.Groups)
            {
                if (want == null || want.Id == Guid.Empty)
                    continue;

                QuickMenuGroupDto have;
                if (!savedGroups.TryGetValue(want.Id, out have) || have == null)
                    return false;

                var wantPids = want.ProductIds ?? new List<Guid>();
                var havePids = have.ProductIds ?? new List<Guid>();
                // Posted products but none saved fails the check. Saving a subset passes: wanted
                // [A, B, C] with saved [A, C] is accepted, while saved [A, D] is not.
                if (wantPids.Count > 0 && havePids.Count == 0)
                    return false;
                if (havePids.Count > wantPids.Count)
                    return false;

                // Saved groups that were not requested are not checked.
                var set = new HashSet<Guid>(wantPids);
                foreach (var pid in havePids)
                {
                    if (!set.Contains(pid))
                        return false;
                }
            }

            return true;
        }

        // ------------------------------------------------------------------
        // HTTP
        // ------------------------------------------------------------------

        private async Task<bool> EnsureOnlineAsync()
        {
            // Uses the cached online state first and refreshes it only when it reports offline.
            if (NetworkService.IsOnline())
                return true;

            var url = CloudApiSettings.GetCloudBaseUrl(_settings);
            // Without a configured base url there is nothing to probe, so the cached state stands.
            if (!string.IsNullOrWhiteSpace(url))
                await NetworkService.RefreshAsync(url).ConfigureAwait(false);

            return NetworkService.IsOnline();
        }

        /// <summary>
        /// Produces the JSON stored with a conflict. A null document or a serialization error gives
        /// an empty string instead of an exception.
        /// </summary>
        private static string SerializeCloud(QuickMenuDto cloud)
        {
            if (cloud == null)
                return string.Empty;

            try
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(cloud);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void RaiseLocalApplied()
        {
            // Copied to a local variable so unsubscribing between the null check and the call
            // cannot cause a null call.
            var handler = LocalMenuApplied;
            if (handler == null)
                return;
            try
            {
                // Handlers run on the calling thread, which can be a thread-pool thread because
                // the sync runs in Task.Run with ConfigureAwait(false). A handler that throws
                // stops later handlers of the same event, and the exception is only logged.
                handler();
            }
            catch (Exception ex)
            {
                FastSaleMenuSyncLog.Error("ui-refresh " + (ex.Message ?? string.Empty));
            }
        }

        /// <summary>
        /// Returns (true, body) only for a 2xx reply with a parsable body. A non-2xx reply with a
        /// parsable body returns (false, body), and callers treat it as a failure.
        /// </summary>
        private async Task<Tuple<bool, QuickMenuApiResponse>> GetQuickMenuAsync(System.Threading.CancellationToken cancellationToken)
        {
            var url = BuildUrl();
            // A missing base url is reported as failure without sending a request.
            if (url == null)
                return Tuple.Create(false, (QuickMenuApiResponse)null);

            using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(30)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url + "/api/pos-sync/quick-menu"))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    var content = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    FastSaleMenuSyncLog.Info("GET status=" + ((int)resp.StatusCode));

                    QuickMenuApiResponse parsed;
                    // The body is parsed before the status is checked, so an unparsable body
                    // counts as failure whatever the status.
                    if (!CloudApiJson.TryDeserialize(content, out parsed) || parsed == null)
                        return Tuple.Create(false, (QuickMenuApiResponse)null);

                    if (!resp.IsSuccessStatusCode)
                        return Tuple.Create(false, parsed);

                    return Tuple.Create(true, parsed);
                }
            }
        }

        /// <summary>
        /// Returns the server's envelope. A 409 is turned into Conflict with the server's document
        /// when it sends one; any other failure returns a new envelope with Success false and a
        /// message.
        /// </summary>
        private async Task<QuickMenuApiResponse> PostQuickMenuAsync(
            QuickMenuUpsertRequest payload,
            System.Threading.CancellationToken cancellationToken)
        {
            var result = new QuickMenuApiResponse { Success = false };
            var url = BuildUrl();
            if (url == null)
            {
                result.Message = "CloudBaseUrl geçersiz.";
                return result;
            }

            // The request keeps the payload's Groups, including groups with empty product lists,
            // and its ExpectedRevision.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
            using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(30)))
            using (var req = new HttpRequestMessage(HttpMethod.Post, url + "/api/pos-sync/quick-menu/upsert"))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    var content = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    FastSaleMenuSyncLog.Info("POST status=" + ((int)resp.StatusCode));

                    QuickMenuApiResponse parsed;
                    CloudApiJson.TryDeserialize(content, out parsed);

                    // Checked before the general failure case, so a 409 always gets Conflict set,
                    // even when the body cannot be parsed.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        if (parsed == null)
                            parsed = new QuickMenuApiResponse();
                        parsed.Success = false;
                        parsed.Conflict = true;
                        parsed.Message = parsed.Message ?? "REVISION_CONFLICT";
                        return parsed;
                    }

                    // A non-2xx reply or an unparsable body becomes a failure whose message is the
                    // server's message, or "HTTP " plus the status code.
                    if (!resp.IsSuccessStatusCode || parsed == null)
                    {
                        result.Message = parsed != null ? parsed.Message : ("HTTP " + ((int)resp.StatusCode));
                        return result;
                    }

                    // For a 2xx reply the parsed envelope is returned as it is, so Success comes
                    // from the server's JSON, and callers check it.
                    return parsed;
                }
            }
        }

        /// <summary>
        /// Returns null when no base url is configured.
        /// </summary>
        private string BuildUrl()
        {
            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
                return null;

            // Trailing slashes are removed so appending "/api/…" gives exactly one slash.
            return baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Result of BuildUpsertFromLocal: the request body plus the counts used for holding and
        /// logging.
        /// </summary>
        private sealed class LocalMenuUpsertBuild
        {
            public QuickMenuUpsertRequest Request;
            /// <summary>
            /// Counts every active link read, including unresolved ones and duplicates.
            /// </summary>
            public int LocalProductCount;
            public int ResolvedProductCount;
            public int UnresolvedProductCount;
            /// <summary>Aktif FastSale ürünlerinden bazıları bulutta eşleşmedi; push atlanır (yerel CloudId korunur).</summary>
            public bool IsIncomplete;
        }

        /// <summary>
        /// JSON envelope shared by the GET and POST replies.
        /// </summary>
        private sealed class QuickMenuApiResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("conflict")]
            public bool Conflict { get; set; }

            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("data")]
            public QuickMenuDto Data { get; set; }
        }

        /// <summary>
        /// Cloud menu document. Exists false means the server has no menu yet.
        /// </summary>
        private sealed class QuickMenuDto
        {
            [JsonProperty("exists")]
            public bool Exists { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            /// <summary>
            /// Revision compared with the last synced one and sent back as ExpectedRevision.
            /// </summary>
            [JsonProperty("revision")]
            public long Revision { get; set; }

            [JsonProperty("updatedAt")]
            public DateTime? UpdatedAt { get; set; }

            [JsonProperty("groups")]
            public List<QuickMenuGroupDto> Groups { get; set; }
        }

        /// <summary>
        /// One cloud group. Id is compared with local CloudGroupId, Sort with DisplayOrder, and
        /// ProductIds with product CloudId values.
        /// </summary>
        private sealed class QuickMenuGroupDto
        {
            /// <summary>
            /// Guid.Empty is treated as "no id" throughout, and such groups are skipped.
            /// </summary>
            [JsonProperty("id")]
            public Guid Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("sort")]
            public int Sort { get; set; }

            [JsonProperty("productIds")]
            public List<Guid> ProductIds { get; set; }
        }

        /// <summary>
        /// POST body for the upsert endpoint.
        /// </summary>
        private sealed class QuickMenuUpsertRequest
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            /// <summary>
            /// Set to 0 when no cloud document exists, otherwise to the fetched revision. A 409
            /// reply to it is handled as a conflict.
            /// </summary>
            [JsonProperty("expectedRevision")]
            public long ExpectedRevision { get; set; }

            [JsonProperty("groups")]
            public List<QuickMenuGroupDto> Groups { get; set; }
        }
    }
}
