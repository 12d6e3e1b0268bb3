/*
 * Gates cache operations behind one switch and supplies the shared SQLite database and API key, so
 * callers pass only the object or collection. While EnableCache is true, writes, removals, outcome
 * reads and list loads are handed to the item's or collection's own methods. While it is false
 * they do nothing, return null, or return the collection unchanged. LoadOne and LoadNewest read
 * the database whatever the switch says, and they pass no API key.
 */
using System;
using ZENTATRO.HitCall.Database;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data
{
    public class CacheControl
    {
        private SQLiteDatabase database;
        private string api_key;
        private Boolean enableCache;

        public CacheControl(SQLiteDatabase db, string api_key)
        {
            this.database = db;
            this.api_key = api_key;
            // Caching starts on. Turning it off later only stops further calls, because the setter
            // just flips this field and leaves rows already written in place.
            this.enableCache = true;
        }

        public Boolean EnableCache { get { return enableCache; } set { this.enableCache = value; } }

        public void ClearCache()
        {
        }

        public void Add(ICacheable cacheable)
        {
            if (this.enableCache)
            {
                cacheable.AddToCache(this.database, this.api_key);
            }
        }

        public void Remove(ICacheable cacheable)
        {
            if (this.enableCache)
            {
                cacheable.RemoveFromCache(this.database, this.api_key);
            }
        }
        
        public JObject GetOutcomeJson(ICacheable cacheable)
        {
            if (this.enableCache)
            {
                return cacheable.GetOutcomeJson(this.database, this.api_key);
            }
            return null;
        }

        public void UpdateRedial(ICacheable cacheable, JObject request, Boolean skip = false)
        {
            if (this.enableCache)
            {
                cacheable.UpdateRedial(this.database, this.api_key, request, skip);
            }
        }


        public void Update(ICacheable cacheable, Boolean skip = false)
        {
            if (this.enableCache)
            {
                cacheable.Update(this.database, this.api_key, skip);
            }
        }

        /// <summary>
        /// parameters go unchanged to the collection's LoadAll; the API key held here is not added,
        /// so the caller must supply it among them.
        /// </summary>
        public ICacheCollection LoadList(ICacheCollection collection, params object[] parameters)
        {
            if (this.enableCache)
            {
                return collection.LoadAll(this.database, parameters);
            }
            return collection;
        }

        public ICacheable LoadOne(ICacheCollection collection, string key, string value)
        {
            return collection.LoadOne(this.database, key, value);
        }

        public ICacheable LoadNewest(ICacheCollection collection)
        {
            return collection.LoadNewest(this.database);
        }
    }
}
