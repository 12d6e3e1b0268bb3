using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using ZENTATRO.HitCall.Net;
using Server = HitCallServer.Server;

namespace ZENTATRO.HitCall.Tests
{
    /// <summary>The user summary window's request (API.GetUserSummary) against the stand-in server.</summary>
    public class UserSummaryTests : IDisposable
    {
        readonly Server server = new Server();
        readonly API api;

        public UserSummaryTests()
        {
            _ = TestEnvironment.DataFolder;
            server.Start();
            Environment.SetEnvironmentVariable(API.ServersSetting, "stand-in=" + server.Url);
            api = new API(new SQLiteDatabase()) { APIServer = API.GetAPIServers(false)[0] };
        }

        public void Dispose()
        {
            server.Stop();
        }

        static T Wait<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            start(value => done.TrySetResult(value));
            Assert.True(done.Task.Wait(15000), "no callback");
            return done.Task.Result;
        }

        [Fact]
        public void TheSummaryCountsTheAgentsOwnSavedCallsInTheCampaignAndAnUnknownCampaignGivesNull()
        {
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

            UserSummary summary = Wait<UserSummary>(cb => api.GetUserSummary(1, cb));
            var rows = summary.ListDetails();
            Assert.Equal(2, rows["lng_calls"]);
            Assert.Equal(1, rows["lng_contacts"]);
            Assert.Equal("1", rows["lng_sales"]);
            Assert.Equal("20.00", rows["lng_totalsalesvalue"]);
            Assert.Equal("100.00 %", rows["lng_pullpercent"]);
            Assert.Equal("00:01:15", rows["lng_totalcallduration"]);
            Assert.Equal("00:01:00", rows["lng_callonlineduration"]);
            Assert.Equal("00:01:00", rows["lng_dailytalktime"]);
            Assert.Equal("00:01:05", rows["lng_averagesuccessfulcallduration"]);
            Assert.Equal("00:00:10", rows["lng_averageunsuccessfulcall"]);

            Assert.Null(Wait<UserSummary>(cb => api.GetUserSummary(99, cb)));
        }
    }
}
