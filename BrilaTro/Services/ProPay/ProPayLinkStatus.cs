/*
 * Two enums: a detailed link phase that includes failure members, and a coarser link status with
 * no failure members.
 */
namespace BrilaTro.Services.ProPay;

internal enum ProPayLinkPhase
{
    Off,
    Connecting,
    Ready,
    Down,
    CashierLogin,
    WaitingSaleScreen,
    CashierMissing,
    CashierNotFound,
    LoginFailed
}

/// <summary>
/// Disconnected is the zero default of this status.
/// </summary>
internal enum ProPayLinkStatus
{
    Disconnected,
    Connecting,
    CashierRequired,
    CashierLoggedIn,
    WaitingSalesScreen,
    Ready
}
