/*
 * Runs a product-card performance self-test inside a real but off-screen main form, using the same
 * startup steps as a normal launch. After the form is shown, a deferred action takes up to 150
 * catalog products and rebuilds the card pool through reflection. The form then closes itself,
 * which ends the message loop. Run returns 0 on success and 2 if that action throws. It returns 1
 * if the loop ends before the action finishes.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SQLitePCL;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    internal static class FastSaleCardOpenPerfSelfTest
    {
        public static int Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A failure to load DevExpress settings is ignored so the self-test still runs.
            try { DevExpress.XtraEditors.WindowsFormsSettings.LoadApplicationSettings(); } catch { }
            LocalAppDataBootstrap.EnsureReady();
            Batteries_V2.Init();
            LocalDbInitializer.Initialize();
            // Only the deferred action changes this value, so it stays 1 if that action never
            // completes.
            int exit = 1;
            MainForm form = new MainForm("card-perf");
            form.StartPosition = FormStartPosition.Manual;
            // The far negative position keeps the window out of sight while it is still created
            // and shown for real.
            form.Location = new Point(-32000, -32000);
            form.Shown += delegate
            {
                // BeginInvoke queues the work until after the Shown handler returns, so it runs
                // once showing has finished.
                form.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Application.DoEvents();
                        PosStartupPerfLog.Write("SELFTEST 12-card path done");
                        TryRebuildSample(form, 150);
                        Application.DoEvents();
                        exit = 0; // open + card rebuild did not throw
                    }
                    catch (Exception ex)
                    {
                        PosStartupPerfLog.Write("SELFTEST ERROR " + ex.Message);
                        exit = 2;
                    }
                    finally
                    {
                        // Closing in finally ends Application.Run on both success and error, so
                        // Run always gets to return.
                        form.Close();
                    }
                }));
            };
            Application.Run(form);
            return exit;
        }

        /// <summary>
        /// Reads the private _products field and copies its first count non-null items into a new
        /// instance of that field's type. It then calls the private RebuildProductCardPool with a
        /// key and this sample. For example, 40 products gives n=40 and the key
        /// "selftest-bench|40". A missing member or null field throws; an empty catalog is only
        /// logged.
        /// </summary>
        private static void TryRebuildSample(MainForm form, int count)
        {
            FieldInfo pf = typeof(MainForm).GetField("_products", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo rebuild = typeof(MainForm).GetMethod("RebuildProductCardPool", BindingFlags.Instance | BindingFlags.NonPublic);
            if (pf == null || rebuild == null)
                throw new InvalidOperationException("reflection fields missing");
            IEnumerable products = pf.GetValue(form) as IEnumerable;
            if (products == null)
                throw new InvalidOperationException("products null");
            Type listType = pf.FieldType;
            // The field's declared type must be concrete, with a parameterless constructor and a
            // public Add method, or this or the Invoke below fails.
            object sample = Activator.CreateInstance(listType);
            MethodInfo add = listType.GetMethod("Add");
            int n = 0;
            foreach (object o in products)
            {
                if (o == null) continue;
                add.Invoke(sample, new object[] { o });
                n++;
                if (n >= count) break;
            }
            if (n == 0)
            {
                PosStartupPerfLog.Write("SELFTEST no catalog products for " + count + "-card bench");
                return;
            }
            PosStartupPerfLog.Write("SELFTEST rebuild sample count=" + n);
            rebuild.Invoke(form, new object[] { "selftest-bench|" + n, sample });
        }
    }
}
