/*
 * Fills an observable list of campaigns from the cached campaigns table, rebuilding each one from
 * its json column. It also looks up single campaigns by a column or by insertion order.
 */
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using ZENTATRO.HitCall.Database;
using System.Data;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace ZENTATRO.HitCall.Data
{
    public partial class CampaignList : ObservableCollection<Campaign>, ICacheCollection
    {
        public CampaignList()
        {
        }

        /// <summary>
        /// parameters bind to the single ? and must start with the API key. Rows are sorted by
        /// name, then appended to whatever the list already holds.
        /// </summary>
        public ICacheCollection LoadAll(SQLiteDatabase db, params object[] parameters)
        {
            DataTable t = db.All("SELECT * FROM campaigns WHERE api_key = ?", parameters);

            List<Campaign> items = new List<Campaign>();
            foreach (DataRow row in t.Rows)
            {
                Campaign c = JsonConvert.DeserializeObject<Campaign>(row["json"].ToString());
                items.Add(c);
            }

            items = items.OrderBy(x => x.Name).ToList();
            foreach (Campaign c in items)
            {
                Add(c);
            }
            items.Clear();

            return this;
        }

        /// <summary>
        /// The first cached campaign whose column key has the value; the key must be a plain column
        /// name, or null comes back.
        /// </summary>
        public ICacheable LoadOne(SQLiteDatabase db, string key, string value)
        {
            // The key is pasted into the SQL text while value goes as a parameter, so only
            // identifiers pass: "id" does, "id = 1" returns null. No api_key filter applies.
            if (key == null || !Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_]*$")) { return null; }
            DataRow row = db.Row("SELECT * FROM campaigns WHERE " + key + " = ?", value);
            return row == null ? null : JsonConvert.DeserializeObject<Campaign>(row["json"].ToString());
        }

        /// <summary>
        /// The campaign cached last.
        /// </summary>
        public ICacheable LoadNewest(SQLiteDatabase db)
        {
            // Highest rowid across all API keys; since Update deletes and reinserts, a
            // just-updated campaign counts as newest.
            DataRow row = db.Row("SELECT * FROM campaigns ORDER BY rowid DESC LIMIT 1");
            return row == null ? null : JsonConvert.DeserializeObject<Campaign>(row["json"].ToString());
        }
    }
}
