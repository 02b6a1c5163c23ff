/*
 * Takes the updater's named mutex within the current Windows session, which the Local\ prefix
 * selects, either at once or after a bounded wait. On success the caller owns the returned Mutex
 * and must release and dispose it. On failure or error, the out value is null.
 */
using System;
using System.Threading;

namespace BrilaTro.UpdateShared
{
    public static class UpdateMutex
    {
        public static bool TryAcquire(out Mutex? mutex)
        {
            return TryAcquire(TimeSpan.Zero, out mutex);
        }

        public static bool TryAcquire(TimeSpan wait, out Mutex? mutex)
        {
            mutex = null;
            try
            {
                mutex = new Mutex(false, UpdatePaths.MutexName, out var createdNew);
                // A zero or negative wait means one non-blocking attempt, and very long waits are
                // capped at int.MaxValue milliseconds.
                var ms = wait.TotalMilliseconds <= 0 ? 0 : (int)Math.Min(int.MaxValue, wait.TotalMilliseconds);
                try
                {
                    if (mutex.WaitOne(ms))
                        return true;
                }
                catch (AbandonedMutexException)
                {
                    // The previous owner ended without releasing the mutex. Ownership still passes
                    // to this thread, so it counts as acquired.
                    return true;
                }

                mutex.Dispose();
                mutex = null;
                return false;
            }
            catch
            {
                if (mutex != null)
                {
                    try { mutex.Dispose(); } catch { }
                    mutex = null;
                }
                return false;
            }
        }
    }
}
