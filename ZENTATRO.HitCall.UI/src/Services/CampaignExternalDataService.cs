/*
 * Fetches reference data through two request methods of IApiClient, caches it in IVektoriStorage
 * and merges it into Campaign objects. GetCampaignExternalData starts five fetches, and each
 * callback fills one storage slot. Each fetch turns the JSON response into a dictionary or list
 * and falls back to an empty collection when the response has no data. SetCampaignExternalData
 * later reads those slots, so it copies only what callbacks have already stored, and it does
 * nothing unless the user has an access token. Products and resources are matched by code, and
 * campaign entries with no match are dropped.
 */
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Data.Interfaces;
using ZENTATRO.HitCall.UI.Interfaces;
using ZENTATRO.HitCall.Net.Interfaces;
using ZENTATRO.HitCall.Net;

namespace ZENTATRO.HitCall.UI.Services
{
    /// <summary>
    /// Class for service of handling data from external sources 
    /// (Vektori etc.) related to campaigns and call logs
    /// </summary>
    public class CampaignExternalDataService : ICampaignExternalDataService
    {
        /// <summary>
        /// Written by the fetch callbacks and read by the Set methods. Each slot keeps its previous
        /// value until a callback replaces it.
        /// </summary>
        private IVektoriStorage _storage;
        private User _user;
        private IApiClient _apiClient;
        private Log _logger;

        public CampaignExternalDataService(IApiClient apiClient, IVektoriStorage storage, User user, Log logger)
        {
            _storage = storage;
            _user = user;
            _apiClient = apiClient;
            _logger = logger;
        }

        /// <summary>
        /// Does not wait for or combine the responses. Each callback assigns its own slot whenever
        /// the client invokes it, so the order in which slots fill depends on IApiClient.
        /// </summary>
        public void GetCampaignExternalData()
        {
            // 1. GetContactUsers
            GetContactUsers((contactUsers) =>
            {
                _storage.ContactUsers = contactUsers;
            });

            // 2. GetResources
            GetResources((resources) =>
            {
                _storage.Resources = resources;
            });

            // 3. GetContactStatuses
            GetContactStatuses((statuses) =>
            {
                _storage.ContactStatuses = statuses;
            });

            // 4. GetProducts
            GetProducts((products) =>
            {
                _storage.Products = products;
            });

            // 5. GetHitCallResources
            GetHitCallResources((resources) =>
            {
                _storage.HitCallResources = resources;
            });
        }


        public void GetContactStatuses(GetKeyValueCallback callback)
        {
            // page[size]=9999 asks for the whole list as one page; no later pages are requested.
            _apiClient.VektoriRequest("api/v1/crm/contact-statuses?page[size]=9999", "GET", null,
            (response) =>
            {
                Dictionary<int, string> statuses = new Dictionary<int, string>();
                if (response != null && response["data"] != null)
                {
                    foreach (var item in response["data"])
                    {
                        try
                        {
                            // A missing or non-numeric id and a repeated id all throw here, and
                            // the catch logs the item and skips it. For example, ids "3", "x", "3"
                            // give a single entry for 3 with the first name, plus two log lines.
                            statuses.Add(int.Parse(item["id"].ToString()), item["name"].ToString());
                        }
                        catch (System.Exception)
                        {
                            _logger.WriteLog("Failed to parse contact status id: " + item.ToString());
                        }

                    }
                }

                // Runs even when the response or its data is null, passing an empty dictionary.
                callback.Invoke(statuses);
            });
        }

        public void GetContactUsers(GetKeyValueCallback callback)
        {
            _apiClient.VektoriRequest("api/v1/vektori/users?page[size]=9999", "GET", null,
            (response) =>
            {
                Dictionary<int, string> contactUsers = new Dictionary<int, string>();
                if (response != null && response["data"] != null)
                {
                    foreach (var item in response["data"])
                    {
                        try
                        {
                            contactUsers.Add(int.Parse(item["id"].ToString()), item["name"].ToString());
                        }
                        catch (System.Exception)
                        {
                            _logger.WriteLog("Failed to parse contact user id: " + item.ToString());
                        }
                    }
                }

                callback.Invoke(contactUsers);
            });
        }

        public void GetHitCallResources(GetResourcesCallback callback)
        {
            // The user's API key goes in the body of the get_resources action. The result uses the
            // same callback type as GetResources but fills a separate storage slot.
            JObject data = JObject.FromObject(new
            {
                apikey = _user.ApiKey
            });

            _apiClient.Request("get_resources",
                data, (response) =>
                {
                    List<Resource> resources = new List<Resource>();
                    // Only a status of "ok" counts as success; any other status gives an empty
                    // list and a log line. Items are deserialized one at a time with no try block,
                    // so a malformed item throws out of the callback before callback.Invoke runs.
                    if ((string)response["status"] == "ok")
                    {
                        
                        foreach (JToken item in response["resources"])
                        {
                            resources.Add(JsonConvert.DeserializeObject<Resource>(item.ToString()));
                        }
                    }
                    else
                    {
                        _logger.WriteLog("Failed to fetch HitCall resources");
                    }

                    callback.Invoke(resources);
                });
        }

        public void GetProducts(GetProductsCallback callback)
        {
            // SetCampaignExternalProducts falls back to the campaign's own Vat whenever a
            // product's Tax is null.
            QueryParams qparams = new QueryParams();
            qparams.Include("tax");
            qparams.Add("page[size]", "9999");

            _apiClient.VektoriRequest("api/v1/producer/products", "GET",
                null, (response) =>
                {
                    List<VektoriProduct> products = new List<VektoriProduct>();
                    if (response != null && response["data"] != null)
                    {
                        try
                        {
                            // The whole data array is converted in one call, so one bad entry
                            // discards every product. The assignment never happens, and the
                            // callback gets the empty list.
                            products = JsonConvert.DeserializeObject<List<VektoriProduct>>(response["data"].ToString());
                            
                        }
                        catch (System.Exception)
                        {
                            _logger.WriteLog("Failed to convert products from Vektori");
                        }
                    }

                    callback.Invoke(products);
                }, qparams);
        }

        public void GetResources(GetResourcesCallback callback)
        {
            QueryParams qparams = new QueryParams();
            qparams.Include("category");
            qparams.Add("page[size]", "9999");
            _apiClient.VektoriRequest("api/v1/booking/resources", "GET", null,
                (response) =>
                {
                    List<Resource> resources = new List<Resource>();
                    if (response != null && response["data"] != null)
                    {
                        // Unlike in GetProducts, a conversion failure here is not caught, so it
                        // leaves the callback before callback.Invoke.
                        resources = JsonConvert.DeserializeObject<List<Resource>>(response["data"].ToString());
                    }
                    callback.Invoke(resources);
                }, qparams);
        }

        public Campaign SetCampaignExternalData(Campaign campaign)
        {
            // Without an access token the campaign is returned unchanged. With a token,
            // ContactStatuses and ContactUsers take whatever storage holds, including null if no
            // callback has filled them yet.
            if (!string.IsNullOrEmpty(_user.AccessToken))
            {


                if (_storage != null)
                {
                    // 1. Set ContactStatuses
                    campaign.ContactStatuses = _storage.ContactStatuses;

                    // 2. Set ContactUsers
                    campaign.ContactUsers = _storage.ContactUsers;

                    // 3. Set Products
                    campaign = SetCampaignExternalProducts(campaign);

                    // 4. Set Resources
                    campaign = SetCampaignExternalResources(campaign);
                }
            }
            return campaign;
        }

        /// <summary>
        /// Keeps only the campaign products whose ProductCode matches a cached product and updates
        /// each kept product in place. For example, campaign codes A and B with only A cached give
        /// Products = [A], with A's name and ids taken from the cache. Vat, Price and PriceWithVat
        /// keep the campaign's values when the cached Tax is null or the cached price has no value.
        /// </summary>
        public Campaign SetCampaignExternalProducts(Campaign campaign)
        {
            // The token and storage checks are repeated, so this method also works when it is
            // called on its own.
            if (!string.IsNullOrEmpty(_user.AccessToken) && _storage != null &&
                _storage.Products != null)
            {
                List<Product> products = new List<Product>();

                foreach (Product hitcallProduct in campaign.Products)
                {
                    // FirstOrDefault takes the first cached product with an equal code, so later
                    // duplicates in the cache are ignored.
                    var vektoriProduct = _storage.Products.FirstOrDefault(p => p.ProductCode.Equals(hitcallProduct.ProductCode));
                    if (vektoriProduct != null)
                    {
                        hitcallProduct.Name = vektoriProduct.Name;
                        hitcallProduct.VektoriProductId = vektoriProduct.Id;
                        hitcallProduct.TaxId = vektoriProduct.TaxId;
                        hitcallProduct.Vat = vektoriProduct.Tax != null ? vektoriProduct.Tax.Rate.Value : hitcallProduct.Vat;
                        hitcallProduct.Price = vektoriProduct.Price.HasValue ? vektoriProduct.Price.Value : hitcallProduct.Price;
                        hitcallProduct.PriceWithVat = vektoriProduct.PriceVat.HasValue ? vektoriProduct.PriceVat.Value : hitcallProduct.PriceWithVat;
                        products.Add(hitcallProduct);
                    }
                }

                campaign.Products = products.ToArray();
            }
            return campaign;
        }

        public Campaign SetCampaignExternalResources(Campaign campaign)
        {
            if (!string.IsNullOrEmpty(_user.AccessToken) && _storage != null &&
                _storage.Resources != null)
            {
                List<Resource> resources = new List<Resource>();

                foreach (Resource hitCallResource in campaign.Resources)
                {
                    var vektoriResource = _storage.Resources.FirstOrDefault(x => x.ResourceCode.Equals(hitCallResource.ResourceCode));
                    if (vektoriResource != null)
                    {
                        // The cached Resource object itself replaces the campaign's entry, so
                        // every field comes from the cache, not only a few fields as with
                        // products.
                        resources.Add(vektoriResource);
                    }
                }

                campaign.Resources = resources.ToArray();
            }

            return campaign;
        }
    }
}
