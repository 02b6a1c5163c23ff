/*
 * Checks the product-grid column count for five screen widths by calling the main form's column
 * and card-width calculations with per-width size budgets. Each result line goes to the console
 * and to a log buffer. The buffer is written to a log file under local application data. The
 * method returns 0 when every case matches and 2 otherwise.
 */
using System;
using System.IO;
using System.Text;

namespace BrilaTro
{
    /// <summary>Ekran genişliğine göre ürün ızgarası hesabı (görsel doğrulama gerektirmez).</summary>
    internal static class ResponsiveLayoutSelfTest
    {
        public static int Run()
        {
            string outDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro", "logs");
            Directory.CreateDirectory(outDir);
            string logPath = Path.Combine(outDir, "responsive-layout-selftest.log");

            var sb = new StringBuilder();
            sb.AppendLine(DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + " | ResponsiveLayoutSelfTest");
            sb.AppendLine("budgets: 1024 compact; 1280/1366 mid fill; wide default");

            var cases = new (string Name, int ClientW, double LeftPct, int Ideal, int Min, int Max, int ExpectCols)[]
            {
                ("1024x768", 1024, 0.34, 86, 78, 108, 3),
                ("1280x1024", 1280, 0.40, 96, 88, 168, 5),
                ("1366x768", 1366, 0.40, 96, 88, 168, 5),
                ("1600x900", 1600, 0.38, 112, 108, 130, 5),
                ("1920x1080", 1920, 0.38, 112, 108, 130, 6)
            };

            int failures = 0;
            foreach (var c in cases)
            {
                // The left panel takes LeftPct of the client width, truncated, and 16 pixels are
                // subtracted with a floor of 40. For example, 1024 × 0.34 = 348.16 gives 348 and
                // usable 332, expected to fit 3 columns; 1920 × 0.38 = 729.6 gives 713, expected
                // to fit 6.
                int pw = (int)(c.ClientW * c.LeftPct);
                int avail = Math.Max(40, pw - 16);
                int cols = MainForm.CalculateProductGridColumns(avail, c.Ideal, c.Min);
                int cardW = MainForm.CalculateProductCardWidth(avail, cols, c.Min, c.Ideal, c.Max);
                // Only the column count decides pass or fail; the card width is logged but not
                // checked.
                bool ok = cols == c.ExpectCols;
                if (!ok) failures++;
                string line = $"{c.Name}: usable={avail} cols={cols} cardW={cardW} expectCols={c.ExpectCols} => {(ok ? "PASS" : "FAIL")}";
                sb.AppendLine(line);
                Console.WriteLine(line);
            }

            sb.AppendLine(failures == 0 ? "RESULT=PASS" : $"RESULT=FAIL count={failures}");
            File.WriteAllText(logPath, sb.ToString(), Encoding.UTF8);
            Console.WriteLine("Log: " + logPath);
            return failures == 0 ? 0 : 2;
        }
    }
}
