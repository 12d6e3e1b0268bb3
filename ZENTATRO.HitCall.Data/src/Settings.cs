/*
 * Keeps the user's settings as string pairs in memory and stores them per API key in the SQLite
 * settings table. Default builds a full set of 26 entries, and AddToCache writes exactly those 26
 * keys after deleting the key's old rows, so a Settings must hold every one of them before it is
 * saved. LoadFromCache only returns the stored key/value rows; filling a Settings from them is
 * left to the caller. Update and UpdateRedial both end in AddToCache, and GetOutcomeJson has
 * nothing to return.
 */
using ZENTATRO.HitCall.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data {
    public class Settings : ICacheable
    {
        /// <summary>
        /// Values are strings even for flags and numbers, e.g. "0"/"1" switches and "5" for
        /// call_request_interval; any parsing is up to the readers.
        /// </summary>
        Dictionary<string, string> _settings;

        public Settings()
        {
            _settings = new Dictionary<string, string>();
        }

        public string this[string key]
        {
            get
            {
                // A missing key throws KeyNotFoundException here; only a present key that holds
                // null is turned into string.Empty.
                var setting = _settings[key];
                return setting != null ? setting : string.Empty;
            }
            set
            {
                // Adds or overwrites, so the object initializer in Default cannot throw on a
                // repeated key.
                _settings[key] = value;
            }
        }

        public void Set(string key, string value)
        {
            _settings[key] = value;
        }

        public string Get(string key)
        {
            // Unlike the indexer, this returns a stored null as null; a missing key still throws
            // KeyNotFoundException.
            return _settings[key];
        }

        public bool UsingSetting(string setting, string expectedValue)
        {
            // Exact, case-sensitive string match: with Default values,
            // UsingSetting("show_sms_message_popup", "1") is true and
            // UsingSetting("enable_number_hiding", "1") is false. The key must be present in the
            // dictionary.
            return _settings[setting].Equals(expectedValue);
        }

        public void AddToCache(SQLiteDatabase db, string api_key)
        {
            // Clearing this key's rows first leaves one row per setting key, so repeated saves
            // replace the stored set rather than add duplicates.
            RemoveFromCache(db, api_key);

            // Each insert reads its value through the dictionary indexer, so every one of these 26
            // keys must be present or the method throws at that insert with the earlier rows
            // already written; entries outside these keys are not stored.
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "lang", _settings["lang"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "auto_open_orderhistory", _settings["auto_open_orderhistory"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "show_call_request_popup", _settings["show_call_request_popup"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "show_sms_message_popup", _settings["show_sms_message_popup"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "enable_call_waiting_service", _settings["enable_call_waiting_service"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "include_public_call_requests", _settings["include_public_call_requests"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "get_call_requests_from_all_campaigns", _settings["get_call_requests_from_all_campaigns"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "show_public_in_campaign_redial_list", _settings["show_public_in_campaign_redial_list"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "enable_number_hiding", _settings["enable_number_hiding"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "call_list_height", _settings["call_list_height"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "call_request_height", _settings["call_request_height"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "task_column_width", _settings["task_column_width"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "comment_column_width", _settings["comment_column_width"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "system_mode", _settings["system_mode"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "selected_out_device_name", _settings["selected_out_device_name"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "selected_in_device_name", _settings["selected_in_device_name"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "ringtone", _settings["ringtone"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "custom_ringtone_path", _settings["custom_ringtone_path"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "ringtone_volume", _settings["ringtone_volume"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "selected_ringtone_device_name", _settings["selected_ringtone_device_name"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "notification", _settings["notification"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "notification_volume", _settings["notification_volume"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "booking_view_type", _settings["booking_view_type"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "booking_calendar_type", _settings["booking_calendar_type"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "transport_protocol", _settings["transport_protocol"]);
            db.Query("INSERT INTO settings(api_key, key, value) VALUES(?, ?, ?)", api_key, "call_request_interval", _settings["call_request_interval"]);
        }

        public void RemoveFromCache(SQLiteDatabase db, string api_key)
        {
            // Deletes every settings row for this api_key, whatever its key.
            db.Query("DELETE FROM settings WHERE api_key = ?", api_key);
        }

        public DataTable LoadFromCache(SQLiteDatabase db, string api_key)
        {
            // Returns raw rows with key and value columns; this instance's dictionary is not
            // changed.
            return db.All("SELECT key,value FROM settings WHERE api_key = ?", api_key);
        }

        /// <summary>
        /// Same as AddToCache, which replaces the key's rows.
        /// </summary>
        public void Update(SQLiteDatabase db, string api_key, bool skip = false)
        {
            AddToCache(db, api_key);
        }

        /// <summary>
        /// Settings have no outcome, so this is Update.
        /// </summary>
        public void UpdateRedial(SQLiteDatabase db, string api_key, JObject request, bool skip = false)
        {
            Update(db, api_key, skip);
        }

        /// <summary>
        /// Settings have no outcome: always null.
        /// </summary>
        public JObject GetOutcomeJson(SQLiteDatabase db, string api_key)
        {
            return null;
        }

        public static Settings Default() {
            // Each entry goes through the indexer setter; the keys are the same 26 that AddToCache
            // writes, so a default set can be saved as is. Volumes are kept as text with a comma,
            // as in "0,5", and the custom ringtone path starts empty.
            return new Settings() {
                ["lang"] = Utils.GetSetting("Language"),
                ["auto_open_orderhistory"] = "0",
                ["show_call_request_popup"] = "1",
                ["show_sms_message_popup"] = "1",
                ["enable_call_waiting_service"] = "1",
                ["enable_number_hiding"] = "0",
                ["include_public_call_requests"] = "0",
                ["get_call_requests_from_all_campaigns"] = "0",
                ["show_public_in_campaign_redial_list"] = "1",
                ["call_list_height"] = "2",
                ["call_request_height"] = "1",
                ["task_column_width"] = "2",
                ["comment_column_width"] = "1",
                ["system_mode"] = "1",
                ["selected_out_device_name"] = "-1",
                ["selected_in_device_name"] = "-1",
                ["selected_ringtone_device_name"] = "-1",
                ["ringtone"] = "0",
                ["custom_ringtone_path"] = "",
                ["ringtone_volume"] = "0,5",
                ["notification"] = "0",
                ["notification_volume"] = "0,5",
                ["booking_view_type"] = "0",
                ["booking_calendar_type"] = "0",
                ["transport_protocol"] = "0",
                ["call_request_interval"] = "5"
            };
        }

        public Settings Clone()
        {
            // The copy gets its own dictionary, so Set on the clone leaves this instance
            // unchanged.
            var clone = new Settings();
            foreach (var setting in _settings)
            {
                // String.Clone returns the same string instance; since strings are immutable,
                // sharing them does not link the two objects.
                string k = setting.Key.Clone() as string;
                string v = setting.Value.Clone() as string;
                clone[k] = v;
            }
            return clone;
        }
    }
}
