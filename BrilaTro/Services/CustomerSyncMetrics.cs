/*
 * Holds four mutable integer tallies, each starting at zero.
 */
namespace BrilaTro.Services
{
    internal sealed class CustomerSyncMetrics
    {
        public int Inserted;
        public int Updated;
        public int Deactivated;
        public int Unchanged;
    }
}
