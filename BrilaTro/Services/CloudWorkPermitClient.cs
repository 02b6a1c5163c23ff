/*
 * Defines the data shapes for a signed work permit, plus the local code that verifies and stores
 * it. WorkPermitCrypto checks an RSA SHA-256 signature over a payload string against an embedded
 * public key, and can rebuild a fixed-order JSON string from a grant's fields. WorkPermitStore
 * serializes a WorkPermitLocalState to JSON, encrypts it with Windows DPAPI and a fixed entropy,
 * and writes it under the machine-wide or the per-user application data folder. Loading tries
 * those same folders and both protection scopes in turn, and the store keeps its last save error
 * and path in static properties.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    /// <summary>
    /// Grant as held locally. PayloadJson and SignatureBase64 keep the signed text and its
    /// signature so they can be passed to VerifyPayloadSignature.
    /// </summary>
    public sealed class WorkPermitGrant
    {
        public DateTime ServerUtc { get; set; }
        public DateTime IssuedAtUtc { get; set; }
        public DateTime ValidUntilUtc { get; set; }
        public string LicenseId { get; set; }
        public bool Active { get; set; }
        public string Nonce { get; set; }
        public string TenantId { get; set; }
        public string FirmaId { get; set; }
        public string DeviceCode { get; set; }
        public string PayloadJson { get; set; }
        public string SignatureBase64 { get; set; }
    }

    /// <summary>
    /// This whole object, grant included, is what WorkPermitStore serializes and encrypts to disk.
    /// </summary>
    public sealed class WorkPermitLocalState
    {
        public WorkPermitGrant Grant { get; set; }
        public DateTime LastTrustedServerUtc { get; set; }
        public DateTime LastSeenWallUtc { get; set; }
    }

    public sealed class WorkPermitEvaluation
    {
        public WorkPermitKind Kind { get; set; }
        public WorkPermitFailureReason Reason { get; set; }
        public string Message { get; set; }
        public TimeSpan RemainingOffline { get; set; }
        public bool NeedsOnlineRefresh { get; set; }
        public WorkPermitGrant Grant { get; set; }
        public int HttpStatus { get; set; }
        public DateTime? LicenseValidUntilUtc { get; set; }
        public int RenewalWarningDays { get; set; }
    }

    public sealed class WorkPermitApiEnvelope
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public WorkPermitApiData Data { get; set; }
    }

    /// <summary>
    /// Wire shape of the API data object. Its timestamps and Ok are nullable, while WorkPermitGrant
    /// uses non-nullable DateTime.
    /// </summary>
    public sealed class WorkPermitApiData
    {
        public DateTime? ServerUtc { get; set; }
        public DateTime? IssuedAtUtc { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public string LicenseId { get; set; }
        public bool Active { get; set; }
        public bool? Ok { get; set; }
        public string Nonce { get; set; }
        public string TenantId { get; set; }
        public string FirmaId { get; set; }
        public string DeviceCode { get; set; }
        public string Payload { get; set; }
        public string Signature { get; set; }
    }

    internal static class WorkPermitCrypto
    {
        /// <summary>Work-permit imzasını doğrulamak için RSA public key (SHA256).</summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>wMIfmcMoZxgGyGO0+Myb8v5MfxhAxzO4H3dM+MNfaD6mq4W2nrCKl41ZWn4A4leMlrXCagS7xq9usdVGNosCaw8kBUQG46EwrDTA6D28U+k2AtcM2EJQinN5RRgYz7PD+3KMOQteP/8kmJP7HDyfsCA70Fkxf7q8byw+Ua7t0x7hfFIUn2LpwZgsK7GDv5KeyljpvuNRA9xXWGLVLJ+InM54wyKTXa2Q4d6O3kBTHXZ+3rpAcOIS3BfhZLTq9ajm1itYDsPhKBzYxOdZ4RFAmMA8kXD0oZQHb0XxxEWZAvw3pcXrXue61dVbGEqxc1FUxcvJiQQzMVVE63okY0rolQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Returns false rather than throwing for blank inputs, malformed base64, a key import
        /// error or a mismatched signature. The payload is hashed as its exact UTF-8 bytes, so any
        /// change in whitespace, field order or escaping makes a valid signature fail.
        /// </summary>
        public static bool VerifyPayloadSignature(string payloadJson, string signatureBase64)
        {
            if (string.IsNullOrWhiteSpace(payloadJson) || string.IsNullOrWhiteSpace(signatureBase64)) return false;
            byte[] sig;
            try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
            catch { return false; }
            byte[] data = Encoding.UTF8.GetBytes(payloadJson);
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the persistent CSP key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    // With RSACryptoServiceProvider, VerifyData here uses PKCS#1 v1.5 padding and
                    // the SHA-256 OID.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch { return false; }
        }

        /// <summary>Imzalı alanlar (sırayla canonical string).</summary>
        public static string BuildCanonicalPayload(WorkPermitGrant grant)
        {
            // A null grant gives an empty string, which VerifyPayloadSignature rejects as blank.
            if (grant == null) return string.Empty;
            StringBuilder sb = new StringBuilder(256);
            sb.Append('{');
            // Only the first field skips the leading comma. The output has no whitespace:
            // {"serverUtc":"...","issuedAtUtc":"...",...,"deviceCode":"..."}.
            Append(sb, "serverUtc", ToIso(grant.ServerUtc), true);
            Append(sb, "issuedAtUtc", ToIso(grant.IssuedAtUtc), false);
            Append(sb, "validUntilUtc", ToIso(grant.ValidUntilUtc), false);
            Append(sb, "licenseId", grant.LicenseId ?? string.Empty, false);
            // active and ok are written raw as JSON booleans. ok is always true, whatever the
            // grant holds.
            Append(sb, "active", grant.Active ? "true" : "false", false, true);
            Append(sb, "ok", "true", false, true);
            Append(sb, "nonce", grant.Nonce ?? string.Empty, false);
            Append(sb, "tenantId", grant.TenantId ?? string.Empty, false);
            Append(sb, "firmaId", grant.FirmaId ?? string.Empty, false);
            Append(sb, "deviceCode", grant.DeviceCode ?? string.Empty, false);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// With raw=true the value is appended unquoted and unescaped; otherwise it is run through
        /// JsonEscape and quoted.
        /// </summary>
        private static void Append(StringBuilder sb, string name, string value, bool first, bool raw = false)
        {
            if (!first) sb.Append(',');
            sb.Append('"').Append(name).Append('"').Append(':');
            if (raw) sb.Append(value);
            else { sb.Append('"').Append(JsonEscape(value)).Append('"'); }
        }

        private static string ToIso(DateTime utc)
        {
            // Unspecified and Local values are relabeled as UTC without shifting the clock time,
            // so a Local 10:00 comes out as 10:00 with a Z suffix. ToUniversalTime then has
            // nothing to convert, and "o" gives seven fractional digits, for example
            // T10:00:00.0000000Z.
            DateTime u = utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return u.ToUniversalTime().ToString("o");
        }

        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Only backslashes and double quotes are escaped, so a"b\c becomes a\"b\\c.
            // Backslashes are doubled first so the backslash added before a quote is not doubled
            // again.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }

    internal static class WorkPermitStore
    {
        /// <summary>
        /// The same file name is used in both candidate directories.
        /// </summary>
        private const string FileName = "om.runtime.bin";

        /// <summary>Son diske yazma hatası (UI / telemetri için; operatöre genelde gösterilmez).</summary>
        public static string LastSaveError { get; private set; }
        /// <summary>
        /// Full path of the last successful save. TrySave resets it to null at the start of every
        /// call.
        /// </summary>
        public static string LastSavePath { get; private set; }

        private static string MachineDirectory
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaTro", "Runtime"); }
        }

        private static string UserDirectory
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro", "Runtime"); }
        }

        /// <summary>
        /// This order sets priority: for both loading and saving, the machine-wide folder comes
        /// before the per-user one.
        /// </summary>
        private static string[] CandidateDirectories()
        {
            return new[] { MachineDirectory, UserDirectory };
        }

        /// <summary>
        /// The first file that decrypts and deserializes to a state with a grant wins. A usable
        /// machine-wide file therefore hides any per-user copy.
        /// </summary>
        public static bool TryLoad(out WorkPermitLocalState state)
        {
            state = null;
            foreach (string dir in CandidateDirectories())
            {
                if (TryLoadPath(System.IO.Path.Combine(dir, FileName), out state))
                    return true;
            }
            return false;
        }

        public static bool TrySave(WorkPermitLocalState state)
        {
            LastSaveError = null;
            LastSavePath = null;
            // A state without a grant is refused before anything is written. The load side also
            // discards states that have no grant.
            if (state == null || state.Grant == null)
            {
                LastSaveError = "grant-null";
                return false;
            }

            byte[] plain;
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(state);
                plain = System.Text.Encoding.UTF8.GetBytes(json);
            }
            catch (Exception ex)
            {
                LastSaveError = "serialize:" + ex.GetType().Name + ":" + Truncate(ex.Message);
                LogStore("save-serialize-fail", LastSaveError);
                return false;
            }

            // Up to four attempts, in this order: machine folder with LocalMachine scope, machine
            // folder with CurrentUser scope, then the per-user folder with the same two scopes.
            // The first success ends the loop.
            string[] dirs = CandidateDirectories();
            DataProtectionScope[] scopes = new[] { DataProtectionScope.LocalMachine, DataProtectionScope.CurrentUser };
            for (int d = 0; d < dirs.Length; d++)
            {
                for (int s = 0; s < scopes.Length; s++)
                {
                    string attemptError;
                    if (TrySavePath(dirs[d], plain, scopes[s], out attemptError))
                    {
                        LastSavePath = System.IO.Path.Combine(dirs[d], FileName);
                        LastSaveError = null;
                        LogStore("save-ok", "scope=" + scopes[s].ToString() + " path=" + LastSavePath);
                        return true;
                    }

                    // Each failure overwrites LastSaveError. After a total failure it describes
                    // only the last attempt, the per-user folder with CurrentUser scope.
                    LastSaveError = attemptError;
                    LogStore("save-try-fail", attemptError);
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the file from both folders. A delete error in one folder is swallowed and the
        /// other folder is still tried.
        /// </summary>
        public static void Clear()
        {
            string[] dirs = CandidateDirectories();
            for (int d = 0; d < dirs.Length; d++)
            {
                try
                {
                    string path = System.IO.Path.Combine(dirs[d], FileName);
                    if (System.IO.File.Exists(path))
                        System.IO.File.Delete(path);
                }
                catch { }
            }
        }

        private static bool TryLoadPath(string path, out WorkPermitLocalState state)
        {
            state = null;
            try
            {
                if (!System.IO.File.Exists(path))
                    return false;
                byte[] cipher = System.IO.File.ReadAllBytes(path);
                // An empty file counts as absent, not as a decryption error.
                if (cipher == null || cipher.Length == 0)
                    return false;

                // The file does not record which scope encrypted it, so both scopes are tried in
                // order.
                DataProtectionScope[] scopes = new[] { DataProtectionScope.LocalMachine, DataProtectionScope.CurrentUser };
                for (int i = 0; i < scopes.Length; i++)
                {
                    try
                    {
                        byte[] plain = ProtectedData.Unprotect(cipher, GetEntropy(), scopes[i]);
                        string json = System.Text.Encoding.UTF8.GetString(plain);
                        state = Newtonsoft.Json.JsonConvert.DeserializeObject<WorkPermitLocalState>(json, CloudApiJson.SerializerSettings);
                        // A payload that decrypts but holds no grant moves on to the next scope.
                        if (state == null || state.Grant == null)
                        {
                            state = null;
                            continue;
                        }

                        return true;
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // Farklı scope / eski şifreleme — sonraki scope;
                    }
                }

                return false;
            }
            catch
            {
                // Any other exception, such as an IO error or invalid JSON, ends this path at once
                // without trying the remaining scope. TryLoad then moves to the next directory.
                state = null;
                return false;
            }
        }

        private static bool TrySavePath(string directory, byte[] plain, DataProtectionScope scope, out string error)
        {
            error = null;
            string path = System.IO.Path.Combine(directory, FileName);
            try
            {
                // Creates the folder if needed. A failure here, such as access denied on the
                // machine folder, lands in the catch, and TrySave then tries the next combination.
                System.IO.Directory.CreateDirectory(directory);
                byte[] cipher = System.Security.Cryptography.ProtectedData.Protect(
                    plain,
                    GetEntropy(),
                    scope);

                // The ciphertext goes to a side file first, so a failed write does not truncate an
                // existing good file.
                string tmp = path + ".tmp";
                System.IO.File.WriteAllBytes(tmp, cipher);
                if (System.IO.File.Exists(path))
                {
                    try
                    {
                        // File.Replace swaps in the temp file without keeping a backup. If it
                        // throws, the fallback copies over the target and then removes the temp
                        // file.
                        System.IO.File.Replace(tmp, path, null);
                    }
                    catch
                    {
                        System.IO.File.Copy(tmp, path, true);
                        try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                    }
                }
                else
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    System.IO.File.Move(tmp, path);
                }

                // Success also requires the target to exist and be non-empty after the replace or
                // move.
                bool ok = System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 0;
                return ok;
            }
            catch (Exception ex)
            {
                // The error text holds the scope, the path and the exception type with a shortened
                // message. TrySave logs it and keeps it in LastSaveError.
                error = scope.ToString() + " " + path + " " + ex.GetType().Name + ":" + Truncate(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Every failure is swallowed, so logging can never break a save.
        /// </summary>
        private static void LogStore(string evt, string detail)
        {
            try
            {
                string logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                System.IO.Directory.CreateDirectory(logDir);
                string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    + " | WorkPermitStore evt=" + evt + " " + Truncate(detail)
                    + Environment.NewLine;
                // Always writes to work-permit.log in the per-user logs folder, whichever runtime
                // folder was used.
                SafeFileLogger.AppendText(System.IO.Path.Combine(logDir, "work-permit.log"), line, null);
            }
            catch
            {
            }
        }

        private static string Truncate(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Newlines become spaces so each entry stays on one log line, and the result is capped
            // at 240 characters.
            string one = s.Replace("\r", " ").Replace("\n", " ");
            return one.Length > 240 ? one.Substring(0, 240) : one;
        }

        private static byte[] GetEntropy()
        {
            // Protect and Unprotect must get the same entropy bytes. A file protected with other
            // entropy throws CryptographicException on load and is skipped for that scope.
            return System.Text.Encoding.UTF8.GetBytes("BrilaTro.WorkPermit.v1");
        }
    }

    internal sealed class WorkPermitInterpretedResponse
    {
        public bool CanAcceptGrant { get; set; }
        public bool ShouldClearGrant { get; set; }
        public bool IsTransient { get; set; }
        public WorkPermitFailureReason Reason { get; set; }
        public string Message { get; set; }
    }
}
