/*
 * Lets a timed sync pass be skipped only when no sales are pending and the minimum interval,
 * clamped at zero, has not yet elapsed.
 */
#nullable enable

namespace BrilaTro.Services {
public static class PosSalesSyncScheduler {
  public static bool ShouldSkipTimerPass(double secondsSinceLastSync, int minIntervalSeconds, int pendingSales) {
    if (pendingSales > 0) {
      return false;
    }

    if (minIntervalSeconds < 0) {
      minIntervalSeconds = 0;
    }

    return secondsSinceLastSync < minIntervalSeconds;
  }
}
}
