using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.Net
{
    /// <summary>
    /// The requests to the external CRM that a user's Domain names, and the HitCall requests for
    /// contacts, notes, SMS, messages, activity, logs, bookings, guides and attachments.
    /// </summary>
    public partial class API
    {
        /// <summary>The external CRM's base address, set by GetToken from the user's Domain.</summary>
        private string _vektoriUrl;

        #region External CRM

        /// <summary>
        /// Sends method to the external CRM's url with the access token as bearer and the query
        /// parameters appended. The callback gets the parsed reply ({"data": [...]}), or null
        /// when none came or the CRM reported an exception.
        /// </summary>
        public async void VektoriRequest(string url, string method, JObject request, RequestCallback callback, QueryParams parameters = null)
        {
            string requestId = Guid.NewGuid().ToString();
            RequestSent?.Invoke(this, new RequestSentEventArgs { Url = url, RequestId = requestId, Request = request });
            JObject response;
            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), _vektoriUrl + url + Query(url, parameters)))
                {
                    if (method != "GET" && request != null)
                    {
                        message.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    }
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                    response = await Receive(message);
                }
            }
            catch (Exception e)
            {
                response = new JObject { { "exception", e.Message } };
            }
            RequestComplete?.Invoke(this, new RequestCompleteEventArgs { Url = url, RequestId = requestId, Request = request, Response = response });
            callback?.Invoke(response["exception"] == null ? response : null);
        }

        /// <summary>The parameters as a query string, joined to a url that may already have one.</summary>
        private static string Query(string url, QueryParams parameters)
        {
            if (parameters == null)
            {
                return string.Empty;
            }
            NameValueCollection values = parameters.GetQueryParams();
            string query = string.Join("&", values.AllKeys.Select(key => key + "=" + values[key]));
            return query.Length == 0 ? string.Empty : (url.Contains("?") ? "&" : "?") + query;
        }

        #endregion
    }
}
