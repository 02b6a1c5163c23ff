/*
 * Keeps a per-version marker file in the updates folder: WriteSuccess creates it holding the
 * current UTC time in round-trip format, Exists tests for it and Clear removes it. The path comes
 * from UpdatePaths.HealthFile, so the writer and the reader must pass the same version string. All
 * three methods swallow errors, so a failure shows up only as a missing marker.
 */
namespace BrilaTro.UpdateShared
{
    using System;
    using System.IO;

    /// <summary>
    /// Yeni exe MainForm.Load sonrası başarı dosyası; updater bu dosyayı bekler.
    /// </summary>
    public static class HealthHandshake
    {
        public static void WriteSuccess(string version)
        {
            try
            {
                UpdatePaths.EnsureDirectories();
                File.WriteAllText(
                    UpdatePaths.HealthFile(version),
                    DateTime.UtcNow.ToString("o"),
                    System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static bool Exists(string version)
        {
            try
            {
                return File.Exists(UpdatePaths.HealthFile(version));
            }
            catch
            {
                return false;
            }
        }

        public static void Clear(string version)
        {
            try
            {
                string path = UpdatePaths.HealthFile(version);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
