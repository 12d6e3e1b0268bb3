using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using ZENTATRO.HitCall.Net;
using Server = HitCallServer.Server;
using DataTask = ZENTATRO.HitCall.Data.Task;

namespace ZENTATRO.HitCall.Tests
{
    /// <summary>The API client and its request queue against the stand-in server, started in-process.</summary>
    public class NetTests : IDisposable
    {
        readonly Server server = new Server();
        readonly SQLiteDatabase db;
        readonly API api;

        public NetTests()
        {
            _ = TestEnvironment.DataFolder;
            server.Start();
            db = new SQLiteDatabase();
            // the program takes its server from the setting, as the login window does
            Environment.SetEnvironmentVariable(API.ServersSetting, "stand-in=" + server.Url);
            api = new API(db) { APIServer = API.GetAPIServers(false)[0] };
        }

        public void Dispose()
        {
            api.RequestQueue?.stopProcessingRequestQueue();
            api.TimetrackRequestQueue?.stopProcessingRequestQueue();
            server.Stop();
        }

        /// <summary>Waits for a callback and gives back what it was called with.</summary>
        static T Wait<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            start(value => done.TrySetResult(value));
            Assert.True(done.Task.Wait(15000), "no callback");
            return done.Task.Result;
        }

        static API SignIn(API api, string name = "agent", string password = "agent123")
        {
            User user = Wait<User>(cb => api.Login(name, password, "1.0.0", "test-pc", "", cb));
            api.Key = user.ApiKey;
            api.createQueues();
            return api;
        }

        JObject ServerTable(string name, int id)
        {
            lock (server.Lock) { return (JObject)server.State[name].FirstOrDefault(o => (int)o["id"] == id)?.DeepClone(); }
        }

        [Fact]
        public void SignInGivesTheUserWithAnApiKeyAndAWrongPasswordTheServersMessage()
        {
            User user = Wait<User>(cb => api.Login("agent", "agent123", "1.0.0", "test-pc", "", cb));
            Assert.Equal("Anna Agent", user.Name);
            Assert.False(string.IsNullOrEmpty(user.ApiKey));

            Assert.Null(Wait<User>(cb => api.Login("agent", "wrong", "1.0.0", "test-pc", "", cb)));
            Assert.Equal("Wrong username or password", api.ErrorMessage);
        }

        [Fact]
        public void ANewerVersionIsReportedAndItsInstallerDownloadedAndAFarClockIsRefused()
        {
            lock (server.Lock) { server.State["client"]["version"] = "2.1.0"; }
            var check = Wait<(bool hasNew, string version, string path, bool validDate)>(cb => api.CheckClientVersion("2.0.5", (n, v, p, d) => cb((n, v, p, d))));
            Assert.True(check.hasNew);
            Assert.Equal("2.1.0", check.version);
            Assert.True(check.validDate);

            string local = Wait<string>(cb => api.DownloadNewestVersio(check.path, check.version, cb));
            Assert.StartsWith(FolderManager.Instance.DownLoadDirectory, local);
            Assert.Equal("HitCall installer 1.0.0 (stand-in)", File.ReadAllText(local));

            Assert.False(Wait<bool>(cb => api.CheckClientVersion("2.1.0", (n, v, p, d) => cb(n))));

            server.ClockOffset = TimeSpan.FromDays(-3);
            Assert.False(Wait<bool>(cb => api.CheckClientVersion("2.1.0", (n, v, p, d) => cb(d))));
            Assert.Equal("lng_invaliddatetime", api.ErrorMessage);
        }

        [Fact]
        public void CampaignListReportsChangedAndDeletedCampaignsAndTheChangedOneIsFetched()
        {
            SignIn(api);
            CampaignList campaigns = Wait<CampaignList>(cb => api.GetCampaigns(c => cb(c)));
            Assert.Equal(new[] { "Spring offers", "Customer survey" }, campaigns.Select(c => c.Name));
            Assert.Equal(5, campaigns[0].Statuses.Length);
            var cached = campaigns.ToDictionary(c => c.Id, c => DateTime.Parse(c.Modified));

            lock (server.Lock)
            {
                server.State["campaigns"][0]["modified"] = "2024-06-01 12:00:00";
                server.State["campaigns"][0]["Name"] = "Summer offers";
                server.State["campaigns"][1].Remove();
            }
            var list = Wait<(List<int> outdated, List<int> deleted)>(cb => api.GetCampaignList(cached, (o, d) => cb((o, d))));
            Assert.Equal(new[] { 1 }, list.outdated);
            Assert.Equal(new[] { 2 }, list.deleted);

            var fetched = Wait<(List<Campaign> campaigns, bool removed)>(cb => api.GetCampaignsByIds(new List<int> { 1, 2 }, (c, r) => cb((c, r))));
            Assert.Equal("Summer offers", fetched.campaigns.Single().Name);
            Assert.True(fetched.removed);
        }

        [Fact]
        public void TasksOfACampaignAreListedAndAReservedTaskIsRefusedToASecondUser()
        {
            SignIn(api);
            var tasks = Wait<(TaskList active, TaskList redials, object error)>(cb => api.GetTasks(1, "all", false, false, false, (a, r, e) => cb((a, r, e))));
            Assert.Null(tasks.error);
            Assert.Equal(new[] { 5001, 5002 }, tasks.active.Select(t => t.Id));
            Assert.Equal("Nordic Bakery Ltd", tasks.active[0].Contact.Company);
            Assert.Equal("Prefers calls in the morning", tasks.active[0].Notes.Single().NoteComment);
            Assert.Equal(5003, tasks.redials.Single().Id);

            var mine = Wait<(DataTask task, object error)>(cb => api.GetTask(5001, true, (t, e) => cb((t, e))));
            Assert.Equal(5001, mine.task.Id);

            API second = SignIn(new API(db) { APIServer = api.APIServer }, "second", "second123");
            var theirs = Wait<(DataTask task, object error)>(cb => second.GetTask(5001, true, (t, e) => cb((t, e))));
            Assert.Null(theirs.task);
            Assert.Contains("task is reserved", theirs.error.ToString());
            second.RequestQueue.stopProcessingRequestQueue();
            second.TimetrackRequestQueue.stopProcessingRequestQueue();
        }

        /// <summary>The save body as TaskViewModel.SaveTask builds it (call request, personal).</summary>
        JObject UiSaveRequest(int taskId)
        {
            return JObject.FromObject(new
            {
                apikey = api.Key,
                task_id = taskId,
                sale = JObject.Parse("{'$type': 'System.Collections.Generic.Dictionary`2', 'contact_person': 'Olli'}"),
                products = JObject.Parse("{'$type': 'System.Collections.Generic.Dictionary`2', '0': {'$type': 'Newtonsoft.Json.Linq.JObject', 'product_id': 7, 'price': 10, 'price_with_vat': 12, 'vat': 20, 'discount': 0, 'quantity': 2}}"),
                booking = (object)null,
                booking_objects = (object)null,
                status_qc_id = 12,
                status = "Call back",
                duration = "65",
                answered = "Yes",
                incoming = 0,
                call_start_time = "2024-05-02 10:00:00",
                call_end_time = "2024-05-02 10:01:05",
                phonenumber = "+358401000001",
                call_request_time = "2024-05-06 09:00:00",
                saved_call_id = 0,
                vektori_call_id = 0,
                personal_redial = 1,
                history_start_time = "2024-05-02 10:00:00",
                history_end_time = "2024-05-02 10:02:00",
                history_wrapup_duration = 55,
                online_duration = "60",
                comment = "Call again on Monday",
                campaign_id = 1,
                call_type = "voip"
            });
        }

        /// <summary>A call being made: its queue row, its history row and its recording.</summary>
        (int requestId, CallHistoryItem history, string recording) StartCall(Campaign campaign)
        {
            int requestId = api.StartTask(5001, false);
            var call = new TaskPhoneCall { RequestItemId = requestId, PhoneNumber = "+358401000001", CallStartTime = "2024-05-02 10:00:00" };
            var history = new CallHistoryItem(0, 5001, new Contact { Id = 1001, Company = "Nordic Bakery Ltd" }, campaign, call);
            history.AddToCache(db, api.Key);

            string recording = Path.Combine(Path.GetTempPath(), "call-" + requestId + ".wav");
            File.WriteAllText(recording, "RIFF recorded call");
            api.AddFileForTask(requestId, recording, JObject.FromObject(new { ApiKey = api.Key, TaskId = 5001, IsIncoming = 0 }), false);
            api.TaskFilesReady(requestId);
            return (requestId, history, recording);
        }

        [Fact]
        public void ASavedCallReachesTheServerWithTheHistoryKeysAndItsFileThenLeavesTheQueue()
        {
            SignIn(api);
            Campaign campaign = Wait<CampaignList>(cb => api.GetCampaigns(c => cb(c)))[0];
            var call = StartCall(campaign);
            Assert.True(api.RequestQueue.ResourceExists(5001));

            api.SaveTask(UiSaveRequest(5001), call.requestId, true);
            // the history reads the stored request back (CallHistoryItem.Update copies it)
            call.history.Update(db, api.Key);
            call.history.loadStoredValues(db, api.Key);
            Assert.Equal(12, call.history.Call.Status.Id);
            Assert.Equal("2024-05-02 10:01:05", call.history.Call.CallEndTime);
            Assert.Equal("2024-05-06 09:00:00", call.history.Call.CallRequestDateTime);
            Assert.True(call.history.Call.IsPersonalCallRequest);
            Assert.Equal("Olli", call.history.SaleFields.Single().Value);
            Assert.Equal(7, call.history.Products.Single().Id);

            var processed = Wait<RequestQueueItemProcessedEventArgs>(cb =>
            {
                api.RequestQueue.RequestProcessed += (s, e) => cb(e);
                api.RequestQueue.startProcessingRequestQueue();
            });
            Assert.True(processed.WasSuccessful);
            Assert.Equal("save_task/", processed.Url);

            JObject saved = ServerTable("calls", processed.InsertedEntryId);
            Assert.Equal("2024-05-02 10:00:00", (string)saved["dialed"]);
            Assert.Equal("+358401000001", (string)saved["dialednumber"]);
            Assert.Equal(12, (int)saved["status"]);
            Assert.Equal(2, (int)saved["order_products"]["0"]["quantity"]);
            Assert.DoesNotContain("$type", saved.ToString());
            JObject file = (JObject)server.State["files"].Single(f => (int)f["call_id"] == processed.InsertedEntryId);
            Assert.Equal(Path.GetFileName(call.recording), (string)file["file_name"]);
            Assert.Equal("RIFF recorded call", System.Text.Encoding.UTF8.GetString(server.Uploads[(int)file["id"]]));
            JObject task = ServerTable("tasks", 5001);
            Assert.Equal("Redial", (string)task["status"]);
            Assert.Equal(1, (int)task["user_id"]);

            Assert.Null(db.Row("SELECT * FROM api_request_queue WHERE id = ?", call.requestId));
            Assert.Null(db.Row("SELECT * FROM api_request_queue_files WHERE request_queue_id = ?", call.requestId));
            Assert.Equal(processed.InsertedEntryId.ToString(), db.Row("SELECT saved_call_id FROM call_history WHERE id = ?", call.history.Id)[0].ToString());
            Assert.False(api.RequestQueue.ResourceExists(5001));
        }

        [Fact]
        public void WhileTheServerIsAwayTheQueueRetriesRaisesTheFailLimitAndSendsTheRowWhenItIsBack()
        {
            SignIn(api);
            Campaign campaign = Wait<CampaignList>(cb => api.GetCampaigns(c => cb(c)))[0];
            api.RequestQueue.RetryInterval = 100;
            api.RequestQueue.RetryLimit = 3;
            var call = StartCall(campaign);
            api.SaveTask(UiSaveRequest(5001), call.requestId, true);

            server.Stop();
            var failLimit = new ManualResetEventSlim();
            api.RequestFailLimit += (s, e) => failLimit.Set();
            var processed = new TaskCompletionSource<RequestQueueItemProcessedEventArgs>();
            api.RequestQueue.RequestProcessed += (s, e) => processed.TrySetResult(e);
            api.RequestQueue.startProcessingRequestQueue();

            Assert.True(failLimit.Wait(15000));
            Assert.Equal(1, api.RequestQueue.getTasksWaitingForUpload());

            server.Start();
            Assert.True(processed.Task.Wait(15000));
            Assert.True(processed.Task.Result.WasSuccessful);
            Assert.Equal(0, api.RequestQueue.getTasksWaitingForUpload());
            Assert.Single(server.State["calls"]);
        }

        [Fact]
        public void ARowTheServerRefusesIsMarkedFailedAndNotSentAgain()
        {
            SignIn(api);
            int requestId = api.StartTask(5001, false);
            api.TaskFilesReady(requestId);
            JObject request = UiSaveRequest(5001);
            request["apikey"] = "not-a-key";
            api.SaveTask(request, requestId, true);

            var processed = Wait<RequestQueueItemProcessedEventArgs>(cb =>
            {
                api.RequestQueue.RequestProcessed += (s, e) => cb(e);
                api.RequestQueue.startProcessingRequestQueue();
            });
            Assert.False(processed.WasSuccessful);
            Assert.True((bool)db.Row("SELECT requestFailed FROM api_request_queue WHERE id = ?", requestId)[0]);
            Assert.Equal(0, api.RequestQueue.getTasksWaitingForUpload());
            Assert.False(api.RequestQueue.ResourceExists(5001));
        }
    }
}
