// Stand-in for the HitCall company server (see README, "Stand-ins"): contacts, notes, SMS, chat,
// activity, problem reports, bookings, guides, attachments, and the external CRM under api/v1/...
// for users whose Domain is this server. One handler per endpoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HitCallServer
{
    public partial class Server
    {
        /// <summary>Access tokens of the external CRM and the user each belongs to.</summary>
        public readonly Dictionary<string, int> CrmTokens = new Dictionary<string, int>();

        private void RegisterServices()
        {
            _handlers["search_contacts/"] = SearchContacts;
            _handlers["query_contact/"] = QueryContact;
            _handlers["add_note/"] = c => AddNoteFor(c, (string)c.Body["note"], (string)c.Body["note_added"], "CallNote");
            _handlers["add_sms_note/"] = c => AddNoteFor(c, (string)c.Body["message"], (string)c.Body["date"], "SmsNote");
            _handlers["send_sms/"] = SendSms;
            _handlers["get_chat_users/"] = GetChatUsers;
            _handlers["get_unread_message_count/"] = c => Ok(new JObject { { "count", Messages((int)User(c)["id"]).Count(m => (int)m["to"] == (int)User(c)["id"] && (int)m["read"] == 0) } });
            _handlers["get_unread_messages/"] = c => Conversation(c, true);
            _handlers["get_messages/"] = c => Conversation(c, false);
            _handlers["send_message/"] = SendMessage;
            _handlers["insert_user_activity/"] = InsertUserActivity;
            _handlers["update_user_activity/"] = UpdateUserActivity;
            _handlers["get_user_summary/"] = GetUserSummary;
            _handlers["send_application_log/"] = SendApplicationLog;
            _handlers["get_resource_times/"] = GetResourceTimes;
            _handlers["get_resources"] = c => { User(c); return Ok(new JObject { { "resources", Table("resources") } }); };
            _handlers["get_downloadable_guides/"] = GetDownloadableGuides;
            _handlers["download_guide_file/"] = DownloadGuideFile;
            _handlers["download_campaign_attachment/"] = DownloadCampaignAttachment;

            _handlers["api/v1/auth/token"] = CrmToken;
            _handlers["api/v1/crm/contact-statuses"] = c => CrmList(c, "contact_statuses");
            _handlers["api/v1/vektori/users"] = c => CrmList(c, "users");
            _handlers["api/v1/producer/products"] = c => CrmList(c, "products");
            _handlers["api/v1/booking/resources"] = c => CrmList(c, "resources");
            _handlers["api/v1/booking/reservations"] = CrmReservations;
            _handlers["api/v1/crm/calls"] = c => CrmStore(c, "calls");
            _handlers["api/v1/crm/notes"] = c => CrmStore(c, "notes");
        }

        private static string Digits(string phone)
        {
            return new string((phone ?? "").Where(char.IsDigit).ToArray());
        }

        /// <summary>A phone number matches when the last nine digits agree (+358 40... and 040...).</summary>
        private static bool SameNumber(string a, string b)
        {
            string x = Digits(a), y = Digits(b);
            int n = Math.Min(9, Math.Min(x.Length, y.Length));
            return n > 0 && x.Substring(x.Length - n) == y.Substring(y.Length - n);
        }

        private IEnumerable<JObject> ContactsWithNumber(string phone)
        {
            return Table("contacts").Children<JObject>().Where(c =>
                new[] { "phone", "phone2", "gsm", "gsm2" }.Any(field => SameNumber((string)c[field], phone)));
        }

        private object SearchContacts(Call call)
        {
            User(call);
            string since = (string)call.Body["last_updated"] ?? "";
            string phone = (string)call.Body["phone"];
            IEnumerable<JObject> found = string.IsNullOrEmpty(phone) ? Table("contacts").Children<JObject>() : ContactsWithNumber(phone);
            Func<JObject, bool> changed = c => string.CompareOrdinal((string)c["updated"] ?? "", since) > 0;
            return Ok(new JObject
            {
                { "removed", new JArray(found.Where(c => (bool?)c["removed"] == true && changed(c))) },
                { "updated", new JArray(found.Where(c => (bool?)c["removed"] != true && changed(c))) },
                { "unchanged", new JArray(found.Where(c => (bool?)c["removed"] != true && !changed(c))) }
            });
        }

        private JArray NotesOf(int contactId)
        {
            return new JArray(Table("notes").Children<JObject>().Where(n => (int?)n["contact_id"] == contactId)
                .Select(n => new JObject { { "note", n["note"] }, { "note_added", n["note_added"] }, { "note_type", n["note_type"] }, { "note_creator", n["note_creator"] } }));
        }

        /// <summary>The contact with the number, its task (in the asked campaign when it has one there) and campaign; id 0 when none.</summary>
        private object QueryContact(Call call)
        {
            User(call);
            JObject contact = ContactsWithNumber((string)call.Body["phone"]).FirstOrDefault(c => (bool?)c["removed"] != true);
            if (contact == null)
            {
                return Ok(new JObject { { "contact", new JObject { { "id", 0 }, { "phone", call.Body["phone"] } } }, { "campaign", null }, { "notes", new JArray() }, { "task", null } });
            }
            int campaignId = (int?)call.Body["campaign_id"] ?? 0;
            JObject task = Table("tasks").Children<JObject>().Where(t => (int)t["contact_id"] == (int)contact["id"])
                .OrderBy(t => (int)t["campaign_id"] == campaignId ? 0 : 1).FirstOrDefault();
            JObject campaign = Find("campaigns", task != null ? (int)task["campaign_id"] : campaignId);
            return Ok(new JObject
            {
                { "contact", contact }, { "campaign", campaign }, { "notes", NotesOf((int)contact["id"]) }, { "task", task == null ? null : TaskJson(task) }
            });
        }

        private object AddNoteFor(Call call, string note, string added, string type)
        {
            JObject user = User(call);
            int contactId = (int?)call.Body["contact_id"] ?? 0;
            if (Find("contacts", contactId) == null || string.IsNullOrEmpty(note))
            {
                throw new Refusal("contact or note missing");
            }
            AddNote(contactId, (int?)call.Body["campaign_id"] ?? 0, note, added ?? Now(), type, (string)user["name"]);
            return Ok();
        }

        private object SendSms(Call call)
        {
            JObject user = User(call);
            if ((bool?)user["SmsEnabled"] != true)
            {
                throw new Refusal("SMS sending is not enabled for this user", 403);
            }
            string phone = (string)call.Body["phone"];
            if (Digits(phone).Length < 5 || string.IsNullOrEmpty((string)call.Body["message"]))
            {
                throw new Refusal("invalid phone number or empty message");
            }
            Table("sms").Add(new JObject
            {
                { "id", NextId("sms") }, { "user_id", user["id"] }, { "phone", phone }, { "message", call.Body["message"] },
                { "contact_id", call.Body["contact_id"] }, { "campaign_id", call.Body["campaign_id"] }, { "sent", Now() }
            });
            return Ok();
        }

        private IEnumerable<JObject> Messages(int me)
        {
            return Table("messages").Children<JObject>().Where(m => (int)m["from"] == me || (int)m["to"] == me);
        }

        /// <summary>A message as the user reads it: owner 1 when the user sent it.</summary>
        private static JObject MessageJson(JObject m, int me)
        {
            return new JObject { { "id", m["id"] }, { "owner", (int)m["from"] == me ? 1 : 0 }, { "To", m["to"] }, { "Body", m["body"] }, { "Datetime", m["datetime"] }, { "Read", m["read"] } };
        }

        /// <summary>Messages from the other user not read yet, marked read as they are given.</summary>
        private JArray TakeUnread(int me, int other)
        {
            List<JObject> unread = Messages(me).Where(m => (int)m["from"] == other && (int)m["read"] == 0).ToList();
            JArray reply = new JArray(unread.Select(m => MessageJson(m, me)));
            unread.ForEach(m => m["read"] = 1);
            return reply;
        }

        private object GetChatUsers(Call call)
        {
            int me = (int)User(call)["id"];
            JArray users = new JArray();
            foreach (JObject other in Table("users").Children<JObject>().Where(u => (int)u["id"] != me))
            {
                JObject last = Messages(me).LastOrDefault(m => (int)m["from"] == (int)other["id"] || (int)m["to"] == (int)other["id"]);
                users.Add(new JObject
                {
                    { "User", new JObject { { "Id", other["id"] }, { "Name", other["name"] }, { "Email", other["email"] } } },
                    { "Message", last == null ? null : MessageJson(last, me) }
                });
            }
            return Ok(new JObject { { "users", users } });
        }

        /// <summary>With onlyUnread the messages from the user not read yet, else the whole conversation; both mark it read.</summary>
        private object Conversation(Call call, bool onlyUnread)
        {
            int me = (int)User(call)["id"];
            int other = (int)call.Body["user_id"];
            if (onlyUnread)
            {
                return Ok(new JObject { { "messages", TakeUnread(me, other) } });
            }
            List<JObject> all = Messages(me).Where(m => (int)m["from"] == other || (int)m["to"] == other).ToList();
            JArray reply = new JArray(all.Select(m => MessageJson(m, me)));
            all.Where(m => (int)m["to"] == me).ToList().ForEach(m => m["read"] = 1);
            return Ok(new JObject { { "messages", reply } });
        }

        /// <summary>Stores the message and gives back the receiver's messages not read yet.</summary>
        private object SendMessage(Call call)
        {
            int me = (int)User(call)["id"];
            int to = (int?)call.Body["to"] ?? 0;
            if (Find("users", to) == null || string.IsNullOrEmpty((string)call.Body["body"]))
            {
                throw new Refusal("no such user or empty message");
            }
            Table("messages").Add(new JObject { { "id", NextId("messages") }, { "from", me }, { "to", to }, { "body", call.Body["body"] }, { "datetime", Now() }, { "read", 0 } });
            return Ok(new JObject { { "messages", TakeUnread(me, to) } });
        }

        private object InsertUserActivity(Call call)
        {
            JObject activity = StoreBody(call, "activities");
            return Ok(new JObject { { "id", activity["id"] } });
        }

        private object UpdateUserActivity(Call call)
        {
            JObject activity = Find("activities", (int?)call.Body["id"] ?? 0);
            if (activity == null || (int)activity["user_id"] != (int)User(call)["id"])
            {
                throw new Refusal("activity not found", 404);
            }
            activity["end_time"] = call.Body["end_time"];
            activity["duration"] = call.Body["duration"];
            return Ok();
        }

        private object SendApplicationLog(Call call)
        {
            JObject log = StoreBody(call, "logs");
            log["database_size"] = call.Files.ContainsKey("file") ? call.Files["file"].Length : 0;
            return Ok();
        }

        /// <summary>Stores the request's body, without the api key, as a new row of the user's.</summary>
        private JObject StoreBody(Call call, string table)
        {
            JObject row = (JObject)call.Body.DeepClone();
            row.Remove("apikey");
            row["id"] = NextId(table);
            row["user_id"] = User(call)["id"];
            Table(table).Add(row);
            return row;
        }

        /// <summary>Bookings of the resources that overlap start..end.</summary>
        private object GetResourceTimes(Call call)
        {
            User(call);
            List<int> ids = call.Body["resource_ids"].Select(i => (int)i).ToList();
            string start = (string)call.Body["start"], end = (string)call.Body["end"];
            JArray times = new JArray(Table("bookings").Children<JObject>()
                .Where(b => ids.Contains((int)b["resource_id"]) && string.CompareOrdinal((string)b["start_time"], end) < 0 && string.CompareOrdinal((string)b["end_time"], start) > 0)
                .Select(b => new JObject
                {
                    { "resource_id", b["resource_id"] }, { "booking_id", b["booking_id"] }, { "name", Find("resources", (int)b["resource_id"])?["name"] },
                    { "start_time", b["start_time"] }, { "end_time", b["end_time"] }, { "description", b["description"] }, { "title", b["title"] }, { "contact_name", b["contact_name"] }
                }));
            return Ok(new JObject { { "times", times } });
        }

        /// <summary>The guides in the asked language, and those for every language.</summary>
        private object GetDownloadableGuides(Call call)
        {
            User(call);
            string language = call.Headers["Accept-Language"];
            return Ok(new JObject
            {
                { "guides", new JArray(Table("guides").Children<JObject>().Where(g => g["language"] == null || (string)g["language"] == language)
                    .Select(g => new JObject { { "id", g["id"] }, { "title", g["title"] }, { "description", g["description"] } })) }
            });
        }

        private object DownloadGuideFile(Call call)
        {
            User(call);
            JObject guide = Find("guides", (int?)call.Body["guide_id"] ?? 0);
            if (guide == null)
            {
                throw new Refusal("guide not found", 404);
            }
            return new FileReply { Content = Encoding.UTF8.GetBytes((string)guide["content"]), ContentType = "application/pdf" };
        }

        /// <summary>Only an attachment of the campaign named in the request.</summary>
        private object DownloadCampaignAttachment(Call call)
        {
            User(call);
            JObject attachment = Find("attachments", (int?)call.Body["attachment_id"] ?? 0);
            if (attachment == null || (int)attachment["campaign_id"] != ((int?)call.Body["campaign_id"] ?? 0))
            {
                throw new Refusal("download not allowed", 403);
            }
            return new FileReply { Content = Encoding.UTF8.GetBytes((string)attachment["content"]) };
        }

        // ---- the external CRM ----

        private object CrmToken(Call call)
        {
            JObject user = Table("users").Children<JObject>().FirstOrDefault(u => u["Domain"].Type != JTokenType.Null
                && (string)u["email"] == (string)call.Body["email"] && (string)u["password"] == (string)call.Body["password"]);
            if (user == null)
            {
                throw new Refusal("invalid credentials", 401);
            }
            string token = Guid.NewGuid().ToString("N");
            CrmTokens[token] = (int)user["id"];
            return new JObject { { "access_token", token } };
        }

        private void CrmUser(Call call)
        {
            string header = call.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ") || !CrmTokens.ContainsKey(header.Substring(7)))
            {
                throw new Refusal("unauthenticated", 401);
            }
        }

        private JArray CrmTable(string name)
        {
            JObject crm = (JObject)State["crm"];
            if (crm[name] == null)
            {
                crm[name] = new JArray();
            }
            return (JArray)crm[name];
        }

        private object CrmList(Call call, string table)
        {
            CrmUser(call);
            return new JObject { { "data", CrmTable(table) } };
        }

        /// <summary>Reservations of the resources in filter[resource_id] that overlap filter[time_start]..filter[time_end].</summary>
        private object CrmReservations(Call call)
        {
            CrmUser(call);
            List<int> ids = (call.Query["filter[resource_id]"] ?? "").Split(',').Where(s => s.Length > 0).Select(int.Parse).ToList();
            DateTime start = DateTime.Parse(call.Query["filter[time_start]"]).ToUniversalTime();
            DateTime end = DateTime.Parse(call.Query["filter[time_end]"].TrimStart(',')).ToUniversalTime();
            return new JObject
            {
                { "data", new JArray(CrmTable("reservations").Children<JObject>().Where(r => ids.Contains((int)r["resource_id"])
                    && ((DateTime)r["time_start"]).ToUniversalTime() < end && ((DateTime)r["time_end"]).ToUniversalTime() > start)) }
            };
        }

        private object CrmStore(Call call, string table)
        {
            CrmUser(call);
            JObject item = (JObject)call.Body.DeepClone();
            item["id"] = CrmTable(table).Count + 1;
            CrmTable(table).Add(item);
            return new JObject { { "data", item } };
        }
    }
}
