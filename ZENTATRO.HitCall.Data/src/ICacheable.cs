/*
 * Declares contracts for objects kept in the local SQLite cache and for collections that load
 * them. Each item method takes the database and an api_key. A collection loads all items, one item
 * matched by a key and value, or the newest item.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Database;
using System.Data;
namespace ZENTATRO.HitCall.Data
{
    public interface ICacheable
    {
        void AddToCache(SQLiteDatabase db, string api_key);
        void RemoveFromCache(SQLiteDatabase db, string api_key);
        void Update(SQLiteDatabase db, string api_key, bool skip = false);
        void UpdateRedial(SQLiteDatabase db, string api_key, JObject request, bool skip = false);
        JObject GetOutcomeJson(SQLiteDatabase db, string api_key);
        DataTable LoadFromCache(SQLiteDatabase db, string api_key);
    }
    public interface ICacheCollection
    {
        ICacheCollection LoadAll(SQLiteDatabase db, params object[] parameters);
        ICacheable LoadOne(SQLiteDatabase db, string key, string value);
        ICacheable LoadNewest(SQLiteDatabase db);
    }
}
