namespace AdminMenu;

using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

internal static partial class Panel
{
	/// <summary>How many places the teleport list shows at most.</summary>
	private const int LIST_ROWS = 150;

	/// <summary>World → Wind: what it blows now, plus two sliders (angle × force). Reset → the wind command.</summary>
	private static void WindSection()
	{
		EnvMan env = EnvMan.instance;
		if (!env)
		{
			GUILayout.Label(L.T("world.weather_not_loaded"), Skin.Dim);
			return;
		}

		Vector3 dir = env.GetWindDir();
		// Atan2(x, z) measures from +Z toward +X, so the result is a compass bearing. A wind of
		// (-1, 0, 0) gives -90°, which Repeat turns into 270°.
		float compass = Mathf.Repeat(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 360f);
		GUILayout.Label(L.F("world.wind_now", Int(compass), env.GetWindIntensity().ToString("0.00", CultureInfo.InvariantCulture)) + (env.m_debugWind ? L.T("world.wind_manual") : ""), Skin.Dim);

		// A negative angle means the sliders were never filled. The slider's range of 0–359 keeps
		// it non-negative afterwards.
		if (windAngle < 0f)
		{
			// First open: start from what it blows now, rounded the way the commands take it.
			windAngle = Mathf.Round(compass);
			windForce = Mathf.Round(env.GetWindIntensity() * 100f) / 100f;
		}

		// The range stops at 359 because 360° would be the same as 0°.
		windAngle = SliderRow(L.T("world.direction"), windAngle, 0f, 359f, Int(windAngle) + "°");
		windForce = SliderRow(L.T("world.force"), windForce, 0f, 1f, windForce.ToString("0.00", CultureInfo.InvariantCulture));

		GUILayout.BeginHorizontal();
		if (Button(L.T("world.set_wind"), "wind", L.T("world.set_wind_hint"))) Commands.Run("wind " + Int(windAngle) + " " + F(windForce));
		if (Button(L.T("world.reset_wind"), "resetwind", L.T("world.reset_wind_hint"))) Commands.Run("resetwind");
		GUILayout.EndHorizontal();
	}

	/// <summary>Server → Search: find places of every kind, mark them and teleport to them.</summary>
	private static void SearchPage()
	{
		LocationFinder.Wanted = true;
		string hint = LocationFinder.Unavailable();
		if (hint != null)
		{
			GUILayout.Label(hint, Skin.Warn);
			return;
		}

		GUILayout.Label(L.T("search.note"), Skin.Dim);

		// The radius in metres: a slider and a field for typing it.
		GUILayout.BeginHorizontal();
		GUILayout.Label(L.T("common.radius"), Skin.RowLabel, GUILayout.Width(Skin.Px(70f)));
		float slider = RadiusToSlider(LocationFinder.Radius);
		float dragged = GUILayout.HorizontalSlider(slider, 0f, 1f, Skin.SliderTrack, Skin.SliderThumb);
		// Write back only on a real drag. Round-tripping an untouched slider every frame would
		// snap a typed radius to the slider's grain and clamp it to 50–20000 m.
		if (!Mathf.Approximately(dragged, slider))
		{
			float metres = SliderToRadius(dragged);
			LocationFinder.SetRadius(metres);
			radiusText = Int(metres);
			// Dropping focus lets a focused field show the new radius instead of its own text.
			GUIUtility.keyboardControl = 0;
		}
		string field = GUILayout.TextField(radiusText, 7, Skin.Field, GUILayout.Width(Skin.Px(72f)));
		if (field != radiusText)
		{
			radiusText = field;
			// Commas are accepted as decimal points. Text that doesn't parse, or is below 1 m,
			// stays in the field but leaves the radius unchanged.
			if (float.TryParse(field.Replace(',', '.'),
				NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) && parsed >= 1f)
				LocationFinder.SetRadius(parsed);
		}
		GUILayout.Label(L.T("unit.m"), Skin.RowLabel, GUILayout.Width(Skin.Px(18f)));
		GUILayout.EndHorizontal();
		Hover(GUILayoutUtility.GetLastRect(), L.T("search.radius_hint"));

		string noMarks = LocationFinder.AnyMarked() ? null : L.T("search.mark_first");
		GUILayout.BeginHorizontal();
		// NearestMarked is evaluated only after the press succeeds. Without marks the button is
		// disabled with that reason before any goto blocker.
		if (Press(L.T("search.to_nearest"), Skin.Button, noMarks ?? Commands.Blocker("goto"), L.T("search.to_nearest_hint")) && LocationFinder.NearestMarked(out Vector3 nearest, out LocationFinder.Kind kind))
			later.Add(() => Teleports.Self(nearest + Vector3.up, Player.m_localPlayer.transform.rotation));
		if (Press(L.T("common.refresh"), Skin.Button, noMarks, L.T("search.refresh_hint")))
			later.Add(LocationFinder.MarkAll);
		if (Press(L.T("search.clear"), Skin.Button, noMarks, L.T("search.clear_hint")))
			later.Add(LocationFinder.ClearAll);
		GUILayout.EndHorizontal();

		if (LocationFinder.Summary.Length > 0) GUILayout.Label(LocationFinder.Summary, Skin.Dim);

		// Filter: part of a name narrows the lists below.
		GUILayout.BeginHorizontal();
		GUILayout.Label(L.T("common.filter"), Skin.RowLabel, GUILayout.Width(Skin.Px(70f)));
		string typed = GUILayout.TextField(searchInput, 40, Skin.Field);
		GUILayout.EndHorizontal();
		Hover(GUILayoutUtility.GetLastRect(), L.T("search.filter_hint"));
		// The field shows the typing at once. The filter itself changes only through later,
		// trimmed, so this pass still lists with the old filter.
		if (typed != searchInput)
		{
			searchInput = typed;
			later.Add(() => searchFilter = searchInput.Trim());
		}

		if (LocationScanner.Busy)
			GUILayout.Label(L.F("search.scanning", LocationScanner.Done, LocationScanner.Total, L.T("loc.other")), Skin.Dim);

		// Teleporting to a chosen place replaces the list below.
		if (teleportKind != null) { TeleportList(); return; }

		// Nearest of every kind, grouped.
		if (LocationFinder.Kinds.Count == 0) GUILayout.Label(L.T("search.loading"), Skin.Dim);
		foreach (string category in LocationFinder.Categories)
		{
			List<LocationFinder.Kind> kinds = KindsIn(category);
			if (kinds.Count == 0) continue;
			if (Section(L.T(category) + " (" + kinds.Count + ")", "search:" + category))
				KindGrid(kinds, category == "loc.other" || category == "loc.prefabs" ? 2 : 1);
		}
	}

	/// <summary>The kinds the current filter lets through, in their list order.</summary>
	private static List<LocationFinder.Kind> KindsIn(string category)
	{
		List<LocationFinder.Kind> result = new();
		foreach (LocationFinder.Kind kind in LocationFinder.Kinds)
			if (kind.Category == category && Matches(kind))
				result.Add(kind);
		return result;
	}

	/// <summary>Whether a kind matches the typed filter, by its name or one of its prefab names.</summary>
	private static bool Matches(LocationFinder.Kind kind)
	{
		// An empty filter lets every kind through. Display names compare by current culture,
		// prefab names ordinally.
		if (searchFilter.Length == 0) return true;
		if (kind.Name.IndexOf(searchFilter, System.StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
		foreach (string prefab in kind.PrefabNames)
			if (prefab.IndexOf(searchFilter, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
		return false;
	}

	/// <summary>Rows of kinds: a toggle button plus a way to the places of that kind.</summary>
	private static void KindGrid(List<LocationFinder.Kind> kinds, int columns)
	{
		float gap = Skin.Button.margin.left;
		float teleportWidth = Skin.Px(40f);
		// Each column holds two buttons, so a row has columns × 2 + 1 margins. For example, width
		// 600, gap 4 and two columns give floor(580 / 2) = 290, minus 40 for the teleport button,
		// so 250.
		float cell = Mathf.Floor((contentWidth - gap * (columns * 2 + 1)) / columns) - teleportWidth;
		string blocked = Commands.Blocker("goto");

		for (int start = 0; start < kinds.Count; start += columns)
		{
			GUILayout.BeginHorizontal();
			// The last row may hold fewer than columns kinds.
			for (int i = start; i < Mathf.Min(start + columns, kinds.Count); i++)
			{
				// Declared inside the loop, so each queued lambda keeps its own kind.
				LocationFinder.Kind kind = kinds[i];
				string text = kind.Name + " · " + LocationFinder.Distance(kind.Nearest);
				// The in-radius count is added only in one-column grids.
				if (columns == 1 && kind.InRadius > 0) text += L.F("search.in_radius", kind.InRadius);

				if (GUILayout.Button(text, kind.Marked ? Skin.ListItemOn : Skin.ListItem, GUILayout.Width(cell)))
					later.Add(() => LocationFinder.Toggle(kind));
				// The hint is set only during Repaint, when the button's rect is final.
				if (Event.current.type == EventType.Repaint && GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
					hover = KindHint(kind);

				if (Press(L.T("search.tp"), Skin.Button, blocked, L.F("search.tp_hint", kind.Name), GUILayout.Width(teleportWidth)))
					later.Add(() => OpenTeleportList(kind));
			}
			GUILayout.EndHorizontal();
		}
	}

	/// <summary>Opens the inline list of every known place of a kind — choose one, go there.</summary>
	private static void OpenTeleportList(LocationFinder.Kind kind)
	{
		teleportKind = kind;
		// A snapshot taken now: the order is by distance from here.
		teleportPlaces = LocationFinder.ByDistance(kind);
		// A new list starts scrolled to the top.
		scroll = Vector2.zero;
	}

	/// <summary>The places of one kind, shown in place of the search lists while open.</summary>
	private static void TeleportList()
	{
		GUILayout.Label(L.F("search.teleport_title", teleportKind.Name), Skin.Section);
		GUILayout.Label(L.T("search.places_note"), Skin.Dim);
		if (Press(L.T("search.close_list"), Skin.Button, null, L.T("search.close_list_hint")))
			later.Add(() => teleportKind = null);

		string blocked = Commands.Blocker("goto");
		Vector3 here = Player.m_localPlayer.transform.position;
		// 150 rows are plenty to read and keep the window a sensible length.
		for (int i = 0; i < Mathf.Min(LIST_ROWS, teleportPlaces.Count); i++)
		{
			Vector3 place = teleportPlaces[i];
			GUILayout.BeginHorizontal();
			// The distance is measured from where the player stands now. The order comes from the
			// snapshot, so after moving the numbers need not ascend.
			GUILayout.Label((i + 1) + ".  " + LocationFinder.Distance(Utils.DistanceXZ(here, place)), Skin.Value, GUILayout.Width(Skin.Px(110f)));
			// X and Z only.
			GUILayout.Label("X " + Int(place.x) + "   Z " + Int(place.z), Skin.RowDim);
			if (Press(L.T("common.teleport"), Skin.Button, blocked, L.T("search.place_hint"), GUILayout.Width(Skin.Px(110f))))
				later.Add(() => { teleportKind = null; Teleports.Self(place + Vector3.up, Player.m_localPlayer.transform.rotation); });
			GUILayout.EndHorizontal();
		}
		if (teleportPlaces.Count > LIST_ROWS)
			GUILayout.Label(L.F("search.shown_nearest", LIST_ROWS, teleportPlaces.Count), Skin.Dim);
	}

	private static string KindHint(LocationFinder.Kind kind)
	{
		string hint = L.F("search.kind_hint", kind.Name, kind.Places.Count, kind.InRadius, LocationFinder.Distance(kind.Nearest));
		// Several prefabs may share one name — the tooltip lists them.
		if (kind.PrefabNames.Count > 1 || kind.PrefabNames[0] != kind.Name)
			hint += L.F("search.kind_prefabs", string.Join(", ", kind.PrefabNames));
		if (kind.Note != null) hint += " " + kind.Note;
		return hint;
	}

	/// <summary>
	/// Log scale: 50 m sits at 0 and 50 × 400 = 20000 m at 1. For example, 1000 m gives log(20) /
	/// log(400) = 0.5. Radii outside that range rest at the ends.
	/// </summary>
	private static float RadiusToSlider(float radius) =>
		Mathf.Clamp01(Mathf.Log(radius / 50f) / Mathf.Log(400f));

	private static float SliderToRadius(float position)
	{
		// Position 0.25 gives 50 × 400^0.25 ≈ 223.6 m, which rounds to 220 m. Below 1000 m the
		// step is 10 m, above it 100 m.
		float metres = 50f * Mathf.Pow(400f, position);
		float grain = metres < 1000f ? 10f : 100f;
		return Mathf.Round(metres / grain) * grain;
	}

	private static void ServerPage()
	{
		ZNet net = ZNet.instance;
		if (!net)
		{
			GUILayout.Label(L.T("server.no_world"), Skin.Dim);
			return;
		}

		if (Section(L.T("server.connection")))
		{
			if (net.IsServer())
			{
				// No peers on the server means a single-player world.
				int peers = net.GetPeers().Count;
				GUILayout.Label(peers == 0 ? L.T("server.single") : L.F("server.host_peers", peers), Skin.Dim);
			}
			else
			{
				// Only the ping is used.
				net.GetNetStats(out _, out _, out int ping, out _, out _);
				GUILayout.Label(L.F("server.ping", ping), Skin.Value);
			}

			GUILayout.BeginHorizontal();
			if (Button(L.T("server.ping_button"), "ping", L.T("server.ping_hint"))) Commands.Run("ping");
			if (Button(L.T("server.sysinfo"), "info", L.T("server.sysinfo_hint"))) Commands.Run("info");
			GUILayout.EndHorizontal();

			GUILayout.BeginHorizontal();
			GUILayout.Label(L.T("server.lod"), Skin.RowLabel, GUILayout.Width(Skin.Px(120f)));
			float lod = LiveSlider("lodbias", QualitySettings.lodBias, 1f, 5f, value => Commands.Run("lodbias " + F(value)));
			GUILayout.Label(lod.ToString("0.0", CultureInfo.InvariantCulture), Skin.Value, GUILayout.Width(Skin.Px(52f)));
			GUILayout.EndHorizontal();
			Hover(GUILayoutUtility.GetLastRect(), L.T("server.lod_hint"));

			GUILayout.Label(InfoText(), Skin.Dim);
			GUILayout.Label(L.F("server.your_id", UserInfo.GetLocalUser().UserId), Skin.Dim);
		}

		if (Section(L.T("server.players")))
			PlayerList(net);

		if (Section(L.T("server.bans")))
		{
			if (Button(L.T("server.banned"), "banned", L.T("server.banned_hint"))) Commands.Run("banned");
			GUILayout.BeginHorizontal();
			unbanId = GUILayout.TextField(unbanId, 64, Skin.Field);
			// Only FirstWord of the field is used. When it is empty, the button is disabled with a
			// reason.
			string target = FirstWord(unbanId);
			if (Press(L.T("server.unban"), Skin.Button, target.Length == 0 ? L.T("server.unban_need_id") : Commands.Blocker("unban"), L.T("server.unban_hint"), GUILayout.Width(Skin.Px(110f)))) Commands.Run("unban " + target);
			GUILayout.EndHorizontal();
		}
	}

	private static void PlayerList(ZNet net)
	{
		// Whether admin rights can be changed from here.
		bool editable = AdminRights.CanEdit;

		ZDOID self = Player.m_localPlayer.GetZDOID();
		HashSet<string> seen = new();
		int others = 0;

		// The player picked to be moved — named at the top of the list.
		string movedName = null;
		foreach (ZNet.PlayerInfo player in net.GetPlayerList())
			if (movedPlayer != 0 && !player.m_characterID.Equals(self) && player.m_characterID.UserID == movedPlayer)
				movedName = player.m_name;
		// The picked player has left or is the local player, so the pick is dropped.
		if (movedPlayer != 0 && movedName == null) later.Add(() => movedPlayer = 0);

		// A client reaches the placement commands through the host (they would say "host only" to it):
		bool viaHost = HostLink.Relayed;
		ZNetPeer hostPeer = HostLink.Client ? net.GetServerPeer() : null;
		long hostUid = hostPeer != null ? hostPeer.m_uid : 0;
		string teleportBlocker = viaHost ? HostLink.Blocker() : Commands.Blocker("goto");
		string recallBlocker = viaHost ? HostLink.Blocker() : Commands.Blocker("recall");

		// A player is picked to be moved: offer to bring them here.
		if (movedName != null)
		{
			GUILayout.Label(L.F("server.moving", movedName, L.T("server.move_to_them")), Skin.Dim);
			GUILayout.BeginHorizontal();
			GUILayout.Space(Skin.Px(30f));
			if (Press(L.F("server.move_to_me", movedName), Skin.Button, recallBlocker, L.T("server.move_to_me_hint"), GUILayout.Width(Skin.Px(300f))))
			{
				// Copy to locals, so the queued action uses this frame's pick even if movedPlayer
				// changes before it runs.
				long moved = movedPlayer;
				string name = movedName;
				if (viaHost) later.Add(() => HostLink.Teleport(moved, self));
				else later.Add(() => Teleports.Other(moved, name, Player.m_localPlayer.transform.position, Player.m_localPlayer.transform.rotation));
			}
			GUILayout.EndHorizontal();
		}

		foreach (ZNet.PlayerInfo player in net.GetPlayerList())
		{
			// A player's own character appears in the list too: there is nothing to move there.
			if (player.m_characterID.Equals(self)) continue;

			string id = player.m_userInfo.m_id.ToString();
			// Kept in the Plain form so it compares with the rights entries below, which are
			// reduced the same way.
			seen.Add(AdminRights.Plain(id));
			// The id is pasted into "kick …" and "ban …" as one word. An empty id, or one holding
			// a space, falls back to the player's name.
			string target = string.IsNullOrEmpty(id) || id.Contains(" ") ? player.m_name : id;
			bool admin = AdminRights.Has(id);
			others++;

			// The name, and on the host the mod version each player runs when it differs.
			string heading = player.m_name;
			if (net.IsServer())
			{
				string version = HostLink.ClientVersion(player.m_characterID.UserID);
				heading += version == null ? L.T("server.no_mod") : version == ServerCharacters.ModVersion ? "" : "   · AdminMenu " + version;
			}

			long session = player.m_characterID.UserID;
			// While someone is picked to be moved, every card is open so a target can be chosen.
			bool open = openCards.Contains(session) || movedName != null;

			GUILayout.BeginHorizontal();
			Rect arrow = GUILayoutUtility.GetRect(Skin.Px(24f), Skin.Px(28f), GUILayout.Width(Skin.Px(24f)));
			if (GUI.Button(arrow, GUIContent.none, Skin.Row))
				later.Add(() => { if (!openCards.Remove(session)) openCards.Add(session); });
			float size = Skin.Px(14f);
			GUI.DrawTexture(new Rect(arrow.x + (arrow.width - size) / 2f, arrow.y + (arrow.height - size) / 2f, size, size), open ? Skin.ArrowDown : Skin.ArrowRight);
			Hover(arrow, L.T("server.card_hint"));
			if (CheckRow(heading, admin, id, editable ? L.T("server.rights_hint") : L.T("players.rights_by_host"), editable))
				later.Add(() => AdminRights.Set(id, !admin));
			GUILayout.EndHorizontal();

			if (open)
			{
				ZDOID character = player.m_characterID;
				bool chosen = session == movedPlayer;
				// Through the host, the position is resolved there, so an unknown local position
				// doesn't block the button. In that case place and rotation are not used.
				string unknown = Teleports.Where(player, out Vector3 place, out Quaternion rotation) || viaHost ? null : L.T("server.position_unknown");

				GUILayout.BeginHorizontal();
				GUILayout.Space(Skin.Px(30f));
				// hostUid stays 0 unless this is a client, so no card counts as the host on the
				// host itself.
				bool isHost = hostUid != 0 && session == hostUid;
				// The host can't be picked to be moved. When recall is blocked, the reason
				// replaces the hint and the toggle is disabled.
				if (!isHost && CheckButton(L.T("server.move_pick"), chosen, recallBlocker ?? L.F("server.move_pick_hint", L.T("server.move_to_them")), recallBlocker == null, GUILayout.Width(Skin.Px(130f))))
					later.Add(() => movedPlayer = chosen ? 0 : session);

				if (movedName != null && !chosen)
				{
					string moved = movedName;
					long movedSession = movedPlayer;
					if (Press(L.T("server.move_to_them"), Skin.Button, recallBlocker ?? unknown, L.F("server.move_hint", moved, player.m_name), GUILayout.Width(Skin.Px(170f))))
					{
						if (viaHost) later.Add(() => HostLink.Teleport(movedSession, character));
						else later.Add(() => Teleports.Other(movedSession, moved, place, rotation));
					}
				}
				else if (Press(L.T("server.teleport_to"), Skin.Button, teleportBlocker ?? unknown, L.F("server.teleport_hint", player.m_name), GUILayout.Width(Skin.Px(170f))))
				{
					// Moves the local player (its own UID) to that character, through the host.
					if (viaHost) later.Add(() => HostLink.Teleport(ZNet.GetUID(), character));
					else later.Add(() => Teleports.Self(place, rotation));
				}
				GUILayout.EndHorizontal();

				if (isHost)
					GUILayout.Label(L.T("server.is_host"), Skin.Dim);
				else
				{
					PlayerActions(player);
					GUILayout.BeginHorizontal();
					GUILayout.Space(Skin.Px(30f));
					if (Button(L.T("server.kick"), "kick", L.T("server.kick_hint"), GUILayout.Width(Skin.Px(90f)))) Commands.Run("kick " + target);
					if (ConfirmButton("ban " + target, L.T("server.ban"), L.T("common.sure"), "ban", L.T("server.ban_hint"), GUILayout.Width(Skin.Px(90f)))) Commands.Run("ban " + target);
					GUILayout.EndHorizontal();
				}
			}
		}

		// others never counts the local player.
		if (others == 0) GUILayout.Label(L.T("server.alone"), Skin.Dim);

		InventorySection();

		AwayPlayers(net, seen);

		// Without edit rights the list of absent admins and the grant field are not shown.
		if (!editable)
		{
			GUILayout.Label(L.T("server.rights_by_host_note"), Skin.Dim);
			return;
		}

		GUILayout.Label(L.T("server.rights_note"), Skin.Dim);

		// People who were here before — not just who is here now.
		HashSet<string> remembered = new();
		if (ZNet.World?.m_playerHistory != null)
			foreach (ZNet.CrossNetworkUserInfo info in ZNet.World.m_playerHistory)
				remembered.Add(AdminRights.Plain(info.m_id.ToString()));

		// Rights in the file whose player is nowhere to be seen — on a server you can still correct them.
		List<string> away = new();
		// Listed only when the entry matches neither a player here now nor one in the world's
		// history.
		foreach (string entry in AdminRights.Entries)
			if (!seen.Contains(AdminRights.Plain(entry)) && !remembered.Contains(AdminRights.Plain(entry)))
				away.Add(entry);
		if (away.Count > 0) GUILayout.Label(L.T("server.away_admins"), Skin.Label);
		foreach (string entry in away)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(entry, Skin.RowDim);
			if (Press(L.T("server.revoke"), Skin.Button, null, L.T("server.revoke_hint"), GUILayout.Width(Skin.Px(140f))))
				later.Add(() => AdminRights.Set(entry, false));
			GUILayout.EndHorizontal();
		}

		// Grant rights by ID to someone not in the list.
		GUILayout.BeginHorizontal();
		newAdminId = GUILayout.TextField(newAdminId, 64, Skin.Field);
		string newId = FirstWord(newAdminId);
		if (Press(L.T("server.grant"), Skin.Button, newId.Length == 0 ? L.T("server.grant_need_id") : null, L.T("server.grant_hint"), GUILayout.Width(Skin.Px(140f))))
			later.Add(() => { AdminRights.Set(newId, true); newAdminId = ""; GUIUtility.keyboardControl = 0; });
		GUILayout.EndHorizontal();
	}

	private static string InfoText()
	{
		// Rebuilt at most once a second of unscaled time. 314572800 bytes shows as 300 MiB.
		if (infoText == null || Time.unscaledTime > infoAt)
		{
			infoAt = Time.unscaledTime + 1f;
			infoText = L.F("server.info", System.GC.GetTotalMemory(false) / 1048576L, SystemInfo.renderingThreadingMode);
		}
		return infoText;
	}

	/// <summary>A fold-out heading; returns whether its contents are on show.</summary>
	/// <remarks>The key defaults to the title. A section first drawn after the big arrow folded
	/// everything starts folded too.</remarks>
	private static bool Section(string title, string key = null)
	{
		key = key ?? title;
		// foldedByAll.Add is true only the first time for a key. Fold-all therefore folds each
		// section once, and the user can reopen it afterwards.
		if (foldAll && foldedByAll.Add(key)) folded.Add(key);
		// ForcedOpen shows the contents even of folded sections.
		bool open = !folded.Contains(key) || ForcedOpen;
		currentSection = key;

		GUILayout.Space(Skin.Px(6f));
		Rect row = GUILayoutUtility.GetRect(10f, Skin.Px(26f), GUILayout.ExpandWidth(true));
		if (GUI.Button(row, GUIContent.none, Skin.Row))
			later.Add(() => { if (!folded.Remove(key)) folded.Add(key); });

		float size = Skin.Px(14f);
		GUI.DrawTexture(new Rect(row.x + Skin.Px(2f), row.y + (row.height - size) / 2f, size, size), open ? Skin.ArrowDown : Skin.ArrowRight);
		GUI.Label(new Rect(row.x + size + Skin.Px(8f), row.y, row.width - size - Skin.Px(8f), row.height), title, Skin.Section);
		Mark(row, title);
		GUI.DrawTexture(new Rect(row.x, row.yMax - 1f, row.width, 1f), Skin.Line);

		return open;
	}

	private static bool Toggle(string label, bool on, string command, string hint)
	{
		string blocked = Commands.Blocker(command);
		// When blocked, the hint is the blocker's reason and the row is disabled. Otherwise it
		// reads "command — hint".
		return CheckRow(label, on, command, blocked ?? command + " — " + hint, blocked == null);
	}
}
