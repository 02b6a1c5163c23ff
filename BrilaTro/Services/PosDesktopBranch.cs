/*
 * Binds the POS device to a firm and branch through stored settings. RefreshScopeAsync asks the
 * cloud scope endpoint for the device's firm and branch and marks the device as branch-bound, both
 * on success and on the missing-branch error. From then on Remember only records the active
 * employee and no longer overwrites the branch from the operator. CanSell and CurrentBranchId read
 * these settings back, and HeaderText builds the cashier, firm and branch status line.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    public static class PosDesktopBranch
    {
        /// <summary>
        /// Used both as the message shown to the user and as the text searched for in a 400
        /// response body.
        /// </summary>
        public const string MissingBranchMessage = "POS cihazının çalışma şubesi tanımlanmamış.";

        /// <summary>
        /// Always saves the operator's cloud id as the active employee (empty for null), then stops
        /// if the device is branch-bound. Otherwise it copies the operator's branch and rewinds the
        /// product sync timestamp to the epoch when the branch changes to a non-empty id. For
        /// example, stored branch A and operator branch B causes a rewind, while an empty operator
        /// branch clears the stored branch without a rewind.
        /// </summary>
        public static void Remember(PosOperatorRecord op)
        {
            var settings = new AppSettingsService();
            settings.Upsert("ActiveEmployeeId", op == null || string.IsNullOrWhiteSpace(op.CloudPersonelId) ? string.Empty : op.CloudPersonelId.Trim());
            if (string.Equals(settings.GetValue("DeviceBranchBound", null), "1", StringComparison.Ordinal))
            {
                return;
            }
            var branchId = op == null || string.IsNullOrWhiteSpace(op.BranchId) ? string.Empty : op.BranchId.Trim();
            var previousBranchId = (settings.GetValue("BranchId", null) ?? string.Empty).Trim();
            settings.Upsert("BranchId", branchId);
            settings.Upsert("BranchName", op == null || string.IsNullOrWhiteSpace(op.BranchName) ? string.Empty : op.BranchName.Trim());
            if (!string.Equals(previousBranchId, branchId, StringComparison.OrdinalIgnoreCase) && branchId.Length > 0)
            {
                settings.Upsert("ProductsLastSyncUtc", "1970-01-01T00:00:00Z");
            }
        }

        /// <summary>
        /// A null settings object is replaced with a new one. HTTP and JSON exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public static async Task<DeviceScopeResult> RefreshScopeAsync(AppSettingsService settings, System.Threading.CancellationToken cancellationToken = default)
        {
            settings = settings ?? new AppSettingsService();
            var baseUrl = CloudApiSettings.GetCloudBaseUrl(settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return new DeviceScopeResult { Ok = false, Message = "Bulut adresi yok." };
            }

            using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(20)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/api/pos-sync/scope"))
            {
                CloudApiSettings.ApplyAuthHeaders(req, settings);
                using (var res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Checked before the success test, so a 400 naming the missing branch still
                    // binds the device, turns branches on and clears the branch. CanSell then
                    // refuses sales with the same message.
                    if (res.StatusCode == HttpStatusCode.BadRequest &&
                        body.IndexOf(MissingBranchMessage, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        settings.Upsert("DeviceBranchBound", "1");
                        settings.Upsert("UseBranches", "true");
                        settings.Upsert("BranchId", string.Empty);
                        settings.Upsert("BranchName", string.Empty);
                        return new DeviceScopeResult { Ok = false, UseBranches = true, Message = MissingBranchMessage };
                    }
                    if (!res.IsSuccessStatusCode)
                    {
                        return new DeviceScopeResult { Ok = false, Message = "Şube kapsamı alınamadı." };
                    }

                    DeviceScopePayload payload;
                    // The body, already read as text, is turned back into UTF-8 bytes for the
                    // data-contract serializer.
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                    {
                        payload = new DataContractJsonSerializer(typeof(DeviceScopePayload)).ReadObject(ms) as DeviceScopePayload;
                    }
                    if (payload == null || !payload.Success)
                    {
                        return new DeviceScopeResult { Ok = false, Message = "Şube kapsamı alınamadı." };
                    }

                    settings.Upsert("DeviceBranchBound", "1");
                    settings.Upsert("UseBranches", payload.UseBranches ? "true" : "false");
                    settings.Upsert("FirmaDisplayName", payload.FirmaName ?? string.Empty);
                    // The stored branch changes only when branches are on and a non-empty Guid
                    // arrives; otherwise the previous BranchId stays. A changed id rewinds the
                    // product sync timestamp, as Remember does.
                    if (payload.UseBranches && payload.BranchId.HasValue && payload.BranchId.Value != Guid.Empty)
                    {
                        var previous = (settings.GetValue("BranchId", null) ?? string.Empty).Trim();
                        var next = payload.BranchId.Value.ToString("D");
                        settings.Upsert("BranchId", next);
                        settings.Upsert("BranchName", payload.BranchName ?? string.Empty);
                        if (!string.Equals(previous, next, StringComparison.OrdinalIgnoreCase))
                        {
                            settings.Upsert("ProductsLastSyncUtc", "1970-01-01T00:00:00Z");
                        }
                    }

                    // BranchId is returned in hyphenated D form whenever the payload carries one,
                    // even when UseBranches is false.
                    return new DeviceScopeResult
                    {
                        Ok = true,
                        UseBranches = payload.UseBranches,
                        FirmaName = payload.FirmaName,
                        BranchId = payload.BranchId.HasValue ? payload.BranchId.Value.ToString("D") : string.Empty,
                        BranchName = payload.BranchName
                    };
                }
            }
        }

        /// <summary>
        /// Selling is allowed unless UseBranches is the text true (in any case) and no BranchId is
        /// stored; only in that case is the message set.
        /// </summary>
        public static bool CanSell(out string message)
        {
            message = null;
            var settings = new AppSettingsService();
            if (!string.Equals(settings.GetValue("UseBranches", null), "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if ((settings.GetValue("BranchId", null) ?? string.Empty).Trim().Length == 0)
            {
                message = MissingBranchMessage;
                return false;
            }
            return true;
        }

        public static string CurrentBranchId()
        {
            return (new AppSettingsService().GetValue("BranchId", null) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Settings that are empty are left out of the line. For example, a blank cashier, firm F
        /// and no branch give "Kasiyer: —    Firma: F".
        /// </summary>
        public static string HeaderText(string cashierName)
        {
            var settings = new AppSettingsService();
            var cashier = string.IsNullOrWhiteSpace(cashierName) ? "—" : cashierName.Trim();
            var firma = (settings.GetValue("FirmaDisplayName", null) ?? string.Empty).Trim();
            var branch = (settings.GetValue("BranchName", null) ?? string.Empty).Trim();
            var line = "Kasiyer: " + cashier;
            if (firma.Length > 0)
            {
                line += "    Firma: " + firma;
            }
            if (branch.Length > 0)
            {
                line += "    Şube: " + branch;
            }
            return line;
        }
    }

    public sealed class DeviceScopeResult
    {
        public bool Ok { get; set; }
        public bool UseBranches { get; set; }
        public string Message { get; set; }
        public string FirmaName { get; set; }
        public string BranchId { get; set; }
        public string BranchName { get; set; }
    }

    /// <summary>
    /// Member names map to the JSON keys of the scope response. BranchId is nullable, so a missing
    /// or null branch leaves it without a value.
    /// </summary>
    [DataContract]
    internal sealed class DeviceScopePayload
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }
        [DataMember(Name = "useBranches")]
        public bool UseBranches { get; set; }
        [DataMember(Name = "firmaName")]
        public string FirmaName { get; set; }
        [DataMember(Name = "branchId")]
        public Guid? BranchId { get; set; }
        [DataMember(Name = "branchName")]
        public string BranchName { get; set; }
    }
}
