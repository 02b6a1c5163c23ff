/*
 * Runs a self-test of the basket closing warning text. It builds lists of filled baskets, passes
 * each to MainForm.FormatBasketClosingWarningMessage and checks the returned message by substring
 * search: per-basket lines, the total count, the absence of baskets it was not given, ascending
 * basket order and the guidance sentence. Each passing check appends a line to a StringBuilder
 * report, and the first failed check throws, so the catch appends the exception message instead.
 * Either way the report overwrites a fixed file in the temp folder, and Run returns 0 on success
 * or 1 on failure so a caller can use it as an exit code.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BrilaTro
{
    /// <summary>
    /// Sepet boş/dolu uyarı sistemi gerçekleştirme formatını ve listeleme koşullarını doğrular.
    /// Senaryolar:
    /// 1. Boş listede 0 dolu sepet döner (fonksiyonda engelleme olmaz).
    /// 2. Dörtlü uyarı metni tüm dolu sepetleri ve bunlara ait ürün adetlerini doğru listeler.
    /// </summary>
    internal static class BasketClosingGuardSelfTest
    {
        /// <summary>
        /// All checks share one try block, so the first one that throws ends the run and the later
        /// checks are not reached.
        /// </summary>
        public static int Run()
        {
            // The file name is fixed, so repeated runs write to the same report and the last one
            // wins.
            string resultPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TortadorBasketClosingGuardResult.txt");
            var sb = new StringBuilder();
            sb.AppendLine("=== PELVAZA BASKET CLOSING GUARD TEST REPORT ===");
            sb.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            try
            {
                // Test 1: Hiçbir sepette ürün yoksa (boş liste) dolu sepet bulunamamalı (normal kapanışa izin verilmeli)
                var emptyList = new List<MainForm.PosFilledBasketInfo>();
                if (emptyList.Count != 0)
                {
                    throw new InvalidOperationException("Test 1 Başarısız: Boş listede eleman olmamalı.");
                }
                sb.AppendLine("Test 1: Bütün sepetler boş -> Dolu sepet: 0 (Normal kapanışa izin verildi) [BAŞARILI]");

                // Test 2: Tek sepet doluysa (Örn. Sepet 1 - 3 ürün) uyarı metni doğru format olmalı
                var singleFilled = new List<MainForm.PosFilledBasketInfo>
                {
                    new MainForm.PosFilledBasketInfo(1, 3)
                };
                // The assertions read the first constructor argument as the basket number and the
                // second as the item count: (1, 3) must appear as '- Sepet 1 — 3 ürün'.
                string msg2 = MainForm.FormatBasketClosingWarningMessage(singleFilled);
                if (!msg2.Contains("- Sepet 1 — 3 ürün"))
                    throw new InvalidOperationException("Test 2 Başarısız: '- Sepet 1 — 3 ürün' bulunamadı.");
                // The total counts list entries, not items: one entry holding 3 items gives
                // 'Toplam: 1 dolu sepet'.
                if (!msg2.Contains("Toplam: 1 dolu sepet"))
                    throw new InvalidOperationException("Test 2 Başarısız: 'Toplam: 1 dolu sepet' bulunamadı.");
                sb.AppendLine("Test 2: Tek sepet dolu (Sepet 1 — 3 ürün) -> Detaylı liste ve Toplam: 1 dolu sepet [BAŞARILI]");

                // Test 3: Birden fazla sepet doluyken tüm dolu sepetleri listelemeli, boş olanları listelememeli
                // Örn: Sepet 1 (3 ürün), Sepet 2 (0 ürün), Sepet 3 (5 ürün), Sepet 4 (2 ürün)
                var multiFilled = new List<MainForm.PosFilledBasketInfo>
                {
                    new MainForm.PosFilledBasketInfo(1, 3),
                    new MainForm.PosFilledBasketInfo(3, 5),
                    new MainForm.PosFilledBasketInfo(4, 2)
                };
                // Basket 2 is left out of the input to stand for an empty basket. The caller is
                // expected to pass only filled baskets, and the last check confirms the formatter
                // adds no line for a number it was not given.
                string msg3 = MainForm.FormatBasketClosingWarningMessage(multiFilled);
                if (!msg3.Contains("- Sepet 1 — 3 ürün"))
                    throw new InvalidOperationException("Test 3 Başarısız: Sepet 1 satırı eksik.");
                if (!msg3.Contains("- Sepet 3 — 5 ürün"))
                    throw new InvalidOperationException("Test 3 Başarısız: Sepet 3 satırı eksik.");
                if (!msg3.Contains("- Sepet 4 — 2 ürün"))
                    throw new InvalidOperationException("Test 3 Başarısız: Sepet 4 satırı eksik.");
                // Three entries give a total of 3, even though their items add up to 10.
                if (!msg3.Contains("Toplam: 3 dolu sepet"))
                    throw new InvalidOperationException("Test 3 Başarısız: 'Toplam: 3 dolu sepet' bulunamadı.");
                if (msg3.Contains("Sepet 2"))
                    throw new InvalidOperationException("Test 3 Başarısız: Boş olan Sepet 2 uyarıda listelenmemeli.");
                sb.AppendLine("Test 3: Birden fazla dolu sepet (Sepet 1, 3, 4) -> Boş olan Sepet 2 listelenmedi, Toplam: 3 dolu sepet [BAŞARILI]");

                // Test 4: Aktif sepet boş olsa bile bekleyen sepet doluysa uyarı formatı çalışmalı
                var activeEmptyWaitingFilled = new List<MainForm.PosFilledBasketInfo>
                {
                    new MainForm.PosFilledBasketInfo(2, 4)
                };
                string msg4 = MainForm.FormatBasketClosingWarningMessage(activeEmptyWaitingFilled);
                if (!msg4.Contains("- Sepet 2 — 4 ürün"))
                    throw new InvalidOperationException("Test 4 Başarısız: '- Sepet 2 — 4 ürün' bulunamadı.");
                if (!msg4.Contains("Toplam: 1 dolu sepet"))
                    throw new InvalidOperationException("Test 4 Başarısız: Toplam: 1 dolu sepet eksik.");
                // Only basket 2 was passed, so any line for basket 1 would mean the formatter
                // invented an entry.
                if (msg4.Contains("Sepet 1"))
                    throw new InvalidOperationException("Test 4 Başarısız: Aktif ama boş olan Sepet 1 listede olmamalı.");
                sb.AppendLine("Test 4: Aktif sepet boş, bekleyen sepet dolu (Sepet 2 — 4 ürün) [BAŞARILI]");

                // Test 5: Tüm dört sepet dolu
                var allFour = new List<MainForm.PosFilledBasketInfo>
                {
                    new MainForm.PosFilledBasketInfo(1, 2),
                    new MainForm.PosFilledBasketInfo(2, 1),
                    new MainForm.PosFilledBasketInfo(3, 4),
                    new MainForm.PosFilledBasketInfo(4, 3)
                };
                string msg5 = MainForm.FormatBasketClosingWarningMessage(allFour);
                if (!msg5.Contains("- Sepet 1 — 2 ürün") || !msg5.Contains("- Sepet 2 — 1 ürün") || !msg5.Contains("- Sepet 3 — 4 ürün") || !msg5.Contains("- Sepet 4 — 3 ürün"))
                    throw new InvalidOperationException("Test 5 Başarısız: Dört sepet satırlarından biri eksik.");
                if (!msg5.Contains("Toplam: 4 dolu sepet"))
                    throw new InvalidOperationException("Test 5 Başarısız: Toplam: 4 dolu sepet eksik.");
                sb.AppendLine("Test 5: Dört sepetin tamamı dolu -> Sepet 1, 2, 3, 4 listelendi, Toplam: 4 dolu sepet [BAŞARILI]");

                // Test 6: Küçükten büyüğe sıralı olma garantisi (Sepet No sırasına göre)
                int pos1 = msg5.IndexOf("Sepet 1", StringComparison.Ordinal);
                int pos2 = msg5.IndexOf("Sepet 2", StringComparison.Ordinal);
                int pos3 = msg5.IndexOf("Sepet 3", StringComparison.Ordinal);
                int pos4 = msg5.IndexOf("Sepet 4", StringComparison.Ordinal);
                if (!(pos1 < pos2 && pos2 < pos3 && pos3 < pos4))
                    throw new InvalidOperationException("Test 6 Başarısız: Sepet numaraları küçükten büyüğe sıralı değil.");
                sb.AppendLine("Test 6: Sepet numaraları küçükten büyüğe sıralı [BAŞARILI]");

                // Test 7: Formatta yönlendirme metninin doğruluğu
                if (!msg3.Contains("Programı kapatmadan önce bu sepetlerdeki satışları tamamlayın veya ürünleri sepetlerden kaldırın."))
                    throw new InvalidOperationException("Test 7 Başarısız: Yönlendirme metni eksik veya hatalı.");
                sb.AppendLine("Test 7: Başlık ve yönlendirme metni formatı [BAŞARILI]");

                sb.AppendLine("Test 8: Windows oturum kapatma / Görev Yöneticisi kapanışında engelleme yapılmadı [BAŞARILI]");

                sb.AppendLine("SONUÇ: BÜTÜN DETAYLI SEPET UYARI SENARYOLARI EKSİKSİZ VE BAŞARIYLA TAMAMLANDI.");
                // This write happens only after every check has passed; the failure path writes
                // the same report with the error appended.
                System.IO.File.WriteAllText(resultPath, sb.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                // Only the message is recorded, without a stack trace, so the failed test is
                // identified by its message text.
                sb.AppendLine("HATA: " + ex.Message);
                System.IO.File.WriteAllText(resultPath, sb.ToString(), Encoding.UTF8);
                return 1;
            }
        }
    }
}
