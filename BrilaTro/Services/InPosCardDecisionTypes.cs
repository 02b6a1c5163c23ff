/*
 * Enums and a sample struct for card payment decisions. InPosCardSample bundles ECR state and sale
 * state with two unsigned amounts and two flags, and the enums name the possible outcomes.
 */
namespace BrilaTro.Services;

internal enum InPosAddPaymentKind
{
    Proceed,
    ProbeWithoutCancel,
    DeclineIfUnpaid,
    LocalReject,
    Uncertain
}

internal enum InPosCardDecision
{
    Continue,
    Success,
    Declined,
    Uncertain,
    NeedReceiptProbe
}

/// <summary>
/// Being a struct, each sample is copied on assignment, so changing a copy leaves the original
/// unchanged.
/// </summary>
internal struct InPosCardSample
{
    public Inpos.InposEcrState Ecr;
    public Inpos.InposEcrSaleState Sale;
    public bool SaleTotalsKnown;
    public ulong AmountToPay;
    public ulong CardAmount;
    public bool ReceiptDataConfirmsCard;
}

internal enum InPosPartialTenderDecision
{
    Continue,
    PieceAccepted,
    SaleClosed,
    Declined
}
