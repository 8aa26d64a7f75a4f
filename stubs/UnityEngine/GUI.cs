// Stand-in for Unity's IMGUI (not the real engine): events, GUI drawing calls that record what the Repaint pass
// draws, buttons, text fields and sliders driven by the host's events, and skins and styles that measure text.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, Repaint, Layout, Used }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }

    public enum TextClipping { Clip }

    public enum FontStyle { Normal, Bold }

    public enum ScaleMode { ScaleToFit }

    public class Event
    {
        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }

        // Never null: a Layout event outside a pass.
        public static Event current { get; internal set; } = new Event();

        public void Use() => type = EventType.Used;
    }

    // One thing drawn in the last Repaint pass.
    public class GUIRecord
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public Texture Texture;

        public override string ToString() => Kind + " \"" + Text + "\" " + Rect;
    }

    public static class GUI
    {
        public static readonly List<GUIRecord> Recorded = new List<GUIRecord>();

        private static GUISkin s_defaultSkin;
        private static GUISkin s_skin;
        private static Matrix4x4 s_matrix = Matrix4x4.identity;
        private static bool s_repaint;
        private static string s_nextName;
        private static string s_focusKey;
        private static string s_focusName;
        private static int s_fieldCount;
        private static bool s_inWindow;
        private static Rect s_window;

        public static GUISkin skin
        {
            get
            {
                if (s_skin == null)
                {
                    s_skin = DefaultSkin;
                }
                return s_skin;
            }
            set { s_skin = value ? value : DefaultSkin; }
        }

        /// <summary>
        /// Only stored: drawing and mouse tests here ignore it, while Unity's GUI.matrix transforms
        /// both the drawn rects and the mouse position.
        /// </summary>
        public static Matrix4x4 matrix
        {
            get { return s_matrix; }
            set { s_matrix = value; }
        }

        private static GUISkin DefaultSkin
        {
            get
            {
                if (!s_defaultSkin)
                {
                    s_defaultSkin = GUISkin.CreateDefault();
                }
                return s_defaultSkin;
            }
        }

        // Host hook: starts one GUI pass for event e (a Repaint pass starts a fresh record).
        public static void BeginPass(Event e)
        {
            Event.current = e ?? new Event();
            s_repaint = Event.current.type == EventType.Repaint;
            if (s_repaint)
            {
                Recorded.Clear();
            }
            s_skin = DefaultSkin;
            s_matrix = Matrix4x4.identity;
            s_nextName = null;
            s_fieldCount = 0;
            s_inWindow = false;
            GUILayoutUtility.Reset();
        }

        // Host hook: ends the pass; Event.current goes back to a Layout event.
        public static void EndPass()
        {
            GUILayoutUtility.Reset();
            s_repaint = false;
            s_inWindow = false;
            Event.current = new Event();
        }

        /// <summary>
        /// The style argument is ignored in these calls, while in Unity it decides how the text or
        /// box is laid out and drawn.
        /// </summary>
        public static void Label(Rect rect, string text, GUIStyle style) => Record("label", text, rect, null);

        public static void Box(Rect rect, GUIContent content, GUIStyle style) => Record("box", content == null ? "" : content.text, rect, null);

        public static bool Button(Rect rect, GUIContent content, GUIStyle style) => DoButton(rect, content == null ? "" : content.text);

        public static bool Button(Rect rect, string text, GUIStyle style) => DoButton(rect, text);

        /// <summary>
        /// ScaleMode and alphaBlend are ignored and only the rect and texture are recorded, while
        /// Unity scales and blends the texture by them.
        /// </summary>
        public static void DrawTexture(Rect rect, Texture texture, ScaleMode mode, bool alphaBlend)
        {
            if (texture)
            {
                Record("texture", texture.name ?? "", rect, texture);
            }
        }

        public static void SetNextControlName(string name) => s_nextName = name;

        public static void FocusControl(string name)
        {
            s_focusKey = string.IsNullOrEmpty(name) ? null : name;
            s_focusName = s_focusKey;
        }

        public static string GetNameOfFocusedControl() => s_focusName ?? "";

        // rect is relative to the current window: a drag event whose position lies inside it moves the window.
        public static void DragWindow(Rect rect)
        {
            Event e = Event.current;
            if (!s_inWindow || e.type != EventType.MouseDrag)
            {
                return;
            }
            Rect area = new Rect(s_window.x + rect.x, s_window.y + rect.y, rect.width, rect.height);
            if (area.Contains(e.mousePosition))
            {
                s_window.x += e.delta.x;
                s_window.y += e.delta.y;
                e.Use();
            }
        }

        internal static Rect DoWindow(int id, Rect rect, System.Action<int> func)
        {
            bool wasInWindow = s_inWindow;
            Rect outer = s_window;
            s_inWindow = true;
            s_window = rect;
            func(id);
            Rect result = s_window;
            s_inWindow = wasInWindow;
            s_window = outer;
            return result;
        }

        internal static bool DoButton(Rect rect, string text)
        {
            s_nextName = null;
            Record("button", text, rect, null);
            Event e = Event.current;
            // A MouseUp inside the rect is enough to count as a click, with no check that the
            // press began on this button, as Unity requires.
            if (e.type == EventType.MouseUp && rect.Contains(e.mousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }

        internal static string DoTextField(Rect rect, string text)
        {
            string name = s_nextName;
            s_nextName = null;
            // Fields are told apart by their name or, when unnamed, by their order in the pass,
            // while Unity tracks keyboard focus by control ID.
            string key = string.IsNullOrEmpty(name) ? "#" + s_fieldCount : name;
            s_fieldCount++;
            text = text ?? "";
            Event e = Event.current;
            if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
            {
                s_focusKey = key;
                s_focusName = name ?? "";
                e.Use();
            }
            else if (e.type == EventType.KeyDown && s_focusKey == key)
            {
                // Only deleting the last character and appending a typed one are handled, while
                // Unity's text field also keeps a caret and selection and handles arrow and other
                // editing keys.
                if (e.keyCode == KeyCode.Backspace || e.character == '\b')
                {
                    if (text.Length > 0)
                    {
                        text = text.Substring(0, text.Length - 1);
                    }
                    e.Use();
                }
                else if (e.character != '\0')
                {
                    if (!char.IsControl(e.character))
                    {
                        text += e.character;
                    }
                    e.Use();
                }
            }
            Record("field", text, rect, null);
            return text;
        }

        internal static float DoSlider(Rect rect, float value, float min, float max)
        {
            s_nextName = null;
            Event e = Event.current;
            // The value only jumps to the clicked point on MouseDown, and dragging the thumb,
            // which Unity supports, has no effect here.
            if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition) && rect.width > 0f)
            {
                value = min + (max - min) * (e.mousePosition.x - rect.x) / rect.width;
                value = Mathf.Clamp(value, Mathf.Min(min, max), Mathf.Max(min, max));
                e.Use();
            }
            Record("slider", value.ToString(CultureInfo.InvariantCulture), rect, null);
            return value;
        }

        internal static void Record(string kind, string text, Rect rect, Texture texture)
        {
            if (s_repaint)
            {
                Recorded.Add(new GUIRecord { Kind = kind, Text = text ?? "", Rect = rect, Texture = texture });
            }
        }
    }

    public class GUIContent
    {
        private static readonly GUIContent s_none = new GUIContent("");

        internal readonly string text;

        public GUIContent(string text) => this.text = text ?? "";

        public static GUIContent none => s_none;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
        public GUIStyleState onHover { get; private set; } = new GUIStyleState();
        public GUIStyleState onActive { get; private set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; private set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            padding = CopyOffset(other.padding);
            margin = CopyOffset(other.margin);
            border = CopyOffset(other.border);
            alignment = other.alignment;
            clipping = other.clipping;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        // Longest line times 0.6 of the font size wide, (font size + 4) per line high, plus padding.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content == null ? "" : content.text;
            if (richText)
            {
                text = Tags.Replace(text, "");
            }
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Mathf.Max(longest, line.Length);
            }
            // Widths come from character counts rather than from the font's glyphs as Unity
            // measures them, so a 10-character line at the default size 13 is 78 wide plus
            // padding.
            float size = fontSize > 0 ? fontSize : 13f;
            RectOffset pad = padding ?? new RectOffset();
            return new Vector2(longest * size * 0.6f + pad.left + pad.right, lines.Length * (size + 4f) + pad.top + pad.bottom);
        }

        /// <summary>
        /// Draws nothing, while Unity draws the style's background for the given state.
        /// </summary>
        public void Draw(Rect rect, bool isHover, bool isActive, bool isOn, bool hasFocus)
        {
        }

        public void Draw(Rect rect, string text, bool isHover, bool isActive, bool isOn, bool hasFocus)
        {
            if (!string.IsNullOrEmpty(text))
            {
                GUI.Record("draw", text, rect, null);
            }
        }

        private static RectOffset CopyOffset(RectOffset o) => o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    public class GUISettings
    {
        public Color cursorColor { get; set; }
        public Color selectionColor { get; set; }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbarUpButton { get; set; }
        public GUIStyle verticalScrollbarDownButton { get; set; }
        public GUISettings settings { get; private set; } = new GUISettings();

        internal static GUISkin CreateDefault()
        {
            GUISkin s = new GUISkin { name = "default skin" };
            s.label = Make(13, 2, 2, 2, 2, 0f, 0f);
            s.button = Make(13, 8, 8, 4, 4, 0f, 0f);
            s.button.alignment = TextAnchor.MiddleCenter;
            s.textField = Make(13, 4, 4, 4, 4, 0f, 0f);
            s.window = Make(13, 8, 8, 20, 8, 0f, 0f);
            s.horizontalSlider = Make(0, 0, 0, 0, 0, 0f, 12f);
            s.horizontalSliderThumb = Make(0, 0, 0, 0, 0, 10f, 12f);
            s.scrollView = new GUIStyle();
            s.verticalScrollbar = Make(0, 0, 0, 0, 0, 12f, 0f);
            s.verticalScrollbarThumb = Make(0, 0, 0, 0, 0, 12f, 0f);
            s.verticalScrollbarUpButton = new GUIStyle();
            s.verticalScrollbarDownButton = new GUIStyle();
            return s;
        }

        // An Instantiate copy owns its styles and settings.
        protected internal override Object CloneObject()
        {
            GUISkin copy = (GUISkin)base.CloneObject();
            copy.label = Copy(label);
            copy.button = Copy(button);
            copy.textField = Copy(textField);
            copy.window = Copy(window);
            copy.horizontalSlider = Copy(horizontalSlider);
            copy.horizontalSliderThumb = Copy(horizontalSliderThumb);
            copy.scrollView = Copy(scrollView);
            copy.verticalScrollbar = Copy(verticalScrollbar);
            copy.verticalScrollbarThumb = Copy(verticalScrollbarThumb);
            copy.verticalScrollbarUpButton = Copy(verticalScrollbarUpButton);
            copy.verticalScrollbarDownButton = Copy(verticalScrollbarDownButton);
            copy.settings = new GUISettings { cursorColor = settings.cursorColor, selectionColor = settings.selectionColor };
            return copy;
        }

        private static GUIStyle Copy(GUIStyle style) => style == null ? null : new GUIStyle(style);

        private static GUIStyle Make(int fontSize, int left, int right, int top, int bottom, float fixedWidth, float fixedHeight)
        {
            GUIStyle style = new GUIStyle
            {
                fontSize = fontSize,
                padding = new RectOffset(left, right, top, bottom),
                fixedWidth = fixedWidth,
                fixedHeight = fixedHeight
            };
            style.normal.textColor = Color.white;
            return style;
        }
    }
}
