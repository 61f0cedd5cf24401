// Stand-in host for the Unity engine: what the engine's player loop does for a game. A host
// (the example or a test) advances time and runs frames, presses keys and queues clicks.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>One control drawn by IMGUI during the last frame.</summary>
    public sealed class DrawnControl
    {
        public string Kind;
        public Rect? Rect;
        public string Text;
        public string Tooltip;
        public string ControlName;

        public override string ToString() => Kind + " '" + Text + "'" + (string.IsNullOrEmpty(Tooltip) ? string.Empty : " (" + Tooltip + ")");
    }

    public static class Host
    {
        private static readonly List<KeyValuePair<string, int>> PendingClicks = new List<KeyValuePair<string, int>>();
        private static readonly List<Vector2> PendingPoints = new List<Vector2>();
        private static readonly Dictionary<string, string> PendingText = new Dictionary<string, string>();
        private static readonly Dictionary<int, float> PendingSliders = new Dictionary<int, float>();
        private static int _sliderIndex;

        /// <summary>The controls the last frame drew, in order.</summary>
        public static List<DrawnControl> Drawn { get; } = new List<DrawnControl>();

        /// <summary>
        /// Advances time and runs one frame: Start once, then Update, LateUpdate and OnGUI on
        /// every live, enabled MonoBehaviour of an active GameObject.
        /// </summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Drawn.Clear();
            _sliderIndex = 0;

            foreach (string message in new[] { "Start", "Update", "LateUpdate", "OnGUI" })
            {
                foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                {
                    if (behaviour == null || !behaviour.enabled)
                    {
                        continue;
                    }

                    if (message == "Start")
                    {
                        if (behaviour.Started) continue;
                        behaviour.Started = true;
                    }

                    behaviour.SendMessageByName(message);
                }
            }

            Input.KeysDown.Clear();
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void RunFor(float seconds, float deltaTime = 1f / 60f)
        {
            for (float elapsed = 0f; elapsed < seconds; elapsed += deltaTime)
            {
                RunFrame(deltaTime);
            }
        }

        /// <summary>Destroys every object, so a new scene starts empty.</summary>
        public static void Clear()
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                Object.Destroy(go);
            }

            PendingClicks.Clear();
            PendingPoints.Clear();
            PendingText.Clear();
            PendingSliders.Clear();
            Input.KeysDown.Clear();
            Event.current = null;
        }

        /// <summary>The key is down during the next frame.</summary>
        public static void PressKey(KeyCode key) => Input.KeysDown.Add(key);

        /// <summary>
        /// A button or toggle drawn with this text or tooltip is clicked: the first one drawn, or the
        /// one after as many others of that name as <paramref name="skip"/> says.
        /// </summary>
        public static void Click(string textOrTooltip, int skip = 0) => PendingClicks.Add(new KeyValuePair<string, int>(textOrTooltip, skip));

        /// <summary>The next button drawn over this GUI point (top-left origin) is clicked.</summary>
        public static void ClickAt(Vector2 point) => PendingPoints.Add(point);

        /// <summary>The next text field drawn under this control name returns the text.</summary>
        public static void TypeText(string controlName, string text) => PendingText[controlName] = text;

        /// <summary>The slider drawn at this index in the next frame returns the value.</summary>
        public static void SetSlider(int index, float value) => PendingSliders[index] = value;

        internal static bool Record(string kind, Rect? rect, string text, string tooltip, string controlName = null)
        {
            Drawn.Add(new DrawnControl { Kind = kind, Rect = rect, Text = text ?? string.Empty, Tooltip = tooltip ?? string.Empty, ControlName = controlName });
            return true;
        }

        internal static bool TakeClickAt(Rect rect)
        {
            int index = PendingPoints.FindIndex(rect.Contains);
            if (index < 0) return false;
            PendingPoints.RemoveAt(index);
            return true;
        }

        internal static bool TakeClick(string text, string tooltip)
        {
            int index = PendingClicks.FindIndex(p => (!string.IsNullOrEmpty(text) && p.Key == text) || (!string.IsNullOrEmpty(tooltip) && p.Key == tooltip));
            if (index < 0) return false;
            KeyValuePair<string, int> click = PendingClicks[index];
            PendingClicks.RemoveAt(index);
            if (click.Value == 0) return true;
            PendingClicks.Insert(index, new KeyValuePair<string, int>(click.Key, click.Value - 1));
            return false;
        }

        internal static bool TakeText(string controlName, out string text)
        {
            return PendingText.Remove(controlName, out text);
        }

        internal static int NextSliderIndex() => _sliderIndex++;

        internal static bool TakeSlider(int index, out float value)
        {
            return PendingSliders.Remove(index, out value);
        }
    }

    /// <summary>Reads JSON into public fields, as the engine's serializer does.</summary>
    public static class JsonUtility
    {
        private static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);
        }
    }
}
