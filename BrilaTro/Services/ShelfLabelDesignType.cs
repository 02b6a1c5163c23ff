/*
 * Shelf label layouts. Each member's Description attribute carries its display text, and explicit
 * values 0 to 4 fix the numbering.
 */
using System.ComponentModel;

namespace BrilaTro.Services;

public enum ShelfLabelDesignType
{
    [Description("Yatay Raf Etiketi (100 × 38 mm)")]
    Horizontal100x38 = 0,

    [Description("Dikey Raf Etiketi (100 × 38 mm)")]
    Vertical100x38 = 1,

    /// <summary>38 mm en / 100 mm boy dikey rulo raf etiketi.</summary>
    [Description("Dikey Rulo Raf Etiketi (38 × 100 mm)")]
    VerticalRoll38x100 = 2,

    /// <summary>
    /// These last two members use their own names as descriptions, not a size text like the first
    /// three.
    /// </summary>
    [Description("YatayRaf")]
    YatayRaf = 3,

    [Description("DikeyRaf")]
    DikeyRaf = 4
}
