// Stand-in for the game's GUI layer (Verse: Window, WindowStack, Widgets, Text, Listing_Standard):
// nothing is drawn; calls go to UnityEngine.GuiState's log and answer the frame's scripted input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }
    public enum WindowLayer { GameUI, Dialog, SubSuper, Super }

    public static class UI
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub; in the game these follow the real window size and
        /// the UI scale.
        /// </summary>
        public static int screenWidth = 1920, screenHeight = 1080;
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
    }

    public static class GenUI
    {
        public static Rect AtZero(this Rect r) => new Rect(0, 0, r.width, r.height);
        public static Rect ContractedBy(this Rect r, float m) => new Rect(r.x + m, r.y + m, r.width - 2 * m, r.height - 2 * m);
        public static Rect ExpandedBy(this Rect r, float m) => r.ContractedBy(-m);
    }

    public static class Widgets
    {
        public static void Label(Rect r, string label) => GuiState.Log("label", r, label);
        public static bool ButtonText(Rect r, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            GuiState.Log("button", r, label);
            return active && GuiState.Clicked(r);
        }
        public static bool ButtonInvisible(Rect r, bool doMouseoverSound = true) => GuiState.Clicked(r);
        public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size = 24f, bool disabled = false)
        {
            Rect r = new Rect(topLeft.x, topLeft.y, size, size);
            if (!disabled && GuiState.Clicked(r)) checkOn = !checkOn;
            GuiState.Log("checkbox", r, checkOn ? "on" : "off");
        }
        public static string TextField(Rect r, string text)
        {
            text = GuiState.Type(r, text);
            GuiState.Log("field", r, "\"" + text + "\"" + (GuiState.FocusedField == GuiState.ToScreen(r) ? " (focused)" : ""));
            return text;
        }
        /// <summary>
        /// The thickness argument is ignored here, whereas the game draws the border that many
        /// pixels wide.
        /// </summary>
        public static void DrawBox(Rect r, int thickness = 1) => GuiState.Log("box", r, GUI.color.ToString());
        public static void DrawBoxSolid(Rect r, Color c) => GuiState.Log("fill", r, c.ToString());
        public static void DrawHighlight(Rect r) => GuiState.Log("hilite", r, "");
        /// <summary>
        /// The width argument is ignored and nothing is drawn; the game draws a line of that width
        /// from a to b.
        /// </summary>
        public static void DrawLine(Vector2 a, Vector2 b, Color c, float width)
            => GuiState.Log("line", new Rect(a.x, a.y, b.x - a.x, b.y - a.y), c.ToString());
        public static void ThingIcon(Rect r, Thing thing, float alpha = 1f, Rot4? rot = null, bool stackOfOne = false)
            => GuiState.Log("icon", r, thing?.LabelShort ?? "null");
        /// <summary>The wheel over the view scrolls it (20 px a step); contents are offset by the scroll position.</summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && outRect.Contains(e.mousePosition))
            {
                float maxY = Math.Max(0f, viewRect.height - outRect.height);
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, maxY);
                e.Use();
            }
            GuiState.Log("scroll", outRect, "view " + viewRect.height.ToString("0") + " at " + scrollPosition.y.ToString("0"));
            GuiState.PushOffset(outRect.position + viewRect.position - scrollPosition);
        }
        public static void EndScrollView() => GuiState.Pop();
    }

    public class Listing_Standard
    {
        readonly GameFont font;
        Rect rect;
        float curY;
        public Listing_Standard(GameFont font) { this.font = font; }
        public Listing_Standard() : this(GameFont.Small) { }
        public void Begin(Rect r) { rect = r; curY = 0; Text.Font = font; GUI.BeginGroup(r); }
        public void End() { GUI.EndGroup(); }
        Rect Next(float h) { Rect r = new Rect(0, curY, rect.width, h); curY += h + 2f; return r; }
        public Rect GetRect(float height) => Next(height);
        public void Gap(float gap = 12f) { curY += gap; }
        /// <summary>
        /// Each label row is a fixed 24 px here, whereas the game's listing sizes the row to the
        /// label's text height in the current font.
        /// </summary>
        public void Label(string label) => Widgets.Label(Next(24f), label);
        public string TextEntryLabeled(string label, string text)
        {
            Rect r = Next(30f);
            Widgets.Label(new Rect(r.x, r.y, r.width / 2, r.height), label);
            return Widgets.TextField(new Rect(r.x + r.width / 2, r.y, r.width / 2, r.height), text);
        }
        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f, string tooltip = null)
        {
            Rect r = Next(30f);
            Widgets.Label(new Rect(r.x, r.y, r.width * labelPct, r.height), label);
            return GUI.HorizontalSlider(new Rect(r.x + r.width * labelPct, r.y, r.width * (1 - labelPct), r.height), val, min, max);
        }
        public bool ButtonText(string label) => Widgets.ButtonText(Next(30f), label);
    }

    public abstract class Window
    {
        public Rect windowRect;
        public WindowLayer layer = WindowLayer.Dialog;
        public bool doCloseX, doCloseButton, forcePause, absorbInputAroundWindow, closeOnClickedOutside;
        public bool draggable, resizeable, preventCameraMotion = true, onlyOneOfTypeAllowed = true;
        public bool closeOnAccept = true, closeOnCancel = true, drawShadow = true, doWindowBackground = true;
        public object soundAppear, soundClose;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        protected virtual float Margin => 18f;
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }
        public virtual void ExtraOnGUI() { }
        public virtual void WindowUpdate() { }
        public virtual void SetInitialSizeAndPosition()
        {
            Vector2 s = InitialSize;
            windowRect = new Rect((UI.screenWidth - s.x) / 2f, (UI.screenHeight - s.y) / 2f, s.x, s.y);
        }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        /// <summary>Draws the window: its frame, its contents inside its rect (less the margin), the
        /// close buttons; an unused press on a draggable window starts moving it, near the lower
        /// right corner of a resizeable one resizing it.</summary>
        public void WindowOnGUI()
        {
            GuiState.Log("window", windowRect, GetType().Name);
            GUI.BeginGroup(windowRect);
            Rect local = windowRect.AtZero();
            if (doCloseX && Widgets.ButtonText(new Rect(local.width - 22f, 4f, 18f, 18f), "X")) Close();
            GUI.BeginGroup(local.ContractedBy(Margin));
            DoWindowContents(new Rect(0, 0, local.width - 2 * Margin, local.height - 2 * Margin - (doCloseButton ? 45f : 0f)));
            GUI.EndGroup();
            if (doCloseButton && Widgets.ButtonText(new Rect(local.width / 2 - 60f, local.height - 40f, 120f, 35f), "Close")) Close();
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && local.Contains(e.mousePosition))
            {
                Vector2 m = e.mousePosition;
                if (resizeable && m.x > local.width - 16f && m.y > local.height - 16f) WindowStack.resizing = this;
                else if (draggable) WindowStack.dragging = this;
                WindowStack.dragStart = e.screenMouse;
                WindowStack.dragStartRect = windowRect;
                e.Use();
            }
            GUI.EndGroup();
        }
    }

    public class WindowStack
    {
        readonly List<Window> windows = new List<Window>();
        internal static Window dragging, resizing, captured;
        internal static Vector2 dragStart;
        internal static Rect dragStartRect;
        public IList<Window> Windows => windows.AsReadOnly();
        public T WindowOfType<T>() where T : class => windows.OfType<T>().FirstOrDefault();

        public void Add(Window w)
        {
            if (w.onlyOneOfTypeAllowed)
                foreach (Window old in windows.Where(o => o.GetType() == w.GetType()).ToList()) TryRemove(old, false);
            w.SetInitialSizeAndPosition();
            w.PreOpen();
            windows.Add(w);
            windows.Sort((a, b) => a.layer.CompareTo(b.layer));
            w.PostOpen();
        }

        public bool TryRemove(Window w, bool doCloseSound = true)
        {
            if (!windows.Contains(w)) return false;
            w.PreClose();
            windows.Remove(w);
            if (dragging == w) dragging = null;
            if (resizing == w) resizing = null;
            if (captured == w) captured = null;
            w.PostClose();
            return true;
        }

        /// <summary>One GUI pass for the current Event: mouse input goes to the window that took
        /// the press, else the topmost window under the mouse; other windows see a Layout event.
        /// Then each window's ExtraOnGUI runs with the event as it is left.</summary>
        public void WindowStackOnGUI()
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDrag && (dragging != null || resizing != null))
            {
                Vector2 d = e.screenMouse - dragStart;
                if (dragging != null) { dragging.windowRect.x = dragStartRect.x + d.x; dragging.windowRect.y = dragStartRect.y + d.y; }
                else { resizing.windowRect.width = Math.Max(50f, dragStartRect.width + d.x); resizing.windowRect.height = Math.Max(22f, dragStartRect.height + d.y); }
                e.Use();
            }
            Window target = null;
            if (e.isMouse)
            {
                target = e.rawType == EventType.MouseDown ? null : captured;
                if (target == null) target = windows.LastOrDefault(w => w.windowRect.Contains(e.screenMouse));
                if (e.rawType == EventType.MouseDown)
                {
                    captured = target;
                    foreach (Window w in windows.Where(w => w != target && w.closeOnClickedOutside).ToList()) TryRemove(w);
                }
                Window absorber = windows.LastOrDefault(w => w.absorbInputAroundWindow);
                if (absorber != null && target != absorber && windows.IndexOf(target) < windows.IndexOf(absorber)) { target = null; e.Use(); }
            }
            foreach (Window w in windows.ToList())
            {
                if (!windows.Contains(w)) continue;
                GuiState.ResetGroups();
                if (!e.isMouse || w == target || e.rawType == EventType.Repaint) w.WindowOnGUI();
                else { Event real = e; Event.current = new Event(EventType.Layout) { screenMouse = real.screenMouse }; w.WindowOnGUI(); Event.current = real; }
            }
            GuiState.ResetGroups();
            foreach (Window w in windows.ToList()) w.ExtraOnGUI();
            if (e.rawType == EventType.MouseUp) { dragging = null; resizing = null; captured = null; GuiState.ActiveSlider = null; }
        }

        public void WindowsUpdate()
        {
            foreach (Window w in windows.ToList()) w.WindowUpdate();
        }
    }
}
