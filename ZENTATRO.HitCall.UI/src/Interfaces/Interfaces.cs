/*
 * Defines contracts for fetching guides and campaign external data, along with the callback
 * delegates they report through. The fetch methods return void and pass their results to a
 * callback, so callers must handle the data inside that callback. The Set methods take a Campaign
 * and return a Campaign.
 */
using System;
using System.Collections.Generic;

using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.UI.Interfaces
{
    public interface IGuidesService
    {
        void GetDownloadableGuides(GetDownloadableGuidesCallback callback);

        void DownloadGuide(GuideInfo guide);
    }

    public interface ICampaignExternalDataService
    {
        void GetCampaignExternalData();

        void GetContactStatuses(GetKeyValueCallback callback);

        void GetContactUsers(GetKeyValueCallback callback);

        void GetProducts(GetProductsCallback callback);

        void GetResources(GetResourcesCallback callback);

        void GetHitCallResources(GetResourcesCallback callback);

        Campaign SetCampaignExternalData(Campaign campaign);

        Campaign SetCampaignExternalProducts(Campaign campaign);

        Campaign SetCampaignExternalResources(Campaign campaign);
    }
}

namespace ZENTATRO.HitCall.UI
{
    public delegate void GetDownloadableGuidesCallback(List<GuideInfo> guides);

    /// <summary>
    /// The parameter is named contactUsers, but GetContactStatuses uses this delegate too, so it
    /// carries any int-keyed string map.
    /// </summary>
    public delegate void GetKeyValueCallback(Dictionary<int, String> contactUsers);

    public delegate void GetProductsCallback(List<VektoriProduct> products);

    public delegate void GetResourcesCallback(List<Resource> resources);

    public delegate void GetFieldsCallback(List<Field> fields);

    public delegate void StartCallCallback();
}
