/*
 * Models call forwarding choices: a mode paired with a phone number, and a mode paired with a
 * display name for selection lists.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class CallForwardSetting
    {
        public CallForwardMode Mode { get; set; }
        public string Phone { get; set; }

        public CallForwardSetting()
        {
        }

        public CallForwardSetting(CallForwardMode mode, string phone)
        {
            this.Mode = mode;
            this.Phone = phone;
        }
    }

    public class ForwardModeOption
    {
        public CallForwardMode Mode { get; set; }
        public String Name { get; set; }

        public ForwardModeOption(CallForwardMode mode, String name)
        {
            this.Mode = mode;
            this.Name = name;
        }

        /// <summary>
        /// Returns only the name, so a list that displays items through ToString shows this label.
        /// </summary>
        public override String ToString()
        {
            return this.Name;
        }
    }
}
