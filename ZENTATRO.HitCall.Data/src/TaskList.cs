using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ZENTATRO.HitCall.Database;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// The cached tasks of one campaign, read from the tasks table.
    /// </summary>
    public class TaskList : ObservableCollection<Task>, ICacheCollection
    {
        /// <summary>
        /// Raised after each task read by LoadAll.
        /// </summary>
        public event ProgressEventHandler OnProgress;

        /// <summary>
        /// parameters are the campaign id and the api key. Rows are appended to what the list
        /// already holds.
        /// </summary>
        public ICacheCollection LoadAll(SQLiteDatabase db, params object[] parameters)
        {
            DataTable t = db.All("SELECT * FROM tasks WHERE campaign_id = ? AND api_key = ?", parameters);
            int read = 0;
            foreach (DataRow row in t.Rows)
            {
                Add(JsonConvert.DeserializeObject<Task>(row["json"].ToString()));
                read++;
                if (OnProgress != null)
                {
                    OnProgress(this, new ProgressEventArgs() { ProgressPercent = read * 100 / t.Rows.Count, ProgressText = LoadingBarText.lng_loadingcontacts });
                }
            }
            return this;
        }

        /// <summary>
        /// The first task whose column key has the value; the key must be a plain column name.
        /// </summary>
        public ICacheable LoadOne(SQLiteDatabase db, string key, string value)
        {
            if (key == null || !Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_]*$")) { return null; }
            DataRow row = db.Row("SELECT * FROM tasks WHERE " + key + " = ?", value);
            return row == null ? null : JsonConvert.DeserializeObject<Task>(row["json"].ToString());
        }

        public ICacheable LoadNewest(SQLiteDatabase db)
        {
            DataRow row = db.Row("SELECT * FROM tasks ORDER BY rowid DESC LIMIT 1");
            return row == null ? null : JsonConvert.DeserializeObject<Task>(row["json"].ToString());
        }

        /// <summary>
        /// Deletes the cached rows of the tasks this list holds, in one transaction.
        /// </summary>
        public void RemoveAllFromCache(SQLiteDatabase db, string api_key)
        {
            db.QueryOpenTransaction(this.Select(task => new OpenQueryParam("DELETE FROM tasks WHERE task_id = ? AND api_key = ?", task.Id, api_key)).ToList());
        }
    }
}
