/*
 * Finds the login screen's decorative image. A custom path stored in app settings wins. Otherwise
 * a list of candidate file names is probed under an Assets/Login folder next to the executable,
 * then under the same folder next to the local database file. TryLoadFile turns every failure into
 * null, so the caller gets either a Bitmap detached from its file or null when nothing usable
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    public static class LoginDecorImageResolver
    {
        /// <summary>Ayarlardaki özel yol → sektöre göre png/jpg.</summary>
        public static Image TryLoadCurrent()
        {
            var appSettings = new AppSettingsService();
            // An empty default makes TryLoadFile return null at once, so the search falls through
            // to the sector-based file names.
            var customPath = appSettings.GetValue("LoginDecorImagePath", string.Empty);
            var custom = TryLoadFile(customPath);
            if (custom != null)
            {
                return custom;
            }

            var sector = RetailSectorSettings.Features;
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var dataDir = Path.GetDirectoryName(LocalDbContext.DatabaseFilePath);
            var key = sector.LoginDecorKey;

            var fileNames = new List<string>();
            // The standard-retail key is skipped here because its names are already in the fixed
            // fallback list below. For the clothing sector the list starts with clothing.png, then
            // clothing.jpg.
            if (!string.IsNullOrWhiteSpace(key) && !string.Equals(key, "standard-retail", StringComparison.OrdinalIgnoreCase))
            {
                fileNames.Add(key + ".png");
                fileNames.Add(key + ".jpg");
            }
            fileNames.Add("pelvaza.jpg");
            fileNames.Add("pelvaza.png");
            fileNames.Add("standard-retail.jpg");
            fileNames.Add("standard-retail.png");
            fileNames.Add("login_banner.jpg");
            fileNames.Add("login_banner.png");

            // For each name the application folder is tried before the data folder, so a file
            // present in both places is taken from the application folder.
            foreach (var fileName in fileNames)
            {
                if (!string.IsNullOrWhiteSpace(baseDir))
                {
                    var img = TryLoadFile(Path.Combine(baseDir, "Assets", "Login", fileName));
                    if (img != null)
                    {
                        return img;
                    }
                }

                if (!string.IsNullOrWhiteSpace(dataDir))
                {
                    var img = TryLoadFile(Path.Combine(dataDir, "Assets", "Login", fileName));
                    if (img != null)
                    {
                        return img;
                    }
                }
            }

            return null;
        }

        private static Image TryLoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var img = Image.FromStream(fs))
                {
                    // Copying into a new Bitmap detaches the image from the stream, which GDI+
                    // otherwise needs open for the image's lifetime. The file handle is released
                    // when the using blocks end.
                    return new Bitmap(img);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
