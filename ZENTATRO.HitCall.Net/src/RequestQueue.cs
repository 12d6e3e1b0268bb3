/*
 * Keeps an outbox of requests in SQLite and drains it on one background thread per instance.
 * Callers add rows through AddTask or Insert and fill them through SetRequest, AddFile and
 * FilesReady; all of these except AddFile signal an AutoResetEvent that cuts the sender's wait
 * short. Process takes the lowest ready row through Next and hands it to Send. After a sent row it
 * loops at once; otherwise it waits up to RetryInterval. Send talks to the server through API,
 * uploads file rows through Upload, rewrites dependent rows with the id the server returned, and
 * reports each outcome through Processed. An instance built with timetrack true and one built with
 * false split the same table, since Next and the count add opposite url filters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;

namespace ZENTATRO.HitCall.Net
{
    /// <summary>
    /// The queue of requests that must reach the server even when it is away: rows of the
    /// api_request_queue table (files in api_request_queue_files) for one api key, with 0/1 flags.
    /// A sender thread posts the ready rows in id order (waitAction, waitFiles and requestFailed
    /// all 0), uploads a saved call's files, writes call_history.saved_call_id, deletes the rows
    /// and raises RequestProcessed. A row the server refuses is marked requestFailed; one that gets
    /// no answer is tried again every RetryInterval, and each RetryLimit failures in a row raise
    /// NotResponding. The time-track queue takes the activity urls, the other queue the rest.
    /// </summary>
    public class RequestQueue
    {
        /// <summary>
        /// Bound to the two ? marks of _urlFilter; Parameters puts them after the other arguments
        /// because the filter is appended at the end of each query.
        /// </summary>
        private static readonly string[] TimetrackUrls = { "insert_user_activity/", "update_user_activity/" };

        /// <summary>The task saved last; the next task list leaves it out once.</summary>
        public static int RecentlyDeletedTaskId = -1;

        /// <summary>
        /// Raised on the sender thread when a row is refused or fully sent, so handlers do not run
        /// on the caller's thread.
        /// </summary>
        public event RequestQueueItemProcessedEventHandler RequestProcessed;
        /// <summary>
        /// Also raised on the sender thread, after every RetryLimit-th unanswered try in a row.
        /// </summary>
        public event RequestQueueNotRespondingEventHandler NotResponding;

        /// <summary>Failed tries in a row after which NotResponding is raised.</summary>
        public int RetryLimit { get; set; }
        /// <summary>Milliseconds between tries when the server does not answer.</summary>
        public int RetryInterval { get; set; }

        private readonly API _api;
        private readonly SQLiteDatabase _db;
        private readonly string _apiKey;
        private readonly string _urlFilter;
        /// <summary>
        /// Signalled by start, stop, Insert, SetRequest and FilesReady so the sender stops waiting
        /// at once; being auto-reset, several signals before one wait wake it only once.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Guards _running and _thread, which both callers and the sender thread touch.
        /// </summary>
        private readonly object _lock = new object();
        private bool _running;
        private Thread _thread;
        /// <summary>
        /// Unanswered tries in a row; reset by any pass that gets an answer or finds nothing to
        /// send. Only the sender thread uses it.
        /// </summary>
        private int _failures;
        /// <summary>The ids the server gave to the rows sent, for rows queued after their parent was sent.</summary>
        private readonly Dictionary<int, int> _insertedIds = new Dictionary<int, int>();

        public RequestQueue(API api, SQLiteDatabase db, string apiKey, bool timetrack)
        {
            _api = api;
            _db = db;
            _apiKey = apiKey;
            // With timetrack true the filter is " AND url IN (?, ?)", so Next and the count see
            // only the two activity urls; with false they see every other url.
            _urlFilter = (timetrack ? " AND url IN (?, ?)" : " AND url NOT IN (?, ?)");
            RetryLimit = 5;
            RetryInterval = 10000;
        }

        /// <summary>
        /// Builds the arguments for a query that ends with _urlFilter, e.g. Parameters(key) gives
        /// key, "insert_user_activity/", "update_user_activity/".
        /// </summary>
        private object[] Parameters(params object[] first)
        {
            return first.Concat(TimetrackUrls).ToArray();
        }

        public void startProcessingRequestQueue()
        {
            lock (_lock)
            {
                _running = true;
                // A thread that has not yet seen an earlier stop still holds _thread, so it keeps
                // running and no second thread starts.
                if (_thread == null)
                {
                    _thread = new Thread(Process) { IsBackground = true, Name = "Request queue" };
                    _thread.Start();
                }
            }
            // Wakes a thread idling in its RetryInterval wait so it looks for rows at once.
            _wake.Set();
        }

        /// <summary>Stops after the row being sent; it does not wait, so an event handler may call it.</summary>
        public void stopProcessingRequestQueue()
        {
            lock (_lock)
            {
                _running = false;
            }
            // Breaks the sender out of its wait so it sees _running false without sitting out
            // RetryInterval.
            _wake.Set();
        }

        /// <summary>Rows waiting to be sent.</summary>
        public int getTasksWaitingForUpload()
        {
            // Unlike Next it does not check waitFiles, so rows still waiting for their files are
            // counted. Example: one ready row and one with waitFiles 1 give 2.
            return Convert.ToInt32(_db.Row("SELECT COUNT(*) FROM api_request_queue WHERE api_key = ? AND waitAction = 0 AND requestFailed = 0" + _urlFilter, Parameters(_apiKey))[0]);
        }

        public int getTimetrackEntriesWaitingForUpload()
        {
            // Same count; which urls it covers depends on the timetrack flag given to the
            // constructor.
            return getTasksWaitingForUpload();
        }

        /// <summary>True while a row for the task is queued and not failed.</summary>
        public bool ResourceExists(int taskId)
        {
            // Neither the url filter nor waitAction applies here, so a row that is still being
            // filled also counts.
            return _db.Row("SELECT id FROM api_request_queue WHERE api_key = ? AND resource_id = ? AND requestFailed = 0", _apiKey, taskId) != null;
        }

        public void AddTaskToRecentlySaved(int taskId, bool isCallback)
        {
            // Callback saves leave the last value in place.
            if (!isCallback)
            {
                RecentlyDeletedTaskId = taskId;
            }
        }

        /// <summary>A row for a task's save, waiting for its request and files.</summary>
        internal int AddTask(int taskId, bool withExternalService)
        {
            // Both wait flags start at 1 and the request is empty, so Next skips the row until
            // SetRequest with readyToSend and FilesReady clear them. vektori_status is "waiting"
            // only with an external service.
            return Insert("save_task/", string.Empty, true, true, null, taskId, withExternalService ? "waiting" : null);
        }

        internal int Insert(string url, string request, bool waitAction, bool waitFiles, int? parentId, int? resourceId, string vektoriStatus)
        {
            // The item only turns the bools into the 0/1 column values; RequestFailed defaults to
            // false, so new rows start at 0.
            RequestQueueItem item = new RequestQueueItem { Url = url, WaitAction = waitAction, WaitFiles = waitFiles };
            int id = _db.Query("INSERT INTO api_request_queue(api_key, url, request, created, waitAction, waitFiles, requestFailed, parent_id, resource_id, vektori_status) VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                _apiKey, item.Url, request, Utils.DateTimeToMySQL(DateTime.Now), item.waitActionInt, item.waitFilesInt, item.RequestFailedInt, parentId, resourceId, vektoriStatus);
            // Wakes the sender so a row inserted ready goes out without waiting out RetryInterval.
            _wake.Set();
            return id;
        }

        /// <summary>Stores the request of a row; a row that does not exist (no call was made) is added.</summary>
        internal void SetRequest(int id, JObject request, bool readyToSend)
        {
            int waitAction = readyToSend ? 0 : 1;
            // The lookup is scoped to this api key, so a row id that belongs to another key counts
            // as missing.
            if (_db.Row("SELECT id FROM api_request_queue WHERE id = ? AND api_key = ?", id, _apiKey) == null)
            {
                // The new row gets its own id rather than id, does not wait for files, and takes
                // its resource id from the request's task_id.
                Insert("save_task/", request.ToString(Formatting.None), !readyToSend, false, null, (int?)request["task_id"], null);
                return;
            }
            // waitFiles is left as it is, so a row from AddTask still waits for FilesReady.
            _db.Query("UPDATE api_request_queue SET request = ?, waitAction = ? WHERE id = ? AND api_key = ?", request.ToString(Formatting.None), waitAction, id, _apiKey);
            _wake.Set();
        }

        internal void AddFile(int id, string fileName, JObject metadata)
        {
            // The sender is not woken here; the row stays held by its waitFiles flag until
            // FilesReady.
            _db.Query("INSERT INTO api_request_queue_files(request_queue_id, request, filename) VALUES(?, ?, ?)", id, metadata.ToString(Formatting.None), fileName);
        }

        internal void FilesReady(int id)
        {
            _db.Query("UPDATE api_request_queue SET waitFiles = 0 WHERE id = ? AND api_key = ?", id, _apiKey);
            _wake.Set();
        }

        private static bool IsClosure(RequestQueueItemFile file)
        {
            // Only the string "true" under closure_file counts; a missing key gives null and so
            // false.
            return (string)file.Request["closure_file"] == "true";
        }

        /// <summary>Drops the files of a row that the campaign does not record.</summary>
        internal void DeleteFiles(int id, bool recordClosure, bool recordCall, bool recordIncoming)
        {
            foreach (RequestQueueItemFile file in LoadFiles(id))
            {
                // The first of IsIncoming or is_incoming that is present decides; a missing or
                // non-1 value means outgoing.
                bool incoming = (int?)(file.Request["IsIncoming"] ?? file.Request["is_incoming"]) == 1;
                // Closure files follow recordClosure; other files follow recordIncoming or
                // recordCall by direction. Example: an incoming recording with recordIncoming
                // false loses its row. Only the table row goes; the file on disk stays, unlike in
                // DeleteClosureFiles.
                if (IsClosure(file) ? !recordClosure : (incoming ? !recordIncoming : !recordCall))
                {
                    _db.Query("DELETE FROM api_request_queue_files WHERE id = ?", file.FileId);
                }
            }
        }

        internal void DeleteClosureFiles(int id)
        {
            foreach (RequestQueueItemFile file in LoadFiles(id).Where(IsClosure))
            {
                _db.Query("DELETE FROM api_request_queue_files WHERE id = ?", file.FileId);
                if (File.Exists(file.fileName))
                {
                    File.Delete(file.fileName);
                }
            }
        }

        /// <summary>
        /// The files of a row. A recording carries its closure positions, and with the row's
        /// closure file the ClosureInfo is complete.
        /// </summary>
        private List<RequestQueueItemFile> LoadFiles(int id)
        {
            List<RequestQueueItemFile> files = new List<RequestQueueItemFile>();
            foreach (DataRow row in _db.All("SELECT * FROM api_request_queue_files WHERE request_queue_id = ? ORDER BY id", id).Rows)
            {
                files.Add(new RequestQueueItemFile
                {
                    FileId = Convert.ToInt32(row["id"]),
                    fileName = row["filename"].ToString(),
                    Request = JObject.Parse(row["request"].ToString())
                });
            }
            // The first closure file found names the closure for every file of the row, the
            // closure file itself included.
            RequestQueueItemFile closure = files.FirstOrDefault(IsClosure);
            foreach (RequestQueueItemFile file in files)
            {
                // Positions come from each file's own metadata; a missing key leaves null, so
                // HasAllValues is false and Upload sends no closure_file_name.
                file.ClosureInfo = new ClosureInfo
                {
                    StartPosition = file.Request["closure_start_position"],
                    EndPosition = file.Request["closure_end_position"],
                    FileName = closure == null ? null : Path.GetFileName(closure.fileName)
                };
            }
            return files;
        }

        private RequestQueueItem Next()
        {
            // Takes the ready row with the lowest id, one row per call.
            DataRow row = _db.Row("SELECT * FROM api_request_queue WHERE api_key = ? AND waitAction = 0 AND waitFiles = 0 AND requestFailed = 0" + _urlFilter + " ORDER BY id LIMIT 1", Parameters(_apiKey));
            if (row == null)
            {
                return null;
            }
            RequestQueueItem item = new RequestQueueItem
            {
                Id = Convert.ToInt32(row["id"]),
                Url = row["url"].ToString(),
                Request = string.IsNullOrEmpty(row["request"].ToString()) ? new JObject() : JObject.Parse(row["request"].ToString())
            };
            int parentId;
            // A null parent_id reads as an empty string and fails the parse. Example: start row 7
            // was sent and got 120, so _insertedIds[7] is 120; a later end row with parent_id 7
            // and no id is sent with id 120.
            if (int.TryParse(row["parent_id"].ToString(), out parentId) && item.Request["id"] == null && _insertedIds.ContainsKey(parentId))
            {
                item.Request["id"] = _insertedIds[parentId];
            }
            item.Files = LoadFiles(item.Id);
            return item;
        }

        private bool Running
        {
            get
            {
                lock (_lock)
                {
                    if (!_running)
                    {
                        // Clearing _thread lets the next start create a fresh thread once this one
                        // has seen the stop.
                        _thread = null;
                    }
                    return _running;
                }
            }
        }

        private void Process()
        {
            while (Running)
            {
                RequestQueueItem item = null;
                // Starts true so an exception from Next or Send is logged without adding to
                // _failures.
                bool answered = true;
                try
                {
                    item = Next();
                    if (item != null)
                    {
                        answered = Send(item);
                    }
                }
                catch (Exception e)
                {
                    Log.Instance.WriteLog("Request queue failed on a row");
                    Log.Instance.logException(e);
                }
                if (!answered)
                {
                    _failures++;
                    // With RetryLimit 5, NotResponding fires on the 5th, 10th and 15th unanswered
                    // try, until an answer resets the count.
                    if (_failures % RetryLimit == 0)
                    {
                        NotResponding?.Invoke(this, EventArgs.Empty);
                    }
                    // The wait ends early when _wake is signalled, so new or ready rows cut the
                    // retry pause short.
                    _wake.WaitOne(RetryInterval);
                }
                else
                {
                    _failures = 0;
                    if (item == null)
                    {
                        // Nothing is ready, so it idles until woken or until RetryInterval passes.
                        // After a sent row there is no wait, and the next row follows at once.
                        _wake.WaitOne(RetryInterval);
                    }
                }
            }
        }

        /// <summary>Sends one row; false when the server did not answer, so it is tried again.</summary>
        private bool Send(RequestQueueItem item)
        {
            JObject response = _api.Send(item.Url, item.Request);
            // An Exception means the server gave no answer and the row is tried again; any other
            // non-null value is a refusal.
            object error = API.ErrorOf(response);
            if (error is Exception)
            {
                return false;
            }
            if (error != null)
            {
                Log.Instance.WriteLog("Request " + item.Url + " refused: " + error);
                // The flag keeps the row out of Next, the counts and ResourceExists, but the row
                // stays in the table.
                _db.Query("UPDATE api_request_queue SET requestFailed = 1 WHERE id = ?", item.Id);
                // No call id: the call history takes only a non-negative one as saved.
                Processed(item, -1, false);
                // True because the server did answer: _failures resets and the next row goes on.
                return true;
            }

            // call_id wins over id; with neither, 0 is stored and passed on to children.
            int insertedId = (int?)response["call_id"] ?? (int?)response["id"] ?? 0;
            if (item.Url == "save_task/")
            {
                // A retry after this point replaces the same call on the server.
                item.Request["saved_call_id"] = insertedId;
                // Stored before the uploads, so if one of them fails the resent row carries
                // saved_call_id.
                _db.Query("UPDATE api_request_queue SET request = ? WHERE id = ?", item.Request.ToString(Formatting.None), item.Id);
                foreach (RequestQueueItemFile file in item.Files)
                {
                    // Each uploaded file drops its own row, so a retry uploads only the files
                    // still left.
                    if (!Upload(file, insertedId))
                    {
                        return false;
                    }
                }
                // Links the local call history rows made for this queue row to the server's id.
                _db.Query("UPDATE call_history SET saved_call_id = ? WHERE request_queue_item_id = ? AND api_key = ?", insertedId, item.Id, _apiKey);
                if (response["vektori_call_id"] != null)
                {
                    _db.Query("UPDATE call_history SET vektori_call_id = ? WHERE request_queue_item_id = ? AND api_key = ?", response["vektori_call_id"], item.Id, _apiKey);
                }
            }
            // Children that exist when their parent is sent are rewritten here; ones queued later
            // get the id in Next from _insertedIds.
            foreach (DataRow child in _db.All("SELECT id, request FROM api_request_queue WHERE parent_id = ?", item.Id).Rows)
            {
                // An activity's end is sent with the id that its start was given.
                JObject request = JObject.Parse(child["request"].ToString());
                request["id"] = insertedId;
                _db.Query("UPDATE api_request_queue SET request = ?, parent_id = NULL WHERE id = ?", request.ToString(Formatting.None), child["id"]);
            }
            // Deleted only after every step above, so a failure or exception before this point
            // leaves the row to be sent again.
            _db.Query("DELETE FROM api_request_queue WHERE id = ?", item.Id);
            _insertedIds[item.Id] = insertedId;
            // Raised after the delete, so RemainingItems no longer counts this row.
            Processed(item, insertedId, true);
            return true;
        }

        /// <summary>Uploads one file of a saved call and drops its row; a file no longer on disk is dropped.</summary>
        private bool Upload(RequestQueueItemFile file, int callId)
        {
            if (File.Exists(file.fileName))
            {
                Dictionary<string, string> fields = new Dictionary<string, string>
                {
                    { "apikey", _apiKey }, { "call_id", callId.ToString() },
                    { "closure", IsClosure(file) ? "1" : "0" }, { "metadata", file.Request.ToString(Formatting.None) }
                };
                // Needs all three values: the closure file's name and both positions of this file.
                if (file.ClosureInfo.HasAllValues)
                {
                    fields["closure_file_name"] = file.ClosureInfo.FileName.ToString();
                }
                // Only a missing answer fails; a refused upload is treated as done and its row is
                // deleted below.
                if (API.ErrorOf(_api.SendFile("upload_file/", fields, file.fileName)) is Exception)
                {
                    return false;
                }
            }
            else
            {
                Log.Instance.WriteLog("Queued file is gone: " + file.fileName);
            }
            // Reached for an uploaded file and for a missing one, so neither is tried again.
            _db.Query("DELETE FROM api_request_queue_files WHERE id = ?", file.FileId);
            return true;
        }

        private void Processed(RequestQueueItem item, int insertedId, bool successful)
        {
            // RemainingItems is a fresh count from the table, using this queue's url filter.
            RequestProcessed?.Invoke(this, new RequestQueueItemProcessedEventArgs
            {
                RequestItemId = item.Id,
                InsertedEntryId = insertedId,
                WasSuccessful = successful,
                Url = item.Url,
                RemainingItems = getTasksWaitingForUpload()
            });
        }
    }

    /// <summary>
    /// A queue row in memory. Next fills Id, Url, Request and Files; Insert reads only the flags
    /// through the Int properties.
    /// </summary>
    public class RequestQueueItem
    {
        public int Id;
        public string Url;
        public List<RequestQueueItemFile> Files;
        public JObject Request;
        public DateTime Created;
        public bool WaitAction;
        public bool WaitFiles;
        public int ResourceId;
        public int retryCounter { get; set; }
        public bool RequestFailed;
        public string VektoriStatus;

        public JToken ClosureFileName { get; set; }

        public int waitActionInt
        {
            get
            {
                if (WaitAction) return 1;
                else return 0;
            }
        }
        public int waitFilesInt
        {
            get
            {
                if (WaitFiles) return 1;
                else return 0;
            }
        }
        public int RequestFailedInt
        {
            get
            {
                if (RequestFailed) return 1;
                else return 0;
            }
        }

        /// <summary>
        /// Empty defaults, so an item built without a request or files still has an object and a
        /// list to read.
        /// </summary>
        public RequestQueueItem()
        {
            Files = new List<RequestQueueItemFile>();
            Request = new JObject();
            retryCounter = 0;
        }
    }

    public class ClosureInfo
    {
        public JToken StartPosition { get; set; }
        public JToken EndPosition { get; set; }
        public JToken FileName { get; set; }

        public bool HasAllValues { get { return HasFileNameValue && HasPositions; } }
        /// <summary>
        /// The object cast makes this a plain reference test; a key that is present with a JSON
        /// null gives a token and counts as present.
        /// </summary>
        public bool HasFileNameValue { get { return (object)FileName != null; } }
        public bool HasPositions { get { return (object)StartPosition != null && (object)EndPosition != null; } }
        
    }

    public class RequestQueueItemFile
    {
        /// <summary>
        /// The full path on disk; Upload and DeleteClosureFiles check it with File.Exists.
        /// </summary>
        public string fileName;
        public ClosureInfo ClosureInfo { get; set; }
        public JObject Request;
        /// <summary>
        /// The id of the file's row in api_request_queue_files, used to delete that row.
        /// </summary>
        public int FileId;
    }

    public delegate void RequestQueueItemProcessedEventHandler(object sender, RequestQueueItemProcessedEventArgs e);

    /// <summary>
    /// InsertedEntryId is -1 and WasSuccessful false for a refused row; otherwise they hold the
    /// server's id and true.
    /// </summary>
    public class RequestQueueItemProcessedEventArgs : EventArgs
    {
        public int RequestItemId;
        public int InsertedEntryId;
        public bool WasSuccessful;
        public string Url;
        public int RemainingItems;
    }

    public delegate void RequestQueueNotRespondingEventHandler(object sender, EventArgs e);
}
