/*
 * Holds the counts from a product VAT alignment pass and the local ids of the products it changed.
 */
using System.Collections.Generic;
using Dapper;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public sealed class ProductVatAlignResult
    {
        public int Checked { get; set; }
        public int Changed { get; set; }
        public int Unchanged { get; set; }
        public List<long> ChangedLocalIds { get; set; } = new List<long>();
    }
}
