/*
 * Exposes one call task's contact record to the UI as read-only string properties, most of which
 * return the matching field of _task.Contact unchanged. A few properties derive display text
 * instead: status and user ids become names looked up in campaign tables, a missing web address
 * becomes an empty string, and the call list name is looked up in the campaign's call lists. Task,
 * campaign and sales data all come in through the constructors, which pass them to the base view
 * model that holds _task and the campaign.
 */
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using System.Linq;

namespace ZENTATRO.HitCall.UI.ViewModels {
    /// <summary>
    /// Pass-through getters read _task.Contact each time they are called, so they show whatever the
    /// contact holds at that moment.
    /// </summary>
    public class ListTaskViewModel : TaskViewModel {
        /// <summary>
        /// These plain getters require _task and its Contact to be set; a null in either throws
        /// NullReferenceException, unlike CallListName, which checks for it.
        /// </summary>
        public string Name { get { return _task.Contact.Name; } }
        public string Company { get { return _task.Contact.Company; } }

        public string FirstName { get { return _task.Contact.Firstname; } }
        public string LastName { get { return _task.Contact.Lastname; } }

        /// <summary>
        /// Reads the name of the task itself, not the contact's Name property above.
        /// </summary>
        public string ContactName { get { return _task.Name; } }

        /// <summary>
        /// Billing and delivery address parts are kept as separate properties so each can be bound
        /// on its own.
        /// </summary>
        public string BillingAddress { get { return _task.Contact.BillingAddress; } }
        public string BillingCity { get { return _task.Contact.BillingCity; } }
        public string BillingCountry { get { return _task.Contact.BillingCountry; } }
        public string BillingPostalcode { get { return _task.Contact.BillingPostalcode; } }
        public string BillingEmail { get { return _task.Contact.BillingEmail; } }

        public string DeliveryAddress { get { return _task.Contact.DeliveryAddress; } }
        public string DeliveryCity { get { return _task.Contact.DeliveryCity; } }
        public string DeliveryCountry { get { return _task.Contact.DeliveryCountry; } }
        public string DeliveryPostalcode { get { return _task.Contact.DeliveryPostalcode; } }

        /// <summary>
        /// The four numbered contact-person groups each expose email, name, phone and title.
        /// </summary>
        public string Contact1Email { get { return _task.Contact.Contact1Email; } }
        public string Contact1Name { get { return _task.Contact.Contact1Name; } }
        public string Contact1Phone { get { return _task.Contact.Contact1Phone; } }
        public string Contact1Title { get { return _task.Contact.Contact1Title; } }

        public string Contact2Email { get { return _task.Contact.Contact2Email; } }
        public string Contact2Name { get { return _task.Contact.Contact2Name; } }
        public string Contact2Phone { get { return _task.Contact.Contact2Phone; } }
        public string Contact2Title { get { return _task.Contact.Contact2Title; } }

        public string Contact3Email { get { return _task.Contact.Contact3Email; } }
        public string Contact3Name { get { return _task.Contact.Contact3Name; } }
        public string Contact3Phone { get { return _task.Contact.Contact3Phone; } }
        public string Contact3Title { get { return _task.Contact.Contact3Title; } }

        public string Contact4Email { get { return _task.Contact.Contact4Email; } }
        public string Contact4Name { get { return _task.Contact.Contact4Name; } }
        public string Contact4Phone { get { return _task.Contact.Contact4Phone; } }
        public string Contact4Title { get { return _task.Contact.Contact4Title; } }
        /// <summary>
        /// Phone, second phone and two mobile numbers are returned exactly as stored, without any
        /// formatting.
        /// </summary>
        public string Phone { get { return _task.Contact.Phone; } }
        public string Phone2 { get { return _task.Contact.Phone2; } }
        public string Gsm { get { return _task.Contact.Gsm; } }
        public string Gsm2 { get { return _task.Contact.Gsm2; } }
        public string Age { get { return _task.Contact.Age; } }
        public string DateOfBirth { get { return _task.Contact.DateOfBirth; } }

        /// <summary>
        /// The remaining contact fields are also returned exactly as stored, with no checking or
        /// formatting.
        /// </summary>
        public string BusinessId { get { return _task.Contact.BusinessId; } }
        public string Email { get { return _task.Contact.Email; } }
        public string EinvoiceAddress { get { return _task.Contact.EinvoiceAddress; } }
        public string EinvoiceOperator { get { return _task.Contact.EinvoiceOperator; } }
        public string Email2 { get { return _task.Contact.Email2; } }
        public string Facebook { get { return _task.Contact.Facebook; } }
        public string Fax { get { return _task.Contact.Fax; } }
        public string Gender { get { return _task.Contact.Gender; } }
        public string GeneralDescription { get { return _task.Contact.GeneralDescription; } }
        public string ImportantMessage { get { return _task.Contact.ImportantMessage; } }
        public string MarketingManagerEmail { get { return _task.Contact.MarketingManagerEmail; } }
        public string MarketingManagerName { get { return _task.Contact.MarketingManagerName; } }
        public string MarketingManagerPhone { get { return _task.Contact.MarketingManagerPhone; } }
        public string OpeningHours { get { return _task.Contact.OpeningHours; } }
        public string Products { get { return _task.Contact.Products; } }
        public string Searchwords { get { return _task.Contact.Searchwords; } }
        public string Sector { get { return _task.Contact.Sector; } }
        public string SectorSpecified { get { return _task.Contact.SectorSpecified; } }
        public string ServicePhone { get { return _task.Contact.ServicePhone; } }
        public string ServicePhonePrice { get { return _task.Contact.ServicePhonePrice; } }
        public string Town { get { return _task.Contact.Town; } }
        public string VatId { get { return _task.Contact.VatId; } }
        public string Youtube { get { return _task.Contact.Youtube; } }
        public string Instagram { get { return _task.Contact.Instagram; } }
        public string Twitter { get { return _task.Contact.Twitter; } }
        public string Crm { get { return _task.Contact.Crm; } }
        public string DrivingInstructions { get { return _task.Contact.DrivingInstructions; } }

        /// <summary>
        /// Turns the stored status id into the status name held in the campaign's ContactStatuses
        /// table.
        /// </summary>
        public string ContactStatusId {
            get {
                // Returns null if there is no campaign, no status table or no stored id, so the
                // lookup and parse below never run in those cases.
                if (_cmpg == null || _cmpg.ContactStatuses == null || _task.Contact.ContactStatusId == null) return null;
                // The stored id is parsed as an int for each entry checked, so a non-numeric id
                // throws FormatException. When the lookup yields no name, the raw id is shown with
                // a '#' prefix, so id "7" gives "#7".
                return _cmpg.ContactStatuses.FirstOrDefault(x => x.Key == int.Parse(_task.Contact.ContactStatusId)).Value ?? "#" + _task.Contact.ContactStatusId;
            }
        }
        /// <summary>
        /// Uses the same lookup as ContactStatusId, this time against the campaign's ContactUsers
        /// table.
        /// </summary>
        public string ContactUserId {
            get {
                if (_cmpg == null || _cmpg.ContactUsers == null || _task.Contact.ContactUserId == null) return null;
                // The rules are the same as for status: a non-numeric id throws, and an id without
                // a name gives, for example, "#12".
                return _cmpg.ContactUsers.FirstOrDefault(x => x.Key == int.Parse(_task.Contact.ContactUserId)).Value ?? "#" + _task.Contact.ContactUserId;
            }
        }

        public string ContactTime { get { return _task.Contact.ContactTime; } }

        /// <summary>
        /// Binding code gets an empty string rather than null for a missing web address.
        /// </summary>
        public string Www {
            get {
                // Null and "" both return string.Empty; any other value is returned unchanged.
                if (string.IsNullOrEmpty(_task.Contact.Www)) return string.Empty;
                else return _task.Contact.Www;
            }
        }

        /// <summary>
        /// Returns an empty string unless every condition below holds and a matching list exists.
        /// </summary>
        public string CallListName {
            get {
                string callListName = string.Empty;
                // Checks that the campaign is set, showing call list names is enabled, it has call
                // lists, and the task and its contact exist. If any check fails, the empty default
                // is kept.
                if (Campaign != null && Campaign.ShowCallListNames && !Utils.IsEmptyArray(Campaign.CallLists) && _task != null && _task.Contact != null) {
                    // Matches the contact's CallListId against each list's Id. If ids repeat, the
                    // first match wins.
                    CallList callList = Campaign.CallLists.FirstOrDefault(x => x.Id == _task.Contact.CallListId);
                    if (callList != null) {
                        callListName = callList.Name;
                    }
                }
                return callListName;
            }
        }

        /// <summary>
        /// Returns the contact's raw CustomFields string, which is not parsed here.
        /// </summary>
        public string CustomFields {
            get { return _task.Contact.CustomFields; }
        }


        #region Extra Fields

        /// <summary>
        /// The comment and the numbered extra varchar and text fields are passed through unchanged.
        /// </summary>
        public string Comment { get { return _task.Contact.Comment; } }

        public string ExtraVarchar1 { get { return _task.Contact.ExtraVarchar1; } }
        public string ExtraVarchar2 { get { return _task.Contact.ExtraVarchar2; } }
        public string ExtraVarchar3 { get { return _task.Contact.ExtraVarchar3; } }
        public string ExtraVarchar4 { get { return _task.Contact.ExtraVarchar4; } }
        public string ExtraVarchar5 { get { return _task.Contact.ExtraVarchar5; } }
        public string ExtraVarchar6 { get { return _task.Contact.ExtraVarchar6; } }
        public string ExtraVarchar7 { get { return _task.Contact.ExtraVarchar7; } }
        public string ExtraVarchar8 { get { return _task.Contact.ExtraVarchar8; } }
        public string ExtraVarchar9 { get { return _task.Contact.ExtraVarchar9; } }
        public string ExtraVarchar10 { get { return _task.Contact.ExtraVarchar10; } }

        public string ExtraText1 { get { return _task.Contact.ExtraText1; } }
        public string ExtraText2 { get { return _task.Contact.ExtraText2; } }

        #endregion

        /// <summary>
        /// Creates the view model with no task and passes only the service and campaign to the
        /// base. ignoreHideNotes defaults to false.
        /// </summary>
        public ListTaskViewModel(IDialogService service, Campaign campaign, bool ignoreHideNotes = false) : base(service, campaign, ignoreHideNotes) { }
        /// <summary>
        /// Creates the view model with a task, so the contact getters above have a record to read.
        /// </summary>
        public ListTaskViewModel(IDialogService service, Task task, Campaign campaign, bool ignoreHideNotes = false) : base(service, task, campaign, ignoreHideNotes) { }
        /// <summary>
        /// Also passes a sales JObject to the base constructor; this class does not read it.
        /// </summary>
        public ListTaskViewModel(IDialogService service, Task task, Campaign campaign, JObject sales, bool ignoreHideNotes = false) : base(service, task, campaign, sales, ignoreHideNotes) { }

    }
}
