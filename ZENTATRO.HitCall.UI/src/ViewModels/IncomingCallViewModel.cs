/*
 * Backs the incoming-call window: it shows the caller's number at once, then fills in the caller's
 * name and campaign when a mediator message delivers the contact found for that number. Answering
 * or declining sets the call's Answered flag on the shared CallHistoryItem, sends that item to
 * mediator colleagues under a message key specific to the choice, and closes the window through
 * the dialog service. Name and campaign each drive a visibility flag, so empty values hide their
 * rows.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    class IncomingCallViewModel : ViewModelBase
    {
        private IDialogService _service;

        /// <summary>
        /// Each Show flag is set from the matching text setter: true for non-empty text, false for
        /// null or empty.
        /// </summary>
        private bool _showCallerName;
        private string _callerName;

        private bool _showCallerCampaign;
        private string _callerCampaign;

        private bool _showEffect;
        private string _phoneNumber;

        private RelayCommand _hangUp;

        private RelayCommand _answer;

        public string CallerPhoneNumber
        {
            get
            {
                return string.Format(this.PhoneNumber);
            }
        }

        public bool ShowCallerName
        {
            get
            {
                return this._showCallerName;
            }
            set
            {
                this._showCallerName = value;
                this.OnPropertyChanged("ShowCallerName");
            }
        }
        public string CallerName
        {
            get
            {
                return this._callerName;
            }
            set
            {
                this._callerName = value;
                this.OnPropertyChanged("CallerName");

                if (string.IsNullOrEmpty(this._callerName))
                {
                    this.ShowCallerName = false;
                    return;
                }

                this.ShowCallerName = true;
            }
        }

        public bool ShowCallerCampaign
        {
            get
            {
                return this._showCallerCampaign;
            }
            set
            {
                this._showCallerCampaign = value;
                this.OnPropertyChanged("ShowCallerCampaign");
            }
        }
        public string CallerCampaign
        {
            get
            {
                return this._callerCampaign;
            }
            set
            {
                this._callerCampaign = value;
                this.OnPropertyChanged("CallerCampaign");

                if (string.IsNullOrEmpty(this._callerCampaign))
                {
                    this.ShowCallerCampaign = false;
                    return;
                }

                this.ShowCallerCampaign = true;
            }
        }

        public bool ShowEffect
        {
            get
            {
                return this._showEffect;
            }
            set
            {
                this._showEffect = value;
                this.OnPropertyChanged("ShowEffect");
            }
        }

        public string PhoneNumber
        {
            get
            {
                return this._phoneNumber;
            }
            set
            {
                // An equal number returns early; a change raises both PhoneNumber and the derived
                // CallerPhoneNumber.
                if (_phoneNumber == value) return;
                _phoneNumber = value;
                OnPropertyChanged("PhoneNumber");
                OnPropertyChanged("CallerPhoneNumber");
            }
        }

        public ICommand HangUp
        {
            get
            {
                if(_hangUp == null)
                {
                    _hangUp = new RelayCommand(param => DiscardCall());
                }

                return _hangUp;
            }
        }

        public ICommand Answer
        {
            get
            {
                if (_answer == null)
                {
                    _answer = new RelayCommand(param => this.AnswerCall());
                }

                return _answer;
            }
        }

        public void AnswerCall()
        {
            // The flag is set before notifying, so listeners receive the CallHistoryItem already
            // marked as answered; the window closes last.
            this.callInfo.Call.Answered = true;
            this.Mediator.NotifyColleagues<CallHistoryItem>("Käyttäjä haluaa vastata puheluun.", this.callInfo);
            this._service.CloseWindow(ZENTATROWindow.IncomingCall);
        }

        public void DiscardCall()
        {
            // Same sequence as AnswerCall, with Answered false and the decline message key.
            this.callInfo.Call.Answered = false;
            this.Mediator.NotifyColleagues<CallHistoryItem>("Käyttäjä kieltäytyi vastaamaasta puheluun.", this.callInfo);
            this._service.CloseWindow(ZENTATROWindow.IncomingCall);
        }
        private Contact contact;
        private Campaign campaign;
        private CallHistoryItem callInfo;

        public IncomingCallViewModel(IDialogService service, CallHistoryItem callInfo)
        {
            this._service = service;
            // callInfo and its Call must be non-null; the number is shown before any contact
            // lookup arrives.
            this.PhoneNumber = callInfo.Call.PhoneNumber;
            this.callInfo = callInfo;
            this.ShowEffect = true;

            // The handler expects parameters[0] to be the Contact and parameters[1] the Campaign;
            // without a contact the name and campaign stay hidden. BeginInvoke posts the update to
            // the application dispatcher, so the bound properties change on the UI thread without
            // blocking the sender, and a null campaign gives an empty string that hides its row.
            this.Mediator.Register("Saapuvan puhelun kontakti haettu palvelimelta puhelinnumeron perusteella", new Action<List<object>>(parameters =>
            {
                this.contact = parameters[0] as Contact;
                this.campaign = parameters[1] as Campaign;
                if (this.contact != null)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        this.CallerName = this.contact.ToString();
                        this.CallerCampaign = this.campaign != null ? this.campaign.ToString() : string.Empty;
                    }));
                }

            }));
        }

    }
}
