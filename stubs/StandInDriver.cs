// Stand-in host driver (not Unity API): what the Unity player and a user's hands do, for the start
// (play/) and the tests. Resets the world, sets the data folder, steps frames on simulated time,
// prints the active UI as text, and clicks, types, toggles, chooses, slides and taps.
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using Unity.Services.Analytics;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityStandIn
{
    public static class StandInDriver
    {
        /// <summary>Simulated seconds per frame.</summary>
        private const float FrameSeconds = 0.05f;

        internal static string DataFolder { get; private set; } = ".play-data";

        public static float Time => World.Time;

        /// <summary>Whether log lines are echoed to the console (the start shows them; tests read them through Application.logMessageReceived).</summary>
        public static bool EchoLog
        {
            set => Application.EchoToConsole = value;
        }

        /// <summary>Destroys every object, stops the clock and the services, and uses the given data folder.</summary>
        public static void Reset(string dataFolder)
        {
            World.Reset();
            DataFolder = dataFolder;
            PlayerPrefs.Reload();
            AuthenticationService.ResetStandIn();
            PlayerAccountService.ResetStandIn();
            AnalyticsService.ResetStandIn();
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) World.Step(FrameSeconds);
        }

        /// <summary>Runs frames until the given simulated seconds have passed.</summary>
        public static void Wait(float seconds)
        {
            float end = World.Time + seconds;
            do
            {
                World.Step(FrameSeconds);
            } while (World.Time < end - World.TimeTolerance);
            Settle();
        }

        /// <summary>Runs frames until no posted continuation or destroy is waiting (at most 100).</summary>
        public static void Settle()
        {
            int frames = 0;
            do
            {
                World.Step(FrameSeconds);
            } while (World.HasPendingWork && ++frames < 100);
        }

        // ---- what a user does ----

        public static bool Click(string name)
        {
            Button button = Find<Button>(name, true, out string why);
            if (button == null) return Fail(why);
            return Run(() => button.onClick.Invoke());
        }

        public static bool Type(string name, string text)
        {
            TMP_InputField field = Find<TMP_InputField>(name, true, out string why);
            if (field == null) return Fail(why);
            return Run(() => field.text = text);
        }

        public static bool SetToggle(string name, bool on)
        {
            Toggle toggle = Find<Toggle>(name, true, out string why);
            if (toggle == null) return Fail(why);
            return Run(() => toggle.isOn = on);
        }

        public static bool Choose(string name, int index)
        {
            TMP_Dropdown dropdown = Find<TMP_Dropdown>(name, true, out string why);
            if (dropdown == null) return Fail(why);
            if (index < 0 || index >= dropdown.options.Count) return Fail($"'{name}' has no option {index}.");
            return Run(() => dropdown.value = index);
        }

        public static bool Slide(string name, float value)
        {
            Slider slider = Find<Slider>(name, true, out string why);
            if (slider == null) return Fail(why);
            return Run(() => slider.value = value);
        }

        /// <summary>A left mouse click at a screen point during one frame.</summary>
        public static void Tap(float x, float y)
        {
            Input.SetMouseClick(new Vector3(x, y, 0f));
            Settle();
        }

        /// <summary>A pointer click on a text at the given character (see the TMPro stand-in's layout note).</summary>
        public static bool ClickText(string name, int characterIndex)
        {
            TMP_Text text = Find<TMP_Text>(name, false, out string why);
            if (text == null) return Fail(why);
            var data = new PointerEventData { position = text.transform.position + new Vector3(characterIndex + 0.5f, 0f, 0f) };
            return Run(() =>
            {
                foreach (Component c in text.gameObject.m_Components)
                {
                    if (c is IPointerClickHandler handler) handler.OnPointerClick(data);
                }
            });
        }

        private static bool Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Settle();
            return true;
        }

        private static bool Fail(string why)
        {
            Console.WriteLine("  ! " + why);
            return false;
        }

        /// <summary>
        /// An active control found by its GameObject name or its label (a label's start is enough when
        /// nothing matches whole); a Selectable must be interactable.
        /// </summary>
        private static T Find<T>(string name, bool byLabel, out string why) where T : Component
        {
            T disabled = null;
            T byStart = null;
            foreach (GameObject go in World.AllGameObjects())
            {
                T c = go.activeInHierarchy ? go.GetComponent<T>() : null;
                if (c == null) continue;
                string label = byLabel ? Label(go) : null;
                bool whole = Same(go.name, name) || Same(label, name);
                bool start = label != null && label.StartsWith(name.Trim(), StringComparison.OrdinalIgnoreCase);
                if (!whole && !start) continue;
                if (c is Selectable s && !s.interactable)
                {
                    disabled = disabled ?? c;
                    continue;
                }
                if (whole)
                {
                    why = null;
                    return c;
                }
                byStart = byStart ?? c;
            }
            why = byStart == null ? (disabled != null ? $"'{name}' can't be used right now (not interactable)." : $"No active '{name}' on screen.") : null;
            return byStart;
        }

        private static bool Same(string a, string b) =>
            a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        private static string Label(GameObject go)
        {
            TMP_Text label = go.GetComponentInChildren<TMP_Text>();
            return label != null ? label.GetParsedText() : null;
        }

        // ---- what a user sees ----

        /// <summary>The active UI as text: one element a line, indented under its panel.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (GameObject root in World.Roots.ToArray()) Print(root, 0, sb);
            var lines = new List<string>(sb.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            return string.Concat(Collapse(lines).ConvertAll(l => l + Environment.NewLine));
        }

        /// <summary>Runs of the same entry (a row of stars) shown once with their count.</summary>
        private static List<string> Collapse(List<string> items)
        {
            var result = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                int n = 1;
                while (i + n < items.Count && items[i + n] == items[i]) n++;
                result.Add(n > 1 ? $"{items[i]} x{n}" : items[i]);
                i += n - 1;
            }
            return result;
        }

        private static void Print(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy) return;
            string line = go.transform is RectTransform ? Describe(go) : null;
            if (line != null) sb.Append(' ', depth * 2).AppendLine(line);
            if (go.GetComponent<Selectable>() != null) return;
            foreach (Transform child in go.transform.m_Children.ToArray()) Print(child.gameObject, line != null ? depth + 1 : depth, sb);
        }

        /// <summary>Every active text under a button, joined; "name" when it has none.</summary>
        private static string ButtonText(GameObject go)
        {
            var parts = new List<string>();
            var images = new List<string>();
            Collect(go, parts, images);
            parts.AddRange(Collapse(images));
            return parts.Count > 0 ? string.Join(" | ", parts) : go.name;
        }

        private static void Collect(GameObject go, List<string> texts, List<string> images)
        {
            if (!go.activeInHierarchy) return;
            if (go.GetComponent<TMP_Text>() is TMP_Text t && t.GetParsedText().Length > 0) texts.Add(t.GetParsedText());
            if (go.GetComponent<Image>() is Image i && i.sprite != null) images.Add("(image: " + i.sprite.name + ")");
            foreach (Transform child in go.transform.m_Children) Collect(child.gameObject, texts, images);
        }

        /// <summary>A label drawn in a colour other than white or black (a selection or highlight) shows it.</summary>
        private static string LabelColor(GameObject go)
        {
            TMP_Text label = go.GetComponentInChildren<TMP_Text>();
            if (label == null) return string.Empty;
            Color c = label.color;
            bool plain = (c.r == c.g && c.g == c.b && (c.r == 0f || c.r == 1f));
            return plain ? string.Empty : $" #{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}";
        }

        private static string Describe(GameObject go)
        {
            if (go.GetComponent<Button>() is Button b) return $"[{ButtonText(go)}]" + LabelColor(go) + (b.interactable ? string.Empty : " (disabled)");
            if (go.GetComponent<Toggle>() is Toggle t) return $"[{(t.isOn ? "x" : " ")}] {Label(go) ?? go.name}";
            if (go.GetComponent<TMP_InputField>() is TMP_InputField f) return $"{go.name}: [{f.text}]" + (f.interactable ? string.Empty : " (disabled)");
            if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown d)
            {
                string shown = d.value < d.options.Count ? d.options[d.value].text : string.Empty;
                return $"{go.name}: <{shown}> (option {d.value} of 0..{d.options.Count - 1})";
            }
            if (go.GetComponent<Slider>() is Slider s) return $"{go.name}: {s.value:0.##} ({s.minValue:0.##}..{s.maxValue:0.##})";
            if (go.GetComponent<TMP_Text>() is TMP_Text text)
            {
                string shown = text.GetParsedText().Replace("\n", " / ");
                if (shown.Length == 0) return null;
                return (text.fontStyle & FontStyles.Bold) != 0 ? $"**{shown}**" : (text.fontStyle & FontStyles.Strikethrough) != 0 ? $"~~{shown}~~" : shown;
            }
            if (go.GetComponent<Image>() is Image image)
            {
                if (image.sprite != null) return $"(image: {image.sprite.name})";
                return go.transform.childCount > 0 ? go.name + ":" : $"({go.name})";
            }
            return null;
        }
    }
}
