/*
 * A meal document kind enum and a four-way slip outcome enum.
 */
namespace BrilaTro.Services;

internal enum HuginMealDocumentKind
{
    None,
    ChargeAccount
}

internal enum HuginMealSlipKind { Success, Partial, Uncertain, Failed }
