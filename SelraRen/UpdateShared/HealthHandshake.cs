/*
 * Records, tests and removes a per-version marker file in the updates folder; an existing marker
 * means success was written for that version. The file holds the UTC write time in round-trip
 * format. All three methods swallow errors, so a failed write leaves no marker and Exists then
 * reports false.
 */
using System;
using System.IO;
using System.Text;

namespace BrilaTro.UpdateShared
{
    public static class HealthHandshake
    {
        public static void WriteSuccess(string version)
        {
            try
            {
                UpdatePaths.EnsureDirectories();
                File.WriteAllText(UpdatePaths.HealthFile(version), DateTime.UtcNow.ToString("o"), Encoding.UTF8);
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
                var p = UpdatePaths.HealthFile(version);
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch
            {
            }
        }
    }
}
