/*
 * Contact is filled by Json.NET from a contact object the server sends, and its static helpers
 * work on the same object in raw JToken form. ToString gives the name shown for the contact.
 * GetContactData keeps the contact's own keys, and getContactPersonsData regroups the flat
 * contact_N_* keys into one object per person. GetSalesData takes only "sale" and "products" from
 * a request object. None of the helpers read or change a Contact instance, so they can be called
 * with any JToken.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// A contact of a call list, as the server sends it. The JSON names are the server's
    /// snake_case keys; the properties are their Pascal-case forms, which Utils.GetFieldValue and
    /// SetFieldValue find from a form mapping such as "contact:contact_1_phone".
    /// </summary>
    public class Contact
    {
        /// <summary>
        /// Properties without JsonProperty are matched by Json.NET ignoring case, so the key "id"
        /// fills Id. A key with an underscore would not match its Pascal-case property, which is
        /// why those carry an explicit name.
        /// </summary>
        public int Id { get; set; }
        [JsonProperty("call_list_id")]
        public int CallListId { get; set; }

        /// <summary>
        /// These plain names work only because the server key is the property name in lower case,
        /// for example "company" to Company or "phone2" to Phone2.
        /// </summary>
        public string Company { get; set; }
        public string Name { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Phone { get; set; }
        public string Phone2 { get; set; }
        public string Gsm { get; set; }
        public string Gsm2 { get; set; }
        [JsonProperty("url_phonenumber")]
        public string UrlPhonenumber { get; set; }
        [JsonProperty("marketing_manager_name")]
        public string MarketingManagerName { get; set; }
        [JsonProperty("marketing_manager_email")]
        public string MarketingManagerEmail { get; set; }
        [JsonProperty("marketing_manager_phone")]
        public string MarketingManagerPhone { get; set; }

        /// <summary>
        /// The four contact persons arrive as flat numbered keys; getContactPersonsData turns the
        /// same keys into an array of person objects for the external sales system.
        /// </summary>
        [JsonProperty("contact_1_name")]
        public string Contact1Name { get; set; }
        [JsonProperty("contact_1_title")]
        public string Contact1Title { get; set; }
        [JsonProperty("contact_1_email")]
        public string Contact1Email { get; set; }
        [JsonProperty("contact_1_phone")]
        public string Contact1Phone { get; set; }
        [JsonProperty("contact_2_name")]
        public string Contact2Name { get; set; }
        [JsonProperty("contact_2_title")]
        public string Contact2Title { get; set; }
        [JsonProperty("contact_2_email")]
        public string Contact2Email { get; set; }
        [JsonProperty("contact_2_phone")]
        public string Contact2Phone { get; set; }
        [JsonProperty("contact_3_name")]
        public string Contact3Name { get; set; }
        [JsonProperty("contact_3_title")]
        public string Contact3Title { get; set; }
        [JsonProperty("contact_3_email")]
        public string Contact3Email { get; set; }
        [JsonProperty("contact_3_phone")]
        public string Contact3Phone { get; set; }
        [JsonProperty("contact_4_name")]
        public string Contact4Name { get; set; }
        [JsonProperty("contact_4_title")]
        public string Contact4Title { get; set; }
        [JsonProperty("contact_4_email")]
        public string Contact4Email { get; set; }
        [JsonProperty("contact_4_phone")]
        public string Contact4Phone { get; set; }

        public string Email { get; set; }
        public string Email2 { get; set; }
        public string Fax { get; set; }
        public string Www { get; set; }
        public string Facebook { get; set; }
        public string Twitter { get; set; }
        public string Instagram { get; set; }
        public string Youtube { get; set; }
        public string Crm { get; set; }
        public string Age { get; set; }
        public string Gender { get; set; }
        [JsonProperty("date_of_birth")]
        public string DateOfBirth { get; set; }
        [JsonProperty("business_id")]
        public string BusinessId { get; set; }
        [JsonProperty("vat_id")]
        public string VatId { get; set; }
        [JsonProperty("einvoice_address")]
        public string EinvoiceAddress { get; set; }
        [JsonProperty("einvoice_operator")]
        public string EinvoiceOperator { get; set; }

        [JsonProperty("billing_address")]
        public string BillingAddress { get; set; }
        [JsonProperty("billing_city")]
        public string BillingCity { get; set; }
        [JsonProperty("billing_country")]
        public string BillingCountry { get; set; }
        [JsonProperty("billing_email")]
        public string BillingEmail { get; set; }
        [JsonProperty("billing_method")]
        public string BillingMethod { get; set; }
        [JsonProperty("billing_postalcode")]
        public string BillingPostalcode { get; set; }
        [JsonProperty("delivery_address")]
        public string DeliveryAddress { get; set; }
        [JsonProperty("delivery_city")]
        public string DeliveryCity { get; set; }
        [JsonProperty("delivery_country")]
        public string DeliveryCountry { get; set; }
        [JsonProperty("delivery_method")]
        public string DeliveryMethod { get; set; }
        [JsonProperty("delivery_postalcode")]
        public string DeliveryPostalcode { get; set; }
        [JsonProperty("delivery_term")]
        public string DeliveryTerm { get; set; }
        [JsonProperty("payment_term")]
        public string PaymentTerm { get; set; }

        public string Town { get; set; }
        [JsonProperty("opening_hours")]
        public string OpeningHours { get; set; }
        [JsonProperty("driving_instructions")]
        public string DrivingInstructions { get; set; }
        [JsonProperty("general_description")]
        public string GeneralDescription { get; set; }
        public string Products { get; set; }
        public string Searchwords { get; set; }
        public string Sector { get; set; }
        [JsonProperty("sector_specified")]
        public string SectorSpecified { get; set; }
        [JsonProperty("service_phone")]
        public string ServicePhone { get; set; }
        [JsonProperty("service_phone_price")]
        public string ServicePhonePrice { get; set; }

        [JsonProperty("extra_text1")]
        public string ExtraText1 { get; set; }
        [JsonProperty("extra_text2")]
        public string ExtraText2 { get; set; }
        [JsonProperty("extra_varchar1")]
        public string ExtraVarchar1 { get; set; }
        [JsonProperty("extra_varchar2")]
        public string ExtraVarchar2 { get; set; }
        [JsonProperty("extra_varchar3")]
        public string ExtraVarchar3 { get; set; }
        [JsonProperty("extra_varchar4")]
        public string ExtraVarchar4 { get; set; }
        [JsonProperty("extra_varchar5")]
        public string ExtraVarchar5 { get; set; }
        [JsonProperty("extra_varchar6")]
        public string ExtraVarchar6 { get; set; }
        [JsonProperty("extra_varchar7")]
        public string ExtraVarchar7 { get; set; }
        [JsonProperty("extra_varchar8")]
        public string ExtraVarchar8 { get; set; }
        [JsonProperty("extra_varchar9")]
        public string ExtraVarchar9 { get; set; }
        [JsonProperty("extra_varchar10")]
        public string ExtraVarchar10 { get; set; }
        public string Comment { get; set; }
        [JsonProperty("important_message")]
        public string ImportantMessage { get; set; }

        /// <summary>
        /// "yyyy-MM-dd HH:mm".
        /// </summary>
        [JsonProperty("contact_time")]
        public string ContactTime { get; set; }
        /// <summary>
        /// Ids as text; null when the contact has none.
        /// </summary>
        [JsonProperty("contact_status_id")]
        public string ContactStatusId { get; set; }
        [JsonProperty("contact_user_id")]
        public string ContactUserId { get; set; }
        /// <summary>
        /// A JSON object as text, field name to value.
        /// </summary>
        [JsonProperty("custom_fields")]
        public string CustomFields { get; set; }
        [JsonProperty("external_id")]
        public string ExternalId { get; set; }
        /// <summary>
        /// JSON text from the external sales system: "fields", "bookings" and "info" or "orders".
        /// </summary>
        [JsonProperty("external_info")]
        public string ExternalInfo { get; set; }

        /// <summary>
        /// A language key shown with the contact; set locally, never by the server.
        /// </summary>
        public string InfoMessage { get; set; }

        /// <summary>
        /// The company if set, else the name, else first and last name.
        /// </summary>
        public override string ToString()
        {
            // Company wins when it is not null or empty, then Name; otherwise first and last name
            // are joined by a space. For example, Firstname "X" and Lastname null give "X ", and
            // both null give a single space.
            return !string.IsNullOrEmpty(Company) ? Company
                : !string.IsNullOrEmpty(Name) ? Name
                : string.Format("{0} {1}", Firstname, Lastname);
        }

        /// <summary>
        /// The key order here is the order of the keys in each person object that
        /// getContactPersonsData builds.
        /// </summary>
        private static readonly string[] _contactPersonKeys = new string[] { "name", "title", "email", "phone" };

        /// <summary>
        /// The contact's own keys for the external sales system, without the contact persons.
        /// </summary>
        public static JObject GetContactData(JToken contact)
        {
            // Returned empty when contact is null or is not an object, such as an array.
            JObject data = new JObject();
            if (contact is JObject)
            {
                // Every key starting with "contact_" is dropped except the three contact fields
                // named here, so only the numbered person keys are filtered out. For example,
                // {"company":"A","contact_1_name":"B","contact_time":"T"} keeps company and
                // contact_time. Keys such as custom_fields and external_info pass unchanged.
                foreach (JProperty p in ((JObject)contact).Properties().Where(p => !p.Name.StartsWith("contact_") || p.Name.Equals("contact_status_id") || p.Name.Equals("contact_user_id") || p.Name.Equals("contact_time")))
                {
                    // Keys are added in the order the source object lists them.
                    data.Add(p.Name, p.Value);
                }
            }
            return data;
        }

        /// <summary>
        /// The contact persons 1-4 that have any of name, title, email or phone, each as
        /// { name, title, email, phone }.
        /// </summary>
        public static JArray getContactPersonsData(JToken contact)
        {
            JArray persons = new JArray();
            // The type check in the loop condition makes a null or non-object input give an empty
            // array, so the name lookup below only runs on an object.
            for (int i = 1; contact is JObject && i <= 4; i++)
            {
                JObject person = new JObject();
                foreach (string key in _contactPersonKeys)
                {
                    // For i = 2 and key "email" this reads "contact_2_email"; an absent key gives
                    // null.
                    JToken value = contact[string.Format("contact_{0}_{1}", i, key)];
                    // A JSON null value prints as an empty string, so a null value and an empty
                    // string are both skipped, like an absent key.
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        person.Add(key, value);
                    }
                }
                // A person with none of the four keys filled is left out, so positions are not
                // kept. If only person 3 has data, it becomes the array's only element, at index
                // 0.
                if (person.HasValues)
                {
                    persons.Add(person);
                }
            }
            return persons;
        }

        /// <summary>
        /// The sale and its products from a task save request.
        /// </summary>
        public static JObject GetSalesData(JObject data)
        {
            // Only these two keys are copied from data, and every other key is left out. The
            // result feeds the sales part of a call written to the external CRM.
            return new JObject
            {
                { "sale", data["sale"] },
                { "products", data["products"] }
            };
        }
    }
}
