/*
 * Lists downloadable guides and downloads a chosen guide as a PDF into a guides folder, then opens
 * it. DownloadInProgress lets only one download run at a time. DownloadGuide sets it, and the
 * download callback clears it whether or not the download succeeded.
 */
using System.IO;
using System.Diagnostics;
using ZENTATRO.HitCall.UI.Interfaces;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;



namespace ZENTATRO.HitCall.UI.Services
{
    class GuidesService : IGuidesService
    {
        private bool DownloadInProgress;
        private API Api { get; set; }

        public GuidesService(API api)
        {
            Api = api;
            DownloadInProgress = false;
        }

        public void DownloadGuide(GuideInfo guide)
        {
            // While a download is pending, further calls return at once without queuing, so a
            // request for another guide is ignored.
            if (!DownloadInProgress)
            {
                DownloadInProgress = true;
                JObject data = JObject.FromObject(new
                {
                    apikey = Api.Key,
                    guide_id = guide.Id
                });
                string url = Api.APIServer.Url + "download_guide_file/";
                
                // download
                string guidesDirectory = FolderManager.Instance.DownLoadDirectory + string.Format(@"{0}\", "guides");
                if (!Directory.Exists(guidesDirectory)) { Directory.CreateDirectory(guidesDirectory); }
                string targetFile = guidesDirectory + GetGuideFileName(guide.Title) + ".pdf";
                Api.DownloadFile(url, data, targetFile, (success) =>
                {
                    DownloadInProgress = false;
                    if (success)
                    {
                        Process.Start(targetFile);
                    }
                });
            }
        }

        private static string GetGuideFileName(string title)
        {
            // Splitting on invalid file name characters and joining with underscores replaces each
            // of them. For example, "Setup: Part 1/2" becomes "Setup_ Part 1_2", and a null title
            // gives an empty name, so the file is just ".pdf".
            return string.Join("_", (title ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
        }

        public void GetDownloadableGuides(GetDownloadableGuidesCallback callback)
        {
            JObject data = JObject.FromObject(new
            {
                apikey = Api.Key
            });
            Api.Request("get_downloadable_guides/", data, (response) =>
            {
                // When the status is not "ok" the callback receives null, not an empty list. An ok
                // response with an empty guides array gives an empty list.
                List<GuideInfo> resp = null;
                if ((string)response["status"] == "ok")
                {
                    resp = new List<GuideInfo>();
                    foreach (JToken item in response["guides"])
                    {
                        resp.Add(JsonConvert.DeserializeObject<GuideInfo>(item.ToString()));
                    }   
                }
                callback(resp);
            }, Api.GetLangHeaders());
        }
    }
}
