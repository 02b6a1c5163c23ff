/*
 * Carries the outcome of an outbound sync run: success and skip flags, attempted and synced
 * counts, and a message.
 */
namespace BrilaTro.Services
{
    public sealed class ProductOutboundSyncResult
    {
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public int Attempted { get; set; }
        public int Synced { get; set; }
        public string Message { get; set; }
    }
}
