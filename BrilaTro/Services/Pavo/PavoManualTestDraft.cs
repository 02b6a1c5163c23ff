/*
 * Two plain field-only classes with no behaviour: a line with name, quantity, unit price, total
 * and tax group, and a draft that groups such lines with a total, cash, card and meal amounts, an
 * error text, a send flag and three mediator strings.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace BrilaTro.Services.Pavo
{
    internal sealed class PavoManualTestLine
    {
        public string Name;
        public decimal Quantity;
        public decimal UnitPrice;
        public decimal Total;
        public string TaxGroup;
    }

    internal sealed class PavoManualTestDraft
    {
        public string Kind;
        public string Label;
        public decimal Total;
        public decimal Cash;
        public decimal Card;
        public decimal Meal;
        public string Error;
        public bool WillSend;
        public List<PavoManualTestLine> Lines;
        public string UsedCashMediator;
        public string UsedCardMediator;
        public string UsedMealMediator;
    }
}
