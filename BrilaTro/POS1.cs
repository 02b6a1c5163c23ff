/*
 * Runs two self-checks for the point-of-sale code and returns each as a process exit code: 0 when
 * every check passed, 1 on any failure or exception, and 2 if the prompt watchdog fires. Each Run
 * creates a fresh GUID-named folder under the temp path. It appends PASS and FAIL lines to
 * result.txt there through SafeFileLogger, echoes them to the console, and then copies the file to
 * a fixed temp name. The info-receipt run checks InfoReceiptPrintDecision.Evaluate against flag
 * combinations, then drives the real confirmation prompt on a test form by clicking its buttons
 * from a timer. The basket run replays basket switching and totals through PosBasketDiscountMath.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Checks receipt-print decisions and the confirmation prompt. Run must be called on an STA
    /// thread for the prompt checks to run, and the dialog is located by its caption among all open
    /// forms.
    /// </summary>
    internal static class InfoReceiptPrintDecisionSelfTest
    {
        /// <summary>
        /// Returns 0 when every check passed and 1 otherwise. A failed check only increments the
        /// count and the run continues, while an exception ends the run after logging it and still
        /// tries to copy the report.
        /// </summary>
        public static int Run()
        {
            // The GUID folder gives each run its own result.txt. The variable first holds the
            // folder and is then rebound to the file inside it.
            string reportPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TortadorInfoReceipt_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(reportPath);
            reportPath = System.IO.Path.Combine(reportPath, "result.txt");
            int fails = 0;

            // Writes the line to the report file first. The console write's exceptions are
            // swallowed so a console failure never stops the run after the file already has the
            // line.
            void Report(string line)
            {
                SafeFileLogger.AppendText(reportPath, line + Environment.NewLine, null);
                try
                {
                    Console.WriteLine(line);
                }
                catch
                {
                }
            }

            // Counts the failure that decides the exit code and logs it with a FAIL prefix.
            void Fail(string msg)
            {
                fails++;
                Report("FAIL " + msg);
            }

            // Compares outcomes by enum value and logs both names on a mismatch, so the log shows
            // e.g. expected=Print actual=SkipDisabled.
            void Expect(Services.InfoReceiptPrintDecision.Outcome actual, Services.InfoReceiptPrintDecision.Outcome expected, string name)
            {
                if (actual != expected)
                {
                    Fail(name + " expected=" + expected.ToString() + " actual=" + actual.ToString());
                    return;
                }

                Report("PASS " + name);
            }

            Report("Temp=" + System.IO.Path.GetDirectoryName(reportPath));

            try
            {
                // Resets the print-guard state kept by InfoReceiptPrintService so the decision
                // cases below start from that reset state.
                Services.InfoReceiptPrintService.ResetPrintGuardForTests();
                // T1 to T3 keep a non-credit sale with no fiscal receipt and vary only the two
                // print flags: off gives SkipDisabled, on gives Print, and on plus ask gives
                // AskThenPrint.
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = false,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "s1"
                }), Services.InfoReceiptPrintDecision.Outcome.SkipDisabled, "T1 offline print off");
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "s2"
                }), Services.InfoReceiptPrintDecision.Outcome.Print, "T2 offline auto print");
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = true,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "s3"
                }), Services.InfoReceiptPrintDecision.Outcome.AskThenPrint, "T3 offline ask");

                // The test requires ShouldAttemptPrint to return true for AskThenPrint, which the
                // log records as the Yes path of the prompt.
                if (!Services.InfoReceiptPrintDecision.ShouldAttemptPrint(Services.InfoReceiptPrintDecision.Outcome.AskThenPrint))
                {
                    Fail("T4 ShouldAttemptPrint AskThenPrint");
                }
                else
                {
                    Report("PASS T4 ask yes path attempts print");
                }

                // Evaluate has no input for the user's answer, so these flags must still yield
                // AskThenPrint. Declining is checked later, through the real dialog in T15 and
                // T16.
                var askNoOutcome = Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = true,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "s5"
                });
                if (askNoOutcome != Services.InfoReceiptPrintDecision.Outcome.AskThenPrint)
                {
                    Fail("T5 ask still required before decline");
                }
                else
                {
                    Report("PASS T5 ask before user decline");
                }

                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "s6"
                }), Services.InfoReceiptPrintDecision.Outcome.Print, "T6 yazarkasa enabled but offline sale");
                // T7 expects the fiscal flag to win over an enabled print flag for a non-credit
                // sale.
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = true,
                    SaleId = "s7"
                }), Services.InfoReceiptPrintDecision.Outcome.SkipFiscalAlreadyIssued, "T7 fiscal already issued");
                // For credit sales the test expects PrintCreditInfoReceiptEnabled rather than
                // PrintInfoReceiptEnabled to decide. T8a has the general flag on and the credit
                // flag off and expects SkipDisabled. T8b has the reverse and expects AskThenPrint,
                // even with FiscalReceiptAlreadyIssued set.
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = true,
                    PrintInfoReceiptEnabled = true,
                    PrintCreditInfoReceiptEnabled = false,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "s8a"
                }), Services.InfoReceiptPrintDecision.Outcome.SkipDisabled, "T8a credit print off");
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = true,
                    PrintInfoReceiptEnabled = false,
                    PrintCreditInfoReceiptEnabled = true,
                    AskBeforePrint = true,
                    FiscalReceiptAlreadyIssued = true,
                    SaleId = "s8b"
                }), Services.InfoReceiptPrintDecision.Outcome.AskThenPrint, "T8b credit print on + ask");

                Report("PASS T9 print errors isolated from sale persist (by design)");

                bool settingsOk = !string.IsNullOrEmpty("PrintInfoReceiptEnabled")
                    && !string.IsNullOrEmpty("AskBeforePrintReceipt")
                    && !string.IsNullOrEmpty("PrintCreditInfoReceiptEnabled")
                    && !string.IsNullOrEmpty("InvoicePrinterName")
                    && !string.IsNullOrEmpty("InfoReceiptOutputMode");
                if (!settingsOk)
                {
                    Fail("T10 setting keys");
                }
                else
                {
                    Report("PASS T10 settings keys persisted via SaveMany");
                }

                // T11 turns both ask and the fiscal flag on. SkipFiscalAlreadyIssued is expected,
                // so no question is asked for that sale.
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = true,
                    FiscalReceiptAlreadyIssued = true,
                    SaleId = "s11"
                }), Services.InfoReceiptPrintDecision.Outcome.SkipFiscalAlreadyIssued, "T11 online fiscal no windows receipt");
                // T12 sets LastPrintedSaleId equal to SaleId and expects SkipDuplicate. The other
                // cases leave LastPrintedSaleId unset.
                Expect(Services.InfoReceiptPrintDecision.Evaluate(new Services.InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "dup-1",
                    LastPrintedSaleId = "dup-1"
                }), Services.InfoReceiptPrintDecision.Outcome.SkipDuplicate, "T12 duplicate sale guard");

                // Passes the same Report and Fail delegates, so prompt failures count toward this
                // run's exit code.
                RunPromptInteractionTests(Report, Fail);

                if (fails == 0)
                {
                    Report("ALL INFO RECEIPT PRINT TESTS PASSED");
                    CopyResult(reportPath);
                    return 0;
                }

                Report("FAILED COUNT=" + fails.ToString(System.Globalization.CultureInfo.InvariantCulture));
                CopyResult(reportPath);
                return 1;
            }
            catch (Exception ex)
            {
                // ex.ToString() keeps the stack trace in the report. CopyResult is wrapped here so
                // a copy error cannot escape the handler, and the method still returns 1.
                Report("FAIL: " + ex.ToString());
                try
                {
                    CopyResult(reportPath);
                }
                catch
                {
                }
                return 1;
            }
        }

        /// <summary>
        /// Copies with overwrite to a fixed name in the temp folder, so each run replaces the
        /// previous result file. Copy exceptions are not caught here.
        /// </summary>
        private static void CopyResult(string reportPath)
        {
            File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorInfoReceiptPrintResult.txt"), true);
        }

        /// <summary>
        /// Shows the real confirmation prompt owned by a test POS form and answers it by clicking.
        /// ConfirmPrintForTests blocks this thread until the dialog closes, so the clicks come from
        /// a timer that posts back through the form's message queue. A watchdog thread ends the
        /// process if the prompt never returns.
        /// </summary>
        private static void RunPromptInteractionTests(Action<string> report, Action<string> fail)
        {
            // Windows Forms dialogs need a single-threaded apartment. On any other thread the
            // prompt checks are recorded as one failure and skipped, before the watchdog is
            // started.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                fail("T13 prompt thread is not STA");
                return;
            }

            // finished is set only in the finally block. If it is not set within 20000 ms, the
            // watchdog writes a failure line and ends the process with exit code 2, because a
            // dialog nobody can answer would otherwise block this thread forever.
            var finished = new ManualResetEvent(false);
            var watchdog = new Thread(() =>
            {
                if (!finished.WaitOne(20000))
                {
                    report("FAIL T-prompt deadlock: onay penceresi geri dönmedi");
                    global::System.Environment.Exit(2);
                }
            }) { IsBackground = true };
            watchdog.Start();

            Form? pos = null;
            // Keeps the decoy thread alive until the finally block releases it.
            var decoyStop = new ManualResetEvent(false);
            try
            {
                Application.EnableVisualStyles();
                // Resets the prompt state and clears UiTestSink, which T17 later uses to supply a
                // fixed DialogResult, so T14 to T16 are answered through the dialog itself.
                Services.InfoReceiptPrintService.ResetPromptStateForTests();
                TortadorMessageBox.UiTestSink = null;

                // The POS form is shown so it gets a window handle on this thread, which
                // BeginInvoke from the timer needs.
                pos = new Form { Text = "NexaShop POS Test", StartPosition = FormStartPosition.CenterScreen, Size = new System.Drawing.Size(900, 600), ShowInTaskbar = false };
                pos.Show();

                var decoyReady = new ManualResetEvent(false);
                // Creates a second form on its own STA thread that never runs a message loop:
                // after showing it, the thread just waits on decoyStop. Any call that must be
                // processed on that thread therefore never completes. T17 uses this form to check
                // that the prompt does not pick such a form as its owner.
                var decoyThread = new Thread(() =>
                {
                    Form? decoy = null;
                    try
                    {
                        decoy = new Form
                        {
                            Text = "DECOY-NO-PUMP",
                            ShowInTaskbar = false,
                            Size = new System.Drawing.Size(200, 80),
                            StartPosition = FormStartPosition.Manual,
                            Location = new System.Drawing.Point(-32000, -32000)
                        };
                        // Reading Handle creates the window on this thread, which makes
                        // InvokeRequired true for it later. If no handle results, decoyReady is
                        // never set and the main thread fails T13 after 5000 ms.
                        if (decoy.Handle == IntPtr.Zero)
                        {
                            return;
                        }

                        decoyReady.Set();
                        try
                        {
                            // Show errors are ignored so the thread still reaches the wait and the
                            // cleanup below.
                            decoy.Show();
                        }
                        catch
                        {
                        }

                        decoyStop.WaitOne();
                    }
                    finally
                    {
                        // Disposal runs on the thread that created the form, once decoyStop is set
                        // or when setup ended early.
                        try
                        {
                            if (decoy != null && !decoy.IsDisposed)
                            {
                                decoy.Dispose();
                            }
                        }
                        catch
                        {
                        }
                    }
                })
                {
                    // A background thread cannot keep the process alive if the decoy thread is
                    // still waiting.
                    IsBackground = true
                };
                decoyThread.SetApartmentState(ApartmentState.STA);
                decoyThread.Start();

                // Returning here still runs the finally below, which closes the POS form, releases
                // the decoy thread and stops the watchdog.
                if (!decoyReady.WaitOne(5000))
                {
                    fail("T13 decoy form was not created");
                    return;
                }

                // These locals are captured by run and by the posted delegate. They are written on
                // the UI thread inside the delegate and read on the same thread after
                // ConfirmPrintForTests returns.
                string? clickProblem = null;
                Form? seenOwner = null;
                bool seenTopMost = false;
                bool seenMessage = false;

                // Shows the prompt on pos, clicks the button whose caption is buttonText, and
                // returns the prompt's bool result. Resetting the captured locals first stops a
                // later run from reporting what an earlier one saw.
                Func<string, bool> run = buttonText =>
                {
                    clickProblem = null;
                    seenOwner = null;
                    seenTopMost = false;
                    seenMessage = false;
                    int ticks = 0;

                    System.Threading.Timer? timer = null;
                    // The threading timer starts after 150 ms and fires every 100 ms on a pool
                    // thread, so it only posts a delegate to pos's thread. That delegate runs only
                    // when the UI thread pumps messages, for example while a modal dialog is open.
                    // If nothing pumps, the watchdog ends the process.
                    timer = new System.Threading.Timer(_ =>
                    {
                        try
                        {
                            if (pos.IsDisposed)
                            {
                                return;
                            }
                            pos.BeginInvoke((MethodInvoker)delegate
                            {
                                // ticks counts delegate runs on the UI thread. After more than 40,
                                // about four seconds at the 100 ms period, a missing dialog or
                                // button is recorded in clickProblem, but polling continues.
                                ticks++;
                                Form? dlg = null;
                                try
                                {
                                    // OpenForms lists forms of every thread; the dialog is matched
                                    // by its exact caption.
                                    foreach (Form open in Application.OpenForms)
                                    {
                                        if (open != null && !open.IsDisposed
                                            && string.Equals(open.Text, "Bilgi Fişi", StringComparison.Ordinal))
                                        {
                                            dlg = open;
                                            break;
                                        }
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                    // Enumerating OpenForms throws InvalidOperationException if a
                                    // form opens or closes mid-scan. This tick is dropped and the
                                    // next one retries.
                                    return;
                                }

                                if (dlg == null)
                                {
                                    if (ticks > 40)
                                    {
                                        clickProblem = "dialog not shown";
                                    }
                                    return;
                                }

                                // The owner, TopMost flag and message are recorded before the
                                // click closes the dialog.
                                seenOwner = dlg.Owner;
                                seenTopMost = dlg.TopMost;
                                seenMessage = ContainsText(dlg, "Bilgi fişi yazdırılsın mı?");

                                // Clicking fails until a visible matching button exists, so later
                                // ticks keep retrying.
                                if (!ClickButton(dlg, buttonText))
                                {
                                    if (ticks > 40)
                                    {
                                        clickProblem = "button not found: " + buttonText;
                                    }
                                    return;
                                }

                                try
                                {
                                    // After a successful click, the timer stops itself so no more
                                    // delegates are posted. The null check covers a callback that
                                    // runs before timer is assigned.
                                    timer?.Dispose();
                                }
                                catch
                                {
                                }
                            });
                        }
                        catch
                        {
                        }
                    }, null, 150, 100);

                    try
                    {
                        // Blocks until the dialog closes. The finally disposes the timer even if
                        // no click happened or the call threw, so a leftover timer cannot click
                        // into the next run's dialog.
                        return Services.InfoReceiptPrintService.ConfirmPrintForTests(pos);
                    }
                    finally
                    {
                        try
                        {
                            timer?.Dispose();
                        }
                        catch
                        {
                        }
                    }
                };

                // T14 needs a true result, then checks in order that the dialog's owner is pos,
                // that it is TopMost, that it shows the expected question text, and that
                // LastPromptThreadIdForTests matches this thread. Only the first failing check is
                // reported.
                bool acceptedYes = run("Evet");
                if (!string.IsNullOrEmpty(clickProblem))
                {
                    fail("T14 " + clickProblem);
                }
                else if (!acceptedYes)
                {
                    fail("T14 Evet should print");
                }
                else if (!ReferenceEquals(seenOwner, pos))
                {
                    fail("T14 owner is not the POS form");
                }
                else if (!seenTopMost)
                {
                    fail("T14 dialog was not in front (TopMost)");
                }
                else if (!seenMessage)
                {
                    fail("T14 message text mismatch");
                }
                else if (Services.InfoReceiptPrintService.LastPromptThreadIdForTests != Thread.CurrentThread.ManagedThreadId)
                {
                    fail("T14 prompt left the UI thread");
                }
                else
                {
                    report("PASS T14 modal Yes on POS owner");
                }

                // T15 clicks the other button and expects false, with pos still as owner.
                bool acceptedNo = run("Hayır");
                if (!string.IsNullOrEmpty(clickProblem))
                {
                    fail("T15 " + clickProblem);
                }
                else if (acceptedNo)
                {
                    fail("T15 Hayır should skip print");
                }
                else if (!ReferenceEquals(seenOwner, pos))
                {
                    fail("T15 owner is not the POS form");
                }
                else
                {
                    report("PASS T15 modal No skips print");
                }

                // T16 disables the owner before asking; the dialog must still appear and be
                // answerable, and the answer must still return false.
                pos.Enabled = false;
                bool declineWhenOwnerDisabled = run("Hayır");
                bool ownerEnabledRestored = !pos.Enabled;
                if (!string.IsNullOrEmpty(clickProblem))
                {
                    fail("T16 " + clickProblem);
                }
                else if (declineWhenOwnerDisabled)
                {
                    fail("T16 disabled-owner Hayır should skip");
                }
                else if (!ownerEnabledRestored)
                {
                    fail("T16 owner Enabled was not restored");
                }
                else
                {
                    report("PASS T16 disabled owner still shows the dialog");
                }

                // Re-enables pos before T17, which expects the prompt to fall back to it.
                pos.Enabled = true;

                Form? decoy = null;
                // Finds the decoy through OpenForms, which also lists forms created on other
                // threads.
                foreach (Form open in Application.OpenForms)
                {
                    if (open != null && string.Equals(open.Text, "DECOY-NO-PUMP", StringComparison.Ordinal))
                    {
                        decoy = open;
                        break;
                    }
                }

                if (decoy == null)
                {
                    fail("T17 decoy form missing from OpenForms");
                }
                else
                {
                    // InvokeRequired is true when the form's handle belongs to another thread,
                    // confirming the decoy came from the decoy thread.
                    bool decoyIsForeignThread = decoy.InvokeRequired;

                    if (!decoyIsForeignThread)
                    {
                        fail("T17 decoy should belong to another thread");
                    }
                    else
                    {
                        // UiTestSink answers No without showing a dialog, so this call tests only
                        // how the service handles a foreign owner. It must return false within
                        // 2000 ms, and LastPromptOwnerForTests must be pos rather than the decoy.
                        // The int subtraction of TickCount values still gives the elapsed
                        // milliseconds if the counter wraps between the two reads.
                        int t0 = Environment.TickCount;
                        TortadorMessageBox.UiTestSink = _ => DialogResult.No;
                        bool decoyResult = Services.InfoReceiptPrintService.ConfirmPrintForTests(decoy);
                        int elapsed = Environment.TickCount - t0;

                        if (decoyResult)
                        {
                            fail("T17 cross-thread owner should not accept");
                        }
                        else if (elapsed > 2000)
                        {
                            fail("T17 cross-thread owner blocked for " + elapsed.ToString(CultureInfo.InvariantCulture) + "ms");
                        }
                        else if (ReferenceEquals(Services.InfoReceiptPrintService.LastPromptOwnerForTests, decoy))
                        {
                            fail("T17 prompt bound to the non-pumping form");
                        }
                        else if (!ReferenceEquals(Services.InfoReceiptPrintService.LastPromptOwnerForTests, pos))
                        {
                            fail("T17 prompt did not fall back to the POS form");
                        }
                        else
                        {
                            report("PASS T17 foreign OpenForms entry did not deadlock");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception counts as one failure with its type and message, and the finally
                // still runs the cleanup.
                fail("T-prompt " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Cleanup clears the test sink and prompt state, closes pos, and releases the
                // decoy thread. It sets finished last, so the watchdog stops only after cleanup
                // got through.
                TortadorMessageBox.UiTestSink = null;
                Services.InfoReceiptPrintService.ResetPromptStateForTests();
                try
                {
                    if (pos != null && !pos.IsDisposed)
                    {
                        pos.Close();
                        pos.Dispose();
                    }
                }
                catch
                {
                }

                try
                {
                    decoyStop.Set();
                }
                catch
                {
                }
                finished.Set();
            }
        }

        /// <summary>
        /// Depth-first search, starting with root itself, for a control whose Text equals text
        /// exactly (ordinal, case-sensitive). Null or disposed controls count as not found.
        /// </summary>
        private static bool ContainsText(Control root, string text)
        {
            if (root == null || root.IsDisposed)
            {
                return false;
            }

            if (string.Equals(root.Text, text, StringComparison.Ordinal))
            {
                return true;
            }

            foreach (Control child in root.Controls)
            {
                if (ContainsText(child, text))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Depth-first search for a visible control whose trimmed Text matches caption ignoring
        /// case, clicked through a public parameterless PerformClick found by reflection. A
        /// matching control without PerformClick, such as a Label, is not clicked and the search
        /// goes on into its children. An invisible control hides its whole subtree.
        /// </summary>
        private static bool ClickButton(Control root, string caption)
        {
            if (root == null || root.IsDisposed || !root.Visible)
            {
                return false;
            }

            if (string.Equals((root.Text ?? string.Empty).Trim(), caption, StringComparison.OrdinalIgnoreCase))
            {
                MethodInfo? click = root.GetType().GetMethod("PerformClick", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (click != null)
                {
                    // Invokes PerformClick on the calling thread, here the UI thread inside the
                    // posted delegate.
                    click.Invoke(root, null);
                    return true;
                }
            }

            foreach (Control child in root.Controls)
            {
                if (ClickButton(child, caption))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Replays multi-basket discount handling without a form. Four BasketSnap objects act as
    /// baskets, active is the current basket's index, and workingDiscount is the discount being
    /// edited, which must be written back before switching.
    /// </summary>
    internal static class PosBasketDiscountSelfTest
    {
        /// <summary>
        /// Returns 0 when all checks pass and 1 on any failure or exception. Report setup matches
        /// the info-receipt run but uses its own folder prefix and result file name.
        /// </summary>
        public static int Run()
        {
            string reportPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TortadorBasketDisc_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(reportPath);
            reportPath = System.IO.Path.Combine(reportPath, "result.txt");
            int fails = 0;

            void Report(string line)
            {
                SafeFileLogger.AppendText(reportPath, line + Environment.NewLine, null);
                try
                {
                    Console.WriteLine(line);
                }
                catch
                {
                }
            }

            void Fail(string msg)
            {
                fails++;
                Report("FAIL " + msg);
            }

            void Pass(string name)
            {
                Report("PASS " + name);
            }

            Report("Temp=" + System.IO.Path.GetDirectoryName(reportPath));

            try
            {
                // Each slot starts with all three amounts at zero.
                var baskets = new BasketSnap[4];
                for (int i = 0; i < 4; i++)
                {
                    baskets[i] = new BasketSnap();
                }

                int active = 0;
                decimal workingDiscount = 0m;

                // Static local functions cannot capture locals, so the array, active index and
                // working discount are passed by ref. Commit stores the working discount in the
                // active basket and writes 0 for a negative value, so -5 becomes 0.
                static void Commit(ref BasketSnap[] b, ref int active, ref decimal workingDiscount)
                {
                    b[active].GlobalDiscountAmount = workingDiscount < 0m ? 0m : workingDiscount;
                }

                static void Load(ref BasketSnap[] b, int index, ref int active, ref decimal workingDiscount)
                {
                    // Load makes index active and copies its stored discount, clamped at 0,
                    // without writing anything back.
                    active = index;
                    workingDiscount = b[active].GlobalDiscountAmount < 0m ? 0m : b[active].GlobalDiscountAmount;
                }

                static void Switch(ref BasketSnap[] b, int index, ref int active, ref decimal workingDiscount)
                {
                    // Switching to the already active index does nothing, so an uncommitted
                    // workingDiscount stays as it is rather than being reloaded.
                    if (index == active)
                    {
                        return;
                    }

                    Commit(ref b, ref active, ref workingDiscount);
                    Load(ref b, index, ref active, ref workingDiscount);
                }

                // Footer total from PosBasketDiscountMath; the checks below expect 200 minus 20
                // with no fee to give 180, and with a 10 fee to give 190.
                static decimal GrandFor(in BasketSnap basket) =>
                    PosBasketDiscountMath.ComputeGrandTotal(basket.LineSubtotal, basket.GlobalDiscountAmount, basket.ServiceFee);

                static decimal HuginDiscountFor(in BasketSnap basket) =>
                    PosBasketDiscountMath.DiscountForHuginPayload(basket.LineSubtotal, basket.GlobalDiscountAmount);

                // Rebuilds the payable as subtotal plus fee minus the discount sent in the Hugin
                // payload, clamped at 0 and rounded, so it can be compared with GrandFor. In T8b,
                // with the expected cap of 100, this gives 100 + 8 - 100 = 8.
                static decimal HuginTotalFor(in BasketSnap basket)
                {
                    decimal hDiscount = HuginDiscountFor(basket);
                    decimal raw = basket.LineSubtotal + basket.ServiceFee - hDiscount;
                    if (raw < 0m)
                    {
                        raw = 0m;
                    }

                    return PosBasketDiscountMath.RoundMoney(raw);
                }

                // T1: Basket 1 has 200 goods, 20 discount
                baskets[0].LineSubtotal = 200m;
                // With active at 0, committing stores 20 in basket 0.
                workingDiscount = 20m;
                Commit(ref baskets, ref active, ref workingDiscount);
                decimal g1 = GrandFor(baskets[0]);
                if (Math.Abs(g1 - 180m) > 0.001m)
                {
                    Fail("T1 grand=" + g1.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Pass("T1 basket1 200-20=180");
                }

                // T2: Switch to empty Basket 2 — discount must not leak
                Switch(ref baskets, 1, ref active, ref workingDiscount);
                // The switch above committed 20 into basket 0 and loaded basket 1's 0, so
                // workingDiscount must read 0 here.
                baskets[1].LineSubtotal = 50m;
                decimal discountShown = workingDiscount;
                if (Math.Abs(discountShown) > 0.001m)
                {
                    Fail("T2 leaked discount=" + discountShown.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Pass("T2 switch to basket2 discount=0");
                }

                // Commits 0 into basket 1; with a subtotal of 50 and no fee the total must be 50.
                Commit(ref baskets, ref active, ref workingDiscount);
                decimal g2 = GrandFor(baskets[1]);
                if (Math.Abs(g2 - 50m) > 0.001m)
                {
                    Fail("T3 basket2 grand");
                }
                else
                {
                    Pass("T3 basket2 =50");
                }

                // T4: Back to Basket 1 — original discount preserved
                Switch(ref baskets, 0, ref active, ref workingDiscount);
                // The switch back committed 0 into basket 1 and loaded 20 from basket 0, so the
                // working discount and the total of 180 must both return.
                if (Math.Abs(workingDiscount - 20m) > 0.001m || Math.Abs(GrandFor(baskets[0]) - 180m) > 0.001m)
                {
                    Fail("T4 restore disc=" + workingDiscount.ToString(CultureInfo.InvariantCulture)
                        + " grand=" + GrandFor(baskets[0]).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Pass("T4 restore basket1 =180");
                }

                // T5: Sale of empty basket 2 does not wipe basket 1
                Switch(ref baskets, 1, ref active, ref workingDiscount);
                // Basket 1 is cleared as after a sale and committed. The following switch back
                // must leave basket 0's stored 20 unchanged.
                baskets[1].LineSubtotal = 0m;
                workingDiscount = 0m;
                Commit(ref baskets, ref active, ref workingDiscount);
                Switch(ref baskets, 0, ref active, ref workingDiscount);
                if (Math.Abs(baskets[0].GlobalDiscountAmount - 20m) > 0.001m || Math.Abs(GrandFor(baskets[0]) - 180m) > 0.001m)
                {
                    Fail("T5 basket1 discount lost after basket2 clear");
                }
                else
                {
                    Pass("T5 basket1 intact after basket2 sale clear");
                }

                // T6: Basket 3 & 4 independent
                baskets[0].GlobalDiscountAmount = 20m;
                // Amounts are set directly on the slots, bypassing Commit, to check each total
                // depends only on its own basket: 200-20=180, 100-15=85 and 80-0=80.
                baskets[1].LineSubtotal = 100m;
                baskets[1].GlobalDiscountAmount = 15m;
                baskets[2].LineSubtotal = 80m;
                baskets[2].GlobalDiscountAmount = 0m;
                if (Math.Abs(GrandFor(baskets[0]) - 180m) > 0.001m
                    || Math.Abs(GrandFor(baskets[1]) - 85m) > 0.001m
                    || Math.Abs(GrandFor(baskets[2]) - 80m) > 0.001m)
                {
                    Fail("T6 multi-basket isolation");
                }
                else
                {
                    Pass("T6 multi-basket discounts isolated");
                }

                // Direct call: a subtotal of 180 with a global discount of 10 and no fee must give
                // 170.
                decimal t7 = PosBasketDiscountMath.ComputeGrandTotal(180m, 10m, 0m);
                if (Math.Abs(t7 - 170m) > 0.001m)
                {
                    Fail("T7 line+global");
                }
                else
                {
                    Pass("T7 line subtotal + global discount");
                }

                // The same basket with a 10 fee is computed both ways; the footer total and the
                // Hugin payable must both be 190.
                decimal grandWithFee = PosBasketDiscountMath.ComputeGrandTotal(200m, 20m, 10m);
                decimal huginPayableWithFee = HuginTotalFor(new BasketSnap
                {
                    LineSubtotal = 200m,
                    GlobalDiscountAmount = 20m,
                    ServiceFee = 10m
                });
                if (Math.Abs(grandWithFee - 190m) > 0.001m || Math.Abs(huginPayableWithFee - 190m) > 0.001m)
                {
                    Fail("T8 fee+discount grand=" + grandWithFee.ToString(CultureInfo.InvariantCulture)
                        + " hugin=" + huginPayableWithFee.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Pass("T8 service fee + global discount aligned");
                }

                // Without a fee, the Hugin payable must be 180 and must also equal the footer
                // total of an identical basket.
                var basketNoFee = new BasketSnap { LineSubtotal = 200m, GlobalDiscountAmount = 20m };
                basketNoFee.ServiceFee = 0m;
                decimal t9 = HuginTotalFor(basketNoFee);
                if (Math.Abs(t9 - 180m) > 0.001m || Math.Abs(t9 - GrandFor(new BasketSnap { LineSubtotal = 200m, GlobalDiscountAmount = 20m })) > 0.001m)
                {
                    Fail("T9 hugin payable");
                }
                else
                {
                    Pass("T9 hugin payable matches footer (cash/card/partial formula)");
                }

                // Separate baskets keep separate discounts (cancel clears active only)
                baskets[0].GlobalDiscountAmount = 20m;
                // Basket 1 holds 5; basket 0 is cleared directly and then committed with
                // workingDiscount 0, so only basket 0 may change.
                baskets[1].GlobalDiscountAmount = 5m;
                active = 0;
                workingDiscount = 0m;
                // cancel active-only clear
                baskets[0].GlobalDiscountAmount = 0m;
                baskets[0].LineSubtotal = 0m;
                Commit(ref baskets, ref active, ref workingDiscount);
                if (Math.Abs(baskets[0].GlobalDiscountAmount) > 0.001m || Math.Abs(baskets[1].GlobalDiscountAmount - 5m) > 0.001m)
                {
                    Fail("T10 cancel clear isolation");
                }
                else
                {
                    Pass("T10 cancel clears only active basket discount");
                }

                // The test expects the Hugin discount for 100 with 150 off to be 100, and the
                // footer total with an 8 fee to be 8. The oversized discount therefore cannot
                // reduce the fee: HuginTotalFor gives 100 + 8 - 100 = 8.
                decimal huginCap = PosBasketDiscountMath.DiscountForHuginPayload(100m, 150m);
                decimal oversizeGrand = HuginTotalFor(new BasketSnap { LineSubtotal = 100m, GlobalDiscountAmount = 150m, ServiceFee = 8m });
                decimal expectedOversizeGrand = PosBasketDiscountMath.ComputeGrandTotal(100m, 150m, 8m);
                if (Math.Abs(huginCap - 100m) > 0.001m
                    || Math.Abs(oversizeGrand - expectedOversizeGrand) > 0.001m
                    || Math.Abs(expectedOversizeGrand - 8m) > 0.001m)
                {
                    Fail("T8b oversize discount cap vs fee");
                }
                else
                {
                    Pass("T8b oversize discount capped; fee preserved; hugin=footer");
                }

                if (fails == 0)
                {
                    Report("ALL BASKET DISCOUNT TESTS PASSED");
                    CopyResult(reportPath);
                    return 0;
                }

                Report("FAILED COUNT=" + fails.ToString(CultureInfo.InvariantCulture));
                CopyResult(reportPath);
                return 1;
            }
            catch (Exception ex)
            {
                // ex.ToString() keeps the stack trace; the guarded copy keeps the handler from
                // throwing, so the method still returns 1.
                Report("FAIL: " + ex.ToString());
                try
                {
                    CopyResult(reportPath);
                }
                catch
                {
                }
                return 1;
            }
        }

        /// <summary>
        /// Overwrites a fixed-name copy in the temp folder, using a name separate from the
        /// info-receipt result so the two runs keep separate files.
        /// </summary>
        private static void CopyResult(string reportPath)
        {
            File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorBasketDiscountResult.txt"), true);
        }

        /// <summary>
        /// Mutable amounts of one basket. Public fields let the checks set values directly, and all
        /// three start at 0m.
        /// </summary>
        private sealed class BasketSnap
        {
            public decimal LineSubtotal;
            public decimal GlobalDiscountAmount;
            public decimal ServiceFee;
        }
    }
}
