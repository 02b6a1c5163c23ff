/*
 * Keeps one shared WebSocket to the paired terminal. The socket is opened lazily by
 * OpenIfNeededAsync, and a one-slot semaphore stops EnsureReadyAsync and SendAsync from
 * overlapping. SendAsync makes sure the socket is open, sends one UTF-8 JSON text message, then
 * reads replies until the caller's predicate accepts one; rejected replies are only logged. A
 * device close or any error clears the shared field through DropSocket, so the next call
 * reconnects. Restart clears the field without taking the gate and closes the old socket in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services.ProPay
{
    /// <summary>
    /// The operational WebSocket session to the paired ProPay terminal: one wss connection to the
    /// stored reconnectUrl (TLS pinned to the pairing's root CA), kept open between operations and
    /// used by one operation at a time. A failed send drops the connection; the next call reopens it.
    /// </summary>
    internal static class ProPaySession
    {
        /// <summary>
        /// Holds one slot, so only one connect-or-exchange runs at a time; every path that waits on
        /// it releases it in a finally.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null means no connection. DropSocket and Restart set it to null; OpenIfNeededAsync sets
        /// it only after a successful open.
        /// </summary>
        private static ClientWebSocket _socket;

        public static bool IsReady
        {
            get
            {
                // Reads the field once, so the null check and the State check see the same
                // instance even if another thread swaps it.
                var ws = _socket;
                return ws != null && ws.State == WebSocketState.Open;
            }
        }

        /// <summary>Opens the connection when it is not open; the result says why it could not.</summary>
        public static async Task<ProPayWebSocketClient.PairResult> EnsureReadyAsync(TimeSpan timeout)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // No cancellation token is passed here, so only the timeout limits how long the
                // connect can take.
                return await OpenIfNeededAsync(timeout, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>
        /// Sends one message and reads replies until isTerminal accepts one; that reply is the
        /// result (DeviceStatus = its status, DeviceMessage = its message).
        /// </summary>
        public static async Task<ProPayWebSocketClient.ProPayCallResult> SendAsync(object body, Func<IDictionary<string, object>, bool> isTerminal, CancellationToken cancellationToken)
        {
            await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Sends always use a fixed 20-second connect timeout, and they also honour the
                // caller's token.
                var ready = await OpenIfNeededAsync(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                if (!ready.IsSuccess)
                    return new ProPayWebSocketClient.ProPayCallResult { IsSuccess = false, ErrorMessage = ready.ErrorMessage };

                var ws = _socket;
                var bytes = Encoding.UTF8.GetBytes(ProPayJson.Serialize(body));
                // The whole payload goes out as a single complete text message.
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);

                while (true)
                {
                    // A null text is handled as the device closing the connection.
                    var text = await ProPayWebSocketClient.ReadTextAsync(ws, cancellationToken).ConfigureAwait(false);
                    if (text == null)
                    {
                        DropSocket();
                        return new ProPayWebSocketClient.ProPayCallResult { IsSuccess = false, ErrorMessage = "ProPay bağlantısı cihaz tarafından kapatıldı." };
                    }

                    var response = ProPayJson.Deserialize(text);
                    // A missing status becomes empty, so neither the log line nor the result
                    // carries null.
                    var status = ProPayJson.GetString(response, "status") ?? string.Empty;
                    ProPayLogger.Log("PROPAY REPLY type=" + (ProPayJson.GetString(response, "type") ?? string.Empty) + " status=" + status);
                    // A reply that is not a JSON object (Deserialize gives null) or that the
                    // predicate rejects is skipped. With a null isTerminal, no reply is ever
                    // accepted, so the loop ends only on a close, an error or cancellation.
                    if (response == null || isTerminal == null || !isTerminal(response))
                        continue;

                    // Status and DeviceStatus carry the same value, and the raw text is kept
                    // beside the parsed dictionary.
                    return new ProPayWebSocketClient.ProPayCallResult
                    {
                        IsSuccess = true,
                        Status = status,
                        DeviceStatus = status,
                        DeviceMessage = ProPayJson.GetString(response, "message"),
                        RawResponse = text,
                        Response = response
                    };
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // The filter lets an OperationCanceledException escape untouched only when the
                // caller's own token was cancelled; the socket is then kept. Every other
                // exception, including a cancellation from some other source, is logged, drops the
                // socket and becomes a failed result.
                ProPayLogger.Log("PROPAY SEND ERROR: " + ex.Message);
                DropSocket();
                return new ProPayWebSocketClient.ProPayCallResult { IsSuccess = false, ErrorMessage = "ProPay cihazıyla iletişim kesildi: " + ex.Message };
            }
            finally
            {
                // Runs on every exit, including an escaping cancellation, so the gate is never
                // left held.
                Gate.Release();
            }
        }

        /// <summary>Closes the connection (after new settings or a new pairing); the next call opens a fresh one.</summary>
        public static void Restart()
        {
            // Exchange takes the socket and clears the field in one atomic step, so a concurrent
            // DropSocket cannot dispose the same instance a second time.
            var ws = Interlocked.Exchange(ref _socket, null);
            if (ws == null)
                return;
            ProPayLogger.Log("PROPAY SESSION RESTART");
            // The close runs on the thread pool and is not awaited, so Restart returns at once.
            Task.Run(async () =>
            {
                await ProPayWebSocketClient.CloseQuietAsync(ws).ConfigureAwait(false);
                ws.Dispose();
            });
        }

        private static async Task<ProPayWebSocketClient.PairResult> OpenIfNeededAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // An open socket is reused as it is.
            if (IsReady)
                return new ProPayWebSocketClient.PairResult { IsSuccess = true };
            // A socket in any other state, such as closed or aborted, is discarded before a new
            // one is opened.
            DropSocket();

            Uri uri;
            System.Security.Cryptography.X509Certificates.X509Certificate2 root;
            string error;
            // The endpoint and pinned root come from stored settings; a load error is passed to
            // the caller unchanged.
            if (!ProPayWebSocketClient.TryLoadOperationalEndpoint(out uri, out root, out error))
                return new ProPayWebSocketClient.PairResult { IsSuccess = false, ErrorMessage = error };

            try
            {
                // The field is assigned only when the open succeeds. On failure it stays null,
                // because DropSocket has already cleared it.
                _socket = await ProPayWebSocketClient.OpenOperationalSocketAsync(uri, root, timeout, cancellationToken).ConfigureAwait(false);
                return new ProPayWebSocketClient.PairResult { IsSuccess = true };
            }
            catch (Exception ex)
            {
                // Any TLS detail is appended in parentheses, and only when it is not blank.
                var detail = ProPayWebSocketClient.LastTlsDetail;
                return new ProPayWebSocketClient.PairResult
                {
                    IsSuccess = false,
                    ErrorMessage = "ProPay cihazına bağlanılamadı: " + ProPayWebSocketClient.DescribeConnectionFailure(ex)
                        + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " (" + detail + ")")
                };
            }
        }

        private static void DropSocket()
        {
            var ws = Interlocked.Exchange(ref _socket, null);
            if (ws == null)
                return;
            // Abort and Dispose each have their own try, so a throw from one does not skip the
            // other; both errors are ignored.
            try { ws.Abort(); } catch { }
            try { ws.Dispose(); } catch { }
        }
    }
}
