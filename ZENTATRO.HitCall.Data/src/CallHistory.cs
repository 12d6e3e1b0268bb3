/*
 * Loads call history rows from SQLite into an observable collection of history items. ItemFromRow
 * builds each item by deserializing the contact and notes JSON and by resolving the campaign and
 * outcome status against the Campaigns list given to the constructor. LoadAll reads the rows for
 * one api key that start on or after a cutoff fixed at construction. It marks an item unsaved when
 * an api_request_queue row with requestFailed 0 refers to it, or when it repeats the previous
 * row's saved call id. DisableOldHistoryItems then marks older items in each contact and campaign
 * group as unsaved. LoadOne and LoadNewest return single items.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Database;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class CallHistory : ObservableCollection<CallHistoryItem>, ICacheCollection
    {
        // 9 weekdays since 24/7 contacts
        private string previousDayStr;

        public List<Campaign> Campaigns { get; set; }
        public CallHistory(List<Campaign> campaigns)
        {
            // The cutoff is computed once, as midnight of the date that Utils.AddWeekdays returns
            // for -9 from now, in invariant yyyy-MM-dd format. A long-lived instance therefore
            // keeps the same cutoff.
            previousDayStr = Utils.AddWeekdays(DateTime.Now, -9).ToString("yyyy-MM-dd 00:00:00", System.Globalization.CultureInfo.InvariantCulture);
            this.Campaigns = campaigns;
        }
        public ICacheCollection LoadAll(SQLiteDatabase db, params object[] parameters)
        {
            int lastSavedCallId = -1;
            // The first parameter is taken as the api key, so calling with no parameters throws an
            // index exception.
            var apiKey = parameters[0];
            DataTable data = db.All("SELECT * FROM call_history WHERE api_key = ? and datetime_start >= ? ORDER BY datetime_start DESC", apiKey, previousDayStr);
            // The queue is read once before the loop, so every history item is checked against the
            // same snapshot.
            var requestQueueData = db.All("SELECT * FROM api_request_queue WHERE requestFailed = ?", 0);
            foreach (DataRow item in data.Rows) // Add items to observablecollection
            {
                try
                {
                    CallHistoryItem historyItem = ItemFromRow(item);
                    if (historyItem != null)
                    {
                        foreach(var requestItem in requestQueueData.Rows)
                        {
                            // Ids are compared as strings. Any match marks the item unsaved, and
                            // further matches only set the same flag again.
                            if (((DataRow)requestItem)["id"].ToString().Equals(historyItem.Call.RequestItemId.ToString()))
                            {
                                historyItem.Saved = false;
                            }
                        }
                        // Rows come newest first, so only adjacent repeats are caught. For
                        // example, two consecutive rows with saved call id 15 leave the second one
                        // unsaved. Two consecutive rows whose saved_call_id failed to parse both
                        // read 0 and match in the same way.
                        if (historyItem.Call.SavedCallId == lastSavedCallId){
                            historyItem.Saved = false;
                        }
                        lastSavedCallId = historyItem.Call.SavedCallId;
                        this.Add(historyItem);
                    }
                }
                catch (Exception ex)
                {
                    // A row that throws here is logged and skipped, so the remaining rows still
                    // load.
                    Log.Instance.WriteLog("Failed to create callHistoryItem");
                    Log.Instance.logException(ex);
                }
            }
            // Runs after every row has been added, because it groups over the whole collection.
            DisableOldHistoryItems();
            return this;
        }

        private void DisableOldHistoryItems(int skipAmount = 10)
        {
            try
            {
                // Groups by contact id and campaign id, using 0 for the contact id when there is
                // no contact. GroupBy keeps the collection's newest-first order inside each group.
                foreach (var group in this.GroupBy(h => new Tuple<int, int>(h.Contact != null ? h.Contact.Id : 0, h.CampaignId)).Select(g => new { Key = g.Key, History = g.ToList() }))
                {
                    int skipCount = 0;
                    int lastSavedCallId = -1;
                    foreach (var h in group.History)
                    {
                               if (h.Call.SavedCallId == lastSavedCallId)
                               {
                                   // The decrement cancels the increment below, so an adjacent
                                   // duplicate does not use up the allowance of kept entries.
                                   skipCount--;
                                   h.Saved = false;
                               }
                               else if (skipCount >= skipAmount)
                               {
                                   // Once skipAmount distinct calls have been counted in a group,
                                   // each later one is marked unsaved. With the default of 10,
                                   // skipCount reaches 10 after the tenth distinct call, so the
                                   // eleventh distinct call onward is marked.
                                   h.Saved = false;
                               }
                        lastSavedCallId = h.Call.SavedCallId;
                        skipCount++;
                    }
                }
            }
            catch (Exception){
                // Any exception ends the whole pass, and items marked before it keep their flag.
                Log.Instance.WriteLog("Failed to disable old history items");
            }
        }
        public ICacheable LoadOne(SQLiteDatabase db, string key, string value)
        {
            // The key is rejected when it is null or not a plain identifier, because it is
            // concatenated into the SQL text while the value is passed as a parameter.
            if (key == null || !Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_]*$")) { return null; }
            // For saved_call_id the matches are ordered by id descending, so several rows that
            // share a saved call id come newest first.
            string queryString = key.Equals("saved_call_id") ? "SELECT * FROM call_history WHERE " + key + " = ? ORDER BY id DESC" : "SELECT * FROM call_history WHERE " + key + " = ?";
            DataRow foundRow = db.Row(queryString, value);

            CallHistoryItem newItem = null;
            if (foundRow != null)
            {
                newItem = ItemFromRow(foundRow);
                // Applies the same requestFailed 0 queue test as LoadAll, but looks up just this
                // item's request id.
                if (newItem != null && db.Row("SELECT * FROM api_request_queue WHERE id = ? and requestFailed = ?", newItem.Call.RequestItemId, 0) != null)
                {
                    newItem.Saved = false;
                }
            }
            return newItem;
        }
        public ICacheable LoadNewest(SQLiteDatabase db)
        {
            // Picks the row with the highest id, which need not be the one with the latest
            // datetime_start. Unlike LoadOne, it does not check the request queue.
            string queryString = "SELECT * FROM call_history ORDER BY id DESC LIMIT 1";
            DataRow foundRow = db.Row(queryString, string.Empty);

            CallHistoryItem newItem = null;
            if (foundRow != null)
            {
                newItem = ItemFromRow(foundRow);
            }
            return newItem;
        }
        private CallHistoryItem ItemFromRow(DataRow row)
        {
            try
            {
                // The contact and the notes are stored as JSON text in their columns.
                Contact contact = JsonConvert.DeserializeObject<Contact>(row["contact"].ToString());
                List<Note> notes = JsonConvert.DeserializeObject<List<Note>>(row["notes"].ToString());

                string startTime, endTime, number;
                startTime = row["datetime_start"].ToString();
                endTime = row["datetime_end"].ToString();
                number = row["number"].ToString();

                int id, requestQueueItemId, outcome, savedCallId, vektoriCallId, taskId;
                bool incoming, answered, completed;

                // Each TryParse leaves its variable at 0, or false for the booleans, when the
                // column is empty or malformed. A bad value therefore does not abort the row.
                int.TryParse(row["id"].ToString(), out id);
                int.TryParse(row["request_queue_item_id"].ToString(), out requestQueueItemId);
                int.TryParse(row["outcome"].ToString(), out outcome);
                int.TryParse(row["saved_call_id"].ToString(), out savedCallId);
                int.TryParse(row["vektori_call_id"].ToString(), out vektoriCallId);
                int.TryParse(row["task_id"].ToString(), out taskId);

                bool.TryParse(row["incoming"].ToString(), out incoming);
                bool.TryParse(row["answered"].ToString(), out answered);
                bool.TryParse(row["completed"].ToString(), out completed);

                TaskPhoneCall call = new TaskPhoneCall();
                call.RequestItemId = requestQueueItemId;
                call.PhoneNumber = number;
                call.IsIncoming = incoming;
                call.Answered = answered;
                call.CallStartTime = startTime;
                call.CallEndTime = endTime;
                call.SavedCallId = savedCallId;
                call.VektoriCallId = vektoriCallId;

                int campaignId = 0;
                // The campaign column holds either a plain id such as "12" or a JSON campaign
                // object. In the second case the text is deserialized to Campaign and its Id is
                // used.
                if (!int.TryParse(row["campaign"].ToString(), out campaignId))
                {
                    Campaign campaignSnippet = JsonConvert.DeserializeObject<Campaign>(row["campaign"].ToString());
                    campaignId = campaignSnippet.Id;
                }

                // campaignItem stays null when the id is not in Campaigns, and the item is still
                // built with a null campaign.
                Campaign campaignItem = this.Campaigns.FirstOrDefault(x => x.Id == campaignId);

                // An outcome of 0 leaves Status unset. Otherwise the status is looked up among
                // that campaign's statuses and can still come back null.
                if (outcome > 0 && campaignItem != null && campaignItem.Statuses != null)
                {
                    call.Status = campaignItem.Statuses.FirstOrDefault(s => s.Id == outcome);
                }

                CallHistoryItem result = new CallHistoryItem(id, 0, contact, campaignItem, call, notes);
                result.Completed = completed;
                result.TaskId = taskId;
                return result;
            }
            catch (Exception e)
            {
                // Any failure, such as a missing column or bad JSON, is logged and yields null.
                // LoadAll skips that item and LoadOne passes the null on.
                Log.Instance.WriteLog("Failed to create history item");
                Log.Instance.logException(e);
                return null;
            }
        }
    }
}
