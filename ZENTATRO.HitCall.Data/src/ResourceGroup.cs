/*
 * Maps a resource group's JSON id and name onto two auto-properties for Newtonsoft
 * deserialization.
 */
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class ResourceGroup
    {
        [JsonProperty("id")]
        public int Id
        {
            get;
            set;
        }

        [JsonProperty("name")]
        public string Name
        {
            get;
            set;
        }
    }
}
