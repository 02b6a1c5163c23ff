/*
 * Lets the main app and the updater exclude each other through a named mutex whose name comes from
 * UpdatePaths.MutexName. TryAcquire either returns true, with the caller now owning the mutex, or
 * returns false with the out parameter null and any created handle disposed.
 */
namespace BrilaTro.UpdateShared
{
    using System;
    using System.Threading;

    /// <summary>
    /// Named mutex — main app ve updater aynı ad.
    /// </summary>
    public static class UpdateMutex
    {
        public static bool TryAcquire(out Mutex mutex)
        {
            return TryAcquire(TimeSpan.Zero, out mutex);
        }

        public static bool TryAcquire(TimeSpan wait, out Mutex mutex)
        {
            mutex = null;
            try
            {
                bool createdNew;
                mutex = new Mutex(false, UpdatePaths.MutexName, out createdNew);
                // A zero or negative wait becomes an immediate test. Longer waits are capped at
                // int.MaxValue milliseconds so the cast cannot overflow.
                int waitMs = wait.TotalMilliseconds <= 0 ? 0 : (int)Math.Min(int.MaxValue, wait.TotalMilliseconds);
                try
                {
                    if (mutex.WaitOne(waitMs))
                    {
                        return true;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this wait, so it counts as success.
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
                    try
                    {
                        mutex.Dispose();
                    }
                    catch
                    {
                    }

                    mutex = null;
                }

                return false;
            }
        }
    }
}
