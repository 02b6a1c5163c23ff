/*
 * Pulls personnel and login-user records from the cloud sync API, maps them to local POS operator
 * records and merges them through PosOperatorStore. SyncAllFromCloudDetailedAsync first runs the
 * incremental personnel-changes pull, then fetches the full login-user list. It collects counts
 * and any error into a PosPersonnelSyncResult and, once both steps have run, raises
 * PosLoginUsersChanged. The personnel pull is driven by a cursor stored in settings under
 * PersonnelLastSyncUtc, which is advanced through SyncCursor.FromMax from each non-empty batch's
 * UpdatedAt values. Both pulls overwrite each operator's permissions with the cloud codes, and
 * diagnostics go to log files under the local application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Cloud personel kartlarini (tenant_personel) POS operator kayitlarina esler.
    /// PIN'ler cloud'dan inmez; yalniz PosPinHash ile dogrulama.
    /// UserCode = EmployeeCode.
    /// </summary>
    public sealed class PosPersonnelSyncService
    {
        /// <summary>
        /// Used when no cursor is stored, so the first request, or the first one after
        /// ResetSyncCursor, asks for every change since the Unix epoch.
        /// </summary>
        private const string FullSyncSinceIso = "1970-01-01T00:00:00Z";

        private readonly AppSettingsService _settings;

        /// <summary>
        /// A null argument gets a fresh AppSettingsService. The one instance serves the cursor, the
        /// UseBranches flag and the cloud URL and auth lookups.
        /// </summary>
        public PosPersonnelSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        public bool CanSync => PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings);

        /// <summary>
        /// Clearing the value makes the next SyncFromCloudAsync fall back to FullSyncSinceIso and
        /// fetch all personnel again.
        /// </summary>
        public void ResetSyncCursor()
        {
            _settings.Upsert("PersonnelLastSyncUtc", string.Empty);
        }

        /// <summary>
        /// Returns the store's merge count, or 0 without any request when cloud settings are
        /// incomplete. HTTP failures and unreadable bodies throw InvalidOperationException instead
        /// of returning a count, and in those cases the cursor is not advanced.
        /// </summary>
        public async Task<int> SyncFromCloudAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!CanSync)
            {
                return 0;
            }

            string baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            // A blank configured base URL falls back to a fixed default host.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://api.possync.example";
            }

            string apiKey = CloudApiSettings.GetApiKey(_settings);
            string tenantId = CloudApiSettings.GetTenantId(_settings);
            string firmaId = CloudApiSettings.GetFirmaId(_settings);
            string since = _settings.GetValue("PersonnelLastSyncUtc", null);
            if (string.IsNullOrWhiteSpace(since))
            {
                since = FullSyncSinceIso;
            }

            // The cursor is escaped because ISO timestamps contain ':' and '+'. A trailing slash
            // on the base URL is trimmed first to avoid a double slash in the path.
            string url = baseUrl.TrimEnd('/') + "/api/pos-sync/personnel/changes?since=" + Uri.EscapeDataString(since);
            using (HttpClient client = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(60)))
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (HttpResponseMessage res = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check so error responses can also be
                    // handed to the revocation handler and logged by length.
                    string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    try
                    {
                        AppendPersonnelDebugLog("API Response (len=" + (body?.Length ?? 0).ToString() + ")");
                    }
                    catch
                    {
                    }
                    if (!res.IsSuccessStatusCode)
                    {
                        // When the reset service reports a revoked connection, a specific
                        // authorization message is thrown; otherwise a generic HTTP failure is
                        // thrown.
                        if (CloudConnectionResetService.TryResetRevokedCloudConnection(
                            _settings, (int)res.StatusCode, body, url))
                        {
                            throw new InvalidOperationException(
                                "Bulut yetkilendirmesi başarısız (HTTP " + ((int)res.StatusCode).ToString() +
                                "). Firma bağlantı bilgileri korundu; internet/API erişimini kontrol edip tekrar deneyin.");
                        }

                        throw new InvalidOperationException(
                            "Personel verileri alınamadı: HTTP " + ((int)res.StatusCode).ToString());
                    }

                    PersonnelChangesResponse payload;
                    if (!CloudApiJson.TryDeserialize(body, out payload) || payload == null)
                    {
                        throw new InvalidOperationException("Personel yanıtı okunamadı.");
                    }

                    // A missing data array is treated as an empty batch. It is passed to the merge
                    // as an empty list, and the UseBranches and cursor updates below are skipped.
                    var rows = payload.Data ?? new List<PosSyncPersonnelChangeDto>();
                    List<PosOperatorRecord> ops;
                    try
                    {
                        // Logs names and whether a PIN hash is present ("SET" or "NULL") without
                        // writing the hash itself. Any exception in this block is swallowed so
                        // logging cannot stop the sync.
                        AppendPersonnelDebugLog(string.Format(
                            "SyncFromCloud => HTTP {0}, Records: {1}, Names: [{2}]",
                            (int)res.StatusCode,
                            rows.Count,
                            string.Join(", ", rows.Select(r => r.FullName ?? r.DisplayName))));
                        foreach (PosSyncPersonnelChangeDto r in rows)
                        {
                            string hashPreview = string.IsNullOrWhiteSpace(r.PosPinHash)
                                ? "NULL"
                                : "SET";
                            AppendPersonnelDebugLog(
                                "  ApiRow => Name=" + (r.FullName ?? r.DisplayName) +
                                ", CloudPersonelId=" + r.CloudPersonelId +
                                ", " + string.Format(
                                    "AllowDesktopLogin={0}, PosPinHash={1}, Login={2}",
                                    r.AllowDesktopLogin,
                                    hashPreview,
                                    r.Login ?? "(null)"));
                        }
                    }
                    catch
                    {
                    }

                    // Mapping sits outside the logging try blocks, so an exception from it
                    // propagates to the caller.
                    ops = MapToOperators(rows);
                    try
                    {
                        foreach (PosOperatorRecord o in ops)
                        {
                            AppendPersonnelDebugLog(string.Format(
                                "  MappedOp => Name={0}, AllowDesktopLogin={1}, ",
                                o.DisplayName,
                                o.AllowDesktopLogin) +
                                "PinHash=" + (string.IsNullOrWhiteSpace(o.PinHash)
                                    ? "NULL"
                                    : "SET(len=" + o.PinHash.Length.ToString() + ")") +
                                ", CloudPersonelId=" + o.CloudPersonelId);
                        }
                    }
                    catch
                    {
                    }

                    // The operators go to the store together with the tenant and firm ids from
                    // settings; the store's return value becomes this method's result.
                    int merged = PosOperatorStore.MergeCloudPersonnel(ops, tenantId, firmaId);
                    // UseBranches becomes true if any row in the batch carries the flag and false
                    // otherwise. An empty batch keeps the previous setting.
                    if (rows.Count > 0)
                    {
                        _settings.Upsert(
                            "UseBranches",
                            rows.Any(x => x != null && x.UseBranches) ? "true" : "false");
                    }

                    PosOperatorStore.LogCloudPinHashSnapshot("AfterMerge");

                    // The cursor moves only after the merge has returned and only for a non-empty
                    // batch. A blank value from FromMax leaves the stored cursor as it was.
                    if (rows.Count > 0)
                    {
                        string next = SyncCursor.FromMax(rows.Select(r => r.UpdatedAt));
                        if (!string.IsNullOrWhiteSpace(next))
                        {
                            _settings.Upsert("PersonnelLastSyncUtc", next);
                        }
                    }

                    return merged;
                }
            }
        }

        /// <summary>
        /// Always fetches the full list with no cursor. Unlike SyncFromCloudAsync, missing
        /// settings, HTTP errors and unreadable bodies are reported through result.Error instead of
        /// being thrown.
        /// </summary>
        public async Task<PosPersonnelSyncResult> SyncLoginUsersFromCloudDetailedAsync(
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = new PosPersonnelSyncResult();
            if (!CanSync)
            {
                result.Error = "Bulut API ayarları eksik.";
                return result;
            }

            string baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://api.possync.example";
            }

            string apiKey = CloudApiSettings.GetApiKey(_settings);
            string tenantId = CloudApiSettings.GetTenantId(_settings);
            string firmaId = CloudApiSettings.GetFirmaId(_settings);
            string url = baseUrl.TrimEnd('/') + "/api/pos-sync/login-users";
            using (HttpClient client = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(60)))
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (HttpResponseMessage res = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AppendPersonnelDebugLog(string.Format(
                        "LoginUsers API Response HTTP {0} (len={1})",
                        (int)res.StatusCode,
                        body?.Length ?? 0));

                    if (!res.IsSuccessStatusCode)
                    {
                        bool revoked = CloudConnectionResetService.TryResetRevokedCloudConnection(
                            _settings, (int)res.StatusCode, body, url);
                        // Both messages contain "HTTP <code>". SyncAllFromCloudDetailedAsync
                        // searches for this to treat a 404 as non-fatal.
                        result.Error = revoked
                            ? "Bulut yetkilendirmesi başarısız (HTTP " + ((int)res.StatusCode).ToString() +
                            "). Firma bağlantı bilgileri korundu."
                            : "Login kullanıcıları alınamadı: HTTP " + ((int)res.StatusCode).ToString();
                        return result;
                    }

                    LoginUsersResponse payload;
                    if (!CloudApiJson.TryDeserialize(body, out payload) || payload == null)
                    {
                        result.Error = "Login kullanıcı yanıtı okunamadı.";
                        return result;
                    }

                    var rows = payload.Data ?? new List<PosSyncLoginUserDto>();
                    result.LoginUsersFetched = rows.Count;
                    AppendPersonnelDebugLog(string.Format(
                        "SyncLoginUsers => Records: {0}, Names: [{1}]",
                        rows.Count,
                        string.Join(", ", rows.Select(r => r.AdSoyad))));

                    // The merge returns a triple, read in order as the added, updated and
                    // deactivated counts.
                    List<PosOperatorRecord> ops = MapLoginUsersToOperators(rows);
                    var merge = PosOperatorStore.MergeCloudLoginUsersDetailed(ops, tenantId, firmaId);
                    result.LoginUsersAdded = merge.Item1;
                    result.LoginUsersUpdated = merge.Item2;
                    result.LoginUsersDeactivated = merge.Item3;
                    return result;
                }
            }
        }

        /// <summary>Geriye donuk uyum: sadece login listesinden eklenen + guncellenen sayisi.</summary>
        public async Task<int> SyncLoginUsersFromCloudAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Maps the detailed result back onto the integer contract. An error becomes an
            // InvalidOperationException, and success returns added plus updated, leaving
            // deactivations out.
            PosPersonnelSyncResult r = await SyncLoginUsersFromCloudDetailedAsync(cancellationToken).ConfigureAwait(false);
            if (!r.Success)
            {
                throw new InvalidOperationException(r.Error);
            }

            return r.LoginUsersAdded + r.LoginUsersUpdated;
        }

        /// <summary>
        /// Personnel changes are pulled first. If that step throws, the method returns at once with
        /// the error and never fetches login users or raises the change event.
        /// </summary>
        public async Task<PosPersonnelSyncResult> SyncAllFromCloudDetailedAsync(
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = new PosPersonnelSyncResult();

            // 1) Personel değişiklikleri (branş bağı için)
            try
            {
                int merged = await SyncFromCloudAsync(cancellationToken).ConfigureAwait(false);
                result.PersonnelMerged = merged;
            }
            catch (Exception ex)
            {
                result.Error = "Personel sync: " + ex.Message;
                AppendPersonnelDebugLog("SyncFromCloud FAIL: " + ex.Message);
                return result;
            }

            // 2) Asıl login listesi (tenant_personel_user aktif kayıtlar)
            try
            {
                var r = await SyncLoginUsersFromCloudDetailedAsync(cancellationToken).ConfigureAwait(false);
                result.LoginUsersFetched = r.LoginUsersFetched;
                result.LoginUsersAdded = r.LoginUsersAdded;
                result.LoginUsersUpdated = r.LoginUsersUpdated;
                result.LoginUsersDeactivated = r.LoginUsersDeactivated;
                // A failed login-user pull keeps whatever counts it set and records its error. The
                // exception is a message containing "HTTP 404", which is only logged, so the
                // overall result still reports success.
                if (!r.Success)
                {
                    AppendPersonnelDebugLog("SyncLoginUsersFromCloud SKIP: " + r.Error);
                    // 404 (login-users henüz yayında değil) kritik değil; personel senkronu yine de başarılı
                    if (r.Error != null && r.Error.IndexOf("HTTP 404", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        result.Error = r.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the login-user pull, including network errors and cancellation,
                // are logged and swallowed, leaving Error unset.
                AppendPersonnelDebugLog("SyncLoginUsersFromCloud SKIP: " + ex.Message);
            }

            AppendPersonnelDebugLog(string.Format(
                "SyncAllFromCloud => personnel={0}, loginFetched={1}, ",
                result.PersonnelMerged,
                result.LoginUsersFetched) +
                string.Format(
                    "added={0}, updated={1}, deactivated={2}",
                    result.LoginUsersAdded,
                    result.LoginUsersUpdated,
                    result.LoginUsersDeactivated));

            // Raised once both steps have run, whether or not the login-user step failed. Only an
            // early return after a personnel failure skips it.
            PosLoginUsersChanged.Raise();
            return result;
        }

        /// <summary>PersonnelMerged + login eklenen + login güncellenen.</summary>
        public async Task<int> SyncAllFromCloudAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            PosPersonnelSyncResult r = await SyncAllFromCloudDetailedAsync(cancellationToken).ConfigureAwait(false);
            // TotalMerged sums personnel merged, login users added and login users updated;
            // deactivations are not counted.
            return r.TotalMerged;
        }

        /// <summary>
        /// Rows without a cloud personnel id are dropped. A row whose display and full names are
        /// both blank is dropped while active and not deleted. When such a row is inactive or
        /// deleted it is kept, and its fallback label is the employee code, or else the cloud id.
        /// </summary>
        private static List<PosOperatorRecord> MapToOperators(IEnumerable<PosSyncPersonnelChangeDto> rows)
        {
            var list = new List<PosOperatorRecord>();
            foreach (PosSyncPersonnelChangeDto row in rows)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.CloudPersonelId))
                {
                    continue;
                }

                string code = !string.IsNullOrWhiteSpace(row.DisplayName)
                    ? row.DisplayName.Trim()
                    : (row.FullName ?? string.Empty).Trim();
                if (code.Length == 0)
                {
                    if (!row.IsDeleted && row.IsActive)
                    {
                        continue;
                    }

                    code = !string.IsNullOrWhiteSpace(row.EmployeeCode)
                        ? row.EmployeeCode.Trim()
                        : row.CloudPersonelId.Trim();
                }

                // When both names are blank, the mapped display name is the login, so the fallback
                // code is used only when the login is blank as well.
                PosOperatorRecord op = MapPersonnelDtoToOperator(row);
                if (string.IsNullOrWhiteSpace(op.DisplayName))
                {
                    op.DisplayName = code;
                }

                ApplyPermissions(op, row.Permissions);
                list.Add(op);
            }

            return list;
        }

        private static PosOperatorRecord MapPersonnelDtoToOperator(PosSyncPersonnelChangeDto row)
        {
            // Display prefers DisplayName, then FullName, then the login, and a blank login in
            // turn takes the display value. With all three blank, both stay empty.
            string login = (row.Login ?? string.Empty).Trim();
            string display = !string.IsNullOrWhiteSpace(row.DisplayName)
                ? row.DisplayName.Trim()
                : (!string.IsNullOrWhiteSpace(row.FullName) ? row.FullName.Trim() : login);
            if (login.Length == 0)
            {
                login = display;
            }

            // A blank PIN hash is stored as null. The hash is copied exactly as received, and no
            // PIN is handled locally.
            string posPinHash = (row.PosPinHash ?? string.Empty).Trim();
            // Both timestamps take the row's UpdatedAt in round-trip ISO 8601 form, blank branch
            // fields become null, and the record is flagged as a cloud user.
            return new PosOperatorRecord
            {
                CloudPersonelId = row.CloudPersonelId.Trim(),
                UserCode = row.EmployeeCode,
                DisplayName = display,
                Login = login,
                IsActive = row.IsActive,
                AllowDesktopLogin = row.AllowDesktopLogin,
                PinHash = posPinHash.Length > 0 ? posPinHash : null,
                IsDeleted = row.IsDeleted,
                IsCloudUser = true,
                LastPersonnelSyncAt = row.UpdatedAt.ToString("o", CultureInfo.InvariantCulture),
                UpdatedAt = row.UpdatedAt.ToString("o", CultureInfo.InvariantCulture),
                BranchId = string.IsNullOrWhiteSpace(row.BranchId) ? null : row.BranchId.Trim(),
                BranchName = string.IsNullOrWhiteSpace(row.BranchName) ? null : row.BranchName.Trim()
            };
        }

        /// <summary>
        /// Rows are skipped when they are null, when the name is blank, when both cloud ids are
        /// missing, or when desktop login is not allowed. Kept rows are forced active, not deleted
        /// and allowed to log in, and they all share one UpdatedAt taken before the loop.
        /// </summary>
        private static List<PosOperatorRecord> MapLoginUsersToOperators(IEnumerable<PosSyncLoginUserDto> rows)
        {
            var list = new List<PosOperatorRecord>();
            string nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            foreach (PosSyncLoginUserDto row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                string ad = (row.AdSoyad ?? string.Empty).Trim();
                if (ad.Length == 0)
                {
                    continue;
                }

                string cloudPid = row.EmployeeId.HasValue
                    ? row.EmployeeId.Value.ToString("D")
                    : null;
                string cloudKid = row.KullaniciId.HasValue
                    ? row.KullaniciId.Value.ToString(CultureInfo.InvariantCulture)
                    : null;
                // A row is kept if at least one of the two cloud ids is present; either one alone
                // fills its matching record field.
                if (cloudPid == null && cloudKid == null)
                {
                    continue;
                }

                // The login name falls back to the full name, and the display name is always set
                // equal to the login name.
                string loginName = (row.KullaniciAdi ?? string.Empty).Trim();
                if (loginName.Length == 0)
                {
                    loginName = ad;
                }

                string display = loginName;
                string posPinHash = (row.PosPinHash ?? string.Empty).Trim();

                if (!row.AllowDesktopLogin)
                {
                    continue;
                }

                var op = new PosOperatorRecord
                {
                    CloudKullaniciId = cloudKid,
                    CloudPersonelId = cloudPid,
                    DisplayName = display,
                    Login = loginName,
                    YetkiGrubuAdi = (row.YetkiGrubuAdi ?? string.Empty).Trim(),
                    Rol = (row.Rol ?? string.Empty).Trim(),
                    AllowDesktopLogin = true,
                    PinHash = posPinHash.Length > 0 ? posPinHash : null,
                    IsCloudUser = true,
                    IsActive = true,
                    IsDeleted = false,
                    UpdatedAt = nowIso
                };

                ApplyPermissions(op, row.Permissions);
                list.Add(op);
            }

            return list;
        }

        /// <summary>
        /// Serializes writers within this process, while FileShare.ReadWrite lets other handles
        /// open the file at the same time.
        /// </summary>
        private static readonly object _personnelLogLock = new object();

        /// <summary>
        /// Each message gets a local-time round-trip timestamp and is written as one UTF-8 append.
        /// An IOException is retried for up to five attempts 50 ms apart; any other failure, and
        /// the fifth IOException, is dropped silently.
        /// </summary>
        private static void AppendPersonnelDebugLog(string message)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                string file = Path.Combine(folder, "personnel_debug.txt");
                // Runs outside the lock; CreateDirectory does nothing when the folder already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                byte[] data = Encoding.UTF8.GetBytes(
                    string.Format("{0:O} | {1}{2}", DateTime.Now, message, Environment.NewLine));

                lock (_personnelLogLock)
                {
                    for (int attempt = 0; attempt < 5; attempt++)
                    {
                        try
                        {
                            using (var fs = new FileStream(
                                file,
                                FileMode.Append,
                                FileAccess.Write,
                                FileShare.ReadWrite))
                            {
                                fs.Write(data, 0, data.Length);
                                fs.Flush();
                                break;
                            }
                        }
                        catch (IOException)
                        {
                            if (attempt == 4)
                            {
                                break;
                            }

                            Thread.Sleep(50);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cloud permission kodlarini operatore yazar (tek otorite).
        /// Eksik koda izin verilmez; yerel override ve varsayilan snapshot kullanilmaz.
        /// </summary>
        private static void ApplyPermissions(PosOperatorRecord op, List<string> permissions)
        {
            // A null list is treated as empty, so the operator ends up with no permissions rather
            // than keeping earlier ones.
            if (permissions == null)
            {
                permissions = new List<string>();
            }

            // The permission set is replaced rather than merged. Blank codes are skipped, and
            // codes differing only in case collapse into one entry because the set ignores case.
            op.Permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in permissions)
            {
                string v = (raw ?? string.Empty).Trim();
                if (v.Length == 0)
                {
                    continue;
                }

                op.Permissions.Add(v);
            }

            // Permission logging failures are swallowed so they cannot stop mapping.
            try
            {
                AppendPermissionSyncLog(op);
            }
            catch
            {
            }
        }

        private static void AppendPermissionSyncLog(PosOperatorRecord op)
        {
            if (op == null)
            {
                return;
            }

            // There is no try/catch of its own here; directory or write exceptions reach
            // ApplyPermissions, which swallows them.
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro", "logs");
            Directory.CreateDirectory(logDir);
            // One line per operator with the permission count and two specific checks,
            // Satis.SatisIptal and Satis.SatisYap.
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:O} | [PermissionSync] PersonelId={1} Group={2} PermCount={3} " +
                "HasSatisIptal={4} HasSatisYap={5}{6}",
                DateTime.Now,
                op.CloudPersonelId ?? "",
                op.YetkiGrubuAdi ?? "",
                op.Permissions != null ? op.Permissions.Count : 0,
                op.Permissions != null && op.Permissions.Contains("Satis.SatisIptal"),
                op.Permissions != null && op.Permissions.Contains("Satis.SatisYap"),
                Environment.NewLine);
            SafeFileLogger.AppendText(Path.Combine(logDir, "permission_debug.txt"), line);
        }

        /// <summary>
        /// Both envelopes read a success flag and a data array. The sync methods never read the
        /// flag and rely only on the HTTP status and the data.
        /// </summary>
        private sealed class PersonnelChangesResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public List<PosSyncPersonnelChangeDto> Data { get; set; }
        }

        private sealed class LoginUsersResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public List<PosSyncLoginUserDto> Data { get; set; }
        }
    }

    /// <summary>Bulut kullanici / personel ciktisi.</summary>
    public sealed class PosPersonnelSyncResult
    {
        public int PersonnelFetched { get; set; }
        public int PersonnelMerged { get; set; }
        public int LoginUsersFetched { get; set; }
        public int LoginUsersAdded { get; set; }
        public int LoginUsersUpdated { get; set; }
        public int LoginUsersDeactivated { get; set; }
        /// <summary>
        /// Any non-empty text makes Success false. SyncAllFromCloudDetailedAsync leaves this empty
        /// when the login-user step failed with a 404.
        /// </summary>
        public string Error { get; set; }

        public bool Success => string.IsNullOrEmpty(Error);

        public int TotalMerged => PersonnelMerged + LoginUsersAdded + LoginUsersUpdated;

        /// <summary>
        /// Builds one operator-facing line, where the deactivated and personnel parts appear only
        /// for counts above zero. For example, 10 fetched, 2 added and 3 updated gives "Kullanıcı
        /// senkronu: 10 alındı, 2 eklendi, 3 güncellendi."
        /// </summary>
        public string ToUserSummary()
        {
            if (!Success)
            {
                return "Kullanıcı senkronu başarısız: " + Error;
            }

            return "Kullanıcı senkronu: " + LoginUsersFetched.ToString() + " alındı, " +
                LoginUsersAdded.ToString() + " eklendi, " +
                LoginUsersUpdated.ToString() + " güncellendi" +
                (LoginUsersDeactivated > 0
                    ? ", " + LoginUsersDeactivated.ToString() + " pasifleştirildi"
                    : "") +
                (PersonnelMerged > 0
                    ? "; personel değişiklik: " + PersonnelMerged.ToString()
                    : "") + ".";
        }
    }

    /// <summary>POS Personel & Kullanici listesi yenilenmeli.</summary>
    public static class PosLoginUsersChanged
    {
        /// <summary>
        /// A static event, so handlers stay attached for the life of the process until they
        /// unsubscribe.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Copies the delegate before the null check so a concurrent unsubscribe cannot null it
        /// between check and call. An exception from a handler is swallowed, and any handlers after
        /// it in the invocation list are then skipped.
        /// </summary>
        public static void Raise()
        {
            try
            {
                Action h = Changed;
                if (h != null)
                {
                    h();
                }
            }
            catch
            {
            }
        }
    }
}
