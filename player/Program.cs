/*
 * Runs the scripts headlessly: a background thread queues console lines, and every 50 ms the main
 * loop drains the queue, carries out each command, advances the player one frame, then prints what
 * changed. Commands go before the frame, so that frame's Update and coroutines see a click or a
 * pressed Tab, and the printout after it shows their effects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The start: plays the boot scene (or the scene named by the first argument), takes typed
/// commands for what a user does in the window and prints what the window shows as it changes.
/// </summary>
public static class Program
{
    private const string k_Help = "commands: click NAME | pick ENTRY | select NAME | type TEXT | tab | quit";

    public static void Main(string[] args)
    {
        // The player keeps the last run's log as Player-prev.log.
        string log = Path.Combine(Application.persistentDataPath, "Player.log");
        string previous = Path.Combine(Application.persistentDataPath, "Player-prev.log");
        // File.Delete does nothing when the old copy is missing, and it must come first because
        // File.Move fails when its target exists; Player.log then holds only this run's Debug
        // output.
        if (File.Exists(log))
        {
            File.Delete(previous);
            File.Move(log, previous);
        }

        var commands = new ConcurrentQueue<string>();
        // ReadLine blocks, so it runs on its own thread; end of input enqueues quit to end the
        // loop, and IsBackground lets the process exit while the thread still waits.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                commands.Enqueue(line);
            }
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        Console.WriteLine(k_Help);
        var player = new UnityPlayer();
        var window = new Window();
        player.Load(args.Length > 0 ? args[0] : "Boot");
        while (true)
        {
            while (commands.TryDequeue(out string command))
            {
                // Matched after trimming and before Do; the player's Quit runs OnDestroy on every
                // object before the process exits.
                if (command.Trim() == "quit")
                {
                    player.Quit();
                    Environment.Exit(0);
                }
                // Only InvalidOperationException (First finding no match, as for an unknown name)
                // and NullReferenceException (no dropdown, selection or input field) are reported;
                // any other exception ends the program.
                try
                {
                    Do(player, command.Trim());
                }
                catch (Exception e) when (e is InvalidOperationException || e is NullReferenceException)
                {
                    Console.WriteLine("! nothing to do that with: " + command);
                }
            }
            player.Frame();
            window.Show();
            Thread.Sleep(50);
        }
    }

    private static void Do(UnityPlayer player, string command)
    {
        // The verb is the text before the first space and rest is the trimmed remainder: "type
        // hello world" gives "type" and "hello world", and a bare "tab" gives an empty rest.
        string verb = command.Split(' ')[0];
        string rest = command.Substring(verb.Length).Trim();
        switch (verb)
        {
            case "click":
                player.Click(rest);
                break;
            case "pick":
                // Takes the first active dropdown and copies into its caption the first option
                // whose text equals rest exactly.
                var dropdown = UnityEngine.Object.FindObjectOfType<TMP_Dropdown>();
                dropdown.captionText.text = dropdown.options.First(o => o.text == rest).text;
                break;
            case "select":
                EventSystem.current.SetSelectedGameObject(player.Find<TMP_InputField>(rest).gameObject);
                break;
            case "type":
                // Appends to the selected field's text rather than replacing it.
                EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>().text += rest;
                break;
            case "tab":
                // Frame clears keysDown after Update and the coroutine steps, so GetKeyDown sees
                // Tab for exactly one frame.
                Input.keysDown.Add(KeyCode.Tab);
                break;
            default:
                Console.WriteLine(k_Help);
                break;
        }
    }

    /// <summary>
    /// Prints each part of the window whose state changed since the last frame.
    /// </summary>
    private class Window
    {
        private Dictionary<string, string> m_Shown = new Dictionary<string, string>();
        private int m_Urls;

        public void Show()
        {
            var now = new Dictionary<string, string> { ["window"] = Screen.width + "x" + Screen.height };
            // Inactive objects are included so hidden ones still report. Objects sharing a name
            // share one key, and the last component that Describe knows sets an object's state; an
            // object without components reports shown or hidden.
            foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
            {
                var components = go.GetComponents<Component>();
                if (components.Length == 0)
                {
                    now[go.name] = go.activeSelf ? "shown" : "hidden";
                }
                foreach (var component in components)
                {
                    string state = Describe(component);
                    if (state != null)
                    {
                        now[go.name] = state;
                    }
                }
            }
            if (EventSystem.current != null)
            {
                now["selected"] = EventSystem.current.currentSelectedGameObject?.name ?? "none";
            }

            foreach (var part in now)
            {
                // A new part has no before value and always prints; a part gone since the last
                // frame prints nothing.
                m_Shown.TryGetValue(part.Key, out string before);
                if (part.Value == before)
                {
                    continue;
                }
                // Text that grew shows its new lines, as a log does.
                bool grew = !string.IsNullOrEmpty(before) && part.Value.StartsWith(before);
                var lines = (grew ? part.Value.Substring(before.Length) : part.Value).Split('\n').Where(l => l.Trim().Length > 0).ToList();
                foreach (string line in lines.Count > 0 ? lines : new List<string> { "" })
                {
                    Console.WriteLine("| " + part.Key + ": " + line.TrimEnd('\r'));
                }
            }
            m_Shown = now;

            lock (Application.openedURLs)
            {
                for (; m_Urls < Application.openedURLs.Count; m_Urls++)
                {
                    Console.WriteLine("| opened URL: " + Application.openedURLs[m_Urls]);
                }
            }
        }

        private static string Describe(Component component)
        {
            switch (component)
            {
                case TMP_Text text:
                    return text.text + (text.color.Equals(Color.black) ? "" : " (" + ColorName(text.color) + ")");
                case Button button:
                    return button.enabled && button.interactable ? "answers" : "does not answer";
                case Image image:
                    return ColorName(image.color);
                case TMP_Dropdown dropdown:
                    return "[" + string.Join(", ", dropdown.options.Select(o => o.text)) + "]";
                case TMP_InputField field:
                    return "'" + field.text + "'";
                case RectTransform rect:
                    return "height " + rect.sizeDelta.y;
                case Canvas canvas:
                    return canvas.renderMode.ToString();
                case AudioSource audio:
                    return "sound played " + audio.playCount + " times";
            }
            return null;
        }

        private static readonly Dictionary<string, Color> s_ColorNames = new Dictionary<string, Color> { ["green"] = Color.green, ["red"] = Color.red, ["blue"] = Color.blue, ["black"] = Color.black, ["white"] = Color.white };

        private static string ColorName(Color color)
        {
            // Only exact matches get a name; otherwise FirstOrDefault gives a pair with a null Key
            // and the colour's ToString is printed.
            return s_ColorNames.FirstOrDefault(n => n.Value.Equals(color)).Key ?? color.ToString();
        }
    }
}
