/*
 * Tests the data layer's caches by writing through CacheControl into a fresh database file and
 * reading back through the list types. Settings are checked to stay apart per API key. Campaigns
 * are checked for name order and for keeping the user's list choices across Remove and Add. A task
 * is checked to round-trip with its contact and notes. Call history is checked to be cut off by
 * weekdays and to take its saved state and outcome from the server id and request queue rows that
 * the test writes itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using Task = ZENTATRO.HitCall.Data.Task;

namespace ZENTATRO.HitCall.Tests
{
    /// <summary>
    /// The caches of the data layer, through CacheControl and the program's own database file.
    /// </summary>
    public class DataCacheTests
    {
        static SQLiteDatabase NewDatabase()
        {
            // Deleting the file first means each test starts without rows left by an earlier test.
            File.Delete(TestEnvironment.DataFolder + SQLiteDatabase.DATABASE_NAME);
            return new SQLiteDatabase();
        }

        [Fact]
        public void SettingsReadBackForTheirOwnApiKeyOnly()
        {
            var db = NewDatabase();
            var settings = Settings.Default();
            settings["ringtone"] = "2";
            new CacheControl(db, "key 1").Add(settings);
            // a second save replaces the rows rather than adding to them
            settings.AddToCache(db, "key 1");

            // as the login does: defaults, then every cached row over them
            var loaded = Settings.Default();
            DataTable rows = loaded.LoadFromCache(db, "key 1");
            foreach (DataRow row in rows.Rows)
                loaded.Set(row["key"].ToString(), row["value"].ToString());

            // The row count shows that the second save under key 1 did not add a second set of
            // rows.
            Assert.Equal(26, rows.Rows.Count);
            Assert.Equal("2", loaded["ringtone"]);
            // The test never sets lang, so it keeps the value taken from the Language application
            // setting.
            Assert.Equal(Utils.GetSetting("Language"), loaded["lang"]);
            // A different API key finds no rows, so cached settings never cross between keys.
            Assert.Empty(Settings.Default().LoadFromCache(db, "key 2").Rows);
        }

        [Fact]
        public void CampaignsLoadByNameAndAFreshCopyKeepsTheUsersListChoices()
        {
            var db = NewDatabase();
            var cache = new CacheControl(db, "k");
            // Beta is added before Alpha, so the Alpha, Beta order checked below comes from
            // loading, not from insertion; is_open "1" is what makes list[1].IsOpen true.
            var beta = JsonConvert.DeserializeObject<Campaign>("{\"Id\":2,\"Name\":\"Beta\",\"is_open\":\"1\"}");
            beta.TaskListColumns = new Dictionary<int, string> { { 0, "company" } };
            beta.SortedColumn = new SortColumn("company", ListSortDirection.Descending);
            beta.TasksUpdated = "2026-12-01 08:00:00";
            cache.Add(beta);
            cache.Add(JsonConvert.DeserializeObject<Campaign>("{\"Id\":1,\"Name\":\"Alpha\"}"));

            var list = (CampaignList)cache.LoadList(new CampaignList(), "k");
            Assert.Equal(new[] { "Alpha", "Beta" }, list.Select(c => c.Name));
            Assert.True(list[1].IsOpen);

            // the server's copy has none of the user's choices; Remove then Add keeps them
            var fresh = JsonConvert.DeserializeObject<Campaign>("{\"Id\":2,\"Name\":\"Beta 2\",\"is_open\":\"0\"}");
            // The fresh copy has no list columns, sort or task update time; after Remove and Add,
            // the reload still shows the ones stored for Beta.
            cache.Remove(fresh);
            cache.Add(fresh);

            var again = ((CampaignList)cache.LoadList(new CampaignList(), "k")).Single(c => c.Id == 2);
            Assert.Equal("Beta 2", again.Name);
            Assert.False(again.IsOpen);
            Assert.Equal("company", again.TaskListColumns[0]);
            Assert.Equal(ListSortDirection.Descending, again.SortedColumn.Direction);
            Assert.Equal("2026-12-01 08:00:00", again.GetTaskUpdateTime(db, "k"));
            // The same lookup with another API key gives null.
            Assert.Null(new Campaign { Id = 1 }.GetTaskUpdateTime(db, "other key"));
        }

        [Fact]
        public void ATaskWithItsContactStatusAndNotesReadsBackFromTheTaskCache()
        {
            var db = NewDatabase();
            var cache = new CacheControl(db, "k");
            // as the server sends it
            var task = JsonConvert.DeserializeObject<Task>(@"{""Id"":5,""call_list_id"":2,""campaign_id"":3,""status"":""redial"",
                ""dial_after"":""2026-12-01 10:30:00"",
                ""Contact"":{""id"":9,""company"":""Acme"",""contact_1_phone"":""040 123"",""custom_fields"":""{\""size\"":\""L\""}""},
                ""Notes"":[{""note"":""call back"",""note_added"":""2026-11-30 09:00:00"",""note_type"":2,""note_creator"":""Agent""}]}");
            cache.Add(task);
            // Task 6 belongs to campaign 4, so loading campaign 3 returns only task 5.
            cache.Add(new Task { Id = 6, CampaignId = 4 });

            var progress = new List<int>();
            var tasks = new TaskList();
            tasks.OnProgress += (sender, e) => progress.Add(e.ProgressPercent);
            var back = Assert.Single((TaskList)cache.LoadList(tasks, 3, "k"));

            // Comparing serialized JSON checks every serialized field of the task after the cache
            // round trip, not just the few asserted below.
            Assert.Equal(JsonConvert.SerializeObject(task), JsonConvert.SerializeObject(back));
            Assert.Equal(Task.TaskStatus.Redial, back.Status);
            Assert.Equal("Acme", back.ToString());
            Assert.Equal("040 123", back.Contact.Contact1Phone);
            Assert.Equal("{\"size\":\"L\"}", back.Contact.CustomFields);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), back.DialAfter);
            // note_type 2 from the server maps to RedialCallNote.
            Assert.Equal(NoteType.RedialCallNote, back.Notes[0].NoteType);
            // With one task, progress is reported once, at 100 percent.
            Assert.Equal(new[] { 100 }, progress);

            back.Contact.Company = "Acme Oy";
            cache.Update(back);
            var updated = (TaskList)cache.LoadList(new TaskList(), 3, "k");
            Assert.Equal("Acme Oy", updated[0].Contact.Company);

            updated.RemoveAllFromCache(db, "k");
            Assert.Empty((TaskList)cache.LoadList(new TaskList(), 3, "k"));
            // Removing the loaded list deletes only campaign 3's tasks, so task 6 in campaign 4 is
            // left.
            Assert.Single((TaskList)cache.LoadList(new TaskList(), 4, "k"));
        }

        static CallHistoryItem Call(Campaign campaign, string number, DateTime start)
        {
            // The start time is stored as MySQL-style text, and the history cut-off below is
            // compared with that text.
            var call = new TaskPhoneCall { PhoneNumber = number, CallStartTime = Utils.DateTimeToMySQL(start) };
            return new CallHistoryItem(0, 0, new Contact { Id = 9, Phone = number }, campaign, call);
        }

        [Fact]
        public void CallHistoryHoldsNineWeekdaysAndAQueuedCallIsUnsavedUntilItsRequestIsCopied()
        {
            var db = NewDatabase();
            var cache = new CacheControl(db, "k");
            var campaign = JsonConvert.DeserializeObject<Campaign>("{\"Id\":3,\"Name\":\"C\",\"Statuses\":[{\"Id\":7,\"Name\":\"Sale\",\"action\":\"Add_Order\",\"answered\":\"Yes\"}]}");

            var saved = Call(campaign, "0401", DateTime.Now.AddHours(-1));
            cache.Add(saved);
            // Add gives the row its database id, which the UPDATE below needs.
            Assert.True(saved.Id > 0);
            // the request queue writes the server's id once the call is saved there
            db.Query("UPDATE call_history SET saved_call_id = ? WHERE id = ?", 101, saved.Id);
            // Ten weekdays back is outside the nine weekdays the history holds, so 0402 must not
            // load.
            cache.Add(Call(campaign, "0402", Utils.AddWeekdays(DateTime.Now, -10)));
            int requestId = db.Query("INSERT INTO api_request_queue (api_key, request, requestFailed) VALUES (?, ?, ?)",
                "k", "{\"task_id\":12,\"status\":7,\"answered\":\"Yes\"}", 0);
            var queued = Call(campaign, "0403", DateTime.Now.AddMinutes(-5));
            queued.Call.RequestItemId = requestId;
            cache.Add(queued);

            // the cut-off is compared as text with the rows' invariant dates, whatever the calendar
            var culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, whose years run 543 ahead; a cut-off
            // formatted in this culture would not compare correctly with the invariant dates in
            // the rows.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            CallHistory history;
            try { history = (CallHistory)cache.LoadList(new CallHistory(new List<Campaign> { campaign }), "k"); }
            finally { CultureInfo.CurrentCulture = culture; }
            // Newest first: 0403 started five minutes ago and 0401 an hour ago.
            Assert.Equal(new[] { "0403", "0401" }, history.Select(h => h.Phonenumber));
            // 0403 has no saved_call_id yet, so it is unsaved; 0401 got 101 and counts as saved.
            Assert.False(history[0].Saved);
            Assert.True(history[1].Saved);

            queued.Call.Status = campaign.Statuses[0];
            queued.Completed = true;
            cache.Update(queued);
            var reloaded = (CallHistoryItem)new CallHistory(new List<Campaign> { campaign }).LoadOne(db, "id", queued.Id.ToString());
            // The outcome is read back from the queued request's JSON text, and TaskId 12 also
            // comes from that request.
            Assert.Equal("{\"task_id\":12,\"status\":7,\"answered\":\"Yes\"}", cache.GetOutcomeJson(reloaded).ToString(Formatting.None));
            Assert.Equal(12, reloaded.TaskId);
            Assert.True(reloaded.Completed);
            Assert.Equal("Sale", reloaded.OutcomeStr);
            // Completing and updating the call does not mark it saved; only the server id does.
            Assert.False(reloaded.Saved);
        }
    }
}
