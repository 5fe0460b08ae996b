using System;
using HarmonyLib;

namespace AdminMenu
{
    // Overwrites what drops from each creature. Empty means as built.
    internal static class DropRules
    {
        internal static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DropCellRule>> Rules =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DropCellRule>>();

        private static readonly System.Collections.Generic.Dictionary<CharacterDrop, System.Collections.Generic.List<CharacterDrop.Drop>> originals =
            new System.Collections.Generic.Dictionary<CharacterDrop, System.Collections.Generic.List<CharacterDrop.Drop>>();
        // Prefab drop lists changed by the last pass; creatures in the world follow their prefab.
        private static readonly System.Collections.Generic.HashSet<CharacterDrop> changed =
            new System.Collections.Generic.HashSet<CharacterDrop>();
        private static readonly System.Collections.Generic.HashSet<string> reported =
            new System.Collections.Generic.HashSet<string>();
        // The scene the rules were last applied to.
        private static ZNetScene appliedScene;

        // True when a scene is loaded that the rules have not been applied to yet.
        internal static bool Stale
        {
            // A reloaded world brings a new ZNetScene instance, so the reference comparison spots
            // a scene the rules have not seen.
            get { return ZNetScene.instance && !ReferenceEquals(appliedScene, ZNetScene.instance); }
        }

        // Restores the stock drop list of every touched creature, then applies this world's
        // rules. Idempotent: call after receiving them and after the world loads.
        internal static void Apply()
        {
            // Stock lists of the prefabs that had a rule, for their creatures in the world.
            var stocks = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CharacterDrop.Drop>>(System.StringComparer.Ordinal);
            foreach (CharacterDrop drop in changed)
            {
                if (!drop || !originals.TryGetValue(drop, out System.Collections.Generic.List<CharacterDrop.Drop> stock))
                {
                    continue;
                }
                // The stock list is copied, so a later change to m_drops never reaches the
                // recorded list.
                drop.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>(stock);
                stocks[drop.gameObject.name] = stock;
            }
            // Touched lists are forgotten only after they have been restored. Apply then starts
            // from stock every time, which is what makes it idempotent.
            changed.Clear();
            ZNetScene scene = ZNetScene.instance;
            // This is set even when there are no rules to apply, so Stale turns false.
            appliedScene = scene;
            var built = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CharacterDrop.Drop>>(System.StringComparer.Ordinal);
            if (scene && Rules.Count > 0)
            {
                BuildAll(scene, built);
            }
            // Creatures already standing in the world carry the table they were built from, the
            // rule's or, once the rule is gone, the prefab's stock: also those made from a changed
            // prefab, whose own list is never their stock.
            foreach (CharacterDrop drop in UnityEngine.Object.FindObjectsByType<CharacterDrop>(UnityEngine.FindObjectsSortMode.None))
            {
                string name = drop ? Utils.GetPrefabName(drop.gameObject) : null;
                // Instances in the world hold their own CharacterDrop, so changing the prefab
                // alone would leave them on the old table.
                if (name != null && (built.TryGetValue(name, out System.Collections.Generic.List<CharacterDrop.Drop> table) || stocks.TryGetValue(name, out table)))
                {
                    // Each instance gets its own copy, so no two creatures share one list object.
                    drop.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>(table);
                }
            }
        }

        // Puts each ruled prefab's table in place, by prefab name in built.
        private static void BuildAll(ZNetScene scene, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CharacterDrop.Drop>> built)
        {
            var items = new System.Collections.Generic.Dictionary<string, UnityEngine.GameObject>(System.StringComparer.Ordinal);
            if (ObjectDB.instance)
            {
                foreach (UnityEngine.GameObject item in ObjectDB.instance.m_items)
                {
                    if (item)
                    {
                        items[item.name.ToLowerInvariant()] = item;
                    }
                }
            }
            foreach (UnityEngine.GameObject prefab in scene.m_prefabs)
            {
                if (!prefab
                    || !Rules.TryGetValue(prefab.name.ToLowerInvariant(), out System.Collections.Generic.List<DropCellRule> rule))
                {
                    continue;
                }
                var drop = prefab.GetComponent<CharacterDrop>();
                if (!drop)
                {
                    Report("drop list on " + prefab.name);
                    continue;
                }
                // The stock list is recorded before m_drops is replaced, so Build and the editor
                // always see the unmodified table.
                System.Collections.Generic.List<CharacterDrop.Drop> original = Remember(drop);
                System.Collections.Generic.List<CharacterDrop.Drop> table = Build(original, rule, items, prefab.name);
                drop.m_drops = table;
                changed.Add(drop);
                built[prefab.name] = table;
            }
        }

        // Stock loot table of a prefab, so the editor starts where it is.
        internal static System.Collections.Generic.List<DropCellRule> Original(UnityEngine.GameObject prefab)
        {
            var cells = new System.Collections.Generic.List<DropCellRule>();
            var drop = prefab ? prefab.GetComponent<CharacterDrop>() : null;
            if (!drop)
            {
                return cells;
            }
            System.Collections.Generic.List<CharacterDrop.Drop> list =
                (originals.TryGetValue(drop, out System.Collections.Generic.List<CharacterDrop.Drop> stock) ? stock : drop.m_drops);
            if (list != null)
            {
                foreach (CharacterDrop.Drop d in list)
                {
                    if (d != null && d.m_prefab)
                    {
                        cells.Add(new DropCellRule(d.m_prefab.name, d.m_amountMin, d.m_amountMax, d.m_chance));
                    }
                }
            }
            return cells;
        }

        internal static bool HasDropList(UnityEngine.GameObject prefab)
        {
            return prefab && prefab.GetComponent<CharacterDrop>() != null;
        }

        // Records cells for a prefab on one layer; null or cells equal to what the prefab
        // carries is that layer forgetting its opinion, uncovering the layer beneath.
        internal static void Set(string prefab, System.Collections.Generic.List<DropCellRule> cells, RuleScope scope)
        {
            // Works on a copy so the layer is only changed through SetDrops, which stores the
            // table as text.
            var rules = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DropCellRule>>(WorldRules.Layer(scope).Drops);
            string key = prefab.ToLowerInvariant();
            UnityEngine.GameObject original = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Cells that equal the stock table are removed rather than stored. With no scene
            // loaded, the comparison is against an empty list, so an empty cell list is removed
            // too.
            if (cells == null || DropRuleText.Same(cells, Original(original)))
            {
                rules.Remove(key);
            }
            else
            {
                rules[key] = cells;
            }
            WorldRules.SetDrops(scope, DropRuleText.FormatTable(rules));
        }

        // The stock table is recorded the first time a rule is applied to the list.
        private static System.Collections.Generic.List<CharacterDrop.Drop> Remember(CharacterDrop drop)
        {
            if (!originals.TryGetValue(drop, out System.Collections.Generic.List<CharacterDrop.Drop> stock))
            {
                // The list is copied so the record outlives any replacement of m_drops. A null
                // list is recorded as empty.
                originals[drop] = stock = new System.Collections.Generic.List<CharacterDrop.Drop>(drop.m_drops ?? new System.Collections.Generic.List<CharacterDrop.Drop>());
            }
            return stock;
        }

        // Rebuilt from the stock list so switching or clearing a rule puts back whatever
        // the creature usually carries. Cells whose item is not in this build are skipped.
        private static System.Collections.Generic.List<CharacterDrop.Drop> Build(
            System.Collections.Generic.List<CharacterDrop.Drop> original,
            System.Collections.Generic.List<DropCellRule> cells,
            System.Collections.Generic.Dictionary<string, UnityEngine.GameObject> items,
            string creature)
        {
            var list = new System.Collections.Generic.List<CharacterDrop.Drop>();
            foreach (DropCellRule cell in cells)
            {
                if (!items.TryGetValue(cell.Item, out UnityEngine.GameObject item))
                {
                    Report("item " + cell.Item + " for " + creature);
                    continue;
                }
                // Flags are carried over from the stock entry for the same item. An item the
                // creature did not drop before gets level multiplier on and every other flag off.
                CharacterDrop.Drop from = original.Find(d => d != null && d.m_prefab == item);
                list.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = cell.Min,
                    m_amountMax = cell.Max,
                    m_chance = cell.Chance,
                    m_onePerPlayer = from != null && from.m_onePerPlayer,
                    m_levelMultiplier = from == null || from.m_levelMultiplier,
                    m_levelMultiplierNotAmount = from != null && from.m_levelMultiplierNotAmount,
                    m_dontScale = from != null && from.m_dontScale
                });
            }
            return list;
        }

        private static void Report(string what)
        {
            // HashSet.Add returns false for a repeat, so each missing prefab or item is warned
            // about only once.
            if (reported.Add(what))
            {
                Plugin.Warning("drop rule: no " + what + " in this game; left as it was");
            }
        }
    }

    // Not the game's Drop, which holds a prefab reference. Cells travel by item name
    // and are resolved against the loaded game when applied.
    internal struct DropCellRule : System.IEquatable<DropCellRule>
    {
        internal string Item;
        internal int Min;
        internal int Max;
        internal float Chance;

        internal DropCellRule(string item, int min, int max, float chance)
        {
            // Names are lowered so they match the lowered item keys built in Apply. A null name
            // becomes "".
            Item = (item ?? "").ToLowerInvariant();
            // Min is clamped to 0..MaxAmount and Max to Min..MaxAmount. For example, (-3, 20000)
            // becomes (0, 10000), and (50, 10) becomes (50, 50).
            Min = Math.Max(0, Math.Min(min, DropRuleText.MaxAmount));
            Max = Math.Max(Min, Math.Min(max, DropRuleText.MaxAmount));
            // A NaN chance becomes 0 and anything else is clamped to 0..1, so 1.5 reads as 1.
            Chance = float.IsNaN(chance) ? 0f : Math.Max(0f, Math.Min(chance, 1f));
        }

        public bool Equals(DropCellRule other)
        {
            // Chance is compared within 0.00005 because Encode keeps four decimals. For example,
            // 0.33333 is written as 0.3333, and the 0.00003 difference still counts as equal after
            // a round trip.
            return Item == other.Item && Min == other.Min && Max == other.Max
                && Math.Abs(Chance - other.Chance) < 0.00005f;
        }

        public override bool Equals(object other)
        {
            return other is DropCellRule && Equals((DropCellRule)other);
        }

        public override int GetHashCode()
        {
            // Chance is left out of the hash because Equals compares it with a tolerance. Values
            // that are equal must hash the same.
            return (Item ?? "").GetHashCode() ^ (Min * 31) ^ (Max * 977);
        }
    }

    // What a rule set to Drops holds. Format: item*min*max*chance/item*min*max*chance, and
    // an empty cell list is spelled "-" so it cannot be mistaken for no rule at all.
    internal static class DropRuleText
    {
        internal const int MaxCells = 128;
        internal const int MaxAmount = 10000;

        internal static string Encode(System.Collections.Generic.List<DropCellRule> cells)
        {
            if (cells.Count == 0)
            {
                return "-";
            }
            var sb = new System.Text.StringBuilder();
            // Cells past MaxCells are not written.
            for (int i = 0; i < cells.Count && i < MaxCells; i++)
            {
                DropCellRule c = cells[i];
                if (i > 0)
                {
                    sb.Append('/');
                }
                sb.Append(c.Item).Append('*').Append(c.Min).Append('*').Append(c.Max)
                    .Append('*').Append(c.Chance.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // Null is invalid; a valid empty list reads as an empty list, not a missing rule,
        // which is what lets a creature drop nothing.
        internal static System.Collections.Generic.List<DropCellRule> Decode(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var cells = new System.Collections.Generic.List<DropCellRule>();
            // "-" means an empty list, so a creature can be set to drop nothing.
            if (text.Trim() == "-")
            {
                return cells;
            }
            foreach (string raw in text.Split('/'))
            {
                string[] f = raw.Split('*');
                if (f.Length != 4 || f[0].Trim().Length == 0
                    || !int.TryParse(f[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int min)
                    || !int.TryParse(f[2].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int max)
                    || !float.TryParse(f[3].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float chance))
                {
                    // One malformed cell rejects the whole text instead of keeping part of it.
                    return null;
                }
                // Cells past MaxCells are still parsed but not kept.
                if (cells.Count < MaxCells)
                {
                    cells.Add(new DropCellRule(f[0].Trim(), min, max, chance));
                }
            }
            return cells;
        }

        // Keys lowered so the editor and the stored table never disagree about a prefab.
        internal static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DropCellRule>> ParseTable(string raw)
        {
            var rules = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DropCellRule>>(System.StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw))
            {
                return rules;
            }
            foreach (string segment in raw.Split(';'))
            {
                int eq = segment.IndexOf('=');
                // A segment with no "=" or with an empty key is skipped. A prefab whose cells fail
                // to decode is also left out. A later duplicate key overwrites an earlier one.
                if (eq <= 0)
                {
                    continue;
                }
                System.Collections.Generic.List<DropCellRule> cells = Decode(segment.Substring(eq + 1).Trim());
                if (cells != null)
                {
                    rules[segment.Substring(0, eq).Trim().ToLowerInvariant()] = cells;
                }
            }
            return rules;
        }

        internal static string FormatTable(System.Collections.Generic.IDictionary<string, System.Collections.Generic.List<DropCellRule>> rules)
        {
            // Null is returned for an empty table, not "".
            if (rules.Count == 0)
            {
                return null;
            }
            // Keys are sorted by ordinal order, so the same rules always give the same text. Two
            // keys that differ only in case collapse into one.
            var ordered = new System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.List<DropCellRule>>(System.StringComparer.Ordinal);
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<DropCellRule>> pair in rules)
            {
                ordered[pair.Key.ToLowerInvariant()] = pair.Value;
            }
            var sb = new System.Text.StringBuilder();
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<DropCellRule>> pair in ordered)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(pair.Key).Append('=').Append(Encode(pair.Value));
            }
            return sb.ToString();
        }

        // Equal cell by cell, in the same order.
        internal static bool Same(System.Collections.Generic.List<DropCellRule> a, System.Collections.Generic.List<DropCellRule> b)
        {
            // Null never matches, not even another null. The comparison is order sensitive, so the
            // same cells in a different order differ.
            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }

    // Status effects that can be put on a creature. The name is only for people to read.
    internal static class Effects
    {
        internal const string Good = "fx.cat_good";
        internal const string Powers = "fx.cat_powers";
        internal const string Bad = "fx.cat_bad";
        internal static readonly string[] Categories = { Good, Powers, Bad };

        internal static readonly System.Collections.Generic.List<Entry> All =
            new System.Collections.Generic.List<Entry>();

        private static ObjectDB readFrom;
        private static int readCount = -1;

        // A different game's ObjectDB recounts from zero, so the list of the one left
        // behind must not stand for it.
        internal static void Forget()
        {
            // Clearing readFrom makes the next Refresh rebuild even when the count happens to
            // match.
            readFrom = null;
        }

        internal static void Refresh()
        {
            ObjectDB db = ObjectDB.instance;
            // The list is rebuilt only for a new ObjectDB or a change in its effect count.
            if (!db || (ReferenceEquals(db, readFrom) && db.m_StatusEffects.Count == readCount))
            {
                return;
            }
            readFrom = db;
            readCount = db.m_StatusEffects.Count;
            All.Clear();
            foreach (StatusEffect effect in db.m_StatusEffects)
            {
                if (!effect)
                {
                    continue;
                }
                string name = string.IsNullOrEmpty(effect.m_name) || Localization.instance == null
                    ? "" : Localization.instance.Localize(effect.m_name);
                // A missing translation or one still in brackets falls back to the asset name.
                if (string.IsNullOrEmpty(name) || name.StartsWith("["))
                {
                    name = effect.name;
                }
                All.Add(new Entry()
                {
                    Asset = effect.name,
                    Name = name,
                    Hash = effect.name.GetStableHashCode(),
                    Duration = effect.m_ttl,
                    Icon = effect.m_icon,
                    Category = effect.name.StartsWith("GP_") ? Powers
                        : (BadTypes.Contains(effect.GetType().Name) || BadNames.Contains(effect.name)) ? Bad : Good
                });
            }
            All.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
        }

        internal sealed class Entry
        {
            internal string Asset;
            internal string Name;
            internal string Category;
            internal int Hash;
            internal float Duration;
            internal UnityEngine.Sprite Icon;
        }

        internal static void Apply(Entry entry, Character target, float duration)
        {
            Apply(entry.Hash, entry.Name, target, duration);
        }

        internal static void Apply(int hash, string name, Character target, float duration)
        {
            SEMan sem = target ? target.GetSEMan() : null;
            if (sem == null)
            {
                return;
            }
            sem.AddStatusEffect(hash, true, 0, 0f, -1);
            // The duration is only changed on a target this client owns. Otherwise the effect
            // keeps its own length and the log leaves out the seconds.
            StatusEffect applied = Owned(target) ? sem.GetStatusEffect(hash) : null;
            if (applied && duration > 0f)
            {
                applied.m_ttl = duration;
                applied.ResetTime();
            }
            Commands.AddLog("<color=#8a857c>» " + L.F("log.effect", name, Name(target))
                + (duration > 0f && applied ? ", " + L.F("unit.seconds", UnityEngine.Mathf.RoundToInt(duration)) : "") + "</color>");
        }

        internal static void Remove(StatusEffect effect, Character target)
        {
            // Only the owner of the target removes the effect.
            if (!target || !Owned(target))
            {
                return;
            }
            target.GetSEMan().RemoveStatusEffect(effect, false);
        }

        internal static bool Owned(Character target)
        {
            ZNetView view = target ? target.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.IsOwner();
        }

        internal static string Name(Character target)
        {
            if (!target)
            {
                return "—";
            }
            if (ReferenceEquals(target, Player.m_localPlayer))
            {
                return L.T("fx.you");
            }
            if (target is Player player)
            {
                return player.GetPlayerName();
            }
            return Localization.instance == null ? target.m_name : Localization.instance.Localize(target.m_name);
        }

        // Status effect types and asset names counted as harmful.
        private static readonly System.Collections.Generic.HashSet<string> BadTypes =
            new System.Collections.Generic.HashSet<string>
            {
                "SE_Burning", "SE_Frost", "SE_Harpooned", "SE_Poison", "SE_Puke", "SE_Smoke", "SE_Wet"
            };
        private static readonly System.Collections.Generic.HashSet<string> BadNames =
            new System.Collections.Generic.HashSet<string>
            {
                "Cold", "Freezing", "Encumbered", "Tared", "Wet", "Smoked", "Burning",
                "Poison", "Frost", "Lightning", "Spirit", "Slimed", "Staggering"
            };
    }

    // Keeps the world loaded around the camera while free flying, holding the player in
    // place until the camera has returned and the ground where they stand has loaded.
    internal static class FreeFlyLoader
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, float> MaxAirAltitude =
            HarmonyLib.AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        private static Player held;
        private static ZNetView heldView;
        private static UnityEngine.Rigidbody heldBody;
        private static UnityEngine.Vector3 anchor;
        private static bool cameraLeads;
        private static float returnedAt;

        internal static string Note { get; private set; }

        internal static string Unavailable()
        {
            return Console.instance == null || !Console.instance.IsCheatsEnabled()
                ? L.T("freefly.need_cheats") : null;
        }

        // Called every frame whatever else is up, so the player is always handed back.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // "held != null" checks the C# reference, while "!held" also catches a destroyed
            // player. In either case, or with a different local player, the hold is dropped
            // without Release.
            if (held != null && (!held || !ReferenceEquals(held, player)))
            {
                Forget();
            }
            bool lead = player && WantsLead(player);
            if (lead && !cameraLeads)
            {
                // A player still held from the last flight keeps the first anchor, so flying again
                // before release does not re-anchor them mid-air.
                if (held == null)
                {
                    Grab(player);
                }
                cameraLeads = true;
            }
            else if (!lead && cameraLeads)
            {
                cameraLeads = false;
                // This starts the release countdown.
                returnedAt = UnityEngine.Time.time;
            }
            // Once the camera is back, the player is let go when the area at the anchor is
            // ready, or after a while regardless.
            if (held != null && !cameraLeads)
            {
                float since = UnityEngine.Time.time - returnedAt;
                // The player waits at least 0.5 seconds and for the area to be ready, but never
                // past 15 seconds. Death or a teleport ends the hold at once.
                if ((since > 0.5f && ZNetScene.instance && ZNetScene.instance.IsAreaReady(anchor))
                    || since > 15f || held.IsDead() || held.IsTeleporting())
                {
                    Release();
                }
            }
        }

        private static bool WantsLead(Player player)
        {
            // The note is cleared every frame, so it only shows while the reason holds.
            Note = null;
            if (!GameCamera.InFreeFly() || !Plugin.FreeFlyLoadsWorld.Value || Unavailable() != null)
            {
                return false;
            }
            if (player.IsDead() || player.IsTeleporting())
            {
                return false;
            }
            // Already leading, so the checks below only decide whether it may start.
            if (cameraLeads)
            {
                // Once leading, being attached or on a ship no longer stops it. Only leaving free
                // fly, the setting, cheats, death or a teleport do.
                return true;
            }
            // An attached player or one standing on a ship is not held in place.
            if (player.IsAttached() || player.GetStandingOnShip() != null)
            {
                Note = L.T("freefly.attached");
                return false;
            }
            return true;
        }

        private static void Grab(Player player)
        {
            held = player;
            heldView = player.GetComponent<ZNetView>();
            heldBody = player.GetComponent<UnityEngine.Rigidbody>();
            anchor = player.transform.position;
        }

        private static void Release()
        {
            if (held)
            {
                // The recorded air altitude is set to the current height, so the time spent held
                // adds no height to a fall.
                MaxAirAltitude(held) = held.transform.position.y;
            }
            Forget();
        }

        private static void Forget()
        {
            // The anchor and returnedAt are left as they are. Grab and the return path overwrite
            // them before they are read again.
            held = null;
            heldView = null;
            heldBody = null;
            cameraLeads = false;
        }

        internal static void Hold()
        {
            // The player is not pinned during a teleport, so the teleport can move them.
            if (!held || held.IsTeleporting())
            {
                return;
            }
            held.transform.position = anchor;
            if (heldBody)
            {
                // Velocity is zeroed so no movement builds up while pinned to the anchor.
                heldBody.linearVelocity = UnityEngine.Vector3.zero;
                heldBody.angularVelocity = UnityEngine.Vector3.zero;
            }
        }

        // Moves the network's reference point to the camera while it leads.
        internal static void MoveReference()
        {
            if (cameraLeads && ZNet.instance && GameCamera.instance)
            {
                // This runs only while the camera leads. After that the player is the reference
                // point again.
                ZNet.instance.SetReferencePosition(GameCamera.instance.transform.position);
            }
        }

        internal static void KeepHeld(System.Collections.Generic.List<ZDO> nearObjects)
        {
            if (held == null || !heldView)
            {
                return;
            }
            ZDO zdo = heldView.GetZDO();
            if (zdo != null)
            {
                // The held player's object is kept among the near objects while the reference
                // point follows the camera away.
                nearObjects.Add(zdo);
            }
        }
    }
}
