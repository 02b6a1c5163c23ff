using System;
using System.Globalization;
using System.IO;

namespace BrilaTro.Services
{
    /// <summary>
    /// The day-end archive: the folder the day-end, Z and shift-close PDFs are kept in and the
    /// names they get ("GunSonu_19092026_1030.pdf"; with seconds when the minute name is taken).
    /// </summary>
    public static class GunSonuArchiveService
    {
        public static string ArchiveFolder => Path.Combine(LocalAppDataBootstrap.RootDirectory, "GunSonuArsivi");

        /// <summary>Creates the archive folder when it is missing and returns its path.</summary>
        public static string EnsureArchiveFolder()
        {
            var folder = ArchiveFolder;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The name prefix of a report kind's archive files.</summary>
        public static string GetArchiveReportType(PosReportKind kind)
        {
            switch (kind)
            {
                case PosReportKind.DayEnd: return "GunSonu";
                case PosReportKind.ZReport: return "ZRaporu";
                case PosReportKind.ShiftClose: return "Vardiya";
                default: return kind.ToString();
            }
        }

        public static string BuildReportFileName(string reportType, DateTime reportTime, bool includeSeconds)
        {
            var name = (string.IsNullOrWhiteSpace(reportType) ? "Rapor" : reportType.Trim()) + "_"
                + reportTime.ToString("ddMMyyyy_HHmm", CultureInfo.InvariantCulture);
            return includeSeconds ? name + "_" + reportTime.ToString("ss", CultureInfo.InvariantCulture) : name;
        }

        public static string BuildShiftCloseBaseName(DateTime reportTime, bool includeSeconds)
        {
            return BuildReportFileName(GetArchiveReportType(PosReportKind.ShiftClose), reportTime, includeSeconds);
        }

        /// <summary>
        /// A PDF path in the folder that no file holds yet: the minute name, then the seconds name,
        /// then the seconds name with "_2", "_3", … An existing file is never overwritten.
        /// </summary>
        public static string ResolveUniquePdfPath(string directory, string reportType, DateTime reportTime)
        {
            if (string.IsNullOrWhiteSpace(directory))
                directory = EnsureArchiveFolder();
            var path = Path.Combine(directory, BuildReportFileName(reportType, reportTime, false) + ".pdf");
            if (!File.Exists(path))
                return path;
            var withSeconds = BuildReportFileName(reportType, reportTime, true);
            path = Path.Combine(directory, withSeconds + ".pdf");
            for (var n = 2; File.Exists(path); n++)
                path = Path.Combine(directory, withSeconds + "_" + n.ToString(CultureInfo.InvariantCulture) + ".pdf");
            return path;
        }

        /// <summary>The cash register printed on reports: the CashRegisterId setting, else "Kasa 1".</summary>
        public static string ReadCashRegisterLabel()
        {
            try
            {
                var value = (new AppSettingsService().GetValue(AppSettingKeys.CashRegisterId) ?? string.Empty).Trim();
                if (value.Length > 0)
                    return value;
            }
            catch
            {
            }

            return "Kasa 1";
        }
    }
}
