/*
 * Kinds of POS report, with implicit values 0 to 7.
 */
namespace BrilaTro;

public enum PosReportKind
{
    DayEnd,
    ProductSales,
    DepartmentSales,
    CashRegister,
    CancelledSales,
    XReport,
    ZReport,
    ShiftClose
}
