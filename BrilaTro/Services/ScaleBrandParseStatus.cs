/*
 * Parse result for a scale brand: parsed, not applicable or invalid.
 */
namespace BrilaTro.Services;

public enum ScaleBrandParseStatus
{
    Parsed = 0,
    NotApplicable = 1,
    Invalid = 2,
}
