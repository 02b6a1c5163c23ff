using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// The period a cash, shift, day-end or Z report covers. ShiftId narrows it to one shift's
    /// sales; ZNo is the Z number the report carries (0 when none was assigned).
    /// </summary>
    public sealed class PosReportDateRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public long? ShiftId { get; set; }
        public int ZNo { get; set; }
    }
}
