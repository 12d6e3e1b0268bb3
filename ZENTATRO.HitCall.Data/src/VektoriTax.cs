/*
 * A tax entry bound to the JSON keys id, tax_name and rate; Rate stays null when no rate is given.
 */
using Newtonsoft.Json;
namespace ZENTATRO.HitCall.Data
{
    public class VektoriTax
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("tax_name")]
        public string Name { get; set; }
        [JsonProperty("rate")]
        public double? Rate { get; set; }
    }
}
