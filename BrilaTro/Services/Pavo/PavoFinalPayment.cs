/*
 * Classifies a payment-terminal response to a card-payment request into a final payment outcome.
 * It scans the AddedPayments array found under Data, or under the root when Data is not an object.
 * Read and ReadAmounts apply the same row filter, a positive amount and a StatusId that is absent
 * or 2, and split the accepted rows into cash and card. DecideCardRequest turns the cash and card
 * flags into one of the outcome constants, and falls back to HasInvoice when no row qualifies.
 * SelfCheck runs fixed sample responses through DecideCardRequest and returns how many gave an
 * unexpected result.
 */
using System;
using System.Collections.Generic;

namespace BrilaTro.Services.Pavo
{
    internal static class PavoFinalPayment
    {
        /// <summary>
        /// Outcome codes returned by DecideCardRequest; Cash and Card are also used as the method
        /// out-value, and the other outcomes leave it empty.
        /// </summary>
        public const string Cash = "CASH";
        public const string Card = "CREDIT_CARD";
        public const string Open = "OPEN";
        public const string Declined = "CARD_DECLINED";
        public const string Unproven = "UNPROVEN";
        public const string Both = "BOTH";

        /// <summary>
        /// The method out-value is set only when a single kind is approved. Cash approved with no
        /// card gives Cash and method Cash, while both approved gives Both with method left empty.
        /// When open is true the response is not parsed at all.
        /// </summary>
        public static string DecideCardRequest(bool open, string responseJson, out string method)
        {
            method = "";
            if (open)
            {
                return Open;
            }

            bool cashApproved;
            bool cardApproved;
            Read(responseJson, out cashApproved, out cardApproved);
            if (cashApproved && !cardApproved)
            {
                method = Cash;
                return Cash;
            }

            if (cardApproved && !cashApproved)
            {
                method = Card;
                return Card;
            }

            if (cashApproved && cardApproved)
            {
                return Both;
            }

            // No payment row qualified: a document number in the response yields Unproven,
            // otherwise Declined.
            if (HasInvoice(responseJson))
            {
                return Unproven;
            }

            return Declined;
        }

        /// <summary>
        /// Rows that are not objects, have no positive amount (see PositiveAmount) or carry a
        /// StatusId other than 2 are skipped; a row with no StatusId is still counted. A null
        /// response is parsed as an empty string, and when AddedPayments yields no list both flags
        /// stay false.
        /// </summary>
        public static void Read(string responseJson, out bool cashApproved, out bool cardApproved)
        {
            cashApproved = false;
            cardApproved = false;
            var root = PavoRestJson.ParseObject(responseJson ?? "");
            var data = PavoRestJson.AsDictionary(PavoRestJson.Get(root, "Data")) ?? root;
            var payments = PavoRestJson.AsList(PavoRestJson.Get(data, "AddedPayments"));
            if (payments == null)
            {
                return;
            }

            for (var i = 0; i < payments.Count; i++)
            {
                var row = PavoRestJson.AsDictionary(payments[i]);
                if (row == null)
                {
                    continue;
                }

                if (PositiveAmount(row) <= 0m)
                {
                    continue;
                }

                var status = PavoRestJson.GetInt(row, "StatusId");
                if (status.HasValue && status.Value != 2)
                {
                    continue;
                }

                // Any qualifying row not recognised as cash counts as card, including a row with
                // no mediator field at all.
                if (IsCashRow(row))
                {
                    cashApproved = true;
                }
                else
                {
                    cardApproved = true;
                }
            }
        }

        /// <summary>
        /// Sums exactly the rows Read accepts, split the same way; for the last sample in SelfCheck
        /// this gives cash 40 and card 20.
        /// </summary>
        public static void ReadAmounts(string responseJson, out decimal cashAmount, out decimal cardAmount)
        {
            cashAmount = 0m;
            cardAmount = 0m;
            var root = PavoRestJson.ParseObject(responseJson ?? "");
            var data = PavoRestJson.AsDictionary(PavoRestJson.Get(root, "Data")) ?? root;
            var payments = PavoRestJson.AsList(PavoRestJson.Get(data, "AddedPayments"));
            if (payments == null)
            {
                return;
            }

            for (var i = 0; i < payments.Count; i++)
            {
                var row = PavoRestJson.AsDictionary(payments[i]);
                if (row == null)
                {
                    continue;
                }

                var amount = PositiveAmount(row);
                if (amount <= 0m)
                {
                    continue;
                }

                var status = PavoRestJson.GetInt(row, "StatusId");
                if (status.HasValue && status.Value != 2)
                {
                    continue;
                }

                if (IsCashRow(row))
                {
                    cashAmount += amount;
                }
                else
                {
                    cardAmount += amount;
                }
            }
        }

        /// <summary>
        /// Each sample checks one branch. Samples with StatusId 1 rows placed before a StatusId 2
        /// row show that only the status-2 row decides the outcome. The Mediator and CashPayment
        /// samples cover the alternative cash markers.
        /// </summary>
        public static int SelfCheck()
        {
            var failures = 0;
            string method;

            var cardJson =
                "{\"HasError\":false,\"Data\":{\"FinancialDocuments\":[{\"InvoiceNo\":\"FIS-1\"}]," +
                "\"AddedPayments\":[{\"StatusId\":2,\"PaymentAmount\":900,\"PaymentMediatorId\":2}]}}";
            if (DecideCardRequest(false, cardJson, out method) != Card || method != Card)
            {
                failures++;
            }

            var cashMetaJson =
                "{\"HasError\":false,\"Data\":{\"FinancialDocuments\":[{\"InvoiceNo\":\"L532026000000069\"}]," +
                "\"AddedPayments\":[" +
                "{\"StatusId\":1,\"PaymentAmount\":900,\"PaymentMediatorId\":2}," +
                "{\"StatusId\":2,\"PaymentAmount\":900,\"PaymentMediatorId\":1,\"CashPayment\":{\"GivenAmount\":900}}]}}";
            if (DecideCardRequest(false, cashMetaJson, out method) != Cash || method != Cash)
            {
                failures++;
            }

            var altDocJson =
                "{\"Data\":{\"InvoiceNo\":\"FIS-3\",\"AddedPayments\":" +
                "[{\"StatusId\":1,\"PaymentAmount\":900,\"PaymentMediatorId\":2}," +
                "{\"StatusId\":2,\"PaymentAmount\":900,\"PaymentMediatorId\":2}]}}";
            if (DecideCardRequest(false, altDocJson, out method) != Card || method != Card)
            {
                failures++;
            }

            var doubleCardApproved =
                "{\"Data\":{\"InvoiceNo\":\"FIS-4\",\"AddedPayments\":" +
                "[{\"StatusId\":1,\"PaymentAmount\":900,\"PaymentMediatorId\":2}," +
                "{\"StatusId\":1,\"PaymentAmount\":900,\"PaymentMediatorId\":2}," +
                "{\"StatusId\":2,\"PaymentAmount\":900,\"Mediator\":1,\"CashPayment\":{\"GivenAmount\":900}}]}}";
            if (DecideCardRequest(false, doubleCardApproved, out method) != Cash || method != Cash)
            {
                failures++;
            }

            // A row with no StatusId and only a CashPayment object is still accepted, and counts
            // as cash.
            var hasCashPayment =
                "{\"Data\":{\"AddedPayments\":" +
                "[{\"PaymentAmount\":60,\"CashPayment\":{\"GivenAmount\":60}}]}}";
            if (DecideCardRequest(false, hasCashPayment, out method) != Cash || method != Cash)
            {
                failures++;
            }

            // Cash is detected here through the Mediator key alone, with no CashPayment object.
            var cashZeroAmount =
                "{\"Data\":{\"InvoiceNo\":\"FIS-2\",\"AddedPayments\":" +
                "[{\"StatusId\":2,\"PaymentAmount\":60,\"Mediator\":1}]}}";
            if (DecideCardRequest(false, cashZeroAmount, out method) != Cash || method != Cash)
            {
                failures++;
            }

            var openJson =
                "{\"Data\":{\"AddedPayments\":" +
                "[{\"StatusId\":2,\"PaymentAmount\":60,\"PaymentMediatorId\":2}]}}";
            if (DecideCardRequest(true, openJson, out method) != Open || method.Length != 0)
            {
                failures++;
            }

            // No AddedPayments and no document number, so the outcome is Declined.
            var declinedJson = "{\"Data\":{\"SaleNumber\":\"zmKI5VsP4F\"}}";
            if (DecideCardRequest(false, declinedJson, out method) != Declined)
            {
                failures++;
            }

            // A document number in the first FinancialDocuments entry, with no payment row, gives
            // Unproven.
            var unprovenJson = "{\"Data\":{\"FinancialDocuments\":[{\"InvoiceNo\":\"L532026000000069\"}]}}";
            if (DecideCardRequest(false, unprovenJson, out method) != Unproven || method.Length != 0)
            {
                failures++;
            }

            var bothJson =
                "{\"Data\":{\"AddedPayments\":" +
                "[{\"StatusId\":2,\"PaymentAmount\":20,\"PaymentMediatorId\":2}," +
                "{\"StatusId\":2,\"PaymentAmount\":40,\"CashPayment\":{\"GivenAmount\":40}}]}}";
            if (DecideCardRequest(false, bothJson, out method) != Both)
            {
                failures++;
            }

            return failures;
        }

        /// <summary>
        /// A row is cash when it has any CashPayment value. Otherwise the first non-blank of
        /// PaymentMediatorId, Mediator and MediatorId is trimmed and must equal exactly "1"; any
        /// other value, such as "2", means card.
        /// </summary>
        private static bool IsCashRow(Dictionary<string, object> row)
        {
            if (PavoRestJson.Get(row, "CashPayment") != null)
            {
                return true;
            }

            var mediator = First(
                PavoRestJson.GetString(row, "PaymentMediatorId"),
                PavoRestJson.GetString(row, "Mediator"),
                PavoRestJson.GetString(row, "MediatorId"));
            return mediator == "1";
        }

        /// <summary>
        /// Takes PaymentAmount, or Amount only when PaymentAmount is missing or null. If that is
        /// not a positive decimal, it falls back to CashPayment.GivenAmount. PaymentAmount 0 with
        /// GivenAmount 40 gives 40, while PaymentAmount 0 with no CashPayment gives 0, and callers
        /// then skip the row.
        /// </summary>
        private static decimal PositiveAmount(Dictionary<string, object> row)
        {
            decimal amount;
            object raw = PavoRestJson.Get(row, "PaymentAmount");
            if (raw == null)
            {
                raw = PavoRestJson.Get(row, "Amount");
            }
            if (PavoRestJson.TryToDecimal(raw, out amount) && amount > 0m)
            {
                return amount;
            }

            var cashPayment = PavoRestJson.AsDictionary(PavoRestJson.Get(row, "CashPayment"));
            if (cashPayment != null &&
                PavoRestJson.TryToDecimal(PavoRestJson.Get(cashPayment, "GivenAmount"), out amount) &&
                amount > 0m)
            {
                return amount;
            }

            return 0m;
        }

        /// <summary>
        /// Checks Data (or the root) for a non-blank InvoiceNo or ReceiptNo, then looks only at the
        /// InvoiceNo of the first FinancialDocuments entry; later entries are never inspected.
        /// </summary>
        private static bool HasInvoice(string responseJson)
        {
            var root = PavoRestJson.ParseObject(responseJson ?? "");
            var data = PavoRestJson.AsDictionary(PavoRestJson.Get(root, "Data")) ?? root;
            if (!string.IsNullOrWhiteSpace(PavoRestJson.GetString(data, "InvoiceNo")))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(PavoRestJson.GetString(data, "ReceiptNo")))
            {
                return true;
            }

            var documents = PavoRestJson.AsList(PavoRestJson.Get(data, "FinancialDocuments"));
            if (documents == null || documents.Count == 0)
            {
                return false;
            }

            var first = PavoRestJson.AsDictionary(documents[0]);
            return !string.IsNullOrWhiteSpace(PavoRestJson.GetString(first, "InvoiceNo"));
        }

        /// <summary>
        /// Returns the first non-blank argument, trimmed, or an empty string when all three are
        /// blank or null.
        /// </summary>
        private static string First(string a, string b, string c)
        {
            if (!string.IsNullOrWhiteSpace(a))
            {
                return a.Trim();
            }
            if (!string.IsNullOrWhiteSpace(b))
            {
                return b.Trim();
            }
            if (!string.IsNullOrWhiteSpace(c))
            {
                return c.Trim();
            }
            return "";
        }
    }
}
