/*
 * Checks that YazarkasaIniStore writes default yazarkasa.ini values and leaves an existing file
 * alone. It points the store at a fresh temp folder, calls EnsureDefaultsIfMissing, and expects
 * the file to exist with Enabled 0 and an empty ActiveBrand, both raw and through the store's
 * getters. It then writes other values, calls EnsureDefaultsIfMissing again and re-reads them from
 * disk. The outcome goes to a fixed temp result file, and the store's test path is reset in
 * finally whatever happens.
 */
using System;
using System.IO;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Varsayılan yazarkasa.ini doğrulaması: Enabled=0, ActiveBrand boş, yazarkasa kapalı.
    /// Mevcut ayarlar ikinci varsayılan oluşturma çağrısında ezilmez.
    /// </summary>
    internal static class YazarkasaDefaultsSelfTest
    {
        public static int Run()
        {
            // The GUID-named folder keeps each run from seeing a yazarkasa.ini left behind by an
            // earlier one.
            string dir = Path.Combine(Path.GetTempPath(), "TortadorYazarkasaDefaults_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string iniPath = Path.Combine(dir, "yazarkasa.ini");
            string resultPath = Path.Combine(Path.GetTempPath(), "TortadorYazarkasaDefaultsResult.txt");
            try
            {
                YazarkasaIniStore.ConfigureFilePathForTests(iniPath);
                YazarkasaIniStore.EnsureDefaultsIfMissing();

                if (!File.Exists(iniPath))
                {
                    throw new InvalidOperationException("yazarkasa.ini oluşturulmadı.");
                }

                IniFile ini = YazarkasaIniStore.Open();
                string enabledStr = ini.Read("General", "Enabled", "");
                string activeBrandStr = ini.Read("General", "ActiveBrand", "");
                
                if (enabledStr != "0")
                {
                    throw new InvalidOperationException("Enabled default expected 0, got: " + enabledStr);
                }
                if (!string.IsNullOrEmpty(activeBrandStr))
                {
                    throw new InvalidOperationException("ActiveBrand default expected empty, got: " + activeBrandStr);
                }
                if (YazarkasaIniStore.IsYazarkasaEnabled())
                {
                    throw new InvalidOperationException("IsYazarkasaEnabled should be false.");
                }
                if (!string.IsNullOrEmpty(YazarkasaIniStore.GetActiveBrand()))
                {
                    throw new InvalidOperationException("GetActiveBrand should be empty.");
                }

                // Preserve existing ini: second ensure must not overwrite user/cloud choice.
                ini.Write("General", "Enabled", "1");
                ini.Write("General", "ActiveBrand", "INPOS");
                ini.Save();
                YazarkasaIniStore.EnsureDefaultsIfMissing();
                // A new IniFile reads the file from disk, so the check sees what was saved rather
                // than the values held by the instance that wrote them.
                IniFile ini2 = new IniFile(iniPath);
                if (ini2.Read("General", "Enabled", "") != "1")
                {
                    throw new InvalidOperationException("Existing Enabled=1 was overwritten.");
                }
                // The value is compared after NormalizeBrand, so the check follows the store's own
                // brand normalization rather than the raw stored text.
                if (YazarkasaIniStore.NormalizeBrand(ini2.Read("General", "ActiveBrand", "")) != "INPOS")
                {
                    throw new InvalidOperationException("Existing ActiveBrand was overwritten.");
                }

                File.WriteAllText(resultPath,
                    "PASS EnabledDefault=0 ActiveBrandEmpty=true PreserveExisting=true path=" + iniPath + Environment.NewLine);
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(resultPath, "FAIL: " + ex.ToString() + Environment.NewLine);
                return 1;
            }
            finally
            {
                // The test path is held by the store across calls, so without this reset later
                // code in the process would keep using the temp file.
                YazarkasaIniStore.ConfigureFilePathForTests(null);
            }
        }
    }
}
