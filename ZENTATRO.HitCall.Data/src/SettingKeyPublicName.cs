/*
 * Holds a setting key with a localization string and a display value; ToString returns only Value,
 * so anything that shows the object as text shows that value.
 */
namespace ZENTATRO.HitCall.Data
{
    public class SettingKeyPublicName
    {
        public string Key { get; set; }
        public string Localization { get; set; }
        public string Value { get; set; }

        public SettingKeyPublicName(string key, string localization, string value)
        {
            Key = key;
            Localization = localization;
            Value = value;
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
