// Stand-in for the engine's immediate-mode GUI state: it draws nothing. Every draw call is written
// to a text log (kind, screen rect, label/texture), and widgets answer the frame's scripted input.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GuiState
    {
        /// <summary>Draw calls are written only while this is set (the example sets it for the repaint pass).</summary>
        public static bool Logging;
        public static readonly List<string> Lines = new List<string>();
        static readonly Stack<Vector2> origins = new Stack<Vector2>();
        public static Vector2 Origin => origins.Count == 0 ? Vector2.zero : origins.Peek();
        /// <summary>Screen rect of the text field that has focus, and of the slider being dragged.</summary>
        public static Rect? FocusedField, ActiveSlider;

        public static void Push(Rect r) => origins.Push(Origin + r.position);
        public static void PushOffset(Vector2 o) => origins.Push(Origin + o);
        public static void Pop() { if (origins.Count > 0) origins.Pop(); }
        public static void ResetGroups() => origins.Clear();

        public static Rect ToScreen(Rect r) => new Rect(r.x + Origin.x, r.y + Origin.y, r.width, r.height);

        public static void Log(string kind, Rect r, string label)
        {
            if (Logging) Lines.Add(string.Format(CultureInfo.InvariantCulture, "  {0,-8} {1} {2}", kind, ToScreen(r), label));
        }

        static bool Pressed(Rect r, int button)
        {
            Event e = Event.current;
            return GUI.enabled && e.type == EventType.MouseDown && e.button == button && r.Contains(e.mousePosition);
        }

        /// <summary>A left press inside the rect clicks it and uses the event.</summary>
        public static bool Clicked(Rect r)
        {
            if (!Pressed(r, 0)) return false;
            Event.current.Use();
            return true;
        }

        /// <summary>A left press or drag on the slider sets the value from the mouse's x.</summary>
        public static float Slide(Rect r, float value, float min, float max)
        {
            Event e = Event.current;
            Rect screen = ToScreen(r);
            if (Pressed(r, 0)) ActiveSlider = screen;
            else if (!(e.type == EventType.MouseDrag && ActiveSlider == screen)) return value;
            e.Use();
            float t = r.width <= 0 ? 0 : Mathf.Clamp01((e.mousePosition.x - r.x) / r.width);
            return min + t * (max - min);
        }

        /// <summary>A press focuses the field; key presses then type into it.</summary>
        public static string Type(Rect r, string text)
        {
            Event e = Event.current;
            Rect screen = ToScreen(r);
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (r.Contains(e.mousePosition)) { FocusedField = screen; e.Use(); }
                else if (FocusedField == screen) FocusedField = null;
            }
            else if (e.type == EventType.KeyDown && FocusedField == screen)
            {
                text = text ?? "";
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (e.character != '\0') text += e.character;
                e.Use();
            }
            return text;
        }
    }
}
