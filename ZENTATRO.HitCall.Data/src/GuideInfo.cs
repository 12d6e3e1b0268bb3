/*
 * Defines a guide entry read from JSON, plus a reflection extension that reads the value of a
 * property's GroupAttribute.
 */
using System;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;

namespace ZENTATRO.HitCall.Data
{
    public static class GroupAttributeMethods
    {
        /// <summary>
        /// Looks up GroupAttribute on the property, including inherited attributes, and returns the
        /// Value of the first one found. A property without one gives an empty string.
        /// </summary>
        public static string GetGroupAttribute(this PropertyInfo property)
        {
            string groupString = string.Empty;
            var values = property.GetCustomAttributes(typeof(GroupAttribute), true);
            if (values != null && values.Count() > 0)
            {
                groupString = ((GroupAttribute)values[0]).Value;
            }
            return groupString;
        }
    }
    public class GuideInfo
    {

        /// <summary>
        /// Guide info
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("title")]
        public String Title { get; set; }

        [JsonProperty("description")]
        public String Description { get; set; }

    }

}
