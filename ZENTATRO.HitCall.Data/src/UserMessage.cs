/*
 * Pairs a user with a message and exposes its read state to data binding through
 * INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// Stores info about unreaded message for specified user.
    /// </summary>
   public class UserMessage : INotifyPropertyChanged
    {
        public User User { get; set; }
        public Message  Message { get; set; }

        public bool IsMessageRead {
            get
            {
                // A missing message counts as read, so only an existing message with IsReaded
                // false reports unread.
                if (this.Message == null || this.Message.IsReaded)
                    return true;


                return false;
            }
            // The setter stores nothing; assigning any value only raises PropertyChanged so bound
            // views re-read the getter, which derives the state from Message.
            set
            {
                this.OnPropertyChanged("IsMessageRead");
            }
        }

        /// <summary>
        /// INotifyPropertyChanged implement
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string property)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(property));
        }
    }
}
