/*
 * Appends timestamped lines to a customer sync log file under the user's local application data
 * folder. Start, Counts, Metrics, Success and Failed each write fixed-format lines through Write,
 * with numbers in invariant culture. Write catches every exception, so logging failures never
 * reach the sync code.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services;

/// <summary>Müşteri cari senkron günlüğü.</summary>
internal static class CustomerSyncLog
{
    /// <summary>
    /// Serializes appends from concurrent threads within this process.
    /// </summary>
    private static readonly object Lock = new();

    public static string LogFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrilaTro",
            "logs",
            "customer-sync.log");

    public static void Write(string message)
    {
        try
        {
            // Timestamps are UTC with milliseconds; a null message logs as an empty text after the
            // separator.
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " | " + (message ?? string.Empty) + Environment.NewLine;
            string? dir = Path.GetDirectoryName(LogFilePath);
            // Creating the folder on every write keeps logging working after the folder is
            // deleted.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            lock (Lock)
            {
                SafeFileLogger.AppendText(LogFilePath, line, Encoding.UTF8);
            }
        }
        catch { }
    }

    public static void Start() => Write("CUSTOMER_SYNC_START");

    public static void Counts(int cloud, int local)
    {
        Write("Customer Cloud Count: " + cloud.ToString(CultureInfo.InvariantCulture));
        Write("Customer Local Count: " + local.ToString(CultureInfo.InvariantCulture));
    }

    public static void Metrics(CustomerSyncMetrics m, long durationMs)
    {
        Write("Inserted: " + m.Inserted.ToString(CultureInfo.InvariantCulture));
        Write("Updated: " + m.Updated.ToString(CultureInfo.InvariantCulture));
        Write("Deactivated: " + m.Deactivated.ToString(CultureInfo.InvariantCulture));
        Write("Unchanged: " + m.Unchanged.ToString(CultureInfo.InvariantCulture));
        Write("DurationMs: " + durationMs.ToString(CultureInfo.InvariantCulture));
    }

    public static void Success() => Write("CUSTOMER_SYNC_SUCCESS");

    /// <summary>
    /// The error text is cut to 400 characters so one failure cannot write an unbounded line.
    /// </summary>
    public static void Failed(string? error) => Write("CUSTOMER_SYNC_FAILED " + Truncate(error, 400));

    private static string Truncate(string? text, int max)
    {
        // Null gives an empty string. A 500-character text returns its first 400 characters plus
        // an ellipsis.
        if (string.IsNullOrEmpty(text) || text.Length <= max) return text ?? string.Empty;
        return text.Substring(0, max) + "…";
    }
}
