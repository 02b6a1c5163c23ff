/*
 * Installs an update package into a client folder and rolls it back when a late step fails. Main
 * relaunches itself detached when needed, writes an acknowledgement file, parses the command line,
 * waits for the calling process, stops processes tied to the target folder and then holds the
 * update mutex for the rest of the run. RunInstall checks the zip's SHA-256, extracts it into a
 * staging folder, backs up the current install, copies staging over the target, starts the new
 * executable and waits for a health signal. Failures after the copy restore the backup and start
 * the previous executable. UpdateStateFile records each phase, UpdaterLog records each step, and
 * the exit code tells which step stopped the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrilaTro.Services;
using BrilaTro.UpdateShared;

namespace SelraRen
{
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 0 for success, a recovery run or a handed-off detached copy; 1 for any
        /// exception that escapes, including those thrown inside RunInstall and RunRollbackOnly; 2
        /// for bad arguments; 3 when the mutex is not acquired within 45 seconds; 4 to 10 come from
        /// RunInstall. The catch logs only the exception's type name.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // When the arguments do not yet mark a detached launch and a detached copy starts,
                // this instance exits with 0 and that copy does the work. If spawning fails, the
                // work continues in this process.
                if (!DetachedLaunch.AlreadyDetached(args) && DetachedLaunch.TrySpawnDetachedCopy(args))
                    return 0;

                UpdaterLog.Write("UPDATE_INSTALL_START entry pid=" + Process.GetCurrentProcess().Id +
                    " detached=" + DetachedLaunch.AlreadyDetached(args) +
                    " args=" + (args == null ? 0 : args.Length));

                // The acknowledgement is written before parsing, so it also appears for a run that
                // then exits with code 2.
                WriteUpdaterAck();
                UpdaterArgs parsed = UpdaterArgs.Parse(args);
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.TargetDir))
                {
                    UpdaterLog.Write("UPDATE_INSTALL_START invalid args");
                    return 2;
                }

                UpdaterLog.Write("UPDATE_INSTALL_START parsed target=" + parsed.TargetDir +
                    " exe=" + parsed.ExeName + " parentPid=" + parsed.ParentPid +
                    " to=" + parsed.ToVersion);

                // A parent pid of 0 or less skips the wait, and so does a --pid value that failed
                // to parse. The wait ends after 15 seconds even if the parent is still running.
                if (parsed.ParentPid > 0)
                    WaitForProcessExit(parsed.ParentPid, TimeSpan.FromSeconds(15));

                UpdaterLog.Write("UPDATE_INSTALL_START parent-wait-done");
                // Processes are stopped before the mutex is requested, so they are terminated even
                // when the run then exits with code 3.
                TerminateAllOblaLiaProcesses(parsed.TargetDir, parsed.ExeName);
                UpdaterLog.Write("UPDATE_INSTALL_START terminate-done");

                Mutex mutex;
                // TryAcquire waits up to 45 seconds. The mutex stays held until the using block
                // disposes it, which covers both install and recovery.
                if (!UpdateMutex.TryAcquire(TimeSpan.FromSeconds(45), out mutex))
                {
                    UpdaterLog.Write("UPDATE_INSTALL_START mutex busy");
                    return 3;
                }

                using (mutex)
                {
                    UpdaterLog.Write("UPDATE_INSTALL_START mutex-acquired");
                    // --recover skips the hash check, staging and copying, and only restores the
                    // backup for the from-version.
                    if (parsed.RecoverRollback)
                        return RunRollbackOnly(parsed);

                    return RunInstall(parsed);
                }
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("UPDATE_INSTALL_START fatal " + ex.GetType().Name);
                return 1;
            }
        }

        /// <summary>
        /// Writes the current process id, a '|' and the UTC time in round-trip "o" format to the
        /// acknowledgement file, replacing any earlier content. Every failure, including creating
        /// the directories, is swallowed.
        /// </summary>
        private static void WriteUpdaterAck()
        {
            try
            {
                UpdatePaths.EnsureDirectories();
                File.WriteAllText(
                    UpdatePaths.UpdaterAckFilePath,
                    Process.GetCurrentProcess().Id + "|" + DateTime.UtcNow.ToString("o"),
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Runs the install as an ordered pipeline in which each step runs only after the ones
        /// before it succeeded. Return codes: 4 target still running, 5 zip or hash missing or hash
        /// mismatch, 6 extraction failed, 7 backup failed, 8 copy failed, 10 installed version
        /// differs from ToVersion, 9 no health signal, 0 success. Codes 4 to 7 leave the target
        /// untouched. Codes 8, 9 and 10 restore the backup and start the previous executable with
        /// --rollback-done.
        /// </summary>
        private static int RunInstall(UpdaterArgs parsed)
        {
            UpdaterLog.Write("UPDATE_INSTALL_START to=" + parsed.ToVersion + " from=" + parsed.FromVersion);
            // If an exception later ends the run through Main's catch, this "Installing" record,
            // or the later "Replacing" one, is the last state written.
            UpdateStateFile.Write("Installing", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);

            // When the target executable is still found running at its exact path, termination is
            // retried once with a one-second pause. If a second check still finds it, the run ends
            // with code 4.
            TerminateAllOblaLiaProcesses(parsed.TargetDir, parsed.ExeName);
            if (IsTargetExeRunning(parsed.TargetDir, parsed.ExeName))
            {
                TerminateAllOblaLiaProcesses(parsed.TargetDir, parsed.ExeName);
                Thread.Sleep(1000);
            }
            if (IsTargetExeRunning(parsed.TargetDir, parsed.ExeName))
            {
                UpdaterLog.Write("UPDATE_INSTALL_START target still running");
                UpdateStateFile.Write("Failed", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
                return 4;
            }

            // VerifyZipHash returns null on a match and a reason text otherwise, but only the
            // fixed tag is logged. A file that exists but cannot be opened throws, which ends the
            // run with exit code 1.
            string hashFail = VerifyZipHash(parsed.ZipPath, parsed.Sha256);
            if (hashFail != null)
            {
                UpdaterLog.Write("UPDATE_HASH_FAILED");
                UpdateStateFile.Write("Failed", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
                return 5;
            }
            UpdaterLog.Write("UPDATE_HASH_OK");

            // The staging folder for the target version is deleted and recreated, so files left
            // from an earlier attempt cannot mix into this one.
            string staging = UpdatePaths.StagingVersionDirectory(parsed.ToVersion);
            TryDeleteDirectory(staging);
            Directory.CreateDirectory(staging);
            // ExtractToDirectory reports failure as a non-null message, and that message is
            // logged.
            string extractFail = SafeZipExtract.ExtractToDirectory(parsed.ZipPath, staging);
            if (extractFail != null)
            {
                UpdaterLog.Write("UPDATE_STAGING_OK fail " + extractFail);
                UpdateStateFile.Write("Failed", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
                return 6;
            }
            // Flattening runs before the main exe is resolved, so a package wrapped in one
            // publish-style folder still has its executable at the staging root.
            FlattenIfNestedPublish(staging);
            UpdaterLog.Write("UPDATE_STAGING_OK");

            // The staged package may carry its main executable under another name. That name is
            // used for the version check, the launch, the health wait and the final cleanup, while
            // the rollback paths start and keep parsed.ExeName.
            string stagedMainExe = AppExeNames.ResolveStagedMainExeName(staging, parsed.ExeName);
            if (!string.Equals(stagedMainExe, parsed.ExeName, StringComparison.OrdinalIgnoreCase))
                UpdaterLog.Write("UPDATE_INSTALL_START exe-remap " + parsed.ExeName + " -> " + stagedMainExe);

            // The backup folder is keyed by FromVersion. RunRollbackOnly looks it up by the same
            // key, so a later --recover run with the same --from value finds it.
            string backupDir = UpdatePaths.BackupVersionDirectory(parsed.FromVersion);
            if (!CreateBackup(parsed.TargetDir, backupDir))
            {
                UpdaterLog.Write("UPDATE_BACKUP_OK fail");
                UpdateStateFile.Write("Failed", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
                return 7;
            }
            UpdaterLog.Write("UPDATE_BACKUP_OK");

            // "Replacing" is written just before the target folder starts to change.
            UpdateStateFile.Write("Replacing", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
            // The ToVersion handshake is cleared before the new files are copied and started, so
            // WaitForHealth's HealthHandshake.Exists checks reflect only what happens after this
            // point.
            HealthHandshake.Clear(parsed.ToVersion);
            // The same merged preserve set is passed to the copy and to every restore. Listed
            // names that already exist in the target are left untouched in both directions.
            HashSet<string> preserve = ProtectedClientFiles.MergePreserveList(parsed.PreserveNames);
            if (!CopyStagingToTarget(staging, parsed.TargetDir, preserve))
            {
                UpdaterLog.Write("UPDATE_INSTALL_START replace fail, rollback");
                RestoreBackup(backupDir, parsed.TargetDir, preserve);
                CleanupKnownExesExcept(parsed.TargetDir, parsed.ExeName);
                UpdateStateFile.Write("Rollback", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
                StartDesktop(parsed.TargetDir, parsed.ExeName, rollbackDone: true, version: parsed.FromVersion);
                return 8;
            }

            // A successful copy is not enough. The staged main exe's ProductVersion or FileVersion
            // must equal ToVersion; otherwise the backup is restored and code 10 is returned.
            if (!InstalledExeMatches(parsed.TargetDir, stagedMainExe, parsed.ToVersion))
            {
                UpdaterLog.Write("UPDATE_INSTALL_START version-mismatch after copy");
                RestoreBackup(backupDir, parsed.TargetDir, preserve);
                CleanupKnownExesExcept(parsed.TargetDir, parsed.ExeName);
                UpdateStateFile.Write("Failed", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
                StartDesktop(parsed.TargetDir, parsed.ExeName, rollbackDone: true, version: parsed.FromVersion);
                return 10;
            }

            UpdaterLog.Write("UPDATE_RESTART");
            StartDesktop(parsed.TargetDir, stagedMainExe, rollbackDone: false, version: parsed.ToVersion);

            // Three minutes is the outer limit. WaitForHealth can fail much sooner when the
            // process never appears or exits.
            if (!WaitForHealth(parsed.ToVersion, parsed.TargetDir, stagedMainExe, TimeSpan.FromMinutes(3)))
            {
                UpdaterLog.Write("UPDATE_ROLLBACK health missing");
                RestoreBackup(backupDir, parsed.TargetDir, preserve);
                CleanupKnownExesExcept(parsed.TargetDir, parsed.ExeName);
                UpdateStateFile.Write("Rollback", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
                StartDesktop(parsed.TargetDir, parsed.ExeName, rollbackDone: true, version: parsed.FromVersion);
                return 9;
            }

            // Only after health succeeds is the other known main executable removed, keeping the
            // staged name. Old backups and staging are cleared last, so an earlier failure still
            // has its backup to restore from.
            CleanupKnownExesExcept(parsed.TargetDir, stagedMainExe);
            UpdateStateFile.Write("Installed", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
            CleanupOldBackups(parsed.FromVersion);
            TryDeleteDirectory(staging);
            UpdaterLog.Write("UPDATE_INSTALL_SUCCESS health-ok");
            return 0;
        }

        /// <summary>
        /// A null exeName combines to the folder path itself, which File.Exists reports as false,
        /// so the result is false. An empty expected value also gives false. A match of either
        /// ProductVersion or FileVersion under AppVersionInfo.Compare is enough, and any read error
        /// counts as a mismatch.
        /// </summary>
        private static bool InstalledExeMatches(string targetDir, string exeName, string expected)
        {
            try
            {
                string path = Path.Combine(targetDir, exeName ?? "");
                if (!File.Exists(path) || string.IsNullOrWhiteSpace(expected))
                    return false;
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
                string product = v.ProductVersion ?? "";
                string file = v.FileVersion ?? "";
                UpdaterLog.Write("UPDATE_INSTALL_START exe-version product=" + product +
                    " file=" + file + " expected=" + expected);
                return AppVersionInfo.Compare(product, expected) == 0 ||
                       AppVersionInfo.Compare(file, expected) == 0;
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("UPDATE_INSTALL_START exe-version-read-fail " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Restores the FromVersion backup, but RestoreBackup does nothing when that folder is
        /// missing. It then keeps the main exe that AppExeNames resolves as installed, writes
        /// "Rollback" and restarts the app. The method returns 0 whether or not anything was
        /// restored.
        /// </summary>
        private static int RunRollbackOnly(UpdaterArgs parsed)
        {
            UpdaterLog.Write("UPDATE_ROLLBACK recover");
            string backupDir = UpdatePaths.BackupVersionDirectory(parsed.FromVersion);
            HashSet<string> preserve = ProtectedClientFiles.MergePreserveList(parsed.PreserveNames);
            RestoreBackup(backupDir, parsed.TargetDir, preserve);
            string keepMain = AppExeNames.ResolveInstalledMainExeName(parsed.TargetDir, parsed.ExeName);
            CleanupKnownExesExcept(parsed.TargetDir, keepMain);
            UpdateStateFile.Write("Rollback", parsed.FromVersion, parsed.ToVersion, parsed.ZipPath);
            StartDesktop(parsed.TargetDir, keepMain, rollbackDone: true, version: parsed.FromVersion);
            return 0;
        }

        /// <summary>
        /// The known main exes are deleted except the one kept. The SelraRen.exe files are removed
        /// only when ObmeTor.exe is present alongside them.
        /// </summary>
        private static void CleanupKnownExesExcept(string targetDir, string keepMainExeName)
        {
            // All failures, including those from the folder checks, are swallowed, so cleanup
            // never stops a rollback or a success path.
            try
            {
                if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
                    return;
                // A null keep name becomes empty. Empty matches neither known name, so both main
                // executables and their .config files are deleted.
                string keep = keepMainExeName ?? "";
                foreach (string name in new string[] { AppExeNames.MainExeName, AppExeNames.LegacyMainExeName })
                {
                    if (!string.Equals(name, keep, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDeleteTargetFile(targetDir, name);
                        TryDeleteTargetFile(targetDir, name + ".config");
                    }
                }
                if (File.Exists(Path.Combine(targetDir, AppExeNames.UpdaterExeName)))
                {
                    TryDeleteTargetFile(targetDir, AppExeNames.LegacyUpdaterExeName);
                    TryDeleteTargetFile(targetDir, AppExeNames.LegacyUpdaterExeName + ".config");
                }
            }
            catch { }
        }

        /// <summary>
        /// Only an actual deletion is logged. A missing file is skipped silently and a failed
        /// delete is swallowed.
        /// </summary>
        private static void TryDeleteTargetFile(string targetDir, string name)
        {
            try
            {
                string path = Path.Combine(targetDir, name);
                if (File.Exists(path))
                {
                    File.Delete(path);
                    UpdaterLog.Write("UPDATE_INSTALL_START legacy-cleanup " + name);
                }
            }
            catch { }
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and writes each byte as two lowercase hex digits, so
        /// a 32-byte digest becomes a 64-character string. The expected value is trimmed and
        /// compared case-insensitively, so an uppercase hash with surrounding spaces still matches.
        /// </summary>
        private static string VerifyZipHash(string zipPath, string expected)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath)) return "zip missing";
            if (string.IsNullOrWhiteSpace(expected)) return "sha missing";
            using (FileStream fs = File.OpenRead(zipPath))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                string actual = sb.ToString();
                if (!string.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase))
                    return "mismatch";
            }
            return null;
        }

        /// <summary>
        /// Any earlier backup for the same version is deleted first, so the backup is a fresh
        /// snapshot of the target. Backup mode ignores the preserve rules and copies everything
        /// except the skipped top-level folders and .log files. Only an exception gives false.
        /// </summary>
        private static bool CreateBackup(string targetDir, string backupDir)
        {
            try
            {
                TryDeleteDirectory(backupDir);
                Directory.CreateDirectory(backupDir);
                CopyDirectory(targetDir, backupDir, preserveOnDest: null, backupMode: true);
                return Directory.Exists(backupDir);
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("UPDATE_BACKUP_OK exception " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// When either folder is missing, nothing is restored and no error is reported. Files are
        /// overwritten with their backup copies, but files the update added are not removed;
        /// callers then run CleanupKnownExesExcept for the known executables. Copy exceptions are
        /// not caught here and reach Main, which exits with code 1.
        /// </summary>
        private static void RestoreBackup(string backupDir, string targetDir, HashSet<string> preserve)
        {
            if (!Directory.Exists(backupDir) || !Directory.Exists(targetDir))
                return;
            CopyDirectory(backupDir, targetDir, preserve, backupMode: false);
        }

        /// <summary>
        /// Turns any copy exception into false so RunInstall can roll back. Files copied before the
        /// exception stay in the target until the restore overwrites them.
        /// </summary>
        private static bool CopyStagingToTarget(string staging, string targetDir, HashSet<string> preserve)
        {
            try
            {
                CopyDirectory(staging, targetDir, preserve, backupMode: false);
                return true;
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("replace exception " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Creates the folder tree first and then copies files over it with overwrite, so it only
        /// adds or replaces; files in dest that are absent from source remain. A relative path
        /// comes from cutting off the full source prefix and leading separators: source C:\s with
        /// file C:\s\bin\a.dll gives bin\a.dll. Preserve rules apply only outside backup mode and
        /// only when a preserve set is passed.
        /// </summary>
        private static void CopyDirectory(string source, string dest, HashSet<string> preserveOnDest, bool backupMode)
        {
            string srcFull = Path.GetFullPath(source);
            string destFull = Path.GetFullPath(dest);
            Directory.CreateDirectory(destFull);

            foreach (string dir in Directory.GetDirectories(srcFull, "*", SearchOption.AllDirectories))
            {
                string rel = dir.Substring(srcFull.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (ShouldSkipRelative(rel, backupMode)) continue;
                Directory.CreateDirectory(Path.Combine(destFull, rel));
            }

            foreach (string file in Directory.GetFiles(srcFull, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(srcFull.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (ShouldSkipRelative(rel, backupMode)) continue;
                string name = Path.GetFileName(file);
                // Protected names are never written to the destination when a preserve set is
                // given, whether or not the file already exists there.
                if (!backupMode && preserveOnDest != null && ProtectedClientFiles.IsProtectedFileName(name))
                    continue;
                // Preserved names match by file name alone, in any subfolder. They are skipped
                // only when the destination file exists, so a preserved file missing from dest is
                // still copied.
                if (!backupMode && preserveOnDest != null && preserveOnDest.Contains(name) && File.Exists(Path.Combine(destFull, rel)))
                    continue;
                string target = Path.Combine(destFull, rel);
                string dirName = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dirName))
                    Directory.CreateDirectory(dirName);
                File.Copy(file, target, overwrite: true);
            }
        }

        private static bool ShouldSkipRelative(string relative, bool backupMode)
        {
            // Only the first path segment is compared with updates, logs and GunSonu, ignoring
            // case: logs\a.txt is skipped, bin\logs\a.txt is not. In backup mode, any path ending
            // in .log is skipped at any depth. An empty path is never skipped.
            if (string.IsNullOrEmpty(relative)) return false;
            string first = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            if (string.Equals(first, "updates", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(first, "logs", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(first, "GunSonu", StringComparison.OrdinalIgnoreCase))
                return true;
            if (backupMode && relative.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Applies only when staging holds no top-level files and exactly one folder, named publish
        /// or containing OblaLia or PelvaZa. That folder's files are copied up one level with
        /// overwrite, then its subfolders are created so empty ones also appear. The inner folder
        /// itself is left in place. Any error stops the flattening silently, possibly partway
        /// through.
        /// </summary>
        private static void FlattenIfNestedPublish(string staging)
        {
            try
            {
                string[] dirs = Directory.GetDirectories(staging);
                if (Directory.GetFiles(staging).Length == 0 && dirs.Length == 1)
                {
                    string inner = dirs[0];
                    string name = Path.GetFileName(inner);
                    if (string.Equals(name, "publish", StringComparison.OrdinalIgnoreCase) ||
                        name.IndexOf("OblaLia", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("PelvaZa", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (string file in Directory.GetFiles(inner, "*", SearchOption.AllDirectories))
                        {
                            string rel = file.Substring(inner.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            string target = Path.Combine(staging, rel);
                            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? staging);
                            File.Copy(file, target, true);
                        }
                        foreach (string dir in Directory.GetDirectories(inner, "*", SearchOption.AllDirectories))
                        {
                            string rel = dir.Substring(inner.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            Directory.CreateDirectory(Path.Combine(staging, rel));
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing executable is logged and skipped without error, so the rollback paths still
        /// return their codes. A failed Process.Start is logged and rethrown, ending the run
        /// through Main with code 1. The app receives --after-update, --updated-version with the
        /// quoted version, and --rollback-done after a restore.
        /// </summary>
        private static void StartDesktop(string targetDir, string exeName, bool rollbackDone, string version)
        {
            string exe = Path.Combine(targetDir, exeName);
            if (!File.Exists(exe))
            {
                UpdaterLog.Write("UPDATE_RESTART missing exe");
                return;
            }

            string args = "--after-update --updated-version " + Quote(version ?? "");
            if (rollbackDone) args += " --rollback-done";

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = targetDir,
                UseShellExecute = true
            };
            try
            {
                Process p = Process.Start(psi);
                UpdaterLog.Write("UPDATE_RESTART desktop-started pid=" + (p == null ? 0 : p.Id) + " exe=" + exe);
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("UPDATE_RESTART desktop-start-failed " + ex.GetType().Name);
                throw;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash. For example,
        /// 1.2.0 becomes "1.2.0", and a null or empty value becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// An unknown pid makes GetProcessById throw, and that is swallowed, so an already-exited
        /// parent returns at once. The timeout is converted to milliseconds: 15 seconds becomes
        /// 15000.
        /// </summary>
        private static void WaitForProcessExit(int pid, TimeSpan timeout)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    if (!p.WaitForExit((int)timeout.TotalMilliseconds))
                        UpdaterLog.Write("wait pid timeout");
                }
            }
            catch { }
        }

        /// <summary>
        /// Polls every 500 ms, and a handshake returns true at once. Once the exact executable has
        /// been seen running, its disappearance without a handshake returns false. It also returns
        /// false if the executable has not appeared within 20 seconds. At the deadline, the run
        /// counts as healthy if the handshake exists or the process is still alive, so an app
        /// running for three minutes without a handshake passes.
        /// </summary>
        private static bool WaitForHealth(string version, string targetDir, string exeName, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            bool procSeen = false;
            DateTime t0 = DateTime.UtcNow;
            while (DateTime.UtcNow < end)
            {
                if (HealthHandshake.Exists(version))
                    return true;
                if (IsTargetExeRunning(targetDir, exeName)) procSeen = true;
                else if (procSeen || (DateTime.UtcNow - t0) > TimeSpan.FromSeconds(20))
                    return false;
                Thread.Sleep(500);
            }
            if (HealthHandshake.Exists(version)) return true;
            if (IsTargetExeRunning(targetDir, exeName))
            {
                UpdaterLog.Write("UPDATE_RESTART health timeout but process alive");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by process name without extension and then by full main-module path, so a
        /// same-named instance from another folder does not count. A process whose module path
        /// cannot be read is treated as not matching. Any enumeration error gives false. Each
        /// Process is disposed after its check.
        /// </summary>
        private static bool IsTargetExeRunning(string targetDir, string exeName)
        {
            try
            {
                string full = Path.GetFullPath(Path.Combine(targetDir, exeName));
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
                {
                    try
                    {
                        try
                        {
                            string path = p.MainModule != null ? p.MainModule.FileName : null;
                            if (!string.IsNullOrEmpty(path) &&
                                string.Equals(Path.GetFullPath(path), full, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                        catch { }
                    }
                    finally { p.Dispose(); }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sorts the backup folders newest first by last write time. Whichever branch applies, the
        /// counter reaches 2 on the first two folders, so the two newest are kept and every older
        /// one is deleted; with four folders, the two oldest go. Errors stop the cleanup silently.
        /// </summary>
        private static void CleanupOldBackups(string keepVersion)
        {
            try
            {
                if (!Directory.Exists(UpdatePaths.BackupDirectory)) return;
                List<DirectoryInfo> dirs = new List<DirectoryInfo>(new DirectoryInfo(UpdatePaths.BackupDirectory).GetDirectories());
                dirs.Sort(delegate(DirectoryInfo a, DirectoryInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
                int keep = 0;
                foreach (DirectoryInfo d in dirs)
                {
                    if (string.Equals(d.Name, UpdatePaths.SanitizeVersionFolder(keepVersion), StringComparison.OrdinalIgnoreCase) && keep < 2)
                    { keep++; continue; }
                    if (keep < 2) { keep++; continue; }
                    TryDeleteDirectory(d.FullName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes recursively. A missing folder or any failure is ignored, so callers cannot tell
        /// whether the delete succeeded.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        /// <summary>
        /// Collects every other process that matches by name or runs from inside the target folder.
        /// It asks each to close its main window, waits one second, kills any still running, then
        /// waits up to five seconds for all to exit. Processes whose names contain Updater are
        /// never selected, nor is this process. Errors per process are ignored; only an outer
        /// failure is logged with its message.
        /// </summary>
        private static void TerminateAllOblaLiaProcesses(string targetDir, string exeName)
        {
            try
            {
                int selfPid = Process.GetCurrentProcess().Id;
                string targetFull = null;
                if (!string.IsNullOrWhiteSpace(targetDir))
                    targetFull = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                List<Process> toKill = new List<Process>();
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.Id == selfPid) continue;
                        string name = p.ProcessName;
                        if (name.IndexOf("Updater", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                        // OblaLia and PelvaZa match as substrings of the name, while the exe name
                        // without extension must match the whole name, ignoring case.
                        bool match = name.IndexOf("OblaLia", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     name.IndexOf("PelvaZa", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     (!string.IsNullOrWhiteSpace(exeName) &&
                                      name.Equals(Path.GetFileNameWithoutExtension(exeName), StringComparison.OrdinalIgnoreCase));
                        // The module path check catches processes with other names running from
                        // inside the target folder. The prefix includes a trailing separator, so a
                        // sibling folder whose name starts with the same text does not match.
                        if (!match && targetFull != null)
                        {
                            try
                            {
                                string path = p.MainModule != null ? p.MainModule.FileName : null;
                                if (!string.IsNullOrEmpty(path) &&
                                    Path.GetFullPath(path).StartsWith(targetFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                    match = true;
                            }
                            catch { }
                        }

                        if (match) toKill.Add(p);
                    }
                    catch { }
                }

                if (toKill.Count > 0)
                {
                    UpdaterLog.Write("Terminating " + toKill.Count + " running OblaLia process(es)...");

                    // Former etmeyi dene
                    foreach (var p in toKill)
                    {
                        try { p.CloseMainWindow(); } catch { }
                    }
                    Thread.Sleep(1000);

                    // Hala acik olanlari olduruyoruz
                    foreach (var p in toKill)
                    {
                        try
                        {
                            // A process that cannot be queried throws here and is skipped.
                            if (!p.HasExited)
                            {
                                p.Kill();
                                UpdaterLog.Write("Killed process: " + p.ProcessName + " (PID " + p.Id + ")");
                            }
                        }
                        catch { }
                    }

                    // Tamamen kapanana kadar biraz beklet (5 saniye timeout)
                    var sw = Stopwatch.StartNew();
                    // Ends early as soon as no process reports itself alive. A process whose
                    // HasExited throws is treated as exited.
                    while (sw.ElapsedMilliseconds < 5000)
                    {
                        bool anyAlive = false;
                        foreach (var p in toKill)
                        {
                            try { if (!p.HasExited) { anyAlive = true; break; } } catch { }
                        }
                        if (!anyAlive) break;
                        Thread.Sleep(200);
                    }
                }
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("TerminateAllOblaLiaProcesses error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Holds the parsed command line. Fields with no matching flag keep their defaults: null
    /// strings, ExeName BrilaTro.exe, ParentPid 0, RecoverRollback false and an empty preserve
    /// list.
    /// </summary>
    internal sealed class UpdaterArgs
    {
        public string ZipPath;
        public string Sha256;
        public string FromVersion;
        public string ToVersion;
        public string TargetDir;
        public string ExeName = "BrilaTro.exe";
        public int ParentPid;
        public bool RecoverRollback;
        public List<string> PreserveNames = new List<string>();

        /// <summary>
        /// Returns null only when there are no arguments; otherwise it returns an object even if
        /// required values are missing, and Main checks TargetDir. Unknown arguments are ignored,
        /// as is a value flag given as the last argument. Values lose their surrounding double
        /// quotes. A repeated flag overwrites the earlier value, except --preserve, which adds to
        /// the list.
        /// </summary>
        public static UpdaterArgs Parse(string[] args)
        {
            if (args == null || args.Length == 0) return null;
            UpdaterArgs a = new UpdaterArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.Equals(arg, "--recover", StringComparison.OrdinalIgnoreCase))
                    a.RecoverRollback = true;
                else if (string.Equals(arg, "--zip", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    a.ZipPath = args[++i].Trim('"');
                else if (string.Equals(arg, "--sha256", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    a.Sha256 = args[++i].Trim('"');
                else if (string.Equals(arg, "--from", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    a.FromVersion = args[++i].Trim('"');
                else if (string.Equals(arg, "--to", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    a.ToVersion = args[++i].Trim('"');
                else if (string.Equals(arg, "--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    a.TargetDir = args[++i].Trim('"');
                else if (string.Equals(arg, "--exe", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    a.ExeName = args[++i].Trim('"');
                else if (string.Equals(arg, "--pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    int.TryParse(args[++i], out a.ParentPid);
                else if (string.Equals(arg, "--preserve", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // Splits on '|' and drops empty parts, so "a.json||b.db" yields a.json and
                    // b.db, each trimmed of spaces.
                    string[] parts = args[++i].Trim('"').Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string p in parts) a.PreserveNames.Add(p.Trim());
                }
            }
            return a;
        }
    }

    /// <summary>
    /// Appends one line per call to the log file under the logs folder of AppDataRoot: local time
    /// with milliseconds, " | ", then the message. Every failure is swallowed, so logging never
    /// ends the update.
    /// </summary>
    internal static class UpdaterLog
    {
        public static void Write(string message)
        {
            try
            {
                UpdatePaths.EnsureDirectories();
                string logs = Path.Combine(UpdatePaths.AppDataRoot, "logs");
                Directory.CreateDirectory(logs);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + message + Environment.NewLine;
                File.AppendAllText(Path.Combine(logs, UpdatePaths.LogFileName), line, System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
