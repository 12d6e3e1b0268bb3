/*
 * Declares a contract for sending JSON requests to a URL, with results passed to a callback
 * instead of returned.
 */
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Data;
using System.Collections.Generic;
namespace ZENTATRO.HitCall.Net.Interfaces
{
    public interface IApiClient
    {
        /// <summary>
        /// Query parameters default to null, so callers may omit them.
        /// </summary>
        void VektoriRequest(string url, string method, JObject request,API.RequestCallback callback, QueryParams parameters = null);

        /// <summary>
        /// Takes no method string; extra headers default to null.
        /// </summary>
        void Request(string url, JObject request, API.RequestCallback callback, Dictionary<string, string> headers = null);
    }
}
