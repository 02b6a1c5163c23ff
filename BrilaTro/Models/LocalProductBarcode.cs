/*
 * Holds alternative barcodes for a product in two shapes: a local row keyed by product id, and a
 * sync DTO. The DTO declares its lower-case wire names for both Json.NET and DataContract
 * serializers. Multiplier defaults to 1 in both shapes. The DTO also defaults Unit to "Adet" and
 * IsActive to true, so a Json.NET payload that omits these fields keeps those values.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace BrilaTro.Models
{
    /// <summary>Alternatif barkod — kaydı eklenen ürünün satış birimine göre çarpanıyla okutulur.</summary>
    public sealed class LocalProductAlternativeBarcode
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string CloudProductId { get; set; }
        public string Barcode { get; set; }
        public decimal Multiplier { get; set; } = 1m;
        public string Unit { get; set; }
        /// <summary>
        /// An int here with 1 as the default, unlike the bool on the DTO.
        /// </summary>
        public int IsActive { get; set; } = 1;
        public string UpdatedAt { get; set; }
    }

    [DataContract]
    public sealed class PosSyncAlternativeBarcodeDto
    {
        [JsonProperty("barcode")]
        [DataMember(Name = "barcode")]
        public string Barcode { get; set; } = string.Empty;

        /// <summary>Birim adı (Adet / Koli / Kasa / Palet).</summary>
        [JsonProperty("unit")]
        [DataMember(Name = "unit")]
        public string Unit { get; set; } = "Adet";

        [JsonProperty("multiplier")]
        [DataMember(Name = "multiplier")]
        public decimal Multiplier { get; set; } = 1m;

        [JsonProperty("isActive")]
        [DataMember(Name = "isActive")]
        public bool IsActive { get; set; } = true;
    }
}
