// Stand-in of the game (RimWorld/Verse) for running the mod here: an immediate-mode GUI that records what it draws.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Imitates Verse's immediate-mode GUI without drawing anything. Each widget call appends a
    /// UIElement to UIRecorder.Drawn. A click or slider value queued at a position is taken during
    /// the next frame by the first widget whose rect holds it. Listing_Standard lays widgets out
    /// top-down, and Text estimates their heights from fixed character widths.
    /// </summary>
    public enum GameFont { Tiny, Small, Medium }

    /// <summary>One thing drawn this frame. kind: "label", "button", "checkbox", "slider", "box", "line", "scroll".</summary>
    public class UIElement
    {
        public int index;
        public string kind;
        public string label;
        public Rect rect;
        public bool? check;
    }

    /// <summary>
    /// Records the widgets drawn since BeginFrame so a host or test can print a screen and click by label.
    /// Input given with ClickAt / SetSliderAt is applied to the frame after the next BeginFrame.
    /// </summary>
    public static class UIRecorder
    {
        public static readonly List<UIElement> Drawn = new List<UIElement>();
        private static Vector2? pendingClick, frameClick;
        private static (Vector2 pos, float value)? pendingSlider, frameSlider;

        public static void BeginFrame()
        {
            Drawn.Clear();
            frameClick = pendingClick; pendingClick = null;
            frameSlider = pendingSlider; pendingSlider = null;
        }

        public static void ClickAt(Vector2 pos) => pendingClick = pos;

        public static void SetSliderAt(Vector2 pos, float value) => pendingSlider = (pos, value);

        public static UIElement Find(string labelPart)
        {
            return Drawn.FirstOrDefault(e => e.label == labelPart)
                ?? Drawn.FirstOrDefault(e => e.label != null && e.label.Contains(labelPart));
        }

        public static bool Click(string labelPart)
        {
            UIElement e = Find(labelPart);
            if (e == null) return false;
            ClickAt(e.rect.center);
            return true;
        }

        public static IEnumerable<string> Screen()
        {
            return Drawn.Where(e => e.label != null || e.check != null)
                .Select(e => "#" + e.index + " " + e.kind + " " + (e.label ?? (e.check == true ? "[x]" : "[ ]")).Replace("\n", "\\n"));
        }

        internal static UIElement Record(string kind, Rect rect, string label = null, bool? check = null)
        {
            var e = new UIElement { index = Drawn.Count, kind = kind, label = label, rect = rect, check = check };
            Drawn.Add(e);
            return e;
        }

        /// <summary>True once, for the first clickable widget of the frame whose rect holds the click.</summary>
        internal static bool ConsumeClick(Rect rect)
        {
            if (frameClick == null || !rect.Contains(frameClick.Value)) return false;
            frameClick = null;
            return true;
        }

        internal static float SliderValue(Rect rect, float val, float min, float max)
        {
            if (frameSlider == null || !rect.Contains(frameSlider.Value.pos)) return val;
            float v = Mathf.Clamp(frameSlider.Value.value, min, max);
            frameSlider = null;
            return v;
        }
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => UIRecorder.Record("label", rect, label);

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => UIRecorder.ConsumeClick(butRect);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            UIRecorder.Record("button", rect, label);
            return active && UIRecorder.ConsumeClick(rect);
        }

        public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size = 24f, bool disabled = false)
        {
            var rect = new Rect(topLeft.x, topLeft.y, size, size);
            if (!disabled && UIRecorder.ConsumeClick(rect)) checkOn = !checkOn;
            UIRecorder.Record("checkbox", rect, checkOn ? "[x]" : "[ ]", checkOn);
        }

        /// <summary>
        /// The colour is ignored and only the rect is recorded, while RimWorld fills the rect with
        /// that colour.
        /// </summary>
        public static void DrawBoxSolid(Rect rect, Color color) => UIRecorder.Record("box", rect);

        public static void DrawLine(Vector2 start, Vector2 end, Color color, float width) =>
            UIRecorder.Record("line", new Rect(Math.Min(start.x, end.x), Math.Min(start.y, end.y),
                Math.Abs(end.x - start.x), Math.Abs(end.y - start.y)));

        /// <summary>Widgets inside keep their own coordinates; the scroll position is left as is.</summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) =>
            UIRecorder.Record("scroll", outRect);

        public static void EndScrollView() { }
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;

        public static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Medium ? 29f : 22f;

        private static float CharWidth => Font == GameFont.Tiny ? 7f : Font == GameFont.Medium ? 13f : 9f;

        /// <summary>Deterministic estimate: each '\n'-separated part wraps at width with a fixed character width.</summary>
        public static float CalcHeight(string text, float width)
        {
            int lines = 0;
            foreach (string part in (text ?? "").Split('\n'))
                lines += Math.Max(1, (int)Math.Ceiling(part.Length * CharWidth / Math.Max(1f, width)));
            return lines * LineHeight;
        }
    }

    public static class GenUI
    {
        public static Rect ExpandedBy(this Rect rect, float margin) =>
            new Rect(rect.x - margin, rect.y - margin, rect.width + 2f * margin, rect.height + 2f * margin);

        public static Rect ContractedBy(this Rect rect, float margin) => rect.ExpandedBy(-margin);
    }

    public static class ColorLibrary
    {
        public static readonly Color Red = new Color(0.85f, 0.1f, 0.1f);
    }

    /// <summary>Stacks widgets downwards from the top of the rect given to Begin; rects are absolute.</summary>
    public class Listing_Standard
    {
        private Rect area;
        private float curY;

        public void Begin(Rect rect) { area = rect; curY = 0f; }

        /// <summary>
        /// Does nothing in this stub; RimWorld's Listing_Standard.End closes the GUI group that
        /// Begin opened.
        /// </summary>
        public void End() { }

        private Rect NextRect(float height)
        {
            var r = new Rect(area.x, area.y + curY, area.width, height);
            curY += height;
            return r;
        }

        public void Label(string label) => Widgets.Label(NextRect(Text.CalcHeight(label, area.width)), label);

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        public float Slider(float val, float min, float max)
        {
            Rect r = NextRect(22f);
            float result = UIRecorder.SliderValue(r, val, min, max);
            UIRecorder.Record("slider", r, result.ToString("F1"));
            return result;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect r = NextRect(24f);
            if (UIRecorder.ConsumeClick(r)) checkOn = !checkOn;
            UIRecorder.Record("checkbox", r, (checkOn ? "[x] " : "[ ] ") + label, checkOn);
        }

        public bool ButtonText(string label) => Widgets.ButtonText(NextRect(30f), label);
    }

    public static class InvisibilityMatPool
    {
        private static readonly Dictionary<Material, Material> cache = new Dictionary<Material, Material>();

        /// <summary>A cached see-through copy of baseMat (invisible, alpha × 0.4).</summary>
        public static Material GetInvisibleMat(Material baseMat)
        {
            if (baseMat == null) return null;
            if (!cache.TryGetValue(baseMat, out var mat))
            {
                mat = new Material(baseMat) { invisible = true };
                mat.color = new Color(baseMat.color.r, baseMat.color.g, baseMat.color.b, baseMat.color.a * 0.4f);
                cache[baseMat] = mat;
            }
            return mat;
        }
    }
}
