/*
 * Product record read from JSON, with nullable net and VAT prices, so a missing price stays null.
 * Tax has no JsonProperty name; only TaxId is bound to an explicit key, tax_id.
 */
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class VektoriProduct
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("product_code")]
        public string ProductCode { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public double? Price { get; set; }

        [JsonProperty("price_vat")]
        public double? PriceVat { get; set; }

        [JsonProperty("tax_id")]
        public int TaxId { get; set; }

        public VektoriTax Tax { get; set; }
    }
}
