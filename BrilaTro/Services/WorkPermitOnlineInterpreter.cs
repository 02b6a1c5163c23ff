/*
 * Turns a work-permit HTTP response into one of three outcomes: accept the grant, deny it
 * (optionally clearing the stored grant), or a transient failure that makes no license decision.
 * Interpret checks status codes first, with 401 and 403 split by body into firm suspension,
 * license expiry or an auth error. It then handles server errors and unreadable envelopes before
 * looking at the envelope's data. Denials go to InterpretDenial, which classifies them by phrases
 * in the server message and by the data's dates. The remaining stateless helpers build titles,
 * bodies, offline and soft-fail messages and log text, and the phrase matchers are also used by
 * WorkPermitLockPresenter.
 */
using System;
using System.Globalization;
using System.Net;
using Newtonsoft.Json.Linq;

namespace BrilaTro.Services
{
    /// <summary>
    /// Ham HTTP şablonundan bağımsız: çevrimiçi WorkPermit yanıtını canonical situacyona çevirir.
    /// </summary>
    internal static class WorkPermitOnlineInterpreter
    {
        /// <summary>
        /// The largest gap between ValidUntilUtc and ServerUtc at which inactive, unsigned data
        /// still counts as a stub whose end date is just "now".
        /// </summary>
        private static readonly TimeSpan StubSkew = TimeSpan.FromMinutes(2);

        /// <summary>
        /// responseJson is read only for the 401/403 body checks and auth error text. Everything
        /// else uses the pre-parsed envelope, and hasEnvelope says whether parsing worked.
        /// </summary>
        public static WorkPermitInterpretedResponse Interpret(
            HttpStatusCode statusCode,
            string? responseJson,
            WorkPermitApiEnvelope? envelope,
            bool hasEnvelope)
        {
            var status = (int)statusCode;
            // Suspension is checked before expiry, so a body matching both gives FirmSuspended.
            // That outcome keeps the stored grant, while expiry clears it.
            if (status == 401 || status == 403)
            {
                if (FirmSuspensionService.IsPassiveFirmResponse(status, responseJson))
                {
                    return Deny(WorkPermitFailureReason.FirmSuspended,
                        "Firma durumunuz pasife alınmıştır.",
                        clear: false);
                }

                if (FirmSuspensionService.IsLicenseExpiryBody(responseJson))
                {
                    return Deny(WorkPermitFailureReason.LicenseExpired,
                        "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz.",
                        clear: true);
                }

                // Any other 401 or 403 is transient, so the grant is neither accepted nor cleared.
                return Transient(WorkPermitFailureReason.ApiError,
                    FormatAuthFailure(status, responseJson, envelope));
            }

            // Statuses of 500 and above, 404 and 0 are transient. Other 4xx statuses such as 400
            // or 429 carry on to envelope parsing.
            if (status >= 500 || status == 404 || status == 502 || status == 503 || status == 0)
                return Transient(WorkPermitFailureReason.ApiUnreachable,
                    "API sunucusuna ulaşılamıyor veya uç nokta yok.");

            if (!hasEnvelope || envelope == null)
                return Transient(WorkPermitFailureReason.ApiError, "API yanıtı okunamadı.");

            var msg = Trim(envelope.Message);
            var data = envelope.Data;
            // Without data, the denial is judged from the message alone, with no date checks.
            if (data == null)
                return InterpretDenial(envelope.Success, msg, null);

            // Success and Active must both be true; an Ok of false is the only value of Ok that
            // blocks acceptance here.
            if (envelope.Success && data.Active && data.Ok != false)
            {
                return new WorkPermitInterpretedResponse
                {
                    CanAcceptGrant = true,
                    ShouldClearGrant = false,
                    IsTransient = false,
                    Reason = WorkPermitFailureReason.None,
                    Message = string.IsNullOrWhiteSpace(msg) ? "Lisans doğrulandı." : msg
                };
            }

            // Data that is inactive, or active without success, is classified by InterpretDenial,
            // with the data passed so date checks can apply.
            return InterpretDenial(envelope.Success, msg, data);
        }

        /// <summary>
        /// A local expiry always gets the fixed text saying internet access is needed, and
        /// localMessage is ignored. Other reasons use the trimmed local message, or a default.
        /// </summary>
        public static string FormatOfflineLockMessage(WorkPermitFailureReason localReason, string? localMessage)
        {
            if (localReason == WorkPermitFailureReason.LicenseExpired)
                return "Lisans süreniz dolmuştur. Lisans durumunun doğrulanabilmesi için internet bağlantısı gereklidir.";

            if (!string.IsNullOrWhiteSpace(localMessage))
                return localMessage!.Trim();

            return "İnternet bağlantısı yok. Lisans doğrulanamadı.";
        }

        /// <summary>
        /// Order of precedence: for an online expiry or inactive reason, the online message, then
        /// the local one, then fixed text. Otherwise any online message comes first, then the
        /// local-expiry text, then the local message or a default.
        /// </summary>
        public static string CombineSoftFailMessage(
            WorkPermitFailureReason localReason,
            WorkPermitFailureReason onlineReason,
            string? onlineMessage,
            string? localMessage)
        {
            if (onlineReason == WorkPermitFailureReason.LicenseExpired
                || onlineReason == WorkPermitFailureReason.LicenseInactive)
                return FirstNonEmpty(onlineMessage, localMessage,
                    "Lisans süreniz dolmuştur. Lisans durumunun doğrulanabilmesi için internet bağlantısı gereklidir.");

            if (!string.IsNullOrWhiteSpace(onlineMessage))
                return onlineMessage!.Trim();

            if (localReason == WorkPermitFailureReason.LicenseExpired)
                return "Lisans süreniz dolmuştur. Lisans durumunun doğrulanabilmesi için internet bağlantısı gereklidir.";

            return FirstNonEmpty(localMessage, "Lisans doğrulanamadı.");
        }

        /// <summary>
        /// NoInternet and ApiUnreachable share one title. Reasons not listed, such as ApiError and
        /// None, get the default title.
        /// </summary>
        public static string TitleFor(WorkPermitFailureReason reason)
        {
            switch (reason)
            {
                case WorkPermitFailureReason.LicenseExpired:
                    return "PelvaZa POS – Lisans Süresi Doldu";
                case WorkPermitFailureReason.FirmSuspended:
                    return "Firma pasif";
                case WorkPermitFailureReason.LicenseInactive:
                    return "Lisans pasif";
                case WorkPermitFailureReason.DeviceMismatch:
                    return "Firma veya cihaz eşleşmesi hatalı";
                case WorkPermitFailureReason.NoInternet:
                case WorkPermitFailureReason.ApiUnreachable:
                    return "Lisans sunucusuna bağlanılamadı";
                case WorkPermitFailureReason.InvalidSignature:
                    return "Lisans imzası doğrulanamadı";
                case WorkPermitFailureReason.ClockRollbackSuspected:
                    return "Sistem saati tutarsız";
                case WorkPermitFailureReason.LocalGrantMissingOrCorrupt:
                    return "Yerel lisans kaydı yok";
                default:
                    return "OblaLia lisans doğrulaması gerekli";
            }
        }

        /// <summary>
        /// ApiError has its own body here although TitleFor gives it the default.
        /// ClockRollbackSuspected and LocalGrantMissingOrCorrupt fall to the default body.
        /// </summary>
        public static string BodyFor(WorkPermitFailureReason reason)
        {
            switch (reason)
            {
                case WorkPermitFailureReason.LicenseExpired:
                    return "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz.";
                case WorkPermitFailureReason.FirmSuspended:
                    return "Firma durumunuz pasife alınmıştır. Lisans yenileme bu durumu açmaz.";
                case WorkPermitFailureReason.LicenseInactive:
                    return "Sunucu bu firmanın lisansını pasif olarak bildirdi. POS kilitli kalır.";
                case WorkPermitFailureReason.DeviceMismatch:
                    return "Gönderilen firma veya cihaz kimliği sunucu kaydı ile eşleşmedi. Yetkisiz erişim açılmaz.";
                case WorkPermitFailureReason.NoInternet:
                    return "İnternet bağlantısı yok. Geçerli yerel lisans yoksa POS açılamaz.";
                case WorkPermitFailureReason.ApiUnreachable:
                    return "Lisans sunucusuna ulaşılamadı. Bu durum lisans süresinin dolduğu anlamına gelmez.";
                case WorkPermitFailureReason.ApiError:
                    return "Sunucu lisans doğrulamasını tamamlayamadı. Bu durum lisans süresinin dolduğu anlamına gelmez.";
                case WorkPermitFailureReason.InvalidSignature:
                    return "Sunucu yanıtının imzası doğrulanamadı. Çalışma izni kabul edilmedi.";
                default:
                    return "Lisans doğrulaması tamamlanamadı. Lütfen tekrar deneyin veya destek için bize ulaşın.";
            }
        }

        /// <summary>
        /// Any message containing "lisans" is vetoed, so license-related passive text is not read
        /// as firm suspension. Both accented and ASCII spellings are matched.
        /// </summary>
        public static bool IsFirmPassiveMessage(string? message)
        {
            var m = Trim(message).ToLowerInvariant();
            if (m.Length == 0) return false;
            if (m.IndexOf("lisans", StringComparison.Ordinal) >= 0) return false;
            return m.IndexOf("firma pasif", StringComparison.Ordinal) >= 0
                   || m.IndexOf("pasife alınmıştır", StringComparison.Ordinal) >= 0
                   || m.IndexOf("pasife alinmistir", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Matches fixed expiry phrases in accented and ASCII forms after lowercasing. A blank
        /// message never matches.
        /// </summary>
        public static bool IsExpiredMessage(string? message)
        {
            var m = Trim(message).ToLowerInvariant();
            if (m.Length == 0) return false;
            return m.IndexOf("süresi dolmuştur", StringComparison.Ordinal) >= 0
                   || m.IndexOf("suresi dolmustur", StringComparison.Ordinal) >= 0
                   || m.IndexOf("süresi doldu", StringComparison.Ordinal) >= 0
                   || m.IndexOf("lisans süreniz dolmuştur", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The bare "pasif" substring also matches firm-passive text. This is why InterpretDenial
        /// checks firm suspension before this.
        /// </summary>
        public static bool IsInactiveMessage(string? message)
        {
            var m = Trim(message).ToLowerInvariant();
            if (m.Length == 0) return false;
            return m.IndexOf("pasif", StringComparison.Ordinal) >= 0
                   || m.IndexOf("tanımlı değil", StringComparison.Ordinal) >= 0
                   || m.IndexOf("tanimli degil", StringComparison.Ordinal) >= 0;
        }

        public static bool IsMismatchMessage(string? message)
        {
            var m = Trim(message).ToLowerInvariant();
            if (m.Length == 0) return false;
            return m.IndexOf("eşleşmesi hatalı", StringComparison.Ordinal) >= 0
                   || m.IndexOf("eslesmesi hatali", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Active or signed data is never a stub, and missing either date counts as a stub. For
        /// example, ValidUntilUtc 12:01 with ServerUtc 12:00 gives a 1-minute skew, which is a
        /// stub; 12:05 gives 5 minutes, which is not.
        /// </summary>
        public static bool IsInactiveStubNow(WorkPermitApiData? data)
        {
            if (data == null || data.Active) return false;
            if (!string.IsNullOrWhiteSpace(data.Signature)) return false;
            if (!data.ValidUntilUtc.HasValue || !data.ServerUtc.HasValue) return true;

            var skew = data.ValidUntilUtc.Value - data.ServerUtc.Value;
            if (skew < TimeSpan.Zero) skew = skew.Negate();
            return skew <= StubSkew;
        }

        /// <summary>
        /// Stubs are excluded so that a placeholder "now" date does not look like an expiry. The
        /// end date is compared with the server's time, falling back to the local UTC clock only
        /// when ServerUtc is missing.
        /// </summary>
        public static bool IsAuthoritativeExpiredDate(WorkPermitApiData? data)
        {
            if (data == null || data.Active) return false;
            if (IsInactiveStubNow(data)) return false;
            if (!data.ValidUntilUtc.HasValue) return false;
            var end = data.ValidUntilUtc.Value;
            if (end.Year < 2000) return false;
            var now = data.ServerUtc ?? DateTime.UtcNow;
            return end < now;
        }

        public static string SanitizeLogMessage(string? message)
        {
            var c = Trim(message);
            // Cutting to 240 characters comes before the newline replacement. Each CR or LF
            // becomes one space, so the result never exceeds 240 characters.
            if (c.Length > 240) c = c.Substring(0, 240);
            return c.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Checks run in order: mismatch, then firm passive (only without an expiry phrase), then
        /// expiry by phrase or date, then inactive, else transient. For example, "Firma pasif"
        /// gives FirmSuspended and keeps the grant. "Lisans pasif" fails the firm check because it
        /// contains "lisans", and unless the data has a past, non-stub end date it becomes
        /// LicenseInactive and clears the grant.
        /// </summary>
        private static WorkPermitInterpretedResponse InterpretDenial(
            bool envelopeSuccess,
            string msg,
            WorkPermitApiData? data)
        {
            if (IsMismatchMessage(msg))
                return Deny(WorkPermitFailureReason.DeviceMismatch,
                    FirstNonEmpty(msg, "Firma/cihaz eşleşmesi hatalı."), clear: false);

            if (IsFirmPassiveMessage(msg) && !IsExpiredMessage(msg))
                return Deny(WorkPermitFailureReason.FirmSuspended,
                    FirstNonEmpty(msg, "Firma durumunuz pasife alınmıştır."), clear: false);

            if (IsExpiredMessage(msg) || IsAuthoritativeExpiredDate(data))
            {
                return Deny(WorkPermitFailureReason.LicenseExpired,
                    FirstNonEmpty(msg,
                        "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz."),
                    clear: true);
            }

            if (IsInactiveMessage(msg))
            {
                return Deny(WorkPermitFailureReason.LicenseInactive,
                    FirstNonEmpty(msg, "Lisans pasif. Uygulama kullanılamaz."), clear: true);
            }

            // An unrecognised denial is transient, so the stored grant survives.
            return Transient(WorkPermitFailureReason.ApiError,
                FirstNonEmpty(msg, "Lisans doğrulanamadı."));
        }

        /// <summary>
        /// Neither accepts nor clears the grant, so callers keep whatever grant they already hold.
        /// </summary>
        private static WorkPermitInterpretedResponse Transient(WorkPermitFailureReason reason, string message)
        {
            return new WorkPermitInterpretedResponse
            {
                CanAcceptGrant = false,
                ShouldClearGrant = false,
                IsTransient = true,
                Reason = reason,
                Message = message
            };
        }

        /// <summary>
        /// clear decides whether the stored grant is discarded. Expiry and inactive clear it; firm
        /// suspension and device mismatch do not.
        /// </summary>
        private static WorkPermitInterpretedResponse Deny(
            WorkPermitFailureReason reason,
            string message,
            bool clear)
        {
            return new WorkPermitInterpretedResponse
            {
                CanAcceptGrant = false,
                ShouldClearGrant = clear,
                IsTransient = false,
                Reason = reason,
                Message = message
            };
        }

        /// <summary>
        /// For example, a 403 with no envelope message and a body of
        /// {"errorCode":"E1","message":"denied"} gives the base text plus ": E1 — denied". The
        /// "detail" field is tried only when no message is found.
        /// </summary>
        private static string FormatAuthFailure(int status, string? responseJson, WorkPermitApiEnvelope? envelope)
        {
            var baseMsg = "Bulut yetkilendirmesi başarısız (HTTP " + status.ToString(CultureInfo.InvariantCulture) + ")";
            var apiMsg = Trim(envelope?.Message);
            if (apiMsg.Length == 0)
                apiMsg = ExtractJsonField(responseJson, "message");
            if (apiMsg.Length == 0)
                apiMsg = ExtractJsonField(responseJson, "detail");

            var errCode = ExtractJsonField(responseJson, "errorCode");
            if (errCode.Length > 0 && apiMsg.Length > 0)
                return baseMsg + ": " + errCode + " — " + apiMsg;
            if (errCode.Length > 0)
                return baseMsg + ": " + errCode;
            if (apiMsg.Length > 0)
                return baseMsg + ": " + apiMsg;
            return baseMsg + ".";
        }

        /// <summary>
        /// Looks up the name, then its Pascal-case form. Invalid JSON, or JSON that is not an
        /// object, gives an empty string, as does a missing or null token.
        /// </summary>
        private static string ExtractJsonField(string? json, string name)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(name))
                return string.Empty;
            try
            {
                var o = JObject.Parse(json!);
                var t = o[name] ?? o[ToPascal(name)];
                if (t == null || t.Type == JTokenType.Null)
                    return string.Empty;
                return Trim(t.ToString());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only the first character is upper-cased, so "errorCode" becomes "ErrorCode".
        /// </summary>
        private static string ToPascal(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        private static string Trim(string? s) => (s ?? string.Empty).Trim();

        private static string FirstNonEmpty(string? a, string? b)
        {
            if (!string.IsNullOrWhiteSpace(a)) return a!.Trim();
            if (!string.IsNullOrWhiteSpace(b)) return b!.Trim();
            return string.Empty;
        }

        /// <summary>
        /// The third fallback is only trimmed, so a blank c gives an empty string.
        /// </summary>
        private static string FirstNonEmpty(string? a, string? b, string? c)
        {
            var x = FirstNonEmpty(a, b);
            return x.Length > 0 ? x : Trim(c);
        }
    }
}
