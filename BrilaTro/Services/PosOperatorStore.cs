/*
 * Stores POS operators in the local SQLite table t_kullanici, with their permission keys in
 * PosOperatorPermissions, and decides who may use the desktop login. MergeCloudPersonnel and
 * MergeCloudLoginUsersDetailed upsert cloud personnel by cloud id inside one transaction, rewrite
 * each operator's permission rows, and delete duplicate rows after commit. GetLoginOperators and
 * GetLoginUserItems read the rows back, filter them by the configured tenant and firm, and
 * collapse duplicates into one entry per label. TryValidate reloads the chosen row through
 * LoadOperatorForLogin and checks the PIN against PinHash for cloud users or against the plain Pin
 * otherwise. Save rebuilds the whole table, and diagnostics go to one lock-guarded log file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;

namespace BrilaTro.Services;

public static class PosOperatorStore
{
    /// <summary>
    /// Shared settings source for the tenant and firm ids, the cloud catalog check, the
    /// PosSyncEnabled flag and the legacy PosOperatorsJson value; it is created once, when the
    /// class is first used.
    /// </summary>
    private static readonly AppSettingsService Settings = new();
    /// <summary>
    /// Serializes appends to the personnel debug file between threads of this process; the file is
    /// still opened with FileShare.ReadWrite, so readers outside the lock can keep it open.
    /// </summary>
    private static readonly object _personnelLogLock = new();

    /// <summary>
    /// Shape of each entry in the older PosOperatorsJson setting; EnsureSeededDefaults maps its
    /// three Can* flags onto Auth* properties and copies its name and PIN onto the new record.
    /// </summary>
    private class LegacyPosOperatorRecord
    {
        public string? DisplayName { get; set; }
        public string? Pin { get; set; }
        public bool CanOpenDefinitions { get; set; }
        public bool CanOpenReports { get; set; }
        public bool CanRemoveLine { get; set; }
    }

    /// <summary>
    /// Each call builds new instances, so a caller that edits the returned records does not affect
    /// later calls; nothing in this method writes them to the database.
    /// </summary>
    private static List<PosOperatorRecord> DefaultOperators()
    {
        // Yerel DB okunamazsa kullanılan varsayılan operatörler.
        return new List<PosOperatorRecord>
        {
            new()
            {
                DisplayName = "Yönetici",
                UserCode = "ADMIN",
                Pin = "123",
                AllowDesktopLogin = true,
                AuthSuperAdmin = true,
                AuthSatisYap = true,
                AuthNakitSatis = true,
                AuthKartliSatis = true,
                AuthKullaniciAyarlari = true,
                AuthRaporGor = true,
                AuthTumRaporlar = true,
                AuthSepetteUrunSil = true,
                AuthSepetSil = true,
            },
            new()
            {
                DisplayName = "Kasiyer 1",
                UserCode = "KAS1",
                Pin = "123",
                AllowDesktopLogin = true,
                AuthSatisYap = true,
                AuthNakitSatis = true,
                AuthKartliSatis = true,
                AuthVeresiyeSatis = true,
                AuthSepetteUrunSil = true,
                AuthRaporGor = true,
            },
            new()
            {
                DisplayName = "Kasiyer 2",
                UserCode = "KAS2",
                Pin = "123",
                AllowDesktopLogin = true,
                AuthSatisYap = true,
                AuthNakitSatis = true,
                AuthKartliSatis = true,
                AuthSepetteUrunSil = true,
                AuthRaporGor = true,
            },
        };
    }

    /// <summary>
    /// Reads every t_kullanici row and fills each record's Permissions from PosOperatorPermissions
    /// by matching OperatorId to Id. The two reads fail differently: if only the permissions query
    /// fails, the rows come back with no added keys, but if the connection or the main query fails,
    /// the in-memory list from DefaultOperators is returned instead.
    /// </summary>
    public static List<PosOperatorRecord> Load()
    {
        try
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            var rows = cn
                .Query<PosOperatorRecord>("SELECT * FROM t_kullanici")
                .ToList();

            try
            {
                // Rows are dynamic; the casts inside the grouping fix OperatorId as int and
                // PermissionKey as string, and a failed cast there ends in the empty catch before
                // any row has received a key.
                var perms = cn.Query("SELECT OperatorId, PermissionKey FROM PosOperatorPermissions").ToList();
                // Example: permission rows (5, A), (5, B) and (7, C) become the map 5 to [A, B]
                // and 7 to [C]; operators whose Id has no entry keep their Permissions set
                // untouched.
                var permMap = perms
                    .GroupBy(x => (int)x.OperatorId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => (string)x.PermissionKey).ToList()
                    );

                foreach (var row in rows)
                {
                    if (permMap.TryGetValue(row.Id, out var myPerms))
                    {
                        foreach (var p in myPerms)
                        {
                            // Keys are trimmed and blank ones skipped, so a stored ' X ' is added
                            // as 'X', and a null or empty key adds nothing.
                            var pKey = (p ?? string.Empty).Trim();
                            if (!string.IsNullOrEmpty(pKey))
                            {
                                row.Permissions.Add(pKey);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return rows;
        }
        catch
        {
            return DefaultOperators();
        }
    }

    /// <summary>
    /// Login ekranında gösterilecek bulut personelleri (t_kullanici).
    /// Bulut katalog ayarı yoksa liste boştur.
    /// </summary>
    public static List<PosOperatorRecord> GetLoginOperators()
    {
        // Unset ids become empty strings, and MatchesTenantFirma lets an empty configured id match
        // any row, so without ids every cloud row passes the tenant and firm filter.
        var tenantId = (CloudApiSettings.GetTenantId(Settings) ?? string.Empty).Trim();
        var firmaId = (CloudApiSettings.GetFirmaId(Settings) ?? string.Empty).Trim();

        var all = Load();
        // linked feeds only the debug log counts; the list that is returned comes from fromDb or
        // from the later fallback over all.
        var linked = all
            .Where(x => IsCloudLoginRow(x) && MatchesTenantFirma(x, tenantId, firmaId))
            .ToList();

        // Deduplication runs before the AllowDesktopLogin filter. Because the dedupe ranks
        // desktop-enabled rows first within each label, a label keeps a desktop-enabled row
        // whenever at least one of its rows has that flag.
        var fromDb = DeduplicateLoginListOperators(QueryLoginListOperators(tenantId, firmaId))
            .Where(x => x.AllowDesktopLogin)
            .ToList();

        // Computed before the log block so the log line can report it; the decision that uses it
        // comes after logging.
        var cloudConfigured = PosBootstrapGuard.HasMinimumCloudCatalogSettings(Settings);

        // The log block has its own catch, so an exception while building the messages cannot
        // change which list is returned.
        try
        {
            AppendPersonnelDebugLog(
                $"GetLoginOperators => TotalUsers: {all.Count}, CloudLinked: {linked.Count}, " +
                $"LoginList: {fromDb.Count}, Names: [{string.Join(", ", fromDb.Select(x => x.DisplayName))}], " +
                $"CloudConfigured: {cloudConfigured}, UsingSeedFallback: {!cloudConfigured && fromDb.Count == 0 && !linked.Any()}");
            // Writes one line per candidate row; only the presence of a PIN hash is logged, not
            // its value.
            foreach (var row in fromDb)
            {
                AppendPersonnelDebugLog(
                    $"  LoginListRow => Id={row.Id}, DisplayName={row.DisplayName}, CloudKullaniciId={row.CloudKullaniciId}, " +
                    $"CloudPersonelId={row.CloudPersonelId}, YetkiGrubu={row.YetkiGrubuAdi}, " +
                    $"AllowDesktopLogin={row.AllowDesktopLogin}, HasPinHash={!string.IsNullOrWhiteSpace(row.PinHash)}");
            }
        }
        catch
        {
        }

        // Without the minimum cloud catalog settings the login list is empty even when local rows
        // exist; DefaultOperators is not offered here.
        if (!cloudConfigured)
        {
            AppendPersonnelDebugLog("GetLoginOperators => cloud ayarı yok; giriş listesi boş.");
            return new List<PosOperatorRecord>();
        }

        // Tests all rows for cloud linkage regardless of tenant or firm; the fallback below
        // applies the tenant and firm rule again.
        var allHasCloud = all.Any(IsCloudLoginRow);

        // Öncelik: local DB'deki normalize login listesi (cloud personnel dedupe + permissions)
        if (fromDb.Count > 0)
        {
            // The SQL-based list wins whenever it has at least one desktop-enabled row, and the
            // in-memory fallback is then skipped.
            return fromDb;
        }

        // Reached when the SQL path produced no desktop-enabled rows. The rows from Load are
        // filtered with the same cloud, active, not-deleted, desktop and tenant/firm conditions
        // and sorted by DisplayName, but unlike fromDb they are not deduplicated.
        if (allHasCloud)
        {
            var fallback = all
                .Where(x => IsCloudLoginRow(x)
                            && x.AllowDesktopLogin
                            && x.IsActive
                            && !x.IsDeleted
                            && MatchesTenantFirma(x, tenantId, firmaId))
                .OrderBy(x => x.DisplayName)
                .ToList();
            return fallback;
        }

        AppendPersonnelDebugLog("GetLoginOperators => bulut ayarı var ama personel yok.");

        // Cloud settings exist but no cloud-linked rows do, so the login screen gets an empty
        // list.
        return new List<PosOperatorRecord>();
    }

    /// <summary>
    /// Desktop login ekranında kullanıcı listesi.
    /// Kaynak: t_kullanici bulut personelleri.
    /// Dedupe: AD_SOYAD / Login.
    /// </summary>
    public static List<PosLoginUserItem> GetLoginUserItems()
    {
        var login = GetLoginOperators();

        // Each operator is labelled by its trimmed Login, or by DisplayName when Login is blank,
        // and unlabelled operators are dropped. Labels are grouped ignoring case, and each group
        // keeps the item with a non-blank YetkiGrubuAdi, then the one with the highest local Id.
        // Example: 'kasa1' with Id 4 and no YetkiGrubuAdi, and 'KASA1' with Id 2 and YetkiGrubuAdi
        // 'Mudur', leave Id 2, because YetkiGrubuAdi outranks the Id. The result is sorted by
        // label, ignoring case.
        var items = login
            .Select(op =>
            {
                var lg = (op.Login ?? string.Empty).Trim();
                var dn = (op.DisplayName ?? string.Empty).Trim();
                var adSoyad = lg.Length > 0 ? lg : dn;

                // Only ids and display fields are carried; the PIN and permissions are reloaded
                // later through LoadOperatorForLogin using these ids.
                return new PosLoginUserItem
                {
                    LocalOperatorId = op.Id,
                    AdSoyad = adSoyad,
                    YetkiGrubuAdi = (op.YetkiGrubuAdi ?? string.Empty).Trim(),
                    CloudPersonelId = op.CloudPersonelId,
                    CloudKullaniciId = op.CloudKullaniciId,
                };
            })
            .Where(x => x.AdSoyad.Length > 0)
            .GroupBy(x => x.AdSoyad.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g
                .OrderByDescending(x => !string.IsNullOrWhiteSpace(x.YetkiGrubuAdi))
                .ThenByDescending(x => x.LocalOperatorId)
                .First())
            .OrderBy(x => x.AdSoyad, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return items;
    }

    /// <summary>
    /// A row counts as cloud-linked only when IsCloudUser is set and at least one of the two cloud
    /// ids is non-blank; the flag alone or an id alone is not enough. A null row returns false.
    /// </summary>
    private static bool IsCloudLoginRow(PosOperatorRecord x) =>
        x != null
        && x.IsCloudUser
        && (!string.IsNullOrWhiteSpace(x.CloudPersonelId) || !string.IsNullOrWhiteSpace(x.CloudKullaniciId));

    /// <summary>Sistemde en az bir cloud personeli local DB'de var mı?</summary>
    public static bool HasCloudLinkedPersonnel()
    {
        var tenantId = (CloudApiSettings.GetTenantId(Settings) ?? string.Empty).Trim();
        var firmaId = (CloudApiSettings.GetFirmaId(Settings) ?? string.Empty).Trim();
        // Uses the same tenant and firm rule as the login list, so rows whose stored TenantId or
        // FirmaId is blank also count.
        return Load().Any(x => IsCloudLoginRow(x) && MatchesTenantFirma(x, tenantId, firmaId));
    }

    /// <summary>Bulut PIN/personel senkronu anlamlı (ayar + etkin senkron).</summary>
    public static bool IsCloudLoginConfigured()
    {
        // Requires both the catalog settings and the PosSyncEnabled flag, which is read as false
        // when absent; GetLoginOperators checks only the catalog settings.
        return PosBootstrapGuard.HasMinimumCloudCatalogSettings(Settings)
               && Settings.GetBool("PosSyncEnabled", false);
    }

    private static List<PosOperatorRecord> QueryLoginListOperators(string tenantId, string firmaId)
    {
        try
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            // The filter mirrors IsCloudLoginRow, plus active and not deleted. IFNULL treats a
            // NULL IsDeleted as not deleted and a NULL IsCloudUser as not cloud, while IsActive
            // must equal 1, so a NULL IsActive excludes the row. Tenant and firm are not filtered
            // in SQL, because MatchesTenantFirma lets blank values through and a plain equality
            // test would not.
            var sql = """
SELECT Id, DisplayName, Login, CloudPersonelId, CloudKullaniciId, YetkiGrubuAdi, Rol,
       IsCloudUser, AllowDesktopLogin, IsActive, PinHash, TenantId, FirmaId
FROM t_kullanici
WHERE IsActive = 1
  AND IFNULL(IsDeleted, 0) = 0
  AND IFNULL(IsCloudUser, 0) = 1
  AND (
    (CloudKullaniciId IS NOT NULL AND length(trim(CloudKullaniciId)) > 0)
    OR (CloudPersonelId IS NOT NULL AND length(trim(CloudPersonelId)) > 0)
  )
ORDER BY DisplayName, Id
""";

            // Only the listed columns are read, so properties such as UpdatedAt,
            // LastPersonnelSyncAt, IsDeleted and Permissions are not filled from this query.
            var rows = cn.Query<PosOperatorRecord>(sql).ToList();
            AppendPersonnelDebugLog($"LoginListSql => Count: {rows.Count}");
            return rows
                .Where(x => MatchesTenantFirma(x, tenantId, firmaId))
                .ToList();
        }
        catch (Exception ex)
        {
            try
            {
                AppendPersonnelDebugLog("LoginListSql ERROR: " + ex.Message);
            }
            catch
            {
            }
            // On a query failure the same conditions are applied in memory to Load's rows, which
            // carry permissions because Load attaches them.
            return Load()
                .Where(x => IsCloudLoginRow(x)
                            && MatchesTenantFirma(x, tenantId, firmaId)
                            && x.IsActive
                            && !x.IsDeleted)
                .ToList();
        }
    }

    /// <summary>
    /// Lists of zero or one entry come back as given, and null becomes an empty list. Within a
    /// group the timestamp step compares UpdatedAt or LastPersonnelSyncAt as strings, which orders
    /// by time for the round-trip 'o' strings the merge methods write. The survivors are sorted by
    /// DisplayName with the default comparer.
    /// </summary>
    private static List<PosOperatorRecord> DeduplicateLoginListOperators(List<PosOperatorRecord> list)
    {
        if (list == null || list.Count <= 1)
            return list ?? new List<PosOperatorRecord>();

        // Aynı login (örn. ADMIN) birden fazla satırda kalırsa yalnızca bir karta düşür.
        // Kazanan: AllowDesktopLogin → PIN hash → yetki grubu → sync zamanı → Id.
        return list
            .GroupBy(x =>
            {
                // The group key prefers the trimmed Login, else DisplayName, uppercased with the
                // invariant culture, so 'admin' and ' ADMIN ' share the key login:ADMIN. Only rows
                // with neither name fall back to CloudPersonelId, then CloudKullaniciId, then the
                // local Id.
                var lg = (x.Login ?? string.Empty).Trim();
                if (lg.Length == 0)
                    lg = (x.DisplayName ?? string.Empty).Trim();
                if (lg.Length > 0)
                    return "login:" + lg.ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(x.CloudPersonelId))
                    return "cid:" + x.CloudPersonelId.Trim().ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(x.CloudKullaniciId))
                    return "kid:" + x.CloudKullaniciId.Trim().ToUpperInvariant();
                return "id:" + x.Id;
            })
            .Select(g => g
                .OrderByDescending(x => x.AllowDesktopLogin ? 1 : 0)
                .ThenByDescending(x => string.IsNullOrWhiteSpace(x.PinHash) ? 0 : 1)
                .ThenByDescending(x => string.IsNullOrWhiteSpace(x.YetkiGrubuAdi) ? 0 : 1)
                .ThenByDescending(x => x.UpdatedAt ?? x.LastPersonnelSyncAt ?? string.Empty)
                .ThenByDescending(x => x.Id)
                .First())
            .OrderBy(x => x.DisplayName)
            .ToList();
    }

    /// <summary>
    /// A mismatch is reported only when both the configured id and the stored id are non-blank; a
    /// blank on either side passes. The comparison trims and ignores case. Example: configured firm
    /// F1 passes a stored null and a stored ' f1 ' but rejects F2. The tenant is then checked the
    /// same way, and failing either check rejects the row.
    /// </summary>
    private static bool MatchesTenantFirma(PosOperatorRecord op, string tenantId, string firmaId)
    {
        if (op == null)
            return false;

        if (!string.IsNullOrWhiteSpace(firmaId)
            && !string.IsNullOrWhiteSpace(op.FirmaId)
            && !string.Equals(op.FirmaId.Trim(), firmaId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(tenantId)
            && !string.IsNullOrWhiteSpace(op.TenantId)
            && !string.Equals(op.TenantId.Trim(), tenantId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>Login dropdown metni: Login, yoksa DisplayName.</summary>
    public static string GetLoginDisplayLabel(PosOperatorRecord op)
    {
        // A null record gives an empty label. This is the same Login-then-DisplayName rule that
        // GetLoginUserItems uses, which lets ResolveLoginOperator match a chosen label back to an
        // operator.
        if (op == null)
            return string.Empty;
        var lg = (op.Login ?? string.Empty).Trim();
        if (lg.Length > 0)
            return lg;
        return (op.DisplayName ?? string.Empty).Trim();
    }

    /// <summary>
    /// Aynı CloudPersonelId birden fazla satırda kalırsa tek kayıt tut.
    /// </summary>
    private static List<PosOperatorRecord> DeduplicateByCloudPersonelId(List<PosOperatorRecord> list)
    {
        if (list == null || list.Count <= 1)
            return list ?? new List<PosOperatorRecord>();

        // The key trims and uppercases CloudPersonelId, so every entry needs a non-null
        // CloudPersonelId. Within a group the winner has a PIN hash, then the later timestamp
        // string, then the higher Id.
        return list
            .GroupBy(x => x.CloudPersonelId.Trim().ToUpperInvariant())
            .Select(g => g
                .OrderByDescending(x => string.IsNullOrWhiteSpace(x.PinHash) ? 0 : 1)
                .ThenByDescending(x => x.UpdatedAt ?? x.LastPersonnelSyncAt ?? string.Empty)
                .ThenByDescending(x => x.Id)
                .First())
            .OrderBy(x => x.DisplayName)
            .ToList();
    }

    private static List<PosOperatorRecord> DeduplicateOperatorsForLogin(List<PosOperatorRecord> list)
    {
        // Returns exactly what DeduplicateByCloudPersonelId returns for the same list.
        return DeduplicateByCloudPersonelId(list);
    }

    /// <summary>
    /// CloudPersonelId (yoksa Id) bazında tekilleştirir;
    /// kazanan PIN hash, senkron zamanı ve Id'ye göre seçilir.
    /// </summary>
    private static List<PosOperatorRecord> DeduplicateOperators(List<PosOperatorRecord> list)
    {
        if (list == null || list.Count <= 1)
            return list ?? new List<PosOperatorRecord>();

        // Entries without CloudPersonelId are keyed by their Id instead. In MergeCloudPersonnel,
        // several incoming records without that id can share one Id group, but the loop there
        // skips them anyway. Example: ' p1 ' and 'P1' share the key cid:P1, and the one with a PIN
        // hash wins.
        return list
            .GroupBy(x => !string.IsNullOrWhiteSpace(x.CloudPersonelId)
                ? "cid:" + x.CloudPersonelId.Trim().ToUpperInvariant()
                : "id:" + x.Id)
            .Select(g => g
                .OrderByDescending(x => string.IsNullOrWhiteSpace(x.PinHash) ? 0 : 1)
                .ThenByDescending(x => x.UpdatedAt ?? x.LastPersonnelSyncAt ?? string.Empty)
                .ThenByDescending(x => x.Id)
                .First())
            .OrderBy(x => x.DisplayName)
            .ToList();
    }

    /// <summary>
    /// Upserts cloud personnel matched by CloudPersonelId and returns how many rows it wrote.
    /// Inactive or deleted entries only change status on an existing row and are not inserted. All
    /// writes share one transaction, which is rolled back and the exception rethrown on failure.
    /// After commit, DesktopPosPermissions.InvalidateCartQtyCache is called, duplicate rows are
    /// deleted and the resulting cloud rows are logged. A null or empty list returns 0 without
    /// opening the database.
    /// </summary>
    public static int MergeCloudPersonnel(IReadOnlyList<PosOperatorRecord> cloudOps, string tenantId, string firmaId)
    {
        if (cloudOps == null || cloudOps.Count == 0)
            return 0;

        var merged = 0;
        // UTC round-trip text, used as UpdatedAt for records that carry neither UpdatedAt nor
        // LastPersonnelSyncAt.
        var mergedAt = DateTime.UtcNow.ToString("o");

        using var cn = LocalDbContext.CreateOpenConnection();
        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var op in DeduplicateOperators(cloudOps.ToList()))
            {
                // Records without CloudPersonelId cannot be matched here, so they are skipped and
                // not counted.
                if (op == null || string.IsNullOrWhiteSpace(op.CloudPersonelId)) continue;

                var pid = op.CloudPersonelId.Trim();

                // Looks up the trimmed id; LIMIT 1 picks one row when duplicates exist, and
                // CleanupDuplicateCloudUsers later keeps only the highest Id per id.
                var existingId = cn.ExecuteScalar<int?>(
                    "SELECT Id FROM t_kullanici WHERE CloudPersonelId = @CloudPersonelId LIMIT 1",
                    new { CloudPersonelId = pid },
                    tx);

                // These assignments change the caller's record objects, since the deduplicated
                // list holds the same references; the tenant and firm arguments replace whatever
                // the record carried.
                op.IsCloudUser      = true;
                op.TenantId         = tenantId;
                op.FirmaId          = firmaId;
                // Keeps the record's own UpdatedAt, else its sync time, else the merge time.
                op.UpdatedAt        = op.UpdatedAt ?? op.LastPersonnelSyncAt ?? mergedAt;

                // Deleted or inactive personnel only update the status flags and UpdatedAt on an
                // existing row, leaving name, PIN hash and permissions as they were. With no local
                // row, nothing is inserted and nothing is counted.
                if (op.IsDeleted || !op.IsActive)
                {
                    if (existingId.HasValue)
                    {
                        cn.Execute(
                            "UPDATE t_kullanici SET IsActive=@IsActive, IsDeleted=@IsDeleted, AllowDesktopLogin=@AllowDesktopLogin, UpdatedAt=@UpdatedAt WHERE Id=@Id",
                            new
                            {
                                Id = existingId.Value,
                                IsActive = op.IsActive ? 1 : 0,
                                IsDeleted = op.IsDeleted ? 1 : 0,
                                AllowDesktopLogin = op.AllowDesktopLogin ? 1 : 0,
                                UpdatedAt = op.UpdatedAt
                            },
                            tx);
                        merged++;
                    }

                    continue;
                }

                if (existingId.HasValue)
                {
                    // BuildCloudSqlParams sends blank strings as NULL, so the COALESCE calls keep
                    // the stored CloudKullaniciId, YetkiGrubuAdi and Rol when the cloud sends them
                    // blank. DisplayName, Login, UserCode, PinHash and the branch columns are
                    // overwritten even when blank. The Pin column is not changed.
                    cn.Execute(
                        """
                                    UPDATE t_kullanici SET
                                    DisplayName=@DisplayName, Login=@Login, UserCode=@UserCode, PinHash=@PinHash,
                                    CloudKullaniciId=COALESCE(@CloudKullaniciId, CloudKullaniciId), 
                                    YetkiGrubuAdi=COALESCE(@YetkiGrubuAdi, YetkiGrubuAdi), 
                                    Rol=COALESCE(@Rol, Rol),
                                    IsActive=@IsActive, IsDeleted=@IsDeleted, AllowDesktopLogin=@AllowDesktopLogin,
                                    TenantId=@TenantId, FirmaId=@FirmaId, IsCloudUser=1,
                                    LastPersonnelSyncAt=@LastPersonnelSyncAt, UpdatedAt=@UpdatedAt,
                                    BranchId=@BranchId, BranchName=@BranchName
                                  WHERE Id=@Id
                                  """,
                        BuildCloudSqlParams(op, existingId.Value),
                        tx);
                    // Permissions are replaced as a whole: the old keys are deleted and each key
                    // in op.Permissions is inserted, so an empty set leaves the operator with
                    // none.
                    var opId = existingId.Value;
                    // Permissions'ı temizle ve yeniden ekle
                    cn.Execute("DELETE FROM PosOperatorPermissions WHERE OperatorId=@opId", new { opId }, tx);
                    foreach (var perm in op.Permissions)
                    {
                        cn.Execute("INSERT INTO PosOperatorPermissions (OperatorId, PermissionKey) VALUES (@opId, @perm)",
                            new { opId, perm }, tx);
                    }
                }
                else
                {
                    // New rows get a Pin value from BuildCloudSqlParams, which falls back to a
                    // fixed string when the record has none; TryValidateOperator checks cloud
                    // users against PinHash rather than Pin.
                    cn.Execute(
                        """
                                    INSERT INTO t_kullanici (
                                    IsActive, UserCode, DisplayName, Pin, CloudPersonelId, CloudKullaniciId, YetkiGrubuAdi, Rol,
                                    PinHash, AllowDesktopLogin,
                                    LastPersonnelSyncAt, IsDeleted, TenantId, FirmaId, IsCloudUser, Login, UpdatedAt, BranchId, BranchName
                                  ) VALUES (
                                    @IsActive, @UserCode, @DisplayName, @Pin, @CloudPersonelId, @CloudKullaniciId, @YetkiGrubuAdi, @Rol,
                                    @PinHash, @AllowDesktopLogin,
                                    @LastPersonnelSyncAt, @IsDeleted, @TenantId, @FirmaId, 1, @Login, @UpdatedAt, @BranchId, @BranchName
                                  )
                                  """,
                        BuildCloudSqlParams(op, null),
                        tx);
                    // last_insert_rowid on the same connection gives the Id of the row just
                    // inserted, which keys its permission rows.
                    var insertId = cn.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
                    foreach (var perm in op.Permissions)
                    {
                        cn.Execute("INSERT INTO PosOperatorPermissions (OperatorId, PermissionKey) VALUES (@opId, @perm)",
                            new { opId = insertId, perm }, tx);
                    }
                }

                // Counts inserts and full updates; the status-only updates are counted above,
                // before their continue.
                merged++;
            }

            // After commit, the cache call and cleanup run outside the transaction. Cleanup and
            // logging swallow their own errors, so a failure there leaves the merged data
            // committed. If the cache call throws, the catch below attempts a rollback of the
            // committed transaction, swallows that failure and rethrows.
            tx.Commit();
            DesktopPosPermissions.InvalidateCartQtyCache();
            // Cleanup may delete rows that were just merged, so the returned count can exceed the
            // number of rows left for these personnel.
            CleanupDuplicateCloudUsers(cn);
            LogMergedCloudUsers(cn);
        }
        catch
        {
            try
            {
                tx.Rollback();
            }
            catch
            {
            }

            throw;
        }

        return merged;
    }

    /// <summary>Cloud personel listesi ile yerel DB senkronu. CloudKullaniciId ile eşleşir; yetki güncellenir; liste dışı = AllowDesktopLogin kapatılır.</summary>
    public static (int inserted, int updated, int retired) MergeCloudLoginUsersDetailed(
        IReadOnlyList<PosOperatorRecord>? cloudOps,
        string tenantId,
        string firmaId)
    {
        // Syncs the login list. Entries are matched by CloudKullaniciId first and CloudPersonelId
        // second, each listed entry is stored as active and desktop-enabled, and cloud rows of the
        // same firm that are missing from the list lose desktop login. The tuple counts inserts,
        // updates and retirements, in that order.
        var inserted = 0;
        var updated = 0;
        var retired = 0;
        // UTC round-trip text, used for UpdatedAt on records that have none and on every retired
        // row.
        var now = DateTime.UtcNow.ToString("o");
        // Ids seen in the incoming list, compared ignoring case; the retirement step keeps a local
        // row when either of its ids is in these sets.
        var cloudPersonelIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cloudKullaniciIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var cn = LocalDbContext.CreateOpenConnection();
        using var tx = cn.BeginTransaction();
        try
        {
            // A null list is handled as empty, so nothing is upserted but, with a non-blank
            // firmaId, every cloud row of that firm is retired. Entries are first collapsed by
            // label, and when two share a label only the winner's ids enter the sets, so a local
            // row that matches only the loser can be retired.
            foreach (var op in DeduplicateLoginListOperators((cloudOps ?? Array.Empty<PosOperatorRecord>()).ToList()))
            {
                if (op == null)
                    continue;
                var kid = string.IsNullOrWhiteSpace(op.CloudKullaniciId) ? null : op.CloudKullaniciId.Trim();
                var pid = string.IsNullOrWhiteSpace(op.CloudPersonelId) ? null : op.CloudPersonelId.Trim();
                // Entries with neither cloud id cannot be matched; they are ignored and add
                // nothing to the id sets.
                if (kid == null && pid == null)
                    continue;

                if (kid != null) cloudKullaniciIds.Add(kid);
                if (pid != null) cloudPersonelIds.Add(pid);

                int? existingId = null;
                if (kid != null)
                {
                    existingId = cn.ExecuteScalar<int?>(
                        "SELECT Id FROM t_kullanici WHERE CloudKullaniciId = @CloudKullaniciId LIMIT 1",
                        new { CloudKullaniciId = kid },
                        tx);
                }

                // Example: an entry with kid K7 and pid P3 updates the row holding K7. If no row
                // holds K7, the row holding P3 is updated instead, and if neither exists a row is
                // inserted.
                if (!existingId.HasValue && pid != null)
                {
                    existingId = cn.ExecuteScalar<int?>(
                        "SELECT Id FROM t_kullanici WHERE CloudPersonelId = @CloudPersonelId LIMIT 1",
                        new { CloudPersonelId = pid },
                        tx);
                }

                // Being in the list is what enables login: the incoming IsActive, IsDeleted and
                // AllowDesktopLogin values are overwritten before writing.
                op.IsCloudUser = true;
                op.TenantId = tenantId;
                op.FirmaId = firmaId;
                op.UpdatedAt = op.UpdatedAt ?? now;
                op.AllowDesktopLogin = true;
                op.IsActive = true;
                op.IsDeleted = false;

                if (existingId.HasValue)
                {
                    // Unlike MergeCloudPersonnel, both cloud ids, YetkiGrubuAdi and Rol are set
                    // directly without COALESCE, so a blank incoming value replaces the stored
                    // one. LastPersonnelSyncAt and the branch columns are left as they were.
                    cn.Execute(
                        """
                                    UPDATE t_kullanici SET
                                    DisplayName=@DisplayName, Login=@Login, UserCode=@UserCode, PinHash=@PinHash,
                                    CloudPersonelId=@CloudPersonelId, CloudKullaniciId=@CloudKullaniciId,
                                    YetkiGrubuAdi=@YetkiGrubuAdi, Rol=@Rol,
                                    IsActive=@IsActive, IsDeleted=@IsDeleted, AllowDesktopLogin=@AllowDesktopLogin,
                                    TenantId=@TenantId, FirmaId=@FirmaId, IsCloudUser=1, UpdatedAt=@UpdatedAt
                                  WHERE Id=@Id
                                  """,
                        BuildCloudSqlParams(op, existingId.Value),
                        tx);
                    var opId = existingId.Value;
                    cn.Execute("DELETE FROM PosOperatorPermissions WHERE OperatorId=@opId", new { opId }, tx);
                    foreach (var perm in op.Permissions)
                    {
                        cn.Execute(
                            "INSERT INTO PosOperatorPermissions (OperatorId, PermissionKey) VALUES (@opId, @perm)",
                            new { opId, perm },
                            tx);
                    }

                    updated++;
                    continue;
                }

                // This insert names no branch columns, so rows created here get no branch values
                // from the record.
                cn.Execute(
                    """
                                    INSERT INTO t_kullanici (
                                    IsActive, UserCode, DisplayName, Pin, CloudPersonelId, CloudKullaniciId, YetkiGrubuAdi, Rol,
                                    PinHash, AllowDesktopLogin, LastPersonnelSyncAt, IsDeleted, TenantId, FirmaId, IsCloudUser, Login, UpdatedAt
                                  ) VALUES (
                                    @IsActive, @UserCode, @DisplayName, @Pin, @CloudPersonelId, @CloudKullaniciId, @YetkiGrubuAdi, @Rol,
                                    @PinHash, @AllowDesktopLogin, @LastPersonnelSyncAt, @IsDeleted, @TenantId, @FirmaId, 1, @Login, @UpdatedAt
                                  )
                                  """,
                    BuildCloudSqlParams(op, null),
                    tx);
                var insertId = cn.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
                foreach (var perm in op.Permissions)
                {
                    cn.Execute(
                        "INSERT INTO PosOperatorPermissions (OperatorId, PermissionKey) VALUES (@opId, @perm)",
                        new { opId = insertId, perm },
                        tx);
                }

                inserted++;
            }

            // Cloud senkronu sadece sunucuda olmayan personelin giriş iznini geri çeksin,
            // fiziki satırı silmesin.
            if (!string.IsNullOrWhiteSpace(firmaId))
            {
                // Retirement is limited to one firm, so a blank firmaId retires nothing. The SQL
                // compares FirmaId with plain equality, unlike the trimmed, case-insensitive
                // MatchesTenantFirma. Example: with only K1 incoming, a row (P1, K1) stays and a
                // row (P2, no kid) is retired.
                var existingRows = cn.Query<PosOperatorRecord>(
                    """
                              SELECT Id, CloudPersonelId, CloudKullaniciId FROM t_kullanici
                              WHERE IFNULL(IsCloudUser,0)=1 AND IFNULL(IsDeleted,0)=0
                                AND FirmaId=@FirmaId
                              """,
                    new { FirmaId = firmaId },
                    tx).ToList();

                foreach (var row in existingRows)
                {
                    var rPid = (row.CloudPersonelId ?? string.Empty).Trim();
                    var rKid = (row.CloudKullaniciId ?? string.Empty).Trim();
                    var onCloud = (rPid.Length > 0 && cloudPersonelIds.Contains(rPid))
                                  || (rKid.Length > 0 && cloudKullaniciIds.Contains(rKid));
                    if (onCloud)
                        continue;

                    // The row is kept, with its permissions and IsDeleted unchanged. Because the
                    // query above does not filter on IsActive, a row retired earlier is updated
                    // and counted again on each later run while it stays absent from the list.
                    cn.Execute(
                        "UPDATE t_kullanici SET AllowDesktopLogin=0, IsActive=0, UpdatedAt=@UpdatedAt WHERE Id=@Id",
                        new { UpdatedAt = now, row.Id },
                        tx);
                    retired++;
                }
            }

            // Same post-commit steps as MergeCloudPersonnel, without the row log.
            tx.Commit();
            DesktopPosPermissions.InvalidateCartQtyCache();
            CleanupDuplicateCloudUsers(cn);
        }
        catch
        {
            try
            {
                tx.Rollback();
            }
            catch
            {
            }

            throw;
        }

        // Runs only after a successful commit, since failures rethrow above, and only when
        // something changed.
        if (inserted + updated + retired > 0)
            PosLoginUsersChanged.Raise();

        return (inserted, updated, retired);
    }

    public static int MergeCloudLoginUsers(
        IReadOnlyList<PosOperatorRecord>? cloudOps,
        string tenantId,
        string firmaId)
    {
        // Retirements are left out of the sum.
        var (ins, upd, _) = MergeCloudLoginUsersDetailed(cloudOps, tenantId, firmaId);
        return ins + upd;
    }

    private static void CleanupDuplicateCloudUsers(IDbConnection cn)
    {
        // Runs three passes, each keeping the highest Id per trimmed, uppercased key and deleting
        // the rest: by CloudPersonelId, then by CloudKullaniciId, then, for cloud users, by Login
        // or, if that is blank, DisplayName. No transaction is used, and any error ends the
        // remaining passes silently. PosOperatorPermissions rows are not touched.
        try
        {
            // Aynı cloud personelinin / login adının birden fazla satırı varsa en yüksek Id'li olanı tut.
            cn.Execute(
                """
                DELETE FROM t_kullanici
                WHERE CloudPersonelId IS NOT NULL AND length(trim(CloudPersonelId)) > 0
                  AND Id NOT IN (
                    SELECT keepId FROM (
                        SELECT MAX(Id) AS keepId
                        FROM t_kullanici
                        WHERE CloudPersonelId IS NOT NULL AND length(trim(CloudPersonelId)) > 0
                        GROUP BY upper(trim(CloudPersonelId))
                    ) x
                );
                """);
            cn.Execute(
                """
                DELETE FROM t_kullanici
                WHERE CloudKullaniciId IS NOT NULL AND length(trim(CloudKullaniciId)) > 0
                  AND Id NOT IN (
                    SELECT keepId FROM (
                        SELECT MAX(Id) AS keepId
                        FROM t_kullanici
                        WHERE CloudKullaniciId IS NOT NULL AND length(trim(CloudKullaniciId)) > 0
                        GROUP BY upper(trim(CloudKullaniciId))
                    ) x
                );
                """);
            // This pass can remove a row that survived the id passes. Example: Id 3 with pid P1
            // and Login 'kasa' and Id 9 with pid P2 and Login 'KASA' are both kept by the first
            // pass, but this pass deletes Id 3.
            cn.Execute(
                """
                DELETE FROM t_kullanici
                WHERE IFNULL(IsCloudUser, 0) = 1
                  AND length(trim(COALESCE(NULLIF(trim(Login), ''), NULLIF(trim(DisplayName), ''), ''))) > 0
                  AND Id NOT IN (
                    SELECT keepId FROM (
                        SELECT MAX(Id) AS keepId
                        FROM t_kullanici
                        WHERE IFNULL(IsCloudUser, 0) = 1
                          AND length(trim(COALESCE(NULLIF(trim(Login), ''), NULLIF(trim(DisplayName), ''), ''))) > 0
                        GROUP BY upper(trim(COALESCE(NULLIF(trim(Login), ''), NULLIF(trim(DisplayName), ''), '')))
                    ) x
                );
                """);
        }
        catch
        {
        }
    }

    private static void LogMergedCloudUsers(IDbConnection cn)
    {
        try
        {
            // Tuple members bind by column position; HasPin is computed in SQL, so only the
            // presence of a hash reaches the log.
            var after = cn.Query<(int Id, string DisplayName, string? CloudPersonelId, int AllowDesktopLogin, int HasPin)>(
                """
                             SELECT Id, DisplayName, CloudPersonelId, AllowDesktopLogin,
                                    CASE WHEN PinHash IS NULL OR length(trim(PinHash))=0 THEN 0 ELSE 1 END AS HasPin
                             FROM t_kullanici
                             WHERE CloudPersonelId IS NOT NULL AND length(trim(CloudPersonelId)) > 0
                             ORDER BY DisplayName, Id
                             """)
                .ToList();
            // Writes a single log line listing every cloud-linked row in DisplayName, then Id,
            // order.
            AppendPersonnelDebugLog(
                $"MergeCloudPersonnel SQLite cloud rows ({after.Count}): " +
                string.Join(" | ", after.Select(r => $"{r.DisplayName}[cid={r.CloudPersonelId},desktop={r.AllowDesktopLogin},pin={r.HasPin}]")));
        }
        catch
        {
        }
    }

    private static void AppendPersonnelDebugLog(string message)
    {
        try
        {
            // The file lives under the user's LocalApplicationData folder in BrilaTro\logs;
            // CreateDirectory does nothing if the folder already exists.
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro",
                "logs");
            var path = Path.Combine(root, "personnel_debug.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Uses local time in round-trip format, unlike the UTC timestamps the merge methods
            // store.
            var line = $"{DateTime.Now:O} | {message}{Environment.NewLine}";

            // The text is encoded before taking the lock, so the locked section only does file
            // I/O.
            var bytes = System.Text.Encoding.UTF8.GetBytes(line);
            lock (_personnelLogLock)
            {
                // Makes up to five attempts on IOException, sleeping 50 ms between them; the last
                // failure skips the sleep, so at most 200 ms of sleeping happens under the lock.
                // After five failures the line is dropped. Other exceptions fall to the outer
                // catch, so callers never see an error.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush();
                        break;
                    }
                    catch (IOException)
                    {
                        if (attempt == 4)
                            break;
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Logs one header line and one line per cloud-linked row, recording each PIN hash only as
    /// EMPTY or by its trimmed length. Errors, including a failure to open the database, are logged
    /// with the stage label instead of being thrown.
    /// </summary>
    public static void LogCloudPinHashSnapshot(string stage)
    {
        try
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            var rows = cn.Query<(string DisplayName, string? CloudPersonelId, int AllowDesktopLogin, string? PinHash)>(
                    """
                    SELECT DisplayName, CloudPersonelId, AllowDesktopLogin, PinHash
                    FROM t_kullanici
                    WHERE CloudPersonelId IS NOT NULL AND length(trim(CloudPersonelId)) > 0
                    ORDER BY DisplayName
                    """)
                .ToList();

            AppendPersonnelDebugLog($"{stage} SQLite cloud PinHash snapshot ({rows.Count} rows):");
            foreach (var row in rows)
            {
                var pinState = string.IsNullOrWhiteSpace(row.PinHash)
                    ? "EMPTY"
                    : $"SET(len={row.PinHash.Trim().Length})";
                AppendPersonnelDebugLog(
                    $"  {row.DisplayName} | cid={row.CloudPersonelId} | desktop={row.AllowDesktopLogin} | PinHash={pinState}");
            }
        }
        catch (Exception ex)
        {
            AppendPersonnelDebugLog($"{stage} SQLite snapshot ERROR: {ex.Message}");
        }
    }

    // Insert ile Update'te aynı parametreler.
    private static object BuildCloudSqlParams(PosOperatorRecord op, int? id)
    {
        // One parameter object serves the insert and update statements of both merge methods;
        // members the SQL does not name, such as Id on insert or the Auth* flags, are not
        // referenced by those statements. Blank optional strings become DBNull, which the COALESCE
        // calls in MergeCloudPersonnel rely on. Booleans become 0 or 1, DisplayName is sent as an
        // empty string rather than NULL, and CloudPersonelId is passed unchanged.
        return new
        {
            Id = id,
            IsActive = op.IsActive ? 1 : 0,
            UserCode = (object)op.UserCode ?? DBNull.Value,
            DisplayName = op.DisplayName ?? string.Empty,
            Pin = string.IsNullOrWhiteSpace(op.Pin) ? "0000" : op.Pin,
            CloudPersonelId = op.CloudPersonelId,
            CloudKullaniciId = !string.IsNullOrWhiteSpace(op.CloudKullaniciId) ? (object)op.CloudKullaniciId : DBNull.Value,
            YetkiGrubuAdi = !string.IsNullOrWhiteSpace(op.YetkiGrubuAdi) ? (object)op.YetkiGrubuAdi : DBNull.Value,
            Rol = !string.IsNullOrWhiteSpace(op.Rol) ? (object)op.Rol : DBNull.Value,
            PinHash = !string.IsNullOrWhiteSpace(op.PinHash) ? (object)op.PinHash : DBNull.Value,
            AllowDesktopLogin = op.AllowDesktopLogin ? 1 : 0,
            LastPersonnelSyncAt = (object)op.LastPersonnelSyncAt ?? DBNull.Value,
            IsDeleted = op.IsDeleted ? 1 : 0,
            TenantId = (object)op.TenantId ?? DBNull.Value,
            FirmaId = (object)op.FirmaId ?? DBNull.Value,
            Login = !string.IsNullOrWhiteSpace(op.Login) ? (object)op.Login : DBNull.Value,
            UpdatedAt = (object)op.UpdatedAt ?? DBNull.Value,
            
            // Şube Bilgileri
            BranchId = !string.IsNullOrWhiteSpace(op.BranchId) ? (object)op.BranchId : DBNull.Value,
            BranchName = !string.IsNullOrWhiteSpace(op.BranchName) ? (object)op.BranchName : DBNull.Value,

            // Yetkiler
            AuthKullaniciAyarlari = op.AuthKullaniciAyarlari ? 1 : 0,
            AuthTeraziAyarlari = op.AuthTeraziAyarlari ? 1 : 0,
            AuthYaziciAyarlari = op.AuthYaziciAyarlari ? 1 : 0,
            AuthYazarkasaAyarlari = op.AuthYazarkasaAyarlari ? 1 : 0,
            AuthRaporGor = op.AuthRaporGor ? 1 : 0,
            AuthSistemAyarlari = op.AuthSistemAyarlari ? 1 : 0,
            AuthUrunEkle = op.AuthUrunEkle ? 1 : 0,
            AuthUrunDuzenle = op.AuthUrunDuzenle ? 1 : 0,
            AuthUrunSil = op.AuthUrunSil ? 1 : 0,
            AuthUrunKarti = op.AuthUrunKarti ? 1 : 0,
            AuthStokGor = op.AuthStokGor ? 1 : 0,
            AuthStokDuzelt = op.AuthStokDuzelt ? 1 : 0,
            AuthSatisYap = op.AuthSatisYap ? 1 : 0,
            AuthSepetSil = op.AuthSepetSil ? 1 : 0,
            AuthSepetteUrunSil = op.AuthSepetteUrunSil ? 1 : 0,
            AuthIndirimYap = op.AuthIndirimYap ? 1 : 0,
            AuthManuelFiyat = op.AuthManuelFiyat ? 1 : 0,
            AuthFiyatDegistir = op.AuthFiyatDegistir ? 1 : 0,
            AuthSatisIptal = op.AuthSatisIptal ? 1 : 0,
            AuthNakitSatis = op.AuthNakitSatis ? 1 : 0,
            AuthKartliSatis = op.AuthKartliSatis ? 1 : 0,
            AuthParcaliOdeme = op.AuthParcaliOdeme ? 1 : 0,
            AuthVeresiyeSatis = op.AuthVeresiyeSatis ? 1 : 0,
            AuthMusteriTahsilat = op.AuthMusteriTahsilat ? 1 : 0,
            AuthIadeYap = op.AuthIadeYap ? 1 : 0,
            AuthNakitGiris = op.AuthNakitGiris ? 1 : 0,
            AuthNakitCikis = op.AuthNakitCikis ? 1 : 0,
            AuthKasaHareketleri = op.AuthKasaHareketleri ? 1 : 0,
            AuthGunSonu = op.AuthGunSonu ? 1 : 0,
            AuthXRaporu = op.AuthXRaporu ? 1 : 0,
            AuthZRaporu = op.AuthZRaporu ? 1 : 0,
            AuthFaturaKes = op.AuthFaturaKes ? 1 : 0,
            AuthEFatura = op.AuthEFatura ? 1 : 0,
            AuthEArsiv = op.AuthEArsiv ? 1 : 0,
            AuthKullaniciEkle = op.AuthKullaniciEkle ? 1 : 0,
            AuthKullaniciSil = op.AuthKullaniciSil ? 1 : 0,
            AuthYetkiDuzenle = op.AuthYetkiDuzenle ? 1 : 0,
            AuthTumRaporlar = op.AuthTumRaporlar ? 1 : 0,
            AuthSuperAdmin = op.AuthSuperAdmin ? 1 : 0
        };
    }

    /// <summary>Tüm operatörleri siler ve verilen listeyi yetkileriyle birlikte yeniden yazar.</summary>
    public static void Save(IReadOnlyList<PosOperatorRecord> operators)
    {
        // Replaces all operators in one transaction: every permission row and every t_kullanici
        // row is deleted, then the given list is inserted. Any failure rolls back and rethrows, so
        // the previous data remains. Ids are reassigned and written back into each record's Id, so
        // Ids held elsewhere no longer match.
        using var cn = LocalDbContext.CreateOpenConnection();
        using var tx = cn.BeginTransaction();
        try
        {
            // İşlemin kolay olması için yıkıp yeniden oluşturalım
            var delCmd = cn.CreateCommand();
            delCmd.Transaction = tx;
            delCmd.CommandText = "DELETE FROM PosOperatorPermissions;";
            delCmd.ExecuteNonQuery();
            
            var delOpCmd = cn.CreateCommand();
            delOpCmd.Transaction = tx;
            delOpCmd.CommandText = "DELETE FROM t_kullanici;";
            delOpCmd.ExecuteNonQuery();

            // Id, Auth*, Permissions ve IsAdmin dışındaki tüm PosOperatorRecord alanları yazılır.
            var fields = typeof(PosOperatorRecord).GetProperties()
                .Where(p => p.Name != "Id" && !p.Name.StartsWith("Auth") && p.Name != "Permissions" && p.Name != "IsAdmin")
                .ToList();
            
            // Column and parameter names are taken from property names, so each remaining public
            // property needs a column of the same name, or the insert fails and the whole save
            // rolls back. The Auth* flags are not written by this insert.
            var colNames = string.Join(", ", fields.Select(p => p.Name));
            var paramNames = string.Join(", ", fields.Select(p => "@" + p.Name));

            var insertSql = $"INSERT INTO t_kullanici ({colNames}) VALUES ({paramNames})";

            foreach (var op in operators)
            {
                // Records with a blank DisplayName are skipped without error, so they and their
                // permissions are gone after the save.
                if (string.IsNullOrWhiteSpace(op.DisplayName)) continue;

                var insertCmd = cn.CreateCommand();
                insertCmd.Transaction = tx;
                insertCmd.CommandText = insertSql;
                
                foreach (var p in fields)
                {
                    object? val = p.GetValue(op);
                    // Plain bool properties become 0 or 1; a nullable bool does not match
                    // typeof(bool) and is passed as its value.
                    if (p.PropertyType == typeof(bool)) val = (bool)val! ? 1 : 0;
                    // Null values are sent as DBNull.Value, so the column receives SQL NULL.
                    insertCmd.Parameters.AddWithValue("@" + p.Name, val ?? DBNull.Value);
                }
                
                insertCmd.ExecuteNonQuery();
                
                var newId = cn.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
                // The caller's record receives its new Id.
                op.Id = newId;

                foreach (var perm in op.Permissions)
                {
                    cn.Execute("INSERT INTO PosOperatorPermissions (OperatorId, PermissionKey) VALUES (@opId, @perm)",
                        new { opId = newId, perm }, tx);
                }
            }

            tx.Commit();
        }
        catch
        {
            try
            {
                tx.Rollback();
            }
            catch
            {
            }

            throw;
        }
    }

    public static bool TryValidate(PosLoginUserItem selectedUser, string pin, out string error)
    {
        // The row is reloaded by CloudPersonelId, CloudKullaniciId and then local Id, so the PIN
        // is checked against the stored row rather than the list snapshot; an empty PIN is
        // rejected later, in TryValidateOperator.
        error = null;
        if (selectedUser == null)
        {
            error = "Kullanıcı seçin.";
            return false;
        }

        var operatorToValidate = LoadOperatorForLogin(
            selectedUser.LocalOperatorId,
            selectedUser.CloudPersonelId,
            selectedUser.CloudKullaniciId);

        if (operatorToValidate == null)
        {
            error = "Kullanıcı bulunamadı.";
            return false;
        }

        return TryValidateOperator(operatorToValidate, pin, out error);
    }

    /// <summary>Desktop login: kullanıcı listesinden seçim + PIN. Bulut personellerinde AllowDesktopLogin + PIN hash; diğerlerinde düz PIN.</summary>
    public static bool TryValidate(string displayName, string pin, out string error)
    {
        error = null;
        // Name and PIN are checked for emptiness before any database access; only the name is
        // trimmed here.
        var name = (displayName ?? string.Empty).Trim();
        var p = pin ?? string.Empty;
        if (name.Length == 0)
        {
            error = "Kullanıcı seçin.";
            return false;
        }

        if (p.Length == 0)
        {
            error = "Pin girin.";
            return false;
        }

        var op = ResolveLoginOperator(name);
        if (op == null)
        {
            error = "Kullanıcı bulunamadı.";
            return false;
        }

        return TryValidateOperator(op, p, out error);
    }

    private static bool TryValidateOperator(PosOperatorRecord op, string pin, out string error)
    {
        error = null;
        var p = pin ?? string.Empty;
        if (p.Length == 0)
        {
            error = "Pin girin.";
            return false;
        }

        // Cloud personelinde t_kullanici'daki PinHash kanonik PIN mekanizması; DB'deki düz Pin'e bakılmaz.
        // Cloudless kullanıcılar için yerel Pin karşılaştırması korunur.
        if (op.IsCloudUser || !string.IsNullOrWhiteSpace(op.CloudPersonelId)
                           || !string.IsNullOrWhiteSpace(op.CloudKullaniciId))
        {
            // Any one of the three markers sends the operator down the hash path, so a row
            // carrying only a cloud id is also checked by hash. The checks run in order: desktop
            // flag, then hash presence, then the hash match, each with its own error message.
            if (!op.AllowDesktopLogin)
            {
                error = "Bu kullanıcı için Desktop POS girişi kapalıdır";
                return false;
            }

            var storedHash = (op.PinHash ?? string.Empty).Trim();
            if (storedHash.Length == 0)
            {
                error = "PIN tanımlanmamış";
                return false;
            }

            // Only this path trims the typed PIN; the log below records its length and the match
            // result, not the PIN or the hash.
            var typedPin = p.Trim(); // PIN trimlenerek doğrulanır.
            var matched = PosPinHashHelper.VerifyPin(typedPin, storedHash);
            try
            {
                AppendPersonnelDebugLog(
                    $"PinVerify => DisplayName={op.DisplayName}, CloudPersonelId={op.CloudPersonelId}, " +
                    $"CloudKullaniciId={op.CloudKullaniciId}, inputPinLength={typedPin.Length}, " +
                    $"storedPinHashExists=true, verifyResult={matched}");
            }
            catch
            {
            }

            if (!matched)
            {
                error = "Pin hatalı.";
                return false;
            }

            return true;
        }

        // Local operators compare the untrimmed input with the stored Pin ordinally, so ' 42' does
        // not match '42', and letter case matters.
        if (!string.Equals(op.Pin, p, StringComparison.Ordinal))
        {
            error = "Pin hatalı.";
            return false;
        }

        return true;
    }

    /// <summary>Seçilen etikete göre t_kullanici satırı; yetkiler alt tablodan doldurulur.</summary>
    public static PosOperatorRecord ResolveLoginOperator(string selectedLabel)
    {
        // Blank input returns null without reading the database.
        var trimmed = (selectedLabel ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // The first match is against the deduplicated labels from GetLoginUserItems; each call to
        // it, and to GetLoginOperators below, reads the database again.
        var loginItems = GetLoginUserItems();
        PosLoginUserItem loginItem = null;
        foreach (var item in loginItems)
        {
            if (string.Equals(item.AdSoyad, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                loginItem = item;
                break;
            }
        }

        if (loginItem != null)
        {
            return LoadOperatorForLogin(
                loginItem.LocalOperatorId,
                loginItem.CloudPersonelId,
                loginItem.CloudKullaniciId);
        }

        // When no label matches, operators are scanned by label or by DisplayName, so a
        // DisplayName entered for an operator whose label is its Login is still found.
        var loginOps = GetLoginOperators();
        PosOperatorRecord fromOps = null;
        foreach (var candidate in loginOps)
        {
            if (string.Equals(GetLoginDisplayLabel(candidate), trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                fromOps = candidate;
                break;
            }
        }

        if (fromOps == null)
        {
            return null;
        }

        // If the reload finds no row, the list record itself is returned, with permissions read by
        // its Id.
        return LoadOperatorForLogin(fromOps.Id, fromOps.CloudPersonelId, fromOps.CloudKullaniciId)
               ?? AttachStoredPermissions(fromOps);
    }

    /// <summary>Satır + Login ile aynı yetki kümesi okuma.</summary>
    public static PosOperatorRecord LoadOperatorForLogin(
        int id,
        string cloudPersonelId = null,
        string cloudKullaniciId = null)
    {
        // The lookup order is CloudPersonelId, then CloudKullaniciId, then the local Id when it is
        // positive; the first hit is normalized and given its permissions. No active, deleted or
        // desktop filter applies here, so a retired cloud row is still returned, and
        // TryValidateOperator rejects it through AllowDesktopLogin. Any exception yields null.
        try
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            if (!string.IsNullOrWhiteSpace(cloudPersonelId))
            {
                var byCloud = cn.QueryFirstOrDefault<PosOperatorRecord>(
                    "SELECT * FROM t_kullanici WHERE CloudPersonelId = @CloudPersonelId LIMIT 1",
                    new { CloudPersonelId = cloudPersonelId.Trim() });
                if (byCloud != null)
                {
                    return AttachStoredPermissions(cn, NormalizeOperatorFromDb(byCloud));
                }
            }

            if (!string.IsNullOrWhiteSpace(cloudKullaniciId))
            {
                var byKid = cn.QueryFirstOrDefault<PosOperatorRecord>(
                    "SELECT * FROM t_kullanici WHERE CloudKullaniciId = @CloudKullaniciId LIMIT 1",
                    new { CloudKullaniciId = cloudKullaniciId.Trim() });
                if (byKid != null)
                {
                    return AttachStoredPermissions(cn, NormalizeOperatorFromDb(byKid));
                }
            }

            if (id > 0)
            {
                var byId = cn.QueryFirstOrDefault<PosOperatorRecord>(
                    "SELECT * FROM t_kullanici WHERE Id = @Id LIMIT 1",
                    new { Id = id });
                if (byId != null)
                {
                    return AttachStoredPermissions(cn, NormalizeOperatorFromDb(byId));
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// DB'den okunan metin alanlarını kırpar; boş PinHash null yapılır.
    /// </summary>
    private static PosOperatorRecord NormalizeOperatorFromDb(PosOperatorRecord op)
    {
        // A whitespace-only DisplayName becomes empty and a whitespace-only PinHash becomes null,
        // while other whitespace-only fields are left as read; TryValidateOperator trims PinHash
        // again in any case.
        if (op == null)
            return null;
        op.DisplayName = (op.DisplayName ?? string.Empty).Trim();
        op.Login = string.IsNullOrWhiteSpace(op.Login) ? op.Login : op.Login.Trim();
        op.CloudPersonelId = string.IsNullOrWhiteSpace(op.CloudPersonelId) ? op.CloudPersonelId : op.CloudPersonelId.Trim();
        op.CloudKullaniciId = string.IsNullOrWhiteSpace(op.CloudKullaniciId) ? op.CloudKullaniciId : op.CloudKullaniciId.Trim();
        op.YetkiGrubuAdi = string.IsNullOrWhiteSpace(op.YetkiGrubuAdi) ? op.YetkiGrubuAdi : op.YetkiGrubuAdi.Trim();
        op.PinHash = string.IsNullOrWhiteSpace(op.PinHash) ? null : op.PinHash.Trim();
        op.Pin = string.IsNullOrWhiteSpace(op.Pin) ? op.Pin : op.Pin.Trim();
        return op;
    }

    /// <summary>
    /// Operatörün yetki kümesini PosOperatorPermissions tablosundan yeniden doldurur.
    /// </summary>
    private static PosOperatorRecord AttachStoredPermissions(IDbConnection cn, PosOperatorRecord op)
    {
        if (op == null)
            return null;
        // A missing set is replaced by a case-insensitive one; an existing set is cleared and
        // keeps its own comparer.
        if (op.Permissions == null)
            op.Permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        else
            op.Permissions.Clear();

        // Records without a positive Id, or called without a connection, leave with an empty set.
        if (op.Id <= 0 || cn == null)
            return op;

        try
        {
            var list = cn.Query<string>(
                "SELECT PermissionKey FROM PosOperatorPermissions WHERE OperatorId=@id",
                new { id = op.Id });
            foreach (var k in list)
            {
                // Keys are trimmed and blanks skipped, as in Load; a query failure leaves whatever
                // keys were added before it.
                var permissionKey = (k ?? string.Empty).Trim();
                if (permissionKey.Length > 0)
                    op.Permissions.Add(permissionKey);
            }
        }
        catch
        {
        }

        return op;
    }

    /// <summary>
    /// Opens its own connection; if that fails, the record is returned unchanged and its existing
    /// permissions are not cleared.
    /// </summary>
    private static PosOperatorRecord AttachStoredPermissions(PosOperatorRecord op)
    {
        if (op == null)
            return null;

        try
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            return AttachStoredPermissions(cn, op);
        }
        catch
        {
            return op;
        }
    }

    /// <summary>Eski JSON ayarı SQLite'a bir kere taşınır; ilk çalıştırmada default operatör eklemez.</summary>
    public static void EnsureSeededDefaults()
    {
        // Load returns DefaultOperators when the database cannot be read, so an unreadable
        // database also returns early here and nothing is migrated.
        var existing = Load();
        if (existing is { Count: > 0 })
            return;

        // Migration happens only while t_kullanici is empty; once Save has written rows, later
        // calls return at the check above. Without the legacy JSON nothing is written, and the
        // table stays empty.
        var json = Settings.GetValueDatabaseOnly("PosOperatorsJson");
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var old = JsonConvert.DeserializeObject<List<LegacyPosOperatorRecord>>(json);
                if (old is { Count: > 0 })
                {
                    // Entries without a DisplayName are dropped. CanRemoveLine sets both
                    // AuthSepetteUrunSil and AuthSepetSil; AuthSatisYap, AuthNakitSatis,
                    // AuthKartliSatis and AllowDesktopLogin are set for every entry. JSON or save
                    // failures are swallowed, and Save's rollback leaves the tables as they were.
                    Save(old
                        .Where(x => !string.IsNullOrWhiteSpace(x.DisplayName))
                        .Select(x => new PosOperatorRecord
                        {
                            DisplayName = x.DisplayName.Trim(),
                            Pin = (x.Pin ?? string.Empty).Trim(),
                            AuthKullaniciAyarlari = x.CanOpenDefinitions,
                            AuthRaporGor = x.CanOpenReports,
                            AuthSepetteUrunSil = x.CanRemoveLine,
                            AuthSatisYap = true,
                            AuthNakitSatis = true,
                            AuthKartliSatis = true,
                            AuthSepetSil = x.CanRemoveLine,
                            AllowDesktopLogin = true,
                        })
                        .ToList());
                }
            }
            catch
            {
            }
        }
    }
}
