/*
 * Backs the SMS window. The Phone and Message setters revalidate on each change to drive CanSend
 * and IsPhoneOk. SendSms builds an SmsMessageContent on a worker thread and passes it to
 * App.API.SendSms, whose callback is moved onto the UI dispatcher. On success, with a positive
 * ContactId, it adds a contact note and notifies mediator colleagues, then opens the result window
 * and closes the SMS window. On failure it logs the error and opens the same window with false.
 * CanSend is cleared when a send starts and restored when the callback finishes.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Threading;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    class SendSmsViewModel : ViewModelBase
    {
        #region Fields

        private IDialogService _service;

        private string _phone;
        private string _message;
        private bool _isPhoneOk;
        private bool _canSend;

        private RelayCommand _sendSmsCommand;
        private RelayCommand _closeSmsWindow;

        #endregion

        #region Properties

        public int CampaignId { get; set; }
        public int ContactId { get; set; }

        public string Phone
        {
            get { return _phone; }
            set
            {
                _phone = value;
                
                // Revalidates on every edit, which also refreshes IsPhoneOk as a side effect of
                // CheckFields.
                CanSend = CheckFields();
                
                OnPropertyChanged("Phone"); 
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                CanSend = CheckFields();
                OnPropertyChanged("Message");
                // MessageLength is computed from _message, so its change is raised here.
                OnPropertyChanged("MessageLength");
            }
        }

        public bool IsPhoneOk
        {
            get { return _isPhoneOk; }
            set
            {
                _isPhoneOk = value;
                OnPropertyChanged("IsPhoneOk");
            }
        }

        public string MessageLength
        {
            get
            {
                // A null or empty message reports "0"; otherwise the character count is returned
                // as text.
                if (string.IsNullOrEmpty(_message))
                {
                    return "0";
                }
                else
                {
                    return _message.Length.ToString();
                }
            }
        }

        public bool CanSend
        {
            get
            {
                return _canSend;
            }
            set
            {
                _canSend = value;
                OnPropertyChanged("CanSend");
            }
        }
        #endregion

        #region ctor
        public SendSmsViewModel(IDialogService service, string phone, int campaignId, int contactId)
        {
            _service = service;
            CampaignId = campaignId;
            ContactId = contactId;

           
            // A non-empty number goes through the Phone setter and runs validation. The next two
            // lines then force CanSend off and IsPhoneOk on, so the window opens with sending
            // disabled and no phone error shown, whatever number was passed.
            if (!string.IsNullOrEmpty(phone))
            {
                Phone = phone;
            }

            this.CanSend = false;
            this.IsPhoneOk = true;
        }
        #endregion

        #region Internal logic

        public bool CheckFields()
        {
            bool hasPhone = !string.IsNullOrEmpty(Phone);
            // Only digits, '-', '/', '+', '#', comma and space are allowed. For example, "+12
            // 345-678" matches and "040a" does not. An empty phone counts as not OK.
            IsPhoneOk = hasPhone ? Regex.IsMatch(Phone, @"^[0-9-/+#, ]+$") : false;

            bool hasMessage = !string.IsNullOrEmpty(Message);
            // True only when both fields are non-empty and the phone matches the pattern.
            return hasPhone && hasMessage && IsPhoneOk;
        }
        #endregion

        #region Commands
        public ICommand SendSmsCommand
        {
            get
            {
                if (_sendSmsCommand == null)
                {
                    _sendSmsCommand = new RelayCommand(param => 
                    {
                        SendSms();
                    });
                }
                return _sendSmsCommand;
            }
        }

  
        public void SendSms()
        {
            // Cleared before the worker starts, so a control bound to CanSend is disabled during
            // the send.
            this.CanSend = false;

            var thread = new System.Threading.Thread(() =>
            {
                // The message is built from the property values as they stand when the worker
                // runs.
                SmsMessageContent smsMessage = new SmsMessageContent(this.Phone, this.Message, this.CampaignId, this.ContactId);

                    App.API.SendSms(smsMessage, (successful, errorMessage) =>
                    {
                        // The API callback may run on any thread, so all window and property work
                        // is queued on the UI dispatcher.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                        () =>
                        {
                            if (successful)
                            {
                                // The note and mediator notification are only for a known contact,
                                // meaning a positive ContactId.
                                if (ContactId > 0)
                                {
                                    App.API.AddSmsNoteForContact(smsMessage, DateTime.Now);
                                    base.Mediator.NotifyColleagues<SmsMessageContent>("Sms viesti lähetetty", smsMessage);
                                }
                               
                                _service.OpenAsWindow(ZENTATROWindow.SmsSuccessWindow, true);
                                _service.CloseWindow(ZENTATROWindow.SmsWindow);
                            }
                            else
                            {
                                Log.Instance.WriteLog("SMS SEND FAILED: " + errorMessage);
                                _service.OpenAsWindow(ZENTATROWindow.SmsSuccessWindow, false);
                            }

                            // Runs after both outcomes, so a failed send can be retried at once.
                            this.CanSend = true;
                        }));
                    });
              
            });
            thread.Name = "sendSMSThread";
            thread.Start();
        }

        public ICommand CloseSmsWindow
        {
            get
            {
                if (_closeSmsWindow == null)
                {
                    _closeSmsWindow = new RelayCommand(param =>
                    {
                        _service.CloseWindow(ZENTATROWindow.SmsWindow);
                    });
                }
                return _closeSmsWindow;
            }
        }

        #endregion
    }
}
