using System.Windows.Input;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Order or booking confirmation field: a "send confirmation to" checkbox, the address (the
    /// field's Value, an e-mail address or a phone number for SMS) and the confirmation text that
    /// TaskViewModel builds with ConfirmationBuilder. Where the campaign allows it, the agent can
    /// switch on editing (ModifyEnabled) and then sees and edits the template itself.
    /// </summary>
    public class DynamicFormCheckboxTextViewModel : DynamicFormViewModel
    {
        private IDialogService _service;
        private bool _checked;
        private string _content;
        private bool _modifyEnabled;
        private string _checkboxDisplayName;
        private RelayCommand _resetTemplate;

        public bool IsEmail { get; private set; }
        public bool IsOrderConfirmation { get; private set; }
        /// <summary>
        /// The campaign shows the confirmation text; only then is it built from the fields.
        /// </summary>
        public bool ShowConfirmation { get; private set; }
        /// <summary>
        /// The campaign lets the agent edit the confirmation template.
        /// </summary>
        public bool CanModify { get; private set; }

        /// <summary>
        /// Set by the reset button while editing; TaskViewModel asks the agent, resets the
        /// template and clears the flag.
        /// </summary>
        public bool ResetTemplateActivated { get; set; }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value) return;
                _checked = value;
                OnPropertyChanged("Checked");
                // The address is required only while the box is checked, so it is validated again.
                OnPropertyChanged("Value");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string Content
        {
            get { return _content; }
            set
            {
                if (_content == value) return;
                _content = value;
                OnPropertyChanged("Content");
            }
        }

        /// <summary>
        /// Editing on: the text shows the template and saving waits until editing is switched off.
        /// </summary>
        public bool ModifyEnabled
        {
            get { return _modifyEnabled; }
            set
            {
                if (_modifyEnabled == value) return;
                _modifyEnabled = value;
                OnPropertyChanged("ModifyEnabled");
                // CanSave is asked again; it rebuilds the confirmations through UpdateConfirmations.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string CheckboxDisplayName
        {
            get { return _checkboxDisplayName; }
            set
            {
                _checkboxDisplayName = value;
                OnPropertyChanged("CheckboxDisplayName");
            }
        }

        public ICommand ResetTemplate
        {
            get
            {
                // Only the template being edited can be reset.
                return _resetTemplate ?? (_resetTemplate = new RelayCommand(param =>
                {
                    ResetTemplateActivated = true;
                    CommandManager.InvalidateRequerySuggested();
                }, param => ModifyEnabled));
            }
        }

        public DynamicFormCheckboxTextViewModel(Field field, IDialogService service, string content, bool isEmail, bool isOrderConfirmation, bool showConfirmation, bool modifyEnabled)
            : base(field, service)
        {
            _service = service;
            _content = content;
            IsEmail = isEmail;
            IsOrderConfirmation = isOrderConfirmation;
            ShowConfirmation = showConfirmation;
            CanModify = modifyEnabled;
            // A confirmation the campaign requires starts checked.
            _checked = field.IsRequired != RequiredType.NONE;
        }

        /// <summary>
        /// Besides the campaign's own rules, a checked box needs an address to send to.
        /// </summary>
        public override string this[string columnName]
        {
            get
            {
                string result = base[columnName];
                if (string.IsNullOrEmpty(result) && Checked && string.IsNullOrEmpty(Value))
                {
                    result = _service.Lang("lng_thisfieldisrequired");
                    ValidField = false;
                }
                return result;
            }
        }
    }
}
