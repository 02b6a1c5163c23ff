// Stand-in certificates made at start: a root CA (handed to ProPay at pairing) and a leaf for
// 127.0.0.1/localhost signed by it, served by every TLS endpoint of the device stand-ins.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Devices;

sealed class Certs
{
    public readonly X509Certificate2 Root, Leaf;
    public readonly string RootPem;

    public Certs()
    {
        var now = DateTimeOffset.UtcNow;
        using var rootKey = RSA.Create(2048);
        var rootReq = new CertificateRequest("CN=Device Stand-in Root CA", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        rootReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        Root = rootReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
        RootPem = Root.ExportCertificatePem();

        var leafKey = RSA.Create(2048);
        var leafReq = new CertificateRequest("CN=127.0.0.1", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        san.AddDnsName("127.0.0.1"); // Mono matches an IP host only against DNS names
        leafReq.CertificateExtensions.Add(san.Build());
        leafReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        leafReq.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var serial = new byte[8];
        RandomNumberGenerator.Fill(serial);
        using var signed = leafReq.Create(Root, now.AddDays(-1), now.AddYears(2), serial);
        // Round trip through PKCS#12 so that the TLS stack gets a certificate with a usable private key.
        Leaf = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(leafKey).Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Mono's ClientWebSocket validates wss certificates against Mono's trust store only (the
    /// program's own root check is not called there), so the root is put into the user's Mono store,
    /// named by its OpenSSL subject hash, until the stand-in stops. Returns the file written, or null.</summary>
    public string TrustForMono()
    {
        try
        {
            var psi = new ProcessStartInfo("openssl", "x509 -noout -subject_hash") { RedirectStandardInput = true, RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            p.StandardInput.Write(RootPem);
            p.StandardInput.Close();
            string hash = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, hash + ".0");
            File.WriteAllText(file, RootPem);
            return file;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Root CA not added to Mono's trust store: " + ex.Message);
            return null;
        }
    }
}
