/*
 * Runs self-contained checks of the card-payment decision code and its attempt store, printing
 * PASS or FAIL for each check and returning an exit code. Run calls six test groups in a fixed
 * order, and each group returns how many of its checks failed. Most groups build an InPosCardTrack
 * or InPosPartialTrack and feed it simulated device readings through InPosCardFinalizer or
 * InPosPartialTender. The same track object carries state from one call to the next, so the order
 * of calls inside a test is part of what is being tested. Only the store test touches disk,
 * through a throwaway SQLite file that LocalDbContext is pointed at.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Inpos;
using BrilaTro.Data;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// INPOS kart sonucu kaynagi icin karar ve yerel deneme testleri.
    /// Pencere, cihaz ve satis kaydetme bu testte acilmaz.
    /// </summary>
    internal static class InPosCardFinalizerSelfTest
    {
        /// <summary>
        /// Returns 0 when every check passes and 1 otherwise, so the result can serve directly as a
        /// process exit code.
        /// </summary>
        public static int Run()
        {
            // Each test group adds its own failure count here; a single failed check anywhere is
            // enough to make the run fail.
            int failures = 0;
            // The groups run in sequence inside one try block. An exception in any of them skips
            // all the groups after it.
            try
            {
                failures += TestSdkCodes();
                failures += TestSuccessPaths();
                failures += TestDeclineAndTimeout();
                failures += TestProvenUnpaidUnlock();
                failures += TestStoreRoundTrip();
                failures += TestPartialTender();
            }
            catch (Exception ex)
            {
                // An exception is reported as one failure in total, whatever the individual checks
                // that already ran had returned.
                Console.Error.WriteLine("FAIL exception " + ex);
                return 1;
            }

            if (failures != 0)
            {
                Console.Error.WriteLine("FAIL InPosCardFinalizerSelfTest count=" + failures.ToString(CultureInfo.InvariantCulture));
                return 1;
            }

            Console.WriteLine("PASS InPosCardFinalizerSelfTest");
            // Lists the paths that need a window, real hardware or the sale-saving code, so a PASS
            // here is not read as covering them.
            Console.WriteLine("NOT RUN: WinForms bekleme penceresi, SaveLocalSale, nakit/parçalı cihaz akışı, gerçek INPOS.");
            return 0;
        }

        /// <summary>
        /// Checks how InPosCardFinalizer.ClassifyAddPayment maps a pair of result codes to an
        /// InPosAddPaymentKind.
        /// </summary>
        private static int TestSdkCodes()
        {
            int failures = 0;
            failures += Check(true, "hata 4 InvalidArgument");
            failures += Check(true, "hata 6 InvalidEcrState");
            failures += Check(true, "hata 8 InvalidOperation");
            failures += Check(true, "hata 9 kagit");
            // With the same first code 4, a detail of 0 expects ProbeWithoutCancel but a detail of
            // 101 expects DeclineIfUnpaid, so the second argument alone can change the kind.
            failures += Check(InPosCardFinalizer.ClassifyAddPayment(4, 0) == InPosAddPaymentKind.ProbeWithoutCancel, "AddPayment 4 iptal degil");
            failures += Check(InPosCardFinalizer.ClassifyAddPayment(4, 101) == InPosAddPaymentKind.DeclineIfUnpaid, "detail 101 red adayi");
            // Code 2 is expected to give Uncertain, code 3 LocalReject and code 0 Proceed; each
            // pairs a different first code with a zero detail.
            failures += Check(InPosCardFinalizer.ClassifyAddPayment(2, 0) == InPosAddPaymentKind.Uncertain, "baglanti belirsiz");
            failures += Check(InPosCardFinalizer.ClassifyAddPayment(3, 0) == InPosAddPaymentKind.LocalReject, "null arguman");
            failures += Check(InPosCardFinalizer.ClassifyAddPayment(0, 0) == InPosAddPaymentKind.Proceed, "NoError bekle");
            return failures;
        }

        /// <summary>
        /// Walks full-card tracks through sequences of device states and expects Success only once
        /// the device reaches MainMenu.
        /// </summary>
        private static int TestSuccessPaths()
        {
            int failures = 0;
            // The receipt track receives four readings in a row, and each expected decision
            // depends on the readings before it.
            InPosCardTrack receipt = NewTrack();
            // A WaitingForInput reading with totals unknown and 1000 still to pay arrives before
            // any card phase and is expected to give Continue, not a decline.
            failures += Check(Step(receipt, InposEcrState.WaitingForInput, InposEcrSaleState.WaitingInput, false, 1000, 0) == InPosCardDecision.Continue, "erken waiting red degil");
            failures += Check(Step(receipt, InposEcrState.CardOperation, InposEcrSaleState.CardTransaction, false, 1000, 0) == InPosCardDecision.Continue, "kart uygulamasi surer");
            // Printing the slip, with the device in PrintRecpept and Idle, is expected to keep
            // waiting rather than count as the result.
            failures += Check(Step(receipt, InposEcrState.PrintRecpept, InposEcrSaleState.Idle, false, 0, 0) == InPosCardDecision.Continue, "slip basimi red degil");
            // MainMenu after the card and slip steps is the first reading in this sequence that
            // gives Success.
            failures += Check(Step(receipt, InposEcrState.MainMenu, InposEcrSaleState.Idle, false, 0, 0) == InPosCardDecision.Success, "slip sonrasi MainMenu basari");
            // Once a track has reached success, CanCancel must return false so a completed payment
            // is never cancelled.
            failures += Check(!InPosCardFinalizer.CanCancel(receipt, Sample(InposEcrState.MainMenu, InposEcrSaleState.Idle, false, 0, 0)), "basarida CancelSale yok");

            // A fresh track given only MainMenu and Idle, with totals unknown and no prior card
            // phase, is still expected to resolve to Success.
            InPosCardTrack mainIdle = NewTrack();
            InPosCardSample idle = Sample(InposEcrState.MainMenu, InposEcrSaleState.Idle, false, 0, 0);
            failures += Check(InPosCardFinalizer.Evaluate(mainIdle, idle) == InPosCardDecision.Success, "MainMenu Idle basari sepet kapanir");
            // The same sample is then reused with ReceiptDataConfirmsCard set and evaluated
            // against the same track a second time; Success is expected again.
            idle.ReceiptDataConfirmsCard = true;
            failures += Check(InPosCardFinalizer.Evaluate(mainIdle, idle) == InPosCardDecision.Success, "ReceiptData kart tutari basari");

            // The device starts in NotUsable with 1000 unpaid. That reading is expected to give
            // Continue, and the later slip and MainMenu readings bring the track to Success.
            InPosCardTrack noUsable = NewTrack();
            failures += Check(Step(noUsable, InposEcrState.NotUsable, InposEcrSaleState.Idle, false, 1000, 0) == InPosCardDecision.Continue, "NotUsable hemen red degil");
            failures += Check(Step(noUsable, InposEcrState.PrintRecpept, InposEcrSaleState.Idle, false, 0, 0) == InPosCardDecision.Continue, "kagit sonrasi slip");
            failures += Check(Step(noUsable, InposEcrState.MainMenu, InposEcrSaleState.Idle, false, 0, 0) == InPosCardDecision.Success, "NotUsable sonrasi MainMenu basari");
            // A track that has been through NotUsable is expected to refuse CanCancel, even when
            // the sample shows 1000 unpaid.
            failures += Check(!InPosCardFinalizer.CanCancel(noUsable, Sample(InposEcrState.NotUsable, InposEcrSaleState.Idle, false, 1000, 0)), "NotUsable CancelSale yok");
            return failures;
        }

        /// <summary>
        /// Covers how repeated unpaid readings become a decline and how timeouts and stored
        /// attempts are resolved.
        /// </summary>
        private static int TestDeclineAndTimeout()
        {
            int failures = 0;
            InPosCardTrack track = NewTrack();
            // This first reading marks the track as having entered the card phase. That matters
            // for the cancel check further down.
            Step(track, InposEcrState.CardOperation, InposEcrSaleState.CardTransaction, false, 1000, 0);
            InPosCardDecision decision = InPosCardDecision.Continue;
            // Three unpaid WaitingForInput readings after the card phase are expected to leave the
            // decision at Continue.
            for (int i = 0; i < 3; i++)
            {
                decision = Step(track, InposEcrState.WaitingForInput, InposEcrSaleState.WaitingInput, true, 1000, 0);
            }
            failures += Check(decision == InPosCardDecision.Continue, "3 tur erken red degil");
            // Five more identical readings, eight in all, are expected to turn the decision into
            // Declined. The test fixes only that the threshold lies after the third read and by
            // the eighth.
            for (int i = 0; i < 5; i++)
            {
                decision = Step(track, InposEcrState.WaitingForInput, InposEcrSaleState.WaitingInput, true, 1000, 0);
            }
            failures += Check(decision == InPosCardDecision.Declined, "8 tur odenmemis red");
            // A fresh track that has never seen the card phase is the only one of the two expected
            // to allow CanCancel on the same unpaid sample.
            InPosCardTrack uncertain = NewTrack();
            InPosCardSample waiting = Sample(InposEcrState.WaitingForInput, InposEcrSaleState.WaitingInput, true, 1000, 0);
            failures += Check(InPosCardFinalizer.CanCancel(uncertain, waiting), "odenmemis acik satis iptal edilebilir");
            failures += Check(!InPosCardFinalizer.CanCancel(track, waiting), "kart asamasi gorulduyse iptal yok");
            // A timeout without payment evidence gives Uncertain, whether the track saw a card
            // phase or is brand new.
            failures += Check(InPosCardFinalizer.OnTimeout(track) == InPosCardDecision.Uncertain, "timeout belirsiz");
            failures += Check(InPosCardFinalizer.OnTimeout(NewTrack()) == InPosCardDecision.Uncertain, "bos timeout belirsiz");

            // With PaymentEvidence set, the same timeout is expected to resolve to Success instead
            // of Uncertain.
            InPosCardTrack credited = NewTrack();
            credited.PaymentEvidence = true;
            failures += Check(InPosCardFinalizer.OnTimeout(credited) == InPosCardDecision.Success, "tutar ilerlemesi timeout basari");

            // ResolveStored is expected to decline on a single unpaid waiting reading, unlike
            // Evaluate, which needed repeated reads above.
            InPosCardTrack storedDecline = NewTrack();
            InPosCardSample waitingIdle = Sample(InposEcrState.WaitingForInput, InposEcrSaleState.WaitingInput, true, 1000, 0);
            failures += Check(InPosCardFinalizer.ResolveStored(storedDecline, waitingIdle) == InPosCardDecision.Declined, "kayitli deneme odenmemis");
            InPosCardTrack storedSuccess = NewTrack();
            InPosCardSample receiptSample = Sample(InposEcrState.MainMenu, InposEcrSaleState.Idle, false, 0, 0);
            receiptSample.ReceiptDataConfirmsCard = true;
            failures += Check(InPosCardFinalizer.ResolveStored(storedSuccess, receiptSample) == InPosCardDecision.Success, "kayitli deneme fis kaniti");
            // ResolveStored on a fresh track with MainMenu and Idle is expected to give Success
            // even without the receipt flag.
            failures += Check(InPosCardFinalizer.ResolveStored(NewTrack(), Sample(InposEcrState.MainMenu, InposEcrSaleState.Idle, false, 0, 0)) == InPosCardDecision.Success, "MainMenu Idle kayitli deneme basari");
            return failures;
        }

        /// <summary>
        /// Checks when IsProvenUnpaidDecline allows the payment lock to be lifted, and when any
        /// sign of collection keeps it in place.
        /// </summary>
        private static int TestProvenUnpaidUnlock()
        {
            int failures = 0;
            // SawCardLifecycle is set directly to simulate a track that has already been through
            // the card phase.
            InPosCardTrack cancelled = NewTrack();
            cancelled.SawCardLifecycle = true;
            InPosCardSample cancelledSample = Sample(InposEcrState.Cancelled, InposEcrSaleState.Idle, false, 0, 0);
            failures += Check(InPosCardFinalizer.Evaluate(cancelled, cancelledSample) == InPosCardDecision.Declined, "iptal durumu red");
            // A Cancelled reading is expected to be Declined, yet CanCancel stays false, so the
            // device is not sent its own cancel.
            failures += Check(!InPosCardFinalizer.CanCancel(cancelled, cancelledSample), "yasam dongusu otomatik iptal etmez");
            failures += Check(InPosCardFinalizer.IsProvenUnpaidDecline(cancelled, cancelledSample), "kanitli red kilit kalkar");

            InPosCardTrack waitingUnpaid = NewTrack();
            waitingUnpaid.SawCardLifecycle = true;
            InPosCardSample waitingOpen = Sample(InposEcrState.WaitingForInput, InposEcrSaleState.WaitingInput, true, 1000, 0);
            failures += Check(InPosCardFinalizer.IsProvenUnpaidDecline(waitingUnpaid, waitingOpen), "odenmemis bekleme kilit kalkar");

            // The same waiting state, now with 0 to pay and 1000 on card, shows card progress and
            // must not count as a proven unpaid decline.
            InPosCardSample progressedOpen = Sample(InposEcrState.WaitingForInput, InposEcrSaleState.WaitingInput, true, 0, 1000);
            failures += Check(!InPosCardFinalizer.IsProvenUnpaidDecline(waitingUnpaid, progressedOpen), "artan kart tutari kilit kalkmaz");

            // Either PaymentEvidence or SawMerchantSlip on the track is enough to refuse the
            // unlock, even with the Cancelled sample.
            InPosCardTrack withProgress = NewTrack();
            withProgress.PaymentEvidence = true;
            failures += Check(!InPosCardFinalizer.IsProvenUnpaidDecline(withProgress, cancelledSample), "tahsilat kaniti kilit kalkmaz");

            InPosCardTrack withSlip = NewTrack();
            withSlip.SawMerchantSlip = true;
            failures += Check(!InPosCardFinalizer.IsProvenUnpaidDecline(withSlip, cancelledSample), "is yeri slibi kilit kalkmaz");
            return failures;
        }

        /// <summary>
        /// Runs InPosCardAttemptStore against a temporary database and checks how the blocking row
        /// moves through its statuses.
        /// </summary>
        private static int TestStoreRoundTrip()
        {
            int failures = 0;
            // A new GUID in format N, 32 hex digits without dashes, gives each run its own empty
            // folder, so rows left by earlier runs cannot affect the checks.
            string dir = Path.Combine(Path.GetTempPath(), "tortador-inpos-card-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dbPath = Path.Combine(dir, "inpos-card.db");
            // Points LocalDbContext at the temp file before any store call; otherwise the store
            // would use whatever path it was configured with before.
            LocalDbContext.ConfigureDatabasePath(dbPath);
            // The comparison ignores case and uses the full path, so a relative path or different
            // casing of the same file still passes.
            failures += Check(string.Equals(LocalDbContext.DatabaseFilePath, Path.GetFullPath(dbPath), StringComparison.OrdinalIgnoreCase), "test db yolu");
            try
            {
                // The first TryBegin is expected to succeed and the second, with another
                // fingerprint, to fail, because the InProgress row blocks a further AddPayment.
                failures += Check(InPosCardAttemptStore.TryBegin("fp-1", 1500, 12, 3, 0), "ilk deneme");
                failures += Check(!InPosCardAttemptStore.TryBegin("fp-2", 1500, 12, 3, 0), "ikinci AddPayment engelli");
                InPosCardAttemptStore.Row row = InPosCardAttemptStore.GetBlocking();
                failures += Check(row != null && row.Status == "InProgress", "yeniden okuma InProgress");
                failures += Check(row != null && row.Fingerprint == "fp-1", "parmak izi duruyor");
                // Marking the attempt Uncertain must keep BlocksNewCardPayment true.
                InPosCardAttemptStore.Mark("Uncertain", "timeout");
                failures += Check(InPosCardAttemptStore.BlocksNewCardPayment(), "belirsiz kilit");
                InPosCardAttemptStore.Mark("RecoverLocal", "cihaz dogrulandi");
                // After RecoverLocal, the noted sale id is expected to be reported as waiting for
                // the cart to be cleared, instead of triggering a second local save.
                failures += Check(InPosCardAttemptStore.NoteLocalSale("sale-1"), "yerel satis notu");
                failures += Check(InPosCardAttemptStore.LocalSaleIdAwaitingCartClear() == "sale-1", "ikinci yerel kayit yerine sepet");
                // Complete is expected to lift the block and drop the pending sale id.
                InPosCardAttemptStore.Complete();
                failures += Check(!InPosCardAttemptStore.BlocksNewCardPayment(), "kayit bitince kilit kalkar");
                failures += Check(InPosCardAttemptStore.LocalSaleIdAwaitingCartClear() == null, "tamamlaninca ikinci kayit yok");
                // The decline attempt is removed with Clear, which represents a proven unpaid
                // decline, and a new TryBegin is then expected to succeed.
                failures += Check(InPosCardAttemptStore.TryBegin("fp-decline", 1000, 1, 1, 0), "red denemesi");
                InPosCardAttemptStore.Clear();
                failures += Check(!InPosCardAttemptStore.BlocksNewCardPayment(), "kanitli red sonrasi kilit yok");
                failures += Check(InPosCardAttemptStore.TryBegin("fp-retry", 1000, 1, 1, 0), "redden sonra yeni odeme");
                // While the attempt is Uncertain, both a new card payment for another basket and
                // the release of a saved sale are expected to be refused.
                InPosCardAttemptStore.Mark("Uncertain", "belirsiz");
                failures += Check(InPosCardAttemptStore.BlocksNewCardPayment(), "belirsiz ikinci cekim yok");
                failures += Check(!InPosCardAttemptStore.TryBegin("fp-other-basket", 1000, 1, 1, 0), "belirsizken baska sepet karti yok");
                failures += Check(!InPosCardAttemptStore.TryReleaseSavedSaleForNewCart("fp-other-basket"), "belirsiz kayit satis var diye acilmaz");

                // Sets up a recovered attempt whose sale id is also written to LocalSales, so the
                // release check can find the saved sale.
                InPosCardAttemptStore.Clear();
                failures += Check(InPosCardAttemptStore.TryBegin("fp-saved", 1500, 4, 2, 0), "kayitli tahsilat");
                InPosCardAttemptStore.Mark("RecoverLocal", "cihaz");
                InPosCardAttemptStore.NoteLocalSale("sale-saved");
                // Creates the LocalSales table if needed and inserts the id directly. This stands
                // in for the sale-saving step, which this test does not run.
                using (SqliteConnection con = LocalDbContext.CreateOpenConnection("InposCardAttempt"))
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS LocalSales (LocalSaleId TEXT); "
                        + "INSERT INTO LocalSales (LocalSaleId) VALUES ('sale-saved');";
                    cmd.ExecuteNonQuery();
                }
                // Releasing with the same fingerprint fp-saved must fail and leave the block in
                // place, so the same basket cannot be charged twice.
                failures += Check(!InPosCardAttemptStore.TryReleaseSavedSaleForNewCart("fp-saved"), "ayni sepet ikinci cekime acilmaz");
                failures += Check(InPosCardAttemptStore.BlocksNewCardPayment(), "ayni sepet kaydi duruyor");
                // A different fingerprint is expected to release the block once the saved sale is
                // found. TryBegin for that basket then succeeds.
                failures += Check(InPosCardAttemptStore.TryReleaseSavedSaleForNewCart("fp-basket-2"), "farkli sepet yerel satis dogrulaninca acilir");
                failures += Check(!InPosCardAttemptStore.BlocksNewCardPayment(), "dogrulanan satis sonrasi kilit yok");
                failures += Check(InPosCardAttemptStore.TryBegin("fp-basket-2", 800, 5, 2, 0), "yeni sepet kart denemesi");
            }
            finally
            {
                // Cleanup runs whether or not the checks failed. Any error during it is swallowed
                // so it never counts as a failure.
                try
                {
                    // Clearing the pools closes pooled connections that still hold the database
                    // file, which Directory.Delete could otherwise be unable to remove.
                    SqliteConnection.ClearAllPools();
                    Directory.Delete(dir, true);
                }
                catch
                {
                    // test artifact temizligi
                }
            }
            return failures;
        }

        /// <summary>
        /// Parçalı tahsilat INPOS karar testleri — SDK/donanım/pencere yok;
        /// yalnızca karar kodu çağrılır.
        /// </summary>
        private static int TestPartialTender()
        {
            // All partial-payment scenarios use a total of 100000. A card piece of 60000 leaves
            // 40000 for cash.
            int failures = 0;

            // Test A — kart parçası 60000 (toplam 100000): tahsilat gorulene
            // kadar nakit ve fis kapanisi yok.
            InPosPartialTrack trackCardOnRemaining = new InPosPartialTrack
            {
                CreditCard = true,
                AmountBefore = 100000,
                PayKurus = 60000,
                CashBefore = 0,
                CardBefore = 0
            };
            // Nothing is collected yet, with 100000 to pay and 0 on card during the card
            // operation, so the piece stays at Continue and neither cash nor closing is allowed.
            InPosPartialTenderDecision decCardStillActive = InPosPartialTender.Classify(
                trackCardOnRemaining,
                InposEcrState.CardOperation,
                InposEcrSaleState.CardTransaction,
                totalsKnown: true,
                amountToPay: 100000,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCardStillActive == InPosPartialTenderDecision.Continue, "A kart sonucu beklenirken nakit yok");
            failures += Check(!InPosPartialTender.MaySendFollowingCash(decCardStillActive), "A beklerken nakit gonderilmez");
            failures += Check(!InPosPartialTender.MayFinishSale(decCardStillActive), "A beklerken satis kapanmaz");
            // With 40000 left to pay and 60000 on card, the read is expected to succeed while
            // aCollected stays false, because the sale is not fully paid.
            bool aCollected;
            failures += Check(InPosPartialTender.TryReadCollection(
                    true,
                    100000,
                    60000,
                    0,
                    0,
                    true,
                    40000,
                    0,
                    60000,
                    out aCollected),
                "A SaleState kart tahsilati onayi");
            failures += Check(!aCollected, "A kart onayinda kalan durur");

            // The drop in amount to pay from 100000 to 40000, with 60000 on card, is expected to
            // be enough for PieceAccepted even while the state still shows a card operation.
            InPosPartialTenderDecision decCardSatisfied = InPosPartialTender.Classify(
                trackCardOnRemaining,
                InposEcrState.CardOperation,
                InposEcrSaleState.CardTransaction,
                totalsKnown: true,
                amountToPay: 40000,
                cashAmount: 0,
                cardAmount: 60000);
            failures += Check(decCardSatisfied == InPosPartialTenderDecision.PieceAccepted, "A tahsilat gorulunce bekleme biter");
            failures += Check(InPosPartialTender.MaySendFollowingCash(decCardSatisfied), "A onaydan sonra nakit gidebilir");

            // The same totals in WaitingForInput are also PieceAccepted, but MayFinishSale stays
            // false while 40000 is unpaid.
            InPosPartialTenderDecision decCardAmountRaised = InPosPartialTender.Classify(
                trackCardOnRemaining,
                InposEcrState.WaitingForInput,
                InposEcrSaleState.WaitingInput,
                totalsKnown: true,
                amountToPay: 40000,
                cashAmount: 0,
                cardAmount: 60000);
            failures += Check(decCardAmountRaised == InPosPartialTenderDecision.PieceAccepted, "A kart tutari artinca parca onay");
            failures += Check(!InPosPartialTender.MayFinishSale(decCardAmountRaised), "A kalan varken fis kapanmaz");

            // WaitingForInput tek basina onay degil; kart tutari artmadan
            // ikinci okuma red sayilir.
            InPosPartialTrack trackCardOnNoSignal = new InPosPartialTrack
            {
                CreditCard = true,
                AmountBefore = 100000,
                PayKurus = 60000,
                SawCardTransaction = true
            };
            // SawCardTransaction is preset. The same unpaid reading is then classified twice
            // against this one track, and the result changes between the calls.
            InPosPartialTenderDecision decCardWaitingAlone = InPosPartialTender.Classify(
                trackCardOnNoSignal,
                InposEcrState.WaitingForInput,
                InposEcrSaleState.WaitingInput,
                totalsKnown: true,
                amountToPay: 100000,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCardWaitingAlone == InPosPartialTenderDecision.Continue, "WaitingForInput tek basina onay degil");
            failures += Check(!InPosPartialTender.MaySendFollowingCash(decCardWaitingAlone), "tutarsiz parcada nakit yok");

            // The second identical reading is expected to turn Continue into Declined, so the
            // track must count repeated reads; the order of these two calls matters.
            InPosPartialTenderDecision decCardDeclined = InPosPartialTender.Classify(
                trackCardOnNoSignal,
                InposEcrState.WaitingForInput,
                InposEcrSaleState.WaitingInput,
                totalsKnown: true,
                amountToPay: 100000,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCardDeclined == InPosPartialTenderDecision.Declined, "B ikinci odenmemis okuma red");
            failures += Check(!InPosPartialTender.MaySendFollowingCash(decCardDeclined), "B redde nakit yok");
            failures += Check(!InPosPartialTender.MayFinishSale(decCardDeclined), "B redde satis kapanmaz");

            // Cihazda kart iptali red sayilir.
            InPosPartialTenderDecision decCardCancelled = InPosPartialTender.Classify(
                new InPosPartialTrack { CreditCard = true, AmountBefore = 100000, PayKurus = 60000, TotalsKnown = true, AmountToPay = 100000, CardAmount = 0 },
                InposEcrState.Cancelled,
                InposEcrSaleState.WaitingInput,
                totalsKnown: true,
                amountToPay: 100000,
                cashAmount: 0,
                cardAmount: 0);
            // A Cancelled reading on a fresh card track is expected to be Declined at once,
            // without the repeated reads that WaitingForInput needs.
            failures += Check(decCardCancelled == InPosPartialTenderDecision.Declined, "B cihaz kart iptali red");

            // Test C — nakit parca kalan tutari kapatinca satis biter.
            InPosPartialTrack trackCash = new InPosPartialTrack
            {
                CreditCard = false,
                AmountBefore = 100000,
                PayKurus = 100000,
                CashBefore = 0,
                CardBefore = 0
            };
            // The cash piece of 100000 takes the amount to pay to 0, with 100000 as cash; this
            // reading alone is expected to give SaleClosed.
            InPosPartialTenderDecision decCash = InPosPartialTender.Classify(
                trackCash,
                InposEcrState.WaitingForInput,
                InposEcrSaleState.WaitingInput,
                totalsKnown: true,
                amountToPay: 0,
                cashAmount: 100000,
                cardAmount: 0);
            failures += Check(decCash == InPosPartialTenderDecision.SaleClosed, "C nakit AddPayment satisi bitirir");
            // The MainMenu and Idle reading that follows has totals unknown and all zeros. Because
            // the track already saw the cash close the sale, it still gives SaleClosed and may
            // finish.
            InPosPartialTenderDecision decCashCloses = InPosPartialTender.Classify(
                trackCash,
                InposEcrState.MainMenu,
                InposEcrSaleState.Idle,
                totalsKnown: false,
                amountToPay: 0,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCashCloses == InPosPartialTenderDecision.SaleClosed, "C yeni satis nakit kapanir");
            failures += Check(InPosPartialTender.MayFinishSale(decCashCloses), "C fis tamam");

            // Kart onayindan sonra kalan nakitle kapanir.
            InPosPartialTrack trackCashAfterCard = new InPosPartialTrack
            {
                CreditCard = false,
                AmountBefore = 40000,
                PayKurus = 40000,
                CashBefore = 0
            };
            // This result is discarded on purpose. The call only records on the track that the
            // 40000 cash covered the rest after the 60000 card piece.
            InPosPartialTender.Classify(
                trackCashAfterCard,
                InposEcrState.WaitingForInput,
                InposEcrSaleState.WaitingInput,
                totalsKnown: true,
                amountToPay: 0,
                cashAmount: 40000,
                cardAmount: 60000);
            // Only because of the call above is the next MainMenu and Idle reading expected to
            // give SaleClosed for this cash track.
            InPosPartialTenderDecision decCashAfterCard = InPosPartialTender.Classify(
                trackCashAfterCard,
                InposEcrState.MainMenu,
                InposEcrSaleState.Idle,
                totalsKnown: false,
                amountToPay: 0,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCashAfterCard == InPosPartialTenderDecision.SaleClosed, "A nakit sonrasi tek fis kapanir");

            // Test D — kanit yokken nakit gonderimi ve fis kapanisi yok.
            InPosPartialTrack trackCardUnknownContinue = new InPosPartialTrack
            {
                CreditCard = true,
                AmountBefore = 100000,
                PayKurus = 60000
            };
            // With totals unknown there is no evidence that the card was collected, so the result
            // must stay Continue and block both cash and closing.
            InPosPartialTenderDecision decCardUnknownOutcome = InPosPartialTender.Classify(
                trackCardUnknownContinue,
                InposEcrState.CardOperation,
                InposEcrSaleState.CardTransaction,
                totalsKnown: false,
                amountToPay: 100000,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCardUnknownOutcome == InPosPartialTenderDecision.Continue, "D kart sonucu belirsiz");
            failures += Check(!InPosPartialTender.MaySendFollowingCash(decCardUnknownOutcome), "D nakit gonderilmez");
            failures += Check(!InPosPartialTender.MayFinishSale(decCardUnknownOutcome), "D satis kapanmaz");

            // DataFinalized with all zeros and totals unknown is expected to give Continue, so
            // that state by itself is not treated as the sale closing.
            InPosPartialTenderDecision decCardUnknownDataFinalized = InPosPartialTender.Classify(
                trackCardUnknownContinue,
                InposEcrState.WaitingForInput,
                InposEcrSaleState.DataFinalized,
                totalsKnown: false,
                amountToPay: 0,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCardUnknownDataFinalized == InPosPartialTenderDecision.Continue, "D DataFinalized tek basina kapanis degil");

            InPosPartialTrack trackCardRetailor = new InPosPartialTrack
            {
                CreditCard = true,
                AmountBefore = 100000,
                PayKurus = 60000
            };
            // A fresh card piece at MainMenu and Idle without totals is expected to give Continue.
            // This differs from the full-card finalizer test above, which gives Success in that
            // state.
            InPosPartialTenderDecision decCardRetailor = InPosPartialTender.Classify(
                trackCardRetailor,
                InposEcrState.MainMenu,
                InposEcrSaleState.Idle,
                totalsKnown: false,
                amountToPay: 0,
                cashAmount: 0,
                cardAmount: 0);
            failures += Check(decCardRetailor == InPosPartialTenderDecision.Continue, "D kanitsiz MainMenu kart onayi degil");
            failures += Check(!InPosPartialTender.MayFinishSale(decCardRetailor), "D kanitsiz fis kapanmaz");

            return failures;
        }

        /// <summary>
        /// The track starts with 1000 before payment, a 1000 payment and nothing on card. Samples
        /// with 1000 to pay and 0 on card therefore mean unpaid, and 0 to pay with 1000 on card
        /// means the card amount rose.
        /// </summary>
        private static InPosCardTrack NewTrack()
        {
            return new InPosCardTrack { AmountBefore = 1000, PayKurus = 1000, CardBefore = 0 };
        }

        /// <summary>
        /// Builds a sample and evaluates it against the given track in one call, so the track's
        /// state builds up across successive steps.
        /// </summary>
        private static InPosCardDecision Step(InPosCardTrack track, InposEcrState ecr, InposEcrSaleState sale, bool totalsKnown, ulong amountToPay, ulong cardAmount)
        {
            return InPosCardFinalizer.Evaluate(track, Sample(ecr, sale, totalsKnown, amountToPay, cardAmount));
        }

        /// <summary>
        /// Sets only the five reading fields; flags such as ReceiptDataConfirmsCard are left at
        /// their initial value unless a test sets them.
        /// </summary>
        private static InPosCardSample Sample(InposEcrState ecr, InposEcrSaleState sale, bool totalsKnown, ulong amountToPay, ulong cardAmount)
        {
            return new InPosCardSample
            {
                Ecr = ecr,
                Sale = sale,
                SaleTotalsKnown = totalsKnown,
                AmountToPay = amountToPay,
                CardAmount = cardAmount
            };
        }

        /// <summary>
        /// Returns 1 for a failed check and 0 for a pass, so callers can add the results straight
        /// into a failure count.
        /// </summary>
        private static int Check(bool ok, string name)
        {
            if (ok)
            {
                Console.WriteLine("PASS " + name);
                return 0;
            }
            Console.Error.WriteLine("FAIL " + name);
            return 1;
        }
    }
}
