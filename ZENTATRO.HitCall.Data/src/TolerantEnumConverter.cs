using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// Reads an enum from a member name in any case or from a defined number; anything else becomes
    /// the enum's Unknown member, or its first member when it has none. Writes the first declared
    /// name of the value, so the cached JSON reads back to the same value.
    /// </summary>
    public class TolerantEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Type enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Null && enumType != objectType)
            {
                return null;
            }
            string text = token.Type == JTokenType.String || token.Type == JTokenType.Integer ? token.ToString() : null;
            string name = Enum.GetNames(enumType).FirstOrDefault(n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
            if (name != null)
            {
                return Enum.Parse(enumType, name);
            }
            long number;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && Enum.IsDefined(enumType, Enum.ToObject(enumType, number)))
            {
                return Enum.ToObject(enumType, number);
            }
            return Enum.GetNames(enumType).Contains("Unknown") ? Enum.Parse(enumType, "Unknown") : DeclaredFields(enumType).First().GetValue(null);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            FieldInfo field = DeclaredFields(value.GetType()).FirstOrDefault(f => f.GetValue(null).Equals(value));
            writer.WriteValue(field != null ? field.Name : value.ToString());
        }

        private static FieldInfo[] DeclaredFields(Type enumType)
        {
            return enumType.GetFields(BindingFlags.Public | BindingFlags.Static);
        }
    }
}
