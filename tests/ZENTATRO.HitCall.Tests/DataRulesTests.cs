/*
 * Checks how the data classes read and write JSON, how form field mappings reach contact
 * properties, how dates become cache text, how silence ends detected voice, and how the shared log
 * behaves under parallel writes. Each test builds its own objects. Only the log test touches
 * shared state, and it deletes the log before and after so that its counts see only its own lines.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Xunit;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.Tests
{
    /// <summary>
    /// The rules the caches and forms rest on.
    /// </summary>
    public class DataRulesTests
    {
        /// <summary>
        /// A quoted name matches whatever its case and a bare or quoted number maps to the member
        /// with that number. Any other name or number falls back to Unknown instead of failing the
        /// read.
        /// </summary>
        [Theory]
        [InlineData("\"add_call_request\"", Status.ActionType.Add_Call_Request)]
        [InlineData("\"Something_New\"", Status.ActionType.Unknown)]
        [InlineData("6", Status.ActionType.Add_Offer)]
        [InlineData("\"6\"", Status.ActionType.Add_Offer)]
        [InlineData("42", Status.ActionType.Unknown)]
        public void StatusActionsReadByNameOrNumberAndAnythingElseIsUnknown(string action, Status.ActionType expected)
        {
            // The action is spliced in raw, so the quoted cases arrive as JSON strings and the
            // bare ones as JSON numbers.
            var status = JsonConvert.DeserializeObject<Status>("{\"Id\":1,\"action\":" + action + "}");

            Assert.Equal(expected, status.Action);
            // written by its first name, so the cached JSON reads back the same
            string json = JsonConvert.SerializeObject(status);
            Assert.Equal(expected, JsonConvert.DeserializeObject<Status>(json).Action);
        }

        [Fact]
        public void ABookingAndOrderOutcomeIsAnOrderOrOffer()
        {
            // Add_Booking_And_Order counts with orders and offers, and IsNotOrderOrOffer must give
            // the opposite answer for the same value.
            var status = new Status { Action = Status.ActionType.Add_Booking_And_Order };

            Assert.True(Status.IsOrderOrOffer(status));
            Assert.False(Status.IsNotOrderOrOffer(status));
        }

        [Fact]
        public void AnAliasIsWrittenUnderTheNameItStandsFor()
        {
            var note = new Note("x", DateTime.MinValue, "Agent", NoteType.Redial);

            // Redial is written under the RedialCallNote name, not under its own.
            Assert.Contains("\"note_type\":\"RedialCallNote\"", JsonConvert.SerializeObject(note));
            // The dictionary key follows the aliased name, which speaks of contacts rather than
            // tasks.
            Assert.Equal("lng_fetchingcontactsfromserver", LoadingBarText.FetchingTasks.GetDictionaryKey());
        }

        [Fact]
        public void FormMappingsNameContactPropertiesBySnakeCase()
        {
            // Snake-case JSON keys land on the PascalCase properties, and GetFieldValue then reads
            // them back by the same snake-case name.
            var contact = JsonConvert.DeserializeObject<Contact>("{\"contact_1_phone\":\"040 1\",\"gsm\":\"050 2\"}");
            var fields = new[]
            {
                new Field { Name = "mobile", Value = "contact:gsm" },
                new Field { Name = "mobile", Value = "contact:contact_2_phone" },
                new Field { Name = "town", Value = "contact:town" }
            };

            Assert.Equal("Contact1Phone", Utils.ToPascalCase("contact_1_phone"));
            Assert.Equal("040 1", Utils.GetFieldValue(contact, "contact_1_phone"));
            // SetFieldValue takes the name first and the target object last, the reverse of
            // GetFieldValue.
            Utils.SetFieldValue("extra_varchar_1", "x", contact);
            Assert.Equal("x", contact.ExtraVarchar1);
            // the last field of a name wins
            Assert.Equal("contact:contact_2_phone", Utils.GetFieldByName("mobile", fields).Value);
            // A name is a phone field when a mapping under it points at a contact phone property;
            // town points at a plain property, so it is not.
            Assert.True("mobile".IsPhonenumberField(fields));
            Assert.False("town".IsPhonenumberField(fields));
        }

        [Fact]
        public void TheExternalCrmGetsTheContactApartFromItsContactPersons()
        {
            // JObject.Parse accepts the single-quoted JSON used here.
            var contact = Newtonsoft.Json.Linq.JObject.Parse("{'company':'Acme','contact_status_id':'2','contact_1_name':'Olli','contact_1_phone':'040','contact_2_name':'','contact_3_email':'x@y'}");

            // Every contact_N_ key is left out of the contact data, and the remaining keys keep
            // their order.
            Assert.Equal(new[] { "company", "contact_status_id" }, Contact.GetContactData(contact).Properties().Select(p => p.Name));
            // Persons are grouped by their number with the prefix dropped. Empty values are left
            // out, and person 2, whose only field was empty, leaves no entry at all.
            Assert.Equal("[{\"name\":\"Olli\",\"phone\":\"040\"},{\"email\":\"x@y\"}]", Contact.getContactPersonsData(contact).ToString(Formatting.None));
        }

        [Fact]
        public void CacheDatesAreMySqlTextAndTheHistoryCutOffSkipsWeekends()
        {
            // A Friday afternoon, so stepping by weekdays has to jump a weekend.
            var friday = new DateTime(2026, 12, 4, 15, 5, 9);

            Assert.Equal("2026-12-04 15:05:09", friday.DateTimeToMySQL());
            Assert.Equal(friday, "2026-12-04 15:05:09".ConvertDBStringToDateTime());
            // Text in any other layout gives DateTime.MinValue instead of an exception, and
            // MinValue in turn is written as an empty string.
            Assert.Equal(DateTime.MinValue, "4.12.2026 15:05".ConvertDBStringToDateTime());
            Assert.Equal(string.Empty, DateTime.MinValue.DateTimeToMySQL());
            // One weekday after a Friday is the following Monday. Nine weekdays back skip two
            // weekends and land on the Monday eleven days earlier.
            Assert.Equal(DayOfWeek.Monday, friday.AddWeekdays(1).DayOfWeek);
            Assert.Equal(new DateTime(2026, 11, 23, 15, 5, 9), friday.AddWeekdays(-9));
        }

        [Fact]
        public void ASummaryTimeOverADayKeepsItsHours()
        {
            // 90000 seconds is 25 hours, shown as 25:00:00 instead of rolling over into a day
            // count.
            Assert.Equal("25:00:00", JsonConvert.DeserializeObject<UserSummary>("{\"worktime\":90000}").Worktime);
        }

        [Fact]
        public void ABookingOnTheSameDayOfAnotherMonthIsAFullDayBooking()
        {
            // Start and end share the day of the month but fall in different months, two hours
            // apart on the clock.
            var booking = new ResourceTime { StartTimeStr = "2024-05-05 10:00:00", EndTimeStr = "2024-06-05 12:00:00" };

            Assert.True(booking.IsFullDayReserveStrict(480, 960));
            // A date between the two ends also counts as a full-day reserve.
            Assert.True(booking.IsFullDayReserve(new DateTime(2024, 5, 20), 480, 960));
        }

        /// <summary>16-bit packets of 160 samples at one level, as the microphone hands them on.</summary>
        static void Packets(AudioSync sync, int count, short level)
        {
            // Every two bytes get the level's BitConverter bytes, so all 160 samples carry the
            // same value. The one array is passed again for each packet.
            byte[] packet = new byte[320];
            for (int i = 0; i < packet.Length; i += 2)
                BitConverter.GetBytes(level).CopyTo(packet, i);
            for (int i = 0; i < count; i++)
                sync.VolumeDetection(packet, packet.Length);
        }

        [Fact]
        public void VoiceEndsOnlyAfterSevenSilentGroupsInARow()
        {
            var sync = new AudioSync();
            sync.ResetSilenceDetection();
            // Ten loud packets are enough to switch voice on.
            Packets(sync, 10, 16384);
            Assert.True(sync.VoiceActive);

            // speech whose first packet is loud and the rest quiet, each followed by a silent group
            for (int i = 0; i < 7; i++)
            {
                Packets(sync, 1, 16384);
                Packets(sync, 19, 0);
                Assert.True(sync.VoiceActive);
            }

            // With no loud packet to break the run, these quiet packets in a row finally end the
            // voice.
            Packets(sync, 70, 0);
            Assert.False(sync.VoiceActive);
        }

        [Fact]
        public void AnEmptySaleDiscountReadsAsZero()
        {
            // An empty sale_discount string must read as 0 instead of failing the conversion.
            var products = JsonConvert.DeserializeObject<Product[]>("[{\"id\":1,\"sale_discount\":\"\"},{\"id\":2,\"sale_discount\":\"15\"}]");

            Assert.Equal(new[] { 0, 15 }, products.Select(p => p.SaleDiscount));
            // A write and a read back keep the value 15.
            Assert.Equal(15, JsonConvert.DeserializeObject<Product>(JsonConvert.SerializeObject(products[1])).SaleDiscount);
        }

        [Fact]
        public void TheLogKeepsLinesFromEveryThreadUntilDeleted()
        {
            // The value is discarded; the property is read only so that its getter runs before the
            // log is used.
            _ = TestEnvironment.DataFolder;
            Log.Instance.DeleteLog();

            // Twenty writes run in parallel, and the count below needs every line whole and ending
            // in a newline.
            System.Threading.Tasks.Parallel.For(0, 20, i => Log.Instance.WriteLog("line " + i));
            Log.Instance.logException(new InvalidOperationException("broken"));

            string log = Log.Instance.ReadLog();
            Assert.Equal(20, Enumerable.Range(0, 20).Count(i => log.Contains("line " + i + Environment.NewLine)));
            Assert.Contains("System.InvalidOperationException: broken", log);
            Log.Instance.DeleteLog();
            // After deletion the log reads back as an empty string, not null.
            Assert.Equal(string.Empty, Log.Instance.ReadLog());
        }
    }
}
