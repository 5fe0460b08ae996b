// Stand-in for Valheim's player, item and creature console commands, and the `game` verbs for what
// the game does by itself to the player and the creatures (README: "The example host"). Each
// command changes only the state the panel reads back and says what it did.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Stubs
{
    public static class ValheimGameplay
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// Registers the console commands and the `game` verbs and sets the game's switches back to
        /// a fresh start; the content calls this on load.
        public static void Register()
        {
            Player.m_debugMode = false;
            Character.DPSDebug = false;
            InventoryGui.Shown = StoreGui.Shown = Hud.UserHidden = false;

            Command("god", true, a => Switch(a, p => p.GodMode, (p, on) => p.GodMode = on, "God mode"));
            Command("ghost", true, a => Switch(a, p => p.GhostMode, (p, on) => p.GhostMode = on, "Ghost mode"));
            Command("fly", true, a => Switch(a, p => p.DebugFly, (p, on) => p.DebugFly = on, "Fly"));
            Command("nocost", true, a => Switch(a, p => p.NoPlacementCost, (p, on) => p.NoPlacementCost = on, "No placement cost"));
            Command("debugmode", true, a => Switch(a, p => Player.m_debugMode, (p, on) => Player.m_debugMode = on, "Debug mode"));
            Command("dpsdebug", true, a => Switch(a, p => Character.DPSDebug, (p, on) => Character.DPSDebug = on, "DPS debug"));
            Command("heal", true, a => WithPlayer(Heal));
            Command("puke", true, a => WithPlayer(Puke));
            Command("repairall", true, a => WithPlayer(RepairAll));
            Command("raiseskill", true, a => WithPlayer(p => RaiseSkill(p, a)));
            Command("resetskill", true, a => WithPlayer(p => ResetSkill(p, a)));
            Command("resetcharacter", false, a => WithPlayer(ResetCharacter));
            Command("model", false, a => WithPlayer(p => SetModel(p, a)));
            Command("hair", false, a => WithPlayer(p => SetStyle(p, a, "Hair", (q, s) => q.Hair = s)));
            Command("beard", false, a => WithPlayer(p => SetStyle(p, a, "Beard", (q, s) => q.Beard = s)));
            Command("itemset", true, a => WithPlayer(p => ItemSet(p, a)));
            Command("addstatus", true, a => WithPlayer(p => AddStatus(p, a)));
            Command("clearstatus", true, a => WithPlayer(ClearStatus));
            Command("spawn", true, a => WithPlayer(p => Spawn(p, a)));
            Command("tame", true, a => WithPlayer(Tame));
            Command("killall", true, a => Kill(true));
            Command("killenemies", true, a => Kill(false));
            Command("removedrops", true, a => RemoveDrops());
            Command("stopfire", true, a => WithPlayer(StopFire));
            Command("forcedelete", true, a => WithPlayer(p => ForceDelete(p, a)));

            Verb("hurt-player", HurtPlayer);
            Verb("use-stamina", a => WithPlayer(p => Use(p, a, "stamina")));
            Verb("use-eitr", a => WithPlayer(p => Use(p, a, "eitr")));
            Verb("pick-up", a => WithPlayer(p => PickUp(p, a)));
            Verb("inventory", a => WithPlayer(Inventory));
            Verb("look-at", a => WithPlayer(p => LookAt(p, a)));
            Verb("creature-arrives", a => WithPlayer(p => CreatureArrives(p, a)));
            Verb("use-power", a => WithPlayer(UsePower));
            Verb("wear-gear", a => WithPlayer(p => WearGear(p, a)));
            Verb("build", a => WithPlayer(p => Build(p, a)));
            Verb("demolish", a => WithPlayer(p => p.TryRemove()));
            Verb("open-chest", a => WithPlayer(OpenChest));
            Verb("ward", a => WithPlayer(p => Ward(p, a)));
            Verb("language", Language);
            PieceGameplay.Register();
        }

        private static void Command(string name, bool cheat, Func<string[], string> run) => ValheimCommands.Add(name, cheat, false, false, run);

        private static void Verb(string name, Func<string[], string> run) => Host.GameVerbs[name] = run;

        private static string WithPlayer(Func<Player, string> run) => Player.m_localPlayer ? run(Player.m_localPlayer) : "No local player";

        private static float Number(string[] a, int i, float fallback)
            => a.Length > i && float.TryParse(a[i], NumberStyles.Float, Invariant, out float v) ? v : fallback;

        private static string Text(float value) => value.ToString("0.#", Invariant);

        private static IEnumerable<Character> Creatures => Character.All.Where(c => !(c is Player) && !c.IsDead());

        // ---- Switches: no word toggles, `on`/`off` set

        private static string Switch(string[] a, Func<Player, bool> get, Action<Player, bool> set, string what)
            => WithPlayer(p =>
            {
                bool on = a.Length > 0 ? a[0] == "on" || a[0] == "1" || a[0] == "true" : !get(p);
                set(p, on);
                return what + (on ? " on" : " off");
            });

        // ---- The character

        private static string Heal(Player p)
        {
            p.Health = p.MaxHealth;
            p.Stamina = p.MaxStamina;
            p.Eitr = p.MaxEitr;
            return $"Healed: health {Text(p.Health)}, stamina {Text(p.Stamina)}, eitr {Text(p.Eitr)}";
        }

        private static string Puke(Player p)
        {
            int eaten = p.Foods.Count;
            p.Foods.Clear();
            p.Health = Mathf.Min(p.Health, p.MaxHealth);
            var puke = ObjectDB.instance ? ObjectDB.instance.m_StatusEffects.FirstOrDefault(e => e is SE_Puke) : null;
            if (puke) p.GetSEMan().AddStatusEffect(puke.NameHash, true);
            return $"{p.GetPlayerName()} threw up: {eaten} eaten foods gone, max health {Text(p.MaxHealth)}";
        }

        private static string RepairAll(Player p)
        {
            int repaired = 0;
            foreach (var item in p.GetInventory().GetAllItems().Where(i => i.m_equipped && i.m_durability < i.GetMaxDurability()))
            {
                item.m_durability = item.GetMaxDurability();
                repaired++;
            }
            return $"Repaired {repaired} items";
        }

        private static string RaiseSkill(Player p, string[] a)
        {
            var types = Skills.Named(a.Length > 0 ? a[0] : "").ToList();
            if (types.Count == 0 || a.Length < 2) return "Usage: raiseskill SKILL AMOUNT";
            float amount = Number(a, 1, 0f);
            foreach (var type in types) p.GetSkills().Set(type, p.GetSkills().GetSkillLevel(type) + amount);
            return types.Count == 1
                ? $"Skill {types[0]} raised by {Text(amount)} to {Text(p.GetSkills().GetSkillLevel(types[0]))}"
                : $"All skills raised by {Text(amount)}";
        }

        private static string ResetSkill(Player p, string[] a)
        {
            var types = Skills.Named(a.Length > 0 ? a[0] : "").ToList();
            if (types.Count == 0) return "Usage: resetskill SKILL";
            foreach (var type in types) p.GetSkills().Set(type, 0f);
            return types.Count == 1 ? $"Skill {types[0]} reset" : "All skills reset";
        }

        /// Skills, known recipes and what the character has found go; inventory, gear and builds stay.
        private static string ResetCharacter(Player p)
        {
            p.GetSkills().Clear();
            p.KnownRecipes.Clear();
            p.Uniques.Clear();
            p.GuardianPower = "";
            p.m_guardianPowerCooldown = 0f;
            return $"Character {p.GetPlayerName()} reset: skills, recipes and discoveries cleared";
        }

        private static string SetModel(Player p, string[] a)
        {
            if (a.Length == 0 || (a[0] != "0" && a[0] != "1")) return "Usage: model 0|1";
            p.SetPlayerModel(int.Parse(a[0], Invariant));
            return $"Model set to {a[0]}";
        }

        private static string SetStyle(Player p, string[] a, string kind, Action<Player, string> set)
        {
            string name = a.Length > 0 ? a[0] : "";
            bool known = ObjectDB.instance && ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, kind).Any(i => i.gameObject.name == name);
            if (!known) return $"No {kind.ToLowerInvariant()} named {name}";
            set(p, name);
            return $"{kind} set to {name}";
        }

        private static string ItemSet(Player p, string[] a)
        {
            if (a.Length == 0 || !ItemSets.instance) return "Usage: itemset NAME [keep]";
            bool keep = a.Skip(1).Any(w => w.Equals("keep", StringComparison.OrdinalIgnoreCase));
            return ItemSets.instance.Give(a[0], keep);
        }

        private static string AddStatus(Player p, string[] a)
        {
            var effect = a.Length > 0 && ObjectDB.instance ? ObjectDB.instance.m_StatusEffects.FirstOrDefault(e => e && e.name.Equals(a[0], StringComparison.OrdinalIgnoreCase)) : null;
            if (!effect) return "Usage: addstatus NAME (an effect ObjectDB knows)";
            p.GetSEMan().AddStatusEffect(effect.NameHash, true);
            return $"Status effect {effect.name} added";
        }

        private static string ClearStatus(Player p)
        {
            int count = p.GetSEMan().GetStatusEffects().Count;
            p.GetSEMan().RemoveAll();
            return $"Removed {count} status effects";
        }

        // ---- Creatures and objects

        /// `spawn PREFAB [amount] [level]`: items or creatures two metres ahead.
        private static string Spawn(Player p, string[] a)
        {
            string name = a.Length > 0 ? a[0] : "";
            var prefab = (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null) ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null);
            if (!prefab) return $"No prefab named {name}";
            int amount = Math.Max(1, (int)Number(a, 1, 1)), level = Math.Max(1, (int)Number(a, 2, 1));
            var at = p.transform.position + p.transform.forward * 2f + Vector3.up;
            for (int i = 0; i < amount; i++)
            {
                var made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                var character = made.GetComponent<Character>();
                if (character && level > 1) character.SetLevel(level);
            }
            return $"Spawned {name} x{amount}" + (level > 1 ? $" at level {level}" : "");
        }

        private static string Tame(Player p)
        {
            int tamed = 0;
            foreach (var creature in Creatures.Where(c => Vector3.Distance(c.transform.position, p.transform.position) <= 20f).ToList())
            {
                var tameable = creature.GetComponent<Tameable>();
                if (!tameable || creature.Tamed) continue;
                tameable.TameNow();
                tamed++;
            }
            return $"Tamed {tamed} creatures";
        }

        /// Every loaded creature dies; enemies only leaves tamed ones alone.
        private static string Kill(bool all)
        {
            var victims = Creatures.Where(c => all || !c.Tamed).ToList();
            foreach (var creature in victims) creature.Die();
            return $"Killed {victims.Count} {(all ? "creatures" : "monsters")}";
        }

        private static string RemoveDrops()
        {
            var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            foreach (var drop in drops)
            {
                if (ZNetScene.instance) ZNetScene.instance.Destroy(drop.gameObject);
                else UnityEngine.Object.Destroy(drop.gameObject);
            }
            return $"Removed {drops.Length} item drops";
        }

        /// Puts out what burns around: the burning effects on characters within 50 m.
        private static string StopFire(Player p)
        {
            int put = 0;
            foreach (var character in Character.All.Where(c => Vector3.Distance(c.transform.position, p.transform.position) <= 50f))
                foreach (var burning in character.GetSEMan().GetStatusEffects().Where(e => e is SE_Burning).ToList())
                {
                    character.GetSEMan().RemoveStatusEffect(burning);
                    put++;
                }
            return $"Put out {put} fires";
        }

        /// `forcedelete [RADIUS] [NAME]`: every networked object but players within the radius
        /// (default 5 m) whose name contains NAME (any letter case).
        private static string ForceDelete(Player p, string[] a)
        {
            float radius = Number(a, 0, 5f);
            string filter = a.Length > 1 ? a[1] : "";
            int deleted = 0;
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (!view.IsValid() || view.GetComponentInParent<Player>() || Vector3.Distance(view.transform.position, p.transform.position) >= radius) continue;
                if (filter.Length > 0 && view.gameObject.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (ZNetScene.instance) ZNetScene.instance.Destroy(view.gameObject);
                else UnityEngine.Object.Destroy(view.gameObject);
                deleted++;
            }
            return $"Deleted {deleted} objects within {Text(radius)} m" + (filter.Length > 0 ? $" named *{filter}*" : "");
        }

        // ---- What the game does by itself (`game VERB ARGS`)

        /// `hurt-player NAME AMOUNT`: an enemy hits that player.
        private static string HurtPlayer(string[] a)
        {
            var player = Player.GetAllPlayers().FirstOrDefault(p => a.Length > 0 && p.GetPlayerName() == a[0]);
            if (!player) return $"no player named {(a.Length > 0 ? a[0] : "")} here";
            float before = player.Health;
            player.Damage(Number(a, 1, 10f));
            return $"{player.GetPlayerName()} is hit: health {Text(before)} -> {Text(player.Health)}"
                   + (player.InGodMode() ? " (god mode)" : "") + (player.IsDead() ? ", dead" : "");
        }

        /// `use-stamina N` / `use-eitr N`: the player runs, swings, casts.
        private static string Use(Player p, string[] a, string what)
        {
            float amount = Number(a, 0, 10f);
            if (what == "stamina") p.UseStamina(amount);
            else p.UseEitr(amount);
            float left = what == "stamina" ? p.Stamina : p.Eitr;
            float max = what == "stamina" ? p.MaxStamina : p.MaxEitr;
            return $"{p.GetPlayerName()} uses {Text(amount)} {what}: {Text(left)} of {Text(max)} left";
        }

        /// `pick-up PREFAB COUNT`: the player picks items up from the ground.
        private static string PickUp(Player p, string[] a)
        {
            var prefab = a.Length > 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(a[0]) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return $"no item named {(a.Length > 0 ? a[0] : "")}";
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Max(1, (int)Number(a, 1, 1));
            int count = item.m_stack;
            bool all = p.GetInventory().AddItem(item);
            return $"{p.GetPlayerName()} picks up {count} {prefab.name}{(all ? "" : " (not all fit)")}: carries "
                   + $"{Text(p.GetInventory().TotalWeight)} of {Text(p.MaxCarryWeight)}, {(p.IsEncumbered() ? "encumbered" : "not encumbered")}";
        }

        /// `inventory`: the local player's stacks, row by row (name, amount, quality, grid place),
        /// and the carried weight.
        private static string Inventory(Player p)
        {
            var inventory = p.GetInventory();
            var stacks = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i =>
                $"\n  {Localization.instance?.Localize(i.m_shared.m_name) ?? i.m_shared.m_name} ({i.PrefabName}) x{i.m_stack}, quality {i.m_quality}, at {i.m_gridPos.x},{i.m_gridPos.y}"
                + (i.m_equipped ? ", equipped" : ""));
            return $"{p.GetPlayerName()}'s inventory ({inventory.GetWidth()} x {inventory.GetHeight()}, {inventory.GetAllItems().Count} stacks), "
                   + $"carrying {Text(inventory.TotalWeight)} of {Text(p.MaxCarryWeight)}:" + string.Concat(stacks);
        }

        /// `look-at PREFAB` (or `none`): the creature the player's crosshair rests on, and whether
        /// its AI's last step moved it.
        private static string LookAt(Player p, string[] a)
        {
            string name = a.Length > 0 ? a[0] : "none";
            p.Hovering = Creatures.Where(c => Utils.GetPrefabName(c.gameObject) == name)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
            var ai = p.Hovering ? p.Hovering.GetComponent<BaseAI>() : null;
            return p.Hovering ? $"{p.GetPlayerName()} looks at {p.Hovering.DisplayName}" + (ai ? ai.Moving ? ", which moves" : ", which stands still" : "")
                : $"{p.GetPlayerName()} looks at nothing";
        }

        /// `creature-arrives PREFAB [DISTANCE]`: a creature walks up to the player.
        private static string CreatureArrives(Player p, string[] a)
        {
            var prefab = a.Length > 0 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(a[0]) : null;
            if (!prefab || !prefab.GetComponent<Character>()) return $"no creature named {(a.Length > 0 ? a[0] : "")}";
            var at = p.transform.position + p.transform.forward * Number(a, 1, 6f);
            var creature = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            return $"{creature.DisplayName} arrives {Text(Number(a, 1, 6f))} m from {p.GetPlayerName()}";
        }

        private static string UsePower(Player p)
        {
            if (string.IsNullOrEmpty(p.GuardianPower)) return $"{p.GetPlayerName()} has no forsaken power";
            if (p.m_guardianPowerCooldown > 0f) return $"{p.GuardianPower} is not ready: {Text(p.m_guardianPowerCooldown)} s left";
            var power = ObjectDB.instance ? ObjectDB.instance.m_StatusEffects.FirstOrDefault(e => e && e.name == p.GuardianPower) : null;
            if (power) p.GetSEMan().AddStatusEffect(power.NameHash, true);
            p.m_guardianPowerCooldown = 1200f;
            return $"{p.GetPlayerName()} uses {p.GuardianPower}; ready again in 1200 s";
        }

        /// `wear-gear N`: the equipped items lose N durability in a fight.
        private static string WearGear(Player p, string[] a)
        {
            float amount = Number(a, 0, 10f);
            var gear = p.GetInventory().GetAllItems().Where(i => i.m_equipped).ToList();
            foreach (var item in gear) item.m_durability = Mathf.Max(0f, item.m_durability - amount);
            return string.Join(", ", gear.Select(i => $"{i.PrefabName} {Text(i.m_durability)}/{Text(i.GetMaxDurability())}"));
        }

        /// `build PIECE`: the player builds the hammer's piece two metres ahead.
        private static string Build(Player p, string[] a)
        {
            var piece = ObjectDB.instance ? ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>())
                .Where(d => d && d.m_itemData.m_shared.m_buildPieces).SelectMany(d => d.m_itemData.m_shared.m_buildPieces.m_pieces)
                .FirstOrDefault(go => go && a.Length > 0 && go.name == a[0]) : null;
            if (!piece) return $"no piece named {(a.Length > 0 ? a[0] : "")}";
            p.SelectedPiece = piece.GetComponent<Piece>();
            return p.TryBuild();
        }

        /// `open-chest`: the player opens the nearest chest within 5 m.
        private static string OpenChest(Player p)
        {
            var chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => Vector3.Distance(c.transform.position, p.transform.position) <= 5f)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
            return chest ? chest.Open(p) : "no chest within 5 m";
        }

        /// `ward [DISTANCE]`: another player puts a ward (radius 10 m) that far from the player.
        private static string Ward(Player p, string[] a)
        {
            var ward = new GameObject("guard_stone");
            ward.transform.position = p.transform.position + p.transform.forward * Number(a, 0, 3f);
            ward.AddComponent<ZNetView>();
            var area = ward.AddComponent<PrivateArea>();
            area.Radius = 10f;
            area.Owner = -1;
            return $"another player placed a ward {Text(Number(a, 0, 3f))} m from {p.GetPlayerName()}";
        }

        /// `language NAME`: the game's language setting changes (English, Russian, ...).
        private static string Language(string[] a)
        {
            if (Localization.instance == null || a.Length == 0) return "usage: language NAME";
            Localization.instance.SetLanguage(a[0]);
            return $"the game's language is now {a[0]}";
        }
    }
}
