/*
 * Holds a VoIP account's user, password, SIP address and echo test number, each bound to the JSON
 * key named in its attribute.
 */
using Newtonsoft.Json;
namespace ZENTATRO.HitCall.Data
{
    public class VoIPUser
    {
        [JsonProperty("User")]
        public string User;
        [JsonProperty("password")]
        public string Password;
        [JsonProperty("sip_address")]
        public string SipAddress;
        [JsonProperty("echo_test_number")]
        public string EchoTestNumber { get; set; }
    }
}
