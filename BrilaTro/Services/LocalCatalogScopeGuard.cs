/*
 * Decides when a change in the cloud connection identity must wipe the local SQLite POS database,
 * and carries out the wipe. The identity is a pipe-joined fingerprint of prefix, normalised cloud
 * URL, firma id, tenant id and device code. It is built from settings, compared case-insensitively
 * against new values or the stored BoundCloudIdentity, and parsed back so that a first-time device
 * code assignment passes without a purge. API key changes are tracked separately and never count
 * as an identity change. The reset releases connections, archives the file, deletes it along with
 * its sidecar files and recreates the schema. For the production path only, it also clears the
 * image cache and the temp and data folders, collecting non-fatal problems in
 * LocalSqliteResetResult.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Cloud bağlantı kimliği değişince lokal POS DB'sini tamamen sıfırlar (tenant/firma/URL).
    /// Yalnızca URL/firma/tenant/cihaz kodu değiştiğinde ürün dahil tüm yerel POS verisi temizlenir;
    /// aynı kimlikle resync mevcut veriyi korur.
    /// </summary>
    public static class LocalCatalogScopeGuard
    {
        /// <summary>
        /// First segment of every fingerprint. TryParseIdentityFingerprint rejects any other first
        /// segment, so changing this value makes stored fingerprints unparseable.
        /// </summary>
        public const string IdentityPrefix = "v1";

        public static string NormalizeCloudUrl(string url)
        {
            // Null or whitespace yields an empty string without calling the normaliser, so an
            // unset URL still produces a stable fingerprint segment.
            var raw = (url ?? string.Empty).Trim();
            if (raw.Length == 0)
                return string.Empty;
            return CloudApiUrlNormalizer.ToRequestRoot(CloudApiUrlNormalizer.Normalize(raw));
        }

        public static string BuildIdentityFingerprint(string cloudBaseUrl, string tenantId, string firmaId, string deviceCode)
        {
            // The segment order is prefix, URL, firma, tenant, device, which differs from the
            // parameter order; TryParseIdentityFingerprint reads the same order. Example: empty
            // URL, tenant "7", firma "12" and no device give "v1||12|7|".
            return string.Join("|",
                IdentityPrefix,
                NormalizeCloudUrl(cloudBaseUrl) ?? string.Empty,
                (firmaId ?? string.Empty).Trim(),
                (tenantId ?? string.Empty).Trim(),
                (deviceCode ?? string.Empty).Trim());
        }

        public static string BuildIdentityFingerprint(AppSettingsService settings)
        {
            // Null settings give the fingerprint "v1||||".
            if (settings == null)
                return BuildIdentityFingerprint(string.Empty, string.Empty, string.Empty, string.Empty);

            // The device code is read with GetValueDatabaseOnly under the same key that
            // CaptureCloudSettings preserves.
            return BuildIdentityFingerprint(
                CloudApiSettings.GetCloudBaseUrl(settings),
                CloudApiSettings.GetTenantId(settings),
                CloudApiSettings.GetFirmaId(settings),
                (settings.GetValueDatabaseOnly("PosDeviceCode") ?? string.Empty).Trim());
        }

        public static bool HasExistingTenantBinding(AppSettingsService settings)
        {
            if (settings == null)
                return false;
            var tenant = (CloudApiSettings.GetTenantId(settings) ?? string.Empty).Trim();
            var firma = (CloudApiSettings.GetFirmaId(settings) ?? string.Empty).Trim();
            // Either id on its own counts as a binding. With both empty, callers treat the machine
            // as a first setup and never purge.
            return tenant.Length > 0 || firma.Length > 0;
        }

        public static bool HasScopeChanged(AppSettingsService settings, string newTenantId, string newFirmaId)
        {
            var oldTenant = (CloudApiSettings.GetTenantId(settings) ?? string.Empty).Trim();
            var oldFirma = (CloudApiSettings.GetFirmaId(settings) ?? string.Empty).Trim();
            var newTenant = (newTenantId ?? string.Empty).Trim();
            var newFirma = (newFirmaId ?? string.Empty).Trim();

            // With no stored tenant or firma, nothing counts as changed. Otherwise the ids are
            // trimmed and compared ignoring case, and a difference in either returns true.
            if (string.IsNullOrEmpty(oldTenant) && string.IsNullOrEmpty(oldFirma))
                return false;

            return !string.Equals(oldTenant, newTenant, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(oldFirma, newFirma, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasApiKeyChanged(AppSettingsService settings, string newApiKey)
        {
            var oldKey = (CloudApiSettings.GetApiKey(settings) ?? string.Empty).Trim();
            var newKey = (newApiKey ?? string.Empty).Trim();

            // Unlike the ids, keys compare case-sensitively, and a stored key replaced by an empty
            // one counts as a change.
            if (string.IsNullOrEmpty(oldKey) && string.IsNullOrEmpty(newKey))
                return false;

            // Eski API key yoksa değişim sayılmaz.
            if (string.IsNullOrEmpty(oldKey))
                return false;

            return !string.Equals(oldKey, newKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Kayıtlı cloud/firma/tenant/cihaz kimliği yeni değerlerle değişiyor mu?
        /// İlk kurulumda (kayıtlı firma/tenant yoksa) false döner (silme yok).
        /// </summary>
        public static bool IsTenantIdentityChange(
            AppSettingsService settings,
            string newCloudBaseUrl,
            string newTenantId,
            string newFirmaId,
            string newDeviceCode)
        {
            if (!HasExistingTenantBinding(settings))
                return false;

            // Both sides go through BuildIdentityFingerprint, so trimming and URL normalisation
            // apply equally; the comparison then ignores case.
            var bound = BuildIdentityFingerprint(settings);
            var incoming = BuildIdentityFingerprint(newCloudBaseUrl, newTenantId, newFirmaId, newDeviceCode);
            if (string.Equals(bound, incoming, StringComparison.OrdinalIgnoreCase))
                return false;

            // Cihaz kodunun ilk kez atanması bir tenant değişimi değildir; silme yok.
            if (IsFirstTimeDeviceAssignment(bound, incoming))
                return false;

            return true;
        }

        public static bool ShouldPurgeLocalBusinessData(
            AppSettingsService settings,
            string newTenantId,
            string newFirmaId,
            string newApiKey)
        {
            // The stored URL and device code are passed as the new values, so only a tenant or
            // firma difference can make this return true.
            var oldUrl = settings == null ? string.Empty : CloudApiSettings.GetCloudBaseUrl(settings);
            var oldDevice = settings == null ? string.Empty : (settings.GetValueDatabaseOnly("PosDeviceCode") ?? string.Empty).Trim();
            return IsTenantIdentityChange(settings, oldUrl, newTenantId, newFirmaId, oldDevice);
        }

        /// <summary>
        /// Api key rotasyonu (sadece key) — firma/tenant/device/cloud URL kimliği aynı.
        /// Bu durumda purge yapılmaz.
        /// </summary>
        public static bool IsApiKeyRotationOnly(
            AppSettingsService settings,
            string newCloudBaseUrl,
            string newTenantId,
            string newFirmaId,
            string newApiKey,
            string newDeviceCode)
        {
            // Example: the same URL, ids and device with a different key returns true. If the
            // firma also changes, the identity check returns false first, so this is not treated
            // as a rotation.
            if (!HasExistingTenantBinding(settings))
                return false;
            if (IsTenantIdentityChange(settings, newCloudBaseUrl, newTenantId, newFirmaId, newDeviceCode))
                return false; // Gerçek tenant değişimi varsa API rotasyonu sayılmaz
            return HasApiKeyChanged(settings, newApiKey);
        }

        public static string TenantChangeConfirmationText()
        {
            return "Firma bağlantısı değiştiriliyor. Bu bilgisayardaki mevcut lokal POS verileri " +
                   "temizlenecek ve yeni firma yeniden senkronize edilecektir.";
        }

        public static void PurgeLocalCatalogAndResetSync(AppSettingsService settings)
        {
            // Runs the full database reset and discards its result.
            PurgeLocalBusinessDataAndResetSync(settings);
        }

        /// <summary>
        /// Firma/tenant bağlantısı değişince yerel POS veritabanı dosyası arşivlenip silinir, ardından
        /// <see cref="LocalDbInitializer.Initialize"/> ile boş şemayla yeniden oluşturulur.
        /// Üretim veritabanında ürün görsel önbelleği ile geçici ve veri klasörleri de temizlenir.
        /// Lisans / sunucu tarafı firma verilerine dokunulmaz.
        /// </summary>
        public static LocalSqliteResetResult ResetLocalDatabaseForTenantChange()
        {
            var result = new LocalSqliteResetResult();
            // The path is captured before connections close and is recorded in the result even if
            // later steps throw.
            var dbPath = LocalDbContext.DatabaseFilePath;
            result.DatabasePath = dbPath;

            LocalAppDataBootstrap.TryAppendLog(
                "startup-db-init.log",
                "TENANT CHANGE: closing SQLite and resetting local DB. path=" + dbPath);

            // Open connections would keep the file locked and block deletion;
            // DeleteDatabaseFilesWithRetry releases them again before each attempt.
            LocalDbContext.ReleaseAllConnections();
            TryArchiveDatabase(dbPath, result);
            DeleteDatabaseFilesWithRetry(dbPath, result);

            // Initialising over a file that survived deletion would keep the old data, so this
            // throws instead. The archive and delete warnings gathered so far go with the result,
            // which is not returned.
            if (File.Exists(dbPath))
                throw new InvalidOperationException("Eski yerel SQLite dosyası kapatılamadı veya silinemedi: " + dbPath);

            // Creates a new file with the empty schema; the table list read afterwards records
            // what was created.
            LocalDbInitializer.Initialize();
            result.RecreatedTables = ListUserTables();
            result.Success = true;

            // Cache and folder cleanup runs only for the production database path, so a database
            // elsewhere leaves the shared app folders alone. Failures here become warnings and do
            // not change Success.
            if (IsProductionDatabasePath(dbPath))
            {
                try { ProductImageCacheService.PurgeAllCachedFiles(); }
                catch (Exception ex) { result.CacheWarnings.Add("product-images: " + ex.Message); }
                TryClearDirectoryContents(LocalAppDataBootstrap.TempDirectory, result.CacheWarnings);
                TryClearDirectoryContents(LocalAppDataBootstrap.DataDirectory, result.CacheWarnings);
            }

            LocalAppDataBootstrap.TryAppendLog(
                "startup-db-init.log",
                "TENANT CHANGE: new empty DB initialized. tables=" + string.Join(",", result.RecreatedTables));
            return result;
        }

        public static void PurgeLocalBusinessDataAndResetSync(AppSettingsService settings)
        {
            // Runs the reset and drops its result, so callers of this method do not see the
            // archive path or the warnings.
            ResetLocalDatabaseForTenantChange();
        }

        public static void PersistBoundIdentity(AppSettingsService settings)
        {
            if (settings == null)
                return;
            // Stores the fingerprint built from the current settings, so it must run after those
            // settings are written.
            settings.Upsert("BoundCloudIdentity", BuildIdentityFingerprint(settings));
        }

        /// <summary>
        /// Tenant/firma kimlik drifti algılandıysa lokal DB'yi otomatik sıfırlar; cloud ayarları korunur.
        /// API key rotasyonu tek başına tetiklemez.
        /// </summary>
        /// <returns>Kimlik drifti algılandı ve DB sıfırlandı ise true.</returns>
        public static bool EnsureBoundIdentityOrResetIfDrift(AppSettingsService settings)
        {
            if (settings == null)
                return false;

            // Without a stored tenant or firma there is nothing to protect, and no
            // BoundCloudIdentity is written either.
            if (!HasExistingTenantBinding(settings))
                return false;

            var currentIdentity = BuildIdentityFingerprint(settings);

            var bound = (settings.GetValueDatabaseOnly("BoundCloudIdentity") ?? string.Empty).Trim();
            // On the first run with a binding, the current identity is recorded as the baseline
            // and the data is kept.
            if (bound.Length == 0)
            {
                settings.Upsert("BoundCloudIdentity", currentIdentity);
                return false;
            }

            // Example: bound "v1||12|7|D1" against current "v1||12|8|D1" differs in tenant and is
            // not a first device assignment, so the reset below runs and this returns true.
            if (string.Equals(bound, currentIdentity, StringComparison.OrdinalIgnoreCase))
                return false;

            // Kayıtlı kimlikte cihaz kodu yoksa ve şimdi eklendiyse bu bir tenant değişimi değildir.
            // Bu durumda SİLME YAPMAYIZ; yeni kimliği kalıcılaştırıp devam ederiz.
            var firstDeviceAssignment = IsFirstTimeDeviceAssignment(bound, currentIdentity);
            if (firstDeviceAssignment)
            {
                settings.Upsert("BoundCloudIdentity", currentIdentity);
                return false;
            }

            // Ayarlar DB ile birlikte silinecek, sıfırlamadan önce yedekliyoruz.
            var preservedCloud = CaptureCloudSettings(settings);
            ResetLocalDatabaseForTenantChange();

            // Yedeklenen cloud ayarlarını yeni DB'ye geri yazıyoruz.
            settings.SaveMany(preservedCloud);

            // Written after the restore, so the new baseline is built from the preserved values
            // and the next check compares equal.
            PersistBoundIdentity(settings);
            return true;
        }

        /// <summary>Cloud ile ilgili temel ayarları (URL, ApiKey, TenantId, FirmaId, DeviceCode) yedekler.</summary>
        public static List<KeyValuePair<string, string>> CaptureCloudSettings(AppSettingsService settings)
        {
            var list = new List<KeyValuePair<string, string>>();
            if (settings == null)
                return list;

            // Null or empty values are skipped, so restoring never writes blank entries.
            void pushIfAny(string key)
            {
                var v = settings.GetValueDatabaseOnly(key);
                if (!string.IsNullOrEmpty(v))
                    list.Add(new KeyValuePair<string, string>(key, v));
            }

            pushIfAny("CloudBaseUrl");
            pushIfAny("ApiKey");
            pushIfAny("TenantId");
            pushIfAny("FirmaId");
            pushIfAny("PosApiKey");
            pushIfAny("PosTenantId");
            pushIfAny("PosFirmaId");
            pushIfAny("PosDeviceCode");
            pushIfAny("PanelBaseUrl");

            return list;
        }

        /// <summary>
        /// Parsed form of a fingerprint; the fields hold segments 1 to 4 in order.
        /// </summary>
        private struct IdentityParts
        {
            public string Url;
            public string FirmaId;
            public string TenantId;
            public string DeviceCode;
        }

        /// <summary>
        /// URL, firma ve tenant aynıyken cihaz kodu ilk kez atanıyorsa true döner —
        /// bu bir tenant değişimi değildir, otomatik silme yapılmamalıdır.
        /// </summary>
        public static bool IsFirstTimeDeviceAssignment(string boundFingerprint, string currentFingerprint)
        {
            // An unparseable fingerprint on either side, such as one with the wrong prefix or
            // fewer than five segments, returns false, and callers then treat the difference as a
            // real identity change.
            if (!TryParseIdentityFingerprint(boundFingerprint, out var oldParts) ||
                !TryParseIdentityFingerprint(currentFingerprint, out var newParts))
                return false;

            // URL, firma and tenant must match ignoring case; only the device segment may differ.
            // Example: "v1||12|7|" to "v1||12|7|D1" returns true, while "v1||12|7|D1" to
            // "v1||12|7|D2" returns false.
            if (!string.Equals(oldParts.Url, newParts.Url, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(oldParts.FirmaId, newParts.FirmaId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(oldParts.TenantId, newParts.TenantId, StringComparison.OrdinalIgnoreCase))
                return false;

            // Eski kimlikte cihaz kodu yok, yenisinde var.
            return string.IsNullOrWhiteSpace(oldParts.DeviceCode)
                   && !string.IsNullOrWhiteSpace(newParts.DeviceCode);
        }

        private static bool TryParseIdentityFingerprint(string fingerprint, out IdentityParts parts)
        {
            parts = default(IdentityParts);
            var raw = (fingerprint ?? string.Empty).Trim();
            if (raw.Length == 0)
                return false;

            var segments = raw.Split('|');
            // Fewer than five segments fails; segments beyond the fifth are ignored.
            if (segments.Length < 5)
                return false;
            if (!string.Equals(segments[0], IdentityPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            parts.Url = segments[1] ?? string.Empty;
            parts.FirmaId = segments[2] ?? string.Empty;
            parts.TenantId = segments[3] ?? string.Empty;
            parts.DeviceCode = segments[4] ?? string.Empty;
            return true;
        }

        public static IReadOnlyList<string> ListUserTables()
        {
            var tables = new List<string>();
            using (var conn = LocalDbContext.CreateOpenConnection("list-tables"))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        tables.Add(Convert.ToString(reader[0]) ?? string.Empty);
                }
            }
            return tables;
        }

        public static int CountTable(string table)
        {
            if (string.IsNullOrWhiteSpace(table))
                return 0;

            using (var conn = LocalDbContext.CreateOpenConnection("count-" + table))
            using (var cmd = conn.CreateCommand())
            {
                // The name is wrapped in double quotes with any embedded quotes doubled, following
                // SQLite identifier quoting, so names containing spaces or quotes still form a
                // valid statement.
                cmd.CommandText = "SELECT COUNT(*) FROM \"" + table.Replace("\"", "\"\"") + "\";";
                try
                {
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
                }
                catch (SqliteException)
                {
                    // A SqliteException, such as one for a table that does not exist, is reported
                    // as zero rows.
                    return 0;
                }
            }
        }

        private static bool IsProductionDatabasePath(string dbPath)
        {
            try
            {
                // Full paths are compared ignoring case. Any exception while resolving them means
                // not production, which skips cache cleanup and sends archives to a folder beside
                // the database.
                return string.Equals(
                    Path.GetFullPath(dbPath),
                    Path.GetFullPath(LocalAppDataBootstrap.DatabaseFilePath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void TryArchiveDatabase(string dbPath, LocalSqliteResetResult result)
        {
            if (!File.Exists(dbPath))
                return;

            try
            {
                var backupDir = LocalAppDataBootstrap.BackupDirectory;
                if (!IsProductionDatabasePath(dbPath))
                    backupDir = Path.Combine(Path.GetDirectoryName(dbPath) ?? Path.GetTempPath(), "backup");

                Directory.CreateDirectory(backupDir);
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                var archive = Path.Combine(backupDir, "OblaLiaLocal.tenant-change-" + stamp + ".db");
                // The stamp has one-second resolution and overwrite is off, so a second reset
                // within the same second throws. That failure, like any other here, becomes a
                // warning and deletion still goes ahead.
                File.Copy(dbPath, archive, overwrite: false);
                result.ArchivePath = archive;
            }
            catch (Exception ex)
            {
                result.CacheWarnings.Add("archive: " + ex.Message);
                LocalAppDataBootstrap.TryAppendLog(
                    "startup-db-init.log",
                    "TENANT CHANGE archive skipped: " + ex.Message);
            }
        }

        private static void DeleteDatabaseFilesWithRetry(string dbPath, LocalSqliteResetResult result)
        {
            // Covers the database file and the sidecar files that LocalDbContext lists for it.
            var paths = LocalDbContext.DatabaseSidecarPaths(dbPath);
            const int maxAttempts = 12;

            // Up to 12 passes, each releasing connections, trying every file still present and
            // sleeping 150 ms after a failed pass, which is about 1.8 s of waiting in total. Files
            // already gone count as deleted.
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                LocalDbContext.ReleaseAllConnections();
                var allDeleted = true;

                foreach (var path in paths)
                {
                    if (!File.Exists(path))
                        continue;

                    try
                    {
                        // Resets attributes such as read-only, which would otherwise make the
                        // delete fail.
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                        allDeleted = false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        allDeleted = false;
                    }
                }

                if (allDeleted)
                    return;

                System.Threading.Thread.Sleep(150);
            }

            // Files still present after the last pass are listed in a warning, and the caller
            // throws if the main database file is among them.
            var pending = new System.Text.StringBuilder();
            foreach (var path in paths)
            {
                if (File.Exists(path))
                    pending.Append(path).Append("; ");
            }

            if (pending.Length > 0)
                result.CacheWarnings.Add("delete-pending: " + pending);
        }

        private static void TryClearDirectoryContents(string directory, IList<string> warnings)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                    return;

                // Deletes the files in all subfolders but leaves the folders themselves; each
                // failure is recorded and the loop continues.
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(file); }
                    catch (Exception ex) { warnings.Add(file + ": " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                // A failure while listing the folder is recorded once for the whole directory.
                warnings.Add(directory + ": " + ex.Message);
            }
        }
    }

    /// <summary>Firma/tenant değişiminde yerel veritabanı sıfırlama sonucu.</summary>
    public sealed class LocalSqliteResetResult
    {
        /// <summary>
        /// Set only after the new schema is created; cache warnings do not clear it.
        /// </summary>
        public bool Success { get; set; }
        public string DatabasePath { get; set; }
        public string ArchivePath { get; set; }
        public IReadOnlyList<string> RecreatedTables { get; set; } = Array.Empty<string>();
        public List<string> CacheWarnings { get; } = new List<string>();
    }
}
