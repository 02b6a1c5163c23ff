namespace BrilaTro
{
    /// <summary>
    /// Captures the user's choice from the POS report picker dialog.
    /// </summary>
    public sealed class PosReportSelection
    {
        /// <summary>
        /// Which till report the user picked.
        /// </summary>
        public PosReportKind Kind { get; set; }
        public PosReportRunOptions Options { get; set; }
    }

    /// <summary>
    /// Each flag defaults to false when not set.
    /// </summary>
    public sealed class PosReportRunOptions
    {
        public bool DesignMode { get; set; }
        public bool PrintImmediately { get; set; }
        public bool SkipPreview { get; set; }
        public bool SkipPdfArchive { get; set; }
    }
}
