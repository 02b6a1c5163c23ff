/*
 * Writes timestamped, tagged menu-sync lines to a per-user log file, and declares a JSON-mapped
 * group and product id pair. The public methods only choose a tag and pass the text to Write,
 * which formats the line, recreates the folder if needed and appends it under one lock. Every
 * exception is swallowed, so logging never fails the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace BrilaTro.Services;

public sealed class FastSaleUnmatchedProduct
{
    [JsonProperty("groupId")]
    public Guid GroupId { get; set; }

    [JsonProperty("productId")]
    public Guid ProductId { get; set; }
}

/// <summary>
/// Log menu syncu: %LOCALAPPDATA%\BrilaTro\logs\fast-sale-menu-sync.log
/// </summary>
public static class FastSaleMenuSyncLog
{
    private static readonly object Lock = new();

    public static string LogFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrilaTro",
            "logs",
            "fast-sale-menu-sync.log");

    public static void Info(string message)
        => Write("MENU-SYNC", message);

    public static void Error(string message)
        => Write("MENU-SYNC-ERR", message);

    public static void Conflict(string message)
        => Write("MENU-SYNC-CONFLICT", message);

    /// <summary>
    /// Format D gives hyphenated ids without braces.
    /// </summary>
    public static void Unmatched(Guid groupId, Guid productId)
        => Write("MENU-SYNC-UNMATCHED", $"group={groupId:D} product={productId:D}");

    private static void Write(string tag, string message)
    {
        try
        {
            // Invariant culture keeps the timestamp format independent of regional settings, and a
            // null message leaves just the trailing space after the tag.
            var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {tag} {message ?? string.Empty}";
            lock (Lock)
            {
                var dir = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                SafeFileLogger.AppendText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }
}
