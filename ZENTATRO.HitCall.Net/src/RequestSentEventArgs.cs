/*
 * Holds a request's url, its id as text, and its JSON body.
 */
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Net
{
    public class RequestSentEventArgs
    {
        public string Url;
        public string RequestId;
        public JObject Request;
    }
}
