// Stand-in for the HitCall company server (see README, "Stand-ins"): the agent's statistics for
// one campaign, counted from the calls the agent saved there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace HitCallServer
{
    public partial class Server
    {
        /// <summary>
        /// Counts come from the statuses' actions; values from the order lines' totals; times in
        /// seconds from duration (the whole call) and online_duration (the talk). A call counts as
        /// reaching its contact when answered is "Yes".
        /// </summary>
        private object GetUserSummary(Call call)
        {
            JObject user = User(call);
            int campaignId = (int?)call.Body["campaign_id"] ?? 0;
            JObject campaign = Find("campaigns", campaignId);
            if (campaign == null)
            {
                throw new Refusal("no such campaign", 404);
            }
            List<JObject> calls = Table("calls").Children<JObject>()
                .Where(c => (int?)c["user_id"] == (int)user["id"] && (int?)c["campaign_id"] == campaignId).ToList();
            Func<JObject, string> action = c => (string)campaign["Statuses"].Children<JObject>()
                .Where(s => (string)s["id"] == (string)c["status"]).Select(s => s["action"]).FirstOrDefault();
            Func<JObject, string, double> seconds = (c, key) => Number(c[key]);
            Func<JObject, double> value = c => c["order_products"] is JObject
                ? ((JObject)c["order_products"]).Properties().Sum(p => Number(p.Value["total"])) : 0;

            List<JObject> sales = calls.Where(c => action(c) == "Add_Order").ToList();
            List<JObject> offers = calls.Where(c => action(c) == "Add_Offer").ToList();
            List<JObject> answered = calls.Where(c => (string)c["answered"] == "Yes").ToList();
            List<JObject> unanswered = calls.Except(answered).ToList();
            int contacts = answered.Select(c => (int?)c["task_id"]).Distinct().Count();
            double total = calls.Sum(c => seconds(c, "duration"));
            string today = DateTime.Now.ToString("yyyy-MM-dd");

            JObject summary = new JObject
            {
                { "id", user["id"] }, { "name", user["name"] }, { "group_id", null },
                { "calls_nr", calls.Count }, { "contacts_nr", contacts },
                { "prospects", calls.Count(c => action(c) == "Set_As_Prospect") },
                { "sales_nr", sales.Count }, { "offers_nr", offers.Count },
                { "bookings_nr", calls.Count(c => action(c) == "Add_Booking") },
                { "deleted_bookings_nr", 0 }, { "deleted_sales_nr", 0 },
                { "total_sale_values", sales.Sum(value) }, { "average_sale_values", sales.Count == 0 ? 0 : sales.Average(value) },
                { "total_offer_values", offers.Sum(value) }, { "average_offer_values", offers.Count == 0 ? 0 : offers.Average(value) },
                { "pull", contacts == 0 ? 0 : 100.0 * sales.Count / contacts },
                { "daily_talktime", calls.Where(c => ((string)c["dialed"] ?? "").StartsWith(today)).Sum(c => seconds(c, "online_duration")) },
                { "average_call_duration", calls.Count == 0 ? 0 : total / calls.Count },
                { "average_successful_call", answered.Count == 0 ? 0 : answered.Average(c => seconds(c, "duration")) },
                { "average_unsuccessful_call", unanswered.Count == 0 ? 0 : unanswered.Average(c => seconds(c, "duration")) },
                { "mean_time_between_sale", sales.Count == 0 ? 0 : total / sales.Count },
                { "duration", new JObject
                    {
                        { "total", total }, { "sales", sales.Sum(c => seconds(c, "duration")) },
                        { "online", calls.Sum(c => seconds(c, "online_duration")) }
                    } }
            };
            return Ok(new JObject { { "summary", summary } });
        }

        /// <summary>A number the client sent as a number or as text ("65", "20.00", or "20,00" under a
        /// culture with a decimal comma); 0 when absent.</summary>
        private static double Number(JToken token)
        {
            double number;
            return token != null && double.TryParse(token.ToString().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }
}
