using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    public static class NetworkService
    {
        /// <summary>
        /// volatile because RefreshAsync writes from background threads while the UI reads through
        /// IsOnline.
        /// </summary>
        private static volatile bool _lastIsOnline;

        /// <summary>
        /// Online durum değiştiğinde tetiklenir (UI thread'inde olmayabilir).
        /// true = online geçiş, false = offline geçiş.
        /// </summary>
        public static event Action<bool> OnlineStateChanged;

        /// <summary>
        /// Uygulama açılışında diskten okunan önceki online durumunu başlangıç değeri olarak yükler.
        /// </summary>
        public static void SeedFromPersistedState(bool wasOnline)
        {
            _lastIsOnline = wasOnline;
        }

        /// <summary>
        /// Son health probe sonucu. UI tarafı (FooterBottomStatus) tüm penceredeki okumaları
        /// buradan çeker, her çağrı anlık ağ testi yapmaz — böylece UI thread'i ağ beklemesinden
        /// kurtulur.
        /// </summary>
        public static bool IsOnline()
        {
            return _lastIsOnline;
        }

        /// <summary>
        /// Background probe. UI thread'inden çağrılmamalı.
        /// Sonuç değişirse <see cref="OnlineStateChanged"/> tetiklenir.
        /// </summary>
        public static async Task<bool> RefreshAsync(string apiBaseUrl)
        {
            // The old value is read before the probe; two overlapping refreshes can each see a
            // different "was" and both raise or miss the event.
            var was = _lastIsOnline;
            var now = false;
            try
            {
                now = await ProbeApiAsync(apiBaseUrl).ConfigureAwait(false);
            }
            catch
            {
                now = false;
            }

            // The result is stored even when unchanged, so IsOnline always reflects the latest
            // probe.
            _lastIsOnline = now;

            if (was != now)
            {
                // The event fires only on a transition; with seeded state equal to the first probe
                // result, nothing is raised.
                try { OnlineStateChanged?.Invoke(now); } catch { /* sub eventler network servisini kesmemeli */ }
            }

            return now;
        }

        /// <summary>
        /// API tabanını yokla (health / swagger / kök) — yalnızca başarılı yanıt
        /// "erişilebilir" sayılır. Dış internet ping'i kullanmıyoruz.
        /// </summary>
        private static async Task<bool> ProbeApiAsync(string raw)
        {
            // An empty, relative or non-http(s) base URL counts as offline without any network
            // call.
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var baseUri))
                return false;

            if (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)
                return false;

            var root = baseUri.ToString().TrimEnd('/');
            // Bulut servislerinde swagger genelde kapalı — probe yerine health/API köküne bak
            var probes = new[]
            {
                root + "/health",
                root + "/api/health",
                root + "/swagger/index.html",
                root
            };

            using (var client = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(4)))
            {
                foreach (var url in probes)
                {
                    try
                    {
                        using (var response = await client.GetAsync(url).ConfigureAwait(false))
                        {
                            // Any non-success status, including 401 or 404, counts as unreachable
                            // for that probe.
                            if (response.IsSuccessStatusCode)
                                return true;
                        }
                    }
                    catch (HttpRequestException)
                    {
                    }
                    catch (TaskCanceledException)
                    {
                        // timeout — endpoint'e ulaşılamadı
                    }
                }
            }

            return false;
        }
    }
}
