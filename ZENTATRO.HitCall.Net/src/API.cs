using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using ZENTATRO.HitCall.Net.Interfaces;

namespace ZENTATRO.HitCall.Net
{
    /// <summary>
    /// The client of the HitCall server. Requests are POSTs with a JSON body to APIServer.Url plus
    /// a relative url; each raises RequestSent and RequestComplete with that relative url. A
    /// callback runs on the synchronization context of the thread that made the call (the UI
    /// thread for calls made there, a pool thread otherwise). Error arguments are null on success,
    /// an Exception when no reply came, and the server's message text when it refused.
    /// </summary>
    public partial class API : IApiClient
    {
        public delegate void RequestCallback(JObject response);
        public delegate void GetCampaignsCallback(CampaignList campaigns);
        public delegate void GetCampaignListCallback(List<int> outdatedCampaignIds, List<int> deletedCampaignIds);
        public delegate void GetCampaignsByIdsCallback(List<Campaign> campaigns, bool someWereRemoved);

        /// <summary>
        /// The setting that lists the servers: urls separated by ";", each optionally "name=url".
        /// </summary>
        public const string ServersSetting = "HITCALL_API_SERVERS";

        /// <summary>The largest difference between the server's clock and this one that passes.</summary>
        public static readonly TimeSpan MaxClockDifference = TimeSpan.FromHours(1);

        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly SQLiteDatabase _database;

        public event RequestSentEventHandler RequestSent;
        public event RequestCompleteEventHandler RequestComplete;
        public event ProgressEventHandler OnProgress;
        public event RequestQueueNotRespondingEventHandler RequestFailLimit;

        public string Key { get; set; }
        public string AccessToken { get; set; }
        public APIServer APIServer { get; set; }
        public string ErrorMessage { get; private set; }
        public bool LogoutInitiated { get; set; }
        public RequestQueue RequestQueue { get; private set; }
        public RequestQueue TimetrackRequestQueue { get; private set; }

        public API(SQLiteDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// The servers named by the HITCALL_API_SERVERS environment variable (none when it is not
        /// set). Only the first unless debug, where the user chooses.
        /// </summary>
        public static List<APIServer> GetAPIServers(bool debug)
        {
            string setting = Environment.GetEnvironmentVariable(ServersSetting) ?? "";
            List<APIServer> servers = new List<APIServer>();
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                string url = entry.Substring(eq + 1).Trim();
                url = url.EndsWith("/") ? url : url + "/";
                servers.Add(new APIServer { Name = eq > 0 ? entry.Substring(0, eq).Trim() : url, Url = url });
            }
            return debug ? servers : servers.Take(1).ToList();
        }

        #region Transport

        /// <summary>Posts the request as JSON; gives back the reply as Exchange does.</summary>
        /// <param name="address">the absolute address, when it is not APIServer.Url + url</param>
        private System.Threading.Tasks.Task<JObject> Post(string url, JObject request, Dictionary<string, string> headers = null, string address = null)
        {
            return Exchange(url, request, () =>
            {
                HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, address ?? APIServer.Url + url);
                message.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                return message;
            });
        }

        /// <summary>
        /// Sends the message that build makes, raising RequestSent and RequestComplete with url;
        /// a reply that did not come or was not JSON gives {"exception": message}.
        /// </summary>
        private async System.Threading.Tasks.Task<JObject> Exchange(string url, JObject request, Func<HttpRequestMessage> build)
        {
            string requestId = Guid.NewGuid().ToString();
            RequestSent?.Invoke(this, new RequestSentEventArgs { Url = url, RequestId = requestId, Request = request });
            JObject response;
            try
            {
                using (HttpRequestMessage message = build())
                using (HttpResponseMessage reply = await client.SendAsync(message))
                {
                    string body = await reply.Content.ReadAsStringAsync();
                    response = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
                }
            }
            catch (Exception e)
            {
                response = new JObject { { "exception", e.Message } };
            }
            RequestComplete?.Invoke(this, new RequestCompleteEventArgs { Url = url, RequestId = requestId, Request = request, Response = response });
            return response;
        }

        /// <summary>Sends on the calling thread; for the request queue's own thread.</summary>
        internal JObject Send(string url, JObject request)
        {
            return Post(url, request).GetAwaiter().GetResult();
        }

        /// <summary>Posts a multipart form (fields and one file) and gives back the parsed reply.</summary>
        internal JObject SendFile(string url, Dictionary<string, string> fields, string fileName)
        {
            return Exchange(url, JObject.FromObject(fields), () =>
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                foreach (KeyValuePair<string, string> field in fields)
                {
                    form.Add(new StringContent(field.Value ?? string.Empty), field.Key);
                }
                if (fileName != null)
                {
                    form.Add(new ByteArrayContent(File.ReadAllBytes(fileName)), "file", Path.GetFileName(fileName));
                }
                return new HttpRequestMessage(HttpMethod.Post, APIServer.Url + url) { Content = form };
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Null for a successful reply ("status" "ok"), an Exception when no reply came, and the
        /// server's message otherwise.
        /// </summary>
        internal static object ErrorOf(JObject response)
        {
            if (response["exception"] != null)
            {
                return new Exception(response["exception"].ToString());
            }
            if ((string)response["status"] == "ok")
            {
                return null;
            }
            return (string)response["message"] ?? string.Empty;
        }

        private JObject WithKey(JObject request)
        {
            request["apikey"] = Key;
            return request;
        }

        public async void Request(string url, JObject request, RequestCallback callback, Dictionary<string, string> headers = null)
        {
            JObject response = await Post(url, request, headers);
            callback?.Invoke(response);
        }

        #endregion

        #region Session and version

        /// <summary>
        /// Asks whether a newer client exists. validDateTime is false when the server's clock is
        /// further than MaxClockDifference from this one, or when there is no server clock to
        /// compare with (no reply, or a refusal); ErrorMessage then holds the reason.
        /// </summary>
        public async void CheckClientVersion(string clientVersion, Action<bool, string, string, bool> callback)
        {
            JObject response = await Post("check_client_version/", new JObject { { "client_version", clientVersion } });
            object error = ErrorOf(response);
            if (error != null)
            {
                ErrorMessage = error is Exception ? "lng_noconnection" : error.ToString();
                callback(false, null, null, false);
                return;
            }
            DateTime serverTime;
            bool validDateTime = DateTime.TryParse((string)response["server_time"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out serverTime)
                && (serverTime - DateTime.UtcNow).Duration() <= MaxClockDifference;
            if (!validDateTime)
            {
                ErrorMessage = "lng_invaliddatetime";
            }
            callback((bool?)response["has_new_version"] ?? false, (string)response["version"], (string)response["installer_path"], validDateTime);
        }

        /// <summary>
        /// Downloads the installer into the download folder and calls back with its local path,
        /// or null when it could not be had.
        /// </summary>
        public async void DownloadNewestVersion(string installerPath, string newVersionNumber, Action<string> callback)
        {
            string localPath = null;
            try
            {
                Uri url = new Uri(new Uri(APIServer.Url), installerPath);
                byte[] installer = await client.GetByteArrayAsync(url);
                localPath = FolderManager.Instance.DownLoadDirectory + Path.GetFileName(url.LocalPath);
                File.WriteAllBytes(localPath, installer);
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Downloading version " + newVersionNumber + " failed");
                Log.Instance.logException(e);
                localPath = null;
            }
            callback(localPath);
        }

        /// <summary>Calls back with the signed-in user, or null with ErrorMessage set.</summary>
        public async void Login(string user, string password, string clientVersion, string computerName, string imei, Action<User> callback)
        {
            JObject response = await Post("login/", new JObject
            {
                { "username", user }, { "password", password }, { "client_version", clientVersion },
                { "computer_name", computerName }, { "imei", imei }
            });
            object error = ErrorOf(response);
            if (error != null)
            {
                ErrorMessage = error is Exception ? "lng_noconnection" : error.ToString();
                callback(null);
                return;
            }
            callback(JsonConvert.DeserializeObject<User>(response["user"].ToString()));
        }

        /// <summary>Builds both queues for the signed-in key; the time-track queue starts at once.</summary>
        public void createQueues()
        {
            if (RequestQueue != null)
            {
                RequestQueue.stopProcessingRequestQueue();
                TimetrackRequestQueue.stopProcessingRequestQueue();
            }
            RequestQueue = new RequestQueue(this, _database, Key, false);
            TimetrackRequestQueue = new RequestQueue(this, _database, Key, true);
            RequestQueue.NotResponding += (sender, e) => RequestFailLimit?.Invoke(sender, e);
            TimetrackRequestQueue.NotResponding += (sender, e) => RequestFailLimit?.Invoke(sender, e);
            TimetrackRequestQueue.startProcessingRequestQueue();
        }

        /// <summary>Ends the session on the server; calls back whatever the answer.</summary>
        public async void Logout(Action callback)
        {
            await Post("logout/", WithKey(new JObject()));
            callback?.Invoke();
        }

        /// <summary>Tells the server the session is still in use; the answer is not needed.</summary>
        public async void Ping()
        {
            await Post("ping/", WithKey(new JObject()));
        }

        #endregion

        #region Campaigns

        public async void GetCampaigns(GetCampaignsCallback callback)
        {
            JObject response = await Post("get_campaigns/", WithKey(new JObject()));
            if (ErrorOf(response) != null)
            {
                callback(null);
                return;
            }
            CampaignList campaigns = new CampaignList();
            foreach (Campaign campaign in response["campaigns"].ToObject<List<Campaign>>())
            {
                campaigns.Add(campaign);
            }
            callback(campaigns);
        }

        /// <summary>
        /// Compares the cached campaigns' modified times with the server's: a campaign the server
        /// has with another time, or that is not cached, is outdated; a cached one it lacks is
        /// deleted. Both lists are null when there was no answer.
        /// </summary>
        public async void GetCampaignList(Dictionary<int, DateTime> current, GetCampaignListCallback callback)
        {
            JObject campaigns = new JObject();
            foreach (KeyValuePair<int, DateTime> campaign in current)
            {
                campaigns[campaign.Key.ToString()] = Utils.DateTimeToMySQL(campaign.Value);
            }
            JObject response = await Post("get_campaign_list/", WithKey(new JObject { { "campaigns", campaigns } }));
            if (ErrorOf(response) != null)
            {
                callback(null, null);
                return;
            }
            List<int> outdated = new List<int>();
            List<int> onServer = new List<int>();
            foreach (JToken campaign in response["campaigns"])
            {
                int id = (int)campaign["id"];
                DateTime modified;
                onServer.Add(id);
                if (!current.ContainsKey(id) || !DateTime.TryParse((string)campaign["modified"], out modified) || modified != current[id])
                {
                    outdated.Add(id);
                }
            }
            callback(outdated, current.Keys.Where(id => !onServer.Contains(id)).ToList());
        }

        public async void GetCampaignsByIds(List<int> ids, GetCampaignsByIdsCallback callback)
        {
            JObject response = await Post("get_campaigns_by_ids/", WithKey(new JObject { { "ids", new JArray(ids) } }));
            if (ErrorOf(response) != null)
            {
                callback(null, false);
                return;
            }
            List<Campaign> campaigns = response["campaigns"].ToObject<List<Campaign>>();
            callback(campaigns, campaigns.Count < ids.Count);
        }

        #endregion

        #region Tasks

        /// <summary>Builds a TaskList from the reply, raising OnProgress as it goes.</summary>
        private TaskList ToTaskList(JToken tasks)
        {
            TaskList list = new TaskList();
            if (tasks == null)
            {
                return list;
            }
            int count = tasks.Count();
            int done = 0;
            foreach (JToken task in tasks)
            {
                list.Add(JsonConvert.DeserializeObject<Task>(task.ToString()));
                done++;
                OnProgress?.Invoke(this, new ProgressEventArgs { ProgressPercent = done * 100 / count, ProgressText = LoadingBarText.FetchingTasks });
            }
            return list;
        }

        private static List<int> ToIds(JToken ids)
        {
            return ids == null ? new List<int>() : ids.Select(id => (int)id).ToList();
        }

        public async void GetTasks(int campaignId, string tasksType, bool fromAllCampaigns, bool showPublic, bool includePublic, Action<TaskList, TaskList, object> callback)
        {
            JObject response = await Post("get_tasks/", WithKey(new JObject
            {
                { "campaign_id", campaignId }, { "tasks_type", tasksType }, { "from_all_campaigns", fromAllCampaigns },
                { "show_public", showPublic }, { "include_public", includePublic }
            }));
            object error = ErrorOf(response);
            if (error != null)
            {
                callback(null, null, error);
                return;
            }
            callback(ToTaskList(response["tasks"]), ToTaskList(response["redials"]), null);
        }

        /// <summary>
        /// Open tasks changed since lastUpdated (all when null). The lists are never null, also
        /// not on an error.
        /// </summary>
        public async void GetChangedOpenTasks(int campaignId, string lastUpdated, Action<TaskList, List<int>, List<int>, List<int>, string, object> callback)
        {
            JObject response = await Post("get_open_tasks/", WithKey(new JObject { { "campaign_id", campaignId }, { "last_updated", lastUpdated } }));
            object error = ErrorOf(response);
            if (error != null)
            {
                callback(new TaskList(), new List<int>(), new List<int>(), new List<int>(), null, error);
                return;
            }
            callback(ToTaskList(response["tasks"]), ToIds(response["deleted_ids"]), ToIds(response["inactive_list_ids"]),
                ToIds(response["waiting_list_ids"]), (string)response["timestamp"], null);
        }

        /// <summary>Fetches one task; with fetchingNormalTask the server reserves it for this user.</summary>
        public async void GetTask(int taskId, bool fetchingNormalTask, Action<Task, object> callback, string editionIdentifier = null)
        {
            JObject response = await Post("get_task/", WithKey(new JObject
            {
                { "task_id", taskId }, { "reserve", fetchingNormalTask }, { "tasks_updated", editionIdentifier }
            }));
            object error = ErrorOf(response);
            callback(error == null ? JsonConvert.DeserializeObject<Task>(response["task"].ToString()) : null, error);
        }

        public async void ReleaseLockedTasks(List<int> ids, Action callback)
        {
            await Post("release_locked_tasks/", WithKey(new JObject { { "ids", ids == null ? null : new JArray(ids) } }));
            callback?.Invoke();
        }

        /// <summary>Always calls back: with the updated task, or null when it was not updated.</summary>
        public async void UpdateContactAndTask(JObject data, Action<Task> callback)
        {
            JObject response = await Post("update_contact_and_task/", data);
            callback(ErrorOf(response) == null ? JsonConvert.DeserializeObject<Task>(response["task"].ToString()) : null);
        }

        /// <summary>Queues the save of a task's call; the returned id names the queue row.</summary>
        public int StartTask(int taskId, bool withExternalService)
        {
            return RequestQueue.AddTask(taskId, withExternalService);
        }

        /// <summary>
        /// Stores the save request in the task's queue row, with the keys the call history reads
        /// (ToStoredRequest); readyToSend lets the queue send it, otherwise it is only kept.
        /// </summary>
        public void SaveTask(JObject uiRequest, int requestItemId, bool readyToSend)
        {
            RequestQueue.SetRequest(requestItemId, ToStoredRequest(uiRequest), readyToSend);
        }

        public void DeleteFilesFromTask(int requestItemId, bool recordClosure, bool recordCall, bool recordIncoming)
        {
            RequestQueue.DeleteFiles(requestItemId, recordClosure, recordCall, recordIncoming);
        }

        public void AddFileForTask(int requestItemId, string fileName, JObject metadata, bool isClosureFile)
        {
            if (isClosureFile)
            {
                metadata["closure_file"] = "true";
            }
            RequestQueue.AddFile(requestItemId, fileName, metadata);
        }

        public void TaskFilesReady(int requestItemId)
        {
            RequestQueue.FilesReady(requestItemId);
        }

        /// <summary>Removes an earlier closure recording of the task, its row and its file.</summary>
        public void SearchAndDestroyClosureAudio(int requestItemId)
        {
            RequestQueue.DeleteClosureFiles(requestItemId);
        }

        /// <summary>
        /// The save request under the names the call history reads back (and the server takes):
        /// status is the status id, the call times, number, redial, sale, products and booking
        /// get their stored names, booking resources carry resource_id, and the "$type" members of
        /// the type-named parts are dropped.
        /// </summary>
        public static JObject ToStoredRequest(JObject uiRequest)
        {
            JObject request = (JObject)uiRequest.DeepClone();
            foreach (JProperty type in request.Descendants().OfType<JProperty>().Where(p => p.Name == "$type").ToList())
            {
                type.Remove();
            }
            foreach (string statusId in new[] { "status_qc_id", "_status_qc_id" })
            {
                if (request.Property(statusId) != null)
                {
                    request["status"] = request[statusId];
                    request.Remove(statusId);
                }
            }
            Rename(request, "call_start_time", "dialed");
            Rename(request, "call_end_time", "call_endtime");
            Rename(request, "phonenumber", "dialednumber");
            Rename(request, "call_request_time", "dial_after");
            Rename(request, "personal_redial", "is_personal_callrequest");
            Rename(request, "sale", "fields");
            Rename(request, "products", "order_products");
            Rename(request, "booking", "booking_fields");
            Rename(request, "booking_objects", "booking_resources");
            if (request["booking_resources"] is JObject)
            {
                foreach (JProperty resource in ((JObject)request["booking_resources"]).Properties())
                {
                    resource.Value["resource_id"] = resource.Value["booking_object_id"];
                }
            }
            return request;
        }

        private static void Rename(JObject request, string from, string to)
        {
            if (request.Property(from) != null)
            {
                request[to] = request[from];
                request.Remove(from);
            }
        }

        #endregion
    }
}
