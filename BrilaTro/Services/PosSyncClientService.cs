/*
 * Pushes locally stored POS data to the cloud API and records each outcome in the local SQLite
 * queue tables. SyncPendingSalesAsync lets one run proceed per process through an interlocked gate
 * and one per session through a named mutex. It then repeats ExecuteSaleSyncPassAsync for as long
 * as wake signals keep arriving. Each pass checks the enable switch, connectivity, config and
 * branch scope, then posts customers, shifts, Z and day-end reports, sales, returns and
 * collections, in that order, over one HttpClient. It ends by pulling sale statuses and purging
 * old synced sales. Most entities follow the same cycle: load the due rows, build a JSON request
 * with auth headers, decide success from status and body, then mark the row Synced or Failed with
 * a retry time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrilaTro.Data;
using BrilaTro.Models;
using Dapper;

namespace BrilaTro.Services
{
    /// <summary>
    /// Instances hold only the settings service. The run gate, wake counter, repair flag and mutex
    /// release event are static, so every instance in the process shares them. That is why the
    /// follow-up pass can use a fresh instance and still be excluded correctly.
    /// </summary>
    public sealed class PosSyncClientService
    {
        /// <summary>
        /// Supplies the sync switch, the cloud settings read through CloudApiSettings and the
        /// stored device code. MarkSynced writes the last-success timestamp through it.
        /// </summary>
        private readonly AppSettingsService _settings;
        /// <summary>
        /// Set by ReleaseProcessSyncLock to let the thread that holds the named mutex release it.
        /// The mutex is shared by every POS process in the same Windows session ("Local\\"
        /// namespace). A mutex whose owner dies is abandoned and can be taken again, so a killed
        /// process does not stop the others syncing. It can only be released by the thread that
        /// took it, and the pass resumes on pool threads after its awaits, so a thread of its own
        /// takes it, holds it until this is set and then releases it.
        /// </summary>
        private static ManualResetEventSlim _processSyncRelease;
        /// <summary>
        /// 0 when idle and 1 while a run owns this process. A CompareExchange from 0 to 1 admits
        /// exactly one caller, and the finally block of SyncPendingSalesAsync sets it back to 0.
        /// </summary>
        private static int _syncGate;
        /// <summary>
        /// Counts sync requests not yet served. Every call adds one, and each loop turn resets it
        /// to 0 before running a pass. Any nonzero value seen afterwards triggers another turn or a
        /// follow-up task.
        /// </summary>
        private static int _syncWake;
        /// <summary>
        /// Set to 1 when TryRepairCloudInvoiceTenantsAsync starts, which limits the repair ping to
        /// one successful attempt per process. A send that throws puts it back to 0.
        /// </summary>
        private static int _tenantRepairDone;

        /// <summary>
        /// When no settings service is passed, a new AppSettingsService is created. The follow-up
        /// pass passes the current service along, so its settings source carries over.
        /// </summary>
        public PosSyncClientService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// Returns true when the lock is held, or when the mutex cannot be created or waited on,
        /// and callers then run without the cross-process lock. It returns false only when another
        /// holder keeps it for the full 5 seconds.
        /// </summary>
        private static bool TryEnterProcessSyncLock()
        {
            // Starts true so that if the Mutex constructor throws, the outer catch leaves it true
            // and the caller proceeds without the cross-process lock.
            bool held = true;
            // entered tells the caller that the wait has finished, whatever its outcome. release
            // is handed to ReleaseProcessSyncLock through the static field.
            var entered = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The holder thread lives for the whole run: it takes the mutex, signals entered, then
            // blocks on release until the end of SyncPendingSalesAsync.
            var holder = new Thread(() =>
            {
                try
                {
                    using (var mutex = new Mutex(false, "Local\\BrilaTro.PosSalesSync.V2"))
                    {
                        try
                        {
                            // On a 5-second timeout WaitOne returns false. The thread then signals
                            // entered and leaves the using block without ever owning the mutex, so
                            // there is nothing to release.
                            held = mutex.WaitOne(TimeSpan.FromSeconds(5));
                        }
                        catch (AbandonedMutexException)
                        {
                            // The previous owner ended without releasing it; this thread now owns it.
                            held = true;
                        }

                        // Signalled before blocking on release; otherwise the caller's
                        // entered.Wait would wait on a thread that is itself waiting for the
                        // caller to finish.
                        entered.Set();
                        if (held)
                        {
                            // Blocks this holder thread, not the caller, until
                            // ReleaseProcessSyncLock sets release. ReleaseMutex then runs on the
                            // same thread that acquired the mutex.
                            release.Wait();
                            mutex.ReleaseMutex();
                        }
                    }
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    // Guarantees entered is set even when the Mutex constructor or ReleaseMutex
                    // throws. Setting it again after the earlier Set has no further effect.
                    entered.Set();
                }
            });
            // A background thread does not keep the process alive at exit if it is still blocked
            // on release.
            holder.IsBackground = true;
            holder.Start();
            // The caller blocks here for about the 5-second mutex wait at most. Once it returns,
            // held has its final value for this attempt.
            entered.Wait();
            // Stored even when held is false. In that case the holder thread has already ended,
            // and the caller does not release the lock.
            _processSyncRelease = release;
            return held;
        }

        /// <summary>
        /// Lets the holder thread release the mutex. The null check covers a call made before any
        /// lock attempt, and exceptions are swallowed so the caller's finally block always goes on
        /// to reset the gate.
        /// </summary>
        private static void ReleaseProcessSyncLock()
        {
            try
            {
                _processSyncRelease?.Set();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Blank product ids become null and all others are trimmed, so no whitespace-only id is
        /// sent. Used for both sale and return lines.
        /// </summary>
        private static string ToSaleLineProductId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            return raw.Trim();
        }

        /// <summary>Bekleyen yerel satış sayısı (rapor kuyruğu dahil).</summary>
        public int CountPendingSyncWake()
        {
            // Adds the due report queue entries to the due sales. For example, 3 due sales and 2
            // due reports give 5. CountPendingSales contributes 0 when its query fails.
            return CountPendingSales() + ReportSyncQueue.CountDue(DateTime.UtcNow);
        }

        /// <summary>
        /// Counts the same rows LoadPendingQueueItems would pick, without its 25-row limit: Sale
        /// upserts that are Pending or Failed in both tables and due by NextRetryAt. Returns 0 if
        /// the query fails.
        /// </summary>
        public int CountPendingSales()
        {
            try
            {
                // The round-trip 'o' format in UTC makes text comparison against NextRetryAt
                // behave like time comparison, since this class writes NextRetryAt in the same
                // format. A null or empty NextRetryAt counts as due.
                var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    return conn.ExecuteScalar<int>(@"
SELECT COUNT(1)
FROM SyncQueue q
INNER JOIN LocalSales s ON s.LocalSaleId = q.LocalSaleId
WHERE q.EntityType = 'Sale'
  AND q.Action = 'Upsert'
  AND q.Status IN ('Pending', 'Failed')
  AND (q.NextRetryAt IS NULL OR q.NextRetryAt = '' OR q.NextRetryAt <= @NowIso)
  AND s.SyncStatus IN ('Pending', 'Failed');", new { NowIso = nowIso });
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Entry point for one sync run. Only one run is active per process, guarded by _syncGate,
        /// and per session, guarded by the named mutex. A call that arrives while a run is
        /// active does not wait. It leaves a wake signal in _syncWake and returns Skipped, and the
        /// active run, or the follow-up it schedules, picks up the work.
        /// </summary>
        public async Task<PosSyncRunResult> SyncPendingSalesAsync()
        {
            // Wake sayacı (fire-and-forget çakışmalarında atomik, lock yok)
            Interlocked.Increment(ref _syncWake);

            // Only the caller that moves the gate from 0 to 1 goes on. Every other caller returns
            // at once, and the increment it just made is what the running call's loop or finally
            // check later sees.
            if (Interlocked.CompareExchange(ref _syncGate, 1, 0) != 0)
            {
                SaleSyncLog.Sync("queued reason=sync already running (wake preserved)");
                return new PosSyncRunResult { Skipped = true, SkipReason = "Sync already running." };
            }

            // namedLockHeld decides whether the finally block releases the mutex. didRun only
            // changes the wording of the follow-up log line.
            bool namedLockHeld = false;
            bool didRun = false;
            var result = new PosSyncRunResult();
            try
            {
                // This waits up to 5 seconds for the cross-process lock. If the mutex could not be
                // created, or WaitOne throws, TryEnterProcessSyncLock returns true and the pass
                // runs without cross-process exclusion.
                namedLockHeld = TryEnterProcessSyncLock();
                // A call skipped here because another process holds the mutex still leaves its own
                // wake increment in place. The finally block therefore schedules a follow-up pass,
                // which waits up to 5 seconds for the lock again.
                if (!namedLockHeld)
                {
                    SaleSyncLog.Sync("skipped reason=another POS process is syncing");
                    return new PosSyncRunResult { Skipped = true, SkipReason = "Another POS process is syncing." };
                }
                didRun = true;

                // Wake döngüsü: senkron sırasında enqueue edilen satışlar için
                // wake > 0 ise _syncWake atomik tüketib bir sonraki turu çalıştır.
                // Böylece senkron bittiğinde bekleyen kayıt unutulmaz.
                do
                {
                    // Example: a run starts with wake 1 and resets it to 0. Two sales saved during
                    // the pass call in, raise it to 2 and are turned away by the gate. The loop
                    // sees 2, resets it and runs a second pass that picks them up.
                    Interlocked.Exchange(ref _syncWake, 0);
                    // Only the last pass's result is returned; counts from earlier turns of the
                    // loop are not added to it.
                    result = await ExecuteSaleSyncPassAsync().ConfigureAwait(false);
                }
                while (Interlocked.CompareExchange(ref _syncWake, 0, 0) != 0);

                return result;
            }
            finally
            {
                // The mutex is released only if this call acquired it. When the wait timed out,
                // the holder thread has already ended without taking it.
                if (namedLockHeld)
                    ReleaseProcessSyncLock();

                // The gate is reset before the wake check below. A caller arriving after that
                // check can then take the gate itself instead of being turned away with nobody
                // left to serve its request.
                Interlocked.Exchange(ref _syncGate, 0);

                // Son turdan sonra gelen wake sinyali (yarış dönemi) için
                // serbest bırakıldı işaretlemesinden SONRA kontrol et.
                if (Interlocked.CompareExchange(ref _syncWake, 0, 0) != 0)
                {
                    SaleSyncLog.Sync(didRun
                        ? "wake after release — scheduling follow-up pass"
                        : "wake after skip — scheduling follow-up pass");
                    // The follow-up runs on a new instance that shares this settings service. The
                    // static gate and wake counter keep it excluded just like any other caller.
                    var settings = _settings;
                    // The task is not awaited; an exception from the follow-up is caught and
                    // logged inside it. The follow-up adds its own wake increment, so if another
                    // caller took the gate first, that caller's loop serves it.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var svc = new PosSyncClientService(settings);
                            await svc.SyncPendingSalesAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            SaleSyncLog.Sync("follow-up pass exception=" + ex.Message);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Runs one full push of every entity kind. Each early return yields a Skipped result with
        /// a reason and sends no sync request. Within the per-item loops, a failure is recorded on
        /// that item and the loop moves on to the next one.
        /// </summary>
        private async Task<PosSyncRunResult> ExecuteSaleSyncPassAsync()
        {
            if (!_settings.GetBool("PosSyncEnabled", true))
            {
                SaleSyncLog.Sync("disabled skip");
                return new PosSyncRunResult { Skipped = true, SkipReason = "POS sync disabled." };
            }

            // Historical shifts are queued before the connectivity check, so they reach the queue
            // even when this pass then stops as offline. SyncPendingShiftsAsync calls it again
            // just before loading shift rows.
            PosShiftService.EnqueueUnsyncedHistoricalShifts();

            // Config yenilenmeden önce kaydedilmiş cihaz kodu (karşılaştırma için, yeni kod üzerine yazılmaz).
            string deviceBeforeEnsure = (_settings.GetValueDatabaseOnly("PosDeviceCode") ?? string.Empty).Trim();

            // The connectivity probe is refreshed only when a cloud base URL is configured; with
            // none, IsOnline is read without a fresh probe.
            string cloudBaseForProbe = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (!string.IsNullOrWhiteSpace(cloudBaseForProbe))
            {
                await NetworkService.RefreshAsync(cloudBaseForProbe).ConfigureAwait(false);
            }

            if (!NetworkService.IsOnline())
            {
                SaleSyncLog.Sync("offline skip");
                return new PosSyncRunResult { Skipped = true, SkipReason = "Offline." };
            }

            // BuildConfig substitutes a default base URL when none is set, so a missing URL does
            // not stop the pass here. A missing ApiKey, TenantId or FirmaId does stop it, checked
            // in that order.
            var cfg = BuildConfig();
            if (!cfg.IsValid)
            {
                SaleSyncLog.Sync("auth/header missing | " + (cfg.ValidationError ?? "Missing sync settings."));
                return new PosSyncRunResult { Skipped = true, SkipReason = cfg.ValidationError ?? "Missing sync settings." };
            }

            // The pass stops only when the scope refresh reports failure and branches are in use.
            // A null scope, or a failure with branches off, lets the sync continue.
            var scope = await PosDesktopBranch.RefreshScopeAsync(_settings).ConfigureAwait(false);
            if (scope != null && !scope.Ok && scope.UseBranches)
            {
                SaleSyncLog.Sync("branch missing");
                return new PosSyncRunResult
                {
                    Skipped = true,
                    SkipReason = scope.Message ?? "POS cihazının çalışma şubesi tanımlanmamış."
                };
            }

            // Due sales are selected before customers, shifts and reports are pushed, so a sale
            // row that becomes due during those steps waits for the next pass. Attempted starts at
            // this count, and the customer, shift, return and collection steps add theirs.
            var queueItems = LoadPendingQueueItems(DateTime.UtcNow);
            var result = new PosSyncRunResult { Attempted = queueItems.Count };
            SaleSyncLog.Sync("start pending=" + queueItems.Count.ToString(CultureInfo.InvariantCulture) + " url=" + cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/sales");

            // One HttpClient with a 20-second timeout serves every request of the pass and is
            // disposed before the sale-status pull below.
            using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(20)))
            {
                // Customers are pushed before sales and collections, both of which read a
                // customer's CloudCariId from the Customers table. Shifts follow, then the Z and
                // day-end reports, which do not update result.
                await SyncPendingCustomersAsync(http, cfg, result).ConfigureAwait(false);
                await SyncPendingShiftsAsync(http, cfg, result).ConfigureAwait(false);
                // deviceBeforeEnsure is the device code as stored in the database at the start of
                // this pass; it is passed to the report services together with cfg.DeviceCode.
                await SyncPendingZReportsAsync(http, cfg, deviceBeforeEnsure).ConfigureAwait(false);
                await SyncPendingDayEndReportsAsync(http, cfg, deviceBeforeEnsure).ConfigureAwait(false);

                // The tenant repair ping runs only in a pass with no due sales, and at most once
                // per process as long as it does not throw.
                if (queueItems.Count == 0)
                {
                    await TryRepairCloudInvoiceTenantsAsync(http, cfg).ConfigureAwait(false);
                }

                foreach (var item in queueItems)
                {
                    // The bundle is reloaded for each item, so changes made after the queue rows
                    // were selected are included in what is sent.
                    var sale = LoadSaleBundle(item.LocalSaleId);
                    if (sale == null)
                    {
                        MarkFailed(item, "Local sale not found.");
                        result.Failed += 1;
                        continue;
                    }

                    // For a credit sale whose customer has no cloud id yet, the customer is pushed
                    // first and the bundle's customer fields are refreshed before the request is
                    // built.
                    if (IsCreditSale(sale))
                    {
                        await EnsureCreditCustomerPushedAsync(http, cfg, sale).ConfigureAwait(false);
                    }

                    // Timing starts after any credit-customer push, so it covers only building,
                    // sending and reading the sale request.
                    var syncSw = SyncPerfLog.StartTimer();
                    SyncPerfLog.SaleSyncStartedAt(item.LocalSaleId);

                    PosSyncSaleResponse response;
                    string rawResponse;
                    try
                    {
                        // Building the request inside the try means a serialization error is
                        // handled like a transport failure: it is logged, the item is marked
                        // Failed and the loop continues.
                        var request = BuildHttpRequest(cfg, sale);
                        var url = request.RequestUri?.ToString() ?? string.Empty;
                        var payRows = sale.Payments == null || sale.Payments.Count == 0
                            ? "(none)"
                            : string.Join(", ", sale.Payments.Select(p =>
                                (p.PaymentType ?? "?") + "=" + p.Amount.ToString(CultureInfo.InvariantCulture)));
                        // The log records the sale's payment header and each payment row's type
                        // and amount, so a rejected sale can be compared with what was sent.
                        SaleSyncLog.Sync("sending saleId=" + item.LocalSaleId
                            + " doc=" + sale.Sale.LocalDocumentNo
                            + " retry=" + item.RetryCount.ToString(CultureInfo.InvariantCulture)
                            + " paymentType=" + (sale.Sale.PaymentType ?? "?")
                            + " paidTotal=" + sale.Sale.PaidTotal.ToString(CultureInfo.InvariantCulture)
                            + " customerName=" + sale.Sale.CustomerName
                            + " rows=" + payRows
                            + " url=" + url);
                        // The body is read before any status decision so that the same text feeds
                        // deserialization, the success fallbacks and the log line.
                        using (var resp = await http.SendAsync(request).ConfigureAwait(false))
                        {
                            rawResponse = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // An empty or unparseable body becomes a blank response, so every
                            // check below works on a non-null object.
                            response = Deserialize<PosSyncSaleResponse>(rawResponse) ?? new PosSyncSaleResponse();
                            var statusCode = (int)resp.StatusCode;
                            var httpOk = resp.IsSuccessStatusCode;

                            // A non-2xx status clears Success whatever the body says. For a 409,
                            // the check further down may set it again from the raw JSON.
                            if (!httpOk)
                                response.Success = false;

                            if (!httpOk && string.IsNullOrWhiteSpace(response.Message))
                                response.Message = "HTTP " + statusCode.ToString(CultureInfo.InvariantCulture);

                            // A 2xx whose parsed Success is false gets a second chance from a raw
                            // text search for a success flag set to true.
                            if (httpOk && !response.Success)
                                response.Success = TryParseSuccessFromJson(rawResponse);

                            // API 409 için IIS'te success=true normalization bypass edilebilir — ham JSON'dan kurtar
                            if (!httpOk && statusCode == 409 && !response.Success)
                                response.Success = TryParseSuccessFromJson(rawResponse);

                            // Trace for a 409: httpOk is false, so acked starts false even if the
                            // raw JSON said success. The decision then goes to
                            // IsVerifiedConflictSuccess with the status, the flag, Duplicate and
                            // CloudSaleId. A 200 whose success is true is acked without that
                            // check.
                            var acked = httpOk && response.Success;
                            if (!acked && statusCode == 409)
                                acked = PosSyncRetryPolicy.IsVerifiedConflictSuccess(
                                    statusCode,
                                    response.Success,
                                    response.Duplicate,
                                    response.CloudSaleId);

                            // From here on Success mirrors acked, so the code after the try reads
                            // a single flag.
                            if (!acked)
                            {
                                response.Success = false;
                            }
                            else
                            {
                                response.Success = true;
                            }

                            // Only the first 500 characters of the body, with line breaks
                            // flattened, go into the log.
                            var logBody = TruncateForLog(rawResponse, 500);
                            SaleSyncLog.Sync("response saleId=" + item.LocalSaleId
                                + " doc=" + sale.Sale.LocalDocumentNo
                                + " retry=" + item.RetryCount.ToString(CultureInfo.InvariantCulture)
                                + " statusCode=" + statusCode.ToString(CultureInfo.InvariantCulture)
                                + " success=" + (acked ? "true" : "false")
                                + " errorCode=" + response.ErrorCode
                                + " body=" + logBody);
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a transport error or timeout the local records are checked. If
                        // they already show the sale as Synced, it is counted as a synced
                        // duplicate and no failure is written.
                        if (IsSaleSynced(item.LocalSaleId))
                        {
                            SyncPerfLog.SaleSyncCompleted(item.LocalSaleId, syncSw.ElapsedMilliseconds, true, true, null);
                            SaleSyncLog.Sync("timeout-or-transport after ACK saleId=" + item.LocalSaleId + " error=" + ex.Message);
                            result.Synced += 1;
                            result.Duplicates += 1;
                            continue;
                        }

                        SyncPerfLog.SaleSyncCompleted(item.LocalSaleId, syncSw.ElapsedMilliseconds, false, false, null);
                        SaleSyncLog.Sync("failed saleId=" + item.LocalSaleId + " error=" + ex.Message);
                        MarkFailed(item, ex.Message);
                        result.Failed += 1;
                        result.Errors.Add(new PosSyncErrorInfo
                        {
                            LocalSaleId = item.LocalSaleId,
                            Message = ex.Message
                        });
                        continue;
                    }

                    // On acceptance, stock warnings are logged, the sale and its queue row are
                    // marked Synced with the returned cloud ids, and a response entry is added for
                    // the caller.
                    if (response.Success)
                    {
                        SyncPerfLog.SaleSyncCompleted(
                            item.LocalSaleId,
                            syncSw.ElapsedMilliseconds,
                            true,
                            response.Duplicate,
                            response.CloudDocumentNo);
                        LogStockWarningsFromResponse(response);
                        SaleSyncLog.Sync("payment accepted saleId=" + item.LocalSaleId
                            + " paidTotal=" + sale.Sale.PaidTotal.ToString(CultureInfo.InvariantCulture)
                            + " grandTotal=" + sale.Sale.NetTotal.ToString(CultureInfo.InvariantCulture));
                        SaleSyncLog.Sync("success saleId=" + item.LocalSaleId + " cloudDoc=" + (response.CloudDocumentNo ?? string.Empty));
                        // Besides the two table updates, MarkSynced stores the success time in the
                        // LastSuccessfulSaleSyncUtc setting.
                        MarkSynced(item, response.CloudSaleId, response.CloudDocumentNo);
                        result.Synced += 1;
                        if (response.Duplicate)
                            result.Duplicates += 1;

                        result.Responses.Add(new PosSyncResponseInfo
                        {
                            LocalSaleId = item.LocalSaleId,
                            Success = true,
                            Duplicate = response.Duplicate,
                            CloudSaleId = response.CloudSaleId,
                            CloudDocumentNo = response.CloudDocumentNo,
                            Message = response.Message ?? string.Empty,
                            RawResponse = rawResponse ?? string.Empty
                        });
                    }
                    else
                    {
                        SyncPerfLog.SaleSyncCompleted(item.LocalSaleId, syncSw.ElapsedMilliseconds, false, false, null);
                        // The stored error falls back to the first 300 characters of the raw body
                        // when the response has neither a code nor a message. The error list
                        // returned to the caller uses only the code and message, and shows the
                        // generic text in that case.
                        var err = BuildError(response, rawResponse);
                        SaleSyncLog.Sync("failed saleId=" + item.LocalSaleId + " error=" + err);
                        MarkFailed(item, err);
                        result.Failed += 1;
                        result.Errors.Add(new PosSyncErrorInfo
                        {
                            LocalSaleId = item.LocalSaleId,
                            Message = BuildError(response)
                        });
                        result.Responses.Add(new PosSyncResponseInfo
                        {
                            LocalSaleId = item.LocalSaleId,
                            Success = false,
                            Duplicate = false,
                            CloudSaleId = response.CloudSaleId,
                            CloudDocumentNo = response.CloudDocumentNo,
                            Message = response.Message ?? response.ErrorCode ?? "Sync failed.",
                            RawResponse = rawResponse ?? string.Empty
                        });
                    }
                }

                // Returns and collections run after every sale of this pass. A return whose
                // original sale was synced moments ago therefore finds that sale's CloudSaleId
                // when LoadReturnBundle reads it.
                await SyncPendingReturnsAsync(http, cfg, result).ConfigureAwait(false);
                await SyncPendingCollectionsAsync(http, cfg, result).ConfigureAwait(false);
            }

            try
            {
                // The status pull runs after the HTTP client is disposed, and even when nothing
                // was sent. Its errors are logged and never change the returned result.
                var statusPull = new SaleStatusIncrementalSyncService(_settings);
                await statusPull.SyncAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SaleSyncLog.Sync("sale-status pull error=" + ex.Message);
            }

            // The retention purge runs only when this pass synced something, and its exceptions
            // are swallowed.
            if (result.Synced > 0 || result.Duplicates > 0)
            {
                try
                {
                    var retention = new PosLocalSalesRetentionService(_settings);
                    retention.PurgeSyncedOlderThanRetention();
                }
                catch
                {
                    // Local retention is optional. Sync must continue safely.
                }
            }

            return result;
        }

        /// <summary>
        /// Pushes due refunds to the returns endpoint. Unlike sales, there is no 409 handling and
        /// no check of the local status after a transport error. The normalized success flag alone
        /// decides, and MarkSynced and MarkFailed are reused with the refund's own LocalSaleId.
        /// </summary>
        private async Task SyncPendingReturnsAsync(HttpClient http, PosSyncConfig cfg, PosSyncRunResult result)
        {
            // These run first so that refunds left LocalOnly, and failures with the listed
            // retryable errors, are due in the selection just below.
            RequeueLocalOnlyReturns();
            UnblockRetryableReturnFailures();

            var queueItems = LoadPendingReturnQueueItems(DateTime.UtcNow);
            if (queueItems.Count == 0)
                return;

            SaleSyncLog.Sync("returns start pending=" + queueItems.Count.ToString(CultureInfo.InvariantCulture)
                + " url=" + cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/returns");
            result.Attempted += queueItems.Count;

            foreach (var item in queueItems)
            {
                var bundle = LoadReturnBundle(item.LocalSaleId);
                if (bundle == null)
                {
                    MarkFailed(item, "Local return not found.");
                    result.Failed += 1;
                    continue;
                }

                // A refund linked to neither a local nor a cloud original sale is marked Failed
                // without a request, and MarkFailed gives it a retry time like any other failure.
                if (string.IsNullOrWhiteSpace(bundle.OriginalLocalSaleId) && string.IsNullOrWhiteSpace(bundle.OriginalCloudSaleId))
                {
                    MarkFailed(item, "Orijinal satis baglantisi yok.");
                    result.Failed += 1;
                    continue;
                }

                try
                {
                    var request = BuildReturnHttpRequest(cfg, bundle);
                    using (var resp = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        var rawResponse = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var response = Deserialize<PosSyncSaleResponse>(rawResponse) ?? new PosSyncSaleResponse();
                        // Same normalization as for sales: a non-2xx status forces failure and
                        // fills an empty message with the status. A 2xx without a parsed flag
                        // falls back to the text search.
                        if (!resp.IsSuccessStatusCode && response.Success)
                            response.Success = false;
                        if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(response.Message))
                            response.Message = "HTTP " + ((int)resp.StatusCode);
                        if (resp.IsSuccessStatusCode && !response.Success)
                            response.Success = TryParseSuccessFromJson(rawResponse);

                        SaleSyncLog.Sync("return response id=" + item.LocalSaleId + " status=" + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture)
                            + " body=" + TruncateForLog(rawResponse, 400));

                        if (response.Success)
                        {
                            MarkSynced(item, response.CloudSaleId, response.CloudDocumentNo);
                            result.Synced += 1;
                            if (response.Duplicate)
                                result.Duplicates += 1;
                        }
                        else
                        {
                            MarkFailed(item, BuildError(response, rawResponse));
                            result.Failed += 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    SaleSyncLog.Sync("return failed id=" + item.LocalSaleId + " error=" + ex.Message);
                    MarkFailed(item, ex.Message);
                    result.Failed += 1;
                }
            }
        }
        /// <summary>
        /// A sale counts as credit if its header, or any of its payment rows, uses one of the two
        /// credit type names, compared case-insensitively. A null bundle or header is not credit.
        /// </summary>
        private static bool IsCreditSale(LocalSaleBundle sale)
        {
            if (sale?.Sale == null)
                return false;
            if (string.Equals(sale.Sale.PaymentType, "Credit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sale.Sale.PaymentType, "Veresiye", StringComparison.OrdinalIgnoreCase))
                return true;
            if (sale.Payments != null)
            {
                foreach (var p in sale.Payments)
                {
                    if (string.Equals(p.PaymentType, "Credit", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(p.PaymentType, "Veresiye", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns early for a sale with no positive customer id, or one whose customer already has
        /// a cloud id. Otherwise it queues that customer and runs a customer push into a throwaway
        /// result, so these attempts stay out of the pass totals. It then copies the refreshed
        /// customer fields into the in-memory bundle so the request built next uses them.
        /// </summary>
        private async Task EnsureCreditCustomerPushedAsync(HttpClient http, PosSyncConfig cfg, LocalSaleBundle sale)
        {
            if (sale?.Sale == null || sale.Sale.CustomerId == null || sale.Sale.CustomerId.Value <= 0)
                return;
            if (!string.IsNullOrWhiteSpace(sale.Sale.CloudCariId))
                return;

            var customerId = sale.Sale.CustomerId.Value;
            CustomerService.EnqueueCustomerSync(customerId);
            // The whole due customer list, up to 50, is pushed, not only this customer. If this
            // customer still fails, the sale is sent without a cloud customer id.
            await SyncPendingCustomersAsync(http, cfg, new PosSyncRunResult()).ConfigureAwait(false);

            // Rereading the sale picks up the customer's CloudCariId through the join in
            // LoadSaleBundle. If the sale row is gone, the bundle is left as it was.
            var refreshed = LoadSaleBundle(sale.Sale.LocalSaleId);
            if (refreshed?.Sale == null)
                return;
            sale.Sale.CloudCariId = refreshed.Sale.CloudCariId;
            sale.Sale.CariKodu = refreshed.Sale.CariKodu;
            sale.Sale.CustomerName = refreshed.Sale.CustomerName;
        }

        /// <summary>
        /// Queues every pending customer, then sends up to 50 due ones in Id order. On success,
        /// CustomerService.MarkCustomerSynced receives the response's CloudSaleId as the customer's
        /// cloud id. On failure, MarkCustomerQueueFailed applies a fixed two-minute wait.
        /// </summary>
        private async Task SyncPendingCustomersAsync(HttpClient http, PosSyncConfig cfg, PosSyncRunResult result)
        {
            CustomerService.EnqueueAllPendingCustomers();
            // Demo seed customers are filtered out before Take(50), so they never use up slots.
            // Rows arrive in Id order, so when more than 50 are due, the higher ids wait for later
            // passes.
            var queueItems = LoadPendingCustomerItems(DateTime.UtcNow)
                .FindAll(x => x == null || !CustomerService.IsDemoSeedCustomer(x.FullName, x.Phone, x.Email))
                .Take(50).ToList();
            if (queueItems.Count == 0)
                return;

            SaleSyncLog.Sync("customers start pending=" + queueItems.Count.ToString(CultureInfo.InvariantCulture)
                + " url=" + cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/customers");
            result.Attempted += queueItems.Count;

            foreach (var item in queueItems)
            {
                try
                {
                    var request = BuildCustomerHttpRequest(cfg, item);
                    using (var resp = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        var rawResponse = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var response = Deserialize<PosSyncSaleResponse>(rawResponse) ?? new PosSyncSaleResponse();
                        if (!resp.IsSuccessStatusCode && response.Success)
                            response.Success = false;
                        if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(response.Message))
                            response.Message = "HTTP " + ((int)resp.StatusCode);
                        if (resp.IsSuccessStatusCode && !response.Success)
                            response.Success = TryParseSuccessFromJson(rawResponse);

                        SaleSyncLog.Sync("customer response id=" + item.LocalCustomerId + " status=" + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture)
                            + " body=" + TruncateForLog(rawResponse, 400));

                        if (response.Success)
                        {
                            CustomerService.MarkCustomerSynced(item.Id, response.CloudSaleId, response.CloudDocumentNo);
                            result.Synced += 1;
                            if (response.Duplicate)
                                result.Duplicates += 1;
                        }
                        else
                        {
                            MarkCustomerQueueFailed(item, BuildError(response, rawResponse));
                            result.Failed += 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    SaleSyncLog.Sync("customer failed id=" + item.LocalCustomerId + " error=" + ex.Message);
                    MarkCustomerQueueFailed(item, ex.Message);
                    result.Failed += 1;
                }
            }
        }

        /// <summary>
        /// Sends due shift queue rows one by one and writes counts and each exchange to the
        /// separate shift log. Success is judged by ReportSyncRules.IsConfirmedSuccess on status
        /// and body, not by the response parsing used for sales.
        /// </summary>
        private async Task SyncPendingShiftsAsync(HttpClient http, PosSyncConfig cfg, PosSyncRunResult result)
        {
            PosShiftService.EnqueueUnsyncedHistoricalShifts();

            // These counts feed only the diagnostic log; they do not affect which rows are sent.
            var queueCounts = LoadShiftQueueCounts();
            int localShiftCount = CountLocalPosShifts();
            // The API key itself is never written, only whether one is present.
            ShiftSyncLog.Write(
                "SHIFT SYNC START" + Environment.NewLine
                + "CloudBaseUrl: " + cfg.BaseUrl + Environment.NewLine
                + "FirmaId: " + cfg.FirmaId + Environment.NewLine
                + "TenantId: " + cfg.TenantId + Environment.NewLine
                + "DeviceCode: " + cfg.DeviceCode + Environment.NewLine
                + "ApiKeyPresent: " + (!string.IsNullOrWhiteSpace(cfg.ApiKey) ? "true" : "false") + Environment.NewLine
                + "Local PosShifts count: " + localShiftCount.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                + "SyncQueue Shift Pending: " + queueCounts.Pending.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                + "SyncQueue Shift Failed: " + queueCounts.Failed.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                + "SyncQueue Shift Synced: " + queueCounts.Synced.ToString(CultureInfo.InvariantCulture));

            var queueItems = LoadPendingShiftQueueItems(DateTime.UtcNow);
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/shifts";
            SaleSyncLog.Sync("SHIFT SYNC START pending=" + queueItems.Count.ToString(CultureInfo.InvariantCulture) + " url=" + url);
            if (queueItems.Count == 0)
            {
                ShiftSyncLog.Write("SHIFT SYNC START pending-due=0 (NextRetryAt bekleyen Failed olabilir)");
                return;
            }

            result.Attempted += queueItems.Count;
            foreach (var item in queueItems)
            {
                long localShiftId;
                // EntityId is text in SyncQueue. A value that does not parse as a positive integer
                // is marked Failed with a retry time rather than removed.
                if (!long.TryParse(item.EntityId, NumberStyles.Integer, CultureInfo.InvariantCulture, out localShiftId)
                    || localShiftId <= 0)
                {
                    MarkShiftQueueFailed(item, "LocalShiftId geçersiz.");
                    result.Failed += 1;
                    ShiftSyncLog.Write(
                        "SHIFT ERROR" + Environment.NewLine
                        + "LocalShiftId=" + item.EntityId + Environment.NewLine
                        + "Exception=LocalShiftId geçersiz.");
                    continue;
                }

                // A queue row whose shift no longer exists is also marked Failed, so it comes back
                // on later passes after each wait.
                var shift = PosShiftService.GetShift(localShiftId);
                if (shift == null)
                {
                    MarkShiftQueueFailed(item, "Yerel vardiya bulunamadı.");
                    result.Failed += 1;
                    ShiftSyncLog.Write(
                        "SHIFT ERROR" + Environment.NewLine
                        + "LocalShiftId=" + localShiftId.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                        + "Exception=Yerel vardiya bulunamadı.");
                    continue;
                }

                try
                {
                    var request = BuildShiftHttpRequest(cfg, shift);
                    ShiftSyncLog.Write(
                        "SHIFT SEND" + Environment.NewLine
                        + "LocalShiftId=" + shift.Id.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                        + "ShiftCode=" + shift.ShiftCode + Environment.NewLine
                        + "Status=" + shift.Status + Environment.NewLine
                        + "OpenedAt=" + shift.OpenedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + Environment.NewLine
                        + "ClosedAt=" + (shift.ClosedAt.HasValue ? shift.ClosedAt.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "") + Environment.NewLine
                        + "URL=" + url + Environment.NewLine
                        + "HTTP Method=POST");
                    using (var resp = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        var rawResponse = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var statusCode = (int)resp.StatusCode;
                        var statusText = statusCode.ToString(CultureInfo.InvariantCulture);
                        var isSuccess = ReportSyncRules.IsConfirmedSuccess((int)resp.StatusCode, rawResponse);

                        SaleSyncLog.Sync("shift response id=" + item.EntityId + " status=" + statusText
                            + " success=" + (isSuccess ? "true" : "false")
                            + " body=" + TruncateForLog(rawResponse, 300));

                        ShiftSyncLog.Write(
                            (isSuccess ? "SHIFT RESPONSE" : "SHIFT ERROR") + Environment.NewLine
                            + "LocalShiftId=" + shift.Id.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                            + "ShiftCode=" + shift.ShiftCode + Environment.NewLine
                            + "HTTP=" + statusText + Environment.NewLine
                            + "Body=" + rawResponse);

                        if (isSuccess)
                        {
                            MarkShiftQueueSynced(item);
                            result.Synced += 1;
                            SaleSyncLog.Sync("SHIFT SYNC OK id=" + item.EntityId + " code=" + shift.ShiftCode
                                + " status=" + shift.Status + " http=" + statusText);
                        }
                        else
                        {
                            // The stored error is the HTTP status plus up to 300 characters of the
                            // body, such as "HTTP 500 | ...". MarkShiftQueueFailed passes this
                            // text to the retry policy.
                            var err = "HTTP " + statusText;
                            if (!string.IsNullOrWhiteSpace(rawResponse))
                                err += " | " + TruncateForLog(rawResponse, 300);
                            MarkShiftQueueFailed(item, err);
                            result.Failed += 1;
                            SaleSyncLog.Sync("SHIFT SYNC FAILED id=" + item.EntityId + " code=" + shift.ShiftCode
                                + " error=" + err);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SaleSyncLog.Sync("SHIFT SYNC FAILED id=" + item.EntityId + " code=" + shift.ShiftCode
                        + " error=" + ex.Message);
                    ShiftSyncLog.Write(
                        "SHIFT ERROR" + Environment.NewLine
                        + "LocalShiftId=" + shift.Id.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                        + "ShiftCode=" + shift.ShiftCode + Environment.NewLine
                        + "URL=" + url + Environment.NewLine
                        + "Exception=" + ex.GetType().FullName + ": " + ex.Message);
                    MarkShiftQueueFailed(item, ex.Message);
                    result.Failed += 1;
                }
            }
        }

        /// <summary>
        /// Used only for the diagnostic log; returns 0 when the query fails.
        /// </summary>
        private static int CountLocalPosShifts()
        {
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    return conn.ExecuteScalar<int>("SELECT COUNT(1) FROM PosShifts");
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Groups Shift queue rows by status and keeps the three known statuses, matched
        /// case-insensitively. Other statuses are ignored, and a database error leaves all counts
        /// at zero.
        /// </summary>
        private static ShiftQueueCounts LoadShiftQueueCounts()
        {
            var counts = new ShiftQueueCounts();
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    foreach (var row in conn.Query<ShiftQueueCountRow>(@"
SELECT Status, COUNT(1) AS N
FROM SyncQueue
WHERE EntityType = 'Shift'
GROUP BY Status"))
                    {
                        if (string.Equals(row.Status, "Pending", StringComparison.OrdinalIgnoreCase))
                            counts.Pending = row.N;
                        else if (string.Equals(row.Status, "Failed", StringComparison.OrdinalIgnoreCase))
                            counts.Failed = row.N;
                        else if (string.Equals(row.Status, "Synced", StringComparison.OrdinalIgnoreCase))
                            counts.Synced = row.N;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return counts;
        }

        /// <summary>
        /// Re-queues older unsynced Z reports, then sends the due ones through
        /// SendQueuedReportsAsync. Any exception, including one from the enqueue step, is logged
        /// and ends only this step, so the pass goes on to day-end reports.
        /// </summary>
        private static async Task SyncPendingZReportsAsync(HttpClient http, PosSyncConfig cfg, string deviceBeforeEnsure)
        {
            try
            {
                PosZReportService.EnqueueLegacyUnsynced(deviceBeforeEnsure, cfg.DeviceCode);
                var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/z-reports";
                await SendQueuedReportsAsync(
                    http,
                    cfg,
                    "ZReport",
                    url,
                    (long localId, out string json, out string dev) => PosZReportService.TryLoadSyncPayload(localId, out json, out dev),
                    id => PosZReportService.MarkSynced(id)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SaleSyncLog.Sync("z-report sync exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the Z report step, against the day-end queue, loader and endpoint.
        /// </summary>
        private static async Task SyncPendingDayEndReportsAsync(HttpClient http, PosSyncConfig cfg, string deviceBeforeEnsure)
        {
            try
            {
                PosDayEndReportService.EnqueueLegacyUnsynced(deviceBeforeEnsure, cfg.DeviceCode);
                var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/day-end-reports";
                await SendQueuedReportsAsync(
                    http,
                    cfg,
                    "DayEnd",
                    url,
                    (long localId, out string json, out string dev) => PosDayEndReportService.TryLoadSyncPayload(localId, out json, out dev),
                    id => PosDayEndReportService.MarkSynced(id)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SaleSyncLog.Sync("day-end sync exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Posts each due report of one entity type as its stored JSON. It never touches
        /// PosSyncRunResult, so report outcomes do not appear in the pass counts. Only when
        /// ReportSyncRules confirms success is the report marked synced, first locally and then in
        /// the report queue.
        /// </summary>
        private static async Task SendQueuedReportsAsync(
            HttpClient http,
            PosSyncConfig cfg,
            string entityType,
            string url,
            LoadReportPayload load,
            Action<long> markLocalSynced)
        {
            var items = ReportSyncQueue.LoadDue(entityType, DateTime.UtcNow);
            if (items.Count == 0)
                return;

            SaleSyncLog.Sync(entityType + " pending=" + items.Count.ToString(CultureInfo.InvariantCulture) + " url=" + url);
            foreach (var item in items)
            {
                string json;
                string sourceDevice;
                // A missing or blank payload is recorded as a business-rule failure without any
                // request, so the queue's retry timing applies to it.
                if (!load(item.LocalId, out json, out sourceDevice) || string.IsNullOrWhiteSpace(json))
                {
                    SaleSyncLog.Sync(entityType + " skip id=" + item.LocalId.ToString(CultureInfo.InvariantCulture) + " payload missing");
                    ReportSyncQueue.MarkFailed(item.QueueId, item.RetryCount, "BUSINESS_RULE | SNAPSHOT_MISSING");
                    continue;
                }

                // Both the device code returned with the payload and the one on the queue row must
                // match the current device. Otherwise the row is marked device-blocked and nothing
                // is sent.
                if (!ReportSyncRules.DeviceCodesMatch(sourceDevice, cfg.DeviceCode)
                    || !ReportSyncRules.DeviceCodesMatch(item.DeviceCode, cfg.DeviceCode))
                {
                    ReportSyncQueue.MarkDeviceBlocked(item.QueueId, sourceDevice, cfg.DeviceCode);
                    continue;
                }

                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    // The device header carries the report's own trimmed device code, which the
                    // check above has already matched against the current code.
                    CloudApiSettings.ApplyAuthHeaders(request, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, sourceDevice.Trim());
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    using (var resp = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var statusCode = (int)resp.StatusCode;
                        var success = ReportSyncRules.IsConfirmedSuccess(statusCode, body);
                        if (success)
                        {
                            // The local report is marked first, then the queue row. If the first
                            // call throws, the catch marks the queue row Failed instead.
                            markLocalSynced(item.LocalId);
                            ReportSyncQueue.MarkSynced(item.QueueId);
                            SaleSyncLog.Sync(entityType + " synced id=" + item.LocalId.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            var err = "HTTP " + statusCode.ToString(CultureInfo.InvariantCulture);
                            if (!string.IsNullOrWhiteSpace(body))
                                err += " | " + TruncateForLog(body, 300);
                            ReportSyncQueue.MarkFailed(item.QueueId, item.RetryCount, err);
                            SaleSyncLog.Sync(entityType + " fail id=" + item.LocalId.ToString(CultureInfo.InvariantCulture) + " " + err);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReportSyncQueue.MarkFailed(item.QueueId, item.RetryCount, ex.Message);
                    SaleSyncLog.Sync(entityType + " fail id=" + item.LocalId.ToString(CultureInfo.InvariantCulture)
                        + " error=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Maps a shift to the request body. Only a Status equal to Closed, in any case, is sent as
        /// Closed with its close time and closer. Every other status is sent as Open, with both of
        /// those left null. Times use the wall-clock format of FormatSaleDateForApi.
        /// </summary>
        private static HttpRequestMessage BuildShiftHttpRequest(PosSyncConfig cfg, BrilaTro.Models.PosShift shift)
        {
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/shifts";
            var isClosed = string.Equals(shift.Status, "Closed", StringComparison.OrdinalIgnoreCase);
            var payload = new PosSyncShiftRequest
            {
                LocalShiftId = shift.Id,
                ShiftCode = shift.ShiftCode,
                OpenedAt = FormatSaleDateForApi(shift.OpenedAt),
                ClosedAt = isClosed && shift.ClosedAt.HasValue
                    ? FormatSaleDateForApi(shift.ClosedAt.Value)
                    : null,
                OpenedBy = shift.OpenedBy,
                ClosedBy = isClosed ? shift.ClosedBy : null,
                Status = isClosed ? "Closed" : "Open",
                CashRegisterName = GunSonuArchiveService.ReadCashRegisterLabel(),
                BranchName = new AppSettingsService().GetValue("BranchName", null)
            };

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            CloudApiSettings.ApplyAuthHeaders(request, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, cfg.DeviceCode);
            request.Content = new StringContent(JsonSerialize(payload), Encoding.UTF8, "application/json");

            return request;
        }

        /// <summary>
        /// Selects up to 25 due Shift upsert rows, Pending before Failed and oldest first within
        /// each group.
        /// </summary>
        private static List<ShiftQueueItem> LoadPendingShiftQueueItems(DateTime utcNow)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                const string sql = @"
SELECT q.Id, q.EntityId, q.RetryCount, q.Status
FROM SyncQueue q
WHERE q.EntityType = 'Shift'
  AND q.Action = 'Upsert'
  AND q.Status IN ('Pending', 'Failed')
  AND (q.NextRetryAt IS NULL OR q.NextRetryAt = '' OR q.NextRetryAt <= @NowIso)
ORDER BY CASE WHEN q.Status = 'Pending' THEN 0 ELSE 1 END, q.CreatedAt
LIMIT 25;";
                return conn.Query<ShiftQueueItem>(sql, new { NowIso = utcNow.ToString("o", CultureInfo.InvariantCulture) }).ToList();
            }
        }

        /// <summary>
        /// Clears LastError but leaves RetryCount and NextRetryAt as they were.
        /// </summary>
        private static void MarkShiftQueueSynced(ShiftQueueItem item)
        {
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                conn.Execute(@"
UPDATE SyncQueue
SET Status = 'Synced', LastError = NULL, UpdatedAt = @UpdatedAt
WHERE Id = @Id;", new { item.Id, UpdatedAt = now });
            }
        }

        /// <summary>
        /// Unlike MarkFailed for sales, this adds no jitter and updates the row whatever its
        /// current status. Example: a row at RetryCount 2 is stored with 3, and NextRetryAt becomes
        /// now plus the minutes PosSyncRetryPolicy returns for this error and count 3.
        /// </summary>
        private static void MarkShiftQueueFailed(ShiftQueueItem item, string error)
        {
            var utcNow = DateTime.UtcNow;
            var nowIso = utcNow.ToString("o", CultureInfo.InvariantCulture);
            var retryCount = item.RetryCount + 1;
            var waitMinutes = PosSyncRetryPolicy.ComputeRetryWaitMinutes(error, retryCount);
            var nextRetryAt = utcNow.AddMinutes(waitMinutes).ToString("o", CultureInfo.InvariantCulture);
            // A blank error is stored as a fixed text and a longer one is cut to 1500 characters,
            // the same limit the other failure writers in this class use.
            var safeError = string.IsNullOrWhiteSpace(error) ? "Sync failed." : error.Trim();
            if (safeError.Length > 1500)
                safeError = safeError.Substring(0, 1500);

            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                conn.Execute(@"
UPDATE SyncQueue
SET Status = 'Failed',
    RetryCount = @RetryCount,
    LastError = @LastError,
    UpdatedAt = @UpdatedAt,
    NextRetryAt = @NextRetryAt
WHERE Id = @Id;", new
                {
                    item.Id,
                    RetryCount = retryCount,
                    LastError = safeError,
                    UpdatedAt = nowIso,
                    NextRetryAt = nextRetryAt
                });
            }
        }

        /// <summary>
        /// Makes Failed shift rows due at once by clearing NextRetryAt when their error looks
        /// transient, going by the listed HTTP codes or the timeout and SYNC_ERROR texts.
        /// RetryCount is kept, and errors are swallowed.
        /// </summary>
        private static void UnblockRetryableShiftFailures()
        {
            try
            {
                var utcNowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    conn.Execute(@"
UPDATE SyncQueue
SET NextRetryAt = NULL, UpdatedAt = @UpdatedAt
WHERE EntityType = 'Shift'
  AND Status = 'Failed'
  AND (LastError LIKE 'HTTP 500%' OR LastError LIKE 'HTTP 502%' OR LastError LIKE 'HTTP 503%' OR LastError LIKE 'HTTP 504%'
       OR LastError LIKE 'HTTP 429%' OR LastError LIKE 'HTTP 404%'
       OR LastError LIKE '%timeout%' OR LastError LIKE '%timed out%' OR LastError LIKE '%TaskCanceled%'
       OR LastError LIKE '%SYNC_ERROR%');", new { UpdatedAt = utcNowIso });
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Sends due customer payments one at a time. When a payment's customer has no cloud id,
        /// that customer is pushed inline first. If a cloud id still cannot be found, the payment
        /// is marked Failed without a request.
        /// </summary>
        private async Task SyncPendingCollectionsAsync(HttpClient http, PosSyncConfig cfg, PosSyncRunResult result)
        {
            var queueItems = LoadPendingCollectionItems(DateTime.UtcNow);
            if (queueItems.Count == 0)
                return;

            SaleSyncLog.Sync("collections start pending=" + queueItems.Count.ToString(CultureInfo.InvariantCulture)
                + " url=" + cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/collections");
            result.Attempted += queueItems.Count;

            foreach (var item in queueItems)
            {
                try
                {
                    // CloudCariId comes from the left join in LoadPendingCollectionItems, so it is
                    // null both for a customer never synced and for a customer row that no longer
                    // exists.
                    if (string.IsNullOrWhiteSpace(item.CloudCariId))
                    {
                        // The customer is queued and read back. If the record already has a cloud
                        // id, the else branch uses it and sends no customer request.
                        CustomerService.EnqueueCustomerSync(item.CustomerId);
                        var customerService = new CustomerService();
                        var customer = customerService.GetById(item.CustomerId);
                        if (customer == null || string.IsNullOrWhiteSpace(customer.CloudCariId))
                        {
                            // The due customer list is loaded in full and narrowed to this id. An
                            // existing customer missing from it has an open queue row waiting for
                            // a future retry time. In that case one item is built from the
                            // customer record, so the push happens anyway.
                            var pending = LoadPendingCustomerItems(DateTime.UtcNow)
                                .FindAll(x => x.Id == item.CustomerId);
                            if (pending.Count == 0 && customer != null)
                            {
                                pending.Add(new PendingCustomerItem
                                {
                                    Id = customer.Id,
                                    LocalCustomerId = customer.Id.ToString(CultureInfo.InvariantCulture),
                                    FullName = customer.FullName,
                                    Phone = customer.Phone,
                                    Email = customer.Email,
                                    IsActive = customer.IsActive,
                                    Balance = customer.Balance,
                                    CloudCariId = customer.CloudCariId
                                });
                            }
                            // These inline pushes are not added to result, and a failed one leaves
                            // the customer's sync state and queue rows unchanged.
                            foreach (var cItem in pending)
                            {
                                using (var cReq = BuildCustomerHttpRequest(cfg, cItem))
                                using (var cResp = await http.SendAsync(cReq).ConfigureAwait(false))
                                {
                                    var cRaw = await cResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                    var cRes = Deserialize<PosSyncSaleResponse>(cRaw) ?? new PosSyncSaleResponse();
                                    if (cResp.IsSuccessStatusCode && !cRes.Success)
                                        cRes.Success = TryParseSuccessFromJson(cRaw);
                                    if (cRes.Success)
                                    {
                                        CustomerService.MarkCustomerSynced(cItem.Id, cRes.CloudSaleId, cRes.CloudDocumentNo);
                                        // The response's CloudSaleId carries the customer's cloud
                                        // id here, as it does in SyncPendingCustomersAsync.
                                        item.CloudCariId = cRes.CloudSaleId;
                                    }
                                }
                            }

                            // If no push succeeded, the customer is read once more in case its
                            // record now has a cloud id.
                            if (string.IsNullOrWhiteSpace(item.CloudCariId))
                            {
                                var fresh = new CustomerService().GetById(item.CustomerId);
                                item.CloudCariId = fresh?.CloudCariId;
                            }
                        }
                        else
                        {
                            item.CloudCariId = customer.CloudCariId;
                        }

                        if (string.IsNullOrWhiteSpace(item.CloudCariId))
                        {
                            CustomerCollectionService.MarkCollectionFailed(item.CollectionId, "Musteri henuz buluta senkronize edilmedi.");
                            result.Failed += 1;
                            continue;
                        }
                    }

                    // From here the flow matches returns: a non-2xx status forces failure, and a
                    // 2xx without a parsed flag falls back to the text search. The collection
                    // service records the outcome, with the response's CloudSaleId on success.
                    using (var request = BuildCollectionHttpRequest(cfg, item))
                    using (var resp = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        var rawResponse = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var response = Deserialize<PosSyncSaleResponse>(rawResponse) ?? new PosSyncSaleResponse();
                        if (!resp.IsSuccessStatusCode && response.Success)
                            response.Success = false;
                        if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(response.Message))
                            response.Message = "HTTP " + ((int)resp.StatusCode);
                        if (resp.IsSuccessStatusCode && !response.Success)
                            response.Success = TryParseSuccessFromJson(rawResponse);

                        SaleSyncLog.Sync("collection response id=" + item.CollectionId + " status=" + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture)
                            + " body=" + TruncateForLog(rawResponse, 400));

                        if (response.Success)
                        {
                            CustomerCollectionService.MarkCollectionSynced(item.CollectionId, response.CloudSaleId);
                            result.Synced += 1;
                            if (response.Duplicate)
                                result.Duplicates += 1;
                        }
                        else
                        {
                            CustomerCollectionService.MarkCollectionFailed(item.CollectionId, BuildError(response, rawResponse));
                            result.Failed += 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    SaleSyncLog.Sync("collection failed id=" + item.CollectionId + " error=" + ex.Message);
                    CustomerCollectionService.MarkCollectionFailed(item.CollectionId, ex.Message);
                    result.Failed += 1;
                }
            }
        }

        /// <summary>
        /// Selects customers in Id order. A customer qualifies if it has no cloud id, has
        /// a Pending or Failed status (a null status counts as Pending), or has a due queue row.
        /// A customer whose open queue row has a NextRetryAt in the future is skipped until that
        /// time.
        /// </summary>
        private static List<PendingCustomerItem> LoadPendingCustomerItems(DateTime utcNow)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                // There is no LIMIT here: SyncPendingCustomersAsync caps the list at 50, and the
                // collection path narrows it to one Id. A null IsActive counts as active and a
                // null IsDeleted as not deleted. Both come back as 0 or 1 integers, which
                // PendingCustomerItem exposes as booleans.
                const string sql = @"
SELECT c.Id,
       CAST(c.Id AS TEXT) AS LocalCustomerId,
       c.FullName,
       c.Phone,
       c.Email,
       IFNULL(c.Address,'') AS Address,
       CASE WHEN IFNULL(c.IsActive,1) <> 0 THEN 1 ELSE 0 END AS IsActiveInt,
       CASE WHEN IFNULL(c.IsDeleted,0) <> 0 THEN 1 ELSE 0 END AS IsDeletedInt,
       IFNULL(c.Balance,0) AS Balance,
       c.CloudCariId,
       IFNULL(c.CariKodu,'') AS CariKodu
FROM Customers c
WHERE (IFNULL(c.CloudCariId,'') = ''
   OR IFNULL(c.SyncStatus,'Pending') IN ('Pending','Failed')
   OR EXISTS (
        SELECT 1 FROM SyncQueue q
        WHERE q.EntityType = 'Customer'
          AND q.EntityId = CAST(c.Id AS TEXT)
          AND q.Status IN ('Pending','Failed')
          AND (q.NextRetryAt IS NULL OR q.NextRetryAt = '' OR q.NextRetryAt <= @NowIso)
      ))
  AND NOT EXISTS (
        SELECT 1 FROM SyncQueue w
        WHERE w.EntityType = 'Customer'
          AND w.EntityId = CAST(c.Id AS TEXT)
          AND w.Status IN ('Pending','Failed')
          AND w.NextRetryAt IS NOT NULL AND w.NextRetryAt <> '' AND w.NextRetryAt > @NowIso
      )
ORDER BY c.Id;";
                return conn.Query<PendingCustomerItem>(sql, new { NowIso = utcNow.ToString("o", CultureInfo.InvariantCulture) }).ToList();
            }
        }

        /// <summary>
        /// A payment with a null SyncStatus counts as Pending. The left join leaves CloudCariId
        /// null for a missing customer, which sends it down the customer-push path above. A
        /// payment whose open queue row has a NextRetryAt in the future is skipped until that
        /// time, and Failed payments come after Pending ones, so payments that keep failing do
        /// not fill the 50 rows ahead of newer ones.
        /// </summary>
        private static List<PendingCollectionItem> LoadPendingCollectionItems(DateTime utcNow)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                // A null PaymentType becomes Cash and a null Amount becomes 0. The queue match
                // compares the text EntityId with CollectionId directly.
                const string sql = @"
SELECT col.CollectionId,
       col.CustomerId,
       col.CustomerName,
       IFNULL(col.Amount,0) AS Amount,
       IFNULL(col.PaymentType,'Cash') AS PaymentType,
       col.CollectedAt,
       col.CollectedBy,
       cust.CloudCariId
FROM CustomerCollections col
LEFT JOIN Customers cust ON cust.Id = col.CustomerId
WHERE (IFNULL(col.SyncStatus,'Pending') IN ('Pending','Failed')
   OR EXISTS (
        SELECT 1 FROM SyncQueue q
        WHERE q.EntityType = 'CustomerCollection'
          AND q.EntityId = col.CollectionId
          AND q.Status IN ('Pending','Failed')
          AND (q.NextRetryAt IS NULL OR q.NextRetryAt = '' OR q.NextRetryAt <= @NowIso)
      ))
  AND NOT EXISTS (
        SELECT 1 FROM SyncQueue w
        WHERE w.EntityType = 'CustomerCollection'
          AND w.EntityId = col.CollectionId
          AND w.Status IN ('Pending','Failed')
          AND w.NextRetryAt IS NOT NULL AND w.NextRetryAt <> '' AND w.NextRetryAt > @NowIso
      )
ORDER BY CASE WHEN IFNULL(col.SyncStatus,'Pending') = 'Failed' THEN 1 ELSE 0 END, col.Id
LIMIT 50;";
                return conn.Query<PendingCollectionItem>(sql, new { NowIso = utcNow.ToString("o", CultureInfo.InvariantCulture) }).ToList();
            }
        }

        /// <summary>
        /// A CloudCariId is sent only when it parses to a non-empty Guid; otherwise null is sent.
        /// IsActive is sent false for a deleted customer even if its active flag is set.
        /// LocalCustomerId falls back to the numeric Id when the query gave none.
        /// </summary>
        private HttpRequestMessage BuildCustomerHttpRequest(PosSyncConfig cfg, PendingCustomerItem item)
        {
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/customers";
            Guid? cariGuid = null;
            Guid parsedCari;
            if (!string.IsNullOrWhiteSpace(item.CloudCariId) && Guid.TryParse(item.CloudCariId.Trim(), out parsedCari) && parsedCari != Guid.Empty)
                cariGuid = parsedCari;

            var payload = new PosSyncCustomerRequestDto
            {
                LocalCustomerId = item.LocalCustomerId ?? item.Id.ToString(CultureInfo.InvariantCulture),
                CloudCariId = cariGuid,
                CariKodu = item.CariKodu,
                FullName = item.FullName ?? string.Empty,
                Phone = item.Phone,
                Email = item.Email,
                Address = item.Address,
                IsActive = item.IsActive && !item.IsDeleted,
                IsDeleted = item.IsDeleted,
                Balance = item.Balance
            };

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            CloudApiSettings.ApplyAuthHeaders(request, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, cfg.DeviceCode);
            request.Content = new StringContent(JsonSerialize(payload), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// The personnel id comes from the current session when the request is built, not from the
        /// payment record. CollectedAt goes through the string overload of FormatSaleDateForApi, so
        /// an unparseable date is sent as the current local time.
        /// </summary>
        private HttpRequestMessage BuildCollectionHttpRequest(PosSyncConfig cfg, PendingCollectionItem item)
        {
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/collections";
            Guid? cariGuid = null;
            Guid parsedCari;
            if (!string.IsNullOrWhiteSpace(item.CloudCariId) && Guid.TryParse(item.CloudCariId.Trim(), out parsedCari) && parsedCari != Guid.Empty)
                cariGuid = parsedCari;

            var payload = new PosSyncCollectionRequestDto
            {
                PersonnelCloudId = DesktopPosPermissions.CurrentPersonnelCloudId(),
                LocalCollectionId = item.CollectionId,
                LocalCustomerId = item.CustomerId.ToString(CultureInfo.InvariantCulture),
                CloudCariId = cariGuid,
                CustomerName = item.CustomerName,
                Amount = item.Amount,
                PaymentType = string.IsNullOrWhiteSpace(item.PaymentType) ? "Cash" : item.PaymentType,
                CollectedAt = FormatSaleDateForApi(item.CollectedAt),
                CollectedBy = item.CollectedBy
            };

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            CloudApiSettings.ApplyAuthHeaders(request, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, cfg.DeviceCode);
            request.Content = new StringContent(JsonSerialize(payload), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// One transaction flags the customer Failed and updates every open Customer queue row for
        /// it with one more retry, the error and a retry time two minutes ahead. If no open row
        /// existed, it inserts a Failed row with RetryCount 1, which LoadPendingCustomerItems then
        /// uses to hold the customer back for those two minutes. The wait does not grow with the
        /// retry count.
        /// </summary>
        private static void MarkCustomerQueueFailed(PendingCustomerItem item, string error)
        {
            var utcNow = DateTime.UtcNow;
            var nowIso = utcNow.ToString("o", CultureInfo.InvariantCulture);
            var nextRetryAt = utcNow.AddMinutes(2).ToString("o", CultureInfo.InvariantCulture);
            var safeError = string.IsNullOrWhiteSpace(error) ? "Sync failed." : error.Trim();
            if (safeError.Length > 1500)
                safeError = safeError.Substring(0, 1500);
            var entityId = item.Id.ToString(CultureInfo.InvariantCulture);

            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute(@"
UPDATE Customers SET SyncStatus = 'Failed' WHERE Id = @Id;", new { item.Id }, tx);

                conn.Execute(@"
UPDATE SyncQueue
SET Status = 'Failed',
    RetryCount = IFNULL(RetryCount,0) + 1,
    LastError = @LastError,
    UpdatedAt = @UpdatedAt,
    NextRetryAt = @NextRetryAt
WHERE EntityType = 'Customer' AND EntityId = @EntityId AND Status IN ('Pending','Failed');", new
                {
                    EntityId = entityId,
                    LastError = safeError,
                    UpdatedAt = nowIso,
                    NextRetryAt = nextRetryAt
                }, tx);

                var hasQueue = conn.ExecuteScalar<int>(@"
SELECT COUNT(1) FROM SyncQueue
WHERE EntityType='Customer' AND EntityId=@EntityId AND Status IN ('Pending','Failed');", new { EntityId = entityId }, tx);

                if (hasQueue == 0)
                {
                    conn.Execute(@"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES (NULL, 'Customer', @EntityId, 'Upsert', NULL, 'Failed', 1, @LastError, @UpdatedAt, @UpdatedAt, @NextRetryAt);", new
                    {
                        EntityId = entityId,
                        LastError = safeError,
                        UpdatedAt = nowIso,
                        NextRetryAt = nextRetryAt
                    }, tx);
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Moves refunds stuck in LocalOnly back to Pending, and makes the open SaleReturn queue
        /// rows of those refunds due immediately. Errors are swallowed, so this never stops the returns
        /// push.
        /// </summary>
        private static void RequeueLocalOnlyReturns()
        {
            try
            {
                var utcNowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    // Queue rows are updated before the sales because this statement finds its
                    // refunds by SyncStatus LocalOnly, which the next statement changes to
                    // Pending. In the opposite order it would match nothing.
                    conn.Execute(@"
UPDATE SyncQueue
SET Status = 'Pending', NextRetryAt = NULL, UpdatedAt = @UpdatedAt
WHERE EntityType = 'SaleReturn'
  AND Status IN ('Pending', 'Failed')
  AND LocalSaleId IN (SELECT LocalSaleId FROM LocalSales WHERE PaymentType = 'Refund' AND SyncStatus = 'LocalOnly');", new { UpdatedAt = utcNowIso });

                    conn.Execute(@"
UPDATE LocalSales
SET SyncStatus = 'Pending', UpdatedAt = @UpdatedAt
WHERE PaymentType = 'Refund' AND SyncStatus = 'LocalOnly';", new { UpdatedAt = utcNowIso });
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Clears NextRetryAt on Failed return rows whose error starts with HTTP 400 or HTTP 500,
        /// or contains either of the listed phrases. This makes them due in the selection that
        /// follows; RetryCount is left as is.
        /// </summary>
        private static void UnblockRetryableReturnFailures()
        {
            try
            {
                var utcNowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    conn.Execute(@"
UPDATE SyncQueue
SET NextRetryAt = NULL, UpdatedAt = @UpdatedAt
WHERE EntityType = 'SaleReturn'
  AND Status = 'Failed'
  AND (LastError LIKE 'HTTP 400%' OR LastError LIKE 'HTTP 500%' OR LastError LIKE '%henuz yok%' OR LastError LIKE '%bulutta%');", new { UpdatedAt = utcNowIso });
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Selects up to 25 due SaleReturn rows for refunds, oldest queue row first, with no
        /// preference between Pending and Failed. LocalOnly refunds are also accepted, which covers
        /// the case where RequeueLocalOnlyReturns failed silently.
        /// </summary>
        private List<SyncQueueItem> LoadPendingReturnQueueItems(DateTime utcNow)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                const string sql = @"
SELECT q.Id, q.LocalSaleId, q.RetryCount, q.Status, q.NextRetryAt
FROM SyncQueue q
INNER JOIN LocalSales s ON s.LocalSaleId = q.LocalSaleId
WHERE q.EntityType = 'SaleReturn'
  AND q.Action = 'Upsert'
  AND q.Status IN ('Pending', 'Failed')
  AND (q.NextRetryAt IS NULL OR q.NextRetryAt = '' OR q.NextRetryAt <= @NowIso)
  AND s.PaymentType = 'Refund'
  AND s.SyncStatus IN ('Pending', 'Failed', 'LocalOnly')
ORDER BY q.CreatedAt
LIMIT 25;";
                return conn.Query<SyncQueueItem>(sql, new { NowIso = utcNow.ToString("o", CultureInfo.InvariantCulture) }).ToList();
            }
        }

        /// <summary>
        /// Reads the refund header through a self join to its original sale, so the original's
        /// cloud id comes from that sale's current row. It also reads the refund's lines and
        /// payments in insert order, and returns null when no refund row has this id.
        /// </summary>
        private LocalReturnBundle LoadReturnBundle(string localReturnId)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                const string headerSql = @"
SELECT r.LocalSaleId, r.LocalDocumentNo, r.SaleDate, r.GrossTotal, r.DiscountTotal, r.NetTotal,
       r.ReturnReason, r.CashierName, r.PersonnelCloudId, r.OriginalLocalSaleId,
       o.CloudSaleId AS OriginalCloudSaleId, o.CloudDocumentNo AS OriginalCloudDocumentNo
FROM LocalSales r
LEFT JOIN LocalSales o ON o.LocalSaleId = r.OriginalLocalSaleId
WHERE r.LocalSaleId = @id AND r.PaymentType = 'Refund'
LIMIT 1;";
                var header = conn.QuerySingleOrDefault(headerSql, new { id = localReturnId });
                if (header == null)
                    return null;

                const string linesSql = @"
SELECT LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate,
       COALESCE(Multiplier, 1) AS Multiplier, AlternativeBarcode
FROM LocalSaleLines WHERE LocalSaleId = @id ORDER BY Id;";
                var lines = conn.Query<LocalSaleLineRow>(linesSql, new { id = localReturnId }).ToList();

                const string paySql = @"
SELECT PaymentType, Amount, CashBankId, PosAccountCloudId, AccountCloudId, PosAccountName,
       MealVoucherOrganizationId, MealVoucherOrganizationName
FROM LocalSalePayments WHERE LocalSaleId = @id ORDER BY Id;";
                var payments = conn.Query<LocalSalePaymentRow>(paySql, new { id = localReturnId }).ToList();

                // The header is a dynamic row, so each column is cast or converted by hand into
                // the typed bundle.
                return new LocalReturnBundle
                {
                    LocalReturnId = (string)header.LocalSaleId,
                    LocalReturnDocumentNo = header.LocalDocumentNo as string,
                    ReturnDate = header.SaleDate as string,
                    GrossTotal = Convert.ToDecimal(header.GrossTotal, CultureInfo.InvariantCulture),
                    DiscountTotal = Convert.ToDecimal(header.DiscountTotal, CultureInfo.InvariantCulture),
                    NetTotal = Convert.ToDecimal(header.NetTotal, CultureInfo.InvariantCulture),
                    Reason = header.ReturnReason as string,
                    CashierName = header.CashierName as string,
                    PersonnelCloudId = header.PersonnelCloudId as string,
                    OriginalLocalSaleId = header.OriginalLocalSaleId as string,
                    OriginalCloudSaleId = header.OriginalCloudSaleId as string,
                    Lines = lines,
                    Payments = payments
                };
            }
        }

        /// <summary>
        /// The original sale's cloud id is sent only when it parses to a non-empty Guid. Lines and
        /// payments are mapped the same way as in BuildHttpRequest, including the Multiplier
        /// fallback to 1 and the account id chain.
        /// </summary>
        private HttpRequestMessage BuildReturnHttpRequest(PosSyncConfig cfg, LocalReturnBundle bundle)
        {
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/returns";
            Guid? cloudSaleId = null;
            Guid parsedSale;
            if (!string.IsNullOrWhiteSpace(bundle.OriginalCloudSaleId) && Guid.TryParse(bundle.OriginalCloudSaleId.Trim(), out parsedSale) && parsedSale != Guid.Empty)
                cloudSaleId = parsedSale;

            var payload = new PosSyncReturnRequest
            {
                LocalReturnId = bundle.LocalReturnId,
                LocalReturnDocumentNo = bundle.LocalReturnDocumentNo,
                OriginalLocalSaleId = bundle.OriginalLocalSaleId,
                CloudSaleId = cloudSaleId,
                ReturnDate = FormatSaleDateForApi(bundle.ReturnDate),
                Reason = bundle.Reason,
                GrossTotal = bundle.GrossTotal,
                DiscountTotal = bundle.DiscountTotal,
                NetTotal = bundle.NetTotal,
                CashierName = bundle.CashierName,
                PersonnelCloudId = ParsePersonnelCloudId(bundle.PersonnelCloudId),
                Lines = bundle.Lines.Select(x => new PosSyncSaleLineRequest
                {
                    LocalLineId = x.LocalLineId,
                    ProductId = ToSaleLineProductId(x.ProductId),
                    Barcode = x.Barcode,
                    ProductName = x.ProductName,
                    Quantity = x.Quantity,
                    UnitPrice = x.UnitPrice,
                    Discount = x.Discount,
                    LineTotal = x.LineTotal,
                    VatRate = x.VatRate,
                    Multiplier = x.Multiplier > 0 ? x.Multiplier : 1,
                    AlternativeBarcode = x.AlternativeBarcode
                }).ToList(),
                Payments = bundle.Payments.Select(x => new PosSyncPaymentRequest
                {
                    PaymentType = x.PaymentType,
                    Amount = x.Amount,
                    CashBankId = ParseCashBankId(ResolvePaymentAccountId(x))?.ToString("D"),
                    PosAccountCloudId = ParseCashBankId(x.PosAccountCloudId)?.ToString("D"),
                    AccountCloudId = ParseCashBankId(x.AccountCloudId)?.ToString("D"),
                    PosAccountName = x.PosAccountName,
                    MealVoucherOrganizationId = x.MealVoucherOrganizationId,
                    MealVoucherOrganizationName = x.MealVoucherOrganizationName
                }).ToList()
            };

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            CloudApiSettings.ApplyAuthHeaders(request, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, cfg.DeviceCode);
            request.Content = new StringContent(JsonSerialize(payload), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// Picks the first non-blank value of PosAccountCloudId, AccountCloudId and CashBankId. For
        /// example, a payment row with only AccountCloudId set sends that value as CashBankId too.
        /// The caller drops the value if it is not a Guid.
        /// </summary>
        private static string ResolvePaymentAccountId(LocalSalePaymentRow row)
        {
            if (row == null)
                return null;
            if (!string.IsNullOrWhiteSpace(row.PosAccountCloudId))
                return row.PosAccountCloudId;
            if (!string.IsNullOrWhiteSpace(row.AccountCloudId))
                return row.AccountCloudId;
            return row.CashBankId;
        }

        /// <summary>
        /// Accepts only a non-empty Guid after trimming, and returns null otherwise. Sale requests
        /// also use it for ClaimedBranchId.
        /// </summary>
        private static Guid? ParsePersonnelCloudId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            Guid parsed;
            if (Guid.TryParse(value.Trim(), out parsed) && parsed != Guid.Empty)
                return parsed;
            return null;
        }

        /// <summary>
        /// Trims and parses a Guid, returning null for blank or unparseable text. Unlike
        /// ParsePersonnelCloudId it has no Guid.Empty check. Used for payment account ids and for
        /// the sale's cloud customer id.
        /// </summary>
        private static Guid? ParseCashBankId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            Guid parsed;
            return Guid.TryParse(value.Trim(), out parsed) ? parsed : (Guid?)null;
        }

        /// <summary>
        /// Reads the cloud settings and records the first problem found: a base URL that is not
        /// absolute, then ApiKey, TenantId and FirmaId. A blank configured URL is replaced by a
        /// built-in default before validation. DeviceCode is read but not required. IsValid is true
        /// exactly when no problem was recorded.
        /// </summary>
        private PosSyncConfig BuildConfig()
        {
            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
                baseUrl = "https://api.cloudpos.example";
            var cfg = new PosSyncConfig
            {
                BaseUrl = baseUrl.Trim(),
                ApiKey = CloudApiSettings.GetApiKey(_settings),
                TenantId = CloudApiSettings.GetTenantId(_settings),
                FirmaId = CloudApiSettings.GetFirmaId(_settings),
                DeviceCode = CloudApiSettings.GetDeviceCode(_settings)
            };

            Uri uri;
            if (string.IsNullOrWhiteSpace(cfg.BaseUrl) || !Uri.TryCreate(cfg.BaseUrl, UriKind.Absolute, out uri))
            {
                cfg.ValidationError = "CloudBaseUrl invalid.";
            }
            else if (string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                cfg.ValidationError = "ApiKey missing.";
            }
            else if (string.IsNullOrWhiteSpace(cfg.TenantId))
            {
                cfg.ValidationError = "TenantId missing.";
            }
            else if (string.IsNullOrWhiteSpace(cfg.FirmaId))
            {
                cfg.ValidationError = "FirmaId missing.";
            }

            cfg.IsValid = string.IsNullOrWhiteSpace(cfg.ValidationError);
            return cfg;
        }

        /// <summary>
        /// Joins the trimmed error code and message with " | ", for example "CODE | text". When
        /// both are blank, it uses up to 300 characters of the raw body if one was given, and a
        /// fixed text otherwise.
        /// </summary>
        private static string BuildError(PosSyncSaleResponse response, string rawResponse = null)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(response.ErrorCode))
                parts.Add(response.ErrorCode.Trim());
            if (!string.IsNullOrWhiteSpace(response.Message))
                parts.Add(response.Message.Trim());
            if (parts.Count == 0 && !string.IsNullOrWhiteSpace(rawResponse))
                parts.Add(TruncateForLog(rawResponse, 300));
            return parts.Count == 0 ? "Sync failed." : string.Join(" | ", parts);
        }

        /// <summary>
        /// A plain case-insensitive substring search, used when the typed parse gave no success
        /// flag. It matches only the two spellings shown, with no space or one space after the
        /// colon, and a matching field nested anywhere in the body also counts.
        /// </summary>
        private static bool TryParseSuccessFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return false;
            return json.IndexOf("\"success\":true", StringComparison.OrdinalIgnoreCase) >= 0
                || json.IndexOf("\"success\": true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns CR and LF into spaces, trims, and cuts the text to maxLen characters; a blank
        /// value gives an empty string. Example: a 700-character body with maxLen 500 yields its
        /// first 500 characters.
        /// </summary>
        private static string TruncateForLog(string value, int maxLen)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= maxLen ? normalized : normalized.Substring(0, maxLen);
        }

        /// <summary>
        /// Logs one line per warning that has a product name. Null entries and unnamed products are
        /// skipped, and nothing here affects the sync result.
        /// </summary>
        private static void LogStockWarningsFromResponse(PosSyncSaleResponse response)
        {
            if (response?.StockWarnings == null || response.StockWarnings.Count == 0)
                return;

            foreach (var w in response.StockWarnings)
            {
                if (w == null || string.IsNullOrWhiteSpace(w.ProductName))
                    continue;
                SaleSyncLog.Sync("stock warning product=" + w.ProductName
                    + " current=" + w.CurrentStock.ToString(CultureInfo.InvariantCulture)
                    + " requested=" + w.RequestedQty.ToString(CultureInfo.InvariantCulture)
                    + " negativeAllowed=" + (w.NegativeAllowed ? "true" : "false"));
            }
        }

        /// <summary>
        /// Writes the value unchanged to seconds precision with no offset or zone suffix; fractions
        /// of a second are dropped.
        /// </summary>
        private static string FormatSaleDateForApi(DateTime localDateTime)
        {
            // Cloud sándığı ile desktop SQLite aynı duvar saatini kullanır — Utc çevirme 3 saat kayıyordu.
            return localDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the stored local date with the invariant culture first and the current culture
        /// second, assuming local time, then formats it like the DateTime overload. A null or
        /// unparseable value is sent as the current local time rather than failing the request.
        /// </summary>
        private static string FormatSaleDateForApi(string saleDateLocal)
        {
            DateTime parsedLocal;
            if (DateTime.TryParse(saleDateLocal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsedLocal)
                || DateTime.TryParse(saleDateLocal, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsedLocal))
            {
                return parsedLocal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }

            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Serializes with a DataContractJsonSerializer for the declared type T and returns the
        /// resulting UTF-8 bytes as a string; a new serializer is created on each call.
        /// </summary>
        private static string JsonSerialize<T>(T value)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns null for a blank body or any parse failure, such as a body that is not JSON.
        /// Callers replace null with an empty response object and then rely on the HTTP status.
        /// </summary>
        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Bir kez çalışır: önceki sürümde boş TenantId ile yüklenmiş işlemsiz faturaları ping eder.
        /// </summary>
        private async Task TryRepairCloudInvoiceTenantsAsync(HttpClient http, PosSyncConfig cfg)
        {
            // The flag is taken before any work, so concurrent passes cannot both send the ping.
            // It is given back only when the send throws, which lets a later pass try again. A
            // failed query, no synced sale, or a missing bundle all keep it set for the rest of
            // the process.
            if (Interlocked.CompareExchange(ref _tenantRepairDone, 1, 0) != 0)
                return;

            string localSaleId = null;
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    // Picks the most recently updated Synced sale that has a cloud id and resends
                    // it as a normal sale request. The response is only logged and changes no
                    // local state.
                    localSaleId = conn.ExecuteScalar<string>(@"
SELECT LocalSaleId FROM LocalSales
WHERE SyncStatus = 'Synced' AND CloudSaleId IS NOT NULL AND TRIM(CloudSaleId) != ''
ORDER BY UpdatedAt DESC
LIMIT 1;");
                }
            }
            catch
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(localSaleId))
                return;

            var sale = LoadSaleBundle(localSaleId);
            if (sale == null)
                return;

            try
            {
                SaleSyncLog.Sync("tenant-repair ping saleId=" + localSaleId);
                using (var req = BuildHttpRequest(cfg, sale))
                using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                {
                    var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    SaleSyncLog.Sync("tenant-repair response status=" + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture)
                        + " body=" + TruncateForLog(raw, 200));
                }
            }
            catch (Exception ex)
            {
                SaleSyncLog.Sync("tenant-repair failed: " + ex.Message);
                Interlocked.Exchange(ref _tenantRepairDone, 0);
            }
        }

        /// <summary>
        /// Builds the sale POST. PriceLevel is kept only when it is 1, 2 or 3, so 0 or 5 is sent as
        /// null. A service fee is sent only when positive. The local customer and shift ids are
        /// sent only when present and positive, and the cloud customer id only when it parses.
        /// AllowNegativeStock is always true.
        /// </summary>
        private HttpRequestMessage BuildHttpRequest(PosSyncConfig cfg, LocalSaleBundle sale)
        {
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/sales";
            var normalizedPriceLevel = sale.Sale.PriceLevel;
            if (normalizedPriceLevel != 1 && normalizedPriceLevel != 2 && normalizedPriceLevel != 3)
            {
                normalizedPriceLevel = null;
            }
            var payload = new PosSyncSaleRequest
            {
                LocalSaleId = sale.Sale.LocalSaleId,
                LocalDocumentNo = sale.Sale.LocalDocumentNo,
                SaleDate = FormatSaleDateForApi(sale.Sale.SaleDate),
                PaymentType = sale.Sale.PaymentType,
                CustomerId = ParseCashBankId(sale.Sale.CloudCariId),
                LocalCustomerId = sale.Sale.CustomerId.HasValue && sale.Sale.CustomerId.Value > 0
                    ? sale.Sale.CustomerId.Value.ToString(CultureInfo.InvariantCulture)
                    : null,
                CustomerName = sale.Sale.CustomerName,
                CariKodu = sale.Sale.CariKodu,
                GrossTotal = sale.Sale.GrossTotal,
                DiscountTotal = sale.Sale.DiscountTotal,
                NetTotal = sale.Sale.NetTotal,
                ServiceFeeTotal = sale.Sale.ServiceFeeTotal > 0 ? sale.Sale.ServiceFeeTotal : (decimal?)null,
                PaidTotal = sale.Sale.PaidTotal,
                ChangeTotal = sale.Sale.ChangeTotal,
                PersonnelCloudId = ParsePersonnelCloudId(sale.Sale.PersonnelCloudId),
                ClaimedBranchId = ParsePersonnelCloudId(sale.Sale.ClaimedBranchId),
                PriceLevel = normalizedPriceLevel,
                CashierName = sale.Sale.CashierName,
                Lines = sale.Lines.Select(x => new PosSyncSaleLineRequest
                {
                    LocalLineId = x.LocalLineId,
                    ProductId = ToSaleLineProductId(x.ProductId),
                    Barcode = x.Barcode,
                    ProductName = x.ProductName,
                    Quantity = x.Quantity,
                    UnitPrice = x.UnitPrice,
                    Discount = x.Discount,
                    LineTotal = x.LineTotal,
                    VatRate = x.VatRate,
                    Multiplier = x.Multiplier > 0 ? x.Multiplier : 1,
                    AlternativeBarcode = x.AlternativeBarcode
                }).ToList(),
                Payments = sale.Payments.Select(x => new PosSyncPaymentRequest
                {
                    PaymentType = x.PaymentType,
                    Amount = x.Amount,
                    CashBankId = ParseCashBankId(ResolvePaymentAccountId(x))?.ToString("D"),
                    PosAccountCloudId = ParseCashBankId(x.PosAccountCloudId)?.ToString("D"),
                    AccountCloudId = ParseCashBankId(x.AccountCloudId)?.ToString("D"),
                    PosAccountName = x.PosAccountName,
                    MealVoucherOrganizationId = x.MealVoucherOrganizationId,
                    MealVoucherOrganizationName = x.MealVoucherOrganizationName
                }).ToList(),
                AllowNegativeStock = true,
                ShiftId = sale.Sale.ShiftId.HasValue && sale.Sale.ShiftId.Value > 0
                    ? sale.Sale.ShiftId
                    : null
            };

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            CloudApiSettings.ApplyAuthHeaders(request, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, cfg.DeviceCode);
            request.Content = new StringContent(JsonSerialize(payload), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>Bulut sipariş SignalR bağlanınca ağ hataları için Failed satırların tekrar denenmesine izin verir.</summary>
        public void UnblockTransientFailuresAfterReconnect()
        {
            try
            {
                var utcNowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    conn.Execute(@"
UPDATE SyncQueue
SET NextRetryAt = NULL, UpdatedAt = @UpdatedAt
WHERE Status = 'Failed'
  AND EntityType IN ('Sale', 'SaleReturn', 'Shift')
  AND (
        LastError LIKE '%timeout%' OR LastError LIKE '%timed out%' OR LastError LIKE '%TaskCanceled%'
        OR LastError LIKE 'HTTP 500%' OR LastError LIKE 'HTTP 502%' OR LastError LIKE 'HTTP 503%'
        OR LastError LIKE 'HTTP 504%' OR LastError LIKE 'HTTP 429%'
        OR LastError LIKE '%SYNC_ERROR%' OR LastError LIKE '%network%'
        OR LastError LIKE '%(unique)%' OR LastError LIKE '%duplicate key%' OR LastError LIKE '%senkronu devam%'
      )
  AND IFNULL(LastError,'') NOT LIKE '%HTTP 401%'
  AND IFNULL(LastError,'') NOT LIKE '%HTTP 403%'
  AND IFNULL(LastError,'') NOT LIKE '%AUTH_%';", new { UpdatedAt = utcNowIso });
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// True when the sale row says Synced, or failing that, when its newest Sale queue row
        /// does. A blank id or a database error gives false. The sale loop calls this after a
        /// transport error.
        /// </summary>
        public static bool IsSaleSynced(string localSaleId)
        {
            if (string.IsNullOrWhiteSpace(localSaleId))
                return false;

            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    var saleStatus = conn.ExecuteScalar<string>(@"
SELECT SyncStatus FROM LocalSales WHERE LocalSaleId = @LocalSaleId LIMIT 1;", new { LocalSaleId = localSaleId.Trim() });
                    if (string.Equals(saleStatus, "Synced", StringComparison.OrdinalIgnoreCase))
                        return true;

                    var queueStatus = conn.ExecuteScalar<string>(@"
SELECT Status FROM SyncQueue
WHERE LocalSaleId = @LocalSaleId AND EntityType = 'Sale'
ORDER BY Id DESC LIMIT 1;", new { LocalSaleId = localSaleId.Trim() });
                    return string.Equals(queueStatus, "Synced", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same filter as CountPendingSales, but capped at 25 rows with Pending before Failed and
        /// oldest first within each group, so Failed rows come after every due Pending one.
        /// </summary>
        private List<SyncQueueItem> LoadPendingQueueItems(DateTime utcNow)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                const string sql = @"
SELECT q.Id, q.LocalSaleId, q.RetryCount, q.Status, q.NextRetryAt
FROM SyncQueue q
INNER JOIN LocalSales s ON s.LocalSaleId = q.LocalSaleId
WHERE q.EntityType = 'Sale'
  AND q.Action = 'Upsert'
  AND q.Status IN ('Pending', 'Failed')
  AND (q.NextRetryAt IS NULL OR q.NextRetryAt = '' OR q.NextRetryAt <= @NowIso)
  AND s.SyncStatus IN ('Pending', 'Failed')
ORDER BY CASE WHEN q.Status = 'Pending' THEN 0 ELSE 1 END, q.CreatedAt
LIMIT 25;";
                return conn.Query<SyncQueueItem>(sql, new { NowIso = utcNow.ToString("o", CultureInfo.InvariantCulture) }).ToList();
            }
        }

        /// <summary>
        /// Loads the sale header, with the customer's cloud id and code from a left join, then its
        /// lines and payments in insert order. Returns null when the sale row is missing; with no
        /// lines or payments, the lists are empty rather than null.
        /// </summary>
        private LocalSaleBundle LoadSaleBundle(string localSaleId)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                const string saleSql = @"
SELECT s.LocalSaleId, s.LocalDocumentNo, s.SaleDate, s.PaymentType, s.CustomerId, s.CustomerName,
       s.GrossTotal, s.DiscountTotal, s.NetTotal, s.PaidTotal, s.ChangeTotal, s.PersonnelCloudId, s.CashierName, s.ClaimedBranchId, s.PriceLevel,
       COALESCE(s.ServiceFeeTotal, 0) AS ServiceFeeTotal,
       s.ShiftId, c.CloudCariId, c.CariKodu
FROM LocalSales s
LEFT JOIN Customers c ON c.Id = s.CustomerId
WHERE s.LocalSaleId = @LocalSaleId
LIMIT 1;";
                var sale = conn.QuerySingleOrDefault<LocalSaleRow>(saleSql, new { LocalSaleId = localSaleId });
                if (sale == null)
                    return null;

                const string linesSql = @"
SELECT LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate,
       COALESCE(Multiplier, 1) AS Multiplier, AlternativeBarcode
FROM LocalSaleLines
WHERE LocalSaleId = @LocalSaleId
ORDER BY Id;";
                var lines = conn.Query<LocalSaleLineRow>(linesSql, new { LocalSaleId = localSaleId }).ToList();

                const string paySql = @"
SELECT PaymentType, Amount, CashBankId, PosAccountCloudId, AccountCloudId, PosAccountName,
       MealVoucherOrganizationId, MealVoucherOrganizationName
FROM LocalSalePayments
WHERE LocalSaleId = @LocalSaleId
ORDER BY Id;";
                var payments = conn.Query<LocalSalePaymentRow>(paySql, new { LocalSaleId = localSaleId }).ToList();

                return new LocalSaleBundle { Sale = sale, Lines = lines, Payments = payments };
            }
        }

        /// <summary>
        /// Public counterpart of MarkSynced keyed by sale id. It marks the sale Synced unless it
        /// already is, and keeps an existing CloudDocumentNo when an empty one is passed. It closes
        /// every open queue row with this LocalSaleId, whatever its entity type. CloudSaleId and
        /// the last-success setting are not touched.
        /// </summary>
        public void MarkSyncedByLocalSaleId(string localSaleId, string cloudDocumentNo)
        {
            if (string.IsNullOrWhiteSpace(localSaleId))
                return;

            var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute(@"
UPDATE LocalSales
SET SyncStatus = 'Synced',
    CloudDocumentNo = COALESCE(NULLIF(@CloudDocumentNo, ''), CloudDocumentNo),
    UpdatedAt = @UpdatedAt
WHERE LocalSaleId = @LocalSaleId AND COALESCE(SyncStatus, '') <> 'Synced';", new
                {
                    LocalSaleId = localSaleId.Trim(),
                    CloudDocumentNo = cloudDocumentNo ?? string.Empty,
                    UpdatedAt = nowIso
                }, tx);

                conn.Execute(@"
UPDATE SyncQueue
SET Status = 'Synced',
    LastError = NULL,
    UpdatedAt = @UpdatedAt
WHERE LocalSaleId = @LocalSaleId AND COALESCE(Status, '') IN ('Pending', 'Failed');", new
                {
                    LocalSaleId = localSaleId.Trim(),
                    UpdatedAt = nowIso
                }, tx);

                tx.Commit();
            }
        }

        /// <summary>
        /// Writes the cloud ids onto the local row and closes exactly the given queue row in one
        /// transaction; null ids are stored as empty strings. Used for both sales and returns, and
        /// in both cases the success time goes to settings after the commit.
        /// </summary>
        private void MarkSynced(SyncQueueItem queue, string cloudSaleId, string cloudDocumentNo)
        {
            var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute(@"
UPDATE LocalSales
SET SyncStatus = 'Synced',
    CloudSaleId = @CloudSaleId,
    CloudDocumentNo = @CloudDocumentNo,
    UpdatedAt = @UpdatedAt
WHERE LocalSaleId = @LocalSaleId;", new
                {
                    queue.LocalSaleId,
                    CloudSaleId = cloudSaleId ?? string.Empty,
                    CloudDocumentNo = cloudDocumentNo ?? string.Empty,
                    UpdatedAt = nowIso
                }, tx);

                conn.Execute(@"
UPDATE SyncQueue
SET Status = 'Synced',
    LastError = NULL,
    UpdatedAt = @UpdatedAt
WHERE Id = @Id;", new
                {
                    queue.Id,
                    UpdatedAt = nowIso
                }, tx);

                tx.Commit();
            }

            _settings.Upsert("LastSuccessfulSaleSyncUtc", nowIso);
        }

        /// <summary>
        /// Lets outside callers record a sale failure with the same backoff as the sync loop.
        /// currentRetryCount is the count before this failure, since MarkFailed adds one.
        /// </summary>
        public void RecordSaleSyncFailure(long queueId, string localSaleId, int currentRetryCount, string error)
        {
            var queue = new SyncQueueItem { Id = queueId, LocalSaleId = localSaleId, RetryCount = currentRetryCount };
            MarkFailed(queue, error);
        }

        /// <summary>
        /// Records a failure unless the sale or its queue row is already Synced, so a late error
        /// cannot undo an acknowledgement. Example: RetryCount 1 becomes 2, and NextRetryAt becomes
        /// now plus the policy's minutes and jitter seconds for this error and count 2.
        /// </summary>
        private void MarkFailed(SyncQueueItem queue, string error)
        {
            var utcNow = DateTime.UtcNow;
            var nowIso = utcNow.ToString("o", CultureInfo.InvariantCulture);
            var retryCount = queue.RetryCount + 1;
            var waitMinutes = PosSyncRetryPolicy.ComputeRetryWaitMinutes(error, retryCount);
            var jitterSeconds = PosSyncRetryPolicy.ComputeRetryJitterSeconds(error, retryCount);
            var nextRetryAt = utcNow.AddMinutes(waitMinutes).AddSeconds(jitterSeconds).ToString("o", CultureInfo.InvariantCulture);
            var safeError = string.IsNullOrWhiteSpace(error) ? "Sync failed." : error.Trim();
            if (safeError.Length > 1500)
                safeError = safeError.Substring(0, 1500);

            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                var saleUpdated = conn.Execute(@"
UPDATE LocalSales
SET SyncStatus = 'Failed',
    UpdatedAt = @UpdatedAt
WHERE LocalSaleId = @LocalSaleId
  AND COALESCE(SyncStatus, '') <> 'Synced';", new
                {
                    queue.LocalSaleId,
                    UpdatedAt = nowIso
                }, tx);

                var queueUpdated = conn.Execute(@"
UPDATE SyncQueue
SET Status = 'Failed',
    RetryCount = @RetryCount,
    LastError = @LastError,
    UpdatedAt = @UpdatedAt,
    NextRetryAt = @NextRetryAt
WHERE Id = @Id
  AND COALESCE(Status, '') IN ('Pending', 'Failed');", new
                {
                    queue.Id,
                    RetryCount = retryCount,
                    LastError = safeError,
                    UpdatedAt = nowIso,
                    NextRetryAt = nextRetryAt
                }, tx);

                tx.Commit();

                // When both updates match nothing, the sale and the queue row were already Synced
                // or do not exist. That case is logged as a skipped overwrite, not as a failure.
                if (saleUpdated == 0 && queueUpdated == 0)
                {
                    SaleSyncLog.Queue("skip fail overwrite synced saleId=" + queue.LocalSaleId);
                    return;
                }
            }

            SaleSyncLog.Queue("failed saleId=" + queue.LocalSaleId
                + " queueStatus=Failed"
                + " retry=" + retryCount.ToString(CultureInfo.InvariantCulture)
                + " nextRetry=" + nextRetryAt
                + " error=" + safeError);
        }
        /// <summary>
        /// Filled by LoadShiftQueueCounts and used only for the shift log.
        /// </summary>
        private sealed class ShiftQueueCounts
        {
            public int Pending;
            public int Failed;
            public int Synced;
        }

        /// <summary>
        /// Dapper row for the grouped status query; N receives the COUNT(1) column aliased as N
        /// there.
        /// </summary>
        private sealed class ShiftQueueCountRow
        {
            public string Status { get; set; }
            public int N { get; set; }
        }

        /// <summary>
        /// EntityId holds the local shift id as text; SyncPendingShiftsAsync parses it.
        /// </summary>
        private sealed class ShiftQueueItem
        {
            public long Id { get; set; }
            public string EntityId { get; set; }
            public int RetryCount { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// IsActive and IsDeleted are views over the integer columns the customer query returns.
        /// Setting them, as the collection path does, writes those integers.
        /// </summary>
        private sealed class PendingCustomerItem
        {
            public int Id { get; set; }
            public string LocalCustomerId { get; set; }
            public string FullName { get; set; }
            public string Phone { get; set; }
            public string Email { get; set; }
            public string Address { get; set; }
            public int IsActiveInt { get; set; }
            public bool IsActive
            {
                get { return IsActiveInt != 0; }
                set { IsActiveInt = value ? 1 : 0; }
            }
            public int IsDeletedInt { get; set; }
            public bool IsDeleted
            {
                get { return IsDeletedInt != 0; }
                set { IsDeletedInt = value ? 1 : 0; }
            }
            public decimal Balance { get; set; }
            public string CloudCariId { get; set; }
            public string CariKodu { get; set; }
        }

        /// <summary>
        /// Row from LoadPendingCollectionItems. SyncPendingCollectionsAsync overwrites CloudCariId
        /// when it pushes the customer inline or rereads it.
        /// </summary>
        private sealed class PendingCollectionItem
        {
            public string CollectionId { get; set; }
            public int CustomerId { get; set; }
            public string CustomerName { get; set; }
            public decimal Amount { get; set; }
            public string PaymentType { get; set; }
            public string CollectedAt { get; set; }
            public string CollectedBy { get; set; }
            public string CloudCariId { get; set; }
        }

        /// <summary>
        /// Refund data for BuildReturnHttpRequest; OriginalCloudSaleId comes from the original
        /// sale's current row.
        /// </summary>
        private sealed class LocalReturnBundle
        {
            public string LocalReturnId;
            public string LocalReturnDocumentNo;
            public string ReturnDate;
            public decimal GrossTotal;
            public decimal DiscountTotal;
            public decimal NetTotal;
            public string Reason;
            public string CashierName;
            public string PersonnelCloudId;
            public string OriginalLocalSaleId;
            public string OriginalCloudSaleId;
            public List<LocalSaleLineRow> Lines;
            public List<LocalSalePaymentRow> Payments;
        }

        /// <summary>
        /// Built per pass by BuildConfig. When IsValid is false, ValidationError names the first
        /// missing or invalid setting.
        /// </summary>
        private sealed class PosSyncConfig
        {
            public string BaseUrl;
            public string ApiKey;
            public string TenantId;
            public string FirmaId;
            public string DeviceCode;
            public bool IsValid;
            public string ValidationError;
        }

        /// <summary>
        /// Shared by sale and refund queue rows; for a refund, LocalSaleId is the refund's own id.
        /// RecordSaleSyncFailure builds one with only Id, LocalSaleId and RetryCount set.
        /// </summary>
        private sealed class SyncQueueItem
        {
            public long Id { get; set; }
            public string LocalSaleId { get; set; }
            public int RetryCount { get; set; }
            public string Status { get; set; }
            public string NextRetryAt { get; set; }
        }

        /// <summary>
        /// LoadSaleBundle always sets Lines and Payments to lists, possibly empty, and
        /// BuildHttpRequest calls Select on both.
        /// </summary>
        private sealed class LocalSaleBundle
        {
            public LocalSaleRow Sale { get; set; }
            public List<LocalSaleLineRow> Lines { get; set; }
            public List<LocalSalePaymentRow> Payments { get; set; }
        }

        private sealed class LocalSaleRow
        {
            public string LocalSaleId { get; set; }
            public string LocalDocumentNo { get; set; }
            public string SaleDate { get; set; }
            public string PaymentType { get; set; }
            public int? CustomerId { get; set; }
            public string CustomerName { get; set; }
            public decimal GrossTotal { get; set; }
            public decimal DiscountTotal { get; set; }
            public decimal NetTotal { get; set; }
            public decimal PaidTotal { get; set; }
            public decimal ChangeTotal { get; set; }
            public decimal ServiceFeeTotal { get; set; }
            public string PersonnelCloudId { get; set; }
            public string ClaimedBranchId { get; set; }
            public int? PriceLevel { get; set; }
            public string CashierName { get; set; }
            public string CloudCariId { get; set; }
            public string CariKodu { get; set; }
            public long? ShiftId { get; set; }
        }

        private sealed class LocalSaleLineRow
        {
            public string LocalLineId { get; set; }
            public string ProductId { get; set; }
            public string Barcode { get; set; }
            public string ProductName { get; set; }
            public decimal Quantity { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal Discount { get; set; }
            public decimal LineTotal { get; set; }
            public decimal VatRate { get; set; }
            /// <summary>
            /// Defaults to 1, matching the COALESCE in the line queries. The request builders also
            /// replace any value of 0 or below with 1.
            /// </summary>
            public decimal Multiplier { get; set; } = 1m;
            public string AlternativeBarcode { get; set; }
        }

        private sealed class LocalSalePaymentRow
        {
            public string PaymentType { get; set; }
            public decimal Amount { get; set; }
            public string CashBankId { get; set; }
            public string PosAccountCloudId { get; set; }
            public string AccountCloudId { get; set; }
            public string PosAccountName { get; set; }
            public string MealVoucherOrganizationId { get; set; }
            public string MealVoucherOrganizationName { get; set; }
        }

        /// <summary>
        /// A named delegate because Func cannot declare out parameters. It returns whether a
        /// payload was found and outputs the JSON body and a device code, which
        /// SendQueuedReportsAsync checks and then sends as the device header.
        /// </summary>
        private delegate bool LoadReportPayload(long localId, out string jsonBody, out string deviceCode);
    }
}
