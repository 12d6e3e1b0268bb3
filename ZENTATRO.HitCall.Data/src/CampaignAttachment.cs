/*
 * Maps one campaign attachment's JSON id and name onto properties.
 */
namespace ZENTATRO.HitCall.Data
{
    using Newtonsoft.Json;

    public class CampaignAttachment
    {
        [JsonProperty("attachment_id")]
        public int Id { get; set; }
        [JsonProperty("attachment_name")]
        public string Name { get; set; }

    }
}
