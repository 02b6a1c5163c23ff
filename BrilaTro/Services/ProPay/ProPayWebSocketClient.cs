using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services.ProPay
{
    /// <summary>
    /// Static class: LastTlsDetail and the gate are process-wide, so every caller in the process
    /// shares both.
    /// </summary>
    internal static class ProPayWebSocketClient
    {
        // Sabit eşleştirme portu.
        public const int PairPort = 3001;

        /// <summary>
        /// Son failed handshake'in TLS/sertifika/hostname detayı — FAILED log'una eklenir.
        /// </summary>
        internal static string LastTlsDetail;

        // Aynı anda yalnız tek operasyonel TLS el sıkışması yapılsın.
        private static readonly SemaphoreSlim WssValidationGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Outcome of pairing or of the readiness test; ErrorMessage is user-facing text and is
        /// left null on success.
        /// </summary>
        public class PairResult
        {
            public bool IsSuccess { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Returned by SendOperationAsync as received from the session; this class never sets these
        /// fields itself.
        /// </summary>
        public class ProPayCallResult
        {
            public bool IsSuccess { get; set; }
            public bool BatchSummaryPending { get; set; }
            public string ErrorMessage { get; set; }
            public string Status { get; set; }
            public string DeviceStatus { get; set; }
            public string DeviceMessage { get; set; }
            public string RawResponse { get; set; }
            public IDictionary<string, object> Response { get; set; }
        }

        public static async Task<PairResult> PairAsync(string ip, string deviceName, string macAddress, int pairPort)
        {
            // Out-of-range ports are rejected before any network work; e.g. 0 or 70000 returns
            // immediately with nothing logged.
            if (pairPort < 1 || pairPort > 65535)
            {
                return new PairResult { IsSuccess = false, ErrorMessage = "Eşleştirme portu 1 ile 65535 arasında olmalıdır." };
            }

            // The MAC is masked in the log, while the IP and port are logged as given.
            ProPayLogger.Log($"PROPAY PAIR START. IP: {ip}, Port: {pairPort}, MAC: {MaskMac(macAddress)}");
            var url = new Uri($"ws://{ip}:{pairPort}/orders");
            ProPayLogger.Log($"PAIR URL = {url}");

            using (var ws = new ClientWebSocket())
            {
                // One token covers connect, send and receive together, so a slow connect leaves
                // less of the 15 seconds for the reply.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                try
                {
                    await ws.ConnectAsync(url, cts.Token);

                    // Request shape: a "pair" type, with deviceName and macAddress nested under
                    // data.
                    var requestObj = new
                    {
                        type = "pair",
                        data = new
                        {
                            deviceName = deviceName,
                            macAddress = macAddress
                        }
                    };

                    var json = ProPayJson.Serialize(requestObj);
                    var bytes = Encoding.UTF8.GetBytes(json);
                    // The request goes out as a single complete text frame (endOfMessage true).
                    await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);

                    // ReadTextAsync returns null when the device answers with a close frame; that
                    // null is turned into an empty string so the later steps always receive a
                    // string.
                    var responseStr = await ReadTextAsync(ws, cts.Token) ?? "";

                    // Only the byte length of the reply is logged, not its content, because the
                    // reply carries the pairing id and root CA.
                    ProPayLogger.Log($"PAIR RESPONSE RECEIVED. Length: {Encoding.UTF8.GetByteCount(responseStr)}");

                    var responseObj = ProPayJson.Deserialize(responseStr);

                    // A reply that does not parse, or that matches neither branch below, falls
                    // through to the generic invalid-response result.
                    if (responseObj != null)
                    {
                        var type = ProPayJson.GetString(responseObj, "type");
                        var status = ProPayJson.GetString(responseObj, "status");
                        ProPayLogger.Log("PAIR RESPONSE STATUS = " + status);

                        // Type and status must both match exactly and case-sensitively; a success
                        // status with any other type ends at the invalid-response result.
                        if (type == "pair" && status == "success")
                        {
                            var data = ProPayJson.GetDictionary(responseObj, "data");
                            if (data != null)
                            {
                                var isSuccess = ProPayJson.GetBool(data, "success");
                                // Compared with true, so a missing or non-true value is treated as
                                // failure and falls through to the invalid-response result.
                                if (isSuccess == true)
                                {
                                    var pairingId = ProPayJson.GetString(data, "pairingId");
                                    var rootCaPem = ProPayJson.GetString(data, "rootCAPEM");
                                    var reconnectUrl = ProPayJson.GetString(data, "reconnectUrl");
                                    var deviceSerial = ProPayJson.GetString(data, "deviceSerial");

                                    // Eşleştirme uçtan uca tamamlanmadan .ini'ye KAYDEDİLMEZ.
                                    var missing = new List<string>();
                                    // Every missing field is collected so the error names all of
                                    // them at once, e.g. "rootCAPEM, deviceSerial". Nothing has
                                    // been written at this point.
                                    if (string.IsNullOrWhiteSpace(pairingId)) missing.Add("pairingId");
                                    if (string.IsNullOrWhiteSpace(rootCaPem)) missing.Add("rootCAPEM");
                                    if (string.IsNullOrWhiteSpace(reconnectUrl)) missing.Add("reconnectUrl");
                                    if (string.IsNullOrWhiteSpace(deviceSerial)) missing.Add("deviceSerial");
                                    if (missing.Count > 0)
                                    {
                                        var missingText = string.Join(", ", missing);
                                        ProPayLogger.Log("PAIR RESPONSE MISSING FIELDS: " + missingText);
                                        return new PairResult
                                        {
                                            IsSuccess = false,
                                            ErrorMessage = "Eşleştirme cevabında zorunlu alan eksik: " + missingText + ". Eşleşme kaydı yazılmadı."
                                        };
                                    }
                                    // The serial and reconnect URL are logged only after all
                                    // required fields are known to be present.
                                    ProPayLogger.Log($"DEVICE SERIAL = {deviceSerial}");
                                    ProPayLogger.Log($"RECONNECT URL = {reconnectUrl}");

                                    // rootCAPEM düz metinle yazılmaz; korumalı olarak saklanır.
                                    string protectedRootCa = ProPayProtectedText.Protect(rootCaPem);
                                    // The protected text is read back at once and must decrypt to
                                    // exactly the original PEM. TryLoadOperationalEndpoint later
                                    // depends on Unprotect returning this PEM, so if protection
                                    // yields nothing or does not reverse, pairing stops before any
                                    // settings are touched.
                                    if (string.IsNullOrWhiteSpace(protectedRootCa) ||
                                        ProPayProtectedText.Unprotect(protectedRootCa) != rootCaPem)
                                    {
                                        ProPayLogger.Log("PROPAY ROOT CA PROTECT FAILED");
                                        return new PairResult { IsSuccess = false, ErrorMessage = "ProPay güvenlik sertifikası güvenli şekilde saklanamadığı için eşleştirme tamamlanamadı." };
                                    }

                                    // Rollback için önceki eşleşmeyi al.
                                    var previous = ProPayIniSettings.Load();

                                    // A second Load is the object that gets modified and saved,
                                    // while previous is kept for restoring. Settings not assigned
                                    // below keep their loaded values.
                                    var settings = ProPayIniSettings.Load();
                                    settings.Ip = ip;
                                    settings.PairPort = pairPort;
                                    settings.DeviceName = deviceName;
                                    settings.MacAddress = macAddress;
                                    settings.PairingId = pairingId;
                                    settings.ReconnectUrl = reconnectUrl;
                                    settings.DeviceSerial = deviceSerial;
                                    settings.RootCaEnc = protectedRootCa;
                                    // All pairing fields are saved together.
                                    // TryLoadOperationalEndpoint later rejects a stored reconnect
                                    // URL whose scheme is not wss.
                                    ProPayIniSettings.Save(settings);

                                    // Yaz-oku kontrolü: değerlerin diskten geri okunduğunu doğrula.
                                    var verification = ProPayIniSettings.Load();
                                    // Any mismatch after reading back writes the earlier settings
                                    // again and reports failure. IP, port, device name and MAC are
                                    // not part of this check.
                                    if (verification.PairingId != pairingId ||
                                        verification.ReconnectUrl != reconnectUrl ||
                                        verification.DeviceSerial != deviceSerial ||
                                        string.IsNullOrWhiteSpace(verification.RootCaEnc) ||
                                        verification.RootCaEnc != protectedRootCa)
                                    {
                                        ProPayIniSettings.Save(previous);
                                        ProPayLogger.Log("PROPAY PAIR SAVE FAILED. Previous pairing restored.");
                                        return new PairResult { IsSuccess = false, ErrorMessage = "ProPay eşleştirme bilgileri kaydedilemedi. Mevcut eşleşme korundu." };
                                    }

                                    // Kayıt doğrulandı; pair WSS kapatma hatası sonucu bozmaz.
                                    try
                                    {
                                        // Closing happens only after the save is verified, so a
                                        // close error is just logged. CancellationToken.None keeps
                                        // the close from being cut short by the 15-second token.
                                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Pairing Complete", CancellationToken.None);
                                    }
                                    catch (Exception closeEx)
                                    {
                                        ProPayLogger.Log("PROPAY PAIR WS CLOSE: " + closeEx.Message);
                                    }

                                    return new PairResult { IsSuccess = true };
                                }
                            }
                        }
                        else if (status == "error")
                        {
                            // A status of "error" returns the device's own message, or a default
                            // text when it sends none; type is not checked on this branch.
                            var message = ProPayJson.GetString(responseObj, "message") ?? "Bilinmeyen hata.";
                            return new PairResult { IsSuccess = false, ErrorMessage = message };
                        }
                    }

                    // Reached for unparsable replies, unexpected type/status combinations, a
                    // missing data object, or data.success not true.
                    return new PairResult { IsSuccess = false, ErrorMessage = "Cihazdan geçersiz cevap alındı." };
                }
                catch (Exception ex)
                {
                    // Connect errors, the 15-second timeout, send/receive failures and exceptions
                    // from the settings or protection helpers all land here. The detailed message
                    // goes to the log, and the user sees a fixed hint.
                    ProPayLogger.Log("PROPAY PAIR ERROR: " + ex.Message);
                    return new PairResult { IsSuccess = false, ErrorMessage = "ProPay cihazına eşleştirme isteği gönderilemedi. Cihazın Servis > Harici Entegrasyon ekranında olduğunu ve IP bilgisini kontrol edin." };
                }
            }
        }

        /// <summary>
        /// Logs the stored reconnect URL and its port, then returns the session's readiness check
        /// with a 20-second limit. The logging step only writes to the log; the outcome comes
        /// entirely from EnsureReadyAsync.
        /// </summary>
        public static Task<PairResult> TestConnectionAsync()
        {
            // Kayıtlı reconnectUrl ve portu yalnız log'a yazılır.
            string currentReconnectUrl = ProPayIniSettings.Load().ReconnectUrl ?? "";
            Uri reconnectUri;
            // A relative or malformed stored value falls to the else branch and is logged
            // verbatim; an absolute URI with explicit port 3002 logs PORT = 3002.
            if (Uri.TryCreate(currentReconnectUrl, UriKind.Absolute, out reconnectUri))
            {
                ProPayLogger.Log("PROPAY TEST URL = " + reconnectUri + " PORT = " + reconnectUri.Port);
            }
            else
            {
                ProPayLogger.Log("PROPAY TEST URL = " + (string.IsNullOrWhiteSpace(currentReconnectUrl) ? "(kayıtlı reconnectUrl yok)" : currentReconnectUrl));
            }

            return ProPaySession.EnsureReadyAsync(TimeSpan.FromSeconds(20));
        }

        /// <summary>
        /// Pass-through: the body, the predicate that recognises a terminal message, and the token
        /// go unchanged to the session's SendAsync.
        /// </summary>
        public static Task<ProPayCallResult> SendOperationAsync(object body, Func<IDictionary<string, object>, bool> isTerminal, CancellationToken cancellationToken)
        {
            return ProPaySession.SendAsync(body, isTerminal, cancellationToken);
        }

        /// <summary>
        /// Turns the stored pairing into the wss URI and pinned root certificate needed by
        /// OpenOperationalSocketAsync. It returns false with a user-facing error at the first
        /// failed check, in this order: missing URL or protected root, empty decrypted PEM,
        /// unparsable certificate, then a non-absolute or non-wss URL. Because the URL is checked
        /// last, certificate and uri may already be set on a false return, so only error is
        /// meaningful then.
        /// </summary>
        internal static bool TryLoadOperationalEndpoint(out Uri uri, out X509Certificate2 certificate, out string error)
        {
            uri = null;
            certificate = null;
            // Defaults for the early returns; error stays empty on success.
            error = "";
            var s = ProPayIniSettings.Load();
            if (string.IsNullOrWhiteSpace(s.ReconnectUrl) || string.IsNullOrWhiteSpace(s.RootCaEnc))
            {
                error = "Bağlantı bilgileri eksik. Önce eşleştirme yapın.";
                return false;
            }

            // An empty result from Unprotect is reported as a missing certificate rather than as a
            // parse error.
            var pem = ProPayProtectedText.Unprotect(s.RootCaEnc);
            if (string.IsNullOrWhiteSpace(pem))
            {
                error = "Sertifika bulunamadı.";
                return false;
            }

            try
            {
                // The PEM text's UTF-8 bytes are passed straight to the X509Certificate2
                // constructor; a parse failure is logged and turned into an error result.
                certificate = new X509Certificate2(Encoding.UTF8.GetBytes(pem));
            }
            catch (Exception ex)
            {
                ProPayLogger.Log("CERTIFICATE PARSE ERROR: " + ex.Message);
                error = "Kaydedilmiş sertifika okunamadı.";
                return false;
            }

            if (!Uri.TryCreate(s.ReconnectUrl, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
            {
                error = "Geçersiz Reconnect URL.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a wss connection whose TLS server certificate is checked against the pinned root,
        /// under the caller's token plus a timeout. On success the connected socket is returned and
        /// the caller owns it from then on. On failure the socket is aborted and disposed, a
        /// classified reason is logged, and the exception is rethrown.
        /// </summary>
        internal static async Task<ClientWebSocket> OpenOperationalSocketAsync(Uri uri, X509Certificate2 expectedCert, TimeSpan timeout, CancellationToken cancellationToken)
        {
            bool acquired = false;
            var originalCallback = ServicePointManager.ServerCertificateValidationCallback;
            ClientWebSocket ws = null;
            // Cleared for each attempt so DescribeConnectionFailure does not report a reason left
            // over from an earlier connection.
            LastTlsDetail = "";

            try
            {
                // Waiting honours the caller's token; if it is cancelled here, acquired stays
                // false and finally does not release a slot it never took.
                await WssValidationGate.WaitAsync(cancellationToken);
                acquired = true;

                ws = new ClientWebSocket();

                // Global sertifika callback'i yalnızca bu operasyonel el sıkışması süresince
                // geçici olarak pinned-root denetimine yönlendirilir.
                ServicePointManager.ServerCertificateValidationCallback = CreateCertificateCallback(uri, expectedCert, originalCallback);

                // The linked source ends the connect on whichever comes first, the caller's
                // cancellation or the timeout; e.g. with a 10 s timeout and the caller cancelling
                // at 3 s, the connect stops at 3 s.
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutCts.CancelAfter(timeout);
                    await ws.ConnectAsync(uri, timeoutCts.Token);
                }

                ProPayLogger.Log("PROPAY WSS CONNECTED " + uri);
                // Returning inside try still runs finally, so the global callback is restored as
                // soon as the handshake is done.
                return ws;
            }
            catch (Exception connectEx)
            {
                // This reads the LastTlsDetail set by the callback during this attempt, so it must
                // run before anything else clears that field.
                ProPayLogger.Log("PROPAY WSS CONNECTION FAILED = " + DescribeConnectionFailure(connectEx));
                ProPayLogger.Log("PROPAY WSS EXCEPTION = " + connectEx);
                // Abort and Dispose are each guarded so that cleanup errors cannot replace the
                // original exception rethrown below.
                try { if (ws != null) { ws.Abort(); } } catch { }
                try { if (ws != null) { ws.Dispose(); } } catch { }
                throw;
            }
            finally
            {
                // Global callback eski haline döndürülür.
                ServicePointManager.ServerCertificateValidationCallback = originalCallback;
                // Validation kilidi eşzamanlı TLS el sıkışmalarını sınırlar.
                if (acquired) { WssValidationGate.Release(); }
            }
        }

        // Yalnız operasyonel bağlantı: /orders path'i + beklenen host/port.
        private static bool IsOperationalHandshake(object sender, Uri expected)
        {
            // Only an HttpWebRequest sender can match. Any other sender, or a missing URI, returns
            // false, and the handshake then goes to the original callback.
            var request = sender as HttpWebRequest;
            if (request == null || request.RequestUri == null || expected == null)
            {
                return false;
            }

            var actual = request.RequestUri;
            // Host is compared ignoring case and port exactly. The scheme is not compared, so the
            // path check below is what tells this endpoint apart from others on the same host and
            // port.
            if (!string.Equals(actual.Host, expected.Host, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (actual.Port != expected.Port)
            {
                return false;
            }
            // The path must be exactly /orders, ignoring case; query strings are not part of
            // AbsolutePath, so they do not affect the match.
            return string.Equals(actual.AbsolutePath, "/orders", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the temporary process-wide callback. Matching handshakes go through the
        /// pinned-root checks. All others get the previous callback's answer, or, when none was
        /// installed, pass only if the platform reported no policy errors.
        /// </summary>
        private static RemoteCertificateValidationCallback CreateCertificateCallback(Uri uri, X509Certificate2 expectedCert, RemoteCertificateValidationCallback originalCallback)
        {
            return (sender, certificate, chain, sslPolicyErrors) =>
            {
                // Yalnız operasyonel el sıkışması pinned rootCAPEM'e karşı denetlenir.
                // rootCAPEM eşleşmiyorsa işlem başlamadan FAILED döner.
                if (IsOperationalHandshake(sender, uri))
                {
                    // Its verdict replaces the platform's; inside TrustsPinnedRoot the
                    // sslPolicyErrors flags only feed the hostname log line.
                    return TrustsPinnedRoot(certificate, chain, expectedCert, sslPolicyErrors, uri);
                }

                // Başka istekler etkilenmez: orijinal davranış korunur.
                return originalCallback == null ? sslPolicyErrors == SslPolicyErrors.None : originalCallback(sender, certificate, chain, sslPolicyErrors);
            };
        }

        /// <summary>
        /// Accepts the server certificate when it and the pinned root are both within their
        /// validity dates and ChainTerminatesAtRoot links the leaf to the pin. It logs the leaf,
        /// the pin and every chain element with SHA-256 fingerprint and CA flag. Each rejection
        /// path leaves a reason in LastTlsDetail.
        /// </summary>
        private static bool TrustsPinnedRoot(X509Certificate certificate, X509Chain peerChain, X509Certificate2 expectedCert, SslPolicyErrors sslPolicyErrors, Uri uri)
        {
            // A missing server certificate or missing pin rejects at once.
            if (certificate == null || expectedCert == null)
            {
                LastTlsDetail = "rootCAPEM doğrulanamadı (sunucu sertifikası yok)";
                ProPayLogger.Log("CHAIN VALIDATION = FAILED (no server certificate)");
                return false;
            }

            // The callback may hand over a plain X509Certificate. A copy is then made as
            // X509Certificate2 for the checks, and it is disposed in finally only when created
            // here.
            var leaf = certificate as X509Certificate2;
            bool ownsLeaf = false;
            if (leaf == null)
            {
                leaf = new X509Certificate2(certificate);
                ownsLeaf = true;
            }
            try
            {
                ProPayLogger.Log("PROPAY TLS REQUEST host=" + uri.Host + " port=" + uri.Port + " subject=" + leaf.Subject + " issuer=" + leaf.Issuer);
                LogCert("PROPAY TLS LEAF", leaf);
                LogCert("PROPAY TLS ROOT PIN", expectedCert);
                // The count is 0 when the platform supplied no chain.
                int chainCount = peerChain == null ? 0 : peerChain.ChainElements.Count;
                ProPayLogger.Log("PROPAY TLS CHAIN COUNT = " + chainCount);
                if (peerChain != null)
                {
                    for (int ci = 0; ci < peerChain.ChainElements.Count; ci++)
                    {
                        LogCert("PROPAY TLS CHAIN " + ci, peerChain.ChainElements[ci].Certificate);
                    }
                }

                // Hostname ayrı loglanır.
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                {
                    ProPayLogger.Log("HOSTNAME = MISMATCH subject=" + leaf.Subject + " host=" + uri.Host);
                }
                else
                {
                    ProPayLogger.Log("HOSTNAME = OK subject=" + leaf.Subject);
                }

                // Zaman geçerliliği: leaf + pinned root.
                var now = DateTime.Now;
                // Compared with DateTime.Now, matching the local-time NotBefore/NotAfter
                // properties; e.g. a leaf that expired yesterday fails here even if chaining would
                // succeed. Intermediates are not date-checked at this step.
                if (now < leaf.NotBefore || now > leaf.NotAfter || now < expectedCert.NotBefore || now > expectedCert.NotAfter)
                {
                    LastTlsDetail = "rootCAPEM doğrulanamadı (Chain Error: NotTimeValid)";
                    ProPayLogger.Log("CHAIN VALIDATION = FAILED (Chain Error: NotTimeValid)");
                    return false;
                }

                // leaf'in pinned rootCAPEM'e terminate etmesi gerekir.
                if (!ChainTerminatesAtRoot(leaf, peerChain, expectedCert))
                {
                    // ChainTerminatesAtRoot may already have recorded a specific chain status; the
                    // generic mismatch text is used only when it did not.
                    if (string.IsNullOrEmpty(LastTlsDetail))
                    {
                        LastTlsDetail = "rootCAPEM doğrulanamadı (Root CA mismatch)";
                    }
                    ProPayLogger.Log("CHAIN VALIDATION = FAILED (" + LastTlsDetail + ") leafIssuer=" + leaf.Issuer + " rootSubject=" + expectedCert.Subject);
                    return false;
                }

                ProPayLogger.Log("PROPAY CHAIN VALIDATION = SUCCESS");
                return true;
            }
            finally
            {
                if (ownsLeaf)
                {
                    leaf.Dispose();
                }
            }
        }

        /// <summary>
        /// Decides whether leaf leads to root using three tiers in order. First comes direct
        /// identity or RSA signature, then an X509Chain build with the pin and server-sent
        /// certificates as extra store, then a manual walk by issuer name with signature checks. A
        /// chain build that ends at the pin but has an untolerated status rejects outright, while
        /// one ending elsewhere falls through to the manual walk.
        /// </summary>
        private static bool ChainTerminatesAtRoot(X509Certificate2 leaf, X509Chain peerChain, X509Certificate2 root)
        {
            // Doğrudan eşleşme: yaprak = kök (thumbprint) veya kökün RSA imzası tutar.
            if (SameCert(leaf, root) || SignatureMatches(leaf, root))
            {
                // Covers a server certificate that is itself the pin, or a leaf signed directly by
                // the pin.
                return true;
            }

            // X509Chain ile pinned root üzerinden güvenin kurulabildiğini teyit et.
            using (var chain = new X509Chain())
            {
                // Revocation is not checked and unknown CAs are allowed because trust here rests
                // on the built chain ending at the pin, which is checked below, rather than on
                // system stores.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreInvalidBasicConstraints
                                                   | X509VerificationFlags.AllowUnknownCertificateAuthority
                                                   | X509VerificationFlags.IgnoreWrongUsage;
                // Kök ve sunucunun gönderdiği ara sertifikalar ExtraStore'a konur.
                chain.ChainPolicy.ExtraStore.Add(root);
                if (peerChain != null)
                {
                    foreach (X509ChainElement ele in peerChain.ChainElements)
                    {
                        chain.ChainPolicy.ExtraStore.Add(ele.Certificate);
                    }
                }

                // Build's boolean is ignored; the element list and the per-element statuses are
                // inspected instead.
                chain.Build(leaf);

                // Accepted only when the last element has the pin's thumbprint, e.g. leaf →
                // intermediate → pin; a chain ending at some other root skips to the manual walk.
                if (chain.ChainElements.Count > 0 && SameCert(chain.ChainElements[chain.ChainElements.Count - 1].Certificate, root))
                {
                    // Tolere edilen durumlar dışındaki her zincir hatası reddedilir.
                    foreach (X509ChainElement ele in chain.ChainElements)
                    {
                        foreach (X509ChainStatus st in ele.ChainElementStatus)
                        {
                            // The tolerated statuses match the relaxed policy above: UntrustedRoot
                            // and PartialChain, plus basic-constraints and usage issues. Anything
                            // else, such as NotTimeValid or NotSignatureValid, rejects and puts
                            // that status in LastTlsDetail.
                            if (st.Status == X509ChainStatusFlags.NoError) continue;
                            if (st.Status == X509ChainStatusFlags.UntrustedRoot) continue;
                            if (st.Status == X509ChainStatusFlags.PartialChain) continue;
                            if (st.Status == X509ChainStatusFlags.InvalidBasicConstraints) continue;
                            if (st.Status == X509ChainStatusFlags.NotValidForUsage) continue;
                            LastTlsDetail = "rootCAPEM doğrulanamadı (Chain Error: " + st.Status + ")";
                            return false;
                        }
                    }
                    return true;
                }
            }

            // Zincir köke ulaşmadıysa üst sertifikalar üzerinden adım adım yürü.
            var byParent = new List<X509Certificate2> { root };
            // Candidate parents are the pin first, then the server's chain elements except the
            // leaf itself, so a name match on the pin is found before a same-named server
            // certificate.
            if (peerChain != null)
            {
                foreach (X509ChainElement ele in peerChain.ChainElements)
                {
                    if (!SameCert(ele.Certificate, leaf))
                    {
                        byParent.Add(ele.Certificate);
                    }
                }
            }

            // Walks upward from the leaf: find a candidate whose subject equals the current issuer
            // and require its signature or identity. The walk returns true on reaching the pin and
            // false on a dead end or a loop.
            X509Certificate2 current = leaf;
            var seen = new List<string> { current.Thumbprint };
            // At most six hops; e.g. leaf → int1 → int2 → pin succeeds on the third hop, while a
            // chain needing more than six returns false.
            for (int hop = 0; hop < 6; hop++)
            {
                X509Certificate2 parent = null;
                foreach (X509Certificate2 c in byParent)
                {
                    if (NameEquals(current.IssuerName, c.SubjectName))
                    {
                        parent = c;
                        break;
                    }
                }
                if (parent == null) { return false; }
                // The parent is chosen by name only and only the first name match is tried, so
                // this check is what proves the link; a same-named certificate with a different
                // key fails here.
                if (!SameCert(current, parent) && !SignatureMatches(current, parent)) { return false; }
                if (SameCert(parent, root)) { return true; }
                // A thumbprint already visited means a naming loop, which ends the walk instead of
                // repeating until the hop limit.
                if (seen.Contains(parent.Thumbprint)) { return false; }
                seen.Add(parent.Thumbprint);
                current = parent;
            }
            return false;
        }

        // Sertifika tanılama logu.
        private static void LogCert(string label, X509Certificate2 cert)
        {
            // The sha256 value covers the whole DER encoding and is what identifies each logged
            // certificate.
            ProPayLogger.Log(label + " subject=" + cert.Subject + " issuer=" + cert.Issuer + " sha256=" + Sha256(cert) + " ca=" + DescribeCertificateAuthority(cert));
        }

        private static string Sha256(X509Certificate2 cert)
        {
            using (var sha = SHA256.Create())
            {
                // Uppercase hex without dashes as produced by BitConverter; this is the SHA-256 of
                // the raw certificate, not the SHA-1 Thumbprint.
                return BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "");
            }
        }

        private static string DescribeCertificateAuthority(X509Certificate2 cert)
        {
            // Reports the first basic-constraints extension: "true" for a CA, "false" otherwise,
            // and "absent" when the certificate has none.
            foreach (var ext in cert.Extensions)
            {
                var bc = ext as X509BasicConstraintsExtension;
                if (bc != null) { return bc.CertificateAuthority ? "true" : "false"; }
            }
            return "absent";
        }

        private static bool SameCert(X509Certificate2 left, X509Certificate2 right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            // Identity is by thumbprint, ignoring case; nulls never match, so a null pin equals
            // nothing.
            return string.Equals(left.Thumbprint, right.Thumbprint, StringComparison.OrdinalIgnoreCase);
        }

        private static bool NameEquals(X500DistinguishedName left, X500DistinguishedName right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            // Names are compared as their decoded text, ignoring case, so the same components in a
            // different order do not match.
            return string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        }

        // child, parent'ın özel anahtarıyla imzalanmış mı?
        private static bool SignatureMatches(X509Certificate2 child, X509Certificate2 parent)
        {
            if (child == null || parent == null)
            {
                return false;
            }
            // Any parse or crypto exception counts as no match.
            try
            {
                byte[] tbs;
                byte[] signature;
                if (!ExtractTbsAndSignature(child.RawData, out tbs, out signature))
                {
                    return false;
                }
                // Only RSA parents are supported, and verification uses SHA-256 with PKCS#1 v1.5
                // padding; a certificate signed any other way yields false.
                using (var rsa = parent.GetRSAPublicKey())
                {
                    if (rsa == null)
                    {
                        return false;
                    }
                    // The signature covers the exact TBS bytes, so they are taken verbatim from
                    // the DER rather than re-encoded.
                    return rsa.VerifyData(tbs, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        // X.509 DER'den TBSCertificate baytlarını ve imza baytlarını ayrıştırır.
        private static bool ExtractTbsAndSignature(byte[] raw, out byte[] tbs, out byte[] signature)
        {
            // Walks the outer DER SEQUENCE: the TBSCertificate, copied with its own tag and
            // length; the signature AlgorithmIdentifier, which is skipped; then the BIT STRING,
            // whose first byte must be 0 unused bits. Only exceptions from ReadDerLength are
            // caught here, and SignatureMatches catches any others.
            tbs = null;
            signature = null;
            // Very short input is rejected before any indexing.
            if (raw == null || raw.Length < 30)
            {
                return false;
            }
            try
            {
                int offset = 0;
                if (raw[offset++] != 0x30) { return false; }
                ReadDerLength(raw, ref offset);
                int tbsStart = offset;
                if (raw[offset++] != 0x30) { return false; }
                int tbsLen = ReadDerLength(raw, ref offset);
                // The total includes the tag and length bytes; e.g. tbsStart 4, a 0x30 tag and
                // length 82 01 F4 (500) leave offset at 8, so tbsTotal = 8 + 500 − 4 = 504.
                int tbsTotal = (offset + tbsLen) - tbsStart;
                tbs = new byte[tbsTotal];
                Buffer.BlockCopy(raw, tbsStart, tbs, 0, tbsTotal);
                offset = tbsStart + tbsTotal; // imza alg + BIT STRING'e geç

                if (raw[offset++] != 0x30) { return false; }
                int algLen = ReadDerLength(raw, ref offset);
                // The algorithm identifier is skipped unread, and SignatureMatches uses SHA-256
                // regardless of it.
                offset += algLen;

                if (offset >= raw.Length || raw[offset++] != 0x03) { return false; }
                int bitLen = ReadDerLength(raw, ref offset);
                if (offset >= raw.Length || raw[offset] != 0x00)
                {
                    return false;
                }
                offset++; // unused-bits = 0
                // The length includes the unused-bits byte, so the signature is one byte shorter;
                // e.g. a BIT STRING of length 257 gives a 256-byte signature.
                bitLen -= 1;
                if (bitLen <= 0 || offset + bitLen > raw.Length)
                {
                    return false;
                }
                signature = new byte[bitLen];
                Buffer.BlockCopy(raw, offset, signature, 0, bitLen);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a DER length at offset and advances past it. The short form is a single byte below
        /// 0x80; the long form is 0x8n followed by n big-endian bytes, with n from 1 to 4. A zero
        /// count or too few bytes throws InvalidOperationException, which ExtractTbsAndSignature
        /// turns into false; e.g. 0x81 0xC8 returns 200.
        /// </summary>
        private static int ReadDerLength(byte[] data, ref int offset)
        {
            if (offset >= data.Length) { throw new InvalidOperationException("der"); }
            int first = data[offset++];
            if ((first & 0x80) == 0)
            {
                return first;
            }
            int n = first & 0x7f;
            if (n == 0 || n > 4 || offset + n > data.Length) { throw new InvalidOperationException("der"); }
            int len = 0;
            for (int i = 0; i < n; i++)
            {
                len = (len << 8) | data[offset++];
            }
            return len;
        }

        /// <summary>
        /// Collects frames into one message until EndOfMessage, reading up to 8 KB per receive, and
        /// decodes it as UTF-8. A close frame returns null and discards any partial data. Binary
        /// frames are not rejected; their bytes are appended and decoded the same way.
        /// </summary>
        internal static async Task<string> ReadTextAsync(ClientWebSocket ws, CancellationToken ct)
        {
            var buffer = new byte[8192];
            using (var ms = new MemoryStream())
            {
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (r.MessageType == WebSocketMessageType.Close) { return null; }
                    if (r.Count > 0) { ms.Write(buffer, 0, r.Count); }
                }
                while (!r.EndOfMessage);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Sends a normal close only while the socket is Open, so aborted, closing or closed
        /// sockets are left alone. Errors are logged, never thrown, and the socket is not disposed
        /// here.
        /// </summary>
        internal static async Task CloseQuietAsync(ClientWebSocket ws)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                ProPayLogger.Log("PROPAY WSS CLOSE: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns a connect exception plus LastTlsDetail into one log line: a summary chosen by
        /// priority, then " | " and every detail joined by " || ". Flags come from the TLS detail
        /// and from each exception in the InnerException chain. The summary takes the first flag
        /// set, in the order hostname, root CA, TLS, timeout, refused, TCP, handshake.
        /// </summary>
        internal static string DescribeConnectionFailure(Exception ex)
        {
            bool connectionRefused = false;
            bool timeout = false;
            bool tcpConnectFailed = false;
            bool tlsFailed = false;
            bool handshakeFailed = false;
            bool hostMismatch = false;
            bool rootCaFailed = false;

            var details = new List<string>();
            // The TLS detail is listed first; every rejection text set in this class contains
            // "rootCAPEM", so those rejections set rootCaFailed.
            if (!string.IsNullOrWhiteSpace(LastTlsDetail))
            {
                details.Add(LastTlsDetail);
                if (LastTlsDetail.IndexOf("HOSTNAME", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hostMismatch = true;
                }
                else if (LastTlsDetail.IndexOf("rootCAPEM", StringComparison.OrdinalIgnoreCase) >= 0
                         || LastTlsDetail.IndexOf("Root CA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    rootCaFailed = true;
                }
                else
                {
                    tlsFailed = true;
                }
            }
            // Each InnerException level is inspected, so a WebSocketException wrapping a
            // WebException wrapping a SocketException sets flags from all three.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                details.Add(current.GetType().FullName + ": " + current.Message);

                var socketEx = current as SocketException;
                if (socketEx != null)
                {
                    details.Add("SocketError=" + socketEx.SocketErrorCode + " Native=" + socketEx.NativeErrorCode);
                    if (socketEx.SocketErrorCode == SocketError.ConnectionRefused)
                    {
                        connectionRefused = true;
                    }
                    else if (socketEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        timeout = true;
                    }
                    else if (socketEx.SocketErrorCode == SocketError.HostNotFound || socketEx.SocketErrorCode == SocketError.NoData)
                    {
                        hostMismatch = true;
                    }
                    else
                    {
                        tcpConnectFailed = true;
                    }
                }

                var webEx = current as WebException;
                if (webEx != null)
                {
                    details.Add("WebExceptionStatus=" + webEx.Status);
                    if (webEx.Status == WebExceptionStatus.ConnectFailure) { tcpConnectFailed = true; }
                    else if (webEx.Status == WebExceptionStatus.Timeout || webEx.Status == WebExceptionStatus.RequestCanceled) { timeout = true; }
                    else if (webEx.Status == WebExceptionStatus.TrustFailure || webEx.Status == WebExceptionStatus.SecureChannelFailure) { tlsFailed = true; }
                    else if (webEx.Status == WebExceptionStatus.NameResolutionFailure) { hostMismatch = true; }
                    else if (webEx.Status == WebExceptionStatus.ConnectionClosed || webEx.Status == WebExceptionStatus.ProtocolError) { handshakeFailed = true; }
                }

                var wsEx = current as WebSocketException;
                if (wsEx != null)
                {
                    details.Add("WebSocketError=" + wsEx.WebSocketErrorCode + " Native=" + wsEx.NativeErrorCode);
                    if (wsEx.WebSocketErrorCode == WebSocketError.HeaderError ||
                        wsEx.WebSocketErrorCode == WebSocketError.UnsupportedProtocol ||
                        wsEx.WebSocketErrorCode == WebSocketError.UnsupportedVersion ||
                        wsEx.WebSocketErrorCode == WebSocketError.NotAWebSocket ||
                        wsEx.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
                    {
                        handshakeFailed = true;
                    }
                }

                if (current is AuthenticationException)
                {
                    tlsFailed = true;
                }
                // Any cancellation counts as timeout, including a cancel from the caller's own
                // token.
                if (current is TimeoutException || current is OperationCanceledException)
                {
                    timeout = true;
                }

                string message = current.Message ?? "";
                // Message text is matched as well, in Turkish and English, so localized platform
                // messages set the same flags as typed errors.
                if (message.IndexOf("Uzak sunucuya bağlanılamıyor", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tcpConnectFailed = true;
                }
                if (message.IndexOf("etkin olarak reddetti", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    connectionRefused = true;
                }
            }

            // Priority example: a root CA rejection plus an OperationCanceledException yields
            // "rootCAPEM doğrulanamadı", because rootCaFailed is tested before timeout. With no
            // flag set, the handshake text is the fallback.
            string summary = hostMismatch ? "hostname/IP uyuşmazlığı"
                : rootCaFailed ? "rootCAPEM doğrulanamadı"
                : tlsFailed ? "TLS/sertifika doğrulaması başarısız"
                : timeout ? "timeout"
                : connectionRefused ? "cihaz bağlantıyı reddetti"
                : tcpConnectFailed ? "TCP bağlantısı açılamadı"
                : handshakeFailed ? "WebSocket handshake başarısız"
                : "WebSocket handshake başarısız";
            return summary + " | " + string.Join(" || ", details);
        }

        /// <summary>
        /// Keeps the first eight characters and appends ":**:**", so a 17-character colon-separated
        /// MAC keeps only its first three octets. Null, blank or shorter-than-14 values log only
        /// "***".
        /// </summary>
        private static string MaskMac(string mac)
        {
            if (string.IsNullOrWhiteSpace(mac) || mac.Length < 14)
            {
                return "***";
            }
            return mac.Substring(0, 8) + ":**:**";
        }
    }
}
