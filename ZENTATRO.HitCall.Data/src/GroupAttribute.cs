/*
 * Defines an attribute that stores one string value, with four constants offered as group keys.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class GroupAttribute : Attribute
    {
        public const string NAMES = "lng_names";
        public const string ADDRESSES = "lng_addresses";
        public const string CONTACTS = "lng_contacts";
        public const string EXTRA = "lng_extra";

        /// <summary>
        /// Only the constructor sets this value.
        /// </summary>
        public string Value { get; private set; }
        public GroupAttribute(string value)
        {
            Value = value;
        }
    }
}
