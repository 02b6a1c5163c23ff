using System;
using System.Net.Http;

namespace BrilaTro.Services
{
    /// <summary>Yurtdışı / sunucu TR sapmalarında sistem proxy ve CRL beklemesi yüzünden 30 sn'lik API timeout'u önlemek için
    /// POS ve fiş yükleme çağrılarında ortak HttpClientHandler kullanılır.</summary>
    public static class CloudHttpClientFactory
    {
        /// <summary>
        /// Discards the handler; disposing the returned client also disposes it, since the client
        /// owns it.
        /// </summary>
        public static HttpClient Create(TimeSpan timeout)
        {
            return Create(timeout, out _);
        }

        public static HttpClient Create(TimeSpan timeout, out HttpClientHandler handler)
        {
            handler = CreateHandler();
            return new HttpClient(handler, disposeHandler: true) { Timeout = timeout };
        }

        /// <summary>
        /// Proxy and revocation checks are off, so requests neither use the system proxy nor wait
        /// on certificate revocation lookups.
        /// </summary>
        public static HttpClientHandler CreateHandler()
        {
            return new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null,
                CheckCertificateRevocationList = false
            };
        }
    }
}
