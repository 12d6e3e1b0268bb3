/*
 * Holds a named call list and its contacts; the JSON key service_id maps to ServiceId.
 */
namespace ZENTATRO.HitCall.Data
{    
    using Newtonsoft.Json;

    public class CallList
    {
        public int Id;
        public string Name;
        [JsonProperty("service_id")]
        public int? ServiceId;
        public Contact[] Contacts;
    }
}
