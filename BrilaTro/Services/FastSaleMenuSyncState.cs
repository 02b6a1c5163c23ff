/*
 * Keeps the quick-menu sync bookkeeping as string values in AppSettingsService keys. These cover
 * the tenant|firma scope, last revision, dirty flag and edit time, first-sync flag,
 * unmatched-product JSON, conflict details, and the hold-push and awaiting-product-ids flags. When
 * the scope changes, everything is reset. If a scope had been stored before, local push is held
 * until the next local edit, because MarkLocalChanged clears the hold. MarkSynced clears the
 * dirty, conflict, hold and awaiting state and records the revision. A process-wide flag makes
 * MarkLocalChanged do nothing between BeginCloudApply and EndCloudApply. Any method given no
 * settings object creates a new AppSettingsService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    /// <summary>
    /// Persisted sync metadata for quick-sale menu groups/items.
    /// </summary>
    public static class FastSaleMenuSyncState
    {
        /// <summary>
        /// Holds 0 or 1 and is read and written with Volatile and Interlocked across threads. It is
        /// a plain flag, not a counter, so one EndCloudApply clears it even if BeginCloudApply was
        /// called twice.
        /// </summary>
        private static int _suppressDirty;

        /// <summary>
        /// Joins the trimmed tenant and firma with "|". For example, tenant " t1 " and a null firma
        /// give "t1|".
        /// </summary>
        public static string CurrentScope(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            return (CloudApiSettings.GetTenantId(settings) ?? string.Empty).Trim() + "|"
                + (CloudApiSettings.GetFirmaId(settings) ?? string.Empty).Trim();
        }

        /// <summary>
        /// If firma/tenant changed since last sync, clear cursor and dirty flags.
        /// </summary>
        public static void EnsureScope(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            // The stored scope is compared without regard to case, and a match leaves all state
            // untouched.
            var actual = CurrentScope(settings);
            var stored = (settings.GetValue("QuickMenuSyncScope", string.Empty) ?? string.Empty).Trim();
            if (string.Equals(stored, actual, StringComparison.OrdinalIgnoreCase))
                return;

            // An empty stored scope means no scope was ever recorded, so a first run resets
            // without holding local push.
            var wasInitialized = stored.Length > 0;
            ResetForScope(settings, actual);
            if (wasInitialized)
                settings.Upsert("QuickMenuHoldLocalPush", "1");
        }

        /// <summary>Resets the sync state for a scope (clears dirty/unmatched and conflicts).</summary>
        public static void ResetForScope(AppSettingsService settings, string scope)
        {
            // Sets every sync key back to its starting value, including a zero revision, so the
            // next sync starts from scratch.
            settings ??= new AppSettingsService();
            settings.Upsert("QuickMenuSyncScope", scope ?? string.Empty);
            settings.Upsert("QuickMenuLastRevision", "0");
            settings.Upsert("QuickMenuLocalDirty", "0");
            settings.Upsert("QuickMenuLocalEditUtc", string.Empty);
            settings.Upsert("QuickMenuFirstSyncCompleted", "0");
            settings.Upsert("QuickMenuUnmatchedJson", "[]");
            settings.Upsert("QuickMenuLastConflict", string.Empty);
            settings.Upsert("QuickMenuConflictPending", "0");
            settings.Upsert("QuickMenuConflictRevision", "0");
            settings.Upsert("QuickMenuConflictCloudJson", string.Empty);
            settings.Upsert("QuickMenuHoldLocalPush", "0");
            settings.Upsert("QuickMenuAwaitingProductIds", "0");
        }

        public static bool IsDirtySuppressed => Volatile.Read(ref _suppressDirty) != 0;

        public static void BeginCloudApply()
        {
            Interlocked.Exchange(ref _suppressDirty, 1);
        }

        public static void EndCloudApply()
        {
            Interlocked.Exchange(ref _suppressDirty, 0);
        }

        /// <summary>
        /// Does nothing while a cloud apply is in progress, so writes that come from the cloud do
        /// not flag the menu as locally changed.
        /// </summary>
        public static void MarkLocalChanged(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            if (IsDirtySuppressed)
                return;
            // EnsureScope runs first, so a scope switch resets the state before the dirty flag is
            // set. The hold it may set is then cleared at once, because this edit is new local
            // work.
            EnsureScope(settings);
            settings.Upsert("QuickMenuHoldLocalPush", "0");
            settings.Upsert("QuickMenuLocalDirty", "1");
            // The "o" round-trip format with the invariant culture keeps the UTC timestamp
            // parseable whatever the machine culture is.
            settings.Upsert("QuickMenuLocalEditUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        public static bool IsDirty(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            return settings.GetBool("QuickMenuLocalDirty", false);
        }

        public static bool IsFirstSyncCompleted(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            return settings.GetBool("QuickMenuFirstSyncCompleted", false);
        }

        public static long LastRevision(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            // A missing or unparseable revision reads as 0.
            if (!long.TryParse((settings.GetValue("QuickMenuLastRevision", "0") ?? "0").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return 0;
            return v;
        }

        /// <summary>
        /// Also stores the current scope and clears the conflict fields. The unmatched JSON is left
        /// untouched.
        /// </summary>
        public static void MarkSynced(AppSettingsService settings, long revision, bool firstCompleted)
        {
            settings ??= new AppSettingsService();
            settings.Upsert("QuickMenuLastRevision", revision.ToString(CultureInfo.InvariantCulture));
            settings.Upsert("QuickMenuLocalDirty", "0");
            settings.Upsert("QuickMenuFirstSyncCompleted", firstCompleted ? "1" : "0");
            settings.Upsert("QuickMenuSyncScope", CurrentScope(settings));
            settings.Upsert("QuickMenuLastConflict", string.Empty);
            settings.Upsert("QuickMenuConflictPending", "0");
            settings.Upsert("QuickMenuConflictRevision", "0");
            settings.Upsert("QuickMenuConflictCloudJson", string.Empty);
            settings.Upsert("QuickMenuHoldLocalPush", "0");
            settings.Upsert("QuickMenuAwaitingProductIds", "0");
        }

        public static void MarkAwaitingProductIds(AppSettingsService settings, bool awaiting)
        {
            settings ??= new AppSettingsService();
            settings.Upsert("QuickMenuAwaitingProductIds", awaiting ? "1" : "0");
        }

        public static bool IsAwaitingProductIds(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            return settings.GetBool("QuickMenuAwaitingProductIds", false);
        }

        /// <summary>
        /// A follow-up is needed when product ids are awaited, the menu is dirty, the first sync is
        /// not done, or the unmatched JSON is not just "[]". For example, "[]" has length 2 and
        /// gives false, while any serialized item makes it longer.
        /// </summary>
        public static bool ShouldFollowUpAfterProducts(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            if (IsAwaitingProductIds(settings))
                return true;
            if (IsDirty(settings))
                return true;
            if (!IsFirstSyncCompleted(settings))
                return true;
            var unmatched = (settings.GetValue("QuickMenuUnmatchedJson", "[]") ?? "[]").Trim();
            return unmatched.Length > 2;
        }

        /// <summary>Queue another menu sync after a product pull when the menu still needs it.</summary>
        public static void RequestFollowUpAfterProducts(AppSettingsService? settings = null)
        {
            // Logs and queues a sync only when ShouldFollowUpAfterProducts says it is needed.
            settings ??= new AppSettingsService();
            if (!ShouldFollowUpAfterProducts(settings))
                return;
            FastSaleMenuSyncLog.Info("follow-up-after-products");
            FastSaleMenuSyncService.RequestBackgroundSync(settings);
        }

        public static bool ShouldHoldLocalPush(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            return settings.GetBool("QuickMenuHoldLocalPush", false);
        }

        /// <summary>
        /// Always sets the message and the pending flag. The revision and the cloud JSON are
        /// written only when supplied, so earlier values stay otherwise.
        /// </summary>
        public static void RecordConflict(
            AppSettingsService settings,
            string message,
            long? cloudRevision = null,
            string? cloudJson = null)
        {
            settings ??= new AppSettingsService();
            settings.Upsert("QuickMenuLastConflict", message ?? string.Empty);
            settings.Upsert("QuickMenuConflictPending", "1");
            if (cloudRevision.HasValue)
                settings.Upsert("QuickMenuConflictRevision", cloudRevision.Value.ToString(CultureInfo.InvariantCulture));
            if (cloudJson != null)
                settings.Upsert("QuickMenuConflictCloudJson", cloudJson);
            FastSaleMenuSyncLog.Conflict(message);
        }

        /// <summary>
        /// Open only while a conflict is pending for the same cloud revision. An unparseable stored
        /// revision counts as open for any revision. For example, a pending conflict stored at 12
        /// and queried with 13 gives false.
        /// </summary>
        public static bool HasOpenConflict(AppSettingsService? settings, long cloudRevision)
        {
            settings ??= new AppSettingsService();
            if (!settings.GetBool("QuickMenuConflictPending", false))
                return false;
            if (!long.TryParse((settings.GetValue("QuickMenuConflictRevision", "0") ?? "0").Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var seen))
                return true;
            return seen == cloudRevision;
        }

        /// <summary>
        /// A null list is stored as "[]", which keeps ShouldFollowUpAfterProducts treating it as
        /// empty.
        /// </summary>
        public static void SaveUnmatched(AppSettingsService settings, IList<FastSaleUnmatchedProduct>? items)
        {
            settings ??= new AppSettingsService();
            var json = JsonConvert.SerializeObject(items ?? new List<FastSaleUnmatchedProduct>());
            settings.Upsert("QuickMenuUnmatchedJson", json);
        }

        /// <summary>
        /// A blank, null-deserializing or malformed value gives an empty list instead of an
        /// exception.
        /// </summary>
        public static List<FastSaleUnmatchedProduct> LoadUnmatched(AppSettingsService? settings = null)
        {
            settings ??= new AppSettingsService();
            var raw = settings.GetValue("QuickMenuUnmatchedJson", "[]");
            if (string.IsNullOrWhiteSpace(raw))
                return new List<FastSaleUnmatchedProduct>();
            try
            {
                return JsonConvert.DeserializeObject<List<FastSaleUnmatchedProduct>>(raw) ?? new List<FastSaleUnmatchedProduct>();
            }
            catch
            {
                return new List<FastSaleUnmatchedProduct>();
            }
        }
    }
}
