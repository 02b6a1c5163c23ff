/*
 * Runs a console self-test of the desktop update path. It covers version ordering, install and
 * repeat-offer decisions, hash comparison, parsing of the cloud check response, protected client
 * file names, download URL checks, the single-updater mutex, zip extraction against entries that
 * escape the target folder, and the presence of the base directory. Every check reports through
 * two local helpers: PASS goes to standard output, FAIL goes to standard error and bumps a shared
 * counter. A failed check does not stop later ones. Run prints a summary and returns 0 when the
 * counter is still zero, otherwise 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using BrilaTro.Services;
using BrilaTro.Services.DesktopUpdate;
using BrilaTro.UpdateShared;

namespace BrilaTro
{
    internal static class DesktopUpdateSelfTest
    {
        public static int Run()
        {
            // Captured by the Fail closure, so each failure anywhere below raises the count that
            // decides the exit code.
            int fails = 0;
            void Fail(string msg) { fails++; Console.Error.WriteLine("FAIL " + msg); }
            void Pass(string msg) { Console.WriteLine("PASS " + msg); }

            // Guards against string ordering, under which "1.10.0" would sort before "1.9.9". A
            // positive result means the minor parts are compared as numbers, 10 against 9.
            if (AppVersionInfo.Compare("1.10.0", "1.9.9") <= 0) Fail("TEST version 1.10.0 > 1.9.9"); else Pass("TEST version compare");

            // Read together, these three cases expect an install only when the second version is
            // strictly higher than the first: 1.4.12 to 1.4.13 installs, while equal or lower is
            // refused.
            if (DesktopUpdateClient.ShouldInstall("1.4.13", "1.4.12")) Fail("TEST 8 downgrade blocked"); else Pass("TEST 8 no downgrade");
            if (DesktopUpdateClient.ShouldInstall("1.4.13", "1.4.13")) Fail("TEST 7 same version"); else Pass("TEST 7 same version skip");
            if (!DesktopUpdateClient.ShouldInstall("1.4.12", "1.4.13")) Fail("TEST 1 newer should install"); else Pass("TEST 1 newer install");

            // Across the statuses Rollback, Installed, Verified and Failed, a skip is expected
            // only when the second and third versions are equal. Once the third is higher (1.1.58
            // over 1.1.57, 1.1.86 over 1.1.85), the offer must go through, even though the fourth,
            // running version is older.
            if (DesktopUpdateCoordinator.ShouldSkipRepeatOffer("Rollback", "1.1.57", "1.1.57", "1.1.56"))
                Pass("repeat rollback same version skipped");
            else
                Fail("repeat rollback same version skipped");
            if (DesktopUpdateCoordinator.ShouldSkipRepeatOffer("Rollback", "1.1.57", "1.1.58", "1.1.56"))
                Fail("newer than rollback must still install");
            else
                Pass("newer than rollback still installs");
            if (DesktopUpdateCoordinator.ShouldSkipRepeatOffer("Installed", "1.1.57", "1.1.57", "1.1.56"))
                Pass("installed but exe still older skipped");
            else
                Fail("installed but exe still older skipped");
            if (DesktopUpdateCoordinator.ShouldSkipRepeatOffer("Installed", "1.1.55", "1.1.57", "1.1.55"))
                Fail("newer cloud version must not be skipped");
            else
                Pass("newer cloud version not skipped");
            if (DesktopUpdateCoordinator.ShouldSkipRepeatOffer("Verified", "1.1.85", "1.1.85", "1.1.72"))
                Pass("verified same version skipped");
            else
                Fail("verified same version skipped");
            if (DesktopUpdateCoordinator.ShouldSkipRepeatOffer("Failed", "1.1.85", "1.1.85", "1.1.72"))
                Pass("failed same version skipped");
            else
                Fail("failed same version skipped");
            if (DesktopUpdateCoordinator.ShouldSkipRepeatOffer("Verified", "1.1.85", "1.1.86", "1.1.72"))
                Fail("newer than verified must still install");
            else
                Pass("newer than verified still installs");

            // Hex digests may arrive in either letter case, so "abc" and "ABC" must count as equal
            // while different digits must not.
            if (DesktopUpdateClient.HashesMatch("abc", "ABC")) Pass("TEST 4 hash case-insensitive"); else Fail("TEST 4 hash case");
            if (DesktopUpdateClient.HashesMatch("aaa", "bbb")) Fail("TEST 5 mismatch should fail"); else Pass("TEST 5 hash mismatch");

            DesktopUpdateCheckResult parsed;
            // The body uses camelCase keys. The check passes only if parsing succeeds and
            // UpdateAvailable, Version, ReleaseId and Sha256 all arrive filled, which shows the
            // keys map onto the properties.
            if (!CloudApiJson.TryDeserialize<DesktopUpdateCheckResult>(
                    "{\"success\":true,\"updateAvailable\":true,\"version\":\"1.2.34\",\"mandatory\":false,\"releaseNotes\":\"notes\",\"packageFileName\":\"OblaLiaPOS-1.2.34.zip\",\"packageSize\":123,\"sha256\":\"abc\",\"downloadUrl\":\"https://api.retail-cloud.example/api/desktop-update/download/aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa\",\"releaseId\":\"aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa\",\"preserveClientFiles\":[],\"manifestJson\":null}",
                    out parsed)
                || parsed == null || !parsed.UpdateAvailable || parsed.Version != "1.2.34" || string.IsNullOrEmpty(parsed.ReleaseId)
                || string.IsNullOrEmpty(parsed.Sha256))
                Fail("Cloud camelCase check JSON parse");
            else
                Pass("Cloud camelCase check JSON parse");

            // Either a false return or a null result counts as a pass for a whitespace-only body.
            if (CloudApiJson.TryDeserialize<DesktopUpdateCheckResult>(" ", out parsed) && parsed != null)
                Fail("empty body should not parse");
            else
                Pass("empty body parse fail");

            // These configuration and ECR names must all be reported as protected; any single miss
            // fails the whole check.
            if (!ProtectedClientFiles.IsProtectedFileName("CommConfig.ini")
                || !ProtectedClientFiles.IsProtectedFileName("GMP3PRMS.ECR")
                || !ProtectedClientFiles.IsProtectedFileName("NPTEXTDEVICE.ECR")
                || !ProtectedClientFiles.IsProtectedFileName("server.ini"))
                Fail("TEST 11 PayGo protected names");
            else
                Pass("TEST 11 PayGo config/ECR protected");
            // Library files whose names resemble client components must not match the protected
            // list.
            if (ProtectedClientFiles.IsProtectedFileName("PAYGO_PCPOSOKC.dll")
                || ProtectedClientFiles.IsProtectedFileName("inposext.dll")
                || ProtectedClientFiles.IsProtectedFileName("InposExt.Net.dll"))
                Fail("DLL should not be treated as client config");
            else
                Pass("TEST 12 DLL not in protected-config list");
            // A parent-relative name and an absolute drive path must both come back as null. A
            // bare file name comes back unchanged.
            if (ProtectedClientFiles.SanitizeCloudPreserveName("..\\evil.ini") != null
                || ProtectedClientFiles.SanitizeCloudPreserveName("C:\\Windows\\x.ini") != null)
                Fail("preserve path traversal");
            else
                Pass("preserveClientFiles path validate");
            if (ProtectedClientFiles.SanitizeCloudPreserveName("server.ini") != "server.ini") Fail("preserve server.ini");
            else Pass("preserve server.ini ok");

            var baseUri = "https://api.retail-cloud.example/";
            // An https URL on the same host as the base is accepted. An http URL on another host
            // is rejected, though this case does not show which of the two differences causes the
            // rejection.
            if (!DesktopUpdateClient.IsDownloadUrlSafe("https://api.retail-cloud.example/api/desktop-update/download/aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa", baseUri))
                Fail("https same-host url");
            else
                Pass("download url https same host");
            if (DesktopUpdateClient.IsDownloadUrlSafe("http://evil.example/x.zip", baseUri)) Fail("http other host must fail");
            else Pass("download url host lock");

            Mutex m;
            // The second attempt runs on its own thread because a thread that already owns a Mutex
            // can acquire it again, which would hide a missing lock.
            if (!UpdateMutex.TryAcquire(out m)) Fail("TEST 15 first mutex"); else
            {
                bool secondGot = false;
                var t = new Thread(() => {
                    Mutex m2;
                    secondGot = UpdateMutex.TryAcquire(out m2);
                    // A second handle, if one came back, is released and disposed. ReleaseMutex
                    // throws when the calling thread does not own the mutex, so the call is
                    // wrapped.
                    if (m2 != null) { try { m2.ReleaseMutex(); } catch { } m2.Dispose(); }
                }) { IsBackground = true };
                // The five-second join keeps a hung attempt from blocking the run. On timeout,
                // secondGot is still false and the check passes.
                t.Start(); t.Join(5000);
                if (secondGot) Fail("TEST 15 second mutex should fail"); else Pass("TEST 15 single updater mutex");
                // The first handle is released only after the check, and on the thread that
                // acquired it, as ReleaseMutex requires.
                m.ReleaseMutex();
                m.Dispose();
            }

            // Zip slip
            var tmp = Path.Combine(Path.GetTempPath(), "tortador-update-ziptest-" + Guid.NewGuid().ToString("N"));
            // A unique folder per run keeps the leak check from seeing files left by earlier runs.
            Directory.CreateDirectory(tmp);
            try
            {
                var z = Path.Combine(tmp, "t.zip");
                using (var archive = ZipFile.Open(z, ZipArchiveMode.Create))
                {
                    // Extracting into tmp\out, this entry name resolves to tmp\evil.txt, which is
                    // exactly the path the leak check looks at.
                    using (var s = archive.CreateEntry("..\\evil.txt").Open())
                    {
                        var b = System.Text.Encoding.UTF8.GetBytes("no");
                        s.Write(b, 0, b.Length);
                    }
                }
                var outRoot = Path.Combine(tmp, "out");
                var normRoot = SafeZipExtract.ExtractToDirectory(z, outRoot);
                var leaked = File.Exists(Path.Combine(tmp, "evil.txt"));
                // This fails whenever the file escaped the output folder, whatever the extractor
                // returned.
                if (leaked) Fail("zip slip leaked"); else Pass("zip slip blocked");
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }

            // BaseDirectory falls back to an empty string, so a missing value fails the check
            // below instead of throwing.
            var exeDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            if (string.IsNullOrWhiteSpace(exeDir)) Fail("TEST 14 cwd/exe dir empty"); else Pass("TEST 14 exe directory present: " + exeDir);

            Console.WriteLine(fails == 0 ? "DesktopUpdateSelfTest PASS" : "DesktopUpdateSelfTest FAIL count=" + fails);
            // Gives the caller an exit code: 0 when every check passed, 1 otherwise.
            return fails == 0 ? 0 : 1;
        }
    }
}
