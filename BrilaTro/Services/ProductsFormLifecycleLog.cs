/*
 * Logs lifecycle events around the products window and runs two UI self-test probes.
 * ProductsFormLifecycleLog appends lines to products-form-lifecycle.log and adds to each form
 * event the form's visibility, modal and disposed state, its dialog result, a list of all open
 * forms and, for closings, a trimmed stack trace. ProductsFormLifecycleSelfTest opens FrmUrunler
 * modally over an owner form and returns 1 if it closes before the hold period ends.
 * CustomersFormUiSelfTest moves CustomersForm through several sizes, checks the new-customer
 * button layout against fixed thresholds, clicks it, and returns 0 when all checks pass, otherwise
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Forms;

namespace BrilaTro.Services
{
    /// <summary>
    /// FrmUrunler / modal kapanma tanisal logu (%LocalAppData%\BrilaTro\logs).
    /// Ozel isim: Program.cs Main ile cakismasin diye UILifecycleLog kullanilmadi.
    /// </summary>
    internal static class ProductsFormLifecycleLog
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Despite the summary, the path is LocalAppData\BrilaTro\logs.
        /// </summary>
        private static string LogPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro",
                "logs",
                "products-form-lifecycle.log");

        /// <summary>
        /// Same layout as the other local-app-data logs: local timestamp, event, caller and detail,
        /// with nulls written as empty and any error swallowed.
        /// </summary>
        public static void Log(string eventName, string detail = null, string caller = null)
        {
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff} | {1} | caller={2} | {3}{4}",
                    DateTime.Now,
                    eventName ?? string.Empty,
                    caller ?? string.Empty,
                    detail ?? string.Empty,
                    Environment.NewLine);

                lock (Gate)
                    SafeFileLogger.AppendText(LogPath, line);
            }
            catch
            {
                // Log failures must never break POS.
            }
        }

        public static void LogFormEvent(Form form, string eventName, string caller, string extra = null)
        {
            // With no form, only the raw extra text is logged, without form state or the list of
            // open forms.
            if (form == null)
            {
                Log(eventName, extra, caller);
                return;
            }

            var name = form.GetType().Name;
            var detail = string.Format(
                CultureInfo.InvariantCulture,
                "form={0} visible={1} modal={2} disposed={3} dialogResult={4} closeReason={5} {6}",
                name,
                form.Visible,
                form.Modal,
                form.IsDisposed,
                form.DialogResult,
                extra ?? string.Empty,
                DescribeOpenModals());

            Log(eventName, detail.Trim(), caller);
        }

        public static void LogFormClosing(Form form, FormClosingEventArgs e, string caller)
        {
            // Skipping one frame starts the trace at the caller of LogFormClosing. The trace is
            // cut to 1800 characters and its line breaks are replaced with " | " so it fits on one
            // line.
            var stack = new StackTrace(1, true).ToString();
            if (stack.Length > 1800)
                stack = stack.Substring(0, 1800) + "…";

            // A null e prints empty reason and cancel values.
            LogFormEvent(
                form,
                "FormClosing",
                caller,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "reason={0} cancel={1} stack={2}",
                    e?.CloseReason,
                    e?.Cancel,
                    stack.Replace(Environment.NewLine, " | ")));
        }

        public static void LogDialogResult(Form form, DialogResult value, string caller)
        {
            LogFormEvent(form, "DialogResult", caller, "newValue=" + value);
        }

        /// <summary>
        /// Lists every open, undisposed form as Type plus ":modal" when modal and ":vis" or ":hid",
        /// for example open=[FrmTanimlamalar:vis,FrmUrunler:modal:vis]; an enumeration error yields
        /// open=[?].
        /// </summary>
        private static string DescribeOpenModals()
        {
            try
            {
                var parts = new List<string>();
                foreach (Form f in Application.OpenForms)
                {
                    if (f == null || f.IsDisposed)
                        continue;
                    parts.Add(f.GetType().Name + (f.Modal ? ":modal" : string.Empty) + (f.Visible ? ":vis" : ":hid"));
                }

                return "open=[" + string.Join(",", parts) + "]";
            }
            catch
            {
                return "open=[?]";
            }
        }
    }

    /// <summary>
    /// Probe: ShowDialog(owner) ile FrmUrunler 12 sn açık kalmalı (kendi kendine kapanmamalı).
    /// </summary>
    internal static class ProductsFormLifecycleSelfTest
    {
        /// <summary>
        /// Hold period in milliseconds; a close more than 250 ms before it counts as early.
        /// </summary>
        private const int HoldMs = 12000;

        public static int Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The owner gets a no-op callback and becomes the main form of the message loop.
            var owner = new FrmTanimlamalar(() => { });
            int exitCode = 0;
            var holdTimer = new System.Windows.Forms.Timer();

            owner.Load += (s, e) =>
                ProductsFormLifecycleLog.Log("SelfTest", "owner Load", nameof(ProductsFormLifecycleSelfTest));

            owner.Shown += (s, e) =>
            {
                ProductsFormLifecycleLog.Log("SelfTest", "owner Shown — opening FrmUrunler", nameof(ProductsFormLifecycleSelfTest));
                // BeginInvoke defers the modal dialog until Shown has returned, so the owner is on
                // screen before FrmUrunler opens over it.
                owner.BeginInvoke((Action)(() =>
                {
                    using (var products = new FrmUrunler())
                    {
                        products.SetLifecycleCaller(nameof(ProductsFormLifecycleSelfTest));
                        var sw = Stopwatch.StartNew();
                        var closedEarly = false;

                        products.FormClosed += (ps, pe) =>
                        {
                            // At 11749 ms the close counts as early and is logged as FAIL; at
                            // 11750 ms or later it does not.
                            if (sw.ElapsedMilliseconds < HoldMs - 250)
                            {
                                closedEarly = true;
                                ProductsFormLifecycleLog.Log(
                                    "SelfTest FAIL",
                                    "FrmUrunler closed early at " + sw.ElapsedMilliseconds + "ms reason=" + pe.CloseReason,
                                    nameof(ProductsFormLifecycleSelfTest));
                            }
                        };

                        holdTimer.Interval = HoldMs;
                        // Fires once after HoldMs on the UI thread, which keeps pumping inside the
                        // modal loop of ShowDialog.
                        holdTimer.Tick += (st, et) =>
                        {
                            holdTimer.Stop();
                            // The PASS path closes only the dialog; ShowDialog then returns and
                            // the owner is closed below.
                            if (!closedEarly && products.Visible && !products.IsDisposed)
                            {
                                ProductsFormLifecycleLog.Log(
                                    "SelfTest PASS",
                                    "FrmUrunler held open " + sw.ElapsedMilliseconds + "ms",
                                    nameof(ProductsFormLifecycleSelfTest));
                                products.Close();
                                // The owner closes once ShowDialog has returned: Mono's modal loop
                                // swallows the quit that closing the main form posts from inside it.
                                return;
                            }
                            else if (closedEarly)
                                exitCode = 1;

                            owner.Close();
                        };
                        holdTimer.Start();

                        products.ShowDialog(owner);
                        // The owner is closed here only if the timer has already ticked. After an
                        // early close the timer is still running, so the owner stays open until
                        // the tick sets exitCode and closes it.
                        if (!holdTimer.Enabled)
                            owner.Close();
                    }
                }));
            };

            // Blocks until the owner closes; the result is 0 for a pass or no verdict, and 1 for
            // an early close.
            Application.Run(owner);
            holdTimer?.Dispose();
            return exitCode;
        }
    }

    /// <summary>
    /// Probe: Cari Yönetimi (CustomersForm) action row.
    /// </summary>
    internal static class CustomersFormUiSelfTest
    {
        public static int Run()
        {
            // Each result line goes to the console and to this buffer, which is appended to
            // customers-ui-runtime.log at the end.
            var log = new System.Text.StringBuilder();
            int fails = 0;
            Action<string> L = s => { log.AppendLine(s); Console.WriteLine(s); };
            try
            {
                using (var form = new CustomersForm())
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.WindowState = FormWindowState.Normal;
                    form.FormBorderStyle = FormBorderStyle.Sizable;
                    form.Show();
                    Pump();
                    // Each size check adds one failure when its snapshot breaks any rule in
                    // SnapshotOk.
                    fails += CheckSize(form, "1366x768", 1366, 768, L);
                    fails += CheckSize(form, "1600x900", 1600, 900, L);
                    fails += CheckSize(form, "1920x1080", 1920, 1080, L);
                    var dpi = form.CaptureActionRowSnapshot().DeviceDpi;
                    // DPI as a percentage of 96, so 120 DPI gives 125.
                    var pct = (int)Math.Round(dpi * 100.0 / 96.0);
                    L("DEVICE DPI: " + dpi + " (~" + pct + "%)");
                    // 125% DPI simulation: shrink to the minimum client geometry.
                    form.Bounds = new Rectangle(20, 20, 1920, 1080);
                    Pump();
                    // Shrinks to at least 1536x864, which is 1920x1080 divided by 1.25, or to the
                    // form's minimum size if that is larger.
                    var tightW = Math.Max(form.MinimumSize.Width, 1536);
                    var tightH = Math.Max(form.MinimumSize.Height, 864);
                    form.Size = new Size(tightW, tightH);
                    Pump();
                    var snap125 = form.CaptureActionRowSnapshot();
                    bool ok125 = SnapshotOk(snap125, out var why125);
                    L("125% DPI SIM (client crowded to " + snap125.FormClientSize.Width + "x" + snap125.FormClientSize.Height + "): " + (ok125 ? "PASS" : "FAIL " + why125));
                    if (!ok125)
                        fails++;
                    try
                    {
                        // A screenshot failure is logged but not counted as a failure.
                        var pngPath = Path.Combine(LocalAppDataBootstrap.LogsDirectory, "customers-new-button-runtime.png");
                        form.SaveActionRowPng(pngPath);
                        L("SCREENSHOT: " + pngPath);
                    }
                    catch (Exception ex)
                    {
                        L("SCREENSHOT FAIL: " + ex.Message);
                    }

                    if (!ClickOpensNewCustomerForm(form, L))
                        fails++;

                    form.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception skips the remaining checks and counts as one failure.
                L("EXCEPTION: " + ex);
                fails++;
            }

            try
            {
                LocalAppDataBootstrap.TryAppendLog("customers-ui-runtime.log", log.ToString());
            }
            catch
            {
            }

            L(fails == 0 ? "CUSTOMERS UI SELF-TEST: PASS" : "CUSTOMERS UI SELF-TEST: FAIL count=" + fails);
            // The count is collapsed for the exit code: 0 when every check passed, otherwise 1.
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Places the form at (20,20) with the given outer size and pumps messages so layout
        /// settles before taking the snapshot.
        /// </summary>
        private static int CheckSize(CustomersForm form, string label, int width, int height, Action<string> line)
        {
            form.Bounds = new Rectangle(20, 20, width, height);
            Pump();
            var snap = form.CaptureActionRowSnapshot();
            var ok = SnapshotOk(snap, out var why);
            line(label + ": " + (ok ? "PASS" : "FAIL " + why));
            line("  parent=" + snap.ButtonParent
                 + " loc=" + snap.ButtonLocation
                 + " size=" + snap.ButtonSize.Width + "x" + snap.ButtonSize.Height
                 + " text=" + snap.ButtonText
                 + " icon=" + snap.HasIcon
                 + " search=" + snap.SearchSize.Width + "x" + snap.SearchSize.Height
                 + " overlapSearch=" + snap.SearchOverlapsButton
                 + " overlapTitle=" + snap.OverlapsHeaderText
                 + " visible=" + snap.ButtonVisible);
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Rules are checked in order and the first failure sets why, so a 110x40 button is
        /// reported as too small even if later rules would also fail.
        /// </summary>
        private static bool SnapshotOk(CustomersFormActionRowSnapshot snap, out string why)
        {
            if (!snap.ButtonVisible)
            {
                why = "button not visible or zero size";
                return false;
            }

            if (!snap.ButtonEnabled)
            {
                why = "button disabled";
                return false;
            }

            if (snap.ButtonSize.Width < 120 || snap.ButtonSize.Height < 36)
            {
                why = "button too small " + snap.ButtonSize;
                return false;
            }

            if (snap.SearchOverlapsButton)
            {
                why = "search overlaps button";
                return false;
            }

            if (snap.OverlapsHeaderText)
            {
                why = "button overlaps header title/subtitle";
                return false;
            }

            if (!snap.ButtonInsideHeader)
            {
                why = "button outside header panel";
                return false;
            }

            if (!string.Equals(snap.ButtonParent, "panelHeader", StringComparison.Ordinal))
            {
                why = "unexpected parent " + snap.ButtonParent;
                return false;
            }

            // The right inset must lie between 8 and 48 inclusive.
            if (snap.RightInset < 8 || snap.RightInset > 48)
            {
                why = "button right inset out of range " + snap.RightInset;
                return false;
            }

            if (!snap.HasIcon)
            {
                why = "missing person-add icon";
                return false;
            }

            // Required search width is client width minus 80, clamped to 400..500: a 1350-wide
            // client needs 500, and a 460-wide client needs 400.
            var minSearch = Math.Min(500, Math.Max(400, snap.FormClientSize.Width - 80));
            if (snap.SearchSize.Width < minSearch)
            {
                why = "search not filling remaining width " + snap.SearchSize.Width;
                return false;
            }

            why = null;
            return true;
        }

        /// <summary>
        /// If the edit form opens with ShowDialog, PerformClick blocks. The 200 ms timer still
        /// ticks inside that modal loop, finds the first open CustomerEditForm, records whether its
        /// title is exactly "Yeni Müşteri" and closes it so the click returns.
        /// </summary>
        private static bool ClickOpensNewCustomerForm(CustomersForm form, Action<string> line)
        {
            var opened = false;
            using (var closer = new System.Windows.Forms.Timer())
            {
                closer.Interval = 200;
                closer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open is CustomerEditForm)
                        {
                            opened = string.Equals(open.Text, "Yeni Müşteri", StringComparison.Ordinal);
                            closer.Stop();
                            open.Close();
                            return;
                        }
                    }
                };
                closer.Start();
                form.NewCustomerButton.PerformClick();
                // Stopping again covers the case where no edit form appeared and the click
                // returned on its own; opened then stays false.
                closer.Stop();
            }

            Pump();
            line("CLICK OPENS CustomerEditForm (Yeni Müşteri): " + (opened ? "YES" : "NO"));
            return opened;
        }

        /// <summary>
        /// Twelve rounds of DoEvents with 40 ms sleeps, about half a second, let pending layout and
        /// paint messages run before anything is measured.
        /// </summary>
        private static void Pump()
        {
            for (int i = 0; i < 12; i++)
            {
                Application.DoEvents();
                Thread.Sleep(40);
            }
        }
    }
}
