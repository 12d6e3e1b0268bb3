/*
 * Holds one product line with its pricing, VAT and discount values. It is filled either by
 * Newtonsoft deserialization using the attribute names or by the JToken constructor, which reads a
 * different set of keys. Clone produces a fresh line for reuse, and ToString lets list controls
 * show the product name. The sale discount travels as a string in JSON but is exposed as an
 * integer.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data
{
    public class Product
    {
        private int _id;
        private int? _serviceId;
        private string _name;
        private string _productCode;
        private double _price;
        private double _priceWithVat;
        private string _description;
        private string _productGroupId;
        private string _groupName;
        /// <summary>
        /// Serialized straight from this private field as a string; SaleDiscount is ignored by JSON
        /// and converts this text to and from an int.
        /// </summary>
        [JsonProperty("sale_discount")]
        private string _saleDiscount;
        private double _vat;
        private int _discount;
        
        [JsonProperty("id")]
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        [JsonProperty("service_id")]
        public int? ServiceId
        {
            get
            {
                return _serviceId;
            }
            set
            {
                _serviceId = value;
            }
        }

        [JsonProperty("name")]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        [JsonProperty("product_code")]
        public string ProductCode
        {
            get
            {
                return _productCode;
            }
            set
            {
                _productCode = value;
            }
        }

        [JsonProperty("price")]
        public double Price
        {
            get
            { 
                return _price;
            }
            set
            {
                _price = value;
            }
        }

        [JsonProperty("price_vat")]
        public double PriceWithVat
        {
            get
            { 
                return _priceWithVat;
            }
            set
            {
                _priceWithVat = value;
            }
        }

        [JsonProperty("description")]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        [JsonProperty("product_group_id")]
        public string ProductGroupId
        {
            get
            {
                return _productGroupId;
            }
            set
            {
                _productGroupId = value;
            }
        }

        [JsonProperty("group_name")]
        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                _groupName = value;
            }
        }

        [JsonIgnore]
        public int SaleDiscount
        {
            get
            {
                int discount;
                // Null, empty or non-numeric text reads as 0, so "abc" gives 0 while "15" gives
                // 15.
                return !int.TryParse(_saleDiscount, out discount) ? 0 : discount;
            }
            set
            {
                _saleDiscount = (value.ToString());
            }
        }

        /// <summary>
        /// Vat, Quantity, Discount, VektoriProductId and TaxId carry no JsonProperty, so Newtonsoft
        /// maps them by their C# names.
        /// </summary>
        public double Vat
        {
            get
            { 
                return _vat;
            }
            set
            {
                _vat = value;
            }
        }

        /// <summary>
        /// Every new product starts at quantity 1; the JToken constructor overwrites it only if
        /// parsing gets that far.
        /// </summary>
        private int _quantity = 1;
        public int Quantity
        {
            get
            {
                return _quantity;
            }
            set
            {
                _quantity = value;
            }
        }

        public int Discount
        {
            get
            {
                return _discount;
            }
            set
            {
                _discount = value;
            }
        }

        public int? VektoriProductId { get; set; }

        public int? TaxId { get; set; }

        public Product()
        {
        }

        public Product(JToken productData)
        {
            // Fields are set in order, and the first missing key or parse failure stops the rest:
            // if "vat" fails, Id, Price and PriceWithVat keep their parsed values while Vat,
            // Discount and Quantity stay 0, 0 and 1.
            try
            {
                // Each value is turned into text and parsed with the current culture; Name,
                // ProductCode and the group fields are not read here.
                Id = Int32.Parse(productData["product_id"].ToString(), CultureInfo.CurrentCulture);
                Price = Double.Parse(productData["price"].ToString(), CultureInfo.CurrentCulture);
                PriceWithVat = Double.Parse(productData["price_with_vat"].ToString(), CultureInfo.CurrentCulture);
                Vat = Double.Parse(productData["vat"].ToString(), CultureInfo.CurrentCulture);
                Discount = Int32.Parse(productData["discount"].ToString(), CultureInfo.CurrentCulture);
                Quantity = Int32.Parse(productData["quantity"].ToString(), CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                // A null token makes the first lookup throw, and the log then records an empty
                // data string.
                string data = productData != null ? productData.ToString() : "";
                Log.Instance.WriteLog("Failed to parse json product data: " + data);
                Log.Instance.WriteLog(ex.Message);
            }
        }

        public override string ToString()
        { 
            // Returns null for a product built from a JToken, because that constructor never sets
            // Name.
            return Name;
        }

        public Product Clone()
        {
            // Returns a new line, not an exact copy: Quantity resets to 1, Discount stays at 0,
            // Description is not copied, and SaleDiscount passes through int, so text like "abc"
            // becomes "0".
            return new Product
            {
                Id              = this._id, 
                Name            = this._name != null ? (string)this._name.Clone() : null, 
                Price           = this._price, 
                PriceWithVat    = this._priceWithVat, 
                ProductCode     = this._productCode, 
                Quantity        = 1, 
                ServiceId       = this._serviceId, 
                Vat             = this._vat, 
                GroupName       = this.GroupName, 
                ProductGroupId  = this.ProductGroupId, 
                SaleDiscount    = this.SaleDiscount, 
                VektoriProductId = this.VektoriProductId,
                TaxId            = this.TaxId
            };
        }
    }
}
