/*
 * Barcode scan outcomes with explicit values; Unknown is the zero default.
 */
namespace BrilaTro.Services;

public enum PosBarcodeScanKind
{
    Unknown = 0,
    ExactProduct = 1,
    ScaleBarcode = 2,
    ScaleFormatInvalid = 3,
    NotFound = 4,
}
