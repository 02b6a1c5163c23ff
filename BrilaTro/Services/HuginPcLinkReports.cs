/*
 * Prints the X or Z report on the Hugin device over PC_link and returns whether the device
 * reported success. PrintX and PrintZ both go through Print, which validates settings with the
 * merchant branch required, builds a client, makes one blocking report call, and turns transport
 * failures, Hugin errors and success into a Result. Every outcome, including early settings or
 * client failures, appends one line to the same hugin-pclink.log used by the other PC_link
 * services.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>
    /// X / Z report print over Hugin PC_link.
    /// </summary>
    internal static class HuginPcLinkReports
    {
        /// <summary>
        /// Success is true only when the device returned a Hugin success status; HttpStatus stays 0
        /// when no reply arrived.
        /// </summary>
        public sealed class Result
        {
            public bool Success;
            public int HttpStatus;
            public string HuginStatus;
            public string ErrorMessage;
        }

        public static Result PrintX()
        {
            return Print(false);
        }

        public static Result PrintZ()
        {
            return Print(true);
        }

        private static Result Print(bool isZ)
        {
            // The endpoint and method strings are used only for logging; the client method chosen
            // below makes the actual request.
            string endpoint = isZ ? "/v1/reports/Z/print" : "/v1/reports/X/print";
            string method = isZ ? "POST" : "GET";
            Result result = new Result();

            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            string err = HuginPcLinkSettings.Validate(settings, requireMerchantBranch: true);
            if (!string.IsNullOrEmpty(err))
            {
                result.ErrorMessage = err;
                LogReport(method, endpoint, null, false, err);
                return result;
            }

            HuginPcLinkClient client;
            try
            {
                client = new HuginPcLinkClient(settings);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(ex.Message) ? "Hugin cihaz adresi geçersiz." : ex.Message;
                LogReport(method, endpoint, null, false, result.ErrorMessage);
                return result;
            }

            using (client)
            {
                HuginHttpResult http;
                try
                {
                    // isZ chooses between the Z and X report calls on the client.
                    http = RunSync(ct => isZ ? client.PrintZReportAsync(ct) : client.PrintXReportAsync(ct));
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;
                    LogReport(method, endpoint, null, false, ex.Message);
                    return result;
                }

                // Transport failures leave HttpStatus and HuginStatus unset and use the client's
                // error text, or a fixed message when it has none.
                if (http == null || http.TimedOut || http.ConnectionFailed)
                {
                    result.ErrorMessage = http == null || string.IsNullOrWhiteSpace(http.Error)
                        ? "Hugin cihaza ulaşılamadı."
                        : http.Error;
                    LogReport(method, endpoint, http, false, result.ErrorMessage);
                    return result;
                }

                result.HttpStatus = http.HttpStatus;
                result.HuginStatus = http.HuginStatus;
                if (http.IsHuginSuccess)
                {
                    result.Success = true;
                    LogReport(method, endpoint, http, true, null);
                    return result;
                }

                // Example: a failed reply with no readable error at status 500 gives "Hugin rapor
                // hatası HTTP 500".
                string msg = HuginPcLinkJson.FormatHuginError(http.Json, http.Error);
                if (string.IsNullOrWhiteSpace(msg))
                {
                    msg = "Hugin rapor hatası HTTP " + http.HttpStatus.ToString(CultureInfo.InvariantCulture);
                }

                result.Success = false;
                result.ErrorMessage = msg;
                LogReport(method, endpoint, http, false, msg);
                return result;
            }
        }

        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                return Task.Run(() => work(cts.Token)).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Writes one log line. The txn tag is "z" when the endpoint contains "/Z/" and "x"
        /// otherwise, and line breaks in the error are replaced with spaces so each entry stays on
        /// one line. Failures are swallowed.
        /// </summary>
        private static void LogReport(string method, string endpoint, HuginHttpResult http, bool success, string error)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "hugin-pclink.log");
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=").Append(endpoint != null && endpoint.IndexOf("/Z/", StringComparison.Ordinal) >= 0 ? "z" : "x");
                if (!string.IsNullOrWhiteSpace(method))
                {
                    sb.Append(' ').Append(method);
                }

                if (!string.IsNullOrWhiteSpace(endpoint))
                {
                    sb.Append(' ').Append(endpoint);
                }

                if (http != null)
                {
                    sb.Append(" http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                    {
                        sb.Append(" status=").Append(http.HuginStatus);
                    }
                }

                sb.Append(success ? " result=SUCCESS" : " result=ERROR");
                if (!string.IsNullOrWhiteSpace(error))
                {
                    sb.Append(" error=").Append(error.Replace("\r", " ").Replace("\n", " "));
                }

                SafeFileLogger.AppendText(path, sb.ToString() + Environment.NewLine, new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
