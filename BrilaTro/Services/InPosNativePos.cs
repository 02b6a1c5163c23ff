/*
 * Decides from polled fiscal-device states whether a card payment or one piece of a split payment
 * was paid, declined or is still unknown. It also keeps one card-attempt row in a local SQLite
 * table, so an open attempt outlasts a restart and blocks new card payments. A card payment uses
 * one InPosCardTrack holding the totals from before the payment. ClassifyAddPayment maps the SDK
 * reply, Evaluate runs on each poll, and OnTimeout decides when polling ends without a result.
 * InPosPartialTender.Classify does the same for split payments, using an InPosPartialTrack that
 * caches the last known totals. InPosCardAttemptStore moves the single row through TryBegin, then
 * Mark, NoteLocalSale, Complete or Clear, each serialized by one lock.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Inpos;

namespace BrilaTro.Services
{
    /// <summary>
    /// Result of a fiscal device operation as consumed by the POS screen.
    /// </summary>
    public sealed class InPosFiscalResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string StatusCode { get; set; }
        public decimal RemainingAmount { get; set; }
        public bool SaleCompleted { get; set; }
        public bool CardDeclined { get; set; }
        public bool Uncertain { get; set; }
        public bool NextSaleStarted { get; set; }
    }

    /// <summary>One fiscal sale line handed to the printer.</summary>
    public sealed class InPosSaleLine
    {
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public int Section { get; set; }
    }

    /// <summary>
    /// Per-attempt evidence for a card payment, relative to the totals before the payment.
    /// </summary>
    internal sealed class InPosCardTrack
    {
        /// <summary>
        /// Amount still to pay before this payment. An AmountToPay below it counts as a drop, and
        /// one at or above it counts as unpaid.
        /// </summary>
        public ulong AmountBefore;
        /// <summary>
        /// Size of this payment. IsCardPaid accepts card-total growth of PayKurus minus one or
        /// more, and zero turns that check off.
        /// </summary>
        public ulong PayKurus;
        /// <summary>
        /// Card total before the payment. Any sampled CardAmount above it counts as card growth.
        /// </summary>
        public ulong CardBefore;
        /// <summary>
        /// Set only by NoteSample and never cleared. Once true, CanCancel refuses, and Evaluate may
        /// count unpaid polls toward a decline.
        /// </summary>
        public bool SawCardLifecycle; // card processing states seen for this pay
        /// <summary>
        /// Sticky once an ECR_MERCHANT_RECEIPT state is seen. OnTimeout, IsProvenUnpaidDecline and
        /// CanCancel treat it like payment evidence.
        /// </summary>
        public bool SawMerchantSlip;
        /// <summary>
        /// Sticky once receipt data confirms the card or the known totals show the card paid.
        /// </summary>
        public bool PaymentEvidence;
        /// <summary>
        /// Number of consecutive unpaid polls after a card lifecycle. Every other branch of
        /// Evaluate resets it to zero.
        /// </summary>
        public int UnpaidAfterLifecycle;
        /// <summary>
        /// Set only by Evaluate. Once set, CanCancel always refuses.
        /// </summary>
        public bool NotUsableSeen;
        /// <summary>
        /// Evaluate returns Declined on the eighth such poll in a row.
        /// </summary>
        public const int UnpaidConfirmPolls = 8;
    }

    /// <summary>
    /// Rules over a track plus one device sample. Evaluate and ResolveStored write sticky flags
    /// into the track through NoteSample, while the other public methods only read it.
    /// </summary>
    internal static class InPosCardFinalizer
    {
        /// <summary>SDK AddPayment errorCode -&gt; action.</summary>
        public static InPosAddPaymentKind ClassifyAddPayment(int errorCode, int errorDetail)
        {
            // A zero errorCode proceeds whatever errorDetail says.
            if (errorCode == 0)
            {
                return InPosAddPaymentKind.Proceed;
            }
            // Checked before the errorCode branches, so detail 101 wins for any nonzero code. For
            // example, code 3 with detail 101 gives DeclineIfUnpaid, not LocalReject.
            if (errorDetail == 101)
            {
                return InPosAddPaymentKind.DeclineIfUnpaid;
            }
            if (errorCode == 3)
            {
                return InPosAddPaymentKind.LocalReject;
            }
            // Codes 4 and 6 to 9 are probed. Every other nonzero code, such as 1, 2, 5 or a
            // negative one, gives Uncertain.
            switch (errorCode)
            {
                case 4:
                case 6:
                case 7:
                case 8:
                case 9:
                    return InPosAddPaymentKind.ProbeWithoutCancel;
                default:
                    return InPosAddPaymentKind.Uncertain;
            }
        }

        /// <summary>
        /// Runs once per poll, and the order of checks sets priority: closed state, then not
        /// usable, then failed transaction, then card processing, then the unpaid count.
        /// </summary>
        public static InPosCardDecision Evaluate(InPosCardTrack track, InPosCardSample sample)
        {
            if (track == null)
            {
                return InPosCardDecision.Uncertain;
            }
            // Flags are updated before deciding, so evidence in this very sample already counts
            // against a decline below.
            NoteSample(track, sample);

            // An idle or packed-receipt device means the sale closed, and that counts as success
            // even without payment evidence.
            if (IsClosed(sample))
            {
                return InPosCardDecision.Success;
            }
            // An unusable device never leads to a decline here. It only marks the track, which
            // later stops CanCancel.
            if (sample.Ecr == InposEcrState.ECR_NOTUSABLE)
            {
                track.NotUsableSeen = true;
                track.UnpaidAfterLifecycle = 0;
                return InPosCardDecision.Continue;
            }
            // With evidence or a slip, a failed transaction falls through to the later checks and
            // ends as Continue.
            if (sample.Ecr == InposEcrState.ECR_FAILED_TRS
                && !track.PaymentEvidence && !track.SawMerchantSlip)
            {
                return InPosCardDecision.Declined;
            }
            if (IsCardProcessing(sample))
            {
                track.UnpaidAfterLifecycle = 0;
                return InPosCardDecision.Continue;
            }
            // Counts only after the card lifecycle was seen, with no evidence, an open sale in
            // progress, known totals, an unchanged card total and an amount to pay that did not
            // drop.
            if (track.SawCardLifecycle && !track.PaymentEvidence && !track.SawMerchantSlip
                && sample.Ecr == InposEcrState.ECR_SALE_OPEN
                && sample.Sale == InposEcrSaleState.ECR_SALE_IN_PROGRESS
                && sample.SaleTotalsKnown && IsUnpaid(track, sample))
            {
                // The count only reaches the limit through unbroken polls, because any other
                // outcome resets it at the end.
                track.UnpaidAfterLifecycle++;
                if (track.UnpaidAfterLifecycle >= InPosCardTrack.UnpaidConfirmPolls)
                {
                    return InPosCardDecision.Declined;
                }
                return InPosCardDecision.Continue;
            }
            track.UnpaidAfterLifecycle = 0;
            return InPosCardDecision.Continue;
        }

        /// <summary>
        /// Reached when polling stops without a decision. It never returns Declined, because
        /// without proof the result stays Uncertain.
        /// </summary>
        public static InPosCardDecision OnTimeout(InPosCardTrack track)
        {
            if (track != null && (track.PaymentEvidence || track.SawMerchantSlip))
            {
                return InPosCardDecision.Success;
            }
            return InPosCardDecision.Uncertain;
        }

        /// <summary>
        /// A genuine decline: no payment evidence, no merchant slip, and the sale stays unpaid
        /// (the card total did not grow and the amount to pay did not drop).
        /// </summary>
        public static bool IsProvenUnpaidDecline(InPosCardTrack track, InPosCardSample sample)
        {
            // Read-only check: unlike Evaluate it does not update the track from this sample.
            if (track == null)
            {
                return false;
            }
            if (track.PaymentEvidence || track.SawMerchantSlip)
            {
                return false;
            }
            // Any sign the card collected money rules out a proven decline.
            if (sample.ReceiptDataConfirmsCard)
            {
                return false;
            }
            if (sample.SaleTotalsKnown && sample.CardAmount > track.CardBefore)
            {
                return false;
            }
            // A failed transaction with no evidence of any kind counts as proof.
            if (sample.Ecr == InposEcrState.ECR_FAILED_TRS)
            {
                return true;
            }
            if (sample.Ecr == InposEcrState.ECR_SALE_OPEN
                || sample.Ecr == InposEcrState.ECR_PAYMENT_OPEN)
            {
                if (sample.Sale == InposEcrSaleState.ECR_SALE_IN_PROGRESS
                    && sample.SaleTotalsKnown
                    && sample.CardAmount <= track.CardBefore)
                {
                    // Example: AmountBefore 1000 and AmountToPay 1000 gives true, while
                    // AmountToPay 400 shows a drop and gives false.
                    return sample.AmountToPay >= track.AmountBefore;
                }
            }
            return false;
        }

        /// <summary>
        /// A card terminal transaction may only be cancelled when it never really started there:
        /// no card lifecycle, no merchant slip, device not unusable, and positive
        /// evidence the sale stayed unpaid. Unknown is NOT safe.
        /// </summary>
        public static bool CanCancel(InPosCardTrack track, InPosCardSample sample)
        {
            // True only if every check passes. Unknown totals or any sticky flag gives false.
            if (track == null)
            {
                return false;
            }
            if (track.PaymentEvidence || track.SawMerchantSlip || track.SawCardLifecycle
                || track.NotUsableSeen)
            {
                return false;
            }
            if (sample.Ecr != InposEcrState.ECR_SALE_OPEN
                && sample.Ecr != InposEcrState.ECR_PAYMENT_OPEN)
            {
                return false;
            }
            if (sample.Sale != InposEcrSaleState.ECR_SALE_IN_PROGRESS)
            {
                return false;
            }
            if (!sample.SaleTotalsKnown || !IsUnpaid(track, sample))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// One-shot decision for an attempt restored from storage. It returns Success, Declined or
        /// Uncertain, never Continue.
        /// </summary>
        public static InPosCardDecision ResolveStored(InPosCardTrack track, InPosCardSample sample)
        {
            if (track == null)
            {
                return InPosCardDecision.Uncertain;
            }
            NoteSample(track, sample);
            if (IsClosed(sample))
            {
                return InPosCardDecision.Success;
            }
            // Unlike Evaluate, a decline here needs no prior card lifecycle, and it does not check
            // SawMerchantSlip.
            if (!track.SawCardLifecycle && !track.PaymentEvidence
                && sample.Ecr == InposEcrState.ECR_SALE_OPEN
                && sample.Sale == InposEcrSaleState.ECR_SALE_IN_PROGRESS
                && sample.SaleTotalsKnown && IsUnpaid(track, sample))
            {
                return InPosCardDecision.Declined;
            }
            return InPosCardDecision.Uncertain;
        }

        /// <summary>
        /// Only ever sets flags to true, so evidence seen on one poll survives every later poll.
        /// </summary>
        private static void NoteSample(InPosCardTrack track, InPosCardSample sample)
        {
            if (sample.Ecr == InposEcrState.ECR_MERCHANT_RECEIPT)
            {
                track.SawMerchantSlip = true;
            }
            if (IsCardProcessing(sample))
            {
                track.SawCardLifecycle = true;
            }
            if (sample.ReceiptDataConfirmsCard)
            {
                track.PaymentEvidence = true;
            }
            // Totals are compared only when the device reports them, so zeros from an unknown
            // sample cannot count as payment.
            if (sample.SaleTotalsKnown && IsCardPaid(track, sample))
            {
                track.PaymentEvidence = true;
            }
        }

        private static bool IsClosed(InPosCardSample sample)
        {
            return sample.Ecr == InposEcrState.ECR_IDLE
                || sample.Ecr == InposEcrState.ECR_PACKED_RECEIPT;
        }

        private static bool IsCardProcessing(InPosCardSample sample)
        {
            return sample.Sale == InposEcrSaleState.ECR_SALE_CARD_IN_PROGRESS
                || sample.Ecr == InposEcrState.ECR_CARD_LOADING
                || sample.Ecr == InposEcrState.ECR_CARD
                || sample.Ecr == InposEcrState.ECR_MERCHANT_RECEIPT
                || sample.Ecr == InposEcrState.ECR_CANCELLING;
        }

        /// <summary>
        /// Both conditions must hold: the card total did not grow and the amount to pay did not
        /// drop. For example, CardBefore 0 and AmountBefore 1000 with a sample of 0 and 1000 is
        /// unpaid.
        /// </summary>
        private static bool IsUnpaid(InPosCardTrack track, InPosCardSample sample)
        {
            return sample.CardAmount <= track.CardBefore
                   && sample.AmountToPay >= track.AmountBefore;
        }

        private static bool IsCardPaid(InPosCardTrack track, InPosCardSample sample)
        {
            // This guard also keeps the unsigned subtraction below from wrapping.
            if (sample.CardAmount <= track.CardBefore)
            {
                return false;
            }
            ulong delta = sample.CardAmount - track.CardBefore;
            // Allows a shortfall of one unit. With PayKurus 1000, a delta of 999 passes (1000 >=
            // 1000), while a delta of 998 falls back to the amount-to-pay check.
            if (track.PayKurus > 0 && delta + 1 >= track.PayKurus)
            {
                return true;
            }
            return sample.AmountToPay < track.AmountBefore;
        }
    }

    /// <summary>
    /// State for one piece of a split payment across polls. The caller fills the before-values, and
    /// Classify keeps the last known totals and the unpaid count.
    /// </summary>
    internal sealed class InPosPartialTrack
    {
        /// <summary>
        /// Chooses card rules (card total growth) or cash rules (cash growth or a drop in the
        /// remaining amount).
        /// </summary>
        public bool CreditCard;
        public ulong AmountBefore;
        public ulong PayKurus;
        public ulong CashBefore;
        public ulong CardBefore;
        public bool SawCardTransaction;
        public int UnpaidStreak;
        /// <summary>
        /// The four fields from here on hold the last reported totals and keep their values when a
        /// later poll has no totals.
        /// </summary>
        public bool TotalsKnown;
        public ulong AmountToPay;
        public ulong CashAmount;
        public ulong CardAmount;
        /// <summary>
        /// Two consecutive unpaid polls after a card transaction count as a decline.
        /// </summary>
        public const int UnpaidConfirmPolls = 2;
    }

    /// <summary>
    /// Partial tender: a piece counts as paid only when the sale totals show it.
    /// A declined card leaves the amount unpaid, so "not processing" alone cannot prove
    /// an accepted piece.
    /// </summary>
    internal static class InPosPartialTender
    {
        /// <summary>
        /// SaleClosed does not allow more cash, because nothing remains to pay.
        /// </summary>
        public static bool MaySendFollowingCash(InPosPartialTenderDecision cardDecision)
        {
            return cardDecision == InPosPartialTenderDecision.PieceAccepted;
        }

        public static bool MayFinishSale(InPosPartialTenderDecision decision)
        {
            return decision == InPosPartialTenderDecision.SaleClosed;
        }

        public static bool TryReadCollection(
            bool creditCard,
            ulong amountBefore,
            ulong payKurus,
            ulong cashBefore,
            ulong cardBefore,
            bool totalsKnown,
            ulong amountToPay,
            ulong cashAmount,
            ulong cardAmount,
            out bool saleClosed)
        {
            // Stateless version of the paid checks, for totals read once. It returns true when
            // this piece is seen collected, and saleClosed then shows whether nothing is left to
            // pay.
            saleClosed = false;
            // The remaining amount must have dropped for either tender. This also keeps the
            // subtraction at the remaining-amount check from wrapping.
            if (!totalsKnown || payKurus == 0 || amountToPay >= amountBefore)
            {
                return false;
            }
            if (creditCard)
            {
                if (cardAmount <= cardBefore)
                {
                    return false;
                }
                // Same one-unit tolerance as the card checks. For example, payKurus 500 with
                // growth 499 passes, but growth 498 does not.
                if (cardAmount - cardBefore + 1 < payKurus)
                {
                    return false;
                }
            }
            else
            {
                bool cashRose = cashAmount > cashBefore
                    && cashAmount - cashBefore + 1 >= payKurus;
                // Example: amountBefore 5000, amountToPay 3000 and payKurus 2000 gives 2001 >=
                // 2000, which counts if the cash total did not fall.
                bool remainingDropped = amountBefore - amountToPay + 1 >= payKurus
                    && cashAmount >= cashBefore;
                if (!cashRose && !remainingDropped)
                {
                    return false;
                }
            }
            saleClosed = amountToPay == 0;
            return true;
        }

        public static InPosPartialTenderDecision Classify(
            InPosPartialTrack track,
            InposEcrState ecr,
            InposEcrSaleState sale,
            bool totalsKnown,
            ulong amountToPay,
            ulong cashAmount,
            ulong cardAmount)
        {
            // Without a track nothing can be proven, so polling simply continues.
            if (track == null)
            {
                return InPosPartialTenderDecision.Continue;
            }
            // Totals are cached only when reported, so a later poll without totals still decides
            // from the last known values.
            if (totalsKnown)
            {
                track.TotalsKnown = true;
                track.AmountToPay = amountToPay;
                track.CashAmount = cashAmount;
                track.CardAmount = cardAmount;
            }

            bool cardPaid = track.CreditCard && IsCardDeltaPaid(track);
            bool cashPaid = !track.CreditCard && IsCashDeltaPaid(track);

            // Totals that prove payment win over any device state checked below, so a piece is
            // never declined once it shows as paid.
            if (cardPaid && track.AmountToPay < track.AmountBefore)
            {
                if (track.AmountToPay > 0)
                {
                    return InPosPartialTenderDecision.PieceAccepted;
                }
                return InPosPartialTenderDecision.SaleClosed;
            }
            if (cashPaid && track.AmountToPay < track.AmountBefore)
            {
                if (track.AmountToPay > 0)
                {
                    return InPosPartialTenderDecision.PieceAccepted;
                }
                return InPosPartialTenderDecision.SaleClosed;
            }

            // A busy card state marks that a card transaction happened, which allows the unpaid
            // count further down.
            if (IsCardBusy(ecr, sale))
            {
                track.SawCardTransaction = true;
                track.UnpaidStreak = 0;
                return InPosPartialTenderDecision.Continue;
            }

            if (sale == InposEcrSaleState.ECR_SALE_PAYMENT_IN_PROGRESS)
            {
                track.UnpaidStreak = 0;
                return InPosPartialTenderDecision.Continue;
            }

            // A failed transaction declines only when totals are known and the card total did not
            // grow. With totals unknown, polling continues.
            if (ecr == InposEcrState.ECR_FAILED_TRS)
            {
                // Transaction-level decline only; sale stays open, no partial accepted amount.
                if (cardPaid)
                {
                    return OpenOrClosed(track, cardPaid);
                }
                if (track.TotalsKnown && track.CardAmount <= track.CardBefore)
                {
                    return InPosPartialTenderDecision.Declined;
                }
                return InPosPartialTenderDecision.Continue;
            }

            // An idle device alone proves nothing for a piece. Without paid totals the result
            // stays Continue.
            if (ecr == InposEcrState.ECR_IDLE
                || ecr == InposEcrState.ECR_PACKED_RECEIPT)
            {
                if (track.CreditCard && cardPaid && track.TotalsKnown
                    && track.AmountToPay == 0)
                {
                    return InPosPartialTenderDecision.SaleClosed;
                }
                if (!track.CreditCard && cashPaid && track.TotalsKnown
                    && track.AmountToPay == 0)
                {
                    return InPosPartialTenderDecision.SaleClosed;
                }
                if (cardPaid || cashPaid)
                {
                    if (track.AmountToPay > 0)
                    {
                        return InPosPartialTenderDecision.PieceAccepted;
                    }
                    return InPosPartialTenderDecision.SaleClosed;
                }
                return InPosPartialTenderDecision.Continue;
            }

            // Any state other than an open sale in progress with known totals breaks the unpaid
            // run.
            if (!((ecr == InposEcrState.ECR_SALE_OPEN || ecr == InposEcrState.ECR_PAYMENT_OPEN)
                && sale == InposEcrSaleState.ECR_SALE_IN_PROGRESS
                && track.TotalsKnown))
            {
                track.UnpaidStreak = 0;
                return InPosPartialTenderDecision.Continue;
            }

            // Unpaid card piece with open sale: after a card transaction, UnpaidConfirmPolls such
            // reads in a row count as declined; before that polling continues.
            if (track.CreditCard)
            {
                // Counts only after SawCardTransaction. For example, two such reads in a row give
                // Declined, while a break between them resets the count at the check above.
                if (track.SawCardTransaction && ++track.UnpaidStreak >= InPosPartialTrack.UnpaidConfirmPolls)
                    return InPosPartialTenderDecision.Declined;
                return InPosPartialTenderDecision.Continue;
            }
            // Unpaid cash pieces are never declined here and keep polling.
            return InPosPartialTenderDecision.Continue;
        }

        /// <summary>
        /// Returns PieceAccepted only when the remaining amount lies strictly between zero and
        /// AmountBefore, and otherwise Continue. It never returns SaleClosed.
        /// </summary>
        private static InPosPartialTenderDecision OpenOrClosed(InPosPartialTrack track, bool paid)
        {
            if (!paid || !track.TotalsKnown)
            {
                return InPosPartialTenderDecision.Continue;
            }
            if (track.AmountToPay > 0 && track.AmountToPay < track.AmountBefore)
            {
                return InPosPartialTenderDecision.PieceAccepted;
            }
            return InPosPartialTenderDecision.Continue;
        }

        /// <summary>
        /// Same set of states as the card processing check in InPosCardFinalizer.
        /// </summary>
        private static bool IsCardBusy(InposEcrState ecr, InposEcrSaleState sale)
        {
            return sale == InposEcrSaleState.ECR_SALE_CARD_IN_PROGRESS
                || ecr == InposEcrState.ECR_CARD_LOADING
                || ecr == InposEcrState.ECR_CARD
                || ecr == InposEcrState.ECR_MERCHANT_RECEIPT
                || ecr == InposEcrState.ECR_CANCELLING;
        }

        private static bool IsCardDeltaPaid(InPosPartialTrack track)
        {
            // Also guards the unsigned subtraction below against wrapping.
            if (!track.TotalsKnown || track.PayKurus == 0 || track.CardAmount <= track.CardBefore)
            {
                return false;
            }
            ulong delta = track.CardAmount - track.CardBefore;
            return delta + 1 >= track.PayKurus;
        }

        private static bool IsCashDeltaPaid(InPosPartialTrack track)
        {
            if (!track.TotalsKnown || track.PayKurus == 0)
            {
                return false;
            }
            // First rule: the cash total rose by at least PayKurus minus one.
            if (track.CashAmount > track.CashBefore
                && track.CashAmount - track.CashBefore + 1 >= track.PayKurus)
            {
                return true;
            }
            // Second rule: the remaining amount fell by at least PayKurus minus one and the cash
            // total did not fall. The first condition prevents the subtraction from wrapping.
            return track.AmountToPay < track.AmountBefore
                   && track.AmountBefore - track.AmountToPay + 1 >= track.PayKurus
                   && track.CashAmount >= track.CashBefore;
        }
    }

    /// <summary>
    /// A card payment attempt survives process restart in the local database
    /// (a single row; one attemptId = one session). An open attempt blocks new card payments.
    /// </summary>
    internal static class InPosCardAttemptStore
    {
        /// <summary>
        /// Stored status texts. InProgress, Uncertain and RecoverLocal block new card payments, and
        /// Completed or any other text does not.
        /// </summary>
        public const string StatusInProgress = "InProgress";
        public const string StatusUncertain = "Uncertain";
        public const string StatusRecoverLocal = "RecoverLocal";
        public const string StatusCompleted = "Completed";

        /// <summary>
        /// Serializes each read-modify-write of the single row within this process.
        /// </summary>
        private static readonly object Sync = new object();

        public sealed class Row
        {
            public string AttemptId;
            public string Status;
            public long AmountKurus;
            public long ReceiptNo;
            public long ZNo;
            public long CardBeforeKurus;
            public string Fingerprint;
            public string Message;
            public string LocalSaleId;
        }

        /// <summary>
        /// Idempotent, and runs before every read and write. The code only ever uses Id 1, so the
        /// table holds at most one row.
        /// </summary>
        public static void EnsureSchema()
        {
            using (SqliteConnection conn = BrilaTro.Data.LocalDbContext.CreateOpenConnection("InposCardAttempt"))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS InposCardAttempts (
    Id INTEGER NOT NULL PRIMARY KEY,
    AttemptId TEXT NOT NULL,
    Status TEXT NOT NULL,
    AmountKurus INTEGER NOT NULL DEFAULT 0,
    ReceiptNo INTEGER NOT NULL DEFAULT 0,
    ZNo INTEGER NOT NULL DEFAULT 0,
    CardBeforeKurus INTEGER NOT NULL DEFAULT 0,
    Fingerprint TEXT NULL,
    Message TEXT NULL,
    LocalSaleId TEXT NULL,
    UpdatedUtc TEXT NOT NULL
);";
                cmd.ExecuteNonQuery();
            }
        }

        public static Row GetBlocking()
        {
            lock (Sync)
            {
                return ReadBlockingUnsafe();
            }
        }

        /// <summary>
        /// Caller must already hold Sync. The row is returned only for the three blocking statuses.
        /// </summary>
        private static Row ReadBlockingUnsafe()
        {
            Row row = Read();
            if (row == null)
            {
                return null;
            }
            if (row.Status == StatusInProgress || row.Status == StatusUncertain
                || row.Status == StatusRecoverLocal)
            {
                return row;
            }
            return null;
        }

        public static bool BlocksNewCardPayment()
        {
            return GetBlocking() != null;
        }

        /// <summary>
        /// Recovery recorded a valid local sale, but kept cart/voucher. When the cashier
        /// starts a different cart (fingerprint changed), release that completed-sale pointer
        /// so a new bank sale is not false-blocked. The same cart, or a dangling
        /// LocalSaleId, must keep blocking.
        /// </summary>
        public static bool TryReleaseSavedSaleForNewCart(string newFingerprint)
        {
            // Example: a RecoverLocal row with fingerprint A and an existing local sale is
            // released for fingerprint B, but kept for fingerprint A.
            lock (Sync)
            {
                Row row = Read();
                if (row == null || row.Status != StatusRecoverLocal)
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(row.LocalSaleId))
                {
                    return false;
                }
                // An empty new fingerprint skips the comparison, so only the existence check below
                // decides.
                if (!string.IsNullOrEmpty(newFingerprint))
                {
                    if (string.Equals(
                        row.Fingerprint ?? string.Empty,
                        newFingerprint,
                        StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                // LocalSaleExists also returns false on any database error, so a failed lookup
                // keeps the block.
                if (!LocalSaleExists(row.LocalSaleId))
                {
                    return false;
                }
                row.Status = StatusCompleted;
                Upsert(row);
                return true;
            }
        }

        /// <summary>
        /// Returns null when nothing blocks, and otherwise a cashier message chosen by the stored
        /// status.
        /// </summary>
        public static string BlockingReason()
        {
            Row row = GetBlocking();
            if (row == null)
            {
                return null;
            }
            if (row.Status == StatusUncertain)
            {
                return "Önceki kart tahsilatının sonucu belirsiz. Yeni kart çekimi gönderilmez. Fişi kontrol edin.";
            }
            if (row.Status == StatusInProgress)
            {
                return "Önceki kart tahsilatı henüz kapanmadı. Yeni kart çekimi gönderilmez.";
            }
            if (row.Status == StatusRecoverLocal)
            {
                return "Önceki kart tahsilatı alındı. Bu sepetle yerel satış eşleşmediği için yeni kart çekimi gönderilmez.";
            }
            return "Açık bir kart tahsilat kaydı var. Yeni kart çekimi gönderilmez.";
        }

        public static bool TryBegin(
            string fingerprint,
            long amountKurus,
            long receiptNo,
            long zNo,
            long cardBeforeKurus)
        {
            lock (Sync)
            {
                EnsureSchema();
                // The check and the insert run under the same lock, so two calls in this process
                // cannot both start an attempt.
                if (ReadBlockingUnsafe() != null)
                {
                    return false;
                }
                // Overwrites any earlier row, including a Completed one, with a new AttemptId and
                // no LocalSaleId.
                Upsert(new Row
                {
                    AttemptId = System.Guid.NewGuid().ToString("N"),
                    Status = StatusInProgress,
                    AmountKurus = amountKurus,
                    ReceiptNo = receiptNo,
                    ZNo = zNo,
                    CardBeforeKurus = cardBeforeKurus,
                    Fingerprint = fingerprint ?? string.Empty,
                    Message = null,
                    LocalSaleId = null
                });
                // Fresh InProgress chain; any prior LocalSaleId must not block a new payment.
                return true;
            }
        }

        /// <summary>
        /// Does nothing without a row. The status is stored as given, with null becoming Uncertain,
        /// and only the three blocking texts keep blocking.
        /// </summary>
        public static void Mark(string status, string message)
        {
            lock (Sync)
            {
                Row row = Read();
                if (row == null)
                {
                    return;
                }
                row.Status = status ?? StatusUncertain;
                row.Message = message;
                Upsert(row);
            }
        }

        /// <summary>
        /// Moves only a blocking row to RecoverLocal. A Completed row is never reopened, and blank
        /// ids are rejected before any database access.
        /// </summary>
        public static bool NoteLocalSale(string localSaleId)
        {
            if (string.IsNullOrWhiteSpace(localSaleId))
            {
                return false;
            }
            lock (Sync)
            {
                Row row = Read();
                if (row == null)
                {
                    return false;
                }
                if (row.Status != StatusRecoverLocal
                    && row.Status != StatusInProgress
                    && row.Status != StatusUncertain)
                {
                    return false;
                }
                row.LocalSaleId = localSaleId;
                row.Status = StatusRecoverLocal;
                Upsert(row);
                return true;
            }
        }

        /// <summary>
        /// Returns the id only for RecoverLocal or InProgress rows. Uncertain rows give null even
        /// when they hold an id.
        /// </summary>
        public static string LocalSaleIdAwaitingCartClear()
        {
            lock (Sync)
            {
                Row row = Read();
                if (row == null || string.IsNullOrWhiteSpace(row.LocalSaleId))
                {
                    return null;
                }
                if (row.Status != StatusRecoverLocal && row.Status != StatusInProgress)
                {
                    return null;
                }
                return row.LocalSaleId;
            }
        }

        /// <summary>
        /// Keeps the row and its LocalSaleId, but Completed no longer blocks.
        /// </summary>
        public static void Complete()
        {
            lock (Sync)
            {
                Row row = Read();
                if (row == null)
                {
                    return;
                }
                row.Status = StatusCompleted;
                Upsert(row);
            }
        }

        /// <summary>
        /// After deletion Read returns null, so nothing blocks and the later status updates do
        /// nothing.
        /// </summary>
        public static void Clear()
        {
            lock (Sync)
            {
                EnsureSchema();
                using (SqliteConnection conn = BrilaTro.Data.LocalDbContext.CreateOpenConnection("InposCardAttempt"))
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM InposCardAttempts WHERE Id = 1;";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Looks in the LocalSales table. Any exception counts as not found.
        /// </summary>
        private static bool LocalSaleExists(string localSaleId)
        {
            try
            {
                using (SqliteConnection conn = BrilaTro.Data.LocalDbContext.CreateOpenConnection("InposCardAttempt"))
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT 1 FROM LocalSales WHERE LocalSaleId = @id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", localSaleId);
                    object o = cmd.ExecuteScalar();
                    return o != null && o != System.DBNull.Value;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null text columns become empty strings, except Message and LocalSaleId, which stay null.
        /// Null numbers become 0.
        /// </summary>
        private static Row Read()
        {
            EnsureSchema();
            using (SqliteConnection conn = BrilaTro.Data.LocalDbContext.CreateOpenConnection("InposCardAttempt"))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT AttemptId, Status, AmountKurus, ReceiptNo, ZNo, CardBeforeKurus, Fingerprint, Message, LocalSaleId
FROM InposCardAttempts WHERE Id = 1;";
                using (SqliteDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return null;
                    }
                    return new Row
                    {
                        AttemptId = dr.IsDBNull(0) ? string.Empty : dr.GetString(0),
                        Status = dr.IsDBNull(1) ? string.Empty : dr.GetString(1),
                        AmountKurus = dr.IsDBNull(2) ? 0 : dr.GetInt64(2),
                        ReceiptNo = dr.IsDBNull(3) ? 0 : dr.GetInt64(3),
                        ZNo = dr.IsDBNull(4) ? 0 : dr.GetInt64(4),
                        CardBeforeKurus = dr.IsDBNull(5) ? 0 : dr.GetInt64(5),
                        Fingerprint = dr.IsDBNull(6) ? string.Empty : dr.GetString(6),
                        Message = dr.IsDBNull(7) ? null : dr.GetString(7),
                        LocalSaleId = dr.IsDBNull(8) ? null : dr.GetString(8)
                    };
                }
            }
        }

        /// <summary>
        /// INSERT OR REPLACE on Id 1 rewrites the whole row, so every field of the passed row is
        /// stored.
        /// </summary>
        private static void Upsert(Row row)
        {
            EnsureSchema();
            using (SqliteConnection conn = BrilaTro.Data.LocalDbContext.CreateOpenConnection("InposCardAttempt"))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
INSERT OR REPLACE INTO InposCardAttempts
(Id, AttemptId, Status, AmountKurus, ReceiptNo, ZNo, CardBeforeKurus, Fingerprint, Message, LocalSaleId, UpdatedUtc)
VALUES (1, @AttemptId, @Status, @AmountKurus, @ReceiptNo, @ZNo, @CardBeforeKurus, @Fingerprint, @Message, @LocalSaleId, @UpdatedUtc);";
                cmd.Parameters.AddWithValue("@AttemptId", row.AttemptId ?? string.Empty);
                // A null status is stored as Uncertain, which keeps blocking.
                cmd.Parameters.AddWithValue("@Status", row.Status ?? StatusUncertain);
                cmd.Parameters.AddWithValue("@AmountKurus", row.AmountKurus);
                cmd.Parameters.AddWithValue("@ReceiptNo", row.ReceiptNo);
                cmd.Parameters.AddWithValue("@ZNo", row.ZNo);
                cmd.Parameters.AddWithValue("@CardBeforeKurus", row.CardBeforeKurus);
                cmd.Parameters.AddWithValue("@Fingerprint", (object)row.Fingerprint ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@Message", (object)row.Message ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@LocalSaleId", (object)row.LocalSaleId ?? System.DBNull.Value);
                // Stored in the invariant round-trip format, so values read back the same on any
                // machine culture.
                cmd.Parameters.AddWithValue("@UpdatedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
