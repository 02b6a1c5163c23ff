/*
 * Supplies a stable hardware identifier. A stored value is kept; otherwise the first qualifying
 * adapter MAC is used, and the machine name is the last resort.
 */
using System;
using System.Net.NetworkInformation;

namespace BrilaTro.Services
{
    internal static class HuginPcLinkHardwareId
    {
        /// <summary>
        /// Uses the MAC of the first up, non-loopback adapter; fallback is derived from the machine name.
        /// </summary>
        public static string ResolveOrCreate(string existing)
        {
            // A stored value always wins, so an identifier saved once survives adapter changes.
            if (!string.IsNullOrWhiteSpace(existing))
                return existing.Trim();

            try
            {
                // Adapters are taken in the order the OS returns them, and the first that passes
                // every filter decides the result.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic == null)
                        continue;
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    PhysicalAddress pa = nic.GetPhysicalAddress();
                    if (pa == null)
                        continue;

                    byte[] bytes = pa.GetAddressBytes();
                    // Adapters reporting fewer than six address bytes, such as an empty address,
                    // are skipped.
                    if (bytes == null || bytes.Length < 6)
                        continue;

                    // Formats as uppercase hex pairs, e.g. bytes 00 1A 2B 3C 4D 5E give
                    // "00:1A:2B:3C:4D:5E".
                    return string.Join(":", Array.ConvertAll(bytes, delegate(byte b) { return b.ToString("X2"); }));
                }
            }
            catch
            {
                // ignore
            }

            // Reached when no adapter qualifies or when enumeration throws; the result is "PC-"
            // followed by the machine name.
            return "PC-" + Environment.MachineName;
        }
    }
}
