/*
 * Backs the chat window. One 5-second timer appends the current partner's unread messages, and a
 * 60-second timer merges the chat partner list from the API. The constructor fetches the partners
 * once and selects the first partner with an unread message, or else the first partner. Selecting
 * a partner with a different Id reloads the conversation and marks it read locally. SendMessage
 * posts the typed text and appends the result. CleanUp stops both timers.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using System.Timers;
using System.Collections.ObjectModel;

namespace ZENTATRO.HitCall.UI.ViewModels
 {
	internal class MessageWindowViewModel : ViewModelBase
	{
		IDialogService _service;
        /// <summary>
        /// Refreshes the chat partner list every 60 s through TimerTickUpdateUsers.
        /// </summary>
        private Timer _updateUserlistTimer;
        /// <summary>
        /// Polls every 5 s for unread messages in the current conversation.
        /// </summary>
        private Timer _updateConversationTimer;
        /// <summary>
        /// The callback signature that UpdateChatUsers invokes after merging users.
        /// </summary>
        public delegate void chatUsersUpdated();
        /// <summary>
        /// Only a change of user Id counts as a new user. Replacing the selection with another
        /// object of the same Id, as UpdateChatUsers does, only raises a change. For example, Id 7
        /// replaced by a fresh Id 7 object does not reload, and setting null does not reload
        /// either.
        /// </summary>
        public UserMessage CurrentUser
        {
            get
            {
                return _currentUser;
            }
            set
            {
                //new user

                if (_currentUser == value)
                    return;

                var newUser = false;

                if (_currentUser == null && value != null)
                    newUser = true;

                if (_currentUser != null && value != null && _currentUser.User.Id != value.User.Id)
                    newUser = true;

                _currentUser = value;
                OnPropertyChanged("CurrentUser");
                if (newUser)
                    CurrentUserChanged();
            }
        }

        /// <summary>
        /// CurrentUserChanged replaces the whole collection, while the poll timer and sending only
        /// append to it.
        /// </summary>
        public ObservableCollection<Message> MessageList
        {
            get
            {
                return _messageList;
            }
            set
            {
                if (_messageList == value)
                    return;
                _messageList = value;
                OnPropertyChanged("MessageList");
            }
        }


        public ObservableCollection<UserMessage> ChatUserList
        {
            get
            {
                return _chatUserList;
            }
            set
            {
                if (_chatUserList == value)
                    return;
                _chatUserList = value;
                OnPropertyChanged("ChatUserList");
            }
        }

        /// <summary>
        /// Text of the message being typed; it is cleared after a successful send.
        /// </summary>
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                if (_message == value) return;
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        private UserMessage _currentUser;
        private ObservableCollection<Message> _messageList;
        private ObservableCollection<UserMessage> _chatUserList;
        private string _message;


        /// <summary>
        /// Always executable; Outgoingmessage ignores empty text or the case where no partner is
        /// selected.
        /// </summary>
        public ICommand SendMessage
        {
            get
            {
                if (_sendMessage == null)
                    _sendMessage = new RelayCommand(_ =>
                    {
                        TrySendMessage();
                    }
                												);
												
                return _sendMessage;
            }
        }

        private RelayCommand _sendMessage;


        public MessageWindowViewModel(IDialogService service)
        {
            _service = service;
            // The collections are created before the timers start, because both timer handlers and
            // the initial fetch write into them.
            MessageList = new ObservableCollection<Message>();
            ChatUserList = new ObservableCollection<UserMessage>();
            _updateConversationTimer = new Timer();
            _updateConversationTimer.Elapsed += delegate
            {
                // Ticks with no selected partner make no API call.
                if (_currentUser != null)
                {
                    App.API.GetUnreadMessages(_currentUser.User, (newMessages) =>
                    {
                       // A null or empty result is ignored, and new messages are added on the UI
                       // dispatcher.
                       if (newMessages != null && newMessages.Count > 0)
						{
							Application.Current.Dispatcher.Invoke(
							System.Windows.Threading.DispatcherPriority.Normal,
							(Action)(() =>
							{
								foreach (var msg in newMessages)
								{
									MessageList.Add(msg);
								}
							}));
						}
                    });
                }
            };
            _updateConversationTimer.Interval = 5000;
            _updateConversationTimer.Enabled = true;


            _updateUserlistTimer = new Timer();
            _updateUserlistTimer.Elapsed += TimerTickUpdateUsers;
            _updateUserlistTimer.Interval = 60000;
            _updateUserlistTimer.Enabled = true;
            // Picks the first partner with an unread message, otherwise the first partner,
            // otherwise null.
            UpdateChatUsers(() => //chatListUpdated
            {
                var firstUnreadUser = ChatUserList.FirstOrDefault(u => u.Message != null && !u.Message.IsReaded);
                if (firstUnreadUser == null && ChatUserList.Count > 0)
                    CurrentUser = ChatUserList[0];
                else
                    CurrentUser = firstUnreadUser;
            });
        }

        private void TimerTickUpdateUsers(object sender, EventArgs e)
        {
            UpdateChatUsers();
        }

        /// <summary>
        /// Updates message conversation partners (users)
        /// </summary>
        public void UpdateChatUsers(chatUsersUpdated callback = null)
        {
            App.API.GetChatUsers((data) =>
            {

                Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)(() =>
                {

                    if (data != null)
                    {
                        foreach (var newUsermessage in data)
                        {
                            bool newUser = true;
                            int i = 0; //index of user in chatuser
                            foreach (var existingUser in ChatUserList)
                            {
                                if (newUsermessage.User.Id == existingUser.User.Id)
                                {
                                    newUser = false;
                                    break;
                                }
                                i++;
                            }

                            if (newUser)
                            {
                                ChatUserList.Add(newUsermessage);
                            }
                            else
                            {
                                // When the replaced entry is the selected one, the selection moves
                                // to the new object; with the same Id, no reload happens.
                                if (_currentUser == ChatUserList[i])
                                    CurrentUser = newUsermessage;
                                ChatUserList[i] = newUsermessage;
                            }
                            // The callback runs once for each received user, not once per refresh,
                            // so the constructor's selection is re-evaluated as the list grows.
                            if (callback != null)
                                callback();
                        }
                    }
                }));
            });

            App.API.HasNewMessages((newMessages, unread_message_count) =>
            {
                Mediator.NotifyColleagues<int>("Hae lukemattomat viestit palvelimelta", unread_message_count);
            });
        }

        private void Outgoingmessage()
        {
            if (!string.IsNullOrEmpty(_message) && _currentUser != null)
            {
                Message message = new Message();
                // Sets owner to 1 and To to the selected partner's Id.
                message.owner = 1;
                message.Datetime = DateTime.Now;
                message.To = _currentUser.User.Id;
                message.Body = _message;
                App.API.SendMessage(message, (newMessages) =>
                {
                    // On success, messages returned by the server are appended, then the sent
                    // message, and the input is cleared; a null result shows a not-delivered
                    // message box.
                    if (newMessages != null)
					{
						foreach (var msg in newMessages)
						{
							MessageList.Add(msg);
						}
						MessageList.Add(message);
						Message = string.Empty;
					}
					else
					{
						MessageBox.Show(_service.Lang("lng_messagewasnotdelivered"), 
									_service.Lang("lng_nonetworkconnection"),
									MessageBoxButton.OK
									);
					}
                });

            }
        }

		private void TrySendMessage()
		{
			Outgoingmessage();
		}

        /// <summary>
        /// Loads the full conversation and replaces MessageList. Each unread message is marked read
        /// locally, and so is the matching partner entry in ChatUserList. A null result leaves an
        /// empty list.
        /// </summary>
        private void CurrentUserChanged()
        {
            if (_currentUser != null)
            {
                App.API.GetMessages(_currentUser.User, (data) =>
                {
                    if (data != null)
                    {
                        MessageList = new ObservableCollection<Message>(data);
                        var unreadMessages = MessageList.Where(msg => !msg.IsReaded);
                        foreach (var msg in unreadMessages)
                        {
                            //set local
                            msg.Read = 1;

                            UserMessage currentUser = ChatUserList.FirstOrDefault(u => u.User.Id == _currentUser.User.Id);
                            if (currentUser != null)
                            {
                                currentUser.Message.Read = 1;
                                currentUser.IsMessageRead = true;
                            }
                        }
                    }
                    else
                    {
                        MessageList = new ObservableCollection<Message>();
                    }
                });
            }
        }


        /// <summary>
        /// Disables, disposes and nulls both timers so that no further tick calls the API, and then
        /// runs the base cleanup.
        /// </summary>
        public override void CleanUp()
        {
            if (_updateUserlistTimer != null)
            {
                _updateUserlistTimer.Elapsed -= TimerTickUpdateUsers;
                _updateUserlistTimer.Enabled = false;
                _updateUserlistTimer.Dispose();
                _updateUserlistTimer = null;
            }
            if (_updateConversationTimer != null)
            {
                _updateConversationTimer.Enabled = false;
                _updateConversationTimer.Dispose();
                _updateConversationTimer = null;
            }
            
            base.CleanUp();
        }
	}
}
