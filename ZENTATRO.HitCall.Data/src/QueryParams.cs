/*
 * Collects query string parameters in a NameValueCollection and can escape values first. Date
 * values are passed through Utils.SqlToIso8601String before they are added.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;

namespace ZENTATRO.HitCall.Data
{
    public class QueryParams
    {
        private NameValueCollection _parameters;

        public QueryParams()
        {
            _parameters = new NameValueCollection();
        }

        public void Include(String values)
        {
            this.Add("include", values, false);
        }

        public void Add(String key, String value, Boolean escape = false)
        {
            value = (escape) ? Uri.EscapeDataString(value) : value;
            // A key containing time_end gets a leading comma, so the value X becomes ",X". This
            // happens after escaping, so the comma itself is never escaped.
            if (key.Contains("time_end")) { value = ("," +value); }
            // NameValueCollection.Add appends, so adding the same key twice keeps both values
            // under that key.
            _parameters.Add(key, value);
        }

        public void AddDate(String key, String value)
        {
            value = Utils.SqlToIso8601String(value);
            this.Add(key, value, true);
        }

        public NameValueCollection GetQueryParams()
        {
            return _parameters;
        }
    }
}
