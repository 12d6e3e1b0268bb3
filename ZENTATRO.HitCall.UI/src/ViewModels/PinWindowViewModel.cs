/*
 * View model for a PIN dialog. The Close command takes the PasswordBox as its parameter, hands its
 * password to the dialog service as the result, and closes the password window. IsPasswordAllowed
 * tests a string for digits.
 */
using System;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Data;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    public class PinWindowViewModel : ViewModelBase
    {

        private IDialogService _service = null;
        private string _message;
        RelayCommand _close;

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public System.Windows.Input.ICommand Close
        {
            get
            {
                if (_close == null)
                {
                    // The command parameter must be the PasswordBox itself, since its Password is
                    // read here rather than bound.
                    _close = new RelayCommand((param) => CloseDlg((param as PasswordBox).Password));
                }

                return _close;
            }
        }

        public PinWindowViewModel(IDialogService service)
        {
            _service = service;
        }

        public void CloseDlg(String password)
        {
            // The result is set before the window closes.
            _service.DialogResult(password);
            _service.CloseWindow(ZENTATROWindow.PasswordDialog);
        }

        public bool IsPasswordAllowed(string pwd)
        {
            // The pattern is unanchored, so any single digit makes it match: "ab1" passes, "abc"
            // does not.
            Regex csRegEx = new Regex("[0-9]");
            return (csRegEx.IsMatch(pwd));
        }
    }
}
