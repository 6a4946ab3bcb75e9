/*
 * A stand-in for the game's windows and widgets, not the game: nothing is rendered. Each call that
 * shows text, a box, a bar, a tooltip or a button is kept in Widgets.Drawn with its rect, in window
 * coordinates, so a frame can be printed; buttons answer the frame's mouse-down.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font;
        public static TextAnchor Anchor;
    }

    public abstract class Window
    {
        public const float Margin = 18f;
        public bool doCloseButton, absorbInputAroundWindow, closeOnClickedOutside, forcePause, preventCameraMotion;
        public bool closeOnAccept = true, closeOnCancel = true;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.Windows.Remove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window) => Windows.Add(window);

        /// <summary>
        /// One frame, as the engine runs it: a layout pass, the input event's pass if there is one,
        /// then a repaint pass. In each, every open window, in order, draws its contents; Drawn
        /// keeps the last pass.
        /// </summary>
        public void Frame(Event input = null)
        {
            Time.deltaTime = 1f / 60f;
            var passes = new List<Event> { new Event { type = EventType.Layout } };
            if (input != null) passes.Add(input);
            passes.Add(new Event());
            foreach (Event pass in passes)
            {
                Event.current = pass;
                Widgets.Drawn.Clear();
                foreach (Window window in Windows.ToList())
                {
                    if (!Windows.Contains(window)) continue;
                    Vector2 size = window.InitialSize;
                    window.DoWindowContents(new Rect(0f, 0f, size.x - 2f * Window.Margin, size.y - 2f * Window.Margin));
                }
            }
        }

        /// <summary>A mouse-down at the centre of the last-drawn text or button holding text, or null.</summary>
        public static Event ClickOn(string text)
        {
            DrawnItem item = Widgets.Drawn.LastOrDefault(d => (d.kind == "text" || d.kind == "button") && d.text.Contains(text));
            return item == null ? null : new Event { type = EventType.MouseDown, mousePosition = item.rect.center };
        }
    }

    public class DrawnItem
    {
        public string kind, text;
        public Rect rect;
        public Color color;
    }

    public static class Widgets
    {
        /// <summary>What the current frame drew, in order.</summary>
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();
        private static Vector2 scrollShift;

        internal static Rect Shift(Rect r) => new Rect(r.x + scrollShift.x, r.y + scrollShift.y, r.width, r.height);

        internal static void Record(string kind, Rect r, string text, Color color)
            => Drawn.Add(new DrawnItem { kind = kind, rect = Shift(r), text = text, color = color });

        private static bool Clicked(Rect r)
        {
            if (Event.current.type != EventType.MouseDown || !Mouse.IsOver(r)) return false;
            Event.current.Use();
            return true;
        }

        public static void Label(Rect rect, string label) => Record("text", rect, label, GUI.color);

        public static bool ButtonText(Rect rect, string label)
        {
            Record("button", rect, label, GUI.color);
            return Clicked(rect);
        }

        public static bool ButtonInvisible(Rect rect) => Clicked(rect);

        public static bool InfoCardButton(float x, float y, Thing thing)
        {
            Rect rect = new Rect(x, y, 24f, 24f);
            Record("button", rect, "info", GUI.color);
            return Clicked(rect);
        }

        public static void DrawBoxSolid(Rect rect, Color color) => Record("box", rect, null, color);
        public static void DrawBox(Rect rect, int thickness = 1) => Record("outline", rect, null, GUI.color);
        public static void DrawHighlight(Rect rect) => DrawBoxSolid(rect, new Color(1f, 1f, 1f, 0.1f));
        public static void DrawHighlightSelected(Rect rect) => DrawBoxSolid(rect, new Color(1f, 0.9f, 0.5f, 0.2f));
        public static void DrawLineHorizontal(float x, float y, float length) { }
        public static void ThingIcon(Rect rect, Thing thing) { }
        public static float HorizontalSlider(Rect rect, float value, float min, float max) => value;

        public static void FillableBar(Rect rect, float fillPercent, Texture2D fillTex, Texture2D bgTex, bool doBorder)
            => Record("bar", rect, $"{fillPercent * 100f:F1}% filled", GUI.color);

        /// <summary>Until EndScrollView, what is drawn is shifted to the out rect, less the scroll position.</summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
            => scrollShift = new Vector2(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y);

        public static void EndScrollView() => scrollShift = Vector2.zero;
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => Widgets.Shift(rect).Contains(Event.current.mousePosition);
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip) => Widgets.Record("tooltip", rect, tip, GUI.color);
    }
}
