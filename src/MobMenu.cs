/*
 * Draws an admin-only IMGUI window for browsing creatures, spawning them, spawning one to possess,
 * despawning creatures and changing possession and boss settings. Draw must run inside an IMGUI
 * pass, because it and every helper read Event.current and GUILayout. All menu state lives in
 * static fields, so the tab, the selection, the star count and the scroll positions persist
 * between frames and between openings. The network ids of creatures made by SpawnMany are kept in
 * Spawned, so DespawnMine can remove them later, including those whose area is no longer loaded.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MorphMod;

internal static class MobMenu
{
	/// <summary>
	/// Chooses which panel fills the left column. The detail panel on the right is drawn whatever
	/// the tab.
	/// </summary>
	private enum Tab
	{
		Creatures,
		Despawn,
		Settings
	}

	/// <summary>
	/// The order must match FilterNames, because DrawCreatures casts each array index straight to a
	/// Filter.
	/// </summary>
	private enum Filter
	{
		All,
		Bosses,
		Flying,
		Water,
		Critters
	}

	/// <summary>
	/// Unity IMGUI tells windows apart by this id, so it must differ from any other window drawn in
	/// the same frame.
	/// </summary>
	private const int WindowId = 6948321;

	/// <summary>
	/// The two columns and the 12-unit gap between them take 476 + 12 + 304 = 792 of this 820
	/// width.
	/// </summary>
	private const float Width = 820f;

	private const float Height = 700f;

	private const float ListWidth = 476f;

	private const float DetailWidth = 304f;

	/// <summary>
	/// Used both as the height of each list row and as the margin of the row culling in
	/// DrawCreatures.
	/// </summary>
	private const float RowHeight = 54f;

	/// <summary>
	/// These preview sizes are in pixels. The live render is requested at double this size.
	/// </summary>
	private const int PreviewWidth = 280;

	private const int PreviewHeight = 250;

	private static readonly string[] FilterNames = { "All", "Bosses", "Flying", "Water", "Critters" };

	/// <summary>
	/// Only the position survives between frames. Draw resets the width and height before every
	/// window call.
	/// </summary>
	private static Rect _window = new Rect(60f, 60f, Width, Height);

	private static Vector2 _scroll;

	private static Vector2 _detailScroll;

	private static string _search = "";

	private static Tab _tab;

	private static Filter _filter;

	/// <summary>
	/// Stays null until DrawCreatures first finds a visible entry. After that it is replaced only
	/// through Select.
	/// </summary>
	private static MobEntry? _selected;

	/// <summary>
	/// A value of 0 means no stars. Select keeps it no higher than the selected creature's
	/// MaxStars.
	/// </summary>
	private static int _stars;

	/// <summary>
	/// The detail panel's minus and plus buttons keep this between 1 and 20.
	/// </summary>
	private static int _count = 1;

	private static float _radius = 30f;

	private static bool _includeTamed;

	private static bool _includeBosses;

	/// <summary>
	/// Only SpawnMany adds ids here. A creature made by SpawnAndPossess is never listed, and
	/// DespawnMine empties the list.
	/// </summary>
	private static readonly List<ZDOID> Spawned = new List<ZDOID>();

	/// <summary>
	/// This list is rebuilt on every DrawCreatures call from the search text and the active filter.
	/// </summary>
	private static readonly List<MobEntry> Visible = new List<MobEntry>();

	/// <summary>
	/// Both styles are built once, in Draw after Styles.Ensure, because they copy the shared
	/// styles.
	/// </summary>
	private static GUIStyle? _centerHint;

	private static GUIStyle? _countLabel;

	internal static bool IsOpen { get; private set; }

	/// <summary>
	/// A critter is always level 1. Any other creature, or no selection at all, gives stars + 1, so
	/// 2 stars gives level 3.
	/// </summary>
	private static int Level => _selected == null || !_selected.Has(MobTraits.Critter) ? _stars + 1 : 1;

	internal static void Toggle() {
		IsOpen = !IsOpen;
		if (!IsOpen) {
			// Focus is cleared on closing so the search field does not keep keyboard focus.
			GUI.FocusControl(null);
		}
	}

	internal static void Draw() {
		if (!IsOpen) {
			return;
		}
		// The menu closes itself whenever no local player exists or the player is not an admin.
		if (!Player.m_localPlayer || !MorphModPlugin.IsAdmin()) {
			IsOpen = false;
			return;
		}
		Event e = Event.current;
		// Escape is consumed so nothing else reacts to the same key press, and the window is
		// skipped for this event.
		if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) {
			IsOpen = false;
			e.Use();
		} else {
			Styles.Ensure();
			if (_centerHint == null) {
				_centerHint = new GUIStyle(Styles.Hint)
				{
					alignment = TextAnchor.MiddleCenter
				};
				_countLabel = new GUIStyle(Styles.Label)
				{
					alignment = TextAnchor.MiddleCenter,
					fontStyle = FontStyle.Bold
				};
			}
			GUISkin oldSkin = GUI.skin;
			GUI.skin = Styles.Skin;
			// UI is scaled up only above 1080 pixels of screen height. At 2160 the scale is 2,
			// while all sizes stay in 820×700 logical units.
			float scale = Mathf.Max(1f, Screen.height / 1080f);
			Matrix4x4 oldMatrix = GUI.matrix;
			GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
			// The size is forced back to the constants each frame, in case the returned rect has
			// been resized. Only the dragged position is kept.
			_window.width = Width;
			_window.height = Height;
			_window = GUILayout.Window(WindowId, _window, DrawWindow, "", Styles.Window, GUILayout.Width(Width), GUILayout.Height(Height));
			// The old matrix and skin are restored so GUI drawn after this window is unaffected.
			GUI.matrix = oldMatrix;
			GUI.skin = oldSkin;
		}
	}

	/// <summary>
	/// Lays out a header, then a row holding the tab content on the left and the detail card on the
	/// right. Below that comes a row with the tab bar and the status card, sized to the same two
	/// column widths.
	/// </summary>
	private static void DrawWindow(int id) {
		Player player = Player.m_localPlayer;
		DrawHeader();
		GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
		GUILayout.BeginVertical(GUILayout.Width(ListWidth), GUILayout.ExpandHeight(true));
		switch (_tab) {
			case Tab.Creatures:
				DrawCreatures();
				break;
			case Tab.Despawn:
				DrawDespawn(player);
				break;
			case Tab.Settings:
				DrawSettings();
				break;
		}
		GUILayout.EndVertical();
		GUILayout.Space(12f);
		GUILayout.BeginVertical(GUILayout.Width(DetailWidth), GUILayout.ExpandHeight(true));
		DrawDetail(player);
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		GUILayout.BeginVertical(GUILayout.Width(ListWidth));
		DrawTabBar();
		GUILayout.EndVertical();
		GUILayout.Space(12f);
		GUILayout.BeginVertical(GUILayout.Width(DetailWidth));
		DrawStatusCard();
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		// Only a 40-unit strip along the top drags the window. It is narrower than the window, so
		// the right-hand end, where the close button sits, is left out.
		GUI.DragWindow(new Rect(0f, 0f, 776f, 40f));
	}

	private static void DrawHeader() {
		GUILayout.BeginHorizontal(GUILayout.Height(30f));
		GUILayout.Label("◈", Styles.TitleIcon, GUILayout.Width(22f), GUILayout.Height(28f));
		GUILayout.Label(MorphModPlugin.Name, Styles.Title, GUILayout.Width(98f), GUILayout.Height(28f));
		GUILayout.Label("v" + MorphModPlugin.Version, Styles.Value, GUILayout.Width(44f), GUILayout.Height(28f));
		GUILayout.FlexibleSpace();
		if (GUILayout.Button("✕", Styles.IconButton, GUILayout.Width(28f), GUILayout.Height(28f))) {
			IsOpen = false;
		}
		GUILayout.EndHorizontal();
		GUILayout.Space(6f);
	}

	private static void DrawCreatures() {
		GUI.SetNextControlName("MorphMod_Search");
		_search = GUILayout.TextField(_search ?? "");
		// The placeholder is painted over the text field's own rect, and only while the field is
		// empty and unfocused.
		if (string.IsNullOrEmpty(_search) && GUI.GetNameOfFocusedControl() != "MorphMod_Search") {
			GUI.Label(GUILayoutUtility.GetLastRect(), "Search by name, prefab or trait…", Styles.Placeholder);
		}
		List<MobEntry> mobs = MobUtils.GetMobList();
		GUILayout.BeginHorizontal();
		for (int i = 0; i < FilterNames.Length; i++) {
			Filter filter = (Filter)i;
			if (filter != Filter.Bosses || MorphModPlugin.AllowBosses.Value) {
				// Each chip's count is taken over the whole creature list, ignoring the search
				// text. Choosing a chip also scrolls the list back to the top.
				if (GUILayout.Button(FilterNames[i] + "  " + CountFor(mobs, filter), _filter == filter ? Styles.ChipOn : Styles.Chip)) {
					_filter = filter;
					_scroll = Vector2.zero;
				}
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Space(6f);
		string search = (_search ?? "").Trim().ToLowerInvariant();
		Visible.Clear();
		foreach (MobEntry mob in mobs) {
			// An empty search matches everything. Otherwise the trimmed, lower-cased text must
			// appear as a substring of the entry's SearchKey.
			if ((search.Length <= 0 || mob.SearchKey.Contains(search)) && Matches(mob, _filter)) {
				Visible.Add(mob);
			}
		}
		if (_selected == null && Visible.Count > 0) {
			Select(Visible[0]);
		}
		_scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
		// Rows outside the visible scroll range are given layout space but never drawn. With a
		// scroll of 540, only rows whose rect ends at or after 486 and starts at or before 1240
		// are drawn.
		float viewTop = _scroll.y - RowHeight;
		float viewBottom = _scroll.y + Height;
		for (int i = 0; i < Visible.Count; i++) {
			Rect rect = GUILayoutUtility.GetRect(10f, RowHeight, GUILayout.ExpandWidth(true));
			// Rects from GetRect are not yet valid during the Layout event, so rows are drawn only
			// on later events.
			if (Event.current.type != EventType.Layout && rect.yMax >= viewTop && rect.y <= viewBottom) {
				DrawMobRow(rect, i + 1, Visible[i]);
			}
		}
		if (Visible.Count == 0) {
			GUILayout.Space(40f);
			GUILayout.Label("Nothing found", _centerHint ?? GUIStyle.none);
		}
		GUILayout.EndScrollView();
		GUILayout.Label(Visible.Count + " of " + mobs.Count + " creatures", Styles.Hint);
	}

	/// <summary>
	/// Draws one list row. Become sits 6 units from the right edge, Spawn sits 4 units left of it,
	/// and an invisible select button covers the rest of the row, so the three click areas never
	/// overlap.
	/// </summary>
	private static void DrawMobRow(Rect row, int index, MobEntry mob) {
		Event e = Event.current;
		bool selected = mob == _selected;
		bool hover = row.Contains(e.mousePosition);
		Rect becomeRect = new Rect(row.xMax - 72f, row.y + 13f, 66f, 28f);
		Rect spawnRect = new Rect(becomeRect.x - 60f, row.y + 13f, 56f, 28f);
		// Highlights and the boss or elite side bar are painted only on Repaint, so other events
		// are not consumed.
		if (e.type == EventType.Repaint) {
			if (selected) {
				Styles.RowSelected.Draw(row, false, false, false, false);
			} else if (hover) {
				Styles.RowHover.Draw(row, false, false, false, false);
			}
			if (mob.IsBoss) {
				Styles.BossBar.Draw(new Rect(row.x + 2f, row.y + 12f, 3f, row.height - 24f), false, false, false, false);
			} else if (mob.Has(MobTraits.Elite)) {
				Styles.EliteBar.Draw(new Rect(row.x + 2f, row.y + 12f, 3f, row.height - 24f), false, false, false, false);
			}
		}
		if (GUI.Button(new Rect(row.x, row.y, spawnRect.x - row.x - 4f, row.height), GUIContent.none, GUIStyle.none)) {
			Select(mob);
		}
		GUI.Label(new Rect(row.x + 6f, row.y, 24f, row.height), index.ToString(), Styles.RowIndex);
		Rect thumb = new Rect(row.x + 36f, row.y + 6f, 42f, 42f);
		if (e.type == EventType.Repaint) {
			Styles.ThumbBox.Draw(thumb, false, false, false, false);
		}
		// The thumbnail uses the current star count capped at this creature's MaxStars. With 2
		// stars chosen, a creature whose maximum is 1 shows at level 2.
		Texture thumbnail = MobPreview.GetThumbnail(mob.Prefab, mob.Has(MobTraits.Critter) ? 1 : (Mathf.Min(_stars, mob.MaxStars) + 1));
		if (thumbnail) {
			GUI.DrawTexture(new Rect(thumb.x + 3f, thumb.y + 3f, thumb.width - 6f, thumb.height - 6f), thumbnail, ScaleMode.ScaleToFit, alphaBlend: false);
		} else {
			GUI.Label(thumb, "◆", Styles.ThumbEmpty);
		}
		float textX = thumb.xMax + 10f;
		float textWidth = spawnRect.x - textX - 8f;
		DrawName(new Rect(textX, row.y + 8f, textWidth, 20f), mob, Styles.RowTitle);
		GUI.Label(new Rect(textX, row.y + 28f, textWidth, 18f), mob.Subtitle, Styles.RowSub);
		if (GUI.Button(spawnRect, "Spawn", Styles.GhostButton)) {
			Select(mob);
			SpawnMany(mob, Player.m_localPlayer);
		}
		if (GUI.Button(becomeRect, "Become", Styles.AccentButton)) {
			Select(mob);
			SpawnAndPossess(mob, Player.m_localPlayer);
		}
	}

	/// <summary>
	/// Draws a name with an optional BOSS or ELITE badge. The name width is capped at rect.width -
	/// 50, leaving room for the 6-unit gap and the 42-unit badge.
	/// </summary>
	private static void DrawName(Rect rect, MobEntry mob, GUIStyle normal) {
		GUIStyle style = mob.IsBoss ? Styles.RowTitleBoss : mob.Has(MobTraits.Elite) ? Styles.RowTitleElite : normal;
		string badge = mob.IsBoss ? "BOSS" : mob.Has(MobTraits.Elite) ? "ELITE" : null;
		if (badge == null) {
			GUI.Label(rect, mob.Name, style);
			return;
		}
		float nameWidth = Mathf.Min(style.CalcSize(new GUIContent(mob.Name)).x, rect.width - 50f);
		GUI.Label(new Rect(rect.x, rect.y, nameWidth, rect.height), mob.Name, style);
		GUI.Label(new Rect(rect.x + nameWidth + 6f, rect.y + (rect.height - 15f) * 0.5f, 42f, 15f), badge, mob.IsBoss ? Styles.BossBadge : Styles.EliteBadge);
	}

	/// <summary>
	/// Resets the detail scroll only when the selection really changes. The star count is clamped:
	/// 2 stars and a new creature with MaxStars 1 gives 1.
	/// </summary>
	private static void Select(MobEntry mob) {
		if (_selected != mob) {
			_selected = mob;
			_detailScroll = Vector2.zero;
			if (mob != null) {
				_stars = Mathf.Min(_stars, mob.MaxStars);
			}
		}
	}

	/// <summary>
	/// The All filter, and any other value, accepts every creature.
	/// </summary>
	private static bool Matches(MobEntry mob, Filter filter) {
		return filter switch
		{
			Filter.Bosses => mob.IsBoss, 
			Filter.Flying => mob.Has(MobTraits.Flies), 
			Filter.Water => mob.Has(MobTraits.Water), 
			Filter.Critters => mob.Has(MobTraits.Critter), 
			_ => true, 
		};
	}

	private static int CountFor(List<MobEntry> mobs, Filter filter) {
		int count = 0;
		foreach (MobEntry mob in mobs) {
			if (Matches(mob, filter)) {
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Every early return must close the vertical group opened on the first line, or the IMGUI
	/// layout groups stop matching.
	/// </summary>
	private static void DrawDetail(Player player) {
		GUILayout.BeginVertical(Styles.CardBox, GUILayout.ExpandHeight(true));
		MobEntry mob = _selected;
		// The Unity bool test also rejects a prefab that has been destroyed, not only a null one.
		if (mob == null || !mob.Prefab) {
			GUILayout.FlexibleSpace();
			GUILayout.Label("Pick a creature on the left", _centerHint ?? GUIStyle.none);
			GUILayout.FlexibleSpace();
			GUILayout.EndVertical();
			return;
		}
		Rect view = GUILayoutUtility.GetRect(PreviewWidth, PreviewHeight, GUILayout.ExpandWidth(true));
		Event ev = Event.current;
		if (ev.type == EventType.Repaint) {
			Styles.PreviewBox.Draw(view, false, false, false, false);
		}
		// The preview texture is asked for at twice the preview box size.
		Texture live = MobPreview.GetLive(mob.Prefab, Level, PreviewWidth * 2, PreviewHeight * 2);
		if (live) {
			GUI.DrawTexture(new Rect(view.x + 4f, view.y + 4f, view.width - 8f, view.height - 8f), live, ScaleMode.ScaleToFit, alphaBlend: false);
		} else {
			GUI.Label(view, "Loading model…", _centerHint ?? GUIStyle.none);
		}
		GUI.Label(new Rect(view.x + 10f, view.yMax - 22f, view.width - 20f, 18f), "drag to rotate", Styles.Hint);
		// A drag inside the preview turns the model by the horizontal mouse movement. The event is
		// then used, so no other control handles the same drag.
		if (ev.type == EventType.MouseDrag && view.Contains(ev.mousePosition)) {
			MobPreview.Drag(ev.delta.x);
			ev.Use();
		}
		GUILayout.Space(8f);
		_detailScroll = GUILayout.BeginScrollView(_detailScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
		// A fresh copy is made so setting the colour does not change the shared DetailTitle style.
		GUIStyle title = new GUIStyle(Styles.DetailTitle);
		title.normal.textColor = mob.IsBoss ? Styles.Boss : mob.Has(MobTraits.Elite) ? Styles.Elite : Styles.Text;
		GUILayout.BeginHorizontal();
		GUILayout.Label(mob.Name, title);
		if (mob.IsBoss || mob.Has(MobTraits.Elite)) {
			GUILayout.Label(mob.IsBoss ? "BOSS" : "ELITE", mob.IsBoss ? Styles.BossBadge : Styles.EliteBadge, GUILayout.Width(44f), GUILayout.Height(16f));
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Label(mob.Subtitle, Styles.DetailText);
		if (!mob.Has(MobTraits.Critter)) {
			GUILayout.Space(6f);
			GUILayout.BeginHorizontal();
			GUILayout.Label("STARS", Styles.DetailLabel, GUILayout.Width(50f), GUILayout.Height(26f));
			for (int star = 1; star <= mob.MaxStars; star++) {
				bool on = _stars >= star;
				if (GUILayout.Button(on ? "★" : "☆", on ? Styles.StarOn : Styles.StarOff, GUILayout.Width(24f), GUILayout.Height(26f))) {
					// Clicking the highest lit star switches it off, any other star sets the count
					// to it. With 3 stars, clicking star 3 gives 2 and clicking star 1 gives 1.
					_stars = _stars != star ? star : star - 1;
				}
			}
			GUILayout.FlexibleSpace();
			GUILayout.Label("Level " + Level, Styles.Value, GUILayout.Height(26f));
			GUILayout.EndHorizontal();
			if (mob.BaseHealth > 0f) {
				// Health is base health times level, so base 200 at level 3 shows 600. Damage is 1
				// + (level - 1) × 0.5, so level 3 shows ×2.0.
				StatLine("Health", Mathf.RoundToInt(mob.BaseHealth * Level).ToString("N0"));
				StatLine("Damage", "×" + (1f + (Level - 1) * 0.5f).ToString("0.0#"));
			}
			if (!string.IsNullOrEmpty(mob.AttackNames)) {
				GUILayout.Space(6f);
				GUILayout.Label("ATTACKS", Styles.DetailLabel);
				GUILayout.Label(mob.AttackNames, Styles.DetailText);
			}
		}
		GUILayout.EndScrollView();
		GUILayout.Space(6f);
		GUILayout.BeginHorizontal();
		GUILayout.Label("AMOUNT", Styles.DetailLabel, GUILayout.Width(60f), GUILayout.Height(28f));
		if (GUILayout.Button("−", Styles.GhostButton, GUILayout.Width(30f), GUILayout.Height(28f))) {
			_count = Mathf.Max(1, _count - 1);
		}
		GUILayout.Label(_count.ToString(), _countLabel ?? GUIStyle.none, GUILayout.Width(30f), GUILayout.Height(28f));
		if (GUILayout.Button("+", Styles.GhostButton, GUILayout.Width(30f), GUILayout.Height(28f))) {
			_count = Mathf.Min(20, _count + 1);
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		if (GUILayout.Button(_count > 1 ? "Spawn ×" + _count : "Spawn", Styles.GhostButton, GUILayout.Height(36f))) {
			SpawnMany(mob, player);
		}
		if (GUILayout.Button("Become", Styles.AccentButton, GUILayout.Height(36f))) {
			SpawnAndPossess(mob, player);
		}
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
	}

	private static void StatLine(string label, string value) {
		GUILayout.BeginHorizontal();
		GUILayout.Label(label, Styles.DetailText, GUILayout.Width(80f));
		GUILayout.FlexibleSpace();
		GUILayout.Label(value, Styles.Label);
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// The look-target button ignores a creature that is currently possessed and reports that
	/// nothing is in sight.
	/// </summary>
	private static void DrawDespawn(Player player) {
		GUILayout.Label("IN SIGHT", Styles.Section);
		if (GUILayout.Button("Despawn the creature I'm looking at", Styles.DangerButton, GUILayout.Height(34f))) {
			GameObject target = MobUtils.FindLookTarget(MorphModPlugin.PossessTargetRange.Value);
			if (target && !Possession.IsPossessed(target)) {
				MorphModPlugin.Message("Despawned: " + MobUtils.DisplayName(target));
				MobUtils.Despawn(target);
			} else {
				MorphModPlugin.Message("No creature in sight");
			}
		}
		GUILayout.Label("AROUND ME", Styles.Section);
		GUILayout.BeginVertical(Styles.CardBox);
		_radius = Styles.Slider("Radius", Mathf.RoundToInt(_radius) + " m", _radius, 5f, 150f);
		_includeTamed = Styles.Switch(_includeTamed, "Include tamed creatures");
		_includeBosses = Styles.Switch(_includeBosses, "Include bosses");
		GUILayout.EndVertical();
		// The radius query runs on every GUI event, so the count on the button is current, and the
		// same list is what gets despawned.
		List<GameObject> creatures = MobUtils.GetMobsInRadius(player.transform.position, _radius, _includeTamed, _includeBosses);
		if (GUILayout.Button("Despawn all in radius  (" + creatures.Count + ")", Styles.DangerButton, GUILayout.Height(34f))) {
			foreach (GameObject creature in creatures) {
				MobUtils.Despawn(creature);
			}
			MorphModPlugin.Message("Despawned creatures: " + creatures.Count);
		}
		GUILayout.Label("MINE", Styles.Section);
		if (GUILayout.Button("Despawn everything I spawned  (" + Spawned.Count + ")", Styles.DangerButton, GUILayout.Height(34f))) {
			DespawnMine();
		}
		GUILayout.FlexibleSpace();
	}

	private static void DrawSettings() {
		GUILayout.Label("POSSESSION", Styles.Section);
		GUILayout.BeginVertical(Styles.CardBox);
		// The switches write straight into the plugin's config entries on every frame, with no
		// separate save step.
		MorphModPlugin.PossessFightMonsters.Value = Styles.Switch(MorphModPlugin.PossessFightMonsters.Value, "Fight monsters instead of players");
		MorphModPlugin.StayInvisibleAfterPossession.Value = Styles.Switch(MorphModPlugin.StayInvisibleAfterPossession.Value, "Stay invisible after possession");
		bool hideFromMap = MorphModPlugin.HideFromMap.Value;
		MorphModPlugin.HideFromMap.Value = Styles.Switch(hideFromMap, "Hide from the map while invisible");
		// The map flag others see is set only by the hiding refresh, so a change is applied at once.
		if (MorphModPlugin.HideFromMap.Value != hideFromMap) {
			MorphModPlugin.RefreshNetworkHiding();
		}
		GUILayout.EndVertical();
		GUILayout.Label("BOSSES", Styles.Section);
		GUILayout.BeginVertical(Styles.CardBox);
		MorphModPlugin.AllowBosses.Value = Styles.Switch(MorphModPlugin.AllowBosses.Value, "Allow bosses");
		MorphModPlugin.RespectAttackConditions.Value = Styles.Switch(MorphModPlugin.RespectAttackConditions.Value, "Vanilla attack rules (phases, flight, water)");
		float cooldown = MorphModPlugin.AttackCooldownScale.Value;
		cooldown = Styles.Slider("Attack cooldowns", (cooldown <= 0f) ? "off" : ("×" + cooldown.ToString("0.0")), cooldown, 0f, 2f);
		// The slider value is stored to one decimal, so 1.27 is saved as 1.3. A value of 0 is
		// labelled off.
		MorphModPlugin.AttackCooldownScale.Value = Mathf.Round(cooldown * 10f) / 10f;
		float angle = MorphModPlugin.AimAssistAngle.Value;
		angle = Styles.Slider("Aim assist", (angle <= 0f) ? "off" : (Mathf.RoundToInt(angle) + "°"), angle, 0f, 30f);
		// The aim assist angle is stored in whole degrees from 0 to 30, and 0 is labelled off.
		MorphModPlugin.AimAssistAngle.Value = Mathf.Round(angle);
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.Label(MorphModPlugin.MenuKey.Value + " or Esc closes the menu  ·  " + MorphModPlugin.PossessKey.Value + " possesses / leaves", Styles.Hint);
	}

	/// <summary>
	/// While possessing, a body without a Character component is shown as a critter with no health
	/// line.
	/// </summary>
	private static void DrawStatusCard() {
		GUILayout.BeginHorizontal(Styles.CardBox, GUILayout.Height(50f));
		GUILayout.BeginVertical();
		Character mob = Possession.Mob;
		if (Possession.IsActive && Possession.Body) {
			string name = MobUtils.DisplayName(Possession.Body);
			GUILayout.Label(mob && mob.IsBoss() ? "<color=" + Styles.BossHex + ">" + name + "</color>" : name, Styles.StatusTitle);
			GUILayout.Label(mob ? ("HP " + Mathf.CeilToInt(mob.GetHealth()).ToString("N0") + " / " + Mathf.CeilToInt(mob.GetMaxHealth()).ToString("N0") + "  ·  " + Mathf.RoundToInt(mob.GetHealthPercentage() * 100f) + "%") : "critter", Styles.StatusSub);
		} else {
			GUILayout.Label("<color=" + Styles.DimHex + ">Not possessing</color>", Styles.StatusTitle);
			GUILayout.Label("Look at a creature, press " + MorphModPlugin.PossessKey.Value, Styles.StatusSub);
		}
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		// The button shows Leave during a possession and Possess otherwise. Possess uses the same
		// look-target range as the despawn tab.
		if (Possession.IsActive) {
			if (GUILayout.Button("Leave", Styles.DangerButton, GUILayout.Width(72f), GUILayout.Height(32f))) {
				Possession.Stop();
			}
		} else if (GUILayout.Button("Possess", Styles.AccentButton, GUILayout.Width(72f), GUILayout.Height(32f))) {
			GameObject target = MobUtils.FindLookTarget(MorphModPlugin.PossessTargetRange.Value);
			if (target) {
				Possession.Start(target, false);
			} else {
				MorphModPlugin.Message("No creature in sight");
			}
		}
		GUILayout.EndHorizontal();
	}

	private static void DrawTabBar() {
		GUILayout.BeginHorizontal(Styles.CardBox, GUILayout.Height(50f));
		DrawTab(Tab.Creatures, "◆", "Creatures");
		DrawTab(Tab.Despawn, "✖", "Despawn");
		DrawTab(Tab.Settings, "≡", "Settings");
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// A transparent button covers the whole cell, so the icon and the label are both clickable.
	/// Focus is cleared so the search field gives up the keyboard.
	/// </summary>
	private static void DrawTab(Tab tab, string icon, string label) {
		Rect cell = GUILayoutUtility.GetRect(10f, 38f, GUILayout.ExpandWidth(true));
		bool selected = _tab == tab;
		bool hover = cell.Contains(Event.current.mousePosition);
		if (Event.current.type == EventType.Repaint && hover && !selected) {
			Styles.RowHover.Draw(cell, false, false, false, false);
		}
		GUI.Label(new Rect(cell.x, cell.y, cell.width, 22f), icon, selected ? Styles.TabIconOn : Styles.TabIcon);
		GUI.Label(new Rect(cell.x, cell.y + 20f, cell.width, 16f), label, selected ? Styles.TabLabelOn : Styles.TabLabel);
		if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) {
			_tab = tab;
			GUI.FocusControl(null);
		}
	}

	/// <summary>
	/// Picks a spawn position: 10 units ahead for a boss, 3 for anything else, lifted 1 unit. Birds
	/// get 2 more units of height. Without a zone system the plain point is used.
	/// </summary>
	private static Vector3 SpawnPoint(Player player, GameObject prefab) {
		float distance = prefab.GetComponent<Character>() && prefab.GetComponent<Character>().m_boss ? 10f : 3f;
		Vector3 point = player.transform.position + player.transform.forward * distance + Vector3.up;
		ZoneSystem zones = ZoneSystem.instance;
		if (!zones) {
			return point;
		}
		if (prefab.GetComponent<Fish>()) {
			// A fish is searched for every 3 units out to 30, taking the first spot whose ground
			// lies more than 1 unit below the water level. With water at 30 and ground at 25, the
			// fish gets y = max(25.3, 29.2) = 29.2.
			for (float d = 3f; d <= 30f; d += 3f) {
				Vector3 candidate = player.transform.position + player.transform.forward * d;
				if (zones.GetSolidHeight(candidate, out var ground, 1000) && ground < zones.m_waterLevel - 1f) {
					candidate.y = Mathf.Max(ground + 0.3f, zones.m_waterLevel - 0.8f);
					return candidate;
				}
			}
			// If no spot qualifies, the loop falls through, the plain point is used and the player
			// is told.
			MorphModPlugin.Message("No water in front of you, the fish spawned on land");
		} else if (prefab.GetComponent<RandomFlyingBird>()) {
			point += Vector3.up * 2f;
		}
		return point;
	}

	/// <summary>
	/// Spreads the creatures over a disc around one spawn point, all at its height. One creature
	/// gets radius 0, while 4 get 1.5 + 4 × 0.25 = 2.5.
	/// </summary>
	private static void SpawnMany(MobEntry mob, Player player) {
		if (!player) {
			return;
		}
		Vector3 origin = SpawnPoint(player, mob.Prefab);
		float radius = _count == 1 ? 0f : 1.5f + _count * 0.25f;
		for (int i = 0; i < _count; i++) {
			Vector2 offset = Random.insideUnitCircle * radius;
			// Remember ignores a failed spawn, so only creatures that exist are tracked.
			Remember(MobUtils.Spawn(mob.Prefab, origin + new Vector3(offset.x, 0f, offset.y), Level));
		}
		MorphModPlugin.Message("Spawned: " + mob.Name + StarsText() + (_count > 1 ? " ×" + _count : ""));
	}

	/// <summary>
	/// The creature is not added to Spawned. The menu closes only if the spawn succeeded.
	/// </summary>
	private static void SpawnAndPossess(MobEntry mob, Player player) {
		if (!player) {
			return;
		}
		GameObject go = MobUtils.Spawn(mob.Prefab, SpawnPoint(player, mob.Prefab), Level);
		if (go) {
			Possession.Start(go, true);
			IsOpen = false;
		}
	}

	private static string StarsText() {
		// Level 3 gives " ★★", and level 1 gives an empty string.
		return Level <= 1 ? "" : " " + new string('★', Level - 1);
	}

	/// <summary>
	/// Records the creature's network id, which still names it after its area unloads and its
	/// GameObject is gone.
	/// </summary>
	private static void Remember(GameObject? go) {
		if (!go) {
			return;
		}
		ZNetView? netView = go.GetComponent<ZNetView>();
		if (netView && netView.IsValid()) {
			Spawned.Add(netView.GetZDO().m_uid);
		}
	}

	/// <summary>
	/// A loaded creature is despawned normally, unless it is possessed or has no valid network
	/// view. The continue keeps a loaded one from also reaching the record path below.
	/// </summary>
	private static void DespawnMine() {
		int count = 0;
		foreach (ZDOID id in Spawned) {
			GameObject live = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
			if (live) {
				if (!Possession.IsPossessed(live)) {
					ZNetView? netView = live.GetComponent<ZNetView>();
					if (netView && netView.IsValid()) {
						MobUtils.Despawn(live);
						count++;
					}
				}
				continue;
			}
			ZDO zdo = ZDOMan.instance?.GetZDO(id);
			// Only a record that still exists in the ZDO manager is counted.
			if (zdo != null) {
				// An unloaded creature's record is taken over by this session before being
				// destroyed; a boss counted in activeBosses lowers it, as a loaded one does.
				zdo.SetOwner(ZDOMan.GetSessionID());
				if (zdo.GetBool(ZDOVars.s_bossCount, false)) {
					MobUtils.LowerActiveBosses();
				}
				ZDOMan.instance.DestroyZDO(zdo);
				count++;
			}
		}
		// The list is cleared in every case, so a creature skipped above is no longer tracked.
		Spawned.Clear();
		MorphModPlugin.Message("Despawned my creatures: " + count);
	}
}
