/*
 * Runs the API client against an in-process HitCallServer.Server whose State tables the tests read
 * and change under server.Lock. The constructor gives each test a fresh server, database and API.
 * SignIn logs in, stores the key and creates the request queues, and Wait turns any callback into
 * a blocking result with a 15 second limit. A saved call goes through StartTask, AddFileForTask,
 * TaskFilesReady and SaveTask into the local queue, and startProcessingRequestQueue sends it and
 * raises RequestProcessed. Dispose stops this client's queues and the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        /// <summary>
        /// Started in the constructor and stopped in Dispose; some tests also stop and restart it
        /// to cut the connection.
        /// </summary>
        readonly Server server = new Server();
        readonly SQLiteDatabase db;
        readonly API api;

        public NetTests()
        {
            // The value is discarded; only the getter running before the database opens matters.
            _ = TestEnvironment.DataFolder;
            server.Start();
            db = new SQLiteDatabase();
            // the program takes its server from the setting, as the login window does
            Environment.SetEnvironmentVariable(API.ServersSetting, "stand-in=" + server.Url);
            api = new API(db) { APIServer = API.GetAPIServers(false)[0] };
        }

        public void Dispose()
        {
            // The queues exist only after createQueues, which not every test calls, hence the null
            // checks.
            api.RequestQueue?.stopProcessingRequestQueue();
            api.TimetrackRequestQueue?.stopProcessingRequestQueue();
            server.Stop();
        }

        /// <summary>Waits for a callback and gives back what it was called with.</summary>
        static T Wait<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            // TrySetResult keeps only the first value if the callback fires more than once.
            start(value => done.TrySetResult(value));
            // After 15 seconds the test fails with "no callback" instead of hanging.
            Assert.True(done.Task.Wait(15000), "no callback");
            return done.Task.Result;
        }

        static API SignIn(API api, string name = "agent", string password = "agent123")
        {
            User user = Wait<User>(cb => api.Login(name, password, "1.0.0", "test-pc", "", cb));
            // The key is stored before createQueues runs, and callers can then use RequestQueue
            // and TimetrackRequestQueue.
            api.Key = user.ApiKey;
            api.createQueues();
            return api;
        }

        JObject ServerTable(string name, int id)
        {
            // DeepClone gives a copy that can still be read after the lock is released while the
            // server keeps changing its table. An unknown id gives null.
            lock (server.Lock) { return (JObject)server.State[name].FirstOrDefault(o => (int)o["id"] == id)?.DeepClone(); }
        }

        [Fact]
        public void SignInGivesTheUserWithAnApiKeyAndAWrongPasswordTheServersMessage()
        {
            User user = Wait<User>(cb => api.Login("agent", "agent123", "1.0.0", "test-pc", "", cb));
            Assert.Equal("Anna Agent", user.Name);
            Assert.False(string.IsNullOrEmpty(user.ApiKey));

            // A wrong password calls back with null and leaves the server's text in ErrorMessage.
            Assert.Null(Wait<User>(cb => api.Login("agent", "wrong", "1.0.0", "test-pc", "", cb)));
            Assert.Equal("Wrong username or password", api.ErrorMessage);
        }

        [Fact]
        public void ANewerVersionIsReportedAndItsInstallerDownloadedAndAFarOrMissingClockIsRefused()
        {
            // The server's advertised version is raised above the client's 2.0.5.
            lock (server.Lock) { server.State["client"]["version"] = "2.1.0"; }
            var check = Wait<(bool hasNew, string version, string path, bool validDate)>(cb => api.CheckClientVersion("2.0.5", (n, v, p, d) => cb((n, v, p, d))));
            Assert.True(check.hasNew);
            Assert.Equal("2.1.0", check.version);
            Assert.True(check.validDate);

            // The installer lands in the download folder with the server's file content.
            string local = Wait<string>(cb => api.DownloadNewestVersion(check.path, check.version, cb));
            Assert.StartsWith(FolderManager.Instance.DownLoadDirectory, local);
            Assert.Equal("HitCall installer 1.0.0 (stand-in)", File.ReadAllText(local));

            // Equal versions report nothing new.
            Assert.False(Wait<bool>(cb => api.CheckClientVersion("2.1.0", (n, v, p, d) => cb(n))));

            // Moving the server clock three days back makes the date check fail with the
            // lng_invaliddatetime key.
            server.ClockOffset = TimeSpan.FromDays(-3);
            Assert.False(Wait<bool>(cb => api.CheckClientVersion("2.1.0", (n, v, p, d) => cb(d))));
            Assert.Equal("lng_invaliddatetime", api.ErrorMessage);

            // no server clock to compare with passes no check either
            server.Stop();
            // With the server stopped the check reports lng_noconnection.
            Assert.False(Wait<bool>(cb => api.CheckClientVersion("2.1.0", (n, v, p, d) => cb(d))));
            Assert.Equal("lng_noconnection", api.ErrorMessage);
        }

        [Fact]
        public void CampaignListReportsChangedAndDeletedCampaignsAndTheChangedOneIsFetched()
        {
            SignIn(api);
            CampaignList campaigns = Wait<CampaignList>(cb => api.GetCampaigns(c => cb(c)));
            Assert.Equal(new[] { "Spring offers", "Customer survey" }, campaigns.Select(c => c.Name));
            Assert.Equal(5, campaigns[0].Statuses.Length);
            // Maps each id to its modified time, as a cache of the campaigns would hold it.
            var cached = campaigns.ToDictionary(c => c.Id, c => DateTime.Parse(c.Modified));

            lock (server.Lock)
            {
                // The first campaign gets a newer modified time and a new name, and the second is
                // deleted.
                server.State["campaigns"][0]["modified"] = "2024-06-01 12:00:00";
                server.State["campaigns"][0]["Name"] = "Summer offers";
                server.State["campaigns"][1].Remove();
            }
            // Ids are compared against the cache: the newer modified time makes 1 outdated, and 2,
            // which the server no longer has, is reported deleted.
            var list = Wait<(List<int> outdated, List<int> deleted)>(cb => api.GetCampaignList(cached, (o, d) => cb((o, d))));
            Assert.Equal(new[] { 1 }, list.outdated);
            Assert.Equal(new[] { 2 }, list.deleted);

            // Asking for both ids returns only the campaign that still exists, with removed set
            // for the other.
            var fetched = Wait<(List<Campaign> campaigns, bool removed)>(cb => api.GetCampaignsByIds(new List<int> { 1, 2 }, (c, r) => cb((c, r))));
            Assert.Equal("Summer offers", fetched.campaigns.Single().Name);
            Assert.True(fetched.removed);
        }

        [Fact]
        public void TasksOfACampaignAreListedAndAReservedTaskIsRefusedToASecondUser()
        {
            SignIn(api);
            // Open tasks and redials come back as separate lists, and error is null on success.
            var tasks = Wait<(TaskList active, TaskList redials, object error)>(cb => api.GetTasks(1, "all", false, false, false, (a, r, e) => cb((a, r, e))));
            Assert.Null(tasks.error);
            Assert.Equal(new[] { 5001, 5002 }, tasks.active.Select(t => t.Id));
            Assert.Equal("Nordic Bakery Ltd", tasks.active[0].Contact.Company);
            Assert.Equal("Prefers calls in the morning", tasks.active[0].Notes.Single().NoteComment);
            Assert.Equal(5003, tasks.redials.Single().Id);

            // Passing true reserves the task for this user.
            var mine = Wait<(DataTask task, object error)>(cb => api.GetTask(5001, true, (t, e) => cb((t, e))));
            Assert.Equal(5001, mine.task.Id);

            // A second client shares the database but signs in as another user, with queues of its
            // own.
            API second = SignIn(new API(db) { APIServer = api.APIServer }, "second", "second123");
            var theirs = Wait<(DataTask task, object error)>(cb => second.GetTask(5001, true, (t, e) => cb((t, e))));
            Assert.Null(theirs.task);
            // The refusal arrives as error text, with no task.
            Assert.Contains("task is reserved", theirs.error.ToString());
            // Dispose stops only the first client's queues, so this client's queues are stopped
            // here.
            second.RequestQueue.stopProcessingRequestQueue();
            second.TimetrackRequestQueue.stopProcessingRequestQueue();
        }

        /// <summary>The save body as TaskViewModel.SaveTask builds it (call request, personal).</summary>
        JObject UiSaveRequest(int taskId)
        {
            // The '$type' entries copy what the UI's serializer leaves in its dictionaries, and
            // the save test checks that none of them reach the stored call. Products are keyed by
            // "0", and personal_redial 1 makes this a personal call request.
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
            // StartTask creates the queue row, and its id ties the history entry and the recording
            // to this call.
            int requestId = api.StartTask(5001, false);
            var call = new TaskPhoneCall { RequestItemId = requestId, PhoneNumber = "+358401000001", CallStartTime = "2024-05-02 10:00:00" };
            var history = new CallHistoryItem(0, 5001, new Contact { Id = 1001, Company = "Nordic Bakery Ltd" }, campaign, call);
            // The history row goes into the local cache under the signed-in key.
            history.AddToCache(db, api.Key);

            string recording = Path.Combine(Path.GetTempPath(), "call-" + requestId + ".wav");
            // The recording's content is compared byte for byte after the upload.
            File.WriteAllText(recording, "RIFF recorded call");
            api.AddFileForTask(requestId, recording, JObject.FromObject(new { ApiKey = api.Key, TaskId = 5001, IsIncoming = 0 }), false);
            // Marks this request's files complete once the recording is attached.
            api.TaskFilesReady(requestId);
            return (requestId, history, recording);
        }

        [Fact]
        public void ASavedCallReachesTheServerWithTheHistoryKeysAndItsFileThenLeavesTheQueue()
        {
            SignIn(api);
            Campaign campaign = Wait<CampaignList>(cb => api.GetCampaigns(c => cb(c)))[0];
            var call = StartCall(campaign);
            // A queue row for task 5001 exists before anything has been sent.
            Assert.True(api.RequestQueue.ResourceExists(5001));

            // The request is stored with the queue row made by StartTask; the queue itself is
            // started only further down.
            api.SaveTask(UiSaveRequest(5001), call.requestId, true);
            // the history reads the stored request back (CallHistoryItem.Update copies it)
            call.history.Update(db, api.Key);
            call.history.loadStoredValues(db, api.Key);
            // Status 12 comes from status_qc_id in the request, and personal_redial 1 reads back
            // as a personal call request.
            Assert.Equal(12, call.history.Call.Status.Id);
            Assert.Equal("2024-05-02 10:01:05", call.history.Call.CallEndTime);
            Assert.Equal("2024-05-06 09:00:00", call.history.Call.CallRequestDateTime);
            Assert.True(call.history.Call.IsPersonalCallRequest);
            Assert.Equal("Olli", call.history.SaleFields.Single().Value);
            Assert.Equal(7, call.history.Products.Single().Id);

            var processed = Wait<RequestQueueItemProcessedEventArgs>(cb =>
            {
                // The handler is attached before the queue starts so that the first processed row
                // cannot be missed.
                api.RequestQueue.RequestProcessed += (s, e) => cb(e);
                api.RequestQueue.startProcessingRequestQueue();
            });
            Assert.True(processed.WasSuccessful);
            Assert.Equal("save_task/", processed.Url);

            // InsertedEntryId is the id of the call row the server created.
            JObject saved = ServerTable("calls", processed.InsertedEntryId);
            // dialed comes from call_start_time and dialednumber from phonenumber.
            Assert.Equal("2024-05-02 10:00:00", (string)saved["dialed"]);
            Assert.Equal("+358401000001", (string)saved["dialednumber"]);
            Assert.Equal(12, (int)saved["status"]);
            Assert.Equal(2, (int)saved["order_products"]["0"]["quantity"]);
            // No $type marker from the UI dictionaries survives into the stored call.
            Assert.DoesNotContain("$type", saved.ToString());
            JObject file = (JObject)server.State["files"].Single(f => (int)f["call_id"] == processed.InsertedEntryId);
            Assert.Equal(Path.GetFileName(call.recording), (string)file["file_name"]);
            Assert.Equal("RIFF recorded call", System.Text.Encoding.UTF8.GetString(server.Uploads[(int)file["id"]]));
            JObject task = ServerTable("tasks", 5001);
            // The personal redial leaves the task in Redial status, assigned to user 1.
            Assert.Equal("Redial", (string)task["status"]);
            Assert.Equal(1, (int)task["user_id"]);

            // After a successful send the queue row, its file rows and the hold on the task are
            // gone, and the history row carries the server's call id.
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
            // Short retries with a limit of three let the fail-limit event arrive within the wait
            // below.
            api.RequestQueue.RetryInterval = 100;
            api.RequestQueue.RetryLimit = 3;
            var call = StartCall(campaign);
            api.SaveTask(UiSaveRequest(5001), call.requestId, true);

            // Stopping the server before the queue starts makes every attempt fail.
            server.Stop();
            var failLimit = new ManualResetEventSlim();
            api.RequestFailLimit += (s, e) => failLimit.Set();
            var processed = new TaskCompletionSource<RequestQueueItemProcessedEventArgs>();
            api.RequestQueue.RequestProcessed += (s, e) => processed.TrySetResult(e);
            api.RequestQueue.startProcessingRequestQueue();

            Assert.True(failLimit.Wait(15000));
            // Reaching the fail limit raises the event but keeps the row waiting.
            Assert.Equal(1, api.RequestQueue.getTasksWaitingForUpload());

            // Once the server is back the same row is sent and counted out, and the server ends up
            // with exactly one call row.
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
            // A key the server rejects makes the send fail in a way that retrying cannot fix.
            request["apikey"] = "not-a-key";
            api.SaveTask(request, requestId, true);

            var processed = Wait<RequestQueueItemProcessedEventArgs>(cb =>
            {
                api.RequestQueue.RequestProcessed += (s, e) => cb(e);
                api.RequestQueue.startProcessingRequestQueue();
            });
            Assert.False(processed.WasSuccessful);
            // A refused row reports -1 as its inserted id.
            Assert.Equal(-1, processed.InsertedEntryId);
            // The row stays in the table marked requestFailed, no longer counts as waiting and
            // releases its task.
            Assert.True((bool)db.Row("SELECT requestFailed FROM api_request_queue WHERE id = ?", requestId)[0]);
            Assert.Equal(0, api.RequestQueue.getTasksWaitingForUpload());
            Assert.False(api.RequestQueue.ResourceExists(5001));
        }

        [Fact]
        public void OpenTaskChangesListTheChangedTasksAndTheOnesThatLeftTheList()
        {
            SignIn(api);
            // A null time gives the full open list; the callback's other four arguments are not
            // used here.
            var all = Wait<(TaskList open, List<int> deleted)>(cb => api.GetChangedOpenTasks(1, null, (o, d, i, w, t, e) => cb((o, d))));
            Assert.Equal(new[] { 5001, 5002 }, all.open.Select(t => t.Id));

            // "Not interested" takes 5002 off the list
            int requestId = api.StartTask(5002, false);
            api.TaskFilesReady(requestId);
            JObject request = UiSaveRequest(5002);
            // The request differs from the default only in its status.
            request["status_qc_id"] = 14;
            api.SaveTask(request, requestId, true);
            // Blocks until the save has been processed, so the server already has the new status.
            Wait<RequestQueueItemProcessedEventArgs>(cb => { api.RequestQueue.RequestProcessed += (s, e) => cb(e); api.RequestQueue.startProcessingRequestQueue(); });

            // Asked for changes since a given time, 5002 now comes back only among the deleted
            // ids.
            var changed = Wait<(TaskList open, List<int> deleted)>(cb => api.GetChangedOpenTasks(1, "2024-05-01 00:00:00", (o, d, i, w, t, e) => cb((o, d))));
            Assert.Empty(changed.open);
            Assert.Equal(new[] { 5002 }, changed.deleted);
        }

        [Fact]
        public void UpdatingATaskChangesItsContactAndRedialOrGivesNull()
        {
            SignIn(api);
            // The contact part changes one field, and the redial part sets a dial time, a comment
            // and the personal flag.
            JObject data = JObject.FromObject(new
            {
                apikey = api.Key, task_id = 5002, campaign_id = 1,
                contact = new { town = "Vantaa" }, redial = new { dial_after = "2024-05-07 09:00:00", comment = "After lunch", is_personal = 1 }
            });
            DataTask updated = Wait<DataTask>(cb => api.UpdateContactAndTask(data, cb));
            Assert.Equal("Vantaa", updated.Contact.Town);
            // DialAfter is parsed from the redial's dial_after text.
            Assert.Equal(new DateTime(2024, 5, 7, 9, 0, 0), updated.DialAfter);

            data["task_id"] = 9999;
            // The same body with an unknown task id calls back with null.
            Assert.Null(Wait<DataTask>(cb => api.UpdateContactAndTask(data, cb)));
        }

        [Fact]
        public void SigningOutReleasesTheUsersReservedTasks()
        {
            SignIn(api);
            // The first user reserves 5001, so the second one is refused it.
            Wait<(DataTask, object)>(cb => api.GetTask(5001, true, (t, e) => cb((t, e))));
            var second = new API(db) { APIServer = api.APIServer };
            second.Key = Wait<User>(cb => second.Login("second", "second123", "1.0.0", "pc", "", cb)).ApiKey;
            Assert.Null(Wait<DataTask>(cb => second.GetTask(5001, true, (t, e) => cb(t))));

            // Logout's callback takes no value, so true is passed only to end the wait.
            Wait<bool>(cb => api.Logout(() => cb(true)));
            // Once the first user has signed out the reservation is released, and the second user
            // gets the task.
            Assert.Equal(5001, Wait<DataTask>(cb => second.GetTask(5001, true, (t, e) => cb(t))).Id);
        }

        [Fact]
        public void AClosureRecordingIsReplacedAndFilesTheCampaignDoesNotRecordAreDropped()
        {
            SignIn(api);
            int requestId = api.StartTask(5001, false);
            // Each file contains its own name, and the request id in the path keeps file names
            // apart between requests.
            string Recording(string name)
            {
                string file = Path.Combine(Path.GetTempPath(), name + "-" + requestId + ".wav");
                File.WriteAllText(file, name);
                return file;
            }
            api.AddFileForTask(requestId, Recording("call"), new JObject { { "IsIncoming", 0 } }, false);
            string firstClosure = Recording("closure");
            // The last argument true marks the file as a closure recording.
            api.AddFileForTask(requestId, firstClosure, new JObject(), true);
            // The earlier closure file is removed from disk.
            api.SearchAndDestroyClosureAudio(requestId);
            Assert.False(File.Exists(firstClosure));
            string secondClosure = Recording("closure again");
            api.AddFileForTask(requestId, secondClosure, new JObject(), true);

            // a campaign that records the closure but not the call
            api.DeleteFilesFromTask(requestId, true, false, false);
            var files = db.All("SELECT filename FROM api_request_queue_files WHERE request_queue_id = ?", requestId).Rows;
            // Exactly one file row remains, and it is the newer closure.
            Assert.Equal(secondClosure, Assert.Single(files.Cast<System.Data.DataRow>())["filename"]);
        }

        [Fact]
        public void TheSummaryCountsTheAgentsOwnSavedCallsInTheCampaignAndAnUnknownCampaignGivesNull()
        {
            // Signs in without creating queues, since nothing is saved here.
            api.Key = Wait<User>(cb => api.Login("agent", "agent123", "1.0.0", "test-pc", "", cb)).ApiKey;
            string today = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            lock (server.Lock)
            {
                // an order (status 11) that reached the contact, an unanswered call (13), and a
                // call of another agent that must not count
                server.State["calls"] = JArray.Parse("[" +
                    "{id: 1, user_id: 1, campaign_id: 1, task_id: 5001, status: 11, answered: 'Yes', duration: '65', online_duration: '60', dialed: '" + today + "'," +
                    " order_products: {'0': {quantity: 2, total: '20.00'}}}," +
                    "{id: 2, user_id: 1, campaign_id: 1, task_id: 5002, status: 13, answered: 'No', duration: '10', online_duration: '0', dialed: '2024-05-02 10:00:00'}," +
                    "{id: 3, user_id: 2, campaign_id: 1, task_id: 5001, status: 11, answered: 'Yes', duration: '30', online_duration: '25'}]");
            }

            // The summary for campaign 1 is counted from the server's call rows set above.
            UserSummary summary = Wait<UserSummary>(cb => api.GetUserSummary(1, cb));
            var rows = summary.ListDetails();
            // Two calls, because rows 1 and 2 belong to this agent and row 3 to another.
            Assert.Equal(2, rows["lng_calls"]);
            // One contact, the answered call; one sale out of one contact gives the 100.00 %
            // below.
            Assert.Equal(1, rows["lng_contacts"]);
            Assert.Equal("1", rows["lng_sales"]);
            Assert.Equal("20.00", rows["lng_totalsalesvalue"]);
            Assert.Equal("100.00 %", rows["lng_pullpercent"]);
            // 65 + 10 seconds give 00:01:15, and online time 60 + 0 gives 00:01:00.
            Assert.Equal("00:01:15", rows["lng_totalcallduration"]);
            Assert.Equal("00:01:00", rows["lng_callonlineduration"]);
            Assert.Equal("00:01:00", rows["lng_dailytalktime"]);
            // The answered call's 65 seconds and the unanswered call's 10 seconds are each the
            // only value in their average.
            Assert.Equal("00:01:05", rows["lng_averagesuccessfulcallduration"]);
            Assert.Equal("00:00:10", rows["lng_averageunsuccessfulcall"]);

            // An unknown campaign id calls back with null.
            Assert.Null(Wait<UserSummary>(cb => api.GetUserSummary(99, cb)));
        }

        /// <summary>Waits until the server has answered a request to url (for calls that do not call back).</summary>
        void AfterRequest(string url, Action send)
        {
            var done = new ManualResetEventSlim();
            // Only the reply to the given url sets the event; other requests that finish meanwhile
            // are ignored.
            RequestCompleteEventHandler handler = (s, e) => { if (e.Url == url) done.Set(); };
            api.RequestComplete += handler;
            send();
            Assert.True(done.Wait(15000), "no reply to " + url);
            // The handler is removed so it no longer reacts to the test's later requests.
            api.RequestComplete -= handler;
        }

        [Fact]
        public void ErrorsAreTheServersMessageOrAnExceptionAndTheOpenTaskListsStayNonNull()
        {
            api.Key = "not-a-key";
            var refused = Wait<(TaskList active, TaskList redials, object error)>(cb => api.GetTasks(1, "all", false, false, false, (a, r, e) => cb((a, r, e))));
            // The server's message string comes back as the error.
            Assert.Equal("invalid api key", refused.error);

            server.Stop();
            // With the server stopped the error is the exception, and every list is empty rather
            // than null.
            var away = Wait<(TaskList open, List<int> deleted, List<int> inactive, List<int> waiting, object error)>(cb =>
                api.GetChangedOpenTasks(1, null, (o, d, i, w, t, e) => cb((o, d, i, w, e))));
            Assert.IsAssignableFrom<Exception>(away.error);
            Assert.Empty(away.open);
            Assert.Empty(away.deleted);
            Assert.Empty(away.inactive);
            Assert.Empty(away.waiting);
        }

        [Fact]
        public void ContactsAreFoundByNumberAndAnUnknownNumberGivesContactZero()
        {
            SignIn(api);
            // The number is searched within a from and to time, and the match comes back among the
            // updated contacts.
            var search = Wait<(List<Contact> removed, List<Contact> updated, List<Contact> unchanged)>(cb =>
                api.SearchContacts("2024-04-01 00:00:00", "2024-05-02 10:00:00", (r, u, n) => cb((r, u, n)), "0401000002"));
            Assert.Equal("Maria Mäkinen", search.updated.Single().Name);
            Assert.Empty(search.unchanged);

            // The number written with spaces still finds the contact, its campaign, its task and
            // its one note.
            var known = Wait<(Contact contact, Campaign campaign, List<Note> notes, DataTask task)>(cb =>
                api.QueryContactAndCampaign("+358 40 100 0001", 0, (c, k, n, t) => cb((c, k, n, t))));
            Assert.Equal(1001, known.contact.Id);
            Assert.Equal("Spring offers", known.campaign.Name);
            Assert.Equal(5001, known.task.Id);
            Assert.Single(known.notes);

            // An unknown number gives a contact with id 0 instead of null, and no campaign or
            // task.
            var unknown = Wait<(Contact contact, Campaign campaign, List<Note> notes, DataTask task)>(cb =>
                api.QueryContactAndCampaign("+358409999999", 1, (c, k, n, t) => cb((c, k, n, t))));
            Assert.Equal(0, unknown.contact.Id);
            Assert.Null(unknown.campaign);
            Assert.Null(unknown.task);
        }

        [Fact]
        public void NotesAndSmsNotesComeBackWithTheContactsTask()
        {
            SignIn(api);
            // These calls take no callback, so AfterRequest waits for the reply to each url.
            AfterRequest("add_note/", () => api.AddNoteForContact(1002, "Wants a brochure", new DateTime(2024, 5, 2, 11, 0, 0), 1));
            AfterRequest("add_sms_note/", () => api.AddSmsNoteForContact(new SmsMessageContent("+358401000002", "Brochure sent", 1, 1002), new DateTime(2024, 5, 2, 11, 5, 0)));

            DataTask task = Wait<DataTask>(cb => api.GetTask(5002, false, (t, e) => cb(t)));
            // Notes come back with the task in the order they were added, the SMS note typed
            // SmsNote and the creator given by name.
            Assert.Equal(new[] { "Wants a brochure", "Brochure sent" }, task.Notes.Select(n => n.NoteComment));
            Assert.Equal(NoteType.SmsNote, task.Notes[1].NoteType);
            Assert.Equal("Anna Agent", task.Notes[0].NoteCreator);
        }

        [Fact]
        public void AnSmsIsSentOrTheServersOrTheTransportsReasonIsGiven()
        {
            SignIn(api);
            // Success is true with a null message, and the server stores one SMS.
            Assert.Equal((true, (string)null), Wait<(bool, string)>(cb => api.SendSms(new SmsMessageContent("+358401000001", "Hello", 1, 1001), (ok, m) => cb((ok, m)))));
            Assert.Single(server.State["sms"]);

            // A message built with three arguments, sent to a two-digit number, is refused with
            // the server's text.
            var refused = Wait<(bool ok, string message)>(cb => api.SendSms(new SmsMessageContent("12", "Hello", 1), (ok, m) => cb((ok, m))));
            Assert.False(refused.ok);
            Assert.Equal("invalid phone number or empty message", refused.message);

            server.Stop();
            var away = Wait<(bool ok, string message)>(cb => api.SendSms(new SmsMessageContent("+358401000001", "Hello", 1), (ok, m) => cb((ok, m))));
            Assert.False(away.ok);
            // Without a server the transport's reason is passed on as a non-empty message.
            Assert.False(string.IsNullOrEmpty(away.message));
        }

        [Fact]
        public void ChatMessagesArriveAsUnreadAndReadingTheConversationMarksThemRead()
        {
            User anna = Wait<User>(cb => api.Login("agent", "agent123", "1.0.0", "pc", "", cb));
            api.Key = anna.ApiKey;
            var second = new API(db) { APIServer = api.APIServer };
            User bert = Wait<User>(cb => second.Login("second", "second123", "1.0.0", "pc", "", cb));
            second.Key = bert.ApiKey;

            // Sending calls back with an empty list.
            Assert.Empty(Wait<List<Message>>(cb => second.SendMessage(new Message { To = anna.Id, Body = "Coffee at 10?" }, cb)));
            // Two unread messages: one already on the server and the new one.
            Assert.Equal((true, 2), Wait<(bool, int)>(cb => api.HasNewMessages((n, c) => cb((n, c)))));

            UserMessage chat = Wait<List<UserMessage>>(cb => api.GetChatUsers(cb)).Single(u => u.User.Id == bert.Id);
            Assert.Equal("Coffee at 10?", chat.Message.Body);
            // The chat list shows the sender's latest message as unread.
            Assert.False(chat.IsMessageRead);

            List<Message> conversation = Wait<List<Message>>(cb => api.GetMessages(bert, cb));
            // The conversation comes in order, none of it belongs to the reader, and reading it
            // clears the unread count.
            Assert.Equal(new[] { "Remember the team meeting at 14", "Coffee at 10?" }, conversation.Select(m => m.Body));
            Assert.All(conversation, m => Assert.False(m.IsOwner));
            Assert.Equal((false, 0), Wait<(bool, int)>(cb => api.HasNewMessages((n, c) => cb((n, c)))));

            List<Message> reply = Wait<List<Message>>(cb => api.SendMessage(new Message { To = bert.Id, Body = "Yes" }, cb));
            Assert.Empty(reply);
            // Reading unread messages marks them read, so a second call returns nothing.
            Assert.Equal("Yes", Wait<List<Message>>(cb => second.GetUnreadMessages(anna, cb)).Single().Body);
            Assert.Empty(Wait<List<Message>>(cb => second.GetUnreadMessages(anna, cb)));
        }

        [Fact]
        public void AnActivityIsInsertedAndThenUpdatedWithItsIdThroughTheTimeTrackQueueStartedAtSignIn()
        {
            User user = Wait<User>(cb => api.Login("agent", "agent123", "1.0.0", "pc", "", cb));
            api.Key = user.ApiKey;
            api.createQueues();
            // A lowered retry interval lets the update follow the insert quickly.
            api.TimetrackRequestQueue.RetryInterval = 100;
            // ApplicationActivity is set up with the user before Start and End are called.
            ApplicationActivity.InitializeApplicationActivity(user);

            Activity call = user.OutgoingCall();
            ApplicationActivity.Instance.Start(call);
            api.SendApplicationActivity(call);
            // More than a second passes so that the recorded duration is at least 1.
            Thread.Sleep(1100);
            Activity end = ApplicationActivity.Instance.End(user.OutgoingCallEnd());
            api.SendApplicationActivity(end);

            // Waits until both the insert and the update have left the time-track queue.
            SpinWait.SpinUntil(() => api.TimetrackRequestQueue.getTimetrackEntriesWaitingForUpload() == 0, 15000);
            Assert.Equal(0, api.TimetrackRequestQueue.getTimetrackEntriesWaitingForUpload());
            // The end is applied to the single row the start created, not added as a second row.
            JObject activity = (JObject)server.State["activities"].Single();
            Assert.Equal("OutgoingCall", (string)activity["state"]);
            Assert.True((int)activity["duration"] >= 1);
            // end_time is the MySQL text of the ended activity's end time.
            Assert.Equal(Utils.DateTimeToMySQL(end.EndTime), (string)activity["end_time"]);
        }

        [Fact]
        public void AProblemReportCarriesTheLogAndWhenAskedTheDatabase()
        {
            SignIn(api);
            Log.Instance.WriteLog("problem report test line");
            // The stored row holds the description, the written log line and a database size above
            // zero.
            Assert.True(Wait<bool>(cb => api.SendApplicationLog("Calls drop", true, "1.0.0", "modem", "lang=en", "123", false, s => cb(s))));
            JObject log = (JObject)server.State["logs"].Single();
            Assert.Equal("Calls drop", (string)log["description"]);
            Assert.Contains("problem report test line", (string)log["log"]);
            Assert.True((int)log["database_size"] > 0);
        }

        [Fact]
        public void ASavedBookingGivesItsResourceTimesAndTheResourcesAreListed()
        {
            SignIn(api);
            int requestId = api.StartTask(5002, false);
            api.TaskFilesReady(requestId);
            JObject request = UiSaveRequest(5002);
            request["status_qc_id"] = 15;
            // One booking object for resource 1, with the booking times set as separate fields.
            request["booking_objects"] = JObject.Parse("{'0': {'$type': 'x', 'booking_object_id': 1, 'booking_object_hitcall_id': 0}}");
            request["booking_start_time"] = "2024-05-06 10:00:00";
            request["booking_end_time"] = "2024-05-06 11:00:00";
            api.SaveTask(request, requestId, true);
            Wait<RequestQueueItemProcessedEventArgs>(cb => { api.RequestQueue.RequestProcessed += (s, e) => cb(e); api.RequestQueue.startProcessingRequestQueue(); });

            // Resource 1's times for that day give the one booking, named after the task's
            // contact.
            ResourceTime time = Wait<List<ResourceTime>>(cb => api.GetResourceTimes(new List<int> { 1 }, "2024-05-06 00:00:00", "2024-05-07 00:00:00", cb, false)).Single();
            Assert.Equal(1, time.ResourceId);
            Assert.Equal("2024-05-06 10:00:00", time.StartTimeStr);
            Assert.Equal("Maria Mäkinen", time.ContactName);
            // The following day has none.
            Assert.Empty(Wait<List<ResourceTime>>(cb => api.GetResourceTimes(new List<int> { 1 }, "2024-05-07 00:00:00", "2024-05-08 00:00:00", cb, false)));

            // Request makes a raw call and hands back the server's JSON.
            JObject resources = Wait<JObject>(cb => api.Request("get_resources", new JObject { { "apikey", api.Key } }, r => cb(r)));
            Assert.Equal("Meeting room", (string)resources["resources"][0]["name"]);
        }

        [Fact]
        public void GuidesAreListedAndDownloadedAndAnUnknownOneIsRefused()
        {
            SignIn(api);
            // GetLangHeaders adds the language headers to the request.
            JObject guides = Wait<JObject>(cb => api.Request("get_downloadable_guides/", new JObject { { "apikey", api.Key } }, r => cb(r), api.GetLangHeaders()));
            Assert.Equal("Getting started", (string)guides["guides"][0]["title"]);

            // A new file name on each run keeps an earlier download from being read.
            string target = Path.Combine(Path.GetTempPath(), "guide-" + Guid.NewGuid() + ".pdf");
            Assert.True(Wait<bool>(cb => api.DownloadFile(api.APIServer.Url + "download_guide_file/", new JObject { { "apikey", api.Key }, { "guide_id", 1 } }, target, cb)));
            Assert.StartsWith("Sign in", File.ReadAllText(target));
            // An unknown guide id calls back false.
            Assert.False(Wait<bool>(cb => api.DownloadFile(api.APIServer.Url + "download_guide_file/", new JObject { { "apikey", api.Key }, { "guide_id", 9 } }, target + "2", cb)));
        }

        [Fact]
        public void ACampaignAttachmentIsDownloadedIntoTheCampaignsFolderAndOneOfAnotherCampaignIsRefused()
        {
            SignIn(api);
            // the folder the campaign window's "open downloads" link opens
            string target = FolderManager.Instance.DownLoadDirectory + "1\\price-list.txt";
            // Removed first so that the content check reads this download.
            if (File.Exists(target)) File.Delete(target);
            Assert.True(Wait<bool>(cb => api.DownloadCampaignAttachment(1, 1, "price-list.txt", cb)));
            Assert.StartsWith("Spring offers", File.ReadAllText(target));
            // The same file name with 2 as the second argument is refused.
            Assert.False(Wait<bool>(cb => api.DownloadCampaignAttachment(1, 2, "price-list.txt", cb)));
        }

        [Fact]
        public void TheExternalCrmOfTheUsersDomainGivesItsListsReservationsAndTakesCallsAndNotes()
        {
            User user = Wait<User>(cb => api.Login("crm", "crm123", "1.0.0", "pc", "", cb));
            // The crm user's Domain is the server url, the base for the external requests.
            Assert.Equal(server.Url, user.Domain);
            Assert.Null(Wait<string>(cb => api.GetToken(user.Domain, user.Email, "wrong", "1.0.0", cb)));
            // Before a token exists the external request calls back with null.
            Assert.Null(Wait<JObject>(cb => api.VektoriRequest("api/v1/crm/contact-statuses?page[size]=9999", "GET", null, r => cb(r))));
            Assert.False(string.IsNullOrEmpty(Wait<string>(cb => api.GetToken(user.Domain, user.Email, "crm123", "1.0.0", cb))));

            JObject statuses = Wait<JObject>(cb => api.VektoriRequest("api/v1/crm/contact-statuses?page[size]=9999", "GET", null, r => cb(r)));
            Assert.Equal("Customer", (string)statuses["data"][0]["name"]);
            var products = new QueryParams();
            products.Include("tax");
            products.Add("page[size]", "9999");
            JObject product = Wait<JObject>(cb => api.VektoriRequest("api/v1/producer/products", "GET", null, r => cb(r), products));
            // Products are fetched with their tax included, and the rate is read through
            // VektoriProduct.
            Assert.Equal(24, product["data"][0].ToObject<VektoriProduct>().Tax.Rate);

            ResourceTime reservation = Wait<List<ResourceTime>>(cb => api.GetResourceTimes(new List<int> { 51 }, "2024-05-06 00:00:00", "2024-05-07 00:00:00", cb, true)).Single();
            // The contact name joins person and company with a comma.
            Assert.Equal("Olli Oksanen, Nordic Bakery Ltd", reservation.ContactName);
            // The server gives the reservation time in UTC, and it comes back as local time text.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), reservation.StartTimeStr);

            api.UpdateVektoriCall(JObject.FromObject(new { contactdata = new { id = 7 }, contactpersons = new object[0], sales = new object[0] }));
            api.AddNoteForVektoriClient(7, "Called about the service visit");
            // Neither call takes a callback, so the server's tables are polled under its lock.
            SpinWait.SpinUntil(() => { lock (server.Lock) { return server.State["crm"]["notes"].Any() && server.State["crm"]["calls"].Any(); } }, 15000);
            Assert.Equal("Called about the service visit", (string)server.State["crm"]["notes"][0]["note"]);
            Assert.Equal(7, (int)server.State["crm"]["calls"][0]["contactdata"]["id"]);
        }
    }
}
