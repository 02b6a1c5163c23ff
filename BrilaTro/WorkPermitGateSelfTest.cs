/*
 * Runs an offline self-test of the work-permit (license) gate: it builds server envelopes, raw
 * bodies and evaluations, passes them to the Services interpreter, presenter, firm-suspension and
 * work-permit service helpers, and checks each outcome against fixed expectations. Most checks are
 * pure calls. The connect-retry checks drive a delegate that fails a set number of times, and one
 * check stands up a loopback TCP server whose first two connections stall. Each check prints OK or
 * FAIL and bumps a shared counter. The final count is printed and written to a temp file, and it
 * decides the exit code.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Dev = global::DevExpress.XtraEditors;
using Microsoft.Data.Sqlite;

namespace BrilaTro
{
    /// <summary>
    /// Çevrimdışı çalışma izni / lisans yorumlayıcı otomatik testi.
    /// Çıktı: ExitCode; ayrıca temp\TortadorWorkPermitGateResult.txt
    /// </summary>
    internal static class WorkPermitGateSelfTest
    {
        /// <summary>
        /// Runs every check in order and returns 0 when none failed, 1 otherwise. An exception
        /// anywhere in the try block counts as one failure and skips all later checks, so a single
        /// throw can hide later regressions.
        /// </summary>
        public static int Run()
        {
            // Shared failure counter, captured by the Fail local function and read at the end to
            // build the RESULT line and the exit code.
            int fails = 0;
            // Fail and Pass only print; Fail also increments fails. A check that calls neither,
            // such as 4b on success or the first half of 5, stays silent.
            void Fail(string msg) { fails++; Console.WriteLine("FAIL " + msg); }
            void Pass(string msg) { Console.WriteLine("OK " + msg); }
            try
            {
                // A valid-until instant reused by check 6. Check 1 pairs it with ServerUtc and
                // IssuedAtUtc of now, so the permit is active and signed and must be accepted.
                var validUntil = new DateTime(2026, 12, 25, 20, 59, 59, DateTimeKind.Utc);
                // Fully positive envelope: Success, Active and Ok are all true, a Signature is
                // present and both ids are set.
                var active = new Services.WorkPermitApiEnvelope
                {
                    Success = true,
                    Message = "Lisans doğrulandı.",
                    Data = new Services.WorkPermitApiData
                    {
                        Active = true,
                        Ok = true,
                        ServerUtc = DateTime.UtcNow,
                        IssuedAtUtc = DateTime.UtcNow,
                        ValidUntilUtc = validUntil,
                        Signature = "sig",
                        FirmaId = "45",
                        TenantId = "45"
                    }
                };
                // hasEnvelope: true with raw body "{}" means the interpreter has to decide from
                // the parsed envelope, not from the raw text.
                var o1 = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK, "{}", active, hasEnvelope: true);
                // Acceptance means the grant may be stored, the local grant is not cleared, and
                // Reason is None.
                if (!o1.CanAcceptGrant || o1.ShouldClearGrant || o1.Reason != Services.WorkPermitFailureReason.None)
                    Fail("1 geçerli lisans kabul edilmeli.");
                else
                    Pass("1 geçerli lisans → POS açılır");

                // 2) Süresi dolmuş
                var expiredAt = new DateTime(2026, 10, 1, 20, 59, 59, DateTimeKind.Utc);
                // Expired case: ValidUntilUtc lies weeks before ServerUtc and IssuedAtUtc, and the
                // data is inactive and unsigned. This is the dated expiry the interpreter is
                // expected to treat as authoritative.
                var expired = new Services.WorkPermitApiEnvelope
                {
                    Success = false,
                    Message = "Firmanızın abonelik / kullanım süresi dolmuştur.",
                    Data = new Services.WorkPermitApiData
                    {
                        Active = false,
                        Ok = false,
                        ServerUtc = new DateTime(2026, 11, 17, 8, 0, 0, DateTimeKind.Utc),
                        IssuedAtUtc = new DateTime(2026, 11, 17, 8, 0, 0, DateTimeKind.Utc),
                        ValidUntilUtc = expiredAt
                    }
                };
                // Expected outcome: the local grant is cleared, no grant is accepted, and Reason
                // is LicenseExpired.
                var o2 = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK, "{}", expired, hasEnvelope: true);
                if (!o2.ShouldClearGrant || !o2.CanAcceptGrant == false || o2.Reason != Services.WorkPermitFailureReason.LicenseExpired)
                    Fail("2 süresi dolmuş lisans kilitlenmeli.");
                else
                    Pass("2 gerçekten süresi dolmuş → kilitli");

                // 3) Yanlış firma / cihaz
                var wrongFirma = new Services.WorkPermitApiEnvelope
                {
                    Success = false,
                    Message = "Firma/cihaz eşleşmesi hatalı.",
                    Data = new Services.WorkPermitApiData { Active = false, Ok = false }
                };
                // A refusal with no dates at all must not be read as expiry. The test expects
                // DeviceMismatch, no accepted grant, and the stored grant kept. The same
                // Active=false/Ok=false data appears in the firm-passive check further down. There
                // the expected reason is FirmSuspended, and the only inputs that differ are the
                // message text and the raw body.
                var o3 = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK, "{}", wrongFirma, hasEnvelope: true);
                if (o3.CanAcceptGrant || o3.ShouldClearGrant || o3.Reason != Services.WorkPermitFailureReason.DeviceMismatch)
                    Fail("3 yanlış kimlik erişim vermemeli, yerel kaydı silmemeli.");
                else
                    Pass("3 yanlış firma/cihaz → erişim yok, grant silinmez");

                // 4) HTTP 403 — süresi bitti gibi gösterme
                const string apiKeyMismatchJson =
                    "{\"success\":false,\"message\":\"Firma doğrulaması başarısız\",\"errorCode\":\"AUTH_APIKEY_MISMATCH\",\"detail\":\"ApiKeyHash uyusmuyor.\"}";
                // No parsed envelope (null, hasEnvelope false), so the interpreter has only the
                // 403 status and the raw JSON with its errorCode to go on.
                var o4 = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.Forbidden, apiKeyMismatchJson, null, hasEnvelope: false);
                // The 403 result must not accept or clear a grant and must not be labelled
                // LicenseExpired. Its message must be non-empty, contain the literal "HTTP 403"
                // (case-sensitive), and must not contain the expiry phrase (case-insensitive).
                if (o4.CanAcceptGrant || o4.ShouldClearGrant
                    || o4.Reason == Services.WorkPermitFailureReason.LicenseExpired
                    || string.IsNullOrWhiteSpace(o4.Message)
                    || o4.Message.IndexOf("HTTP 403", StringComparison.Ordinal) < 0
                    || o4.Message.IndexOf("süresi dolmuştur", StringComparison.OrdinalIgnoreCase) >= 0)
                    Fail("4 HTTP 403 lisans bitmiş gibi gösterilmemeli: " + (o4.Message ?? ""));
                else
                    Pass("4 HTTP 403 → " + o4.Message);

                // 4b) Success=false + Active=false + ValidUntil<=Now olsa bile süre dolmuş sayılmamalı.
                var stubNow = new DateTime(2026, 11, 17, 10, 0, 0, DateTimeKind.Utc);
                // Stub data where ServerUtc, IssuedAtUtc and ValidUntilUtc are the same instant,
                // with Active and Ok false and no Signature. ValidUntil <= server time here only
                // because all three are equal, so the date must not count as a real expiry.
                var stubData = new Services.WorkPermitApiData
                {
                    Active = false,
                    Ok = false,
                    ServerUtc = stubNow,
                    IssuedAtUtc = stubNow,
                    ValidUntilUtc = stubNow
                };
                // Expected to be recognised as the inactive "now" stub. No Pass is printed for
                // this half; only a failure reports.
                if (!Services.WorkPermitOnlineInterpreter.IsInactiveStubNow(stubData))
                    Fail("4b stub now tespit edilmeli.");
                // The stub's date must not count as an authoritative expiry even though ValidUntil
                // is not after ServerUtc.
                if (Services.WorkPermitOnlineInterpreter.IsAuthoritativeExpiredDate(stubData))
                    Fail("4b stub now lisans bitişi sayılmamalı.");
                var stubNowEnvelope = new Services.WorkPermitApiEnvelope
                {
                    Success = false,
                    Message = "Çalışma izni doğrulanamadı.",
                    Data = stubData
                };
                // The same stub wrapped in a Success=false envelope must come out as a transient
                // failure: the grant is neither cleared nor accepted, and Reason is not
                // LicenseExpired.
                var o4b = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK, "{}", stubNowEnvelope, hasEnvelope: true);
                if (o4b.ShouldClearGrant
                    || o4b.Reason == Services.WorkPermitFailureReason.LicenseExpired
                    || o4b.CanAcceptGrant)
                    Fail("4c imzasız Fail stub yerel lisansı silmemeli.");
                else
                    Pass("4c imzasız Fail stub → geçici hata, grant korunur");

                // 5) Çevrimdışı — net "süresi doldu" mesajı
                if (Services.WorkPermitOnlineInterpreter.FormatOfflineLockMessage(
                        Services.WorkPermitFailureReason.LicenseExpired, "x")
                    != "Lisans süreniz dolmuştur. Lisans durumunun doğrulanabilmesi için internet bağlantısı gereklidir.")
                    Fail("5 süresi dolmuş çevrimdışı kilit lisans mesajı göstermeli.");
                // 5b) Kayıt yokken kayıt / internet mesajı
                if (Services.WorkPermitOnlineInterpreter.FormatOfflineLockMessage(
                        Services.WorkPermitFailureReason.LocalGrantMissingOrCorrupt,
                        "Yerel lisans kaydı bulunamadı. Çevrimiçi doğrulama gerekli.").IndexOf("süresi dolmuştur", StringComparison.OrdinalIgnoreCase) >= 0)
                    Fail("5 kayıt yokken çevrimdışı lisans bitmiş gibi gösterilmemeli.");
                else
                    Pass("5 geçici internet / kayıt yok → lisans bitmiş gibi değil");
                // A locally expired grant combined with a fresh ApiError: the first text argument
                // carries "HTTP 403" and the second is the offline expiry text. The combined
                // message must keep the 403 detail, so it cannot simply equal the expiry text.
                var softMsg = Services.WorkPermitOnlineInterpreter.CombineSoftFailMessage(
                    Services.WorkPermitFailureReason.LicenseExpired,
                    Services.WorkPermitFailureReason.ApiError,
                    "Bulut yetkilendirmesi başarısız (HTTP 403): AUTH_APIKEY_MISMATCH",
                    "Lisans süreniz dolmuştur. Lisans durumunun doğrulanabilmesi için internet bağlantısı gereklidir.");
                // Ordinal search for "HTTP 403" plus an exact-equality check against the expiry
                // sentence.
                if (softMsg.IndexOf("HTTP 403", StringComparison.Ordinal) < 0
                    || softMsg == "Lisans süreniz dolmuştur. Lisans durumunun doğrulanabilmesi için internet bağlantısı gereklidir.")
                    Fail("5b 403 + yerel dolmuş grant 403 mesajını göstermeli.");
                else
                    Pass("5b 403, lisans bitmiş metnini ezmez");

                // 6) Manuel kontrol — yerel kayıt varken ikinci sunucu yanıtı
                var expiredLocal = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK, "{}",
                    new Services.WorkPermitApiEnvelope
                    {
                        Success = false,
                        Message = "Firmanızın abonelik / kullanım süresi dolmuştur.",
                        Data = new Services.WorkPermitApiData
                        {
                            Active = false, Ok = false,
                            ServerUtc = stubNow, ValidUntilUtc = expiredAt
                        }
                    }, hasEnvelope: true);
                // A second, independent Interpret call with a valid signed envelope at the same
                // server time. The check expects this later response to give its own result
                // (accepted, with its own message) and not to repeat the earlier expired verdict.
                var secondRead = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK, "{}",
                    new Services.WorkPermitApiEnvelope
                    {
                        Success = true,
                        Message = "Lisans doğrulandı.",
                        Data = new Services.WorkPermitApiData
                        {
                            Active = true, Ok = true,
                            ServerUtc = stubNow, IssuedAtUtc = stubNow,
                            ValidUntilUtc = validUntil, Signature = "sig", FirmaId = "45", TenantId = "45"
                        }
                    }, hasEnvelope: true);
                // Both results are checked together: the earlier expired read must still ask to
                // clear the grant, and the later read must be accepted with the message it was
                // given.
                if (!expiredLocal.ShouldClearGrant || !secondRead.CanAcceptGrant || secondRead.Message != "Lisans doğrulandı.")
                    Fail("6 ikinci (güncel) sunucu yanıtı kullanılmalı.");
                else
                    Pass("6 manuel kontrol → güncel sunucu yanıtı");

                // Lock-screen title and body for an API error must not use expiry wording, and
                // ApiError, NoInternet and InvalidSignature must not show the renewal-payment
                // option.
                var apiErrTitle = Services.WorkPermitOnlineInterpreter.TitleFor(Services.WorkPermitFailureReason.ApiError);
                var apiErrBody = Services.WorkPermitOnlineInterpreter.BodyFor(Services.WorkPermitFailureReason.ApiError);
                // The title is searched case-insensitively for the past-tense verb; the body is
                // searched ordinally for the full expiry phrase.
                if (apiErrTitle.IndexOf("dolmuştur", StringComparison.OrdinalIgnoreCase) >= 0
                    || apiErrBody.IndexOf("Lisans süreniz dolmuştur", StringComparison.Ordinal) >= 0
                    || Services.WorkPermitLockPresenter.ShowsRenewalPayment(Services.WorkPermitFailureReason.ApiError)
                    || Services.WorkPermitLockPresenter.ShowsRenewalPayment(Services.WorkPermitFailureReason.NoInternet)
                    || Services.WorkPermitLockPresenter.ShowsRenewalPayment(Services.WorkPermitFailureReason.InvalidSignature))
                    Fail("UI 403/API hatasını lisans bitti diye göstermemeli.");
                else
                    Pass("UI kilit metni nedene göre ayrışıyor");

                // 7) Gerçek süre dolumu kendi başlık + ödeme metni
                var uiExpTitle = Services.WorkPermitOnlineInterpreter.TitleFor(Services.WorkPermitFailureReason.LicenseExpired);
                // For a real expiry, title and body are compared to exact strings, so any wording
                // change in the presenter breaks this check. Renewal payment must be offered.
                var uiExpBody = Services.WorkPermitOnlineInterpreter.BodyFor(Services.WorkPermitFailureReason.LicenseExpired);
                if (uiExpTitle != "PelvaZa POS – Lisans Süresi Doldu"
                    || uiExpBody != "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz."
                    || !Services.WorkPermitLockPresenter.ShowsRenewalPayment(Services.WorkPermitFailureReason.LicenseExpired))
                    Fail("7 süresi dolmuş ekran başlığı/ödeme butonu ayrışmalı.");
                else
                    Pass("7 süresi dolmuş → ödeme ekranı");

                // Payment confirmation truth table. Only ("success", true, false) counts as
                // confirmed. A success status with the first flag false, or with both flags true,
                // is rejected, and so is a "pending" status. "failed" must count as a confirmed
                // failure.
                if (Services.WorkPermitLockPresenter.IsConfirmedPaymentSuccess("success", false, false)
                    || Services.WorkPermitLockPresenter.IsConfirmedPaymentSuccess("success", true, true)
                    || Services.WorkPermitLockPresenter.IsConfirmedPaymentSuccess("pending", true, false)
                    || !Services.WorkPermitLockPresenter.IsConfirmedPaymentSuccess("success", true, false)
                    || !Services.WorkPermitLockPresenter.IsConfirmedPaymentFailure("failed"))
                    Fail("8 ödeme onayı yalnızca applied sunucu kaydından gelmeli.");
                else
                    Pass("8 ödeme kapanışı lisans uzatmaz; applied=true gerekir");

                // 10) HTTP 403 — lisans bitişi firma pasif sayılmamalı
                if (Services.FirmSuspensionService.IsPassiveFirmResponse(403, "{\"message\":\"Lisansınızın süresi dolmuştur.\",\"errorCode\":\"LICENSE_EXPIRED\"}"))
                    Fail("10 lisans bitişi firma pasif sayılmamalı.");
                else if (!Services.FirmSuspensionService.IsPassiveFirmResponse(403, "{\"message\":\"Firma pasife alınmıştır.\",\"errorCode\":\"FIRMA_PASSIVE\"}"))
                    Fail("10 gerçek firma pasifliği yakalanmalı.");
                else if (Services.FirmSuspensionService.IsPassiveFirmResponse(500, "{\"errorCode\":\"FIRMA_PASSIVE\"}"))
                    Fail("10 API hatası firma pasif sayılmamalı.");
                else
                    Pass("10 lisans bitişi ve firma pasifliği ayrıldı");

                // 11) Kalan gün hesabı ve son 5 gün uyarısı
                if (Services.WorkPermitService.CalendarDaysRemaining(TimeSpan.FromDays(5.1)) != 6
                    || Services.WorkPermitService.CalendarDaysRemaining(TimeSpan.FromHours(20)) != 1
                    || Services.WorkPermitService.CalendarDaysRemaining(TimeSpan.Zero) != 0)
                    Fail("11 kalan gün hesabı 1–5 bandına uymuyor.");
                else
                {
                    // Ok evaluation with 4.2 days of offline time left, used to test the
                    // last-five-days renewal warning.
                    var warningEval = new Services.WorkPermitEvaluation
                    {
                        Kind = Services.WorkPermitKind.Ok,
                        RemainingOffline = TimeSpan.FromDays(4.2)
                    };
                    // ApplyRenewalWarning mutates the evaluation in place. 4.2 days must give
                    // RenewalWarningDays 5, which matches a round-up to whole days as asserted
                    // just above: 5.1 days gives 6, 20 hours gives 1, zero gives 0.
                    Services.WorkPermitService.ApplyRenewalWarning(warningEval);
                    if (warningEval.RenewalWarningDays != 5)
                        Fail("11 4.2 gün uyarı 5 olmalı.");
                    else
                        Pass("11 son 5 gün uyarısı");
                }

                // Firm-passive refusal: raw body and envelope both carry the passive message and
                // no dates. The expected reason is FirmSuspended.
                var oFirmLock = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK, "{\"success\":false,\"message\":\"Firma pasif. Uygulama kullanılamaz.\"}",
                    new Services.WorkPermitApiEnvelope
                    {
                        Success = false,
                        Message = "Firma pasif. Uygulama kullanılamaz.",
                        Data = new Services.WorkPermitApiData { Active = false, Ok = false }
                    }, hasEnvelope: true);
                // Expiry with dates: Data is assigned after construction with ValidUntilUtc two
                // days before ServerUtc (now).
                var oExpDatesEnvelope = new Services.WorkPermitApiEnvelope
                {
                    Success = false,
                    Message = "Firmanızın abonelik / kullanım süresi dolmuştur."
                };
                // ServerUtc is set alongside ValidUntilUtc, so the two-day gap is measured against
                // a server time the interpreter can see.
                oExpDatesEnvelope.Data = new Services.WorkPermitApiData
                {
                    Active = false,
                    Ok = false,
                    ValidUntilUtc = DateTime.UtcNow.AddDays(-2),
                    ServerUtc = DateTime.UtcNow
                };
                // Raw body and envelope message agree here. With the dated gap, the expected
                // reason is LicenseExpired.
                var checkedLockedInterpret = Services.WorkPermitOnlineInterpreter.Interpret(
                    System.Net.HttpStatusCode.OK,
                    "{\"success\":false,\"message\":\"Firmanızın abonelik / kullanım süresi dolmuştur.\"}",
                    oExpDatesEnvelope,
                    hasEnvelope: true);
                // FirmSuspended and LicenseExpired must stay distinct, and a firm suspension must
                // never offer renewal payment.
                if (oFirmLock.Reason != Services.WorkPermitFailureReason.FirmSuspended
                    || checkedLockedInterpret.Reason != Services.WorkPermitFailureReason.LicenseExpired
                    || Services.WorkPermitLockPresenter.ShowsRenewalPayment(oFirmLock.Reason))
                    Fail("12 firma pasif ile lisans bitişi karıştı.");
                else
                    Pass("12 süre dolumu ödeme, firma pasifliği kilit");
                // The end date is rendered as dd.MM.yyyy. The test expects the calendar day of the
                // supplied UTC value, not placeholder text.
                var displayLicenseEnd = Services.WorkPermitLockPresenter.FormatLicenseEndDate(
                    new DateTime(2026, 12, 12, 20, 59, 59, DateTimeKind.Utc));
                if (displayLicenseEnd != "12.12.2026")
                    Fail("9 lisans bitiş tarihi 12.12.2026 olmalı, örnek metin olmamalı: " + displayLicenseEnd);
                else
                    Pass("9 gerçek lisans bitiş tarihi biçimi");

                // Attempt plan for a 15 s overall budget with 3 s per attempt. The expected result
                // is five slices, each in (0, 3] s, summing to 15000 ms within 0.1 ms.
                var connectAttempts = Services.WorkPermitService.PlanLicenseConnectAttempts(
                    TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(3));
                var singleAttempt = Services.WorkPermitService.PlanLicenseConnectAttempts(
                    TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
                var noAttempt = Services.WorkPermitService.PlanLicenseConnectAttempts(
                    TimeSpan.Zero, TimeSpan.FromSeconds(3));
                double planSum = 0;
                // A budget smaller than one attempt (2 s against 3 s) yields one 2 s slice; a zero
                // budget yields an empty plan.
                bool planOk = connectAttempts.Length == 5
                    && singleAttempt.Length == 1
                    && noAttempt.Length == 0
                    && singleAttempt[0] == TimeSpan.FromSeconds(2);
                // Every slice must be positive and no longer than the per-attempt cap, and the
                // total must use up the whole budget.
                for (int i = 0; i < connectAttempts.Length; i++)
                {
                    planSum += connectAttempts[i].TotalMilliseconds;
                    if (connectAttempts[i] > TimeSpan.FromSeconds(3) || connectAttempts[i] <= TimeSpan.Zero)
                        planOk = false;
                }
                if (!planOk || Math.Abs(planSum - 15000) > 0.1)
                    Fail("13 bağlantı denemeleri 3 sn ve toplam 15 sn olmalı.");
                else
                    Pass("13 lisans bağlantısı 5x3 sn, tavan 15 sn");

                // Counts how many times RunLicenseConnectAttemptsAsync invokes the delegate.
                int retryCalls = 0;
                // The delegate simulates two timed-out connects followed by a real answer. The run
                // is blocked on synchronously because Run itself is not async.
                var retryRun = Services.WorkPermitService.RunLicenseConnectAttemptsAsync(
                    (timeout, ct) =>
                    {
                        retryCalls++;
                        // Each attempt must receive exactly the 3 s per-attempt timeout. Any other
                        // value makes every call throw InvalidOperationException, and the check
                        // then fails either through the result fields or through the outer catch.
                        if (timeout != TimeSpan.FromSeconds(3))
                            throw new InvalidOperationException("deneme suresi 3 sn degil");
                        // Calls 1 and 2 throw TaskCanceledException (a timed-out connect); call 3
                        // returns a 200 payload with an expiry body.
                        if (retryCalls < 3)
                            throw new TaskCanceledException();
                        return Task.FromResult(new Services.WorkPermitService.LicenseHttpPayload
                        {
                            StatusCode = System.Net.HttpStatusCode.OK,
                            Body = "{\"success\":false,\"message\":\"Firmanızın abonelik / kullanım süresi dolmuştur.\"}"
                        });
                    },
                    TimeSpan.FromSeconds(15),
                    TimeSpan.FromSeconds(3),
                    CancellationToken.None).GetAwaiter().GetResult();
                // The payload's status and body are interpreted together with a separately built
                // expired envelope; the expiry must survive the earlier failed attempts.
                var afterRetrySecond = Services.WorkPermitOnlineInterpreter.Interpret(
                    retryRun.StatusCode,
                    retryRun.Body,
                    new Services.WorkPermitApiEnvelope
                    {
                        Success = false,
                        Message = "Firmanızın abonelik / kullanım süresi dolmuştur.",
                        Data = new Services.WorkPermitApiData { Active = false, Ok = false, ValidUntilUtc = DateTime.UtcNow.AddDays(-1) }
                    },
                    hasEnvelope: true);
                // Expected: success after exactly two recorded failures and three delegate calls.
                if (!retryRun.Success || retryRun.FailedAttempts != 2 || retryCalls != 3
                    || afterRetrySecond.Reason != Services.WorkPermitFailureReason.LicenseExpired)
                    Fail("14 ilk bağlantılar düşüp sonraki yanıt lisans kararı olmalı.");
                else
                    Pass("14 3 sn bağlantı hatası yeniden denenir, süre dolumu korunur");

                // Counts calls when every attempt fails.
                int failCalls = 0;
                // Every attempt throws HttpRequestException, so the whole five-slice plan is used
                // up.
                var exhausted = Services.WorkPermitService.RunLicenseConnectAttemptsAsync(
                    (timeout, ct) => { failCalls++; throw new HttpRequestException("connect failed"); },
                    TimeSpan.FromSeconds(15),
                    TimeSpan.FromSeconds(3),
                    CancellationToken.None).GetAwaiter().GetResult();
                // The run must report failure, five failed attempts, five delegate calls and
                // "http" as the last failure kind. Success before all attempts are spent would
                // fail the check.
                if (exhausted.Success || exhausted.FailedAttempts != 5 || failCalls != 5 || exhausted.LastFailure != "http")
                    Fail("15 tüm denemeler bitmeden başarı dönmemeli.");
                else
                    Pass("15 beş deneme de düşünce tek hata, ara mesaj yok");

                // Declared outside the try so the finally block can stop the listener if anything
                // throws while the server is up.
                TcpListener stallListener = null;
                try
                {
                    // Port 0 lets the OS pick a free loopback port, so the test does not clash
                    // with other listeners.
                    stallListener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                    stallListener.Start();
                    // The real port is read from LocalEndpoint only after Start, once the OS has
                    // assigned it.
                    int stallPort = ((System.Net.IPEndPoint)stallListener.LocalEndpoint).Port;
                    int accepted = 0;
                    string stalledBody = "{\"success\":false,\"message\":\"Firmanızın abonelik / kullanım süresi dolmuştur.\"}";
                    // Background accept loop. It serves at most three connections, and then the
                    // task ends on its own.
                    var serverTask = Task.Run(() =>
                    {
                        try
                        {
                            // accepted is incremented with Interlocked and read with Volatile so
                            // the loop condition sees the latest count.
                            while (Volatile.Read(ref accepted) < 3)
                            {
                                var client = stallListener.AcceptTcpClient();
                                int n = Interlocked.Increment(ref accepted);
                                // Each connection is handled on its own task, so a stalled
                                // connection does not block accepting the next one; n is per
                                // iteration, so each handler knows its own ordinal.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        // Connections 1 and 2 get no response for 8 s, longer than
                                        // the 3 s attempt window, so the client has to abandon
                                        // them. Connection 3 gets a real response.
                                        if (n < 3)
                                        {
                                            // The socket stays open but silent, so the client sees
                                            // a hung server rather than a refused connection.
                                            System.Threading.Thread.Sleep(8000);
                                        }
                                        else
                                        {
                                            byte[] body = Encoding.UTF8.GetBytes(stalledBody);
                                            // Content-Length comes from the UTF-8 byte count of
                                            // the body, not its character count. The body contains
                                            // non-ASCII Turkish letters, so the two differ.
                                            byte[] head = Encoding.ASCII.GetBytes(
                                                "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: "
                                                + body.Length.ToString(CultureInfo.InvariantCulture)
                                                + "\r\nConnection: close\r\n\r\n");
                                            var ns = client.GetStream();
                                            ns.Write(head, 0, head.Length);
                                            ns.Write(body, 0, body.Length);
                                            ns.Flush();
                                        }
                                    }
                                    catch { }
                                    finally { try { client.Close(); } catch { } }
                                });
                            }
                        }
                        catch { }
                    });

                    // Measures wall-clock time across the whole retry run to check the per-attempt
                    // cut-off.
                    var sw = Stopwatch.StartNew();
                    var stalledRun = Services.WorkPermitService.RunLicenseConnectAttemptsAsync(
                        async (timeout, ct) =>
                        {
                            // A fresh client per attempt, built with that attempt's timeout; the
                            // attempt's token also goes to GetAsync. Both are disposed when the
                            // attempt ends.
                            using (var http = Services.CloudHttpClientFactory.Create(timeout))
                            using (var resp = await http.GetAsync(
                                "http://127.0.0.1:" + stallPort.ToString(CultureInfo.InvariantCulture) + "/", ct).ConfigureAwait(false))
                            {
                                string b = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                return new Services.WorkPermitService.LicenseHttpPayload
                                {
                                    StatusCode = resp.StatusCode,
                                    Body = b
                                };
                            }
                        },
                        TimeSpan.FromSeconds(15),
                        TimeSpan.FromSeconds(3),
                        CancellationToken.None).GetAwaiter().GetResult();
                    sw.Stop();

                    // The stalled run's real status and body are interpreted with an expired
                    // envelope; the result must still be LicenseExpired.
                    var stalledInterpret = Services.WorkPermitOnlineInterpreter.Interpret(
                        stalledRun.StatusCode,
                        stalledRun.Body,
                        new Services.WorkPermitApiEnvelope
                        {
                            Success = false,
                            Message = "Firmanızın abonelik / kullanım süresi dolmuştur.",
                            Data = new Services.WorkPermitApiData { Active = false, Ok = false, ValidUntilUtc = DateTime.UtcNow.AddDays(-1) }
                        },
                        hasEnvelope: true);
                    // Timing window: two stalled attempts cut at about 3 s each plus a quick third
                    // answer give roughly 6 s. The check requires at least 5 s, so the stalls
                    // really were waited out, and under 15 s, so the attempts were cut short.
                    // Exactly two failed attempts are required.
                    if (!stalledRun.Success || stalledRun.FailedAttempts != 2 || sw.Elapsed >= TimeSpan.FromSeconds(15)
                        || sw.Elapsed < TimeSpan.FromSeconds(5) || stalledInterpret.Reason != Services.WorkPermitFailureReason.LicenseExpired)
                        Fail("16 asılı bağlantı 3 sn'de kesilip 15 sn içinde lisans yanıtı dönmeli. sure="
                            + sw.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                            + " deneme="
                            + stalledRun.FailedAttempts);
                    else
                        Pass("16 asılı TCP 3 sn'de iptal, sonraki yanıt süre dolumu");

                    // Stopping the listener makes any blocked AcceptTcpClient throw. That
                    // exception is swallowed inside the server task, which lets the task finish.
                    try { stallListener.Stop(); } catch { }
                    // Waits at most 2 s for the accept loop. Handler tasks still sleeping on
                    // stalled sockets are not awaited.
                    serverTask.Wait(2000);
                }
                finally
                {
                    // Runs on both normal and exceptional exit. A second Stop after the one above
                    // is harmless because it is wrapped in a try.
                    if (stallListener != null)
                    {
                        try { stallListener.Stop(); } catch { }
                    }
                }

                // 17 Açılış: yerel geçerli lisans ile bulut yanıtının birleştirilmesi
                var okLocal = new Services.WorkPermitEvaluation
                {
                    Kind = Services.WorkPermitKind.Ok,
                    Reason = Services.WorkPermitFailureReason.None,
                    RemainingOffline = TimeSpan.FromDays(2) + TimeSpan.FromHours(23),
                    RenewalWarningDays = 3,
                    LicenseValidUntilUtc = new DateTime(2026, 11, 28, 20, 59, 59, DateTimeKind.Utc)
                };
                // A cloud denial with HttpStatus 200, i.e. a real server answer, reporting expiry
                // with an end date earlier than the local record's.
                var cloudDeniedLocal = new Services.WorkPermitEvaluation
                {
                    Kind = Services.WorkPermitKind.Locked,
                    Reason = Services.WorkPermitFailureReason.LicenseExpired,
                    HttpStatus = 200,
                    Message = "Firmanızın abonelik / kullanım süresi dolmuştur.",
                    LicenseValidUntilUtc = new DateTime(2026, 11, 24, 20, 59, 59, DateTimeKind.Utc)
                };
                // Merging a valid local evaluation (about 2.96 days left, warning 3) with that
                // denial must give Locked/LicenseExpired, open the renewal screen, and count as an
                // authoritative cloud denial.
                var startupMerged = Services.WorkPermitService.ResolveStartupWhenLocalValid(okLocal, cloudDeniedLocal);
                if (startupMerged.Kind != Services.WorkPermitKind.Locked
                    || startupMerged.Reason != Services.WorkPermitFailureReason.LicenseExpired
                    || !Services.WorkPermitLockPresenter.ShouldOpenRenewalScreen(startupMerged)
                    || !Services.WorkPermitService.IsAuthoritativeCloudDeny(startupMerged))
                    Fail("bulut süresi doldu, yerel 3 gün ezilmedi.");
                else
                    Pass("buluttan süresi dolmuş lisans yerel kaydı ezer, yenileme açılır");

                // The cloud still answers Ok but with an end date earlier than the local one; the
                // merge must adopt the cloud's shorter date.
                var cloudShortensLocal = new Services.WorkPermitEvaluation
                {
                    Kind = Services.WorkPermitKind.Ok,
                    Reason = Services.WorkPermitFailureReason.None,
                    HttpStatus = 200,
                    RenewalWarningDays = 1,
                    LicenseValidUntilUtc = new DateTime(2026, 11, 26, 20, 59, 59, DateTimeKind.Utc)
                };
                // Expected: Kind stays Ok and LicenseValidUntilUtc equals the cloud value, not the
                // local one.
                var shortenedMerged = Services.WorkPermitService.ResolveStartupWhenLocalValid(okLocal, cloudShortensLocal);
                if (shortenedMerged.LicenseValidUntilUtc != cloudShortensLocal.LicenseValidUntilUtc
                    || shortenedMerged.Kind != Services.WorkPermitKind.Ok)
                    Fail("bulutun kısalttığı bitiş kullanılmadı.");
                else
                    Pass("buluttan kısaltılmış bitiş yerel 28 Kasım kaydının yerine geçer");

                // A valid cloud answer with a later end date; the merge keeps Ok and takes the
                // cloud end date.
                var cloudValid = new Services.WorkPermitEvaluation
                {
                    Kind = Services.WorkPermitKind.Ok,
                    Reason = Services.WorkPermitFailureReason.None,
                    HttpStatus = 200,
                    RenewalWarningDays = 0,
                    LicenseValidUntilUtc = new DateTime(2026, 12, 25, 20, 59, 59, DateTimeKind.Utc)
                };
                var validMerged = Services.WorkPermitService.ResolveStartupWhenLocalValid(okLocal, cloudValid);
                if (validMerged.Kind != Services.WorkPermitKind.Ok || validMerged.LicenseValidUntilUtc != cloudValid.LicenseValidUntilUtc)
                    Fail("geçerli bulut lisansı kabul edilmedi.");
                else
                    Pass("geçerli bulut lisansı açılışı sürdürür");

                // With no cloud evaluation the local one must come back as the same instance, not
                // a copy.
                var noCloud = Services.WorkPermitService.ResolveStartupWhenLocalValid(okLocal, null);
                if (!ReferenceEquals(noCloud, okLocal) || noCloud.Kind != Services.WorkPermitKind.Ok)
                    Fail("API yokken geçerli offline lisans korunmadı.");
                else
                    Pass("API yok, geçerli offline lisans kalır");

                // An unreachable API reported with HttpStatus 0 and Kind Ok must not lock a valid
                // local permit.
                var cloudApiDown = new Services.WorkPermitEvaluation
                {
                    Kind = Services.WorkPermitKind.Ok,
                    Reason = Services.WorkPermitFailureReason.ApiUnreachable,
                    HttpStatus = 0,
                    RenewalWarningDays = 3
                };
                if (Services.WorkPermitService.ResolveStartupWhenLocalValid(okLocal, cloudApiDown).Kind != Services.WorkPermitKind.Ok)
                    Fail("geçici API hatası geçerli lisansı kilitledi.");
                else
                    Pass("geçici API hatası geçerli offline lisansı kilitlemez");

                // An expiry verdict with HttpStatus 0 has no server answer behind it.
                var httpLessLock = new Services.WorkPermitEvaluation
                {
                    Kind = Services.WorkPermitKind.Locked,
                    Reason = Services.WorkPermitFailureReason.LicenseExpired,
                    HttpStatus = 0
                };
                // The test expects such a verdict to return the local instance unchanged and not
                // count as an authoritative denial; only the status-200 denial above overrides
                // local state.
                if (!ReferenceEquals(Services.WorkPermitService.ResolveStartupWhenLocalValid(okLocal, httpLessLock), okLocal)
                    || Services.WorkPermitService.IsAuthoritativeCloudDeny(httpLessLock))
                    Fail("HTTP'siz red kesin bulut reddi sayıldı.");
                else
                    Pass("HTTP'siz süre dolumu tahmini offline kaydı ezmez");
            }
            catch (Exception ex)
            {
                // Any exception counts as one failure, records its type and message, and ends the
                // run early.
                Fail("exception " + ex.GetType().Name + ": " + ex.Message);
            }

            // Summary line in invariant culture, so the count is formatted the same on every
            // locale.
            var final = "RESULT fails=" + fails.ToString(CultureInfo.InvariantCulture);
            Console.WriteLine(final);
            try
            {
                // The result is also written as UTF-8 to the user's temp folder. A write failure
                // is ignored and does not change the exit code.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "TortadorWorkPermitGateResult.txt"),
                    final + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            // Exit code 0 only when no check failed; any failure, including a caught exception,
            // gives 1.
            return fails == 0 ? 0 : 1;
        }
    }
}
