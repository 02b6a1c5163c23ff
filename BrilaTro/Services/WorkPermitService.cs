/*
 * Decides whether the POS may run by combining a locally stored signed grant with an online
 * validation call. EvaluateLocal loads the stored grant, checks its signature, active flag and
 * tenant, firm and device identity, then guards against clock rollback and measures the remaining
 * time against a trusted clock. That clock is built from the last server time plus a per-process
 * stopwatch. ValidateOnlineAsync allows one run at a time through a busy flag and posts the device
 * identity to the cloud in short, budgeted attempts. Depending on the interpreted reply, it stores
 * a fresh verified grant and re-anchors the session clock, clears the store on an authoritative
 * deny, or falls back to the local result through SoftFailFromLocal. RunStartupGate chains the
 * local and online checks, remembers authoritative denies in shared static state, and every
 * decision is appended to a work-permit log whose write failures are swallowed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>
    /// Çalışma izni: çevrimdışı süre dolduysa kilitle; online 200 sonrası süre sunucudaki
    /// LicenseValidUntilUtc alanına göre yenilenir.
    /// </summary>
    public static class WorkPermitService
    {
        /// <summary>
        /// Message placed on the LicenseExpired result that EvaluateLocal returns when the trusted
        /// time has reached the grant's ValidUntilUtc.
        /// </summary>
        public const string LicenseExpiredMessage = "Lisans süreniz dolmuştur. Lisans durumunun doğrulanabilmesi için internet bağlantısı gereklidir.";

        /// <summary>
        /// Default total online budget, used by the one-argument ValidateOnlineAsync overload and
        /// whenever a caller passes a zero or negative budget; with the 3 s attempt length it plans
        /// five attempts.
        /// </summary>
        private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Length of a single connect attempt; RunStartupGate also passes it as the whole budget
        /// when the local grant is valid, which plans exactly one attempt of at most 3 s.
        /// </summary>
        private static readonly TimeSpan ConnectAttemptTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Rollback tolerance: the wall clock may lag the last seen wall time or the last trusted
        /// server time by up to two hours before DetectClockRollback reports a rollback.
        /// </summary>
        private static readonly TimeSpan RollbackSkew = TimeSpan.FromHours(2);
        /// <summary>
        /// Lock for the pair _sessionWatch and _sessionAnchorTrustedUtc, which EstimateTrustedUtc
        /// and ResetSessionClock both write and which must change together.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// 0/1 flag set by TryEnterValidateAsync with CompareExchange and reset in
        /// ValidateOnlineAsync's finally, so at most one online validation body runs at a time in
        /// the process.
        /// </summary>
        private static int _validateBusy;
        /// <summary>
        /// Monotonic stopwatch; its elapsed time added to the anchor gives a time estimate that
        /// changing the system clock cannot move.
        /// </summary>
        private static Stopwatch _sessionWatch;
        /// <summary>
        /// Trusted UTC instant at which _sessionWatch was started, taken from a fresh server time
        /// after online success or from the stored state on the first local evaluation.
        /// </summary>
        private static DateTime _sessionAnchorTrustedUtc;
        private static bool _startupWarningShown;
        /// <summary>
        /// 0/1 flag that lets TryStartBackgroundRefresh queue at most one background validation at
        /// a time; the worker resets it in its finally block.
        /// </summary>
        private static int _backgroundRefreshBusy;
        /// <summary>
        /// Last evaluation that passed IsAuthoritativeCloudDeny, written by NoteAuthoritativeDeny
        /// and read or cleared through the Peek and Clear methods; it is a plain static field with
        /// no lock.
        /// </summary>
        private static WorkPermitEvaluation _authoritativeDeny;

        /// <summary>
        /// Raw result of one send attempt; a sender returns null instead when the attempt produced
        /// no response.
        /// </summary>
        internal sealed class LicenseHttpPayload
        {
            public HttpStatusCode StatusCode;
            public string Body;
        }

        /// <summary>
        /// Result of a whole attempt series: once any HTTP response arrives, Success is set with
        /// its status and body; otherwise it holds the failure count and the last failure kind
        /// ("timeout", "http" or "conn").
        /// </summary>
        internal sealed class LicenseConnectRun
        {
            public bool Success;
            public int FailedAttempts;
            public string LastFailure;
            public HttpStatusCode StatusCode;
            public string Body;
        }

        /// <summary>
        /// Bütçe kadar kısa denemelerle sunucuya bağlanır. Sonsuz döngü yok —
        /// <paramref name="budget"/> dolunca veya ilk HTTP yanıtı gelince döner.
        /// </summary>
        internal static async Task<LicenseConnectRun> RunLicenseConnectAttemptsAsync(
            Func<TimeSpan, CancellationToken, Task<LicenseHttpPayload>> send,
            TimeSpan budget,
            TimeSpan attemptTimeout,
            CancellationToken cancellationToken)
        {
            // LastFailure starts as "timeout", so a run that makes no attempt at all (null sender,
            // empty plan, spent budget or prior cancellation) reports a timeout.
            var run = new LicenseConnectRun { LastFailure = "timeout" };
            if (send == null)
            {
                return run;
            }

            // Measures the whole run, so no attempt is given more time than the budget still has
            // left, whatever earlier attempts consumed.
            var started = Stopwatch.StartNew();
            // The plan fixes the maximum number of attempts, and a quick failure still uses up a
            // slot. With a 15 s budget and 3 s slices there are five attempts; if each fails after
            // 100 ms, the loop ends after about half a second.
            TimeSpan[] attempts = PlanLicenseConnectAttempts(budget, attemptTimeout);

            for (var i = 0; i < attempts.Length; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                TimeSpan elapsed = started.Elapsed;
                if (elapsed >= budget)
                {
                    break;
                }

                // The planned slice is trimmed to what is left of the budget; for example, a 15 s
                // budget with 13.5 s elapsed turns a planned 3 s slice into a 1.5 s attempt.
                TimeSpan thisTimeout = attempts[i];
                TimeSpan remaining = budget - elapsed;
                if (remaining < thisTimeout)
                {
                    thisTimeout = remaining;
                }

                if (thisTimeout <= TimeSpan.Zero)
                {
                    break;
                }

                try
                {
                    LicenseHttpPayload payload;
                    // The linked source cancels on either the caller's token or this attempt's own
                    // timer; disposing it after each send keeps one attempt's timer from reaching
                    // the next.
                    using (var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        attemptCts.CancelAfter(thisTimeout);
                        // The slice length is passed along with the token so the sender can build
                        // its client with the same timeout.
                        payload = await send(thisTimeout, attemptCts.Token).ConfigureAwait(false);
                    }

                    // A null payload counts as a connection failure, and the loop goes on to the
                    // next slice.
                    if (payload == null)
                    {
                        run.FailedAttempts++;
                        run.LastFailure = "conn";
                        continue;
                    }

                    // Any HTTP response ends the run as a success, whatever its status code;
                    // judging 4xx or 5xx replies is left to the caller.
                    run.Success = true;
                    run.StatusCode = payload.StatusCode;
                    run.Body = payload.Body;
                    return run;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    run.FailedAttempts++;
                    run.LastFailure = "timeout";
                }
                catch (HttpRequestException)
                {
                    run.FailedAttempts++;
                    run.LastFailure = "http";
                }
                catch (Exception)
                {
                    run.FailedAttempts++;
                    run.LastFailure = "conn";
                }
            }

            return run;
        }

        /// <summary>
        /// Toplam bütçeyi kısa denemelere böler. Bütçe dolunca döner — sonsuz döngü yok.
        /// </summary>
        internal static TimeSpan[] PlanLicenseConnectAttempts(TimeSpan budget, TimeSpan attemptTimeout)
        {
            // A non-positive budget or slice length gives an empty plan, so the runner makes no
            // attempt and reports a timeout.
            if (budget <= TimeSpan.Zero || attemptTimeout <= TimeSpan.Zero)
            {
                return Array.Empty<TimeSpan>();
            }

            // The count is the budget divided by the slice length, rounded up: 15 s / 3 s gives 5,
            // and 10 s / 3 s gives 4.
            int count = (int)Math.Ceiling(budget.TotalMilliseconds / attemptTimeout.TotalMilliseconds);
            if (count < 1)
            {
                count = 1;
            }

            var plan = new TimeSpan[count];
            TimeSpan left = budget;
            for (var i = 0; i < count; i++)
            {
                // Each slice is the full attempt length or whatever is left, so the slices add up
                // to the budget. For 10 s and 3 s the plan is 3, 3, 3, 1; the zero clamp keeps
                // every entry non-negative.
                TimeSpan slice = left < attemptTimeout ? left : attemptTimeout;
                if (slice < TimeSpan.Zero)
                {
                    slice = TimeSpan.Zero;
                }

                plan[i] = slice;
                left -= slice;
            }

            return plan;
        }

        /// <summary>
        /// Raised only from the background refresh worker when an online check returns an
        /// authoritative deny, so handlers run on that thread-pool thread rather than the caller's
        /// thread.
        /// </summary>
        public static event Action<WorkPermitEvaluation> OnlineLockRequired;

        /// <summary>
        /// Plain flag with no logic in this class; it only holds what callers set.
        /// </summary>
        public static bool StartupWarningShown
        {
            get => _startupWarningShown;
            set => _startupWarningShown = value;
        }

        /// <summary>Internet olmadan: yalnızca yerel imzalı lisans + süre (tolerans yok).</summary>
        public static WorkPermitEvaluation EvaluateLocal(AppSettingsService settings)
        {
            // Missing cloud settings lock the app before the store is read; like every locked
            // local result, this one asks for an online refresh.
            if (settings == null || !PosBootstrapGuard.HasMinimumCloudCatalogSettings(settings))
            {
                return new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = WorkPermitFailureReason.LocalGrantMissingOrCorrupt,
                    Message = "Bulut API ayarları eksik. Lisans doğrulanamadı.",
                    NeedsOnlineRefresh = true
                };
            }

            // A failed load and a loaded state without a grant are treated the same way: locked as
            // missing or corrupt.
            if (!WorkPermitStore.TryLoad(out WorkPermitLocalState local) || local?.Grant == null)
            {
                return new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = WorkPermitFailureReason.LocalGrantMissingOrCorrupt,
                    Message = "Yerel lisans kaydı bulunamadı. Çevrimiçi doğrulama gerekli.",
                    NeedsOnlineRefresh = true
                };
            }

            // Signature, active flag and identity are checked in that order, and the first failing
            // check's reason and message are returned unchanged.
            if (!TryValidateStoredGrant(settings, local, out WorkPermitFailureReason stopReason, out string stopMsg))
            {
                return new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = stopReason,
                    Message = stopMsg,
                    NeedsOnlineRefresh = true
                };
            }

            // The rollback check runs only after the grant is known to be good, and its locked
            // result still carries the stored grant.
            if (DetectClockRollback(local))
            {
                return new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = WorkPermitFailureReason.ClockRollbackSuspected,
                    Message = "Sistem saati tutarsız görünüyor. Çevrimiçi doğrulama gerekli.",
                    NeedsOnlineRefresh = true,
                    Grant = local.Grant
                };
            }

            // Remaining time is measured with the trusted estimate rather than raw
            // DateTime.UtcNow, so setting the system clock back does not add time. The new
            // high-water marks are then saved, and the next rollback check compares against them.
            DateTime trustedNow = EstimateTrustedUtc(local);
            TouchWallClock(local, trustedNow);

            // There is no grace period: with ValidUntil at 10:00 and a trusted time of 10:00,
            // remaining is zero and the result is locked; at 09:59:59 it still passes.
            TimeSpan remaining = local.Grant.ValidUntilUtc - trustedNow;
            if (remaining <= TimeSpan.Zero)
            {
                var expired = new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = WorkPermitFailureReason.LicenseExpired,
                    Message = LicenseExpiredMessage,
                    RemainingOffline = TimeSpan.Zero,
                    NeedsOnlineRefresh = true,
                    Grant = local.Grant,
                    LicenseValidUntilUtc = local.Grant?.ValidUntilUtc
                };
                return expired;
            }

            // Only an Ok result carries RemainingOffline, which ApplyRenewalWarning then turns
            // into a day count.
            var ok = new WorkPermitEvaluation
            {
                Kind = WorkPermitKind.Ok,
                Reason = WorkPermitFailureReason.None,
                RemainingOffline = remaining,
                NeedsOnlineRefresh = false,
                Grant = local.Grant
            };
            ApplyRenewalWarning(ok);
            return ok;
        }

        /// <summary>Lisansın bittiğine kaç takvim günü kaldı.</summary>
        public static int CalendarDaysRemaining(TimeSpan remaining)
        {
            // Zero or negative time gives 0 days, so an expired result never produces a warning.
            if (remaining <= TimeSpan.Zero)
            {
                return 0;
            }

            // Partial days round up: 4 days 1 hour gives 5, and 30 minutes gives 1.
            int days = (int)Math.Ceiling(remaining.TotalDays);
            return days < 0 ? 0 : days;
        }

        public static void ApplyRenewalWarning(WorkPermitEvaluation eval)
        {
            // Only Ok evaluations get a warning value; locked ones keep whatever
            // RenewalWarningDays they already hold.
            if (eval == null || eval.Kind != WorkPermitKind.Ok)
            {
                return;
            }

            int days = CalendarDaysRemaining(eval.RemainingOffline);
            // A warning is set only in the last five calendar days: 5 days gives 5, while 5 days 1
            // hour rounds to 6 and gives 0; one minute gives 1.
            eval.RenewalWarningDays = days >= 1 && days <= 5 ? days : 0;
        }

        public static Task<WorkPermitEvaluation> ValidateOnlineAsync(AppSettingsService settings, CancellationToken cancellationToken = default)
        {
            // Uses the 15 s default budget, which plans five 3 s attempts.
            return ValidateOnlineAsync(settings, ApiTimeout, cancellationToken);
        }

        /// <summary>Açılış gate: yalnızca bu kadar bekler; sonsuz döngü yok.</summary>
        public static async Task<WorkPermitEvaluation> ValidateOnlineAsync(
            AppSettingsService settings,
            TimeSpan connectBudget,
            CancellationToken cancellationToken = default)
        {
            // Waits up to about 18 s for a running validation to finish; if it cannot enter, no
            // network work is done and the answer comes from the local grant.
            if (!await TryEnterValidateAsync(cancellationToken).ConfigureAwait(false))
            {
                return SoftFailFromLocal(settings, WorkPermitFailureReason.Unknown, "Doğrulama zaten sürüyor.");
            }

            try
            {
                return await ValidateOnlineCoreAsync(settings, connectBudget, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally, so an exception in the core validation cannot leave the
                // flag set and block every later call for 18 s.
                Interlocked.Exchange(ref _validateBusy, 0);
            }
        }

        private static async Task<WorkPermitEvaluation> ValidateOnlineCoreAsync(
            AppSettingsService settings,
            TimeSpan connectBudget,
            CancellationToken cancellationToken)
        {
            // Missing settings lock here as ApiError without consulting the local grant, unlike
            // the later failure paths, which go through SoftFailFromLocal.
            if (settings == null || !PosBootstrapGuard.HasMinimumCloudCatalogSettings(settings))
            {
                return new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = WorkPermitFailureReason.ApiError,
                    Message = "Bulut API ayarları eksik.",
                    NeedsOnlineRefresh = true
                };
            }

            // The trailing slash is trimmed so that appending the endpoint path does not produce a
            // double slash.
            string baseUrl = CloudApiSettings.GetCloudBaseUrl(settings).TrimEnd('/');
            string url = baseUrl + "/api/pos-sync/work-permit/validate";

            try
            {
                // Connectivity probe; any exception from it is ignored, and the decision rests on
                // IsOnline below.
                await NetworkService.RefreshAsync(baseUrl).ConfigureAwait(false);
            }
            catch
            {
            }

            if (!NetworkService.IsOnline())
            {
                WorkPermitEvaluation offline = EvaluateLocal(settings);
                // While offline, a usable local grant is returned as Ok, tagged NoInternet, with
                // its message cleared and no refresh requested.
                if (offline.Kind != WorkPermitKind.Locked)
                {
                    offline.Kind = WorkPermitKind.Ok;
                    offline.Reason = WorkPermitFailureReason.NoInternet;
                    offline.NeedsOnlineRefresh = false;
                    offline.Message = null;
                    return offline;
                }

                // A local lock stays LicenseExpired only when expiry was its cause; every other
                // local lock is reported as NoInternet, and its message is built from the local
                // reason and message.
                var reason = offline.Reason == WorkPermitFailureReason.LicenseExpired
                    ? WorkPermitFailureReason.LicenseExpired
                    : WorkPermitFailureReason.NoInternet;
                var noNet = new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = reason,
                    Message = WorkPermitOnlineInterpreter.FormatOfflineLockMessage(offline.Reason, offline.Message),
                    NeedsOnlineRefresh = true,
                    Grant = offline.Grant
                };
                LogEvent(settings, "offline-lock", noNet, null, null);
                return noNet;
            }

            // Resolved once: it is sent in the request and later used as the default DeviceCode
            // when the reply omits one.
            string deviceCode = ResolveDeviceCode(settings);
            var wire = new
            {
                tenantId = CloudApiSettings.GetTenantId(settings),
                firmaId = CloudApiSettings.GetFirmaId(settings),
                deviceCode,
                machineName = Environment.MachineName,
                appVersion = GetAppVersion()
            };
            // Serialized once, and every attempt posts the same body.
            string bodyJson = Newtonsoft.Json.JsonConvert.SerializeObject(wire);

            LicenseConnectRun connect = await RunLicenseConnectAttemptsAsync(
                async (thisTimeout, ct) =>
                {
                    // A new client and request are built for each attempt because an
                    // HttpRequestMessage can be sent only once; the client is created with the
                    // slice length.
                    using (var http = CloudHttpClientFactory.Create(thisTimeout))
                    using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        CloudApiSettings.ApplyAuthHeaders(req, settings);
                        req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                        using (HttpResponseMessage resp = await http.SendAsync(req, ct).ConfigureAwait(false))
                        {
                            // The body is read before the response is disposed, and the status is
                            // returned whatever its value.
                            string responseBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            return new LicenseHttpPayload { StatusCode = resp.StatusCode, Body = responseBody };
                        }
                    }
                },
                connectBudget <= TimeSpan.Zero ? ApiTimeout : connectBudget,
                ConnectAttemptTimeout,
                cancellationToken).ConfigureAwait(false);

            // No HTTP response arrived within the budget, so the result falls back to the local
            // grant.
            if (!connect.Success)
            {
                // The message reflects only the kind of the last failed attempt; earlier failures
                // appear only in the Attempts count logged below.
                string apiMsg = connect.LastFailure == "http"
                    ? "API sunucusuna ulaşılamıyor."
                    : connect.LastFailure == "conn"
                        ? "API bağlantı hatası."
                        : "API yanıt vermedi (zaman aşımı).";
                WorkPermitEvaluation soft = SoftFailFromLocal(settings, WorkPermitFailureReason.ApiUnreachable, apiMsg);
                // The event name is chosen from the same last-failure kind: timeout, http-ex or
                // conn-ex.
                LogEvent(settings, connect.LastFailure == "timeout" ? "timeout" : connect.LastFailure == "http" ? "http-ex" : "conn-ex", soft, null,
                    "Attempts=" + connect.FailedAttempts.ToString(CultureInfo.InvariantCulture));
                return soft;
            }

            string body = connect.Body;
            HttpStatusCode code = connect.StatusCode;
                // parsed is true only when the body deserializes into a non-null envelope; the
                // interpreter receives the status, the raw body, the envelope and this flag
                // together.
                bool parsed = CloudApiJson.TryDeserialize<WorkPermitApiEnvelope>(body, out WorkPermitApiEnvelope env) && env != null;
                WorkPermitInterpretedResponse interpreted = WorkPermitOnlineInterpreter.Interpret(code, body, env, parsed);
                // Every HTTP reply is logged with the interpreter's decision before any action is
                // taken on it.
                LogEvent(settings, "http", null, (int)code,
                    "Parsed=" + (parsed ? "true" : "false")
                    + " ApiSuccess=" + (parsed && env.Success ? "true" : "false")
                    + " ApiActive=" + (parsed && env.Data != null && env.Data.Active ? "true" : "false")
                    + " Decision=" + interpreted.Reason
                    + " Clear=" + (interpreted.ShouldClearGrant ? "true" : "false")
                    + " Accept=" + (interpreted.CanAcceptGrant ? "true" : "false")
                    + " Msg=" + WorkPermitOnlineInterpreter.SanitizeLogMessage(interpreted.Message));

                // A 401 or 403 triggers the connection reset call before, and regardless of, the
                // grant decision below.
                if (code == HttpStatusCode.Unauthorized || code == HttpStatusCode.Forbidden)
                {
                    CloudConnectionResetService.TryResetRevokedCloudConnection(settings, (int)code, body, url);
                }

                // A rejected reply takes one of three routes: firm suspended, cleared grant, or a
                // soft fallback to the local grant.
                if (!interpreted.CanAcceptGrant)
                {
                    // A suspension locks without a local fallback, without clearing the store and
                    // with NeedsOnlineRefresh false, and it carries the HTTP status, so
                    // IsAuthoritativeCloudDeny accepts it.
                    if (interpreted.Reason == WorkPermitFailureReason.FirmSuspended)
                    {
                        var suspended = new WorkPermitEvaluation
                        {
                            Kind = WorkPermitKind.Locked,
                            Reason = WorkPermitFailureReason.FirmSuspended,
                            Message = interpreted.Message,
                            NeedsOnlineRefresh = false,
                            HttpStatus = (int)code
                        };
                        LogEvent(settings, "firm-suspended", suspended, (int)code, null);
                        return suspended;
                    }

                    // WorkPermitStore.Clear runs before the lock is built; the server's
                    // ValidUntilUtc, when the reply has one, is passed on as LicenseValidUntilUtc.
                    if (interpreted.ShouldClearGrant)
                    {
                        WorkPermitStore.Clear();
                        DateTime? deniedValidUntil = null;
                        if (env != null && env.Data != null)
                        {
                            if (env.Data.ValidUntilUtc.HasValue)
                            {
                                deniedValidUntil = AsUtc(env.Data.ValidUntilUtc.Value);
                            }
                        }

                        var denied = new WorkPermitEvaluation
                        {
                            Kind = WorkPermitKind.Locked,
                            Reason = interpreted.Reason,
                            Message = interpreted.Message,
                            NeedsOnlineRefresh = true,
                            HttpStatus = (int)code,
                            LicenseValidUntilUtc = deniedValidUntil
                        };
                        LogEvent(settings, "authoritative-deny", denied, (int)code, "grant-cleared");
                        return denied;
                    }

                    // Any other rejection keeps the local outcome, so a still-valid local grant
                    // stays Ok, tagged with the interpreter's reason and message plus the HTTP
                    // status.
                    WorkPermitEvaluation softFail = SoftFailFromLocal(settings, interpreted.Reason, interpreted.Message);
                    softFail.HttpStatus = (int)code;
                    LogEvent(settings, "soft-fail", softFail, (int)code, null);
                    return softFail;
                }

                // An accepted reply still needs a data block; without one, the local fallback
                // decides.
                WorkPermitApiData data = env != null ? env.Data : null;
                if (data == null)
                {
                    WorkPermitEvaluation noData = SoftFailFromLocal(settings, WorkPermitFailureReason.ApiError, "API yanıtında izin verisi yok.");
                    noData.HttpStatus = (int)code;
                    LogEvent(settings, "missing-data", noData, (int)code, null);
                    return noData;
                }
                // All three times are required; this fallback is returned without logging or an
                // HTTP status.
                if (!data.ServerUtc.HasValue || !data.IssuedAtUtc.HasValue || !data.ValidUntilUtc.HasValue)
                {
                    return SoftFailFromLocal(settings, WorkPermitFailureReason.ApiError, "API yanıtında zaman alanları eksik.");
                }

                // When the reply omits tenant, firm or device, the values fall back to the local
                // settings and device code, so an omitted tenant or firm compares equal to the
                // settings in the match below.
                var grant = new WorkPermitGrant
                {
                    ServerUtc = AsUtc(data.ServerUtc.Value),
                    IssuedAtUtc = AsUtc(data.IssuedAtUtc.Value),
                    ValidUntilUtc = AsUtc(data.ValidUntilUtc.Value),
                    LicenseId = (data.LicenseId ?? string.Empty).Trim(),
                    Active = data.Active,
                    Nonce = (data.Nonce ?? string.Empty).Trim(),
                    TenantId = string.IsNullOrWhiteSpace(data.TenantId) ? CloudApiSettings.GetTenantId(settings) : data.TenantId.Trim(),
                    FirmaId = string.IsNullOrWhiteSpace(data.FirmaId) ? CloudApiSettings.GetFirmaId(settings) : data.FirmaId.Trim(),
                    DeviceCode = string.IsNullOrWhiteSpace(data.DeviceCode) ? deviceCode : data.DeviceCode.Trim(),
                    SignatureBase64 = (data.Signature ?? string.Empty).Trim()
                };
                // The server's payload string is verified when present; otherwise a canonical
                // payload is rebuilt from the grant fields, as TryValidateStoredGrant does for
                // stored grants.
                grant.PayloadJson = string.IsNullOrWhiteSpace(data.Payload)
                    ? WorkPermitCrypto.BuildCanonicalPayload(grant)
                    : data.Payload.Trim();

                // A bad signature is not stored, and the previously stored grant decides instead.
                if (!WorkPermitCrypto.VerifyPayloadSignature(grant.PayloadJson, grant.SignatureBase64))
                {
                    WorkPermitEvaluation badSig = SoftFailFromLocal(settings, WorkPermitFailureReason.InvalidSignature, "Sunucu imzası geçersiz. Çalışma izni kabul edilmedi.");
                    badSig.HttpStatus = (int)code;
                    LogEvent(settings, "invalid-signature", badSig, (int)code, null);
                    return badSig;
                }

                // Only tenant and firm are compared here; the device code check happens in
                // TryValidateStoredGrant on later local evaluations.
                if (!IdsMatch(grant.TenantId, CloudApiSettings.GetTenantId(settings))
                    || !IdsMatch(grant.FirmaId, CloudApiSettings.GetFirmaId(settings)))
                {
                    return SoftFailFromLocal(settings, WorkPermitFailureReason.DeviceMismatch, "Firma/cihaz eşleşmesi hatalı.");
                }

                // A grant whose ValidUntil is not after IssuedAt is rejected before anything is
                // saved.
                if (grant.ValidUntilUtc <= grant.IssuedAtUtc)
                {
                    return SoftFailFromLocal(settings, WorkPermitFailureReason.ApiError, "Lisans süre alanları geçersiz.");
                }

                // The saved state sets both rollback marks: LastTrustedServerUtc from the server
                // clock and LastSeenWallUtc from this machine's clock.
                bool stateSaved = WorkPermitStore.TrySave(new WorkPermitLocalState
                {
                    Grant = grant,
                    LastTrustedServerUtc = grant.ServerUtc,
                    LastSeenWallUtc = DateTime.UtcNow
                });
                // A failed save does not reject the grant; it is still returned as Ok for this
                // session, and only the save error is logged.
                if (!stateSaved)
                {
                    LogEvent(settings, "save-failed-session-ok", null, (int)code, WorkPermitStore.LastSaveError);
                }

                // Re-anchors the session clock at the server time, so later EvaluateLocal calls in
                // this process measure elapsed time from this reply rather than from the stored
                // state.
                ResetSessionClock(grant.ServerUtc);

                CloudConnectionResetService.MarkCloudAuthorizationOk(settings);

                // RemainingOffline is taken from server times only, so a server time and a
                // ValidUntil 30 days apart give 30 days whatever the local clock shows.
                var ok = new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Ok,
                    Reason = WorkPermitFailureReason.None,
                    Message = string.IsNullOrWhiteSpace(interpreted.Message) ? "Lisans doğrulandı." : interpreted.Message,
                    RemainingOffline = grant.ValidUntilUtc - grant.ServerUtc,
                    NeedsOnlineRefresh = false,
                    Grant = grant,
                    HttpStatus = (int)code
                };
                ApplyRenewalWarning(ok);
                // The event name shows whether the grant was persisted or is held for this session
                // only.
                LogEvent(settings, stateSaved ? "grant-saved" : "grant-session-only", ok, (int)code,
                    "LicenseValidUntilUtc=" + grant.ValidUntilUtc.ToString("o", CultureInfo.InvariantCulture)
                    + " SavePath=" + (WorkPermitStore.LastSavePath ?? string.Empty));
                return ok;
        }

        private static async Task<bool> TryEnterValidateAsync(CancellationToken cancellationToken)
        {
            var started = Stopwatch.StartNew();
            // Polls every 80 ms; CompareExchange sets the flag only when it is 0, so a single
            // waiter wins each time the flag is released.
            while (Interlocked.CompareExchange(ref _validateBusy, 1, 0) != 0)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // The 18 s cap is longer than the 15 s default budget, so a caller normally
                // outlasts one running default validation.
                if (started.Elapsed > TimeSpan.FromSeconds(18))
                {
                    return false;
                }

                try
                {
                    await Task.Delay(80, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Açılış lisans süreci sürüyor mu.</summary>
        public static bool StartupGateInProgress { get; set; }

        /// <summary>
        /// A deny counts as authoritative only when the server was reached (HttpStatus above zero)
        /// and the lock is for expiry or suspension; results built without an HTTP status never
        /// qualify.
        /// </summary>
        public static bool IsAuthoritativeCloudDeny(WorkPermitEvaluation online)
        {
            if (online == null || online.Kind != WorkPermitKind.Locked || online.HttpStatus <= 0)
            {
                return false;
            }

            return online.Reason == WorkPermitFailureReason.LicenseExpired
                || online.Reason == WorkPermitFailureReason.FirmSuspended;
        }

        /// <summary>
        /// Online HTTP okundu ve izin yok. Yerel tolerans bunu gölgeleyemez.
        /// </summary>
        public static WorkPermitEvaluation ResolveStartupWhenLocalValid(WorkPermitEvaluation local, WorkPermitEvaluation online)
        {
            // A server-confirmed expiry or suspension overrides a valid local grant.
            if (IsAuthoritativeCloudDeny(online))
            {
                return online;
            }

            // An online Ok includes a soft failure that fell back on the valid local grant, since
            // SoftFailFromLocal keeps such a result Ok.
            if (online != null && online.Kind == WorkPermitKind.Ok)
            {
                return online;
            }

            // Anything else, such as null after an exception, keeps the valid local evaluation.
            return local;
        }

        public static void NoteAuthoritativeDeny(WorkPermitEvaluation eval)
        {
            if (!IsAuthoritativeCloudDeny(eval))
            {
                return;
            }

            // Only qualifying evaluations are stored, and each one replaces the previous one.
            _authoritativeDeny = eval;
        }

        public static WorkPermitEvaluation PeekAuthoritativeDeny()
        {
            return _authoritativeDeny;
        }

        public static void ClearAuthoritativeDeny()
        {
            _authoritativeDeny = null;
        }

        /// <summary>
        /// Açılış: yerel geçerliyken bile kısa süreli online kontrol.
        /// </summary>
        public static WorkPermitEvaluation RunStartupGate(AppSettingsService settings)
        {
            // Local evaluation comes first and decides how long the online check may take.
            WorkPermitEvaluation local = EvaluateLocal(settings);
            bool onlineAttempt = false;
            WorkPermitEvaluation onlineEval = null;

            if (local.Kind == WorkPermitKind.Ok)
            {
                onlineAttempt = true;
                try
                {
                    // With a valid local grant, the online check gets only ConnectAttemptTimeout
                    // as its budget (one attempt of up to 3 s), plus any wait for a validation
                    // already running, and it blocks the calling thread.
                    onlineEval = ValidateOnlineAsync(settings, ConnectAttemptTimeout).GetAwaiter().GetResult();
                }
                catch
                {
                    // An exception is treated as no online answer, which keeps the local result.
                    onlineEval = null;
                }

                WorkPermitEvaluation effective = ResolveStartupWhenLocalValid(local, onlineEval);
                if (IsAuthoritativeCloudDeny(effective))
                {
                    // Recorded so that later callers can read the deny through
                    // PeekAuthoritativeDeny.
                    NoteAuthoritativeDeny(effective);
                }

                LogStartupDecision(settings, local, onlineAttempt, onlineEval, effective);
                return effective;
            }

            // Without a valid local grant, the full default budget is used and the online result
            // is returned as it is, without being recorded as an authoritative deny.
            try
            {
                onlineAttempt = true;
                onlineEval = ValidateOnlineAsync(settings).GetAwaiter().GetResult();
                LogStartupDecision(settings, local, true, onlineEval, onlineEval);
                return onlineEval;
            }
            catch
            {
                // If the online call throws, the result falls back to the local grant, which is
                // locked on this path.
                WorkPermitEvaluation fail = SoftFailFromLocal(settings, WorkPermitFailureReason.ApiUnreachable, "API bağlantı hatası.");
                LogStartupDecision(settings, local, true, null, fail);
                return fail;
            }
        }

        private static void TryStartBackgroundRefresh(AppSettingsService settings)
        {
            if (settings == null)
            {
                return;
            }

            // If a refresh is already queued or running, the call returns without doing anything.
            if (Interlocked.CompareExchange(ref _backgroundRefreshBusy, 1, 0) != 0)
            {
                return;
            }

            // The blocking wait runs on a thread-pool thread, so the caller is not held up by the
            // network call.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Uses the 15 s default budget; exceptions are swallowed, and the flag is
                    // reset in finally.
                    WorkPermitEvaluation online = ValidateOnlineAsync(settings).GetAwaiter().GetResult();
                    if (IsAuthoritativeCloudDeny(online))
                    {
                        NoteAuthoritativeDeny(online);
                        OnlineLockRequired?.Invoke(online);
                    }
                }
                catch
                {
                }
                finally
                {
                    Interlocked.Exchange(ref _backgroundRefreshBusy, 0);
                }
            });
        }

        private static void LogStartupDecision(
            AppSettingsService settings,
            WorkPermitEvaluation local,
            bool onlineAttempt,
            WorkPermitEvaluation onlineResult,
            WorkPermitEvaluation finalDecision)
        {
            try
            {
                // Writes to the same work-permit.log file as LogEvent, in a logs folder under
                // local application data that is created if it is missing.
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(logDir);
                // Shows "?" when there is no final decision.
                string remainingText = finalDecision != null ? FormatRemaining(finalDecision.RemainingOffline) : "?";
                // Prefers the local grant's expiry and falls back to the final decision's grant,
                // so a fresh online grant appears only when there was no local grant.
                string validUntil = local?.Grant != null
                    ? local.Grant.ValidUntilUtc.ToString("o", CultureInfo.InvariantCulture)
                    : finalDecision?.Grant != null
                        ? finalDecision.Grant.ValidUntilUtc.ToString("o", CultureInfo.InvariantCulture)
                        : string.Empty;
                string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    + " | WorkPermit LocalKind=" + (local != null ? local.Kind.ToString() : "?")
                    + " NeedsRefresh=" + (local != null && local.NeedsOnlineRefresh ? "true" : "false")
                    + " OnlineAttempt=" + (onlineAttempt ? "true" : "false")
                    + " OnlineResult=" + (onlineResult != null ? onlineResult.Kind.ToString() : "none")
                    + " RemainingLicenseTime=" + remainingText
                    + " LicenseValidUntilUtc=" + validUntil
                    + " LocalReason=" + (local != null ? local.Reason.ToString() : "?")
                    + " FinalDecision=" + (finalDecision != null ? finalDecision.Kind.ToString() : "?")
                    + " Reason=" + (finalDecision != null ? finalDecision.Reason.ToString() : "?")
                    + " HttpStatus=" + (finalDecision != null && finalDecision.HttpStatus > 0 ? finalDecision.HttpStatus.ToString(CultureInfo.InvariantCulture) : "none")
                    + " Msg=" + WorkPermitOnlineInterpreter.SanitizeLogMessage(finalDecision != null ? finalDecision.Message : null)
                    + " Exe=" + System.Reflection.Assembly.GetExecutingAssembly().Location
                    + " FirmaId=" + CloudApiSettings.GetFirmaId(settings)
                    + " TenantId=" + CloudApiSettings.GetTenantId(settings)
                    + " ApiKeyPresent=" + (!string.IsNullOrWhiteSpace(CloudApiSettings.GetApiKey(settings)) ? "true" : "false")
                    + Environment.NewLine;
                // The surrounding catch swallows any logging error, so logging cannot change or
                // stop the startup decision.
                SafeFileLogger.AppendText(Path.Combine(logDir, "work-permit.log"), line, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The remaining time uses the same day and hour format as the startup log.
        /// </summary>
        public static string BuildWarningMessage(TimeSpan remaining)
        {
            string formatted = FormatRemaining(remaining);
            return "Lisans doğrulaması için internet bağlantısı önerilir."
                   + Environment.NewLine
                   + Environment.NewLine
                   + "Kalan lisans süresi: " + formatted;
        }

        public static string FormatRemaining(TimeSpan remaining)
        {
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            // Whole days are truncated, and the hours are the hour component: 2 days 5 h 40 min
            // gives "2 gün / 5 saat".
            int totalDays = (int)remaining.TotalDays;
            int hours = remaining.Hours;
            if (totalDays > 0)
            {
                return totalDays + " gün / " + hours + " saat";
            }

            // Under one day, hours round up with a minimum of one: 90 minutes gives 2, and zero
            // gives 1.
            return Math.Max(1, (int)Math.Ceiling(remaining.TotalHours)) + " saat";
        }

        private static WorkPermitEvaluation SoftFailFromLocal(
            AppSettingsService settings,
            WorkPermitFailureReason reason,
            string apiMessage)
        {
            // Re-runs the full local evaluation, which may also save updated clock marks through
            // TouchWallClock.
            WorkPermitEvaluation local = EvaluateLocal(settings);
            // A valid local grant stays Ok; only the reason and message are replaced with the
            // online outcome.
            if (local.Kind == WorkPermitKind.Ok)
            {
                local.Reason = reason;
                local.NeedsOnlineRefresh = false;
                local.Message = apiMessage;
                return local;
            }

            // Expiry is taken either from the reason passed in or from the interpreter recognizing
            // an expiry message.
            bool expired = reason == WorkPermitFailureReason.LicenseExpired
                           || WorkPermitOnlineInterpreter.IsExpiredMessage(apiMessage);
            if (local.Reason == WorkPermitFailureReason.LicenseExpired || expired)
            {
                local.Kind = WorkPermitKind.Locked;
                local.Reason = WorkPermitFailureReason.LicenseExpired;
                local.NeedsOnlineRefresh = true;
                // An expiry reported online keeps the server's message; an expiry found locally
                // gets a fixed renewal text.
                local.Message = expired
                    ? apiMessage
                    : "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz.";
                return local;
            }

            // Other locks take the given reason unless it is None, and the given message unless it
            // is blank; otherwise the local ones are kept.
            local.Kind = WorkPermitKind.Locked;
            local.NeedsOnlineRefresh = true;
            local.Reason = reason != WorkPermitFailureReason.None ? reason : local.Reason;
            local.Message = string.IsNullOrWhiteSpace(apiMessage) ? local.Message : apiMessage.Trim();
            return local;
        }

        private static void LogEvent(
            AppSettingsService settings,
            string evt,
            WorkPermitEvaluation eval,
            int? httpStatus,
            string extra)
        {
            try
            {
                // Same log file as LogStartupDecision, and failures are swallowed the same way.
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(logDir);
                string validUntil = eval != null && eval.Grant != null
                    ? eval.Grant.ValidUntilUtc.ToString("o", CultureInfo.InvariantCulture)
                    : string.Empty;
                // Without an evaluation, Msg repeats the extra text, so the line still carries a
                // message.
                string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    + " | WorkPermitEvent evt=" + (evt ?? string.Empty)
                    + " Kind=" + (eval != null ? eval.Kind.ToString() : "?")
                    + " Reason=" + (eval != null ? eval.Reason.ToString() : "?")
                    + " HttpStatus=" + (httpStatus.HasValue ? httpStatus.Value.ToString(CultureInfo.InvariantCulture) : "none")
                    + " LicenseValidUntilUtc=" + validUntil
                    + " Msg=" + WorkPermitOnlineInterpreter.SanitizeLogMessage(eval != null ? eval.Message : extra)
                    + " Extra=" + WorkPermitOnlineInterpreter.SanitizeLogMessage(extra)
                    + " FirmaId=" + CloudApiSettings.GetFirmaId(settings)
                    + " TenantId=" + CloudApiSettings.GetTenantId(settings)
                    + Environment.NewLine;
                SafeFileLogger.AppendText(Path.Combine(logDir, "work-permit.log"), line, null);
            }
            catch
            {
            }
        }

        private static bool TryValidateStoredGrant(
            AppSettingsService settings,
            WorkPermitLocalState local,
            out WorkPermitFailureReason reason,
            out string message)
        {
            // Outputs start as success values and are overwritten by the first failing check.
            reason = WorkPermitFailureReason.None;
            message = null;

            WorkPermitGrant grant = local.Grant;
            if (grant == null)
            {
                reason = WorkPermitFailureReason.LocalGrantMissingOrCorrupt;
                message = "Lisans kaydı yok.";
                return false;
            }

            // The stored payload string is verified as it was saved; a canonical payload is
            // rebuilt only when none was stored.
            string payload = string.IsNullOrWhiteSpace(grant.PayloadJson)
                ? WorkPermitCrypto.BuildCanonicalPayload(grant)
                : grant.PayloadJson;
            if (!WorkPermitCrypto.VerifyPayloadSignature(payload, grant.SignatureBase64))
            {
                reason = WorkPermitFailureReason.InvalidSignature;
                message = "Yerel lisans imzası geçersiz.";
                return false;
            }

            if (!grant.Active)
            {
                reason = WorkPermitFailureReason.LicenseInactive;
                message = "Lisans pasif.";
                return false;
            }

            // Tenant and firm must match the current settings, compared trimmed and
            // case-insensitively, with null treated as empty.
            if (!IdsMatch(grant.TenantId, CloudApiSettings.GetTenantId(settings))
                || !IdsMatch(grant.FirmaId, CloudApiSettings.GetFirmaId(settings)))
            {
                reason = WorkPermitFailureReason.DeviceMismatch;
                message = "Firma/cihaz eşleşmesi hatalı.";
                return false;
            }

            // An empty stored device code skips this check; otherwise either the resolved device
            // code or the machine name is accepted.
            string deviceCode = ResolveDeviceCode(settings);
            if (!string.IsNullOrWhiteSpace(grant.DeviceCode) && !IdsMatch(grant.DeviceCode, deviceCode)
                && !IdsMatch(grant.DeviceCode, Environment.MachineName))
            {
                reason = WorkPermitFailureReason.DeviceMismatch;
                message = "Cihaz kodu eşleşmesi hatalı.";
                return false;
            }

            return true;
        }

        private static string ResolveDeviceCode(AppSettingsService settings)
        {
            return PosDeviceIdentity.Ensure(settings);
        }

        private static bool DetectClockRollback(WorkPermitLocalState local)
        {
            if (local == null)
            {
                return false;
            }

            // With LastSeenWallUtc at 12:00, a wall clock at 09:30 gives 11:30, which is less than
            // 12:00 and counts as a rollback; at 10:30 it gives 12:30 and passes.
            var wallNow = DateTime.UtcNow;
            // A default (unset) mark is skipped, so a state without that mark never triggers on
            // it.
            if (local.LastSeenWallUtc != default(DateTime) && (wallNow + RollbackSkew) < local.LastSeenWallUtc)
            {
                return true;
            }

            if (local.LastTrustedServerUtc != default(DateTime) && (wallNow + RollbackSkew) < local.LastTrustedServerUtc)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Kalan süre = lisans bitiş − geçen süre (tercihen Stopwatch oturumu).
        /// </summary>
        private static DateTime EstimateTrustedUtc(WorkPermitLocalState local)
        {
            lock (Gate)
            {
                // The anchor is set only once per process, or again after ResetSessionClock; later
                // calls keep it, so marks updated by TouchWallClock do not re-anchor the
                // stopwatch.
                if (_sessionWatch == null || !_sessionWatch.IsRunning)
                {
                    _sessionAnchorTrustedUtc = local.LastTrustedServerUtc != default(DateTime)
                        ? local.LastTrustedServerUtc
                        : local.Grant.ServerUtc;
                    _sessionWatch = Stopwatch.StartNew();
                }

                // Example: anchor 08:00 and 2 h elapsed give 10:00; a wall time of 10:05 is used,
                // while a wall time of 09:00 gives 10:00. The result is never below the monotonic
                // estimate.
                DateTime monotonic = _sessionAnchorTrustedUtc.Add(_sessionWatch.Elapsed);
                DateTime wall = DateTime.UtcNow;
                // The wall clock is used only if it is no more than an hour behind either stored
                // mark and ahead of the monotonic estimate.
                if (wall >= local.LastSeenWallUtc.AddHours(-1)
                    && wall >= local.LastTrustedServerUtc.AddHours(-1)
                    && wall > monotonic)
                {
                    return wall;
                }

                return monotonic;
            }
        }

        private static void ResetSessionClock(DateTime trustedServerUtc)
        {
            // Anchor and stopwatch are replaced together under the same lock as EstimateTrustedUtc
            // reads them.
            lock (Gate)
            {
                _sessionAnchorTrustedUtc = trustedServerUtc;
                _sessionWatch = Stopwatch.StartNew();
            }
        }

        private static void TouchWallClock(WorkPermitLocalState local, DateTime trustedNow)
        {
            try
            {
                DateTime wallNow = DateTime.UtcNow;
                // If the wall clock is behind the last seen value, no mark is moved and nothing is
                // saved.
                if (wallNow < local.LastSeenWallUtc)
                {
                    return;
                }

                local.LastSeenWallUtc = wallNow;
                // The trusted mark only moves forward; for example, a trusted estimate of 10:00
                // against a stored 09:00 raises it to 10:00.
                if (trustedNow > local.LastTrustedServerUtc)
                {
                    local.LastTrustedServerUtc = trustedNow;
                }

                // The save result is ignored, and a failed save only means the old marks stay on
                // disk.
                WorkPermitStore.TrySave(local);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Values of unspecified kind are relabelled as UTC without being shifted; only local-kind
        /// values are converted.
        /// </summary>
        private static DateTime AsUtc(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Utc)
            {
                return dt;
            }

            if (dt.Kind == DateTimeKind.Local)
            {
                return dt.ToUniversalTime();
            }

            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }

        /// <summary>
        /// Null is treated as empty and both sides are trimmed before an ordinal case-insensitive
        /// comparison, so null matches "" and " abc" matches "ABC".
        /// </summary>
        private static bool IdsMatch(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetAppVersion()
        {
            return AppVersionInfo.Canonical;
        }
    }
}
