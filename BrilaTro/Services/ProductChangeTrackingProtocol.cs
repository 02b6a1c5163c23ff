using System;
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>
    /// Ürün kataloğu Change Tracking protokolü.
    /// Sunucu nextChangeVersion (rv) döndürmeden incremental senkron yapılmaz —
    /// zaman damgası cursor'u (LastProductsSyncUtc) asla kullanılmaz.
    /// </summary>
    public static class ProductChangeTrackingProtocol
    {
        public const string IncompatibleApiMessage =
            "Bulut API Change Tracking (nextChangeVersion) döndürmedi. Güvensiz zaman damgası senkronu kullanılmadı. API sürümünü güncelleyin.";

        public const string MissingLocalVersionMessage =
            "Yerel Change Tracking imleci yok; güvenli tam katalog senkronu gerekli.";

        /// <summary>Geçerli rv tam sayı cursor'dur; ISO zaman damgası veya '-' değildir.</summary>
        public static bool TryParseVersion(string raw, out long version)
        {
            version = 0L;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            string s = raw.Trim();
            // Any 'T', '-' or ':' marks the value as a timestamp or a signed value, so ISO dates
            // and negative numbers are rejected before parsing.
            if (s.IndexOf('T') >= 0 || s.IndexOf('-') >= 0 || s.IndexOf(':') >= 0)
            {
                return false;
            }

            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out version)
                && version >= 0;
        }

        public static bool HasLocalChangeVersion(string storedVersion)
        {
            long v;
            return TryParseVersion(storedVersion, out v);
        }

        /// <summary>
        /// True: incremental öncesi tam katalog gerekir (bootstrap, son senkron zamanı veya imleç yoksa).
        /// </summary>
        public static bool MustFullSyncBeforeIncremental(
            bool bootstrapCompleted,
            string lastSyncUtc,
            string lastChangeVersion)
        {
            // Each missing precondition forces a full sync, and they are checked in order:
            // bootstrap, then last sync time, then a parseable change version.
            if (!bootstrapCompleted)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(lastSyncUtc))
            {
                return true;
            }

            return !HasLocalChangeVersion(lastChangeVersion);
        }

        /// <summary>Yanıtta Change Tracking metadatası var mı (rv, bayrak veya requiresFullResync).</summary>
        public static bool ResponseHasChangeTracking(
            long? nextChangeVersion,
            bool changeTrackingFlag,
            bool requiresFullResync)
        {
            // A response that asks for a full resync counts as Change Tracking aware even when no
            // version is returned.
            if (requiresFullResync)
            {
                return true;
            }

            return nextChangeVersion.HasValue || changeTrackingFlag;
        }

        /// <summary>Sessiz imleç ilerletme yalnızca başarılı, sayfa sonu, ertelenmemiş senkron.</summary>
        public static bool ShouldAdvanceCursors(bool applyCompleted, bool rebaselineRequired, int deferredStockChanges)
        {
            // The cursor advances only after the last page has been applied with nothing deferred.
            // Example: more pages (or a rebaseline) pending, or 1 deferred item, keeps the old cursor.
            return applyCompleted && !rebaselineRequired && deferredStockChanges <= 0;
        }

        /// <summary>
        /// Matching is by substring on either phrase, ignoring case. IncompatibleApiMessage
        /// contains both, so it matches.
        /// </summary>
        public static bool IsProtocolMismatchMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.IndexOf("nextChangeVersion", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Change Tracking", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public sealed class ProductChangeTrackingProbe
    {
        public bool HttpOk { get; set; }
        public bool Compatible { get; set; }
        public string Cursor { get; set; }
        public long? NextChangeVersion { get; set; }
        public string Error { get; set; }
    }
}
