/*
 * Maps one cloud customer account (cari) record to and from JSON with Newtonsoft.Json, holding its
 * identity, contact and tax fields, an active flag and the debt, credit and balance totals.
 */
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    /// <summary>
    /// Opt-in serialization means only members marked with JsonProperty are read or written, each
    /// under the exact camelCase key given.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class CloudCariDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("cariKodu")]
        public string CariKodu { get; set; }

        [JsonProperty("cariAdi")]
        public string CariAdi { get; set; }

        [JsonProperty("cariTipi")]
        public string CariTipi { get; set; }

        [JsonProperty("customerGroupId")]
        public string CustomerGroupId { get; set; }

        [JsonProperty("telefon")]
        public string Telefon { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("vergiDairesi")]
        public string VergiDairesi { get; set; }

        [JsonProperty("vergiNo")]
        public string VergiNo { get; set; }

        [JsonProperty("tckn")]
        public string Tckn { get; set; }

        [JsonProperty("adres")]
        public string Adres { get; set; }

        /// <summary>
        /// A missing "durum" key leaves this false.
        /// </summary>
        [JsonProperty("durum")]
        public bool Durum { get; set; }

        [JsonProperty("toplamBorc")]
        public decimal ToplamBorc { get; set; }

        [JsonProperty("toplamAlacak")]
        public decimal ToplamAlacak { get; set; }

        /// <summary>
        /// Kept as decimal so the money amounts from the JSON are not held as floating point.
        /// </summary>
        [JsonProperty("bakiye")]
        public decimal Bakiye { get; set; }
    }
}
