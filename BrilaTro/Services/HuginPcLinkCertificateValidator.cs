/*
 * Decides whether the device's TLS server certificate is accepted. When a thumbprint is
 * configured, it pins the certificate by exact match after normalization. With no thumbprint, a
 * certificate with no policy errors passes. A certificate with errors passes only when the target
 * host is loopback or a private or link-local address.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace BrilaTro.Services
{
    internal static class HuginPcLinkCertificateValidator
    {
        public static bool Validate(string requestHost, string expectedThumbprint, HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null)
                return false;

            // Normalizing both sides lets "ab:cd ef" and "ABCDEF" compare equal. A blank setting
            // normalizes to "", which turns pinning off.
            string expected = NormalizeThumbprint(expectedThumbprint);
            if (!string.IsNullOrEmpty(expected))
            {
                string actual = NormalizeThumbprint(certificate.Thumbprint);
                // A configured thumbprint decides alone: a matching self-signed certificate
                // passes, and a non-matching one fails even when sslPolicyErrors is None.
                return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
            }

            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;

            // An explicit requestHost wins; the request URI's host is used only when requestHost
            // is blank.
            string host = requestHost;
            if (string.IsNullOrWhiteSpace(host) && request != null && request.RequestUri != null)
                host = request.RequestUri.Host;

            return IsPrivateOrLocalHost(host);
        }

        public static bool IsPrivateOrLocalHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            // Brackets are stripped so "[::1]" matches the loopback check below.
            host = host.Trim().Trim('[', ']');

            // Only these three literals count as loopback; other 127.x addresses and any DNS name
            // other than "localhost" fall through and return false.
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("::1", StringComparison.OrdinalIgnoreCase))
                return true;

            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
                return false;

            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
                    return true;

                if (b.Length > 0 && (b[0] & 0xFE) == 0xFC) // fc00::/7
                    return true;

                return false;
            }

            if (b.Length != 4)
                return false;

            if (b[0] == 10)
                return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                return true;
            if (b[0] == 192 && b[1] == 168)
                return true;
            if (b[0] == 169 && b[1] == 254)
                return true;

            return false;
        }

        public static string NormalizeThumbprint(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            // Separators are removed and the case is folded, so "ab:cd-ef 12" becomes "ABCDEF12".
            return value.Replace(" ", "")
                .Replace(":", "")
                .Replace("-", "")
                .Trim()
                .ToUpperInvariant();
        }
    }
}
