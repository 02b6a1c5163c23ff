/*
 * Keeps one process-wide PavoRestSaleEngine, created on first read of SharedEngine, plus a
 * live-connection flag. Every read and write goes through the one Gate lock, so threads cannot
 * create two engines or see a half-set flag.
 */
namespace BrilaTro.Services.Pavo
{
    internal static class PavoRuntime
    {
        private static readonly object Gate = new object();
        private static PavoRestSaleEngine _engine;
        private static bool _liveConnected;

        public static PavoRestSaleEngine SharedEngine
        {
            get
            {
                lock (Gate)
                {
                    if (_engine == null)
                        _engine = new PavoRestSaleEngine();

                    return _engine;
                }
            }
        }

        public static bool LiveConnected
        {
            get
            {
                lock (Gate) { return _liveConnected; }
            }
        }

        public static void SetLiveConnected(bool connected)
        {
            lock (Gate) { _liveConnected = connected; }
        }

        public static void InvalidateClient()
        {
            lock (Gate)
            {
                // Does nothing before the first SharedEngine read, because invalidating must not
                // create an engine as a side effect.
                if (_engine != null)
                    _engine.ResetClient();
            }
        }
    }
}
