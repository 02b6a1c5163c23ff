/*
 * Builds a sync cursor from the latest non-default timestamp, normalized to UTC and written as a
 * round-trip string, or null when there is none.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
namespace BrilaTro.Services {
internal static class SyncCursor {
  public static string? FromMax(IEnumerable<DateTime>? values) {
    if (values == null) {
      return null;
    }
    DateTime best = DateTime.MinValue;
    var found = false;
    foreach (DateTime v in values) {
      if (v == default) {
        continue;
      }
      // Unspecified values are relabeled as UTC without shifting; other values are converted to
      // UTC.
      DateTime u = v.Kind == DateTimeKind.Unspecified
          ? DateTime.SpecifyKind(v, DateTimeKind.Utc)
          : v.ToUniversalTime();
      if (u > best || !found) {
        best = u;
      }
      found = true;
    }
    return found ? best.ToString("o", CultureInfo.InvariantCulture) : null;
  }
}
}
