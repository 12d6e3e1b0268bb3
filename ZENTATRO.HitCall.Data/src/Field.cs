using System;
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// A form field of a campaign. Value is either a mapping such as "contact:town" or an option
    /// list "a;b;c|b", where the part after the pipe is the selection.
    /// </summary>
    public class Field
    {
        public string Name { get; set; }
        [JsonProperty("display_name")]
        public string DisplayName { get; set; }
        public string Value { get; set; }
        [JsonProperty("selected_value")]
        public string SelectedValue { get; set; }
        [JsonProperty("type_id")]
        public FieldType Type { get; set; }
        public TargetType Target { get; set; }
        [JsonProperty("is_required")]
        public RequiredType IsRequired { get; set; }
        public bool Enabled { get; set; }
        public DateTime DateValue { get; set; }

        /// <summary>
        /// A copy that can be changed without touching this field.
        /// </summary>
        public Field Clone()
        {
            return (Field)MemberwiseClone();
        }
    }
}
