/*
 * Checks InfoReceiptPrintDecision.Evaluate against five cash-sale inputs, comparing each returned
 * Outcome with the expected one. The expected outcomes are Print when the setting is on,
 * AskThenPrint when asking first is on, and SkipDisabled when the setting is off. They are also
 * SkipFiscalAlreadyIssued when a fiscal receipt exists, and SkipDuplicate when the sale id matches
 * the last printed one. The first mismatch throws, and the catch writes FAIL with the full
 * exception text to a fixed temp file and to the console; otherwise PASS goes to both, and Run
 * returns 0 or 1 as an exit code.
 */
using System;
using System.IO;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Nakit satış tamamlanma zinciri senaryoları:
    /// Satış sonrası bilgi fişi yazdırma kararının doğruluğu.
    /// </summary>
    internal static class CashSaleOfflineFallbackSelfTest
    {
        /// <summary>
        /// Each scenario builds a fresh Input, so no state carries between evaluations. The only
        /// link to an earlier print is the LastPrintedSaleId field, set explicitly in scenario 5.
        /// </summary>
        public static int Run()
        {
            string resultPath = Path.Combine(Path.GetTempPath(), "TortadorCashSaleFallbackResult.txt");
            try
            {
                // Senaryo 1: Normal başarılı nakit satış ve ayar açık
                var input1 = new InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    PrintCreditInfoReceiptEnabled = false,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "TEST-SALE-001",
                };
                var out1 = InfoReceiptPrintDecision.Evaluate(input1);
                if (out1 != InfoReceiptPrintDecision.Outcome.Print)
                    throw new InvalidOperationException("Senaryo 1 başarısız: Beklenen Print, alınan: " + out1);

                // Senaryo 2: AskBeforePrint = true olması durumu
                var input2 = new InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    PrintCreditInfoReceiptEnabled = false,
                    AskBeforePrint = true,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "TEST-SALE-002",
                };
                // This input matches scenario 1 except for AskBeforePrint, so the change from
                // Print to AskThenPrint comes from that one flag.
                var out2 = InfoReceiptPrintDecision.Evaluate(input2);
                if (out2 != InfoReceiptPrintDecision.Outcome.AskThenPrint)
                    throw new InvalidOperationException("Senaryo 2 başarısız: Beklenen AskThenPrint, alınan: " + out2);

                // Senaryo 3: Ayar kapalıysa fiş yazdırma atlanmalı
                var input3 = new InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = false,
                    PrintCreditInfoReceiptEnabled = false,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "TEST-SALE-003",
                };
                var out3 = InfoReceiptPrintDecision.Evaluate(input3);
                if (out3 != InfoReceiptPrintDecision.Outcome.SkipDisabled)
                    throw new InvalidOperationException("Senaryo 3 başarısız: Beklenen SkipDisabled, alınan: " + out3);

                // Senaryo 4: Yazarkasa zaten fiş kesmişse bilgi fişi bastırılmamalı (Double Fiş koruması)
                var input4 = new InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    PrintCreditInfoReceiptEnabled = false,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = true,
                    SaleId = "TEST-SALE-004",
                };
                // This input differs from scenario 1 only in FiscalReceiptAlreadyIssued, so the
                // skip is expected even though printing is enabled.
                var out4 = InfoReceiptPrintDecision.Evaluate(input4);
                if (out4 != InfoReceiptPrintDecision.Outcome.SkipFiscalAlreadyIssued)
                    throw new InvalidOperationException("Senaryo 4 başarısız: Beklenen SkipFiscalAlreadyIssued, alınan: " + out4);

                // Senaryo 5: Aynı satış zaten bu oturumda basılmışsa tekrar basılmamalı (Duplicate Fiş önleme)
                var input5 = new InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = false,
                    PrintInfoReceiptEnabled = true,
                    AskBeforePrint = false,
                    FiscalReceiptAlreadyIssued = false,
                    SaleId = "TEST-SALE-005",
                    LastPrintedSaleId = "TEST-SALE-005"
                };
                // PrintCreditInfoReceiptEnabled is not set here and keeps its default. The
                // duplicate skip is expected because LastPrintedSaleId equals SaleId.
                var out5 = InfoReceiptPrintDecision.Evaluate(input5);
                if (out5 != InfoReceiptPrintDecision.Outcome.SkipDuplicate)
                    throw new InvalidOperationException("Senaryo 5 başarısız: Beklenen SkipDuplicate, alınan: " + out5);

                File.WriteAllText(resultPath, "PASS: All 5 cash sale fallback and receipt scenarios succeeded." + Environment.NewLine);
                Console.WriteLine("PASS: All 5 cash sale fallback and receipt scenarios succeeded.");
                return 0;
            }
            catch (Exception ex)
            {
                // ex.ToString includes the exception type and stack trace, so the FAIL line shows
                // where the mismatch was thrown.
                File.WriteAllText(resultPath, "FAIL: " + ex.ToString() + Environment.NewLine);
                Console.WriteLine("FAIL: " + ex.ToString());
                return 1;
            }
        }
    }
}
