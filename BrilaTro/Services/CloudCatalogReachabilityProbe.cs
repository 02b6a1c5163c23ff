/*
 * Sends one authenticated GET to the cloud catalog's product-categories endpoint and reports true
 * only on an HTTP 200, meaning the API answered and accepted the configured key. Other status
 * codes, transport errors and non-caller cancellations return false, while caller cancellation
 * propagates.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>Service mode: GET /api/product-categories returns 200 (API reachable and key valid).</summary>
    public static class CloudCatalogReachabilityProbe
    {
        public static async Task<bool> TryIsProductCategoriesHttp200Async(AppSettingsService settings, CancellationToken cancellationToken = default)
        {
            // Returns false without any network call when the minimum catalog settings are absent.
            if (settings == null || !PosBootstrapGuard.HasMinimumCloudCatalogSettings(settings))
                return false;

            string root = CloudApiSettings.GetCloudBaseUrl(settings).TrimEnd('/');
            string url = root + "/api/product-categories";

            try
            {
                // The 12-second value is handed to the factory, and each probe creates and
                // disposes its own client.
                using (HttpClient client = CloudHttpClientFactory.Create(System.TimeSpan.FromSeconds(12)))
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                    CloudApiSettings.ApplyAuthHeaders(request, settings);
                    using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                        return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (HttpRequestException)
            {
                return false;
            }
            catch (System.OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter catches cancellation not requested by the caller, such as a client
                // timeout, and returns false, while a cancelled caller token lets the exception
                // propagate.
                return false;
            }
        }
    }
}
