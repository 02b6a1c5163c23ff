/*
 * Fetches the firm state from the cloud, refreshes the stored firm name and the customer display,
 * and compares the cloud go-live time with the value saved in the LastKnownGoLiveUtc setting. When
 * the cloud go-live is later than the saved one, or no baseline exists yet and the cloud reports
 * no sales, and this device still holds local sales, all local sales data is cleared and the new
 * go-live is saved. The saved setting is the only state kept between runs. Any failure, including
 * network errors and unreadable responses, returns false and leaves that setting unchanged.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BrilaTro.Data;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    /// <summary>
    /// Kasa her açılışta firm-state çağırır; cGoLiveUtc değişmişse yerel satışlar temizlenir.
    /// Yeni firma / go-live sonrası eski cihaz satışlarının buluta düşmesini engeller.
    /// </summary>
    public sealed class FirmGoLiveLocalSyncService
    {
        /// <summary>
        /// Holds the FirmaAdi and LastKnownGoLiveUtc values that this class reads and writes; a new
        /// settings service is created when none is passed in.
        /// </summary>
        private readonly AppSettingsService _settings;

        public FirmGoLiveLocalSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        /// <returns>Yerel satış silindiyse true.</returns>
        public async Task<bool> TryPurgeLocalSalesIfCloudGoLiveChangedAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Without the minimum cloud catalog settings no request is sent, and nothing is read
            // or changed.
            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings))
            {
                return false;
            }

            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://api.retail-cloud.example";
            }

            var requestUrl = baseUrl.TrimEnd('/') + "/api/pos-sync/firm-state";

            try
            {
                // Uses a 20-second timeout; a timeout or cancellation throws into the catch below,
                // which returns false.
                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(20)))
                using (var req = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    CloudApiSettings.ApplyAuthHeaders(req, _settings);
                    using (var res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        if (!res.IsSuccessStatusCode)
                        {
                            return false;
                        }

                        string responseText = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        FirmStateEnvelope env;
                        // Only the presence of Data decides whether to continue; the envelope's
                        // Success value is not read here.
                        if (!CloudApiJson.TryDeserialize(responseText, out env) || env == null || env.Data == null)
                        {
                            return false;
                        }

                        // The firm name is stored and shown before the go-live check, so it is
                        // refreshed even when no go-live comes back.
                        if (!string.IsNullOrWhiteSpace(env.Data.FirmaAdi))
                        {
                            var name = env.Data.FirmaAdi.Trim();
                            _settings.Upsert("FirmaAdi", name);
                            CustomerDisplayService.UpdateCompanyName(name);
                        }

                        // With no cloud go-live there is nothing to compare, so the saved baseline
                        // is left unchanged.
                        if (string.IsNullOrWhiteSpace(env.Data.GoLiveUtc))
                        {
                            return false;
                        }

                        var cloudGoLive = env.Data.GoLiveUtc.Trim();
                        // A missing saved value becomes an empty string, which
                        // ShouldPurgeLocalSales treats as having no baseline.
                        var storedGoLive = (_settings.GetValue("LastKnownGoLiveUtc") ?? string.Empty).Trim();
                        // A database error counts as zero sales, and zero sales always prevents a
                        // purge.
                        var localSales = CountLocalSales();

                        if (!ShouldPurgeLocalSales(storedGoLive, cloudGoLive, localSales, env.Data.CloudSaleCount))
                        {
                            // A new baseline is saved only when none exists or the device has no
                            // sales. For example, with no saved value, 3 local sales and 5 cloud
                            // sales, nothing is purged and the cloud value becomes the baseline
                            // for the next run.
                            if (string.IsNullOrEmpty(storedGoLive) || localSales <= 0)
                            {
                                _settings.Upsert("LastKnownGoLiveUtc", cloudGoLive);
                            }

                            return false;
                        }

                        var purge = PosSalesResetService.ClearAllSalesData(clearHeldSale: true, logToSyncFile: true);
                        // Saving the go-live after the purge stops the same go-live from
                        // triggering another purge on the next start.
                        _settings.Upsert("LastKnownGoLiveUtc", cloudGoLive);
                        CatalogBootstrapFileLog.AppendLine(
                            "GO-LIVE purge local sales=" + purge.SalesDeleted.ToString(CultureInfo.InvariantCulture)
                            + " cloudGoLiveUtc=" + cloudGoLive);
                        // Returns true only when at least one sale row was deleted, although the
                        // baseline has been saved either way.
                        return purge.SalesDeleted > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                CatalogBootstrapFileLog.AppendException("GO-LIVE firm-state", ex);
                return false;
            }
        }

        /// <summary>
        /// Decides whether to purge from the saved go-live, the cloud go-live, the local sale count
        /// and the cloud sale count; it never purges a device that has no local sales.
        /// </summary>
        private static bool ShouldPurgeLocalSales(string storedIso, string cloudIso, int localSales, int cloudSaleCount)
        {
            if (localSales <= 0)
            {
                return false;
            }

            DateTime cloudUtc;
            if (!TryParseUtcIso(cloudIso, out cloudUtc))
            {
                // An unparseable cloud go-live never causes a purge.
                return false;
            }

            if (string.IsNullOrWhiteSpace(storedIso))
            {
                // On a first run with no baseline, a purge happens only if the cloud has no sales.
                // With 12 local sales and 0 cloud sales it purges; with 4 cloud sales it keeps the
                // local sales.
                return cloudSaleCount <= 0;
            }

            DateTime storedUtc;
            if (!TryParseUtcIso(storedIso, out storedUtc))
            {
                // A saved value that cannot be parsed is handled the same way as a missing one.
                return cloudSaleCount <= 0;
            }

            // The check is strictly later, so an identical go-live time never purges.
            return cloudUtc > storedUtc;
        }

        private static bool TryParseUtcIso(string iso, out DateTime utc)
        {
            utc = default(DateTime);
            if (string.IsNullOrWhiteSpace(iso))
            {
                return false;
            }

            DateTime parsed;
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                // Values with no zone information are taken as already being UTC. Values with "Z"
                // or an offset are parsed as UTC or local time and converted to UTC.
                utc = parsed.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                    : parsed.ToUniversalTime();
                return true;
            }

            return false;
        }

        private static int CountLocalSales()
        {
            try
            {
                using (var cn = LocalDbContext.CreateOpenConnection())
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM LocalSales;";
                    // A null scalar counts as zero sales; any exception above also returns 0.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// OptIn binds only the members marked with JsonProperty.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class FirmStateEnvelope
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public FirmStateData Data { get; set; }
        }

        [JsonObject(MemberSerialization.OptIn)]
        private sealed class FirmStateData
        {
            [JsonProperty("goLiveUtc")]
            public string GoLiveUtc { get; set; }

            /// <summary>
            /// If cloudSaleCount is missing from the response it becomes 0, which counts as "cloud
            /// has no sales" in the first-run rule.
            /// </summary>
            [JsonProperty("cloudSaleCount")]
            public int CloudSaleCount { get; set; }

            [JsonProperty("firmaAdi")]
            public string FirmaAdi { get; set; }
        }
    }
}
