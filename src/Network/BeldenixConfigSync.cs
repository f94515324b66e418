using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix.Network
{
    /// <summary>
    /// Asks the server for the SDK's config (POST {API_APP_PATH}/{appId}/config) and turns its
    /// entries into SdkSettings: each entry becomes a JSON key of its field name, quoted when its
    /// type is "string", and JsonUtility fills the fields by name.
    /// </summary>
    internal static class BeldenixConfigSync
    {
        internal static IEnumerator Sync(Action<SdkSettings, ConfigEntry[]> apply)
        {
            WWWForm form = new WWWForm();
            form.AddField("sdkVersion", BeldenixSDK.GetVersion());
            form.AddField("platform", Application.platform.ToString());
            form.AddField("session", SessionId.Value);

            string url = BeldenixSDK.CreateApiUrl($"{BeldenixSDK.API_APP_PATH}/{BeldenixSDK.Settings.appId}/config");
            using (UnityWebRequest request = UnityWebRequest.Post(url, form))
            {
                request.timeout = BeldenixSDK.API_TIMEOUT_S;
                request.SetRequestHeader("X-Beldenix-Sdk-Version", BeldenixSDK.GetVersion());

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    BeldenixDebug.LogWarning("Config sync failed: " + request.error);
                    yield break;
                }

                try
                {
                    ConfigResponse response = JsonUtility.FromJson<ConfigResponse>(request.downloadHandler.text);
                    ConfigEntry[] entries = response.config ?? new ConfigEntry[0];
                    apply(JsonUtility.FromJson<SdkSettings>(ToJson(entries)), entries);
                    BeldenixDebug.Log("Config synced: " + entries.Length + " entries");
                }
                catch (Exception e)
                {
                    BeldenixDebug.LogWarning("Config sync failed: " + e.Message);
                }
            }
        }

        internal static string ToJson(ConfigEntry[] entries)
        {
            StringBuilder json = new StringBuilder("{");
            foreach (ConfigEntry entry in entries)
            {
                if (json.Length > 1)
                {
                    json.Append(',');
                }
                string value = entry.type == "string"
                    ? "\"" + (entry.value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                    : entry.value;
                json.Append('"').Append(entry.key).Append("\":").Append(value);
            }
            return json.Append('}').ToString();
        }
    }
}
