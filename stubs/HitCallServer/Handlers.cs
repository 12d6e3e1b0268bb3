// Stand-in for the HitCall company server (see README, "Stand-ins"): one handler per endpoint.
// Every answer is worked out from the server's state and the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HitCallServer
{
    public partial class Server
    {
        /// <summary>Added to the server's clock in check_client_version/ replies.</summary>
        public TimeSpan ClockOffset = TimeSpan.Zero;

        /// <summary>One line per endpoint: the relative url the client posts to, and its handler.</summary>
        private void Register()
        {
            _handlers["check_client_version/"] = CheckClientVersion;
            _handlers["installer/"] = Installer;
            _handlers["login/"] = Login;
            _handlers["logout/"] = Logout;
            _handlers["ping/"] = c => { User(c); return Ok(); };
            _handlers["get_campaigns/"] = GetCampaigns;
            _handlers["get_campaign_list/"] = GetCampaignList;
            _handlers["get_campaigns_by_ids/"] = GetCampaignsByIds;
            _handlers["get_tasks/"] = GetTasks;
            _handlers["get_open_tasks/"] = GetOpenTasks;
            _handlers["get_task/"] = GetTask;
            _handlers["release_locked_tasks/"] = ReleaseLockedTasks;
            _handlers["save_task/"] = SaveTask;
            _handlers["upload_file/"] = UploadFile;
            _handlers["update_contact_and_task/"] = UpdateContactAndTask;
            RegisterServices();
        }

        private object CheckClientVersion(Call call)
        {
            JObject client = (JObject)State["client"];
            Version mine, theirs;
            bool newer = Version.TryParse((string)client["version"], out mine)
                && Version.TryParse((string)call.Body["client_version"], out theirs) && mine > theirs;
            return Ok(new JObject
            {
                { "has_new_version", newer },
                { "version", client["version"] },
                { "installer_path", Url + "installer/" + client["installer_file"] },
                { "server_time", DateTime.UtcNow.Add(ClockOffset).ToString("o") }
            });
        }

        private object Installer(Call call)
        {
            JObject client = (JObject)State["client"];
            if (call.Path != "installer/" + client["installer_file"])
            {
                throw new Refusal("no such installer", 404);
            }
            return new FileReply { Content = Encoding.UTF8.GetBytes((string)client["installer"]) };
        }

        private object Login(Call call)
        {
            string name = (string)call.Body["username"];
            JObject user = Table("users").Children<JObject>().FirstOrDefault(u =>
                ((string)u["username"] == name || (string)u["email"] == name) && (string)u["password"] == (string)call.Body["password"]);
            if (user == null)
            {
                throw new Refusal("Wrong username or password", 401);
            }
            string key = Guid.NewGuid().ToString("N");
            Sessions[key] = (int)user["id"];

            JObject reply = (JObject)user.DeepClone();
            reply.Remove("username");
            reply.Remove("password");
            reply["api_key"] = key;
            // a user of the external CRM finds it on this server
            if ((string)reply["Domain"] == "{server}")
            {
                reply["Domain"] = Url;
            }
            reply["LoginExpires"] = DateTime.Now.AddHours(12).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Ok(new JObject { { "user", reply } });
        }

        private object Logout(Call call)
        {
            JObject user = User(call);
            ReleaseLocks((int)user["id"]);
            Sessions.Remove((string)call.Body["apikey"]);
            return Ok();
        }

        private void ReleaseLocks(int userId)
        {
            foreach (JObject task in Table("tasks").Children<JObject>().Where(t => (int?)t["locked_by"] == userId))
            {
                task["locked_by"] = null;
            }
        }

        private object GetCampaigns(Call call)
        {
            User(call);
            return Ok(new JObject { { "campaigns", new JArray(Table("campaigns")) } });
        }

        private object GetCampaignList(Call call)
        {
            User(call);
            JArray list = new JArray(Table("campaigns").Children<JObject>().Select(c => new JObject { { "id", c["id"] }, { "modified", c["modified"] } }));
            return Ok(new JObject { { "campaigns", list } });
        }

        private object GetCampaignsByIds(Call call)
        {
            User(call);
            List<int> ids = call.Body["ids"].Select(i => (int)i).ToList();
            return Ok(new JObject { { "campaigns", new JArray(Table("campaigns").Children<JObject>().Where(c => ids.Contains((int)c["id"]))) } });
        }

        /// <summary>A task as the client reads it: the task with its contact and the contact's notes.</summary>
        private JObject TaskJson(JObject task)
        {
            JObject contact = (JObject)(Find("contacts", (int)task["contact_id"]) ?? new JObject()).DeepClone();
            return new JObject
            {
                { "Id", task["id"] }, { "campaign_id", task["campaign_id"] }, { "call_list_id", task["call_list_id"] },
                { "status", task["status"] }, { "user_id", task["user_id"] }, { "dial_after", task["dial_after"] },
                { "dial_after_comment", task["dial_after_comment"] }, { "outcome", task["outcome"] }, { "sale", task["sale"] },
                { "Contact", contact }, { "Notes", NotesOf((int)task["contact_id"]) }
            };
        }

        private object GetTasks(Call call)
        {
            int me = (int)User(call)["id"];
            int campaignId = (int)call.Body["campaign_id"];
            string type = (string)call.Body["tasks_type"] ?? "all";
            bool fromAll = (bool?)call.Body["from_all_campaigns"] ?? false;
            bool showPublic = (bool?)call.Body["show_public"] ?? false;
            bool includePublic = (bool?)call.Body["include_public"] ?? false;
            IEnumerable<JObject> tasks = Table("tasks").Children<JObject>();

            JArray open = new JArray();
            JArray redials = new JArray();
            if (type != "redial")
            {
                open = new JArray(tasks.Where(t => (string)t["status"] == "Open" && (int)t["campaign_id"] == campaignId
                    && ((int?)t["locked_by"] == null || (int?)t["locked_by"] == me)).Select(TaskJson));
            }
            if (type != "active")
            {
                redials = new JArray(tasks.Where(t => ((string)t["status"] == "Redial" || (string)t["status"] == "Offer")
                    && (fromAll || (int)t["campaign_id"] == campaignId)
                    && ((int?)t["user_id"] == me || ((int?)t["user_id"] == null && (includePublic || (showPublic && (int)t["campaign_id"] == campaignId)))))
                    .Select(TaskJson));
            }
            return Ok(new JObject { { "tasks", open }, { "redials", redials } });
        }

        /// <summary>Open tasks changed since last_updated (all with none), and the ids that left the list since.</summary>
        private object GetOpenTasks(Call call)
        {
            User(call);
            int campaignId = (int)call.Body["campaign_id"];
            string since = (string)call.Body["last_updated"];
            IEnumerable<JObject> changed = Table("tasks").Children<JObject>().Where(t => (int)t["campaign_id"] == campaignId
                && (string.IsNullOrEmpty(since) || string.CompareOrdinal((string)t["modified"] ?? "", since) > 0));
            return Ok(new JObject
            {
                { "tasks", new JArray(changed.Where(t => (string)t["status"] == "Open").Select(TaskJson)) },
                { "deleted_ids", new JArray(changed.Where(t => (string)t["status"] != "Open").Select(t => t["id"])) },
                { "inactive_list_ids", new JArray() },
                { "waiting_list_ids", new JArray() },
                { "timestamp", Now() }
            });
        }

        private object GetTask(Call call)
        {
            int me = (int)User(call)["id"];
            JObject task = Find("tasks", (int)call.Body["task_id"]);
            if (task == null)
            {
                throw new Refusal("task not found", 404);
            }
            int? lockedBy = (int?)task["locked_by"];
            int? owner = (int?)task["user_id"];
            if ((lockedBy != null && lockedBy != me) || ((string)task["status"] == "Redial" && owner != null && owner != me))
            {
                throw new Refusal("task is reserved", 409);
            }
            if ((bool?)call.Body["reserve"] ?? false)
            {
                task["locked_by"] = me;
            }
            return Ok(new JObject { { "task", TaskJson(task) } });
        }

        private object ReleaseLockedTasks(Call call)
        {
            ReleaseLocks((int)User(call)["id"]);
            return Ok();
        }

        /// <summary>
        /// Records the call (or replaces an earlier one named by saved_call_id), sets the task's
        /// status from the chosen status's action, updates the contact, adds the comment as a note
        /// and books the chosen resources.
        /// </summary>
        private object SaveTask(Call call)
        {
            JObject user = User(call);
            JObject saved = Clean((JObject)call.Body.DeepClone());
            saved.Remove("apikey");
            JObject earlier = Find("calls", (int?)saved["saved_call_id"] ?? 0);
            int callId = earlier != null ? (int)earlier["id"] : NextId("calls");
            if (earlier != null)
            {
                earlier.Remove();
            }
            saved["id"] = callId;
            saved["user_id"] = user["id"];
            saved["saved"] = Now();
            Table("calls").Add(saved);

            JObject task = Find("tasks", (int?)saved["task_id"] ?? 0);
            if (task != null)
            {
                JObject campaign = Find("campaigns", (int)task["campaign_id"]);
                JObject status = campaign["Statuses"].Children<JObject>().FirstOrDefault(s => (string)s["id"] == (string)saved["status"]);
                if (status != null)
                {
                    ApplyStatus(task, status, saved, (int)user["id"]);
                }
                task["locked_by"] = null;
                task["modified"] = Now();
                if (saved["update_contact"] != null && saved["update_contact"]["contact"] is JObject)
                {
                    UpdateContact((int)task["contact_id"], (JObject)saved["update_contact"]["contact"]);
                }
                if (!string.IsNullOrEmpty((string)saved["comment"]))
                {
                    AddNote((int)task["contact_id"], (int)task["campaign_id"], (string)saved["comment"], Now(), "CallNote", (string)user["name"]);
                }
                Book(saved, task, callId);
            }
            return Ok(new JObject { { "call_id", callId } });
        }

        private void ApplyStatus(JObject task, JObject status, JObject saved, int userId)
        {
            task["outcome"] = status["Name"];
            switch ((string)status["action"])
            {
                case "Add_Call_Request":
                case "Add_Offer":
                    task["status"] = (string)status["action"] == "Add_Offer" ? "Offer" : "Redial";
                    task["dial_after"] = saved["dial_after"];
                    task["dial_after_comment"] = saved["comment"];
                    task["user_id"] = (int?)saved["is_personal_callrequest"] == 1 ? (int?)userId : null;
                    break;
                case "Set_As_Prospect":
                    task["status"] = "Prospect";
                    break;
                case "Return_To_List":
                case "Defined_Return_To_List":
                    task["status"] = "Open";
                    break;
                case "Delete_From_List":
                    task["status"] = "Closed";
                    break;
                default:
                    task["status"] = "Sale";
                    task["sale"] = saved["fields"];
                    break;
            }
        }

        private void Book(JObject saved, JObject task, int callId)
        {
            if (saved["booking_start_time"] == null || !(saved["booking_resources"] is JObject))
            {
                return;
            }
            JObject contact = Find("contacts", (int)task["contact_id"]);
            foreach (JProperty resource in ((JObject)saved["booking_resources"]).Properties())
            {
                Table("bookings").Add(new JObject
                {
                    { "id", NextId("bookings") }, { "booking_id", callId }, { "resource_id", resource.Value["resource_id"] },
                    { "start_time", saved["booking_start_time"] }, { "end_time", saved["booking_end_time"] },
                    { "title", Find("campaigns", (int)task["campaign_id"])["Name"] }, { "description", saved["comment"] },
                    { "contact_name", contact == null ? "" : string.IsNullOrEmpty((string)contact["company"]) ? (string)contact["name"] : (string)contact["company"] }
                });
            }
        }

        private void UpdateContact(int contactId, JObject changes)
        {
            JObject contact = Find("contacts", contactId);
            if (contact == null)
            {
                return;
            }
            foreach (JProperty p in changes.Properties().Where(p => p.Name != "id" && p.Name != "removed_numbers"))
            {
                contact[p.Name] = p.Value;
            }
            contact["updated"] = Now();
        }

        private void AddNote(int contactId, int campaignId, string note, string added, string type, string creator)
        {
            Table("notes").Add(new JObject
            {
                { "id", NextId("notes") }, { "contact_id", contactId }, { "campaign_id", campaignId },
                { "note", note }, { "note_added", added }, { "note_type", type }, { "note_creator", creator }
            });
        }

        /// <summary>Drops the "$type" members that the client's type-named serialization adds.</summary>
        private static JObject Clean(JObject o)
        {
            foreach (JProperty p in o.Descendants().OfType<JProperty>().Where(p => p.Name == "$type").ToList())
            {
                p.Remove();
            }
            return o;
        }

        /// <summary>Multipart: the file, the call id it belongs to and its metadata.</summary>
        private object UploadFile(Call call)
        {
            User(call);
            JObject savedCall = Find("calls", int.Parse((string)call.Body["call_id"] ?? "0"));
            if (savedCall == null || !call.Files.ContainsKey("file"))
            {
                throw new Refusal("call or file missing");
            }
            int id = NextId("files");
            Table("files").Add(new JObject
            {
                { "id", id }, { "call_id", savedCall["id"] }, { "file_name", call.FileNames["file"] }, { "size", call.Files["file"].Length },
                { "closure", call.Body["closure"] }, { "metadata", JObject.Parse((string)call.Body["metadata"] ?? "{}") }
            });
            Uploads[id] = call.Files["file"];
            return Ok(new JObject { { "file_id", id } });
        }

        private object UpdateContactAndTask(Call call)
        {
            int me = (int)User(call)["id"];
            JObject body = Clean((JObject)call.Body.DeepClone());
            JObject task = Find("tasks", (int)body["task_id"]);
            if (task == null)
            {
                throw new Refusal("task not found", 404);
            }
            if (body["contact"] is JObject)
            {
                UpdateContact((int)task["contact_id"], (JObject)body["contact"]);
            }
            if (body["sale"] is JObject)
            {
                task["sale"] = body["sale"];
            }
            if (body["redial"] is JObject)
            {
                task["dial_after"] = body["redial"]["dial_after"];
                task["dial_after_comment"] = body["redial"]["comment"];
                task["user_id"] = (int?)body["redial"]["is_personal"] == 1 ? (int?)me : null;
            }
            task["modified"] = Now();
            return Ok(new JObject { { "task", TaskJson(task) } });
        }
    }
}
