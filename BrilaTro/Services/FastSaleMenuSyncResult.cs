/*
 * Holds the outcome of a fast-sale menu item assignment; the factory methods fix the flag
 * combinations, so callers read Success, Skipped and AppliedLocal rather than set them.
 */
namespace BrilaTro.Services
{
    /// <summary>
    /// Hızlı satış menü öğesi atama isteği sonucu (Cloud + yerel eşleme).
    /// </summary>
    public sealed class FastSaleMenuSyncResult
    {
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public bool AppliedLocal { get; set; }
        public string? Message { get; set; }
        public string? Scenario { get; set; }

        public static FastSaleMenuSyncResult Ok(string message, string scenario, bool appliedLocal = false) =>
            new FastSaleMenuSyncResult { Success = true, Message = message, Scenario = scenario, AppliedLocal = appliedLocal };

        /// <summary>
        /// A skip still reports Success as true, so callers must test Skipped to tell it apart from
        /// a completed assignment.
        /// </summary>
        public static FastSaleMenuSyncResult Skip(string message) =>
            new FastSaleMenuSyncResult { Success = true, Skipped = true, Message = message };

        public static FastSaleMenuSyncResult Fail(string message) =>
            new FastSaleMenuSyncResult { Success = false, Message = message };
    }
}
