/*
 * Builds one scene's objects in code. Every GameObject made is collected in the returned list,
 * which the player later destroys to unload the scene, and the scripts' private fields are filled
 * by reflection through Set. Button clicks are wired with AddListener. An unknown scene name
 * throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Velsalio.Services;

/// <summary>
/// Builds each scene's objects as its scene file would: GameObjects with their components, each
/// [SerializeField] field set to the part it names, and the buttons' persistent listeners.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Where VersionChecker asks for the version config, when set.
    /// </summary>
    public const string k_ConfigUrlVariable = "VERSION_CONFIG_URL";

    public static List<GameObject> Build(string scene)
    {
        var objects = new List<GameObject>();
        // Each call makes a new GameObject with one component; AddComponent gives the component
        // the object's name, which Find and the printout rely on.
        T Add<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            objects.Add(go);
            return go.AddComponent<T>();
        }
        TMP_Text Text(string name, string text)
        {
            var label = Add<TMP_Text>(name);
            label.text = text;
            return label;
        }
        // An inactive object with no components, so the printout reports it only as shown or
        // hidden.
        GameObject Hidden(string name)
        {
            var go = new GameObject(name);
            objects.Add(go);
            go.SetActive(false);
            return go;
        }

        switch (scene)
        {
            case "Boot":
                Add<Initializer>("Initializer");
                break;
            case "GSPro":
            case "AwsomeGolf":
                // Both simulator scenes share one layout; only the manager type, the audio player
                // and the field prefix differ. For "AwsomeGolf" the prefix "awsome" sets
                // awsomeConnectButton, awsomeConnectButtonText and awsomeCircle, and that button
                // is named after the scene.
                bool gspro = scene == "GSPro";
                MonoBehaviour manager = gspro ? (MonoBehaviour)Add<GSProManager>("GSProManager") : Add<AwsomeGolfManager>("AwsomeGolfManager");
                string simulator = gspro ? "gspro" : "awsome";
                Set(manager, "scanButton", Add<Button>("Scan"));
                Set(manager, "scanButtonText", Text("Scan text", "Scan"));
                var dropdown = Add<TMP_Dropdown>("Devices");
                // The caption is what the pick command writes into.
                dropdown.captionText = Text("Devices caption", "");
                Set(manager, "dropdown", dropdown);
                Set(manager, "bleConnectButton", Add<Button>("Connect"));
                Set(manager, "bleConnectButtonText", Text("Connect text", "Connect"));
                Set(manager, "bleCircle", Circle(Add<Image>("Bluetooth circle")));
                Set(manager, simulator + "ConnectButton", Add<Button>(scene));
                Set(manager, simulator + "ConnectButtonText", Text(scene + " text", scene));
                Set(manager, simulator + "Circle", Circle(Add<Image>(scene + " circle")));
                var console = Text("Console", "");
                Set(manager, "consolText", console);
                // The sizer sits on the console text's own object, while the content it resizes is
                // a separate object.
                var sizer = console.gameObject.AddComponent<TextScrollVeiwAutoSizer>();
                Set(sizer, "_text", console);
                Set(sizer, "_contentRectTransform", Add<RectTransform>("Console content"));
                if (gspro)
                {
                    var audio = Add<AudioPlayer>("Audio");
                    Set(audio, "audioSource", audio.gameObject.AddComponent<AudioSource>());
                    Set(manager, "audioPlayer", audio);
                }

                var checker = Add<VersionChecker>("VersionChecker");
                Set(checker, "versionText", Text("Version text", ""));
                Set(checker, "versionButton", Add<Button>("Version"));
                // Only a non-empty variable overrides configURL; otherwise the field keeps the
                // value VersionChecker gives it.
                string configUrl = Environment.GetEnvironmentVariable(k_ConfigUrlVariable);
                if (!string.IsNullOrEmpty(configUrl))
                {
                    Set(checker, "configURL", configUrl);
                }

                var opener = Add<OpenUserReport>("OpenUserReport");
                Set(opener, "_camera", Add<Camera>("Main Camera"));
                Set(opener, "_canvas", Add<Canvas>("Canvas"));
                // Added at run time, so these listeners take the place of the scene file's
                // persistent ones.
                Add<Button>("Report").onClick.AddListener(opener.OpenUserReportScene);
                break;
            case "UserReporting":
                var reporting = Add<UserReportingManager>("UserReportingManager");
                reporting.gameObject.AddComponent<TabNavigator>();
                var email = Add<TMP_InputField>("Email");
                var description = Add<TMP_InputField>("Description");
                email.navigation = new Navigation { selectOnDown = description };
                Set(reporting, "emailInput", email);
                Set(reporting, "descriptionInput", description);
                Set(reporting, "previewImage", Add<Image>("Preview"));
                Set(reporting, "blackImage", Hidden("Black"));
                Set(reporting, "successPopup", Hidden("Success popup"));
                Set(reporting, "errorPopup", Hidden("Error popup"));
                Add<Button>("Submit").onClick.AddListener(reporting.Submit);
                Add<Button>("Cancel").onClick.AddListener(reporting.Cancel);
                break;
            default:
                throw new ArgumentException("No scene named " + scene);
        }
        return objects;
    }

    private static Image Circle(Image circle)
    {
        circle.color = Color.red;
        return circle;
    }

    private static void Set(object component, string field, object value)
    {
        // GetField sees public and non-public instance fields of the component's own type and the
        // public ones it inherits; a misspelled name or a private base-class field gives null, and
        // the SetValue call then throws NullReferenceException.
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(component, value);
    }
}
