/*
 * Builds one themed IMGUI skin and a set of named styles, and provides two layout helpers that
 * draw with them. Ensure must run inside GUI code before any style or helper is used, because it
 * clones and copies from GUI.skin. Until then every field here is null; after it, Skin and the
 * styles stay set for the life of the process. Every background is a Texture2D generated by
 * Rounded, and several styles share one texture by reference. Each style's border offsets are
 * chosen to cover the texture's rounded corners, so 9-slice stretching only scales the straight
 * middle strip.
 */
using UnityEngine;

namespace MorphMod
{
    /// <summary>
    /// IMGUI styling: a GUISkin whose window, label, field, slider and scrollbar states are tinted rounded
    /// 9-slice textures (charcoal greys + violet accent), so vanilla controls that have no bespoke style pick up
    /// the theme. Named styles below are the custom cards/chips/lists that need a hand-crafted look.
    /// </summary>
    internal static class Styles
    {
        /// <summary>
        /// Hex forms of the palette for use in text: AccentHex matches AccentHover rather than
        /// Accent, and the others match Boss, Elite, TextDim and TextFaint.
        /// </summary>
        internal const string AccentHex = "#E879F9";
        internal const string BossHex = "#FF4D5E";
        internal const string EliteHex = "#FFB547";
        internal const string DimHex = "#A6A6B0";
        internal const string FaintHex = "#7A7A84";

        // Palette: charcoal greys, light text, violet-magenta accent,
        // red reserved for bosses, amber for elites.
        internal static readonly Color Text = new Color32(242, 242, 245, 255);
        internal static readonly Color TextSoft = new Color32(201, 201, 209, 255);
        internal static readonly Color TextDim = new Color32(166, 166, 176, 255);
        internal static readonly Color TextFaint = new Color32(122, 122, 132, 255);
        /// <summary>
        /// Alpha 247 of 255 leaves the window background very slightly see-through.
        /// </summary>
        internal static readonly Color Background = new Color32(27, 27, 30, 247);
        internal static readonly Color WindowBorder = new Color32(48, 48, 54, 255);
        internal static readonly Color Card = new Color32(36, 36, 40, 255);
        internal static readonly Color CardHover = new Color32(44, 44, 49, 255);
        internal static readonly Color CardBorder = new Color32(52, 52, 58, 255);
        internal static readonly Color Accent = new Color32(217, 70, 239, 255);          // D946EF
        internal static readonly Color AccentHover = new Color32(232, 121, 249, 255);    // E879F9
        internal static readonly Color Boss = new Color32(255, 77, 94, 255);             // FF4D5E
        internal static readonly Color BossDim = new Color32(58, 28, 33, 255);
        internal static readonly Color Elite = new Color32(255, 181, 71, 255);           // FFB547 amber
        internal static readonly Color EliteDim = new Color32(58, 44, 24, 255);
        internal static readonly Color Selected = new Color32(45, 34, 51, 255);
        internal static readonly Color Track = new Color32(58, 58, 64, 255);
        internal static readonly Color PreviewBackground = new Color32(22, 22, 25, 255);
        internal static readonly Color ThumbBackground = new Color32(42, 42, 48, 255);

        // ---- Custom styles ----
        internal static GUIStyle Window, Title, TitleIcon, Hint, Section, CardBox, RowHover, RowSelected,
            RowTitleElite, EliteBar, EliteBadge, ThumbBox, ThumbEmpty, PreviewBox,
            DetailTitle, DetailText, DetailLabel, RowIndex, RowTitle, RowTitleBoss, RowSub, BossBar, BossBadge,
            GhostButton, AccentButton, DangerButton, IconButton, Chip, ChipOn,
            SwitchOff, SwitchOn, SwitchKnob, Label, Value, Placeholder,
            StarOn, StarOff, StatusTitle, StatusSub, TabIcon, TabIconOn, TabLabel, TabLabelOn, Hud;

        /// <summary>
        /// The cloned skin with the themed defaults; only Ensure assigns it.
        /// </summary>
        internal static GUISkin Skin { get; private set; }

        internal static void Ensure()
        {
            // Unity's object bool check is false for null or destroyed objects, so the skin is
            // built on the first call and later calls return at once.
            if (Skin) return;

            // Cloning leaves the active default skin untouched; later lines still copy base styles
            // from GUI.skin, not from this clone.
            Skin = UnityEngine.Object.Instantiate(GUI.skin);
            // HideAndDontSave keeps the skin out of scene saves and stops unused-asset unloading
            // from freeing it.
            Skin.hideFlags = HideFlags.HideAndDontSave;

            // Radius 10 gives a 24 px texture; an 11 px border on each side covers the corner plus
            // its anti-aliased edge and stretches only the middle 2 px.
            Window = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(12, 12, 10, 10),
                border = new RectOffset(11, 11, 11, 11),
                contentOffset = Vector2.zero
            };
            // Every state gets the same texture and colour, so the window looks the same when
            // hovered, focused or clicked.
            SetAll(Window, Rounded(Background, WindowBorder, 10), Text);
            Skin.window = Window;

            Skin.label = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = false };
            Skin.label.normal.textColor = Text;

            // Search / filter fields.
            Skin.textField = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 13,
                padding = new RectOffset(10, 10, 7, 7),
                margin = new RectOffset(0, 0, 4, 4),
                border = new RectOffset(7, 7, 7, 7),
                fixedHeight = 30
            };
            // Radius 6 makes a 16 px texture; the 7 px border leaves a 2 px middle to stretch.
            SetAll(Skin.textField, Rounded(Card, CardBorder, 6), Text);
            // Only the outline changes on focus: the same card fill with an accent-coloured edge.
            Skin.textField.focused.background = Rounded(Card, Accent, 6);
            Skin.textField.onFocused.background = Skin.textField.focused.background;
            Skin.settings.cursorColor = Accent;
            // Selection highlight is the accent colour at 35% opacity, so selected text stays
            // readable.
            Skin.settings.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.35f);

            // Sliders (track + an accent thumb).
            Skin.horizontalSlider = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 4,
                margin = new RectOffset(6, 6, 13, 11),
                border = new RectOffset(2, 2, 2, 2)
            };
            // A clear border colour turns the outline off; radius 2 makes an 8 px texture whose 2
            // px slices match the border, so the 4 px-high track has round ends.
            SetAll(Skin.horizontalSlider, Rounded(Track, Color.clear, 2), Text);
            Skin.horizontalSliderThumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedWidth = 14,
                fixedHeight = 14,
                border = new RectOffset(0, 0, 0, 0)
            };
            // Circle(Accent, 14) is a 14 px disc. The thumb is fixed at 14x14, the texture's own
            // size, so a zero border draws it 1:1.
            SetAll(Skin.horizontalSliderThumb, Circle(Accent, 14), Text);
            Skin.horizontalSliderThumb.hover.background = Circle(AccentHover, 14);
            // Dragging the thumb uses the hover colour.
            Skin.horizontalSliderThumb.active.background = Skin.horizontalSliderThumb.hover.background;

            // Scroll views draw no background of their own (cards are per-child); thin themed scrollbars.
            Skin.scrollView = new GUIStyle { padding = new RectOffset(0, 0, 0, 0) };
            Skin.verticalScrollbar = new GUIStyle(GUI.skin.verticalScrollbar)
            {
                fixedWidth = 6,
                border = new RectOffset(3, 3, 3, 3),
                margin = new RectOffset(4, 0, 0, 0)
            };
            SetAll(Skin.verticalScrollbar, Rounded(Card, Color.clear, 3), Text);
            Skin.verticalScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
            {
                fixedWidth = 6,
                border = new RectOffset(3, 3, 3, 3)
            };
            SetAll(Skin.verticalScrollbarThumb, Rounded(Track, Color.clear, 3), Text);
            Skin.verticalScrollbarThumb.hover.background = Rounded(TextFaint, Color.clear, 3);
            // Blank styles with no background, so the scrollbar's arrow buttons draw nothing.
            Skin.verticalScrollbarUpButton = new GUIStyle { fixedHeight = 0 };
            Skin.verticalScrollbarDownButton = new GUIStyle { fixedHeight = 0 };

            // Built from Skin.label, so it keeps the themed text colour and only changes size,
            // weight and alignment.
            Title = new GUIStyle(Skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            TitleIcon = new GUIStyle(Title) { fontSize = 16 };
            TitleIcon.normal.textColor = Accent;

            // Hints are the one dim label style that wraps.
            Hint = new GUIStyle(Skin.label)
            {
                fontSize = 11,
                wordWrap = true
            };
            Hint.normal.textColor = TextDim;

            // Top margin 10 and bottom margin 4 put more space above a section heading than below
            // it.
            Section = new GUIStyle(Skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                margin = new RectOffset(2, 2, 10, 4)
            };
            Section.normal.textColor = TextDim;

            // A bare style with no base, so it has only a background, no text settings; the
            // 12/10/8/8 padding keeps child controls clear of the 7 px rounded border.
            CardBox = new GUIStyle
            {
                border = new RectOffset(7, 7, 7, 7),
                padding = new RectOffset(12, 10, 8, 8),
                margin = new RectOffset(0, 0, 4, 4)
            };
            CardBox.normal.background = Rounded(Card, CardBorder, 6);

            // Rows have no idle background; these styles are drawn only for a hovered or selected
            // row.
            RowHover = new GUIStyle { border = new RectOffset(6, 6, 6, 6) };
            RowHover.normal.background = Rounded(CardHover, Color.clear, 5);
            RowSelected = new GUIStyle { border = new RectOffset(7, 7, 7, 7) };
            // The selected row's outline is the accent colour at 70% opacity.
            RowSelected.normal.background = Rounded(Selected, new Color(Accent.r, Accent.g, Accent.b, 0.7f), 6);

            ThumbBox = new GUIStyle { border = new RectOffset(7, 7, 7, 7) };
            ThumbBox.normal.background = Rounded(ThumbBackground, CardBorder, 6);
            // Text is coloured Track, only a little lighter than ThumbBackground, so the
            // empty-thumbnail glyph stays faint.
            ThumbEmpty = new GUIStyle(Skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            ThumbEmpty.normal.textColor = Track;

            // Radius 8 gives a 20 px texture, and the 9 px border leaves its 2 px centre to
            // stretch.
            PreviewBox = new GUIStyle { border = new RectOffset(9, 9, 9, 9) };
            PreviewBox.normal.background = Rounded(PreviewBackground, CardBorder, 8);

            DetailTitle = new GUIStyle(Skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            DetailText = new GUIStyle(Skin.label)
            {
                fontSize = 12,
                wordWrap = true
            };
            DetailText.normal.textColor = TextSoft;
            DetailLabel = new GUIStyle(Skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold
            };
            DetailLabel.normal.textColor = TextDim;

            // Right-aligned so index numbers of different widths line up on their last digit.
            RowIndex = new GUIStyle(Skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleRight
            };
            RowIndex.normal.textColor = TextDim;
            // Clip cuts long names off at the row edge instead of letting them spill over the next
            // column.
            RowTitle = new GUIStyle(Skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip
            };
            // Copies RowTitle, so it keeps the clipping and alignment, and then adds bold and the
            // boss colour.
            RowTitleBoss = new GUIStyle(RowTitle) { fontStyle = FontStyle.Bold };
            RowTitleBoss.normal.textColor = Boss;
            // Copied from RowTitleBoss after its bold was set, so elite titles are bold too; only
            // the colour is replaced.
            RowTitleElite = new GUIStyle(RowTitleBoss);
            RowTitleElite.normal.textColor = Elite;
            RowSub = new GUIStyle(Skin.label)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip
            };
            RowSub.normal.textColor = TextSoft;
            // A thin solid bar with radius 2 and no outline.
            BossBar = new GUIStyle { border = new RectOffset(2, 2, 2, 2) };
            BossBar.normal.background = Rounded(Boss, Color.clear, 2);
            // The badge fill is BossDim with a Boss outline; padding 5/5/1/1 keeps the small text
            // tight inside the pill.
            BossBadge = new GUIStyle(Skin.label)
            {
                fontSize = 9,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(5, 5, 5, 5),
                padding = new RectOffset(5, 5, 1, 1)
            };
            BossBadge.normal.background = Rounded(BossDim, Boss, 4);
            BossBadge.normal.textColor = Boss;
            EliteBar = new GUIStyle { border = new RectOffset(2, 2, 2, 2) };
            EliteBar.normal.background = Rounded(Elite, Color.clear, 2);
            // Copies BossBadge's size, padding and border, then swaps in the amber background and
            // text.
            EliteBadge = new GUIStyle(BossBadge);
            EliteBadge.normal.background = Rounded(EliteDim, Elite, 4);
            EliteBadge.normal.textColor = Elite;

            // Ghost, accent and danger buttons differ only in their fill, hover fill, outline and
            // text colours.
            GhostButton = MakeButton(Card, CardHover, CardBorder, Text);
            AccentButton = MakeButton(Accent, AccentHover, Color.clear, Color.white);
            AccentButton.fontStyle = FontStyle.Bold;
            // The danger colours are given inline as reds that appear nowhere else in the palette.
            DangerButton = MakeButton(new Color32(74, 30, 37, 255), new Color32(94, 36, 45, 255),
                new Color32(122, 46, 56, 255), new Color32(255, 154, 164, 255));

            // Starts from a label, so the icon sits on nothing at rest; a rounded plate only
            // appears on hover.
            IconButton = new GUIStyle(Skin.label)
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(6, 6, 6, 6)
            };
            IconButton.normal.textColor = TextDim;
            IconButton.hover.textColor = Text;
            IconButton.hover.background = Rounded(CardHover, Color.clear, 5);
            IconButton.active.textColor = Accent;

            // MakeButton supplies the state colours, and the overrides after it reshape the button
            // into a pill.
            Chip = MakeButton(Card, CardHover, CardBorder, TextSoft);
            Chip.fontSize = 11;
            Chip.padding = new RectOffset(10, 10, 4, 5);
            Chip.margin = new RectOffset(0, 5, 2, 2);
            Chip.border = new RectOffset(11, 11, 11, 11);
            Chip.fixedHeight = 24;
            // Radius 11 makes a 26 px texture. At fixedHeight 24 the 11 px top and bottom borders
            // leave 2 px to stretch, so the ends stay round.
            SetBackgrounds(Chip, Rounded(Card, CardBorder, 11), Rounded(CardHover, CardBorder, 11));

            // Copies Chip's shape, then replaces the backgrounds and text of every state.
            ChipOn = new GUIStyle(Chip) { fontStyle = FontStyle.Bold };
            SetBackgrounds(ChipOn, Rounded(new Color32(59, 31, 66, 255), Accent, 11), Rounded(new Color32(72, 37, 80, 255), AccentHover, 11));
            // SetText colours every state, including hover, AccentHover, which replaces the white
            // hover text that MakeButton gave Chip.
            SetText(ChipOn, AccentHover);

            // Switch (track + a knob that slides left/right).
            SwitchOff = new GUIStyle { border = new RectOffset(9, 9, 9, 9) };
            SwitchOff.normal.background = Rounded(Track, Color.clear, 9);
            SwitchOn = new GUIStyle { border = new RectOffset(9, 9, 9, 9) };
            SwitchOn.normal.background = Rounded(Accent, Color.clear, 9);
            // No border, because Switch draws the knob at 14x14, the same size as its texture.
            SwitchKnob = new GUIStyle();
            SwitchKnob.normal.background = Circle(Color.white, 14);

            Label = new GUIStyle(Skin.label) { alignment = TextAnchor.MiddleLeft };
            Value = new GUIStyle(Skin.label) { alignment = TextAnchor.MiddleRight, fontSize = 12 };
            Value.normal.textColor = TextSoft;
            // Same font size and padding as the themed text field, so text drawn with it inside a
            // field's rect lines up with typed text.
            Placeholder = new GUIStyle(Skin.label)
            {
                fontSize = 13,
                padding = new RectOffset(10, 10, 7, 7)
            };
            Placeholder.normal.textColor = TextFaint;

            StarOn = new GUIStyle(Skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            StarOn.normal.textColor = Color.white;
            StarOn.hover.textColor = AccentHover;
            // Copied after StarOn's hover colour is set, so both of StarOff's colours must be
            // overridden.
            StarOff = new GUIStyle(StarOn);
            StarOff.normal.textColor = new Color32(85, 85, 92, 255);
            StarOff.hover.textColor = TextSoft;

            // Status banner text.
            StatusTitle = new GUIStyle(Skin.label)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                richText = true,
                clipping = TextClipping.Clip
            };
            StatusSub = new GUIStyle(Skin.label)
            {
                fontSize = 11,
                richText = true,
                clipping = TextClipping.Clip
            };
            StatusSub.normal.textColor = TextSoft;

            // Tab strip: icon and label styles; the active tab turns accent-coloured.
            TabIcon = new GUIStyle(Skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleCenter
            };
            TabIcon.normal.textColor = TextSoft;
            TabIconOn = new GUIStyle(TabIcon);
            TabIconOn.normal.textColor = Accent;
            TabLabel = new GUIStyle(Skin.label)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleCenter
            };
            TabLabel.normal.textColor = TextSoft;
            TabLabelOn = new GUIStyle(TabLabel);
            TabLabelOn.normal.textColor = Accent;

            // Built from an empty style, not the skin's label, so it uses the default font;
            // richText allows inline colour tags.
            Hud = new GUIStyle
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 14,
                richText = true,
                wordWrap = false,
                padding = new RectOffset(14, 14, 10, 10),
                border = new RectOffset(9, 9, 9, 9)
            };
            Hud.normal.background = Rounded(Background, WindowBorder, 8);
            Hud.normal.textColor = Text;
        }

        /// <summary>A settings row with a slide switch. Returns the (possibly toggled) value.</summary>
        internal static bool Switch(bool value, string text)
        {
            // Reserves a full-width row 30 px tall; the minimum width of 10 only matters in very
            // narrow layouts.
            Rect r = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
            // The track is 34x18, 2 px in from the right edge and 6 px from the top, which centres
            // it in the 30 px row: (30-18)/2 = 6.
            Rect track = new Rect(r.xMax - 36f, r.y + 6f, 34f, 18f);
            // Drawing happens only on Repaint; the button below still sees every event, so clicks
            // work on any event pass.
            if (Event.current.type == EventType.Repaint)
            {
                if (r.Contains(Event.current.mousePosition)) RowHover.Draw(r, false, false, false, false);
                // The label's width leaves 52 px on the right for the 36 px track area plus a gap.
                Label.Draw(new Rect(r.x + 8f, r.y, r.width - 52f, r.height), text, false, false, false, false);
                (value ? SwitchOn : SwitchOff).Draw(track, false, false, false, false);
                // The knob sits 2 px inside the track: on is track.xMax-16 (14 px knob + 2 px
                // gap), off is track.x+2; the 2 px top offset centres it, since (18-14)/2 = 2.
                Rect knob = new Rect(value ? track.xMax - 16f : track.x + 2f, track.y + 2f, 14f, 14f);
                SwitchKnob.Draw(knob, false, false, false, false);
            }
            // An invisible button over the whole row makes the label as clickable as the switch;
            // on a click the value is flipped, otherwise it is returned unchanged.
            return GUI.Button(r, GUIContent.none, GUIStyle.none) ? !value : value;
        }

        /// <summary>Labelled slider row with its current value displayed on the right. Returns the new value.</summary>
        internal static float Slider(string text, string valueText, float value, float min, float max)
        {
            // The 8 px indent matches the label offset in Switch, so slider and switch rows line
            // up.
            GUILayout.BeginHorizontal();
            GUILayout.Space(8);
            GUILayout.Label(text, Label, GUILayout.Width(130), GUILayout.Height(30));
            // The slider takes the width left between the 130 px label and the 52 px value.
            value = GUILayout.HorizontalSlider(value, min, max);
            // valueText comes from the caller, not from value, so during a drag it shows the value
            // from before this frame's change.
            GUILayout.Label(valueText, Value, GUILayout.Width(52), GUILayout.Height(30));
            GUILayout.EndHorizontal();
            return value;
        }

        private static GUIStyle MakeButton(Color normal, Color hover, Color border, Color text)
        {
            // Based on the default button style, so it keeps button behaviour; radius 6 gives a 16
            // px texture under the 7 px border.
            GUIStyle style = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12,
                padding = new RectOffset(10, 10, 5, 6),
                margin = new RectOffset(3, 3, 3, 3),
                border = new RectOffset(7, 7, 7, 7),
                alignment = TextAnchor.MiddleCenter
            };
            SetBackgrounds(style, Rounded(normal, border, 6), Rounded(hover, border, 6));
            SetText(style, text);
            // Set after SetText, so hover text is always white no matter which text colour was
            // passed in.
            style.hover.textColor = Color.white;
            style.onHover.textColor = Color.white;
            return style;
        }

        /// <summary>
        /// Normal and focused share one texture, and hover and pressed share the other, so a
        /// pressed button looks like a hovered one.
        /// </summary>
        private static void SetBackgrounds(GUIStyle style, Texture2D normal, Texture2D hover)
        {
            style.normal.background = normal;
            style.onNormal.background = normal;
            style.focused.background = normal;
            style.onFocused.background = normal;
            style.hover.background = hover;
            style.onHover.background = hover;
            style.active.background = hover;
            style.onActive.background = hover;
        }

        private static void SetText(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.onNormal.textColor = color;
            style.focused.textColor = color;
            style.onFocused.textColor = color;
            style.hover.textColor = color;
            style.onHover.textColor = color;
            style.active.textColor = color;
            style.onActive.textColor = color;
        }

        private static void SetAll(GUIStyle style, Texture2D background, Color textColor)
        {
            // All eight normal and on-states, so a style looks the same whatever its state.
            GUIStyleState[] states = { style.normal, style.hover, style.active, style.focused,
                style.onNormal, style.onHover, style.onActive, style.onFocused };
            foreach (GUIStyleState state in states)
            {
                state.background = background;
                state.textColor = textColor;
            }
        }

        private static Texture2D Circle(Color color, int size)
        {
            // Half the size as the radius, with the size passed in, makes the corners meet, e.g.
            // 14 gives radius 7 on a 14 px texture.
            return Rounded(color, Color.clear, size / 2, size);
        }

        /// <summary>Anti-aliased rounded-rect texture, 9-sliceable past the corner radius. Pass size to make it 1:1.</summary>
        private static Texture2D Rounded(Color fill, Color border, int radius, int size = 0)
        {
            // Default size is the two corners plus a 4 px straight middle, e.g. radius 6 gives 16.
            if (size <= 0) size = radius * 2 + 4;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            float half = size / 2f;
            // A fully transparent border colour skips the outline, leaving a fill that simply
            // fades at the edge.
            bool hasBorder = border.a > 0f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Signed distance to a rounded box, sampled at pixel centres: qx and qy
                    // measure how far a pixel lies past the inner square, which is inset by radius
                    // from each edge.
                    float qx = Mathf.Abs(x + 0.5f - half) - (half - radius);
                    float qy = Mathf.Abs(y + 0.5f - half) - (half - radius);
                    // dist is negative inside the shape and positive outside. With size 16 and
                    // radius 6, pixel (0,0) gives qx = qy = 5.5 and dist ≈ 7.78-6 = 1.78, so the
                    // corner is transparent; pixel (0,8) gives qx 5.5, qy -1.5 and dist -0.5.
                    float dist = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude +
                                 Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
                    // This gives a 1 px anti-aliased edge: fully opaque at dist ≤ -0.5 and fully
                    // transparent at dist ≥ 0.5.
                    float alpha = Mathf.Clamp01(0.5f - dist);
                    // The blend reaches pure border colour at dist -0.5 and pure fill at -1.5, so
                    // the outline is about one pixel wide; pixel (0,8) above is pure border, and
                    // (1,8) at dist -1.5 is pure fill.
                    Color color = hasBorder
                        ? Color.Lerp(fill, border, Mathf.Clamp01(dist + 1.5f))
                        : fill;
                    // Coverage multiplies the chosen colour's own alpha, so a half-transparent
                    // border stays half transparent.
                    color.a *= alpha;
                    tex.SetPixel(x, y, color);
                }
            }
            // Apply sends all the SetPixel writes to the GPU in one upload.
            tex.Apply();
            return tex;
        }
    }
}
