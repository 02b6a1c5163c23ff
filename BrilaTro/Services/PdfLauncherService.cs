using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace BrilaTro.Services
{
    /// <summary>Opens PDFs with the system's viewer and makes safe PDF file names.</summary>
    public static class PdfLauncherService
    {
        private static bool _previewHooksReady;

        /// <summary>Opens the file with the default viewer (the shell on Windows, xdg-open elsewhere); false when it can't.</summary>
        public static bool OpenPdf(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;
            try
            {
                var full = Path.GetFullPath(path);
                var unix = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
                var psi = unix
                    ? new ProcessStartInfo("xdg-open", "\"" + full.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }
                    : new ProcessStartInfo(full) { UseShellExecute = true };
                using (Process.Start(psi))
                {
                }

                return true;
            }
            catch (Exception ex)
            {
                SafeFileLogger.AppendText(Path.Combine(LocalAppDataBootstrap.LogsDirectory, "pdf-launcher.log"), DateTime.Now.ToString("s") + " OpenPdf failed: " + ex.Message + Environment.NewLine);
                return false;
            }
        }

        /// <summary>Replaces characters a file name can't hold; a blank result becomes "Belge".</summary>
        public static string SanitizeFileName(string name, string replacement = "_")
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            var sb = new StringBuilder();
            foreach (var c in (name ?? string.Empty).Trim())
            {
                if (Array.IndexOf(invalid, c) >= 0 || char.IsControl(c))
                    sb.Append(replacement ?? string.Empty);
                else
                    sb.Append(c);
            }

            var result = sb.ToString().Trim().TrimEnd('.');
            return result.Length == 0 ? "Belge" : result;
        }

        /// <summary>A sanitized file name that ends in ".pdf"; a blank name takes the fallback.</summary>
        public static string EnsureValidPdfFileName(string fileName, string fallbackName = "Belge")
        {
            var name = Path.GetFileName((fileName ?? string.Empty).Trim());
            if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            if (string.IsNullOrWhiteSpace(name))
                name = fallbackName;
            return SanitizeFileName(name, "_") + ".pdf";
        }

        /// <summary>Sets the FastReport preview defaults once per process (no progress window, preview in the taskbar).</summary>
        public static void InitializeFastReportPreviewHooks()
        {
            if (_previewHooksReady)
                return;
            FastReport.Utils.Config.ReportSettings.ShowProgress = false;
            FastReport.Utils.Config.PreviewSettings.ShowInTaskbar = true;
            FastReport.Utils.Config.PreviewSettings.TopMost = false;
            _previewHooksReady = true;
        }
    }
}
