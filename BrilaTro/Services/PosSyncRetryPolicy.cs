/*
 * Classifies sync error messages by case-insensitive substring search and turns each class into a
 * retry wait, a small jitter and a decision on unblocking after reconnect. Apart from
 * IsVerifiedConflictSuccess, every check reads only the message text, so wording changes in the
 * messages change the outcome.
 */
#nullable enable
using System;

namespace BrilaTro.Services {
public static class PosSyncRetryPolicy {
  public static bool IsImmediateRetryError(string? error) {
    if (string.IsNullOrWhiteSpace(error)) {
      return false;
    }
    return error!.IndexOf("HTTP 409", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  public static bool IsSaleSyncInProgressError(string? error) {
    return !string.IsNullOrWhiteSpace(error)
        && error!.IndexOf("senkronu devam", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  public static bool IsUniqueKeyRetryError(string? error) {
    if (string.IsNullOrWhiteSpace(error)) {
      return false;
    }
    return error!.IndexOf("(unique)", StringComparison.OrdinalIgnoreCase) >= 0
        || error.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0
        || error.IndexOf("UX_PosSyncSales", StringComparison.OrdinalIgnoreCase) >= 0
        || error.IndexOf(" 2601", StringComparison.OrdinalIgnoreCase) >= 0
        || error.IndexOf("Number=2601", StringComparison.OrdinalIgnoreCase) >= 0
        || error.IndexOf("Number=2627", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>
  /// Checks run in a fixed order and the first match wins. A message containing both HTTP 409 and
  /// 401 waits 0 minutes. An in-progress message waits 1 minute even if it also contains HTTP 409.
  /// </summary>
  public static int ComputeRetryWaitMinutes(string? error, int retry) {
    if (IsSaleSyncInProgressError(error)) {
      return 1;
    }

    if (IsImmediateRetryError(error)) {
      return 0;
    }

    if (IsUniqueKeyRetryError(error)) {
      return 1;
    }

    string e = error ?? string.Empty;

    if (IsAuthError(e)) {
      return 5;
    }

    if (IsPersistentBusinessError(e)) {
      return 720;
    }

    // Fallback backoff of two minutes per retry, clamped to 1..30: retry 0 gives 1, retry 4 gives
    // 8, retry 20 gives 30.
    return Math.Min(30, Math.Max(1, retry * 2));
  }

  public static bool IsAuthError(string? error) {
    if (string.IsNullOrWhiteSpace(error)) {
      return false;
    }
    string e = error!;
    // Plain substring match, so the digits 401 or 403 count anywhere in the message, not only as a
    // status code.
    return e.IndexOf("403", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("401", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("Firma doğrulaması", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("AUTH_", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  public static bool IsPersistentBusinessError(string? error) {
    if (string.IsNullOrWhiteSpace(error)) {
      return false;
    }
    // Unique-key and in-progress messages are excluded first, so they keep their short retry even
    // if they also contain HTTP 400.
    if (IsUniqueKeyRetryError(error) || IsSaleSyncInProgressError(error)) {
      return false;
    }
    string e = error!;
    return e.IndexOf("BUSINESS_RULE", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("Urun bulunamadi", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("eşleşmesi belirsiz", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("HTTP 400", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  public static bool ShouldUnblockOnReconnect(string? error) {
    // Blank text returns false here, although IsTransientError treats blank as transient. Auth,
    // business and 409 errors are also refused before the transient checks run.
    if (string.IsNullOrWhiteSpace(error)) {
      return false;
    }

    if (IsAuthError(error) || IsPersistentBusinessError(error)) {
      return false;
    }

    if (IsImmediateRetryError(error)) {
      return false;
    }

    return IsTransientError(error)
        || IsUniqueKeyRetryError(error)
        || IsSaleSyncInProgressError(error);
  }

  public static bool IsTransientError(string? error) {
    if (string.IsNullOrWhiteSpace(error)) {
      return true;
    }
    string e = error!;
    return e.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("TaskCanceled", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("HTTP 429", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("HTTP 500", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("HTTP 502", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("HTTP 503", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("HTTP 504", StringComparison.OrdinalIgnoreCase) >= 0
        || e.IndexOf("SYNC_ERROR", StringComparison.OrdinalIgnoreCase) >= 0
      || e.IndexOf("network", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  public static int ComputeRetryJitterSeconds(string? error, int retry) {
    // No jitter when the wait is zero; otherwise 0 to 15 seconds, because the upper bound of Next
    // is exclusive.
    if (ComputeRetryWaitMinutes(error, retry) <= 0) {
      return 0;
    }
    var rng = new Random(Environment.TickCount * 397 ^ retry * 33 ^ (error ?? string.Empty).GetHashCode());
    return rng.Next(0, 16);
  }

  /// <summary>
  /// True only for HTTP 409 with a successful body that also shows a duplicate flag or a non-blank
  /// cloud sale id. For example, 409 with success, no duplicate flag and an empty cloud id gives
  /// false.
  /// </summary>
  public static bool IsVerifiedConflictSuccess(int statusCode, bool bodySuccess, bool duplicate, string? cloudSaleId) {
    if (statusCode != 409) {
      return false;
    }
    if (!bodySuccess) {
      return false;
    }
    return duplicate || !string.IsNullOrWhiteSpace(cloudSaleId);
  }
}
}
