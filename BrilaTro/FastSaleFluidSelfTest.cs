/*
 * Drives the main sales form through six window sizes and judges its fluid layout from a geometry
 * snapshot the form reports through InspectLayoutForTest. Run does the work on a dedicated STA
 * thread, as Windows Forms requires, and waits for it to finish. RunCore sends every message both
 * to the console and to a StringBuilder, which the thread's finally block writes to a log file
 * even after an exception. For each size the snapshot is checked against hard limits, a PNG
 * screenshot is saved next to the log, and any failed hard check makes that size count as one
 * failure. The result is 0 only when every size passes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BrilaTro.Forms;

namespace BrilaTro
{
    internal static class FastSaleFluidSelfTest
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        public static int Run()
        {
            // Written on the worker thread and read only after Join, which makes that write
            // visible here.
            int result = 0;
            // -1 attaches to the parent process's console, so a windowed executable can still
            // print to the terminal that launched it.
            // Mono has no kernel32 AttachConsole; output then goes to the process's own console.
            try { AttachConsole(-1); } catch (EntryPointNotFoundException) { }
            string artifactsDir = @"C:\Users\devuser\.gemini\antigravity-ide\brain\b3d4a630-2e26-4b12-9622-7c005b80f003";
            string logPath = Path.Combine(artifactsDir, "fastsale_selftest.log");
            var sb = new System.Text.StringBuilder();

            // Any exception from RunCore is logged and turns the result into 1 rather than
            // escaping the thread.
            Thread thread = new Thread(() => {
                try
                {
                    result = RunCore(msg => {
                        Console.WriteLine(msg);
                        sb.AppendLine(msg);
                    }, artifactsDir);
                }
                catch (Exception ex)
                {
                    string msg = "FastSaleFluidSelfTest HATA: " + ex.ToString();
                    Console.WriteLine(msg);
                    sb.AppendLine(msg);
                    result = 1;
                }
                finally
                {
                    // A failure to write the log is swallowed so it cannot replace the test
                    // result.
                    try { File.WriteAllText(logPath, sb.ToString(), System.Text.Encoding.UTF8); } catch { }
                }
            });
            // The apartment state must be set before Start. The calling thread blocks on Join
            // until every size has run.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            return result;
        }

        private static int RunCore(Action<string> log, string artifactsDir)
        {
            log("================================================================================");
            log("OblaLia Desktop POS - FastSale Fluid Responsive Self-Test");
            log("================================================================================");

            // A failure to create the directory is ignored. Each screenshot save then fails on its
            // own and is logged as a warning.
            if (!Directory.Exists(artifactsDir))
            {
                try { Directory.CreateDirectory(artifactsDir); } catch { }
            }

            // Sizes run from the smallest window upward.
            var testCases = new[] {
                new { W = 1024, H = 640, Name = "1024x640 (Minimum Pencere)", RequireAll = true },
                new { W = 1024, H = 768, Name = "1024x768 (Kompakt POS)", RequireAll = true },
                new { W = 1280, H = 720, Name = "1280x720 (720p HD)", RequireAll = true },
                new { W = 1366, H = 768, Name = "1366x768 (Temel Hedef)", RequireAll = false },
                new { W = 1600, H = 900, Name = "1600x900 (Geniş HD+)", RequireAll = false },
                new { W = 1920, H = 1080, Name = "1920x1080 (Full HD)", RequireAll = false }
            };
            int failures = 0;

            log("MainForm başlatılıyor (KASİYER 1)...");
            using (MainForm form = new MainForm("KASİYER 1"))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.WindowState = FormWindowState.Normal;
                form.Location = new Point(0, 0);
                // Without a border the client area equals the outer size, so the test width and
                // height map directly onto the laid-out area.
                form.FormBorderStyle = FormBorderStyle.None;
                form.ShowInTaskbar = false;
                form.Show();
                Application.DoEvents();
                log("MainForm başarıyla oluşturuldu ve gösterildi.");

                foreach (var test in testCases)
                {
                    log(string.Format("\n--- TEST: {0} ({1}x{2}) ---", test.Name, test.W, test.H));

                    // Restored to Normal before each resize so the explicit size takes effect.
                    // Both ClientSize and Size are set to the same values, which agree on a
                    // borderless form.
                    form.WindowState = FormWindowState.Normal;
                    form.ClientSize = new Size(test.W, test.H);
                    form.Size = new Size(test.W, test.H);
                    Application.DoEvents();

                    // The test size is passed along with the request so the snapshot can judge
                    // positions against it.
                    MainForm.FastSaleLayoutSnapshot snap = form.InspectLayoutForTest(test.W, test.H);

                    bool isSuccess = true;
                    // The sync badge passes only if it is visible and at least 40 pixels wide.
                    if (!snap.CloudSyncBadgeVisible || snap.CloudSyncBadgeWidth < 40)
                    {
                        log(string.Format("  [HATA] Bulut senkron rozeti görünür değil veya genişliği 0! (Visible={0}, Width={1})", snap.CloudSyncBadgeVisible, snap.CloudSyncBadgeWidth));
                        isSuccess = false;
                    }
                    else
                    {
                        log(string.Format("  [OK] Bulut Senkron Rozeti: Görünür, Genişlik={0}px", snap.CloudSyncBadgeWidth));
                    }

                    // Requires both the button's visibility and the snapshot's own on-screen flag
                    // for the header close button.
                    if (!snap.CloseButtonVisible || !snap.HeaderCloseOnScreen)
                    {
                        log(string.Format("  [HATA] Kapat butonu ekran dışına taştı! (CloseButtonRight={0}, ClientWidth={1})", snap.CloseButtonRight, test.W));
                        isSuccess = false;
                    }
                    else
                    {
                        log(string.Format("  [OK] Kapat Butonu: Görünür ve Ekran İçinde (Sağ Kenar: {0}px <= {1}px)", snap.CloseButtonRight, test.W));
                    }

                    // Header row count and height are only logged and never affect the result.
                    log(string.Format("  [INFO] Üst Bar Düzeni: {0} Satır (Yükseklik={1}px, 2.Satır={2})", snap.HeaderRowCount, snap.HeaderHeight, snap.HeaderRow2Visible));

                    if (!snap.AllPaymentButtonsVisible)
                    {
                        log("  [HATA] Bazı ödeme butonları gizli veya kayıp!");
                        isSuccess = false;
                    }
                    else
                    {
                        log(string.Format("  [OK] Ödeme Butonları: Nakit, Kredi Kartı, Veresiye, Parçalı, Fatura Kes TAMAMI ERİŞİLEBİLİR ({0} satır)", snap.PaymentRowCount));
                    }

                    // Allows 4 pixels of slack on each edge. At 1024x640, for example, a
                    // TotalsRight of 1028 still passes but 1029 fails.
                    bool inScreen =
                        snap.TotalsRight <= test.W + 4
                        && snap.TotalsBottom <= test.H + 4
                        && snap.CenterCardRight <= test.W + 4
                        && snap.RightCardRight <= test.W + 4;
                    if (!inScreen)
                    {
                        log(string.Format(
                            "  [HATA] Panel ekran disina tasti! TotalsRight={0} TotalsBottom={1} CenterRight={2} RightRight={3} Client={4}x{5}",
                            snap.TotalsRight, snap.TotalsBottom, snap.CenterCardRight, snap.RightCardRight, test.W, test.H));
                        isSuccess = false;
                    }
                    else
                    {
                        log(string.Format(
                            "  [OK] Toplamlar/Sag Panel Ekran Icinde: TotalsRight={0} TotalsBottom={1} RightRight={2}",
                            snap.TotalsRight, snap.TotalsBottom, snap.RightCardRight));
                    }

                    // A cart grid shorter than 60 pixels counts as a failure.
                    if (snap.CartGridHeight < 60)
                    {
                        log(string.Format("  [HATA] Sepet gridi kullanilamaz yukseklige dustu: {0}px", snap.CartGridHeight));
                        isSuccess = false;
                    }
                    else
                    {
                        log(string.Format("  [OK] Sepet Grid Yuksekligi: {0}px", snap.CartGridHeight));
                    }

                    // AutoScroll being off is only a warning and leaves isSuccess unchanged.
                    if (!snap.RightCardAutoScroll)
                    {
                        log("  [UYARI] Sağ kart AutoScroll aktif değil!");
                    }
                    else
                    {
                        log("  [OK] Sağ Kart Panel: AutoScroll Aktif (Güvenli dikey akış)");
                    }

                    log(string.Format("  [INFO] Dijital Toplam: Panel={0}x{1} Label={2}x{3} @({4},{5}) Font={6}pt",
                        snap.DigitalPanelWidth, snap.DigitalPanelHeight, snap.DigitalLabelWidth, snap.DigitalLabelHeight, snap.DigitalLabelLeft, snap.DigitalLabelTop, snap.GrandTotalFontPt));
                    // The grand-total label must be at least 50 by 30 pixels. The logged panel,
                    // position and font values are for diagnosis only.
                    if (snap.DigitalLabelWidth < 50 || snap.DigitalLabelHeight < 30)
                    {
                        log("  [HATA] Dijital toplam label cok kucuk/kirpik!");
                        isSuccess = false;
                    }

                    // Renders the form at the test size into a PNG named after it, such as
                    // fastsale_1024x640.png. A failure here is only a warning and does not mark
                    // the size as failed.
                    try
                    {
                        using (Bitmap bmp = new Bitmap(test.W, test.H))
                        {
                            form.DrawToBitmap(bmp, new Rectangle(0, 0, test.W, test.H));
                            string fileName = string.Format(System.Globalization.CultureInfo.InvariantCulture, "fastsale_{0}x{1}.png", test.W, test.H);
                            string path = Path.Combine(artifactsDir, fileName);
                            bmp.Save(path, ImageFormat.Png);
                            log(string.Format("  [OK] Ekran Görüntüsü Kaydedildi: {0}", fileName));
                        }
                    }
                    catch (Exception ex)
                    {
                        log(string.Format("  [UYARI] Ekran görüntüsü kaydedilemedi: {0}", ex.Message));
                    }

                    // Each size adds at most one failure, however many of its checks failed.
                    if (isSuccess)
                    {
                        log("  => SONUÇ: BAŞARILI (PASS)");
                    }
                    else
                    {
                        log("  => SONUÇ: BAŞARISIZ (FAIL)");
                        failures++;
                    }
                }
            }

            log("\n================================================================================");
            // Returns 1 if any size failed, after logging how many sizes had errors.
            if (failures == 0)
            {
                log("GENEL TEST SONUCU: TÜM ÇÖZÜNÜRLÜKLER BAŞARILI (0 HATA)");
                log("================================================================================");
                return 0;
            }

            log(string.Format("GENEL TEST SONUCU: {0} ÇÖZÜNÜRLÜKTE HATA BULUNDU", failures));
            log("================================================================================");
            return 1;
        }
    }
}
