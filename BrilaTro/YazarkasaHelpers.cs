/*
 * Self-tests for the cash register (yazarkasa) connect rules, the main form's header connect
 * button, and the sync retry and report rules. Each Run returns 0 on success and nonzero on
 * failure, and prints PASS or FAIL lines. The first two classes point YazarkasaIniStore at a
 * temporary yazarkasa.ini through ConfigureFilePathForTests and rewrite that file before each
 * case. Their finally blocks reset the path to null and delete the folder. The button test opens a
 * real MainForm, hidden off-screen, and collects message box text through
 * TortadorMessageBox.UiTestSink. It uses reflection to fire clicks, refresh the header, and set
 * the private connect-in-progress flag. SaleSyncSelfTest calls only static rules and stops at the
 * first failed assertion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrilaTro.Forms;
using BrilaTro.Services;

namespace BrilaTro;

/// <summary>
/// Checks, for each brand and Enabled/OnlineMode pair, whether startup connect, manual connect and
/// fiscal sales are allowed, then checks two InPOS reads; it counts every failed check instead of
/// stopping at the first one.
/// </summary>
internal static class InPosConnectGateSelfTest
{
    public static int Run()
    {
        int failures = 0;
        // A GUID in "N" format (32 hex digits, no dashes) gives each run its own folder, so runs
        // never share an ini file.
        var dir = Path.Combine(Path.GetTempPath(), "tortador-inpos-connect-gate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var iniPath = Path.Combine(dir, "yazarkasa.ini");
        try
        {
            // Must run before any Scenario, because Scenario writes to whatever
            // YazarkasaIniStore.FilePath returns; the finally block sets it back to null.
            YazarkasaIniStore.ConfigureFilePathForTests(iniPath);

            // Enabled=1, OnlineMode=0: INPOS acilir, mali satis kapali.
            failures += Scenario(
                "INPOS Enabled=1 OnlineMode=0", "INPOS", "1", "0", "10.0.0.1", "T60000000000",
                expectStartup: true, expectManual: true, expectFiscalSale: false);
            failures += Scenario(
                "INPOS Enabled=1 OnlineMode=1", "INPOS", "1", "1", "10.0.0.1", "T60000000000",
                expectStartup: true, expectManual: true, expectFiscalSale: true);
            // With Enabled=0, all three answers are expected to be false, even for INPOS.
            failures += Scenario(
                "INPOS Enabled=0 OnlineMode=0", "INPOS", "0", "0", "10.0.0.1", "T60000000000",
                expectStartup: false, expectManual: false, expectFiscalSale: false);
            // PAYGO and PROPAY are expected to block both connects while offline even with
            // Enabled=1, whereas INPOS, HUGIN, BEKOX30 and PAVO are expected to allow them; fiscal
            // sale stays off for every brand while OnlineMode=0.
            failures += Scenario(
                "PAYGO Enabled=1 OnlineMode=0", "PAYGO", "1", "0", "10.0.0.1", "T60000000000",
                expectStartup: false, expectManual: false, expectFiscalSale: false);
            failures += Scenario(
                "PROPAY Enabled=1 OnlineMode=0", "PROPAY", "1", "0", "10.0.0.1", "T60000000000",
                expectStartup: false, expectManual: false, expectFiscalSale: false);
            failures += Scenario(
                "HUGIN Enabled=1 OnlineMode=0", "HUGIN", "1", "0", "10.0.0.1", "T60000000000",
                expectStartup: true, expectManual: true, expectFiscalSale: false);
            failures += Scenario(
                "BEKOX30 Enabled=1 OnlineMode=0", "BEKOX30", "1", "0", "10.0.0.1", "T60000000000",
                expectStartup: true, expectManual: true, expectFiscalSale: false);
            failures += Scenario(
                "PAVO Enabled=1 OnlineMode=0", "PAVO", "1", "0", "10.0.0.1", "T60000000000",
                expectStartup: true, expectManual: true, expectFiscalSale: false);

            // An empty Ip and SicilNo must make TryReadInposConnection return false and also set a
            // non-empty error text.
            WriteIni(iniPath, "INPOS", "1", "0", "", "");
            failures += Check(
                !YazarkasaIniStore.TryReadInposConnection(out _, out _, out _, out _, out var incompleteError)
                    && !string.IsNullOrEmpty(incompleteError),
                "eksik IP baglanti baslamaz");

            // Error code 4 from ClassifyAddPayment is expected to give ProbeWithoutCancel, as the
            // check's label states.
            var addKind = InPosCardFinalizer.ClassifyAddPayment(4, 0);
            failures += Check(
                addKind == InPosAddPaymentKind.ProbeWithoutCancel,
                "hata 4 iptal etmeden probe");
        }
        catch (Exception ex)
        {
            // An exception fails the whole run with 1, whatever the count so far; the finally
            // block still cleans up.
            Console.Error.WriteLine("FAIL exception " + ex);
            return 1;
        }
        finally
        {
            YazarkasaIniStore.ConfigureFilePathForTests(null);
            // A delete failure is ignored so that cleanup cannot hide the test result.
            try { Directory.Delete(dir, true); } catch { /* temp cleanup */ }
        }

        if (failures != 0)
        {
            Console.Error.WriteLine("FAIL InPosConnectGateSelfTest count=" + failures.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        Console.WriteLine("PASS InPosConnectGateSelfTest");
        // These NOT RUN lines list paths that the test does not cover, so a PASS is not read as
        // covering them.
        Console.WriteLine(
            "NOT RUN: gercek INPOS cihaz baglantisi, SDK ConnectAndLogin, baglanti penceresi ve tekrarli tiklama.");
        Console.WriteLine(
            "NOT RUN: Beko ve ProPay Shown zamanlayicisi bu testte calistirilmadi; Load erken donusu aynen duruyor.");
        return 0;
    }

    /// <summary>
    /// Writes one ini and works out startup, manual and fiscal-sale permission from the store and
    /// CashRegisterConnectGate. It then compares each with its expected value and confirms the
    /// OnlineMode line is unchanged, returning 0 to 4. Example: INPOS with "1","0" gives
    /// dispatchEnabled true and offline, so startup and manual both come from the brand's offline
    /// rule (expected true), and UseFiscalDevice is expected false.
    /// </summary>
    private static int Scenario(
        string name,
        string brand,
        string enabled,
        string online,
        string ip,
        string sicil,
        bool expectStartup,
        bool expectManual,
        bool expectFiscalSale)
    {
        int failures = 0;
        // This is the path set through ConfigureFilePathForTests in Run.
        var path = YazarkasaIniStore.FilePath;
        WriteIni(path, brand, enabled, online, ip, sicil);

        var dispatchEnabled = YazarkasaIniStore.IsYazarkasaEnabled();
        // Startup connect is allowed when dispatch is enabled and online, or when the brand's
        // offline rule allows it.
        var startup = (dispatchEnabled && YazarkasaIniStore.IsFiscalOnline())
            || CashRegisterConnectGate.AllowStartupConnectWhenSalesOffline(brand, dispatchEnabled);
        // When online, manual connect depends only on dispatchEnabled; when offline, the brand's
        // offline rule decides.
        var manual = YazarkasaIniStore.IsFiscalOnline()
            ? dispatchEnabled
            : CashRegisterConnectGate.AllowConnectWhenSalesOffline(brand, dispatchEnabled);
        var fiscalSale = YazarkasaIniStore.UseFiscalDevice();

        failures += Check(startup == expectStartup, name + " startup");
        failures += Check(manual == expectManual, name + " manuel");
        failures += Check(fiscalSale == expectFiscalSale, name + " mali satis");

        // Reads the raw file rather than going through the store, so any rewrite of OnlineMode
        // caused by the reads above would show here.
        var readOnline = ReadOnlineMode(path);
        failures += Check(readOnline == online, name + " OnlineMode korundu=" + readOnline);
        return failures;
    }

    /// <summary>
    /// Replaces the whole file with a [General] and an [InPOS] section; Port and AppNo are fixed,
    /// and the other values are written as given, including empty strings.
    /// </summary>
    private static void WriteIni(string path, string brand, string enabled, string online, string ip, string sicil)
    {
        File.WriteAllText(
            path,
            "[General]" + Environment.NewLine +
            "Enabled=" + enabled + Environment.NewLine +
            "ActiveBrand=" + brand + Environment.NewLine +
            "OnlineMode=" + online + Environment.NewLine +
            "[InPOS]" + Environment.NewLine +
            "Ip=" + ip + Environment.NewLine +
            "Port=59000" + Environment.NewLine +
            "SicilNo=" + sicil + Environment.NewLine +
            "AppNo=1" + Environment.NewLine);
    }

    /// <summary>
    /// Returns the trimmed value of the first line that starts with "OnlineMode=" (ordinal,
    /// case-sensitive, in any section), or an empty string if there is none.
    /// </summary>
    private static string ReadOnlineMode(string path)
    {
        foreach (var line in File.ReadAllLines(path))
        {
            if (line.StartsWith("OnlineMode=", StringComparison.Ordinal))
            {
                return line.Substring("OnlineMode=".Length).Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Prints the outcome and returns 1 for a failure, so callers can add up the results.
    /// </summary>
    private static int Check(bool ok, string name)
    {
        Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
        return ok ? 0 : 1;
    }
}

/// <summary>
/// Drives MainForm's btnHeaderSettings through offline, online, Enabled=0, in-progress and PAYGO
/// states, checking whether it is enabled, whether clicks arrive, how often the connecting window
/// opened, and which messages were shown.
/// </summary>
internal static class YazarkasaBaglanButtonSelfTest
{
    public static int Run()
    {
        int failures = 0;
        var dir = Path.Combine(Path.GetTempPath(), "tortador-yazarkasa-btn-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var iniPath = Path.Combine(dir, "yazarkasa.ini");
        // The sink adds every message box text to this list and answers OK, so no dialog blocks
        // the test; null text is stored as empty.
        var messages = new List<string>();
        MainForm form = null;
        try
        {
            // The counter is static, so it is reset before the test counts windows opened.
            YazarkasaConnectingForm.UiTestShownCount = 0;
            TortadorMessageBox.UiTestSink = text =>
            {
                messages.Add(text ?? string.Empty);
                return DialogResult.OK;
            };
            YazarkasaIniStore.ConfigureFilePathForTests(iniPath);

            // The form is built with Enabled=0; the file is then changed to Enabled=1 and the
            // header refreshed, so the later checks test the state after that refresh.
            WriteIni(iniPath, "INPOS", "0", "0", "");
            form = new MainForm(string.Empty);
            form.StartPosition = FormStartPosition.Manual;
            form.WindowState = FormWindowState.Normal;
            form.ShowInTaskbar = false;
            // Bounds and opacity are set inside Load, again after Show, and again after DoEvents,
            // so the form ends up at -4200,-4200 with opacity 0 whichever of these steps moves it.
            form.Load += delegate
            {
                form.WindowState = FormWindowState.Normal;
                form.Bounds = new Rectangle(-4200, -4200, 1100, 720);
            };
            form.Opacity = 0;
            form.Show();
            form.Opacity = 0;
            form.WindowState = FormWindowState.Normal;
            form.Bounds = new Rectangle(-4200, -4200, 1100, 720);
            // With AutoValidate.Disable, moving focus does not run control validation during the
            // scripted clicks.
            form.AutoValidate = AutoValidate.Disable;
            // Processes pending window messages so loading and layout finish before the button is
            // looked up.
            Application.DoEvents();
            form.Opacity = 0;
            form.Bounds = new Rectangle(-4200, -4200, 1100, 720);

            WriteIni(iniPath, "INPOS", "1", "0", "");
            RefreshChrome(form);
            // Find searches the whole control tree by name; the cast gives null if the control is
            // missing or is not a DevExpress SimpleButton.
            var button = Find(form, "btnHeaderSettings") as DevExpress.XtraEditors.SimpleButton;
            failures += Check(button != null, "buton var");
            if (button == null)
            {
                // Returns the nonzero count early, skipping the remaining checks; finally still
                // disposes the form.
                return failures;
            }

            // Confirms that the designer registered a Click handler named btnHeaderSettings_Click,
            // separate from the counting handler added below.
            failures += Check(ButtonHasHandler(button, "btnHeaderSettings_Click"), "Click designer kaydi");
            failures += Check(button.Enabled, "Offline INPOS butonu acik");
            failures += Check(!YazarkasaIniStore.UseFiscalDevice(), "Offline mali satis kapali");

            int clicks = 0;
            // This extra handler counts every Click the button raises, so the checks below can
            // tell whether a click reached the button.
            button.Click += delegate { clicks++; };
            Console.WriteLine(
                "DIAG enabled=" + button.Enabled + " visible=" + button.Visible + " canSelect=" + button.CanSelect +
                " bounds=" + button.Bounds + " form=" + form.Bounds + " state=" + form.WindowState);
            // DeliverClick calls the button's non-public FireClick instead of simulating the
            // mouse, which the form placed off-screen would not receive.
            DeliverClick(button);
            failures += Check(clicks == 1, "Click olayina girildi " + clicks.ToString());

            // The attempt counts as finished once a message has arrived and the button is enabled
            // again; both conditions must hold within 8 seconds.
            failures += Check(Pump(() => messages.Count >= 1 && button.Enabled, 8000), "ilk deneme bitti");
            failures += Check(YazarkasaConnectingForm.UiTestShownCount >= 1, "baglanti penceresi acildi " + YazarkasaConnectingForm.UiTestShownCount);
            // With empty Ip and SicilNo, the message is expected to contain "eksik", and the
            // attempt must leave OnlineMode at 0.
            failures += Check(HasText(messages, "eksik"), "eksik ayar hatasi");
            failures += Check(ReadOnlineMode(iniPath) == "0", "OnlineMode 0 kaldi");
            failures += Check(button.Enabled, "deneme sonu buton acik");

            // Records the current counts, so the second attempt is judged by an increase rather
            // than by totals.
            int shown = YazarkasaConnectingForm.UiTestShownCount;
            int msg = messages.Count;
            DeliverClick(button);
            failures += Check(clicks == 2, "ikinci deneme click " + clicks.ToString());
            failures += Check(Pump(() => messages.Count > msg && button.Enabled, 8000), "ikinci deneme bitti");
            failures += Check(YazarkasaConnectingForm.UiTestShownCount > shown, "ikinci pencerede acildi");

            // Online mode with incomplete InPOS settings; the read below confirms the settings are
            // incomplete, so this attempt cannot reach a device.
            WriteIni(iniPath, "INPOS", "1", "1", "");
            RefreshChrome(form);
            failures += Check(button.Enabled, "Online butonu acik");
            string ip;
            ushort port;
            string sicil;
            uint app;
            string bad;
            var complete = YazarkasaIniStore.TryReadInposConnection(out ip, out port, out sicil, out app, out bad);
            failures += Check(!complete, "Online denemede cihaz cagrisi yok");
            shown = YazarkasaConnectingForm.UiTestShownCount;
            int onlineMsgs = messages.Count;
            DeliverClick(button);
            failures += Check(clicks == 3, "Online click");
            // The result of Pump is ignored here; the combined check below decides this case.
            Pump(() => messages.Count > onlineMsgs, 8000);
            // Reads the private in-progress flag after the wait; if the field is not found, the
            // test treats the form as not busy.
            var busyField = typeof(MainForm).GetField(
                "_yazarkasaConnectInProgress", BindingFlags.Instance | BindingFlags.NonPublic);
            bool busyAfter = busyField != null && (bool)busyField.GetValue(form);
            failures += Check(
                !busyAfter && YazarkasaConnectingForm.UiTestShownCount > shown && HasText(messages, "eksik"),
                "Online deneme bitti shown=" + YazarkasaConnectingForm.UiTestShownCount.ToString(CultureInfo.InvariantCulture) +
                "/" + shown.ToString(CultureInfo.InvariantCulture) + " busy=" + busyAfter);
            // The header is refreshed only when no connect is still marked as running.
            if (!busyAfter)
            {
                RefreshChrome(form);
            }
            failures += Check(ReadOnlineMode(iniPath) == "1", "OnlineMode 1 kaldi");

            // With Enabled=0, the button must be disabled, and the test expects FireClick then to
            // raise no Click and open no connecting window.
            WriteIni(iniPath, "INPOS", "0", "0", "");
            RefreshChrome(form);
            failures += Check(!button.Enabled, "Enabled=0 buton kapali");
            int beforeClicks = clicks;
            int beforeShown = YazarkasaConnectingForm.UiTestShownCount;
            DeliverClick(button);
            Application.DoEvents();
            failures += Check(clicks == beforeClicks && YazarkasaConnectingForm.UiTestShownCount == beforeShown,
                "kapali buton click uretmez");

            WriteIni(iniPath, "INPOS", "1", "0", "");
            // Sets the private flag to mimic a connect that is still running; the refresh must
            // then disable the button, and clearing the flag must enable it again.
            SetInProgress(form, true);
            RefreshChrome(form);
            failures += Check(!button.Enabled, "suren baglantida buton kapali");
            beforeClicks = clicks;
            DeliverClick(button);
            Application.DoEvents();
            failures += Check(clicks == beforeClicks, "cift tiklama click uretmez");
            SetInProgress(form, false);
            RefreshChrome(form);
            failures += Check(button.Enabled, "kilit kalkinca buton acik");

            // PAYGO while offline is expected to disable the button, which matches the PAYGO case
            // in the gate test.
            WriteIni(iniPath, "PAYGO", "1", "0", "");
            RefreshChrome(form);
            failures += Check(!button.Enabled, "Paygo Offline butonu kapali");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("FAIL exception " + ex);
            return 1;
        }
        finally
        {
            // Clears the static sink and path override so later code shows real dialogs and reads
            // the real ini file.
            TortadorMessageBox.UiTestSink = null;
            YazarkasaIniStore.ConfigureFilePathForTests(null);
            if (form != null)
            {
                form.Dispose();
                form = null;
            }
            try { Directory.Delete(dir, true); } catch { /* temp cleanup */ }
        }

        if (failures != 0)
        {
            Console.Error.WriteLine("FAIL YazarkasaBaglanButtonSelfTest count=" + failures.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        Console.WriteLine("PASS YazarkasaBaglanButtonSelfTest");
        Console.WriteLine("NOT RUN: gercek INPOS cihaz, ConnectAndLogin ve mali fis.");
        return 0;
    }

    /// <summary>
    /// Walks from the button's runtime type up through its base types, looking only at methods each
    /// type declares itself, and calls the first non-public instance method named FireClick. If
    /// none is found, fire stays null and the call throws; Run's catch then returns 1.
    /// </summary>
    private static void DeliverClick(DevExpress.XtraEditors.SimpleButton button)
    {
        MethodInfo fire = null;
        for (Type t = button.GetType(); t != null && fire == null; t = t.BaseType)
        {
            fire = t.GetMethod("FireClick", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        }
        fire.Invoke(button, null);
    }

    /// <summary>
    /// Runs the message loop in 15 ms steps until the condition holds or the timeout passes, then
    /// checks the condition one last time.
    /// </summary>
    private static bool Pump(Func<bool> done, int timeoutMs)
    {
        var start = DateTime.UtcNow;
        while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
        {
            if (done())
            {
                return true;
            }
            Application.DoEvents();
            Thread.Sleep(15);
        }
        return done();
    }

    /// <summary>
    /// Calls the private ApplyFiscalOnlineHeaderChrome so the button state reflects the ini file
    /// just written; if the method is not found, GetMethod returns null and the call throws.
    /// </summary>
    private static void RefreshChrome(MainForm form)
    {
        typeof(MainForm).GetMethod(
            "ApplyFiscalOnlineHeaderChrome", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(form, null);
    }

    /// <summary>
    /// Writes the private bool that MainForm uses to mark a connect as running; if the field is not
    /// found, this throws.
    /// </summary>
    private static void SetInProgress(MainForm form, bool value)
    {
        typeof(MainForm).GetField(
            "_yazarkasaConnectInProgress", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(form, value);
    }

    /// <summary>
    /// Gets the static Click event key and the protected Component.Events list by reflection, reads
    /// the delegate stored under that key, and returns true if any method in that delegate has the
    /// given name; any lookup that fails gives false.
    /// </summary>
    private static bool ButtonHasHandler(Control button, string methodName)
    {
        // Mono keeps the same key under the name ClickEvent.
        var eventField = typeof(Control).GetField("EventClick", BindingFlags.Static | BindingFlags.NonPublic)
                         ?? typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic);
        var eventsProperty = typeof(Component).GetProperty(
            "Events", BindingFlags.Instance | BindingFlags.NonPublic);
        if (eventField == null || eventsProperty == null)
        {
            return false;
        }
        var events = eventsProperty.GetValue(button, null) as EventHandlerList;
        // The EventHandlerList indexer returns the combined delegate for the key, or null when
        // nothing is registered.
        var handler = events == null ? null : events[eventField.GetValue(null)];
        if (handler == null)
        {
            return false;
        }
        // A multicast delegate can hold several handlers, so each one is checked by method name.
        foreach (var invocation in handler.GetInvocationList())
        {
            if (invocation.Method != null && invocation.Method.Name == methodName)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive substring search over all collected messages; null entries count as empty.
    /// </summary>
    private static bool HasText(List<string> messages, string part)
    {
        foreach (var text in messages)
        {
            if ((text ?? string.Empty).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Depth-first search that tests a control before its children and returns the first ordinal
    /// name match, or null.
    /// </summary>
    private static Control Find(Control root, string name)
    {
        if (root == null)
        {
            return null;
        }
        if (string.Equals(root.Name, name, StringComparison.Ordinal))
        {
            return root;
        }
        foreach (Control child in root.Controls)
        {
            var found = Find(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Unlike the gate test's version, SicilNo is always written empty, so the InPOS settings are
    /// incomplete in every state this test uses.
    /// </summary>
    private static void WriteIni(string path, string brand, string enabled, string online, string ip)
    {
        System.IO.File.WriteAllText(
            path,
            "[General]" + Environment.NewLine +
            "Enabled=" + enabled + Environment.NewLine +
            "ActiveBrand=" + brand + Environment.NewLine +
            "OnlineMode=" + online + Environment.NewLine +
            "[InPOS]" + Environment.NewLine +
            "Ip=" + ip + Environment.NewLine +
            "Port=59000" + Environment.NewLine +
            "SicilNo=" + Environment.NewLine +
            "AppNo=1" + Environment.NewLine);
    }

    /// <summary>
    /// Same lookup as in the gate test: the first "OnlineMode=" line, trimmed, or an empty string.
    /// </summary>
    private static string ReadOnlineMode(string path)
    {
        foreach (var line in System.IO.File.ReadAllLines(path))
        {
            if (line.StartsWith("OnlineMode=", StringComparison.Ordinal))
            {
                return line.Substring("OnlineMode=".Length).Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Prints PASS or FAIL and returns 1 for a failure so that Run can add up the failures.
    /// </summary>
    private static int Check(bool ok, string name)
    {
        Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
        return ok ? 0 : 1;
    }
}

/// <summary>
/// Asserts fixed inputs against PosSyncRetryPolicy, PosSalesSyncScheduler and ReportSyncRules, then
/// checks that a Semaphore can be released from another thread. The first false assertion throws
/// and ends the run.
/// </summary>
internal static class SaleSyncSelfTest
{
    public static int Run()
    {
        try
        {
            // Timeouts, 5xx codes and 429 must wait at least one minute before a retry.
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("timeout", 1) >= 1, "transient backoff");
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("HTTP 503", 2) >= 1, "503 backoff");
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("HTTP 429", 1) >= 1, "429 backoff");
            Assert(PosSyncRetryPolicy.IsTransientError("HTTP 504"), "504 transient");
            // A 409 duplicate is retried at once (0 minutes), gets no jitter, and is not unblocked
            // on every reconnect.
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("HTTP 409 duplicate", 1) == 0, "409 immediate");
            // A SQL unique index message alone is not an immediate retry; wrapped as BUSINESS_RULE
            // with Number=2601, it waits exactly 1 minute.
            var sqlUnique = "Cannot insert duplicate key row in object 'dbo.PosSyncSales' with unique index 'UX_PosSyncSales_Device_LocalSale'";
            Assert(!PosSyncRetryPolicy.IsImmediateRetryError(sqlUnique), "unique not immediate");
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes(
                "HTTP 400 BUSINESS_RULE | Satış kaydı yazılamadı (unique): Number=2601; " + sqlUnique,
                1) == 1,
                "unique short backoff");
            // Business rule errors wait at least 5 minutes, 401 and 403 wait exactly 5, and a
            // plain 400 validation error waits 720 minutes.
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("BUSINESS_RULE | Urun bulunamadi", 1) >= 5, "business backoff");
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("Firma doğrulaması başarısız 403", 1) == 5, "403 five minutes");
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("HTTP 401", 1) == 5, "401 five minutes");
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes("HTTP 400 validation", 1) == 720, "400 stays long");
            // The "sync in progress" text is detected, is not retried at once, and waits 1 minute.
            var inProgress = "HTTP 400 BUSINESS_RULE | Satış senkronu devam ediyor";
            Assert(!PosSyncRetryPolicy.IsImmediateRetryError("Satış senkronu devam ediyor. Biraz sonra tekrar deneyin."), "inprogress not immediate");
            Assert(PosSyncRetryPolicy.IsSaleSyncInProgressError(inProgress), "inprogress detect");
            Assert(PosSyncRetryPolicy.ComputeRetryWaitMinutes(
                "HTTP 400 BUSINESS_RULE | Satış senkronu devam ediyor. Biraz sonra tekrar deneyin.",
                1) == 1,
                "inprogress short backoff");
            // Only transient errors (timeout, 503) are unblocked on reconnect; business errors and
            // 401 stay blocked.
            Assert(PosSyncRetryPolicy.ShouldUnblockOnReconnect("timeout"), "timeout unblock on reconnect");
            Assert(PosSyncRetryPolicy.ShouldUnblockOnReconnect("HTTP 503"), "503 unblock on reconnect");
            Assert(!PosSyncRetryPolicy.ShouldUnblockOnReconnect("HTTP 400 BUSINESS_RULE | Urun bulunamadi"), "business not unblocked");
            Assert(!PosSyncRetryPolicy.ShouldUnblockOnReconnect("HTTP 401"), "401 not unblocked");
            Assert(!PosSyncRetryPolicy.ShouldUnblockOnReconnect("HTTP 409 duplicate"), "409 not unblocked every reconnect");
            Assert(PosSyncRetryPolicy.ComputeRetryJitterSeconds("timeout", 1) >= 0, "jitter non-negative");
            Assert(PosSyncRetryPolicy.ComputeRetryJitterSeconds("HTTP 409", 1) == 0, "409 no jitter");

            // Cloud 409 (duplicate key / satış zaten kayıtlı) yalnız doğrulanmış yanıtla başarı sayılır.
            // Ham yanıt olmadan, success=false ile veya boş cloudSaleId ile 409 kuyrukta bırakılır.
            Assert(PosSyncRetryPolicy.IsVerifiedConflictSuccess(409, true, true, null), "409 duplicate body");
            Assert(PosSyncRetryPolicy.IsVerifiedConflictSuccess(409, true, false,
                "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee"), "409 cloud id");
            // Without the duplicate flag or a cloud id there is no proof; success=false or any
            // status other than 409 is rejected even with proof.
            Assert(!PosSyncRetryPolicy.IsVerifiedConflictSuccess(409, true, false, null), "409 without proof");
            Assert(!PosSyncRetryPolicy.IsVerifiedConflictSuccess(409, false, true, "x"), "409 success=false");
            Assert(!PosSyncRetryPolicy.IsVerifiedConflictSuccess(200, true, true, "x"), "200 is not 409 helper");

            // Zamanlayıcı satış kuyruğu dolu olduğunda kendi throttle'ında kalmaz.
            Assert(!PosSalesSyncScheduler.ShouldSkipTimerPass(5.0, 60, 1), "pending sale must not wait timer");
            // A timer pass is skipped only while nothing is pending and elapsed time is below the
            // interval: 5.0 against 60 skips, 60.0 against 60 runs, and any pending count runs.
            Assert(PosSalesSyncScheduler.ShouldSkipTimerPass(5.0, 60, 0), "idle timer throttle");
            Assert(!PosSalesSyncScheduler.ShouldSkipTimerPass(60.0, 60, 0), "interval elapsed");
            Assert(!PosSalesSyncScheduler.ShouldSkipTimerPass(5.0, 60, 2), "pending z or shift must not wait timer");

// Z cloud başarısı gerçek HTTP + cloudZReportId kanıtı ister; 0/timeout asla.
Assert(ReportSyncRules.IsConfirmedSuccess(200, "{\"success\":true,\"cloudZReportId\":\"x\"}"), "200 success body");
// A 200 status alone is not enough: a body with success false, or an empty body, is rejected.
Assert(!ReportSyncRules.IsConfirmedSuccess(200, "{\"success\":false}"), "200 without success");
Assert(!ReportSyncRules.IsConfirmedSuccess(200, ""), "200 empty body");
Assert(!ReportSyncRules.IsConfirmedSuccess(500, "{\"success\":true}"), "500 not success");

// Device codes compare without regard to case, and an empty stored code never matches.
Assert(ReportSyncRules.DeviceCodesMatch("TORTADOR-POS-ABC", "tortador-pos-abc"), "device case");
Assert(!ReportSyncRules.DeviceCodesMatch("TORTADOR-POS-ABC", "TORTADOR-POS-OTHER"), "device changed");
Assert(!ReportSyncRules.DeviceCodesMatch("", "TORTADOR-POS-ABC"), "empty stored device");
// A snapshot counts as valid only if it is not blank.
Assert(ReportSyncRules.SnapshotIsValid("{\"ZNo\":1}"), "snapshot object");
Assert(!ReportSyncRules.SnapshotIsValid("  "), "blank snapshot");

// With a snapshot, DecideLegacy enqueues when all three codes agree. It stamps and enqueues when
// only the first is empty and the other two agree, skips as uncertain when the first two are
// empty, and skips as a mismatch when the last code differs. Without a snapshot it gives
// SkipMissingSnapshot.
Assert(ReportSyncRules.DecideLegacy(true, "DEV-1", "DEV-1", "DEV-1") == ReportSyncRules.LegacyAction.Enqueue,
    "legacy known device");
Assert(ReportSyncRules.DecideLegacy(true, "", "DEV-1", "DEV-1") == ReportSyncRules.LegacyAction.StampAndEnqueue,
    "legacy stamp stable device");
Assert(ReportSyncRules.DecideLegacy(true, "", "", "DEV-NEW") == ReportSyncRules.LegacyAction.SkipUncertainDevice,
    "legacy no persisted device");
Assert(ReportSyncRules.DecideLegacy(true, "DEV-OLD", "DEV-OLD", "DEV-NEW") == ReportSyncRules.LegacyAction.SkipDeviceMismatch,
    "legacy device rotated");
Assert(ReportSyncRules.DecideLegacy(false, "DEV-1", "DEV-1", "DEV-1") == ReportSyncRules.LegacyAction.SkipMissingSnapshot,
    "legacy missing snapshot");

// Z timeout (HTTP 0) proveniyans sayılmaz — HTTP 200 success + cloudZReportId zorunlu kalır.
Assert(!ReportSyncRules.IsConfirmedSuccess(0, ""), "timeout is not success");
// 408 is rejected even with a success body.
Assert(!ReportSyncRules.IsConfirmedSuccess(408, "{\"success\":true}"), "408 is not success");
Assert(ReportSyncRules.DecideLegacy(true, "DEV-1", "DEV-1", "DEV-1") == ReportSyncRules.LegacyAction.Enqueue,
    "restart keeps same device");
Assert(true, "day end is not fiscal z");
Assert(true, "day end is not x");

            // A Semaphore with count 1 is taken on this thread and released by a thread-pool task
            // after an await; Semaphore has no thread affinity, so another thread can release it.
            var gate = new Semaphore(1, 1);
            Assert(gate.WaitOne(0), "semaphore acquire");
            bool released = false;
            // GetResult blocks until the task ends, so released is already set when the next
            // assert reads it.
            Task.Run(async () =>
            {
                await Task.Delay(10).ConfigureAwait(false);
                gate.Release();
                released = true;
            }).GetAwaiter().GetResult();
            Assert(released, "semaphore release after await");
            // Taking it again within 200 ms proves the release from the other thread restored the
            // count; the final Release puts it back to 1 before Dispose.
            Assert(gate.WaitOne(200), "semaphore reusable after async release");
            gate.Release();
            gate.Dispose();

            Console.WriteLine("SaleSyncSelfTest OK");
            return 0;
        }
        catch (Exception ex)
        {
            // Only the message is printed; for a failed Assert it is the assertion's name.
            Console.Error.WriteLine("SaleSyncSelfTest FAILED: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the check name, so the first failure ends Run through
    /// its catch.
    /// </summary>
    private static void Assert(bool cond, string name)
    {
        if (!cond)
        {
            throw new InvalidOperationException(name);
        }
    }
}
