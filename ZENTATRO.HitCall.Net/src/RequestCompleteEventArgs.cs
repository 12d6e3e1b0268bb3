using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Net
{
    /// <summary>
    /// A finished request: Url is the relative url it was sent to, RequestId the one its
    /// RequestSent carried, and Response the reply, or {"exception": message} when none came.
    /// </summary>
    public class RequestCompleteEventArgs
    {
        public string Url;
        public string RequestId;
        public JObject Request;
        public JObject Response;
    }

    public delegate void RequestSentEventHandler(object sender, RequestSentEventArgs e);

    public delegate void RequestCompleteEventHandler(object sender, RequestCompleteEventArgs e);
}
