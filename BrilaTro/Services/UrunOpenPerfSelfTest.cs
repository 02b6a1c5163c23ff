/*
 * Times how long the FrmUrunler dialog takes to open, from click to first paint, and writes each
 * step to the open-perf log. After the usual startup steps, it sets the warmup flag and shows a
 * small owner form. The owner's deferred action then does one of two things: it runs warmup and
 * opens the dialog once, or it opens the dialog twice with no warmup. Each open starts its own log
 * session, and the dialog closes itself after painting. Errors are only logged, and Run always
 * returns 0.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using SQLitePCL;
using BrilaTro.Data;
using BrilaTro.Forms;

namespace BrilaTro.Services
{
    internal static class UrunOpenPerfSelfTest
    {
        public static int Run(bool withWarmup)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any exception from loading settings is swallowed so timing can go on.
            try { WindowsFormsSettingsSafeInit(); } catch { }
            LocalAppDataBootstrap.EnsureReady();
            Batteries_V2.Init();
            LocalDbInitializer.Initialize();
            DevExpressUrunWarmup.Enabled = withWarmup;

            UrunOpenPerfLog.Write("[URUN-OPEN] SELFTEST mode withWarmup=" + withWarmup);
            var owner = new Form
            {
                Text = withWarmup ? "UrunOpenPerf+Warmup" : "UrunOpenPerf",
                Width = 320,
                Height = 200,
                StartPosition = FormStartPosition.CenterScreen
            };

            owner.Shown += delegate
            {
                // The opens are deferred until the owner's Shown handler has returned.
                owner.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (withWarmup)
                        {
                            DevExpressUrunWarmup.RunNowForSelfTest();
                            UrunOpenPerfLog.Write("[URUN-OPEN] warmup settled state=" + DevExpressUrunWarmup.StateLabel);
                            RunOneOpen(owner, "FIRST-AFTER-WARMUP");
                        }
                        else
                        {
                            RunOneOpen(owner, "FIRST");
                            RunOneOpen(owner, "SECOND");
                        }
                        UrunOpenPerfLog.Write("[URUN-OPEN] SELFTEST DONE — see urun-open-perf.log");
                    }
                    catch (Exception ex)
                    {
                        // The full exception text, stack trace included, goes to the log.
                        UrunOpenPerfLog.Write("[URUN-OPEN] SELFTEST ERROR " + ex);
                    }
                    finally
                    {
                        // Closing the owner ends Application.Run, which lets Run return.
                        owner.Close();
                    }
                }));
            };

            Application.Run(owner);
            return 0;
        }

        private static void WindowsFormsSettingsSafeInit()
        {
            DevExpress.XtraEditors.WindowsFormsSettings.LoadApplicationSettings();
        }

        /// <summary>
        /// BeginOpenSession restarts the session stopwatch that Mark reports against, while swClick
        /// times the whole open. That includes construction, the blocking ShowDialog and the
        /// disposal at the end of the using block, which all finish before the last log line.
        /// </summary>
        private static void RunOneOpen(Form owner, string label)
        {
            UrunOpenPerfLog.BeginOpenSession(label);
            Stopwatch swClick = Stopwatch.StartNew();
            UrunOpenPerfLog.Mark("click -> ctor start");
            UrunOpenPerfLog.Write("[URUN-OPEN] warmupState=" + DevExpressUrunWarmup.StateLabel);

            using (FrmUrunler dialog = new FrmUrunler())
            {
                dialog.SetLifecycleCaller("UrunOpenPerfSelfTest." + label);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Shown += delegate
                {
                    UrunOpenPerfLog.Mark("Shown (selftest handler)");
                    // Deferring lets the dialog finish its own Shown work before it is measured.
                    dialog.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Update paints any invalid regions synchronously, so the next mark is
                            // close to the first paint.
                            dialog.Update();
                            UrunOpenPerfLog.Mark("FIRST PAINT (Update)");
                            UrunOpenPerfLog.Mark("TOTAL CLICK->USABLE",
                                "elapsed=" + swClick.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");
                        }
                        finally
                        {
                            // Setting DialogResult and closing in finally ends the modal loop even
                            // if Update or logging throws, so ShowDialog never stays blocked.
                            dialog.DialogResult = DialogResult.OK;
                            dialog.Close();
                        }
                    }));
                };

                dialog.ShowDialog(owner);
            }

            UrunOpenPerfLog.Write("[URUN-OPEN] " + label + " dialog returned total="
                + swClick.ElapsedMilliseconds.ToString() + " ms");
        }
    }
}
