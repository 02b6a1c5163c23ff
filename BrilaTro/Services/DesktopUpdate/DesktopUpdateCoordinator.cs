/*
 * Runs the desktop self-update flow at startup. It checks for a newer release, either blocking
 * before login or in the background, offers it, downloads and verifies the package, then hands off
 * to a separate updater process and exits. Arguments left by a previous update run arm a health
 * report and suppress the check for that launch. The static fields are shared across threads: one
 * flag lets only one check start per process, and the others carry the background result to the
 * login control so it is applied once on that control's UI thread. The update state file records
 * how each attempt ended, and ShouldSkipRepeatOffer reads it so a version that already failed or
 * rolled back is not offered again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrilaTro.Forms;
using BrilaTro.UpdateShared;

namespace BrilaTro.Services.DesktopUpdate
{
    public static class DesktopUpdateCoordinator
    {
        /// <summary>
        /// Stays 0 until TryStartCheck claims the single check for this process;
        /// Interlocked.Exchange makes a second caller, from either entry point, see 1 and back off.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Raised to 1 by the background continuation only after _checkResult is stored, so a
        /// reader that sees 1 also sees the result, which may be null.
        /// </summary>
        private static int _checkReady;
        /// <summary>
        /// Claimed by the first TryApplyCheckResult call that posts the result; reset to 0 if
        /// posting throws so a later HandleCreated can retry.
        /// </summary>
        private static int _resultApplied;
        private static Control _loginUi;
        private static DesktopUpdateCheckResult _checkResult;
        /// <summary>
        /// Version waiting to be reported healthy; MarkStartupHealthy clears it after a successful
        /// write, so repeat calls do nothing.
        /// </summary>
        private static string _pendingHealthVersion;

        public static bool SkipThisLaunch { get; set; }
        public static bool PromptWebShortcutAfterUpdate { get; private set; }

        /// <summary>
        /// With --after-update, the version to report is the value after --updated-version, or the
        /// running version if that value is absent. The health write happens here at once. The web
        /// shortcut prompt is armed unless --rollback-done is also present. Exceptions are
        /// swallowed so startup carries on either way.
        /// </summary>
        public static void NotifyStartupHealthIfNeeded(string[] args)
        {
            try
            {
                var updatedVer = GetArgValue(args, "--updated-version");
                if (HasArg(args, "--after-update"))
                {
                    _pendingHealthVersion = string.IsNullOrWhiteSpace(updatedVer) ? AppVersionInfo.Canonical : updatedVer;
                    PromptWebShortcutAfterUpdate = !HasArg(args, "--rollback-done");
                    MarkStartupHealthy();
                }
                // Any one of these three flags suppresses the update check for the rest of this
                // launch through TryStartCheck.
                if (HasArg(args, "--skip-update-check") || HasArg(args, "--rollback-done") || HasArg(args, "--after-update"))
                    SkipThisLaunch = true;
            }
            catch { }
        }

        /// <summary>
        /// If WriteSuccess throws, the field is not cleared, so a later call tries the write again.
        /// </summary>
        public static void MarkStartupHealthy()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_pendingHealthVersion))
                    return;
                HealthHandshake.WriteSuccess(_pendingHealthVersion);
                DesktopUpdateLog.Write("UPDATE_RESTART", "health-written version=" + _pendingHealthVersion);
                _pendingHealthVersion = null;
            }
            catch { }
        }

        /// <summary>
        /// Shows the prompt at most once per process. The flag is cleared before the dialog opens,
        /// so a failed or reentrant show is not repeated.
        /// </summary>
        public static void PromptWebShortcutIfAfterUpdate(IWin32Window owner)
        {
            if (!PromptWebShortcutAfterUpdate)
                return;
            PromptWebShortcutAfterUpdate = false;
            try
            {
                DesktopUpdateLog.Write("WEB_SHORTCUT", "prompt-after-update");
                using (var form = new WebShortcutPromptForm())
                    form.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                DesktopUpdateLog.Write("WEB_SHORTCUT", "prompt-fail " + ex.GetType().Name);
            }
        }

        /// <summary>Login başlamadan asenkron denetim; ekran açıldığında uygula.</summary>
        public static void BeginCheckWithoutBlocking()
        {
            // Non-blocking path. The check runs without waiting, and its continuation stores the
            // result. Applying it also needs a login control with a handle from AttachLogin.
            // Whichever of the two arrives last triggers the apply.
            DesktopUpdateClient client;
            if (!TryStartCheck(out client))
                return;

            var task = client.CheckAsync(CancellationToken.None);
            // The continuation runs on a pool thread, so it touches no controls. A faulted or
            // cancelled task leaves release null, which ApplyCheckResult treats as "no update".
            task.ContinueWith(delegate
            {
                DesktopUpdateCheckResult release = null;
                try
                {
                    if (task.Status == TaskStatus.RanToCompletion)
                        release = task.Result;
                }
                catch { release = null; }
                _checkResult = release;
                // Store first, then raise the flag; the order matters because TryApplyCheckResult
                // reads _checkResult only after seeing the flag.
                Interlocked.Exchange(ref _checkReady, 1);
                TryApplyCheckResult();
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// The HandleCreated handler covers a result that arrives before the window exists. The
        /// direct call covers a handle that already exists. Both go through TryApplyCheckResult,
        /// which posts at most once. Passing null detaches the target, so nothing applies until
        /// another control is attached.
        /// </summary>
        public static void AttachLogin(Control login)
        {
            _loginUi = login;
            if (login == null)
                return;
            login.HandleCreated += delegate { TryApplyCheckResult(); };
            if (login.IsHandleCreated)
                TryApplyCheckResult();
        }

        /// <summary>Guncelleme varsa indirip kurulumu baslatir; uygulama kapanacaksa false doner.</summary>
        public static bool TryRunBeforeLogin()
        {
            // Blocking path. It waits on the calling thread but pumps messages every 40 ms so the
            // UI keeps painting. It returns true to continue to login, including when the check is
            // skipped or throws. It returns false only when the updater was handed off.
            DesktopUpdateClient client;
            if (!TryStartCheck(out client))
                return true;

            DesktopUpdateCheckResult release;
            try
            {
                var task = client.CheckAsync(CancellationToken.None);
                while (!task.Wait(40))
                    Application.DoEvents();
                release = task.Result;
            }
            catch { release = null; }

            return ApplyCheckResult(release);
        }

        /// <summary>
        /// Logs the start, then refuses when SkipThisLaunch is set. It also refuses when the raw
        /// command line contains /verify, /dump or /test- anywhere, matched as a case-insensitive
        /// substring. The started flag is claimed only after those tests pass, so a skipped call
        /// does not use up the single check.
        /// </summary>
        private static bool TryStartCheck(out DesktopUpdateClient client)
        {
            client = null;
            DesktopUpdateLog.Write("APP_START", "version=" + AppVersionInfo.Canonical);
            if (SkipThisLaunch)
            {
                DesktopUpdateLog.Write("UPDATE_CHECK_START", "skipped launch-arg");
                return false;
            }

            var cmd = Environment.CommandLine ?? string.Empty;
            if (cmd.IndexOf("/verify", StringComparison.OrdinalIgnoreCase) >= 0
                || cmd.IndexOf("/dump", StringComparison.OrdinalIgnoreCase) >= 0
                || cmd.IndexOf("/test-", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                DesktopUpdateLog.Write("UPDATE_CHECK_START", "skipped diagnostic-arg");
                return false;
            }

            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                DesktopUpdateLog.Write("UPDATE_CHECK_START", "skipped already-started");
                return false;
            }

            client = new DesktopUpdateClient(new AppSettingsService());
            return true;
        }

        /// <summary>
        /// Callable from the background continuation and from HandleCreated, possibly on different
        /// threads. It proceeds only when the result is ready and the control is alive with a
        /// handle, then claims _resultApplied so one caller posts. BeginInvoke runs
        /// ApplyCheckResult on the control's UI thread; its bool is dropped here because exit
        /// happens inside ShowUpdateUiBeforeLogin.
        /// </summary>
        private static void TryApplyCheckResult()
        {
            if (Volatile.Read(ref _checkReady) == 0)
                return;

            var login = _loginUi;
            if (login == null || login.IsDisposed || !login.IsHandleCreated)
                return;

            if (Interlocked.Exchange(ref _resultApplied, 1) != 0)
                return;

            var release = _checkResult;
            try
            {
                login.BeginInvoke((Action)(() => ApplyCheckResult(release)));
            }
            catch
            {
                // BeginInvoke threw, for example because the handle went away between the checks,
                // so the claim is released for a later retry.
                Interlocked.Exchange(ref _resultApplied, 0);
            }
        }

        /// <summary>
        /// Returns true, meaning continue normally, when there is no result, no update, or the
        /// offer is suppressed. Otherwise it returns what the update UI returns.
        /// </summary>
        private static bool ApplyCheckResult(DesktopUpdateCheckResult result)
        {
            if (result == null || !result.UpdateAvailable)
                return true;

            var state = UpdateStateFile.ReadStatus();
            // Example: state Failed, stored ToVersion 2.1, server 2.1 gives a skip plus the
            // incomplete-update message. State Installed with ToVersion 2.1 while running 2.0 also
            // skips, but silently, because Installed is not an incomplete status.
            if (ShouldSkipRepeatOffer(state, UpdateStateFile.ReadValue("ToVersion"), result.Version, AppVersionInfo.Canonical))
            {
                DesktopUpdateLog.Write("UPDATE_AVAILABLE", "skipped repeat version=" + result.Version + " status=" + state);
                if (IsIncompleteSameVersionStatus(state))
                    ShowIncompleteUpdateMessage(result.Version);
                return true;
            }

            return ShowUpdateUiBeforeLogin(result);
        }

        /// <summary>
        /// The notice box has only an OK button and its result is not read, so once shown the
        /// update always proceeds. The download starts from the progress form's Shown event, so the
        /// modal dialog is already pumping. The worker closes the form, ShowDialog returns, and
        /// error decides the outcome: a warning and true, or exit.
        /// </summary>
        private static bool ShowUpdateUiBeforeLogin(DesktopUpdateCheckResult release)
        {
            var version = string.IsNullOrWhiteSpace(release.Version) ? string.Empty : release.Version.Trim();
            DesktopUpdateLog.Write("UPDATE_PROMPT", "version=" + version);

            TortadorMessageBox.Show(
                null,
                "PelvaZa'un yeni bir sürümü mevcut."
                + Environment.NewLine + Environment.NewLine
                + "Yeni sürüm: " + version
                + Environment.NewLine + Environment.NewLine
                + "Güncellemeyi başlatmak için Tamam'a basınız.",
                "PelvaZa Güncelleme",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1,
                "Tamam",
                null,
                false);

            string error = null;
            using (var progress = new DesktopUpdateProgressForm())
            {
                // Guards against queuing a second worker if Shown is raised again for this form.
                var started = 0;
                progress.Shown += delegate (object s, EventArgs e)
                {
                    if (Interlocked.Exchange(ref started, 1) != 0)
                        return;

                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            // error is written on the pool thread and read after ShowDialog
                            // returns; the close is posted only after this assignment.
                            error = DownloadVerifyAndLaunch(release, progress);
                        }
                        catch (Exception ex)
                        {
                            DesktopUpdateLog.Write("UPDATE_FAILED", "exception " + ex.GetType().Name);
                            error = "Güncelleme paketi indirilemedi.";
                        }

                        try
                        {
                            // When the form has no live handle, no close is posted from here.
                            if (progress.IsHandleCreated && !progress.IsDisposed)
                            {
                                progress.BeginInvoke((Action)(delegate
                                {
                                    progress.AllowClose();
                                    progress.Close();
                                }));
                            }
                        }
                        catch { }
                    });
                };
                progress.ShowDialog();
            }

            if (!string.IsNullOrEmpty(error))
            {
                DesktopUpdateLog.Write("UPDATE_FAILED", error);
                TortadorMessageBox.Show(
                    null,
                    "Güncelleme tamamlanamadı." + Environment.NewLine + Environment.NewLine + "Mevcut sürüm ile uygulamaya devam edebilirsiniz.",
                    "PelvaZa Güncelleme",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    "Tamam",
                    null,
                    false);
                return true;
            }

            TryExitApplication();
            return false;
        }

        /// <summary>
        /// Runs on a pool thread and returns null on success or a user-facing message. It takes the
        /// update mutex, downloads into the downloads directory, checks the zip signature, then
        /// compares SHA-256 with the release value. On success it records Verified and launches the
        /// updater. Every verification failure deletes the package before returning.
        /// </summary>
        private static string DownloadVerifyAndLaunch(DesktopUpdateCheckResult release, DesktopUpdateProgressForm progress)
        {
            Mutex lockHandle;
            if (!UpdateMutex.TryAcquire(out lockHandle))
                return "Başka bir güncelleme zaten çalışıyor.";

            string zipPath = null;
            try
            {
                UpdatePaths.EnsureDirectories();

                // The sanitizer's null falls back to a fixed name, and a missing .zip suffix is
                // appended, so "pkg" becomes "pkg.zip".
                var safeName = ProtectedClientFiles.SanitizeCloudPreserveName(release.PackageFileName) ?? "EllaRix_Update.zip";
                if (!safeName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    safeName += ".zip";

                zipPath = Path.Combine(UpdatePaths.DownloadsDirectory, safeName);
                // Removes a leftover package from an earlier attempt; a failed delete is ignored.
                if (File.Exists(zipPath))
                {
                    try { File.Delete(zipPath); } catch { }
                }

                var client = new DesktopUpdateClient(new AppSettingsService());
                TrySetStatus(progress, "Güncelleme paketi indiriliyor...");

                string error;
                try
                {
                    error = client.DownloadAsync(
                        release,
                        zipPath,
                        new Progress<long>(bytes =>
                        {
                            try
                            {
                                if (progress != null && !progress.IsDisposed)
                                    progress.SetBytes(bytes, release.PackageSize);
                            }
                            catch { }
                        }),
                        CancellationToken.None).GetAwaiter().GetResult();
                }
                catch
                {
                    error = "Güncelleme paketi indirilemedi.";
                }

                if (!string.IsNullOrEmpty(error))
                {
                    zipPath = null;
                    return error;
                }

                // Cheap format check before spending time on hashing the whole file.
                if (!SafeZipExtract.LooksLikeZip(zipPath))
                {
                    TryDelete(zipPath);
                    zipPath = null;
                    return "Güncelleme paketi doğrulanamadı.";
                }

                TrySetComplete(progress);
                TrySetStatus(progress, "Dosya doğrulanıyor...");
                Application.DoEvents();

                string actualHash;
                try
                {
                    actualHash = DesktopUpdateClient.ComputeSha256Hex(zipPath);
                }
                catch
                {
                    TryDelete(zipPath);
                    zipPath = null;
                    return "Güncelleme paketi doğrulanamadı.";
                }

                if (!DesktopUpdateClient.HashesMatch(actualHash, release.Sha256))
                {
                    DesktopUpdateLog.Write("UPDATE_HASH_FAILED", "mismatch");
                    TryDelete(zipPath);
                    zipPath = null;
                    return "Güncelleme paketi doğrulanamadı.";
                }

                DesktopUpdateLog.Write("UPDATE_HASH_OK", "version=" + release.Version);
                // Records from-version, target version and package path. ShouldSkipRepeatOffer
                // reads this state on later starts, and MarkLaunchFailed overwrites it with Failed
                // if the launch does not succeed.
                UpdateStateFile.Write(
                    "Verified",
                    AppVersionInfo.Canonical,
                    release.Version,
                    zipPath);
            }
            finally
            {
                // Runs on every exit from the try, including the early error returns. A failed
                // TryAcquire returned before the try, so nothing is released then.
                try { lockHandle.ReleaseMutex(); } catch { }
                try { lockHandle.Dispose(); } catch { }
            }

            TrySetStatus(progress, "Güncelleme hazırlanıyor...");
            Application.DoEvents();

            // The lock is already released when the updater is started.
            var launchError = LaunchUpdater(zipPath, release);
            if (string.IsNullOrEmpty(launchError))
            {
                TrySetStatus(progress, "Uygulama yeniden başlatılıyor...");
                Application.DoEvents();
            }

            return launchError;
        }

        /// <summary>
        /// Prepares an updater copy in the runtime directory and starts it from there, not from the
        /// install directory. It prefers an updater inside the package, then the install
        /// directory's current name, then its legacy name. It makes up to two launch attempts, each
        /// waiting up to 20 seconds for the acknowledgement file. Every failure is recorded through
        /// MarkLaunchFailed.
        /// </summary>
        private static string LaunchUpdater(string zipPath, DesktopUpdateCheckResult release)
        {
            var currentExe = Application.ExecutablePath;
            var targetDir = Path.GetDirectoryName(currentExe);
            if (string.IsNullOrWhiteSpace(targetDir))
                return MarkLaunchFailed(release, zipPath, "Kurulum klasörü bulunamadı.");

            UpdatePaths.EnsureDirectories();
            var runtimeUpdater = Path.Combine(UpdatePaths.UpdaterRuntimeDirectory, AppExeNames.UpdaterExeName);

            var stagedFromZip = TryStageUpdaterFromZip(zipPath, runtimeUpdater);
            if (!stagedFromZip)
            {
                var sourceUpdater = Path.Combine(targetDir, AppExeNames.UpdaterExeName);
                if (!File.Exists(sourceUpdater))
                    sourceUpdater = Path.Combine(targetDir, AppExeNames.LegacyUpdaterExeName);
                if (!File.Exists(sourceUpdater))
                    return MarkLaunchFailed(release, zipPath, "Güncelleyici bulunamadı.");

                try
                {
                    File.Copy(sourceUpdater, runtimeUpdater, true);
                }
                catch (Exception)
                {
                    return MarkLaunchFailed(release, zipPath, "Güncelleyici hazırlanamadı.");
                }
            }

            if (!File.Exists(runtimeUpdater))
                return MarkLaunchFailed(release, zipPath, "Güncelleyici hazırlanamadı.");

            var preserveList = ProtectedClientFiles.MergePreserveList(release.PreserveClientFiles);
            // The preserve list travels as one argument separated by '|'; for example, a.cfg and
            // b.db become "a.cfg|b.db".
            var preserve = string.Join("|", new System.Collections.Generic.List<string>(preserveList).ToArray());

            // Every fragment begins with a space and each value is passed through Quote, so paths
            // containing spaces stay one argument.
            var args = new StringBuilder();
            args.Append(" --zip ").Append(Quote(zipPath));
            args.Append(" --sha256 ").Append(Quote(release.Sha256 ?? string.Empty));
            args.Append(" --from ").Append(Quote(AppVersionInfo.Canonical));
            args.Append(" --to ").Append(Quote(release.Version ?? string.Empty));
            args.Append(" --target ").Append(Quote(targetDir));
            args.Append(" --exe ").Append(Quote(Path.GetFileName(currentExe)));
            args.Append(" --pid ").Append(Process.GetCurrentProcess().Id);
            args.Append(" --preserve ").Append(Quote(preserve));

            var psi = new ProcessStartInfo
            {
                FileName = runtimeUpdater,
                Arguments = args.ToString(),
                WorkingDirectory = UpdatePaths.UpdaterRuntimeDirectory,
                UseShellExecute = true
            };

            const int maxLaunchAttempts = 2;
            for (var attempt = 1; attempt <= maxLaunchAttempts; attempt++)
            {
                try
                {
                    // A stale acknowledgement is removed before each attempt; WaitForUpdaterAck
                    // also rejects files older than the launch.
                    if (File.Exists(UpdatePaths.UpdaterAckFilePath))
                        File.Delete(UpdatePaths.UpdaterAckFilePath);
                }
                catch { }

                var launchedUtc = DateTime.UtcNow;
                Process process = null;
                try
                {
                    process = Process.Start(psi);
                    // With UseShellExecute, Process.Start can return null without a new process;
                    // that attempt counts as failed and the loop moves on.
                    if (process == null)
                        continue;

                    DesktopUpdateLog.Write(
                        "UPDATE_INSTALL_START",
                        "updater-launched to=" + release.Version
                        + " pid=" + process.Id
                        + " fromZip=" + stagedFromZip
                        + " attempt=" + attempt);

                    // Success means the updater wrote its acknowledgement in time. In the worst
                    // case the two attempts take about 40 seconds before giving up.
                    if (WaitForUpdaterAck(launchedUtc, TimeSpan.FromSeconds(20)))
                        return null;

                    DesktopUpdateLog.Write("UPDATE_INSTALL_START", "updater-ack-missing attempt=" + attempt + " exited=" + SafeHasExited(process));
                }
                catch (Exception ex)
                {
                    DesktopUpdateLog.Write("UPDATE_INSTALL_START", "updater-launch-failed " + ex.GetType().Name);
                }
                finally
                {
                    try { process?.Dispose(); } catch { }
                }
            }

            return MarkLaunchFailed(release, zipPath, "Güncelleyici başlatılamadı.");
        }

        /// <summary>
        /// Extracts the first updater-named, non-empty entry in priority order. It writes to a .tmp
        /// file first, so a failed copy does not disturb an existing runtime updater. It returns
        /// false when no entry qualifies or any step throws, and the caller then falls back to the
        /// install directory.
        /// </summary>
        private static bool TryStageUpdaterFromZip(string zipPath, string runtimeUpdater)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                return false;

            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    var ordered = new System.Collections.Generic.List<ZipArchiveEntry>(archive.Entries);
                    // Sorting puts "PelvaZaUpdater.exe" first, then "SelraRen.exe", then
                    // any other updater name. Entry order inside the archive then does not pick
                    // the updater.
                    ordered.Sort(delegate (ZipArchiveEntry a, ZipArchiveEntry b)
                    {
                        return UpdaterEntryPriority(a).CompareTo(UpdaterEntryPriority(b));
                    });

                    foreach (var entry in ordered)
                    {
                        // Backslashes replace forward slashes so a nested entry such as
                        // "bin/x.exe" still yields its bare file name.
                        var name = Path.GetFileName((entry.FullName ?? string.Empty).Replace('/', '\\'));
                        if (!AppExeNames.IsUpdaterExeName(name) || entry.Length <= 0)
                            continue;

                        var temp = runtimeUpdater + ".tmp";
                        using (var src = entry.Open())
                        using (var dest = File.Create(temp))
                            src.CopyTo(dest);

                        if (File.Exists(runtimeUpdater))
                            File.Delete(runtimeUpdater);
                        File.Move(temp, runtimeUpdater);
                        DesktopUpdateLog.Write("UPDATE_INSTALL_START", "updater-staged-from-zip bytes=" + entry.Length);
                        return File.Exists(runtimeUpdater);
                    }
                }
            }
            catch (Exception ex)
            {
                DesktopUpdateLog.Write("UPDATE_INSTALL_START", "updater-zip-stage-fail " + ex.GetType().Name);
            }

            return false;
        }

        /// <summary>
        /// Ranks an entry 0 for the current updater name, 1 for the legacy name and 2 for anything
        /// else; a null entry is treated as an empty name and gets 2.
        /// </summary>
        private static int UpdaterEntryPriority(ZipArchiveEntry entry)
        {
            var name = Path.GetFileName(((entry != null ? entry.FullName : null) ?? string.Empty).Replace('/', '\\'));
            if (string.Equals(name, AppExeNames.UpdaterExeName, StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(name, AppExeNames.LegacyUpdaterExeName, StringComparison.OrdinalIgnoreCase))
                return 1;
            return 2;
        }

        /// <summary>
        /// Writing Failed with the target version makes ShouldSkipRepeatOffer suppress that same
        /// version on later starts. Write errors are ignored. The message is logged and returned so
        /// callers can return it directly.
        /// </summary>
        private static string MarkLaunchFailed(DesktopUpdateCheckResult release, string zipPath, string error)
        {
            try
            {
                UpdateStateFile.Write(
                    "Failed",
                    AppVersionInfo.Canonical,
                    release != null ? release.Version : string.Empty,
                    zipPath);
            }
            catch { }

            DesktopUpdateLog.Write("UPDATE_FAILED", error);
            return error;
        }

        /// <summary>
        /// Statuses meaning an attempt at the recorded target started and did not finish; the list
        /// matches the equal-version branch of ShouldSkipRepeatOffer.
        /// </summary>
        private static bool IsIncompleteSameVersionStatus(string status)
        {
            return string.Equals(status, "Verified", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Installing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Downloaded", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Replacing", StringComparison.OrdinalIgnoreCase);
        }

        private static void ShowIncompleteUpdateMessage(string version)
        {
            try
            {
                TortadorMessageBox.Show(
                    null,
                    "Önceki güncelleme tamamlanamadı. Aynı sürüm tekrar indirilmeyecek."
                    + Environment.NewLine + Environment.NewLine
                    + "Hedef sürüm: " + version
                    + Environment.NewLine + Environment.NewLine
                    + "Kurulum dosyasını (setup.exe) çalıştırın. Ayrıntılar günlük dosyasına yazıldı.",
                    "PelvaZa Güncelleme",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    "Tamam",
                    null,
                    false);
            }
            catch { }
        }

        private static bool SafeHasExited(Process process)
        {
            try { return process.HasExited; } catch { return false; }
        }

        /// <summary>
        /// Polls every 100 ms until the deadline. An acknowledgement counts only if its last write
        /// time is no more than one second before the launch. The check after the loop catches a
        /// file written during the final sleep.
        /// </summary>
        private static bool WaitForUpdaterAck(DateTime launchedUtc, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    if (File.Exists(UpdatePaths.UpdaterAckFilePath)
                        && File.GetLastWriteTimeUtc(UpdatePaths.UpdaterAckFilePath) >= launchedUtc.AddSeconds(-1))
                    {
                        return true;
                    }
                }
                catch { }

                Thread.Sleep(100);
            }

            try
            {
                return File.Exists(UpdatePaths.UpdaterAckFilePath)
                    && File.GetLastWriteTimeUtc(UpdatePaths.UpdaterAckFilePath) >= launchedUtc.AddSeconds(-1);
            }
            catch { return false; }
        }

        /// <summary>
        /// Closes open forms and asks WinForms to exit; Environment.Exit(0) then ends the process
        /// regardless.
        /// </summary>
        private static void TryExitApplication()
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    try { form.Close(); } catch { }
                }
            }
            catch { }

            try { Application.Exit(); } catch { }
            Environment.Exit(0);
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash, so a"b
        /// becomes "a\"b" and null becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            var text = value ?? string.Empty;
            return "\"" + text.Replace("\"", "\\\"") + "\"";
        }

        private static void TrySetStatus(DesktopUpdateProgressForm progress, string text)
        {
            try
            {
                if (progress != null && !progress.IsDisposed)
                    progress.SetStatus(text);
            }
            catch { }
        }

        private static void TrySetComplete(DesktopUpdateProgressForm progress)
        {
            try
            {
                if (progress != null && !progress.IsDisposed)
                    progress.SetCompletePercent();
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Returns false when either version is blank or the server version is newer than the
        /// recorded target, so a newer release is always offered. Otherwise it skips on Rollback,
        /// and on Installed while still running below the target. When server and target are equal
        /// it also skips on any incomplete status. Example: target 2.1, Rollback: server 2.1 is
        /// skipped, server 2.2 is offered.
        /// </summary>
        internal static bool ShouldSkipRepeatOffer(string status, string toVersion, string serverVersion, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(toVersion) || string.IsNullOrWhiteSpace(serverVersion))
                return false;

            if (AppVersionInfo.Compare(serverVersion, toVersion) > 0)
                return false;

            if (string.Equals(status, "Rollback", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(status, "Installed", StringComparison.OrdinalIgnoreCase)
                && AppVersionInfo.Compare(currentVersion, toVersion) < 0)
            {
                return true;
            }

            if (AppVersionInfo.Compare(serverVersion, toVersion) == 0)
            {
                if (string.Equals(status, "Verified", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "Installing", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "Downloaded", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "Replacing", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whole-argument, case-insensitive match; a value such as "--after-update=1" does not
        /// count.
        /// </summary>
        public static bool HasArg(string[] args, string name)
        {
            if (args == null)
                return false;
            foreach (var arg in args)
            {
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the argument after the first occurrence of the name that has a following
        /// argument, with surrounding quotes trimmed. For example, --updated-version "2.1" gives
        /// 2.1, and a name given as the last argument gives null.
        /// </summary>
        public static string GetArgValue(string[] args, string name)
        {
            if (args == null)
                return null;
            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    return args[i + 1].Trim('"');
            }
            return null;
        }
    }
}
