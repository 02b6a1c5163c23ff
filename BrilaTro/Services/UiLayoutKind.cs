/*
 * UI size levels from Compact to XLarge, with implicit values 0 to 3.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace BrilaTro.Services;

public enum UiLayoutKind
{
    Compact,
    Normal,
    Large,
    XLarge
}
