/*
 * Reads and writes application settings stored as key/value rows in a local AppSettings table,
 * layered over a built-in table of defaults. Every method opens its own connection through
 * LocalDbContext and disposes it before returning, so the class keeps no state between calls.
 * GetBool and GetInt build on GetValue, so a missing row resolves to a caller fallback or a
 * built-in default. GetValueDatabaseOnly and IsApiBaseUrlConfigured look at stored rows only.
 * Writes go through Upsert, which SaveMany repeats per item.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public sealed class AppSettingsService
    {
        /// <summary>
        /// Keys compare case-insensitively. Boolean entries use "true"/"false" or "1"/"0", and
        /// GetBool accepts both spellings. These values apply only when the table has no row for a
        /// key, or a row holding NULL.
        /// </summary>
        public static IReadOnlyDictionary<string, string> DefaultValues { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "CloudBaseUrl", "https://api.oblaliapos.example/" },
                { "PanelBaseUrl", "https://oblaliapos.example" },
                { "ApiKey", string.Empty },
                { "FirmaId", string.Empty },
                { "FirmaAdi", string.Empty },
                { "PosDeviceCode", string.Empty },
                { "PosApiKey", string.Empty },
                { "PosTenantId", string.Empty },
                { "PosFirmaId", string.Empty },
                { "PosSyncEnabled", "true" },
                { "ApiBaseUrl", "http://localhost:5000" },
                { "SignalRHubUrl", string.Empty },
                { "CatalogPollIntervalSeconds", "30" },
                { "TenantId", string.Empty },
                { "BranchId", string.Empty },
                { "CashRegisterId", string.Empty },
                { "AutoSyncEnabled", "true" },
                { "SyncIntervalSeconds", "60" },
                { "LastOnlineState", "false" },
                { "FiscalOnlineMode", "true" },
                { "CloudAuthState", "Ok" },
                { "CloudAuthLastFailureUtc", string.Empty },
                { "CloudAuthLastFailureSource", string.Empty },
                { "CloudAuthLastFailureStatus", string.Empty },
                { "FiscalBrand", string.Empty },
                { "BootstrapCompleted", "0" },
                { "AllowDemoCatalog", "false" },
                { "CatalogLastBootstrapUtc", string.Empty },
                { "CatalogLastBootstrapStatus", string.Empty },
                { "FiscalComPort", string.Empty },
                { "FiscalConnectionType", "COM" },
                { "FiscalModel", string.Empty },
                { "Gmp3DeviceIp", string.Empty },
                { "Gmp3PosIp", string.Empty },
                { "Gmp3DeviceId", string.Empty },
                { "Gmp3UseZra", "false" },
                { "InposDeviceIp", string.Empty },
                { "InposPort", "1500" },
                { "InposSerialNo", string.Empty },
                { "InposAppNo", "1" },
                { "ScaleBrand", "Serial Terazi" },
                { "ScaleSerialPort", "COM1" },
                { "ScaleBaudRate", "9600" },
                { "ScaleTimeoutMs", "3000" },
                { "ScaleEnabled", "false" },
                { "PrinterReceipt", string.Empty },
                { "PrinterInfoSlip", string.Empty },
                { "PrinterReport", string.Empty },
                { "InvoicePrinterName", string.Empty },
                { "InvoiceTemplate", string.Empty },
                { "ShelfLabelPrinterName", string.Empty },
                { "ShelfLabelTemplateFileName", string.Empty },
                { "ShelfLabelOrientation", "Yatay" },
                { "PosProductShortcutIds", "[]" },
                { "PosOperatorsJson", string.Empty },
                { "PosShiftModeEnabled", "false" },
                { "CustomerDisplayEnabled", "false" },
                { "CustomerDisplayCompanyName", string.Empty },
                { "CustomerDisplayFooterMessage", string.Empty },
                { "PrintInfoReceiptEnabled", "false" },
                { "PrintCreditInfoReceiptEnabled", "false" },
                { "InfoReceiptOutputMode", "Print" },
                { "RetailSectorType", "StandardRetail" },
                { "LoginDecorImagePath", string.Empty },
                { "ChangeAmountEnabled", "true" },
                { "SaleListGroupEnabled", "true" },
                { "ServiceFeeType", "Percent" },
                { "ServiceFeeValue", "0" },
                { "FirmSuspended", "false" },
                { "FirmSuspendedLastCheckedUtc", string.Empty },
                { "QuickMenuLastRevision", "0" },
                { "QuickMenuLocalDirty", "0" },
                { "QuickMenuLocalEditUtc", string.Empty },
                { "QuickMenuFirstSyncCompleted", "0" },
                { "QuickMenuSyncScope", string.Empty },
                { "QuickMenuUnmatchedJson", "[]" },
                { "QuickMenuLastConflict", string.Empty },
                { "QuickMenuConflictPending", "0" },
                { "QuickMenuConflictRevision", "0" },
                { "QuickMenuConflictCloudJson", string.Empty },
                { "QuickMenuHoldLocalPush", "0" },
            };

        /// <summary>
        /// Resolves in order: the stored row, then the caller's fallback, then DefaultValues, then
        /// the empty string. A stored empty string is not null, so it is returned as is and hides
        /// both the fallback and the default.
        /// </summary>
        public string GetValue(string key, string? fallback = null)
        {
            using var connection = LocalDbContext.CreateOpenConnection();
            // QuerySingleOrDefault yields null both when no row exists and when the row's Value is
            // NULL, so both cases fall through to the next layer.
            var value = connection.QuerySingleOrDefault<string>(
                "SELECT Value FROM AppSettings WHERE \"Key\" = @k LIMIT 1",
                new { k = key });

            if (value != null)
            {
                return value;
            }

            if (fallback != null)
            {
                return fallback;
            }

            // Example: with no row and no fallback, "SyncIntervalSeconds" returns "60", while a
            // key the table does not list returns the empty string.
            return DefaultValues.TryGetValue(key, out var def) ? def : string.Empty;
        }

        /// <summary>
        /// Sadece veritabanı; yoksa boş string (katman fallback yok).
        /// </summary>
        public string GetValueDatabaseOnly(string key)
        {
            // A null or empty key returns empty without touching the database.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            using var connection = LocalDbContext.CreateOpenConnection();
            return connection.QuerySingleOrDefault<string>(
                       "SELECT Value FROM AppSettings WHERE \"Key\" = @k LIMIT 1",
                       new { k = key }) ?? string.Empty;
        }

        /// <summary>
        /// GetValue is called without a fallback, so this fallback is used only when the effective
        /// value is blank. For a key such as "ScaleEnabled", whose default is "false", a missing
        /// row returns false and the fallback argument is ignored.
        /// </summary>
        public bool GetBool(string key, bool fallback)
        {
            var raw = GetValue(key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            // Only a trimmed "true" in any case, or "1", counts as true. Any other text, for
            // example "yes", gives false rather than the fallback.
            return string.Equals(raw.Trim(), "true", StringComparison.OrdinalIgnoreCase) || raw.Trim() == "1";
        }

        public int GetInt(string key, int fallback)
        {
            var raw = GetValue(key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            // Example: a stored " 42 " gives 42, while "abc" or an out-of-range number gives the
            // fallback.
            return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        public IReadOnlyDictionary<string, string?> GetAllEffective()
        {
            // Defaults are copied first so that each stored row then overwrites its key; keys with
            // no row keep the built-in value.
            var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in DefaultValues)
            {
                dict[kv.Key] = kv.Value;
            }

            using var connection = LocalDbContext.CreateOpenConnection();
            var rows = connection.Query<AppSetting>("SELECT \"Key\" AS Key, Value FROM AppSettings");
            // A NULL Value becomes an empty string here, whereas GetValue would fall back to the
            // default for it. Rows with an empty key are dropped.
            foreach (var row in rows.ToList())
            {
                if (!string.IsNullOrEmpty(row.Key))
                {
                    dict[row.Key] = row.Value ?? string.Empty;
                }
            }

            return dict;
        }

        /// <summary>
        /// Inserts the row, or replaces value and timestamp when the key already exists, in one
        /// statement; the ON CONFLICT target needs a unique constraint on Key. UpdatedAt is the
        /// current UTC time in round-trip "o" format. A null value is stored as NULL, which
        /// GetValue treats as absent.
        /// </summary>
        public void Upsert(string key, string? value)
        {
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using var connection = LocalDbContext.CreateOpenConnection();
            connection.Execute(@"
INSERT INTO AppSettings (""Key"", Value, UpdatedAt) VALUES (@Key, @Value, @UpdatedAt)
ON CONFLICT(""Key"") DO UPDATE SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt;",
                new { Key = key, Value = value, UpdatedAt = now });
        }

        /// <summary>
        /// The cast selects the IEnumerable overload, so this form does not call itself.
        /// </summary>
        public void SaveMany(params KeyValuePair<string, string?>[] items) => SaveMany((IEnumerable<KeyValuePair<string, string?>>)items);

        /// <summary>
        /// Each item gets its own Upsert and connection with no transaction, so a failure part way
        /// through leaves the earlier items saved. A null value is written as empty, and an empty
        /// value hides the default on later reads.
        /// </summary>
        public void SaveMany(IEnumerable<KeyValuePair<string, string?>> items)
        {
            foreach (var kv in items)
            {
                Upsert(kv.Key, kv.Value ?? string.Empty);
            }
        }

        /// <summary>
        /// Checks the stored row directly, so the built-in default for "ApiBaseUrl" does not count.
        /// A missing, NULL or whitespace-only value gives false.
        /// </summary>
        public bool IsApiBaseUrlConfigured()
        {
            using var connection = LocalDbContext.CreateOpenConnection();
            var raw = connection.QuerySingleOrDefault<string>(
                "SELECT Value FROM AppSettings WHERE \"Key\" = @k LIMIT 1",
                new { k = "ApiBaseUrl" });

            return !string.IsNullOrWhiteSpace(raw);
        }
    }
}
