/*
 * Pairing states; Unknown is a separate member from NotPaired.
 */
using System.Runtime.CompilerServices;
using BrilaTro.Data;

namespace BrilaTro.Services.Pavo;

internal enum PavoPairingState
{
    NotPaired,
    Waiting,
    Paired,
    Unknown
}
