using System.ComponentModel;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// One phone number of a contact, with the contact key it comes from (e.g. "gsm") and its
    /// label, and whether it was dialled or found not in use during the task.
    /// </summary>
    public class ContactPhone : INotifyPropertyChanged
    {
        private bool _hasBeenDialled;
        private bool _numberNotInUse;

        public ContactPhone(string phone, string fieldDbName, string name)
        {
            Phone = phone;
            FieldDbName = fieldDbName;
            Name = name;
        }

        public string Phone { get; private set; }
        public string FieldDbName { get; private set; }
        public string Name { get; private set; }

        public bool HasBeenDialled
        {
            get { return _hasBeenDialled; }
            set
            {
                _hasBeenDialled = value;
                OnPropertyChanged("HasBeenDialled");
            }
        }

        public bool NumberNotInUse
        {
            get { return _numberNotInUse; }
            set
            {
                _numberNotInUse = value;
                OnPropertyChanged("NumberNotInUse");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string property)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(property));
        }
    }
}
