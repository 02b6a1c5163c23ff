/*
 * Checks per-device identity for two installs that share the same TenantId, FirmaId and ApiKey,
 * each in its own database file. PosDeviceIdentity.Ensure must return a code starting with
 * "TORTADOR-POS-". That code must stay the same when Ensure is called again, differ between the
 * two databases, and replace a stored "FIRMA-23". Next, the fingerprint change from an empty
 * device code to a real one must be recognized as a first assignment. Finally,
 * InvoiceMatchesDevice is exercised across same-device, other-device and legacy NULL cases. Fails
 * are counted, and Run returns 0 or 1.
 */
using System;
using System.Globalization;
using System.IO;
using BrilaTro.Data;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// PC-A / PC-B / PC-C unique PosDeviceCode and invoice dedup-by-device regression.
    /// </summary>
    internal static class PosDeviceIdentitySelfTest
    {
        public static int Run()
        {
            // Initializes the bundled SQLite native provider before either database is created.
            SQLitePCL.Batteries_V2.Init();
            var fails = 0;
            var temp = Path.Combine(Path.GetTempPath(), "TortadorDeviceId_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            Log("Temp=" + temp);
            try
            {
                var dbA = Path.Combine(temp, "pc-a.db");
                // Each Initialize after a path switch builds a separate database, so settings
                // written for pc-a are absent from pc-b.
                LocalDbContext.ConfigureDatabasePath(dbA);
                LocalDbInitializer.Initialize();

                var settingsA = new AppSettingsService();
                settingsA.Upsert("TenantId", "23");
                settingsA.Upsert("FirmaId", "23");
                settingsA.Upsert("ApiKey", "same-key");

                // The second Ensure on the same settings acts as a restart and must return the
                // identical string under ordinal comparison.
                var firstA = PosDeviceIdentity.Ensure(settingsA);
                var restartA = PosDeviceIdentity.Ensure(settingsA);
                if (string.IsNullOrWhiteSpace(firstA) || !firstA.StartsWith("TORTADOR-POS-", StringComparison.OrdinalIgnoreCase))
                    fails = Fail("TEST5 PC-A code missing prefix actual=" + firstA, fails);
                if (!string.Equals(firstA, restartA, StringComparison.Ordinal))
                    fails = Fail("TEST5 restart changed DeviceCode", fails);
                else
                    Log("PASS TEST5 PC-A persistent");

                var dbB = Path.Combine(temp, "pc-b.db");
                // The switch must happen before settingsB is created, so that B's settings and
                // code are stored in pc-b.
                LocalDbContext.ConfigureDatabasePath(dbB);
                LocalDbInitializer.Initialize();
                var settingsB = new AppSettingsService();
                settingsB.Upsert("TenantId", "23");
                settingsB.Upsert("FirmaId", "23");
                settingsB.Upsert("ApiKey", "same-key");
                var firstB = PosDeviceIdentity.Ensure(settingsB);

                // The comparison ignores case, so two codes that differ only in letter case still
                // count as shared.
                if (string.Equals(firstA, firstB, StringComparison.OrdinalIgnoreCase))
                    fails = Fail("TEST5 two PCs shared DeviceCode " + firstA, fails);
                else
                    Log("PASS TEST5 two PC unique DeviceCode");

                // Legacy Firma-only value must be replaced with TORTADOR-POS
                settingsB.Upsert("PosDeviceCode", "FIRMA-23");
                // "FIRMA-23" is written straight into the setting first; Ensure must neither
                // return it nor return anything lacking the prefix.
                var migrated = PosDeviceIdentity.Ensure(settingsB);
                if (string.Equals(migrated, "FIRMA-23", StringComparison.OrdinalIgnoreCase))
                    fails = Fail("legacy FIRMA-23 was kept", fails);
                else if (!migrated.StartsWith("TORTADOR-POS-", StringComparison.OrdinalIgnoreCase))
                    fails = Fail("legacy migrate prefix actual=" + migrated, fails);
                else
                    Log("PASS legacy FIRMA-23 migrated to unique");

                // The two fingerprints differ only in the device code, empty versus firstA, and
                // that difference must count as a first assignment.
                var beforeIdentity = LocalCatalogScopeGuard.BuildIdentityFingerprint(
                    "https://api.pos-backend.example", "23", "23", string.Empty);
                var afterIdentity = LocalCatalogScopeGuard.BuildIdentityFingerprint(
                    "https://api.pos-backend.example", "23", "23", firstA);
                if (!LocalCatalogScopeGuard.IsFirstTimeDeviceAssignment(beforeIdentity, afterIdentity))
                    fails = Fail("empty DeviceCode → unique should not be tenant change", fails);
                else
                    Log("PASS first-time DeviceCode is not tenant reset");

                // invA and sameLocal hold the same GUID value, while invB is different.
                var invA = Guid.Parse("11111111-1111-1111-1111-111111111111");
                var invB = Guid.Parse("22222222-2222-2222-2222-222222222222");
                var sameLocal = Guid.Parse("11111111-1111-1111-1111-111111111111");

                // TEST7: same PC retry — same LocalSaleId + same PosDeviceId = already sent
                var dupSame = PosDeviceIdentity.InvoiceMatchesDevice(
                    invA, firstA, 23, sameLocal);
                // Same arguments as the PC-A code and the shared local sale id, so the call must
                // return true.
                if (!dupSame)
                    fails = Fail("TEST7 same POS retry should match", fails);
                else
                    Log("PASS TEST7 same POS LocalSaleId duplicate");

                // TEST6: POS-B must not treat POS-A invoice as duplicate
                var dupB = PosDeviceIdentity.InvoiceMatchesDevice(
                    invB, firstB, 23, sameLocal);
                // PC-B's code with the same local sale id must return false.
                if (dupB)
                    fails = Fail("TEST6 other POS should not match Device A invoice", fails);
                else
                    Log("PASS TEST6 different POS same LocalSaleId is not duplicate");

                var legacyNullPos = PosDeviceIdentity.InvoiceMatchesDevice(
                    invA, firstA, 23, null);
                // With a TORTADOR-POS code and a null last argument, the call must return false;
                // this case only logs on failure.
                if (legacyNullPos)
                    fails = Fail("unique device should not claim legacy NULL PosDeviceId invoice", fails);

                var legacyFirmaOnly = PosDeviceIdentity.InvoiceMatchesDevice(
                    invA, "FIRMA-23", 23, null);
                // Only the legacy "FIRMA-23" code may still match a null last argument, so old
                // invoices keep deduplicating.
                if (!legacyFirmaOnly)
                    fails = Fail("legacy FIRMA-23 should still match old NULL PosDeviceId invoices", fails);
                else
                    Log("PASS legacy invoice fallback");
            }
            catch (Exception ex)
            {
                // An exception counts as one fail and skips every remaining check.
                fails++;
                Log("EXCEPTION " + ex);
            }
            Log("Fails=" + fails.ToString(CultureInfo.InvariantCulture));
            return fails == 0 ? 0 : 1;
        }

        private static void Log(string line)
        {
            try { Console.WriteLine(line); } catch { }
        }

        private static int Fail(string msg, int fails)
        {
            fails++;
            Log("FAIL " + msg);
            return fails;
        }
    }
}
