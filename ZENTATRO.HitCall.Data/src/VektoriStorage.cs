/*
 * Holds lookup data that other code assigns one piece at a time, and raises StorageReady once the
 * required pieces are present. Every property setter stores its value and then calls
 * CheckDataPrepared. That method takes a lock and returns early until five collections are
 * non-null. Once they are, it copies matching HitCall resource ids onto the general resources and
 * notifies subscribers. The file also declares the enums used across the data layer, many of which
 * give extra names to the same numbers.
 */
using Newtonsoft.Json;
using ZENTATRO.HitCall.Database;
using ZENTATRO.HitCall.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZENTATRO.HitCall.Data
{
    public delegate void StorageReadyHandler(object sender, EventArgs e);
    public class VektoriStorage : IVektoriStorage
    {
        /// <summary>
        /// _lock is static, so readiness checks in every VektoriStorage instance are serialized
        /// against one another, not only within one instance.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Raised inside the lock, so handlers run synchronously on the thread that made the
        /// assignment, and setters on other threads wait for them.
        /// </summary>
        public event StorageReadyHandler StorageReady;
        private Dictionary<int, string> _contactStatuses;
        /// <summary>
        /// Every setter has the same pattern: store, then re-check readiness. Setting a required
        /// collection to null makes later checks return early until it is set again.
        /// </summary>
        public Dictionary<int, string> ContactStatuses
        {
            get
            {
                return _contactStatuses;
            }
            set
            {
                _contactStatuses = value;
                CheckDataPrepared();
            }
        }
        private Dictionary<int, string> _contactUsers;
        public Dictionary<int, string> ContactUsers
        {
            get
            {
                return _contactUsers;
            }
            set
            {
                _contactUsers = value;
                CheckDataPrepared();
            }
        }
        private List<Resource> _resources;
        public List<Resource> Resources
        {
            get
            {
                return _resources;
            }
            set
            {
                _resources = value;
                CheckDataPrepared();
            }
        }
        private List<VektoriProduct> _products;
        public List<VektoriProduct> Products
        {
            get
            {
                return _products;
            }
            set
            {
                _products = value;
                CheckDataPrepared();
            }
        }
        private List<Resource> _hitcallResources;
        public List<Resource> HitCallResources
        {
            get
            {
                return _hitcallResources;
            }
            set
            {
                _hitcallResources = value;
                CheckDataPrepared();
            }
        }
        /// <summary>
        /// PaymentTerms, BillingMethods, DeliveryMethods, DeliveryTerms and VektoriFields are not
        /// part of the readiness test, yet their setters still run it. Once the five required
        /// collections exist, setting one of these re-maps the resources and raises StorageReady
        /// again.
        /// </summary>
        private Dictionary<int, string> _paymentTerms;
        public Dictionary<int, string> PaymentTerms
        {
            get
            {
                return _paymentTerms;
            }
            set
            {
                _paymentTerms = value;
                CheckDataPrepared();
            }
        }
        private Dictionary<int, string> _billingMethods;
        public Dictionary<int, string> BillingMethods
        {
            get
            {
                return _billingMethods;
            }
            set
            {
                _billingMethods = value;
                CheckDataPrepared();
            }
        }
        private Dictionary<int, string> _deliveryMethods;
        public Dictionary<int, string> DeliveryMethods
        {
            get
            {
                return _deliveryMethods;
            }
            set
            {
                _deliveryMethods = value;
                CheckDataPrepared();
            }
        }
        private Dictionary<int, string> _deliveryTerms;
        public Dictionary<int, string> DeliveryTerms
        {
            get
            {
                return _deliveryTerms;
            }
            set
            {
                _deliveryTerms = value;
                CheckDataPrepared();
            }
        }
        private List<Field> _vektoriFields;
        public List<Field> VektoriFields
        {
            get
            {
                return _vektoriFields;
            }
            set
            {
                _vektoriFields = value;
                CheckDataPrepared();
            }
        }
 
        public VektoriStorage()
        {
 
        }
 
        /// <summary>
        /// StorageReady fires on every call once all five collections are non-null, not only on the
        /// first such call.
        /// </summary>
        private void CheckDataPrepared()
        {
            lock (_lock)
            {
                if (_contactStatuses == null || _contactUsers == null || _resources == null || _products == null || _hitcallResources == null)
                    return;
                // Ids are mapped before the event is raised, so handlers see Resources with
                // HitCallResourceId already filled in.
                setHitCallResourceIds();
                if (StorageReady != null)
                    StorageReady(this, new EventArgs());
            }
        }
        /// <summary>
        /// Changes the Resource objects in place. Each one gets the Id of the first HitCall
        /// resource whose non-empty ResourceCode equals its own (case-sensitive), or 0 if none
        /// matches. For example, code "A1" against HitCall resources [{"", Id 3}, {"A1", Id 7},
        /// {"A1", Id 9}] gets 7, while a null code or "a1" gets 0.
        /// </summary>
        private void setHitCallResourceIds()
        {
            foreach(Resource itm in Resources)
            {
                Resource hc = HitCallResources.FirstOrDefault(x => !string.IsNullOrEmpty(x.ResourceCode) && x.ResourceCode.Equals(itm.ResourceCode));
                itm.HitCallResourceId = (hc != null) ? hc.Id : 0;
            }
        }
    }
    /// <summary>
    /// Values run 0 to 2. Default and FetchingTasks are extra names for none and
    /// lng_fetchingcontactsfromserver.
    /// </summary>
    public enum LoadingBarText
    {
        none, lng_loadingcontacts, lng_fetchingcontactsfromserver,
        Default = none,
        FetchingTasks = lng_fetchingcontactsfromserver
    }
 
    public enum TransportProtocol
    {
        UDP = 0,
        TCP = 1,
        NOT_SET = -1
    }
 
    /// <summary>
    /// Values run 0 to 6, as the trailing comments show. The task-view names are aliases, so
    /// Contact == CallNote, and the two can't both be case labels in one switch.
    /// </summary>
    [JsonConverter(typeof(TolerantEnumConverter))]
    public enum NoteType
    {
        EventNote,              // 0
        CallNote,               // 1
        RedialCallNote,			// 2
        OfferCallNote,			// 3
        SmsNote,                // 4
        ExternalNote,           // 5
        Unknown,                // 6
        // the names the task view uses
        Contact = CallNote,
        Redial = RedialCallNote,
        Offer = OfferCallNote,
        Other = EventNote,
        Sms = SmsNote,
        External = ExternalNote
    }
 
    /// <summary>
    /// GSM, GSMOnly and G2 are all 0, and Dual and Auto are 2 and 3, so converting a value to text
    /// may return any of its names.
    /// </summary>
    public enum SystemMode
    {
        G2 = 0,
        G3 = 1,
        G2Pref = 2,
        G3Pref = 3,
        NOT_SET = -1,
        // the names the settings, log and phone windows use
        GSMOnly = G2,
        UMTSOnly = G3,
        GSMPreferred = G2Pref,
        UMTSPreferred = G3Pref,
        GSM = G2,
        WCDMA = G3,
        Dual = G2Pref,
        Auto = G3Pref
    }
 
    /// <summary>
    /// There are only two values: OUT, Out, OutputDevice and ALL_OUT_DEVICES are 0, and IN is 1.
    /// </summary>
    public enum DeviceType
    {
        OutDevice=0,
        InDevice=1,
        // the names the settings, phone and player windows use
        OUT = OutDevice,
        Out = OutDevice,
        OutputDevice = OutDevice,
        ALL_OUT_DEVICES = OutDevice,
        IN = InDevice
    }
 
    /// <summary>
    /// Required equals Always (2) and Yes equals Order (1), so a test against Yes does not match
    /// Always.
    /// </summary>
    [JsonConverter(typeof(TolerantEnumConverter))]
    public enum RequiredType
    {
        No=0,
        Order=1,
        Always=2,
        Booking=3,
        Unknown=4,
        // the names the forms use
        NONE = No,
        ON_ORDER_OR_OFFER = Order,
        ALL = Always,
        ON_BOOKING = Booking,
        Required = Always,
        Yes = Order
    }
 
    /// <summary>
    /// Sale is 0, like Order; CustomFields and Task are both 2, like Contact_Extra; Template and
    /// TEMPLATE are 4.
    /// </summary>
    [JsonConverter(typeof(TolerantEnumConverter))]
    public enum TargetType
    {
        Order = 0,
        Contact = 1,
        Contact_Extra = 2,
        Booking = 3,
        Booking_Template = 4,
        Unknown = 5,
        // the names the forms and task lists use
        Sale = Order,
        CustomFields = Contact_Extra,
        Task = Contact_Extra,
        Template = Booking_Template,
        TEMPLATE = Booking_Template
    }
 
    public enum ReserveType
    {
        Normal = 0,
        New = 1,
        History = 2,
        Unimportant = 3
    }
 
    /// <summary>
    /// The first thirteen members are numbered 0 to 12 in declaration order, matching the type_id
    /// comments, so reordering them shifts every number. Later names are aliases; for example,
    /// Email is 8, like CheckboxText, and SENDSMS is 11, like Time.
    /// </summary>
    public enum FieldType
    {
        Text,											// type_id=0 FIELD_TYPE_TEXT
        TextHyperlink,									// type_id=1 FIELD_TYPE_TEXT_HYPERLINK
        Select,											// type_id=2 FIELD_TYPE_SELECT
        Textarea,										// type_id=3 FIELD_TYPE_TEXTAREA
        CheckBox,										// type_id=4 FIELD_TYPE_CHECKBOX
        Radio,											// type_id=5 FIELD_TYPE_RADIO
        Date,											// type_id=6 FIELD_TYPE_DATE
        Datetime,										// type_id=7 FIELD_TYPE_DATETIME
        CheckboxText,									// type_id=8 FIELD_TYPE_CHECKBOX_TEXT
        SmsCheckboxText,								// type_id=9 FIELD_TYPE_SMS_CHECKBOX_TEXT
        ListBox,										// type_id=10 FIELD_TYPE_LISTBOX
        Time,											// type_id=11 FIELD_TYPE_TIME
        Phone,											// type_id=12 FIELD_TYPE_PHONE
        // the names the form template selector uses
        TextInput = Text,
        TextHyperlinkInput = TextHyperlink,
        SelectInput = Select,
        TextareaInput = Textarea,
        CheckboxInput = CheckBox,
        RadioboxInput = Radio,
        DateInput = Date,
        DatetimeInput = Datetime,
        CheckboxTextInput = CheckboxText,
        SmsCheckboxTextInput = SmsCheckboxText,
        ListViewInput = ListBox,
        TimeInput = Time,
        TextPhoneInput = Phone,
        // the names the form and task view models use
        URL = TextHyperlink,
        StreetAddress = TextHyperlink,
        DROPDOWN = Select,
        SelectList = Select,
        SINGLE = Select,
        TextArea = Textarea,
        CHECKBOX = CheckBox,
        MULTIPLE = CheckBox,
        RADIOBUTTON = Radio,
        STATUS = Radio,
        DATE = Date,
        DATETIME = Datetime,
        DATEANDTIME = Datetime,
        Email = CheckboxText,
        Gsm = SmsCheckboxText,
        SENDSMS = Time,
        NumberToSms = Phone
    }
}
