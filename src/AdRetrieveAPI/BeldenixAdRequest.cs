/*
 * Runs one ad request as a coroutine. The content's placement, format, channel, valid media types,
 * session, SDK version and platform are posted as a form, and the outcome always goes back to the
 * content through OnAdResponse.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix.AdRetrieveAPI
{
    /// <summary>
    /// Asks the server for an ad for a content's placement and format
    /// (POST {API_APP_PATH}/{appId}/ad/request) and hands the answer to the content.
    /// </summary>
    internal static class BeldenixAdRequest
    {
        internal static IEnumerator Send(BeldenixAdContent content)
        {
            WWWForm form = new WWWForm();
            // A null placement id is sent as an empty field.
            form.AddField("placementId", content.placementId ?? string.Empty);
            form.AddField("adFormatId", content.adFormat.GetId());
            form.AddField("adChannelNumber", content.adChannelNumber);
            // Media types are sent lower-cased and comma-joined; for example, IMAGE and HTML
            // become "image,html".
            form.AddField("mediaTypes", string.Join(",", content.adFormat.GetValidMediaTypes().Select(type => type.ToString().ToLower())));
            form.AddField("session", SessionId.Value);
            form.AddField("sdkVersion", BeldenixSDK.GetVersion());
            form.AddField("platform", Application.platform.ToString());

            string url = BeldenixSDK.CreateApiUrl($"{BeldenixSDK.API_APP_PATH}/{BeldenixSDK.Settings.appId}/ad/request");
            using (UnityWebRequest request = UnityWebRequest.Post(url, form))
            {
                request.timeout = BeldenixSDK.API_TIMEOUT_S;
                request.SetRequestHeader("X-Beldenix-Sdk-Version", BeldenixSDK.GetVersion());

                yield return request.SendWebRequest();

                // A failed request reports its error text, or "HTTP" plus the status code when
                // there is none. The body is passed only on success, so OnAdResponse gets either
                // an error or text.
                string error = request.result == UnityWebRequest.Result.Success ? null : (request.error ?? "HTTP " + request.responseCode);
                content.OnAdResponse(error, request.responseCode, error == null ? request.downloadHandler.text : null);
            }
        }
    }
}
