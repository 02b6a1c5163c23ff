/*
 * Appends timestamped diagnostic lines for the fast sale panel to one file under the local
 * application data folder. It creates the folder on every write and serialises appends through one
 * lock. Each line carries the local time, the managed thread id, a method label and free-form
 * details. Any failure while creating the folder, formatting the line or appending it is
 * swallowed, so callers never see an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    /// <summary>
    /// Hızlı satış paneli render tanı logu.
    /// </summary>
    internal static class FastSalePanelRenderLog
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Recomputed on each access and resolves to
        /// LocalApplicationData\BrilaTro\logs\fast-sale-panel-render.log.
        /// </summary>
        private static string LogPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro",
                "logs",
                "fast-sale-panel-render.log");

        public static void Write(string method, string details)
        {
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Null method or details become empty fields, so the four pipe-separated columns
                // stay in place.
                var line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff} | tid={1} | {2} | {3}{4}",
                    DateTime.Now,
                    Thread.CurrentThread.ManagedThreadId,
                    method ?? string.Empty,
                    details ?? string.Empty,
                    Environment.NewLine);

                lock (Gate)
                    SafeFileLogger.AppendText(LogPath, line);
            }
            catch
            {
                // Log failures must never break POS.
            }
        }
    }
}
