/*
 * Retail sector kinds with explicit values; the numbers jump from 1 to 10.
 */
namespace BrilaTro.Models;

public enum RetailSectorType
{
    StandardRetail = 0,
    Clothing = 1,
    Market = 10,
    Footwear = 11,
    Cosmetics = 12,
    Electronics = 13
}
