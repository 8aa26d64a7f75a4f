// Stand-in for Unity's IMGUI automatic layout (not the real engine): one pass, top-down in vertical groups and
// left to right in horizontal ones; windows and scroll views share one flat screen coordinate space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, null, options, 0f);

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, style, options, 0f);

        public static void EndHorizontal() => GUILayoutUtility.End();

        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.Begin(false, null, options, 0f);

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(false, style, options, 0f);

        public static void EndVertical() => GUILayoutUtility.End();

        // A vertical group whose content is moved up by scroll.y; nothing is clipped and the scroll is returned as is.
        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysHorizontal, bool alwaysVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Begin(false, null, options, scroll.y);
            return scroll;
        }

        public static void EndScrollView() => GUILayoutUtility.End();

        public static void Space(float size) => GUILayoutUtility.Advance(size);

        /// <summary>
        /// Unity's FlexibleSpace takes up the free space left in its group, so later elements are
        /// pushed to the far edge. In this stub the body is empty and reserves nothing, so later
        /// elements sit right after earlier ones.
        /// </summary>
        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            style = style ?? GUIStyle.none;
            Vector2 size = style.CalcSize(new GUIContent(text));
            GUI.Record("label", text, GUILayoutUtility.Next(style, size.x, size.y, options), null);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            style = style ?? GUIStyle.none;
            Vector2 size = style.CalcSize(new GUIContent(text));
            return GUI.DoButton(GUILayoutUtility.Next(style, size.x, size.y, options), text);
        }

        public static string TextField(string text)
        {
            Rect rect = GUILayoutUtility.Next(GUI.skin.textField, GUILayoutUtility.RemainingWidth(), 22f, null);
            return GUI.DoTextField(rect, text);
        }

        public static float HorizontalSlider(float value, float min, float max)
        {
            Rect rect = GUILayoutUtility.Next(GUI.skin.horizontalSlider, GUILayoutUtility.ExpandedWidth(), 12f, null);
            return GUI.DoSlider(rect, value, min, max);
        }

        // Lays out its content from the window's padded corner, calls func(id) and returns rect, moved by DragWindow.
        public static Rect Window(int id, Rect rect, Action<int> func, string title, GUIStyle style, params GUILayoutOption[] options)
        {
            int depth = GUILayoutUtility.BeginWindow(rect, style ?? GUIStyle.none, options);
            Rect result = GUI.DoWindow(id, rect, func);
            GUILayoutUtility.EndWindow(depth);
            return result;
        }
    }

    public static class GUILayoutUtility
    {
        private const float DefaultWidth = 80f;

        private class Group
        {
            public bool horizontal;
            public float left, top, avail, cx, cy, extentW, extentH, optW, optH;
            public RectOffset pad;
        }

        private static readonly List<Group> Stack = new List<Group>();
        private static Rect s_last;

        public static Rect GetLastRect() => s_last;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Next(GUIStyle.none, width, height, options);

        // Back to one screen-wide vertical group at the origin.
        internal static void Reset()
        {
            Stack.Clear();
            s_last = new Rect(0f, 0f, 0f, 0f);
            Stack.Add(new Group { avail = Screen.width, optW = -1f, optH = -1f, pad = new RectOffset() });
        }

        private static Group Top
        {
            get
            {
                if (Stack.Count == 0)
                {
                    Reset();
                }
                return Stack[Stack.Count - 1];
            }
        }

        internal static float RemainingWidth()
        {
            Group g = Top;
            return g.horizontal ? Mathf.Max(0f, g.avail - (g.cx - g.left)) : g.avail;
        }

        // The width of an element that expands: the whole width in a vertical group, a default one in a horizontal group.
        internal static float ExpandedWidth()
        {
            // Unity shares the free width of a horizontal group among all of its expanding
            // elements. Here each one gets the fixed DefaultWidth, however much or little space is
            // left.
            Group g = Top;
            return g.horizontal ? DefaultWidth : g.avail;
        }

        // The next element's rect: Width/Height options win, then ExpandWidth, then the style's fixed size, then width/height.
        internal static Rect Next(GUIStyle style, float width, float height, GUILayoutOption[] options)
        {
            float w = Option(options, GUILayoutOption.Kind.Width);
            if (w < 0f && Option(options, GUILayoutOption.Kind.ExpandWidth) > 0f)
            {
                w = ExpandedWidth();
            }
            if (w < 0f)
            {
                w = style.fixedWidth > 0f ? style.fixedWidth : width;
            }
            float h = Option(options, GUILayoutOption.Kind.Height);
            if (h < 0f)
            {
                h = style.fixedHeight > 0f ? style.fixedHeight : height;
            }
            return Place(w, h);
        }

        internal static void Advance(float size)
        {
            Group g = Top;
            if (g.horizontal)
            {
                g.cx += size;
                g.extentW = g.cx - g.left;
            }
            else
            {
                g.cy += size;
                g.extentH = g.cy - g.top;
            }
        }

        internal static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options, float scrollY)
        {
            Group p = Top;
            Group g = new Group
            {
                horizontal = horizontal,
                optW = Option(options, GUILayoutOption.Kind.Width),
                optH = Option(options, GUILayoutOption.Kind.Height),
                pad = style != null && style.padding != null ? style.padding : new RectOffset()
            };
            float outer = g.optW >= 0f ? g.optW : RemainingWidth();
            g.avail = Mathf.Max(0f, outer - g.pad.left - g.pad.right);
            g.left = g.cx = (p.horizontal ? p.cx : p.left) + g.pad.left;
            g.top = g.cy = (p.horizontal ? p.top : p.cy) + g.pad.top - scrollY;
            Stack.Add(g);
        }

        // Ends the innermost group and places it in its parent: by its options, else a vertical group in a
        // vertical one takes the parent's width, else the extent of its children.
        internal static void End()
        {
            // An End with no matching Begin is ignored here without any message, unlike Unity,
            // which reports a mismatched layout group as an error.
            if (Stack.Count < 2)
            {
                return;
            }
            Group g = Top;
            Stack.RemoveAt(Stack.Count - 1);
            Group p = Top;
            float padW = g.pad.left + g.pad.right;
            float padH = g.pad.top + g.pad.bottom;
            float w = g.optW >= 0f ? g.optW : (!g.horizontal && !p.horizontal ? g.avail : g.extentW) + padW;
            float h = g.optH >= 0f ? g.optH : g.extentH + padH;
            Place(w, h);
        }

        internal static int BeginWindow(Rect rect, GUIStyle style, GUILayoutOption[] options)
        {
            int depth = Stack.Count;
            RectOffset pad = style.padding ?? new RectOffset();
            float width = Option(options, GUILayoutOption.Kind.Width);
            Group g = new Group { optW = -1f, optH = -1f, pad = pad };
            g.avail = Mathf.Max(0f, (width >= 0f ? width : rect.width) - pad.left - pad.right);
            g.left = g.cx = rect.x + pad.left;
            g.top = g.cy = rect.y + pad.top;
            Stack.Add(g);
            return depth;
        }

        internal static void EndWindow(int depth)
        {
            while (Stack.Count > depth)
            {
                Stack.RemoveAt(Stack.Count - 1);
            }
        }

        private static Rect Place(float w, float h)
        {
            Group g = Top;
            Rect r;
            if (g.horizontal)
            {
                r = new Rect(g.cx, g.top, w, h);
                g.cx += w;
                g.extentW = g.cx - g.left;
                g.extentH = Mathf.Max(g.extentH, h);
            }
            else
            {
                r = new Rect(g.left, g.cy, w, h);
                g.cy += h;
                g.extentH = g.cy - g.top;
                g.extentW = Mathf.Max(g.extentW, w);
            }
            s_last = r;
            return r;
        }

        // The last value given for kind, or -1 when none is.
        private static float Option(GUILayoutOption[] options, GUILayoutOption.Kind kind)
        {
            float value = -1f;
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    if (o != null && o.kind == kind)
                    {
                        value = o.value;
                    }
                }
            }
            return value;
        }
    }
}
