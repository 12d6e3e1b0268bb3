/*
 * Models a resource read from JSON. Its group id and group name come from the nested category
 * object when one is present, and from their own flat fields otherwise. The resource code can
 * arrive under either resource_code or code, and both write the same field.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data
{
    public class Resource
    {
        private Int32 _id;
        private String _name;
        private Int32? _resourceGroupId;
        private String _groupName;
        private String _resourceCode;
        private String _color;

        [JsonProperty("id")]
        public Int32 Id { get { return this._id; } set { this._id = value; } }

        [JsonProperty("name")]
        public String Name { get { return this._name; } set { this._name = value; } }

        [JsonProperty("resource_group_id")]
        public Int32? ResourceGroupId {
            get {
                // A non-null Group takes precedence. For example, a category with id 3 together
                // with resource_group_id 5 reports 3.
                if (this.Group != null) { return this.Group.Id; }
                else { return this._resourceGroupId; }
            }
            set { this._resourceGroupId = value; }
        }

        [JsonProperty("group_name")]
        public String GroupName
        {
            get
            {
                // Uses the same precedence as ResourceGroupId, so the category's name wins over
                // group_name.
                if (this.Group != null) { return this.Group.Name; }
                else { return this._groupName; }
            }
            set { this._groupName = value; }
        }

        [JsonProperty("resource_code")]
        public String ResourceCode
        {
            get { return this._resourceCode; }
            set { this._resourceCode = value; }
        }

        //winapi sends this as "code"
        [JsonProperty("code")]
        private String _code
        {
            // Private and write-only: Json.NET sets it through the attribute, so a code value
            // lands in ResourceCode. When both keys are present, whichever Json.NET reads last
            // wins.
            set { this._resourceCode = value; }
        }

        [JsonProperty("color")]
        public String Color
        {
            get { return this._color; }
            set { this._color = value; }
        }

        [JsonProperty("category")]
        public ResourceGroup Group { get; set; }

        public Int32 HitCallResourceId { get; set; }

        /// <summary>
        /// Not mapped to JSON, so every resource starts unchecked after deserialization.
        /// </summary>
        public Boolean IsChecked { get; set; }

        public override String ToString()
        {
            return this.Name;
        }


        public Resource()
        {

        }
        /// <summary>
        /// Reads only resource_id and leaves every other field at its default. int.Parse throws
        /// when that value is not an integer.
        /// </summary>
        public Resource(JToken resourceData)
        {
            this.Id = int.Parse(resourceData["resource_id"].ToString());
        }
    }
}
