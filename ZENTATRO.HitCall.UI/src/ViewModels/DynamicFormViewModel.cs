/*
 * Wraps one form Field for data binding, presenting its stored string as text, a date with hour
 * and minute pickers, a choice list or a URL, according to the field type. Choice items are parsed
 * lazily from the model value, and clicks or typed text update SelectedValue, which resolves
 * SelectedId. GetValue builds the string reported for the field, and the IDataErrorInfo indexer
 * uses it with the current Status to set ValidField. The first value, selection, hour and minute
 * assigned are kept as originals so HasChanged can detect edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Validation state lives in ValidField, which the indexer sets on every run, and in
    /// CustomError, which SelectedItemText sets for typed text that matches no item.
    /// </summary>
    public class DynamicFormViewModel : ViewModelBase, IDataErrorInfo
    {
        private IDialogService _service;
        public bool ValidField { get; set; }
        public int CampaignId { get; set; }
        public int ContactId { get; set; }

        #region Commands

        private RelayCommand _selectValue;

        /// <summary>
        /// Returns a command that allows the user to pick a value.
        /// </summary>
        public ICommand SelectValue
        {
            get
            {
                if (_selectValue == null)
                {
                    // The parameter is whatever the view passes, and ItemClicked casts it by field
                    // type: an item name string for status and multiple-choice fields, a DateTime
                    // for date fields, a Uri for URL fields.
                    _selectValue = new RelayCommand(param => this.ItemClicked(param));
                }

                return _selectValue;
            }
        }

        #endregion Commands

        #region Properties

        /// <summary>
        /// Model that is being "viewmodeled".
        /// </summary>
        protected Field _model;

        /// <summary>
        /// Returns field name.
        /// </summary>
        public string Name
        {
            get
            {
                return _model.Name;
            }
            set
            {
                _model.Name = value;
                OnPropertyChanged("Name");
            }
        }

        #region SendSms
        private RelayCommand _sendSms;
        public ICommand SendSms
        {
            get
            {
                if (_sendSms == null)
                {
                    // Opens the SMS window with the current Value and the campaign and contact
                    // ids, so the owner must set CampaignId and ContactId before the command runs.
                    _sendSms = new RelayCommand(param => _service.OpenAsWindow(ZENTATROWindow.SendSms, this.Value, CampaignId, ContactId));
                }

                return _sendSms;
            }
        }
        #endregion


        /// <summary>
        /// Returns field display name, which defaults to field name if not set explicitly.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // Only null falls back to Name; an empty display name is returned as it is.
                if (_model.DisplayName == null)
                {
                    return Name;
                }
                return _model.DisplayName;
            }
            set
            {
                if (_model.DisplayName == value) return;
                _model.DisplayName = value;
                OnPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// Returns field target.
        /// </summary>
        public TargetType Target
        {
            get
            {
                return _model.Target;
            }
        }

        private List<TimeItem> _timeSource;
        public List<TimeItem> TimeSource
        {
            get { return _timeSource; }
            set
            {
                _timeSource = value;
                OnPropertyChanged("TimeSource");
            }
        }

        private List<TimeItem> _timeMinuteSource;
        public List<TimeItem> TimeMinuteSource
        {
            get { return _timeMinuteSource; }
            set
            {
                _timeMinuteSource = value;
                OnPropertyChanged("TimeMinuteSource");
            }
        }
        /// <summary>
        /// "-1" marks an hour that was never set; GetValue treats it as "00" and GetDateTimeValue
        /// adds no hours for it.
        /// </summary>
        private string _datetimehourvalue = "-1";
        public string DateTimeHourValue
        {
            get
            {
                return _datetimehourvalue;
            }
            set
            {
                // Null becomes "00", so a cleared picker still yields a parseable hour; the first
                // value set while the original is still "-1" becomes the baseline HasChanged
                // compares against.
                if (value == null) value = "00";
                if (_datetimehourOriginal.Equals("-1")) _datetimehourOriginal = value;
                _datetimehourvalue = value;
                OnPropertyChanged("DateTimeHourValue");
            }
        }
        private string _datetimeminutevalue = "-1";
        public string DateTimeMinuteValue
        {
            get
            {
                return _datetimeminutevalue;
            }
            set
            {
                // Same rules as the hour: null becomes "00", and the first assignment is recorded
                // as the original minute.
                if (value == null) value = "00";
                if (_datetimeminuteOriginal.Equals("-1")) _datetimeminuteOriginal = value;

                _datetimeminutevalue = value;
                OnPropertyChanged("DateTimeMinuteValue");
            }
        }
        /// <summary>
        /// The flag makes only the first Value assignment, even a null one, the baseline for
        /// HasChanged; later assignments leave _valueOriginal untouched.
        /// </summary>
        protected bool _valueOriginalSet;
        protected string _valueOriginal;

        private string _datetimehourOriginal = "-1";
        private string _datetimeminuteOriginal = "-1";

        /// <summary>
        /// Returns or sets field value.
        /// </summary>
        public virtual string Value
        {
            get
            {
                // Send-SMS fields keep their date in DateValue rather than in the model, so Value
                // is derived from it; DateTime.MinValue, the unset default, reads as empty.
                if (Type == FieldType.SENDSMS)
                {
                    if (DateValue.Equals(DateTime.MinValue)) return string.Empty;
                    return DateValue.ToShortDateString();
                }

                return _model.Value;
            }
            set
            {
                if (!_valueOriginalSet)
                {
                    _valueOriginal = value;
                    _valueOriginalSet = true;
                }
                // Values is raised too because choice items are parsed from the model value,
                // although a collection already built is not rebuilt by this.
                _model.Value = value;
                this.OnPropertyChanged("Value");
                this.OnPropertyChanged("Values");

            }
        }

        #region new sms stuff

        DateTime _dateValue;
        public DateTime DateValue
        {
            get
            {
                return _dateValue;
            }
            set
            {
                if (_dateValue.Equals(value)) return;

                _dateValue = value;
                // Raises Value rather than DateValue because Value is what send-SMS fields expose;
                // an equal date returns early and raises nothing.
                OnPropertyChanged("Value");
            }
        }

        
        #endregion

        /// <summary>
        /// Prefers the model's selected value, falls back to the raw value, and never returns null.
        /// </summary>
        public string GetFieldName()
        {
            if (_model.SelectedValue != null)
            {
                return _model.SelectedValue;
            }
            return _model.Value != null ? _model.Value : string.Empty;
        }

        /// <summary>
        /// Returns or sets possible values.
        /// </summary>
        private ObservableCollection<SelectableItem> values;
        /// <summary>
        /// Replaces any parsed items with ones built from the dictionary, keys becoming Ids:
        /// {3:"Yes", 4:"No"} gives Yes(3) and No(4). Because the field is non-null afterwards, the
        /// Values getter no longer parses the model value.
        /// </summary>
        public void SetValues(Dictionary<int, string> source)
        {
            values = new ObservableCollection<SelectableItem>();
            foreach (var d in source)
            {
                Values.Add(new SelectableItem { Name = d.Value, Id = d.Key});
            }
            this.OnPropertyChanged("Values");
        }
        public ObservableCollection<SelectableItem> Values
        {
            get
            {
                // Built once on first read and then cached; a null model value returns null
                // without caching, so a later read tries again.
                if (values == null)
                {
                    if (_model.Value == null)
                    {
                        return null;
                    }

                    values = new ObservableCollection<SelectableItem>();

                    // The model value lists the options, then optionally a pipe and the selected
                    // ones, both separated by semicolons: "A;B;C|B" gives items A, B and C with B
                    // selected.
                    List<string> valueSplit = _model.Value.Split('|').ToList();
                    string value = valueSplit[0];
                    if (valueSplit.Count > 1)
                    {
                        valueSplit.RemoveAt(0);
                        // An existing selection takes precedence over the embedded one, which is
                        // also stored as the original for HasChanged. values is already assigned
                        // here, so the setter's id lookup reads the still-empty collection instead
                        // of parsing again, and SelectedId stays null.
                        if (SelectedValue == null)
                        {
                            SelectedValue = string.Join(";", valueSplit);
                            _selectedValueOriginal = SelectedValue;
                        }
                    }
                    List<string> items = value.Split(';').ToList();
                    // An optional single-choice field gets a blank first item so the user can
                    // choose nothing.
                    if ((Type == FieldType.SINGLE) && (Required == RequiredType.NONE))
                    {
                        items.Insert(0, string.Empty);
                    }

                    foreach (var item in items)
                    {
                        var selectableItem = new SelectableItem { Name = item };
                        if (SelectedValue != null)
                        {
                            // Matching is by exact name against each semicolon-separated selected
                            // entry; items parsed here keep Id 0.
                            bool selected = SelectedValue.Split(';').ToList().Contains(item);
                            if (selected)
                            {
                                selectableItem.IsSelected = true;
                            }
                            else
                            {
                                selectableItem.IsSelected = false;
                            }
                        }
                        else
                        {
                            selectableItem.IsSelected = false;
                        }
                        values.Add(selectableItem);
                    }
                }

                return values;
            }
        }

        private string _selectedValueOriginal;
        private bool _selectedValueOriginalSet;
        private string selectedValue;
        public string SelectedValue
        {
            get
            {
                return selectedValue;
            }
            set
            {
                // The first assignment is always accepted and recorded as the original; later ones
                // equal to the current value do nothing.
                if (_selectedValueOriginalSet && (value == selectedValue)) return;
                if (!_selectedValueOriginalSet)
                {
                    _selectedValueOriginal = value;
                    _selectedValueOriginalSet = true;
                }

                selectedValue = value;
                // SelectedId gets a value only when an item with that name has a positive Id,
                // which only items from SetValues can have; otherwise it is null.
                SelectedId = GetSelectedId(value);
                this.OnPropertyChanged("SelectedValue");
                this.OnPropertyChanged("Values");
            }
        }

        public SelectableItem GetSelectableItemByName(string name)
        {
            // FirstOrDefault gives null when nothing matches; all three lookups need Values to be
            // non-null.
            return Values.Where(x => x.Name.Equals(name)).FirstOrDefault();
        }
        public SelectableItem GetSelectableItemById(int id)
        {
            return Values.Where(x => x.Id == id).FirstOrDefault();
        }
        public SelectableItem GetSelectableItemById(string id)
        {
            // Compares the id's decimal text, so "07" does not match id 7.
            return Values.Where(x => x.Id.ToString().Equals(id)).FirstOrDefault();
        }
        public int? GetSelectedId(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var item = GetSelectableItemByName(name);
            if (item != null && item.Id > 0)
            {
                return item.Id;
            }
            return null;
        }
        public int? SelectedId
        {
            get;
            set;
        }

        private bool _ignoreValueChanged = false;
        public bool IgnoreValueChanged
        {
            get
            {
                return _ignoreValueChanged;
            }
            set
            {
                // Once true it can never be reset, and HasChanged then reports no change for the
                // rest of this instance's life.
                if (_ignoreValueChanged) return;
                _ignoreValueChanged = value;
            }
        }

        public bool HasChanged()
        {
            if (IgnoreValueChanged) return false;

            if (Type == FieldType.DATETIME)
            {
                // Date-time fields are compared by date, hour and minute.
                return (this._valueOriginal != this.Value) || (_datetimehourOriginal != DateTimeHourValue) || (_datetimeminuteOriginal != DateTimeMinuteValue);
            }

            if (this._valueOriginal != this.Value)
            {
                if (this.Value.StartsWith("http://"))
                {
                    return this._valueOriginal != this.Value.Substring(7);
                }
                else if (this.Value.StartsWith("https://"))
                {
                    return this._valueOriginal != this.Value.Substring(8);
                }
                return true;
            }
            // Reached only when Value is unchanged; compares with the selection recorded by the
            // first SelectedValue assignment or parsed in Values.
            if (this._selectedValueOriginal != this.selectedValue)
            {
                return true;
            }
            return false;
        }

        private bool SelectedValueExists(string value)
        {
            // An item matches when its name equals the text, or when the text parses as an integer
            // equal to its Id, so both names and the id strings GetValue returns are accepted.
            if (Values == null || Values.Count < 1) return false;

            foreach (var item in Values)
            {
                if (item.Name.Equals(value))
                {
                    return true;
                }
                else
                {
                    int intvalue = 0;
                    if (int.TryParse(value, out intvalue))
                    {
                        if (item.Id.Equals(intvalue)) 
                        {
                            return true;
                        }
                    }
                }
            }
            return false; 
        }

        /// <summary>
        /// Returns or sets field requiredness.
        /// </summary>
        public RequiredType Required
        {
            get
            {
                return _model.IsRequired;
            }
            set
            {
                _model.IsRequired = value;
                OnPropertyChanged("Required");
            }
        }

        /// <summary>
        /// Returns field type.
        /// </summary>
        public FieldType Type
        {
            get
            {
                return _model.Type;
            }
        }

        /// <summary>
        /// Returns or sets field enabled status.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _model.Enabled;
            }
            set
            {
                _model.Enabled = value;
                OnPropertyChanged("Enabled");
            }
        }
        private bool _isEditable;
        /// <summary>
        /// returns or sets field editable status.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return _isEditable;
            }
            set
            {
                if (_isEditable == value) return;
                _isEditable = value;
                OnPropertyChanged("IsEditable");
            }
        }
        #endregion Properties
        #region Creation

        /// <summary>
        /// Initializes a new instance of the DynamicFormViewModel class.
        /// </summary>
        public DynamicFormViewModel(Field field, IDialogService service)
        {
            // The field and service are stored before the notifications, so any listener reading
            // Value, Values or SelectedValue reads the new model.
            _model = field;
            _service = service;

            IsEditable = false;


            this.OnPropertyChanged("Value");
            this.OnPropertyChanged("Values");
            this.OnPropertyChanged("SelectedValue");
        }


        /// <summary>
        /// Adds the picked hour and minute to DateValue, skipping any part still "-1" or not
        /// numeric: DateValue at midnight with "14" and "35" gives 14:35.
        /// </summary>
        public virtual DateTime GetDateTimeValue()
        {
            DateTime dt = DateValue;
            if (!DateTimeHourValue.Equals("-1"))
            {
                int hour = 0;
                if (int.TryParse(DateTimeHourValue, out hour))
                {
                    dt = dt.AddHours(hour);
                }
            }
            if (!DateTimeMinuteValue.Equals("-1"))
            {
                int minute = 0;
                if (int.TryParse(DateTimeMinuteValue, out minute))
                {
                    dt = dt.AddMinutes(minute);
                }
            }
            return dt;
        }

        #endregion //Creation

        #region Methods


        /// <summary>
        /// Generates a value for the field.
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        public virtual string GetValue(string column = "")
        {
            // Date fields pass the stored string through Utils to a localized short date; any
            // parse failure yields an empty string instead of an exception.
            if (Type == FieldType.DATE)
            {
                if (string.IsNullOrEmpty(Value)) return string.Empty;
                try
                {
                    return Utils.ToLocalizedShortDateString(Utils.ConvertStringToDateTime(Value));
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            else if (Type == FieldType.DATETIME)
            {
                if (string.IsNullOrEmpty(Value)) return string.Empty;
                try
                {
                    DateTime dt = Utils.ConvertStringToDateTime(Value);
                    // Unset parts become "00". For the "contact_time" column the time is added to
                    // the date and formatted by Utils.DateTimeToMySQL; any other column gets the
                    // localized date followed by hour:minute, such as "14:35".
                    string hour = (!DateTimeHourValue.Equals("-1")) ? DateTimeHourValue : "00";
                    string minute = (!DateTimeMinuteValue.Equals("-1")) ? DateTimeMinuteValue : "00";
                    if (column.Equals("contact_time")) {
                        dt = dt.AddHours(int.Parse(hour));
                        dt = dt.AddMinutes(int.Parse(minute));
                        return Utils.DateTimeToMySQL(dt);
                    }
                    return string.Format("{0} {1}:{2}", Utils.ToLocalizedShortDateString(dt), hour, minute);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            else if (Type == FieldType.SENDSMS)
            {
                if (string.IsNullOrEmpty(Value)) return string.Empty;
                try
                {
                    // Send-SMS fields format DateValue rather than the model string, since Value
                    // for this type is itself derived from DateValue.
                    String hour = (!DateTimeHourValue.Equals("-1")) ? DateTimeHourValue : "00";
                    String minute = (!DateTimeMinuteValue.Equals("-1")) ? DateTimeMinuteValue : "00";
                    return string.Format("{0} {1}:{2}", Utils.ToLocalizedShortDateString(DateValue), hour, minute);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            else if (Type == FieldType.STATUS || Type == FieldType.MULTIPLE || Type == FieldType.SINGLE)
            {
                // Choice fields report the selected item's id when one resolved, otherwise the
                // selected text, such as "B" or "A;C" for a multiple selection.
                if (SelectedValue == null) return string.Empty;
                if (!SelectedId.HasValue) return SelectedValue;
                return SelectedId.Value.ToString();
            }
            else
            {
                if (Value != null)
                {
                    return Value;
                }
            }
            return string.Empty;
        }
        #endregion
        public void ItemClicked(object value)
        {
            // A status pick replaces the selection; an empty pick, such as the blank item, clears
            // it to null.
            if (Type == FieldType.STATUS)
            {
                SelectedValue = (string)value;

                if (string.IsNullOrEmpty(SelectedValue))
                {
                    SelectedValue = null;
                }
            }

            if (Type == FieldType.MULTIPLE)
            {
                // add string
                if (!string.IsNullOrEmpty(SelectedValue))
                {
                    // Toggles the clicked item in the sorted semicolon list: with "A;C" selected,
                    // clicking "B" gives "A;B;C" and clicking "A" gives "C"; removing the last
                    // item clears the selection to null.
                    List<string> list = SelectedValue.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
                    string item = (string)value;
                    if (list.Contains(item))
                    {
                        list.Remove(item);
                    }
                    else
                    {
                        list.Add(item);
                    }
                    list.Sort();
                        
                    
                    SelectedValue = string.Join(";", list);

                    if (string.IsNullOrEmpty(SelectedValue))
                    {
                        SelectedValue = null;
                    }
                }
                else
                {
                    // With nothing selected yet, the clicked item becomes the whole selection,
                    // since null concatenated with text is that text.
                    if (!string.IsNullOrEmpty((string)value))
                    {
                        SelectedValue += string.Format("{0}", (String)value);
                    }
                }
            }
            if (Type == FieldType.DATE || Type == FieldType.DATETIME)
            {
                // Date clicks carry a DateTime, stored in Value as a localized short date string.
                Value = Utils.ToLocalizedShortDateString((DateTime)value);
            }
            if (Type == FieldType.URL)
            {
                try
                {
                    // Opens the URL with the system's default handler; any failure, including a
                    // parameter that is not a Uri, is swallowed.
                    Process.Start(new ProcessStartInfo(((Uri)value).AbsoluteUri));
                }
                catch (Exception)
                {
                }
            }
        }
        protected Status status;
        /// <summary>
        /// Stores the status that decides ON_ORDER_OR_OFFER and ON_BOOKING requirements, runs the
        /// indexer once so ValidField updates immediately, then raises the bound properties so the
        /// view asks for their errors again.
        /// </summary>
        public void triggerValidation(Status status)
        {
            string sname = status != null ? status.Name : String.Empty;
            this.status = status;
            string s = this["Value"];
            this.OnPropertyChanged("Value");
            this.OnPropertyChanged("Values");
            this.OnPropertyChanged("SelectedValue");
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// No object-level error is reported; all validation goes through the indexer.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        string _customError;
        public string CustomError
        {
            get
            {
                return _customError;
            }
            set
            {
                _customError = value;
                OnPropertyChanged("CustomError");
            }
        }

        public string SelectedItemText
        {
            get
            {
                return _selectedItemText;
            }
            set
            {
                // Text matching neither an item name nor an id clears the selection, marks the
                // field invalid and sets CustomError; matching text becomes the selection and
                // clears the error. The typed text is kept in both cases.
                if (!SelectedValueExists(value))
                {
                    _selectedItemText = value;
                    SelectedValue = null;
                    this.ValidField = false;
                    CustomError = App.DialogService.Lang("lng_selectionisinvalid");
                }
                else 
                {
                    _selectedItemText = value;
                    SelectedValue = value;
                    CustomError = null;
                }


            }
        }

        private string _selectedItemText;
        #region SetDateTimeFieldValues

        /// <summary>
        /// Sets datetimehourvalue and datetimeminutevalue,
        /// from datetime string, which we get from the form server
        /// eg. "2013-01-01 15:15"
        /// </summary>
        /// <param name="datetimestring"></param>
        public void SetDateTimeFieldValues(string datetimestring)
        {
            try
            {
                // Empty input resets both pickers, which the setters turn into "00".
                if (string.IsNullOrEmpty(datetimestring))
                {
                    this.DateTimeHourValue = null;
                    this.DateTimeMinuteValue = null;
                    return;
                }

                // The date part before the first space goes to Value, and the time part, if
                // present, is split on ':'. Time "14:37" gives hour "14" and minute 37 / 5.0 =
                // 7.4, rounded to 7, so "35"; minute 2 gives "00". An integer divided by 5 never
                // ends in .5, so the rounding mode never matters.
                string[] datetimesplit = datetimestring.Split(' ');
                this.Value = datetimesplit[0];
                if (datetimesplit.Length > 1)
                {

                    this.DateTimeHourValue = datetimesplit[1].Split(':')[0];
                    // Minutes are rounded to the nearest 5 to match the minute picker: 12 gives 10
                    // and 13 gives 15; 58 rounds to 60 and is kept at "55" within the same hour.
                    int value = (int)Math.Round(int.Parse(datetimesplit[1].Split(':')[1]) / 5.0) * 5;
                    this.DateTimeMinuteValue = value < 60 ? value.ToString().PadLeft(2, '0') : "55";

                }
                else
                {
                    this.DateTimeHourValue = null;
                    this.DateTimeMinuteValue = null;
                }

            }
            catch
            {
                // A time part with no ':' or a non-numeric minute throws here, and both pickers
                // are reset while the date already stored in Value stays.
                this.DateTimeHourValue = null;
                this.DateTimeMinuteValue = null;
            }
        }
        #endregion

        /// <summary>
        /// columnName is not consulted, so every bound property of this field receives the same
        /// message.
        /// </summary>
        public virtual string this[string columnName]
        {
            get
            {
                try
                {
                    string result = null;
                    // The field counts as not required, and valid, when its requiredness is NONE,
                    // or when it is required only for orders or offers, or only for bookings, and
                    // the current status is absent or of another kind.
                    if (Required == RequiredType.NONE ||
    (Required == RequiredType.ON_ORDER_OR_OFFER && (status == null || Status.IsNotOrderOrOffer(status))) ||
    (Required == RequiredType.ON_BOOKING && (status == null || Status.IsNotBooking(status))))
                    {
                        ValidField = true;
                        return "";
                    }
                    string fieldValue = GetValue();

                    // Collection is filled when initialized
                    // if value is not found from it, the field is effectively empty
                    if (Type == FieldType.SINGLE && !SelectedValueExists(fieldValue))
                    {
                        fieldValue = string.Empty;
                    }

                    bool empty = string.IsNullOrEmpty(fieldValue);
                    if (empty)
                    {
                        if (Required == RequiredType.ALL)
                        {
                            result = App.DialogService.Lang("lng_thisfieldisrequired");
                            // Editable single-choice fields get the invalid-selection message
                            // instead, since the emptiness can come from typed text that matched
                            // no item.
                            if (IsEditable && Type == FieldType.SINGLE)
                            {
                                result = App.DialogService.Lang("lng_selectionisinvalid");
                            }
                        }
                        else if (Status.IsOrderOrOffer(status) && Required == RequiredType.ON_ORDER_OR_OFFER)
                        {
                            result = App.DialogService.Lang("lng_thisfieldisrequired");
                        }
                        else if (Status.IsBooking(status) && Required == RequiredType.ON_BOOKING)
                        {
                            result = App.DialogService.Lang("lng_thisfieldisrequired");
                        }
                    }


                    if (Type == FieldType.URL && !string.IsNullOrEmpty(fieldValue))
                    {
                        if (!fieldValue.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) && !fieldValue.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
                        {
                            result = App.DialogService.Lang("lng_hyperlinkisinvalid");
                        }
                        if (!Uri.IsWellFormedUriString(Value, UriKind.Absolute))
                        {
                            result = App.DialogService.Lang("lng_hyperlinkisinvalid");
                        }
                    }


                    if (empty && Required == RequiredType.NONE)
                    {
                        result = null;
                    }
                    // ValidField is true exactly when no message was produced.
                    this.ValidField = string.IsNullOrEmpty(result);
                    Log.Instance.WriteLog("ValidField property set for field " + DisplayName + ", result = " + ValidField.ToString());
                    if (!ValidField)
                    {
                        Log.Instance.WriteLog("error reason " + result);
                    }
                    // workaround to trigger send button update notification.
                    CommandManager.InvalidateRequerySuggested();
                    return result;
                }
                catch (Exception ex)
                {
                    // An exception during validation is logged and the field is treated as valid,
                    // so it does not block the form.
                    Log.Instance.WriteLog("Exception in data fields validation, status = " + status);
                    Log.Instance.logException(ex);
                    this.ValidField = true;
                    return "";
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Entry shown in choice lists; ToString returns Name so controls without a display path show
    /// the name. Items parsed from a field value have Id 0.
    /// </summary>
    public class SelectableItem
    {
        public string Name { get; set; }

        public int Id { get; set; }

        public bool IsSelected { get; set; }
        public override string ToString()
        {
            return Name;
        }
    }
}
