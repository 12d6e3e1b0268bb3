/*
 * Describes one column that a user can show in a list, with its display name, the property name
 * behind it, a group and a display position, and decides which property names may become columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENTATRO.HitCall.Mvvm;

namespace ZENTATRO.HitCall.UI.Classes
{
    public class ListColumn : ViewModelBase
    {
        private static List<string> _blackListProperties = new List<string>()
        {
            "Id", "CallListId", "LastNoteId", "SortingName"
        };

        public const string CHECK_ALL_KEY = "selectall";

        private bool _isSelected;
        /// <summary>
        /// A selected column always has a display index: selecting one without an index gives it
        /// 99, selecting one that has an index keeps it, and deselecting clears it. The change is
        /// raised even when the value does not change.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (!value)
                {
                    DisplayIndex = null;
                }

                else if (DisplayIndex == null)
                {
                    DisplayIndex = 99;
                }

                _isSelected = value;

                OnPropertyChanged("IsSelected");
            }
        }
        public bool IsLink { get; set; }
        public int? DisplayIndex { get; set; }
        public string Name { get; set; }
        public string RealName { get; set; }
        public string Group { get; set; }

        public ListColumn() {}

        /// <summary>
        /// With a bool as third argument, as in new ListColumn("a", "b", true), this overload is
        /// chosen over the one with a group, and Group is set to an empty string.
        /// </summary>
        public ListColumn(string name, string realName, bool isSelected)
        {
            Name = name;
            RealName = realName;
            Group = string.Empty;
            IsSelected = isSelected;
        }

        /// <summary>
        /// Selection goes through IsSelected so that DisplayIndex is set in the same way as later
        /// changes.
        /// </summary>
        public ListColumn(string name, string realName, string group = "", bool isSelected = false)
        {
            Name = name;
            RealName = realName;
            Group = group;
            IsSelected = isSelected;
        }

        /// <summary>
        /// The match is exact and case-sensitive: "Id" is rejected while "id" is accepted.
        /// </summary>
        public static bool isValidProperty(string propertyName)
        {
            return !_blackListProperties.Contains(propertyName);
        }
    }
}
