/*
 * Shows the app version in a text label and, when a remote config reports a higher version, turns
 * the label blue and enables a button that opens a store page. Awake wires the button and disables
 * it; the Start coroutine then fetches the config JSON, compares versions with NeedUpdate and
 * calls UpdateVersionText. Any request failure leaves the server version empty, which NeedUpdate
 * treats as no update.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;

namespace Velsalio.Services
{
    public class VersionChecker : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text versionText;

        [SerializeField]
        private Button versionButton;

        /// <summary>
        /// Serialized, so a value set in the Unity inspector replaces this default.
        /// </summary>
        [SerializeField]
        private string configURL = "https://api.sensor-vendor.example/v1/config";

        void Awake()
        {
            // The listener reads storeURL at click time, so whatever value the field holds when
            // clicked is what opens.
            versionButton.onClick.AddListener(() =>
            {
                // Open a store page
                Application.OpenURL(storeURL);
            });

            // Stays disabled until Start finds a newer version.
            versionButton.interactable = false;
        }

        IEnumerator Start()
        {
            string clientVersion = GetClientVersion();
            string serverVersion = string.Empty;

            using (UnityWebRequest webRequest = UnityWebRequest.Get(configURL))
            {

                yield return webRequest.SendWebRequest();

                switch (webRequest.result)
                {
                    case UnityWebRequest.Result.ConnectionError:
                    case UnityWebRequest.Result.DataProcessingError:
                        Debug.LogError("Get server version error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.ProtocolError:
                        Debug.LogError("Get server version error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.Success:
                        // A missing key leaves serverVersion empty; otherwise its string form is
                        // used.
                        JObject config = JObject.Parse(webRequest.downloadHandler.text);

                        if (config["GSProConnectorVersion"] != null)
                        {
                            serverVersion = config["GSProConnectorVersion"].ToString();
                        }
                        break;
                }

            }

            Debug.Log($"Client : {clientVersion}, Server : {serverVersion}");

            if (NeedUpdate(clientVersion, serverVersion))
            {
                UpdateVersionText($"The new version available!!   v{serverVersion}", true);
            }
            else
            {
                UpdateVersionText($"v{clientVersion}", false);
            }
        }

        private void UpdateVersionText(string version, bool enable)
        {
            versionText.text = version ?? "";
            versionText.color = enable ? Color.blue : Color.black;

            versionButton.interactable = enable;
        }

        private string storeURL = "https://www.sensor-vendor.example";

        public static string GetClientVersion()
        {
            return Application.version;
        }

        /// <summary>
        /// Compares dot-separated parts numerically, so "1.10" counts as newer than "1.9"; a
        /// non-numeric part makes int.Parse throw.
        /// </summary>
        public static bool NeedUpdate(string clientVersion, string serverVersion)
        {
            if (string.IsNullOrEmpty(clientVersion) || string.IsNullOrEmpty(serverVersion))
            {
                return false;
            }

            string[] clientParts = clientVersion.Split('.');
            string[] serverParts = serverVersion.Split('.');

            // A missing part counts as 0, so "1.2" against "1.2.1" gives true.
            for (int i = 0; i < System.Math.Max(clientParts.Length, serverParts.Length); i++)
            {
                int part1 = i < clientParts.Length ? int.Parse(clientParts[i]) : 0;
                int part2 = i < serverParts.Length ? int.Parse(serverParts[i]) : 0;

                if (part1 < part2)
                {
                    return true;
                }
                else if (part1 > part2)
                {
                    return false;
                }
            }

            return false;
        }
    }
}
