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
using ZENTATRO.HitCall.Database;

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
            JObject response = await Exchange(url, request, () =>
            {
                NameValueCollection values = parameters == null ? new NameValueCollection() : parameters.GetQueryParams();
                string query = string.Join("&", values.AllKeys.Select(key => key + "=" + values[key]));
                HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), _vektoriUrl + url + (query.Length == 0 ? "" : (url.Contains("?") ? "&" : "?") + query));
                if (method != "GET" && request != null)
                {
                    message.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                return message;
            });
            callback?.Invoke(response["exception"] == null ? response : null);
        }

        #endregion

        /// <summary>
        /// Signs in to the external CRM at domain (a full url, or a host name reached over https);
        /// calls back with the access token, or null when there is none.
        /// </summary>
        public async void GetToken(string domain, string email, string password, string clientVersion, Action<string> callback)
        {
            _vektoriUrl = (domain.Contains("://") ? domain : "https://" + domain).TrimEnd('/') + "/";
            JObject response = await Post("api/v1/auth/token", new JObject { { "email", email }, { "password", password }, { "client_version", clientVersion } },
                null, _vektoriUrl + "api/v1/auth/token");
            AccessToken = response["exception"] == null ? (string)response["access_token"] : null;
            callback(AccessToken);
        }

        /// <summary>Writes the contact, its contact persons and sales of an updated task to the CRM.</summary>
        public void UpdateVektoriCall(JObject call)
        {
            VektoriRequest("api/v1/crm/calls", "POST", call, null);
        }

        public void AddNoteForVektoriClient(int externalClientId, string note)
        {
            VektoriRequest("api/v1/crm/notes", "POST", new JObject { { "contact_id", externalClientId }, { "note", note } }, null);
        }

        #region Contacts, notes and SMS

        public delegate void GetContactSearchCallback(List<Contact> removed, List<Contact> updated, List<Contact> unchanged);
        public delegate void QueryContactAndCampaignCallback(Contact contact, Campaign campaign, List<Note> notes, Task task);

        private List<Contact> ToContacts(JToken contacts)
        {
            List<Contact> list = new List<Contact>();
            int count = contacts == null ? 0 : contacts.Count();
            foreach (JToken contact in contacts ?? new JArray())
            {
                list.Add(JsonConvert.DeserializeObject<Contact>(contact.ToString()));
                OnProgress?.Invoke(this, new ProgressEventArgs { ProgressPercent = list.Count * 100 / count, ProgressText = LoadingBarText.lng_fetchingcontactsfromserver });
            }
            return list;
        }

        /// <summary>
        /// The contacts with the phone number, split into removed, updated and unchanged since
        /// lastUpdated; all null when there was no answer.
        /// </summary>
        public async void SearchContacts(string lastUpdated, string nowMySql, GetContactSearchCallback callback, string phoneNumber)
        {
            JObject response = await Post("search_contacts/", WithKey(new JObject { { "last_updated", lastUpdated }, { "now", nowMySql }, { "phone", phoneNumber } }));
            if (ErrorOf(response) != null)
            {
                callback(null, null, null);
                return;
            }
            callback(ToContacts(response["removed"]), ToContacts(response["updated"]), ToContacts(response["unchanged"]));
        }

        /// <summary>
        /// The contact with the phone number (Id 0 when the server knows none), its campaign,
        /// notes and task (null when it has none); all null when there was no answer.
        /// </summary>
        public async void QueryContactAndCampaign(string phone, int campaignId, QueryContactAndCampaignCallback callback)
        {
            JObject response = await Post("query_contact/", WithKey(new JObject { { "phone", phone }, { "campaign_id", campaignId } }));
            if (ErrorOf(response) != null)
            {
                callback(null, null, null, null);
                return;
            }
            callback(response["contact"].ToObject<Contact>(),
                response["campaign"].Type == JTokenType.Null ? null : JsonConvert.DeserializeObject<Campaign>(response["campaign"].ToString()),
                JsonConvert.DeserializeObject<List<Note>>(response["notes"].ToString()),
                response["task"].Type == JTokenType.Null ? null : JsonConvert.DeserializeObject<Task>(response["task"].ToString()));
        }

        public async void AddNoteForContact(int contactId, string note, DateTime date, int campaignId)
        {
            await Post("add_note/", WithKey(new JObject
            {
                { "contact_id", contactId }, { "campaign_id", campaignId }, { "note", note }, { "note_added", Utils.DateTimeToMySQL(date) }
            }));
        }

        public async void AddSmsNoteForContact(SmsMessageContent sms, DateTime date)
        {
            await Post("add_sms_note/", WithKey(new JObject
            {
                { "phone", sms.Phone }, { "message", sms.Message }, { "contact_id", sms.ContactId }, { "campaign_id", sms.CampaignId }, { "date", Utils.DateTimeToMySQL(date) }
            }));
        }

        /// <summary>Sends an SMS through the server's gateway; the error text is the server's message, or the transport's.</summary>
        public async void SendSms(SmsMessageContent sms, Action<bool, string> callback)
        {
            JObject response = await Post("send_sms/", WithKey(new JObject
            {
                { "phone", sms.Phone }, { "message", sms.Message }, { "contact_id", sms.ContactId }, { "campaign_id", sms.CampaignId }
            }));
            object error = ErrorOf(response);
            callback(error == null, error is Exception ? ((Exception)error).Message : (string)error);
        }

        #endregion

        #region Messages

        private static List<Message> ToMessages(JObject response)
        {
            return ErrorOf(response) == null ? response["messages"].ToObject<List<Message>>() : null;
        }

        public async void GetChatUsers(Action<List<UserMessage>> callback)
        {
            JObject response = await Post("get_chat_users/", WithKey(new JObject()));
            callback(ErrorOf(response) == null ? JsonConvert.DeserializeObject<List<UserMessage>>(response["users"].ToString()) : null);
        }

        /// <summary>Whether unread messages wait, and how many.</summary>
        public async void HasNewMessages(Action<bool, int> callback)
        {
            JObject response = await Post("get_unread_message_count/", WithKey(new JObject()));
            int count = ErrorOf(response) == null ? (int)response["count"] : 0;
            callback(count > 0, count);
        }

        /// <summary>The messages from the user not read yet; the server marks them read.</summary>
        public async void GetUnreadMessages(User from, Action<List<Message>> callback)
        {
            callback(ToMessages(await Post("get_unread_messages/", WithKey(new JObject { { "user_id", from.Id } }))));
        }

        /// <summary>The conversation with the user, oldest first; the server marks it read.</summary>
        public async void GetMessages(User with, Action<List<Message>> callback)
        {
            callback(ToMessages(await Post("get_messages/", WithKey(new JObject { { "user_id", with.Id } }))));
        }

        /// <summary>Sends the message; calls back with the messages from its receiver not read yet, or null when it was not delivered.</summary>
        public async void SendMessage(Message message, Action<List<Message>> callback)
        {
            callback(ToMessages(await Post("send_message/", WithKey(new JObject { { "to", message.To }, { "body", message.Body } }))));
        }

        #endregion

        #region Activity, logs, bookings, guides and attachments

        public delegate void SendApplicationLogCallback(bool success);

        /// <summary>Time-track queue rows of activities started this session, by state.</summary>
        private readonly Dictionary<ActivityStates, KeyValuePair<Activity, int>> _startedActivities = new Dictionary<ActivityStates, KeyValuePair<Activity, int>>();

        /// <summary>
        /// Queues an activity on the time-track queue: a start as insert_user_activity/, its end
        /// (an activity of the same state and start time) as update_user_activity/, sent with the
        /// id the start was given.
        /// </summary>
        public void SendApplicationActivity(Activity activity)
        {
            JObject request = WithKey(new JObject
            {
                { "state", activity.State.ToString() }, { "start_time", Utils.DateTimeToMySQL(activity.StartTime) },
                { "end_time", Utils.DateTimeToMySQL(activity.EndTime) }, { "duration", activity.Duration },
                { "worktime_status", activity.Status == null ? null : JObject.FromObject(activity.Status) }
            });
            KeyValuePair<Activity, int> started;
            if (_startedActivities.TryGetValue(activity.State, out started) && started.Key != activity && started.Key.StartTime == activity.StartTime)
            {
                _startedActivities.Remove(activity.State);
                TimetrackRequestQueue.Insert("update_user_activity/", request.ToString(Formatting.None), false, false, started.Value, null, null);
                return;
            }
            _startedActivities[activity.State] = new KeyValuePair<Activity, int>(activity,
                TimetrackRequestQueue.Insert("insert_user_activity/", request.ToString(Formatting.None), false, false, null, null, null));
        }

        /// <summary>
        /// The signed-in user's statistics in the campaign (for the user summary window); null when
        /// they could not be fetched.
        /// </summary>
        public async void GetUserSummary(int campaignId, Action<UserSummary> callback)
        {
            JObject response = await Post("get_user_summary/", WithKey(new JObject { { "campaign_id", campaignId } }));
            callback(ErrorOf(response) == null ? response["summary"].ToObject<UserSummary>() : null);
        }

        /// <summary>Sends a problem report with the log and, when asked, the database file.</summary>
        public void SendApplicationLog(string description, bool includeDatabase, string clientVersion, string modemModel, string settings, string imei, bool fromStartupPopup, SendApplicationLogCallback callback)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>
            {
                { "apikey", Key }, { "description", description }, { "client_version", clientVersion }, { "modem_model", modemModel },
                { "settings", settings }, { "imei", imei }, { "from_startup_popup", fromStartupPopup ? "1" : "0" }, { "log", Log.Instance.ReadLog() }
            };
            callback(ErrorOf(SendFile("send_application_log/", fields, includeDatabase ? SQLiteDatabase.GetDatabasePath() : null)) == null);
        }

        /// <summary>
        /// The booked times of the resources between start and end, from the CRM for a campaign
        /// with an external service; null when there was no answer.
        /// </summary>
        public async void GetResourceTimes(List<int> resourceIds, string start, string end, Action<List<ResourceTime>> callback, bool hasExternalService)
        {
            if (hasExternalService)
            {
                QueryParams parameters = new QueryParams();
                parameters.Include("contacts");
                parameters.Add("filter[resource_id]", string.Join(",", resourceIds));
                parameters.AddDate("filter[time_start]", start);
                parameters.AddDate("filter[time_end]", end);
                VektoriRequest("api/v1/booking/reservations", "GET", null, response =>
                {
                    callback(response == null ? null : response["data"].Select(r => JObject.FromObject(new
                    {
                        resource_id = r["resource_id"], booking_id = r["id"], name = r["name"],
                        start_time = ((DateTime)r["time_start"]).ToLocalTime().DateTimeToMySQL(), end_time = ((DateTime)r["time_end"]).ToLocalTime().DateTimeToMySQL(),
                        description = r["description"], title = r["title"], contact_name = ResourceTime.ParseContactName(r["contacts"])
                    }).ToObject<ResourceTime>()).ToList());
                }, parameters);
                return;
            }
            JObject reply = await Post("get_resource_times/", WithKey(new JObject { { "resource_ids", new JArray(resourceIds) }, { "start", start }, { "end", end } }));
            callback(ErrorOf(reply) == null ? JsonConvert.DeserializeObject<List<ResourceTime>>(reply["times"].ToString()) : null);
        }

        /// <summary>The language the server should answer in.</summary>
        public Dictionary<string, string> GetLangHeaders()
        {
            return new Dictionary<string, string> { { "Accept-Language", Utils.GetLanguageForRequest() } };
        }

        /// <summary>POSTs the request to an absolute url and writes the reply to targetFile; false when it was refused or not had.</summary>
        public async void DownloadFile(string absoluteUrl, JObject request, string targetFile, Action<bool> callback)
        {
            callback(await Download(absoluteUrl, request, targetFile));
        }

        private async System.Threading.Tasks.Task<bool> Download(string absoluteUrl, JObject request, string targetFile)
        {
            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, absoluteUrl))
                {
                    message.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage reply = await client.SendAsync(message))
                    {
                        if (!reply.IsSuccessStatusCode)
                        {
                            return false;
                        }
                        System.IO.File.WriteAllBytes(targetFile, await reply.Content.ReadAsByteArrayAsync());
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Instance.logException(e);
                return false;
            }
        }

        /// <summary>Downloads a campaign's attachment into the campaign's folder in the download folder, the one the campaign window opens; false when the server does not allow it.</summary>
        public async void DownloadCampaignAttachment(int attachmentId, int campaignId, string fileName, Action<bool> callback)
        {
            string targetDir = FolderManager.Instance.DownLoadDirectory + campaignId + "\\";
            System.IO.Directory.CreateDirectory(targetDir);
            callback(await Download(APIServer.Url + "download_campaign_attachment/", WithKey(new JObject { { "attachment_id", attachmentId }, { "campaign_id", campaignId } }),
                targetDir + System.IO.Path.GetFileName(fileName)));
        }

        #endregion
    }
}
