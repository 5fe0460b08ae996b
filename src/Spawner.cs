/*
 * Builds two sorted catalogues, one of items and one of creatures, from the live ObjectDB and
 * ZNetScene, and creates those things near the local player. Refresh compares the current
 * instances and their prefab counts with the ones last read, rereads only what changed, and bumps
 * Version each time so the window knows to rebuild. ReadItems first collects names from recipe
 * results, fermenter conversions and non-player humanoid gear, which decide whether an item is
 * hidden under Dev or filed as a mead; every other item gets its tab from ItemCategory. GiveItem
 * splits an amount into stacks for the inventory or the ground, SpawnCreatures instantiates copies
 * around a point ahead of the player, and RepairInventory fixes or removes inventory items whose
 * variant has no icon.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>
    /// The things you can create: every item prefab and creature prefab known to the running
    /// game, read from the live ObjectDB / ZNetScene (so it follows mods), grouped in tabs.
    /// </summary>
    internal static class Spawner
    {
        /// <summary>
        /// The instances and prefab counts last read; the counts start at -1, so a first Refresh
        /// rereads whenever an instance exists.
        /// </summary>
        private static ObjectDB itemsFrom;
        private static ZNetScene creaturesFrom;
        private static int itemsCount = -1;
        private static int creaturesCount = -1;

        /// <summary>Bumped on every refresh; the window rebuilds its rows when it changes.</summary>
        internal static int Version;

        /// <summary>
        /// Clearing the references makes the next Refresh reread both lists even when the same
        /// instances come back with unchanged counts, because a null reference never equals a live
        /// instance.
        /// </summary>
        internal static void Forget()
        {
            itemsFrom = null;
            creaturesFrom = null;
        }

        internal static void Refresh()
        {
            ObjectDB objects = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            // True only when a scene exists and differs from the one last read, or its prefab
            // count has changed; with no scene, Monsters keeps its last contents.
            bool sceneNew = scene && (scene != creaturesFrom || scene.m_prefabs.Count != creaturesCount);
            if (objects)
            {
                // mods that patch ObjectDB while the game runs grow the list after the first open
                if (sceneNew || objects != itemsFrom || objects.m_items.Count != itemsCount)
                {
                    // Items are also reread when the scene is new, because ReadItems uses the
                    // scene's fermenters and humanoids to choose the Dev and Meads tabs.
                    itemsFrom = objects;
                    itemsCount = objects.m_items.Count;
                    ReadItems(objects, scene);
                    // One Refresh can bump Version twice, so callers should only test whether it
                    // changed, not by how much.
                    Version++;
                }
            }
            if (sceneNew)
            {
                creaturesFrom = scene;
                creaturesCount = scene.m_prefabs.Count;
                ReadCreatures(scene);
                Version++;
            }
        }

        private static void ReadItems(ObjectDB db, ZNetScene scene)
        {
            // The list is cleared and refilled in place, so any holder of the Items reference sees
            // the new contents.
            Items.Clear();

            // items that something produces: the result of any recipe and anything a
            // fermenter turns into; apart from that, the fermenter inputs and the gear
            // that non-player humanoids carry
            HashSet<string> used = new HashSet<string>();
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe && recipe.m_item) used.Add(recipe.m_item.gameObject.name);
            }
            HashSet<string> fermenting = new HashSet<string>();
            HashSet<string> gear = new HashSet<string>();
            if (scene)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (!prefab) continue;
                    Fermenter vat = prefab.GetComponent<Fermenter>();
                    if (vat && vat.m_conversion != null)
                    {
                        foreach (Fermenter.ItemConversion conversion in vat.m_conversion)
                        {
                            // A conversion with no input is skipped whole, so its output is not
                            // counted as produced either.
                            if (conversion?.m_from)
                            {
                                fermenting.Add(conversion.m_from.gameObject.name);
                                used.Add(conversion.m_to ? conversion.m_to.gameObject.name : "");
                            }
                        }
                    }
                    Humanoid humanoid = prefab.GetComponent<Humanoid>();
                    // Player is excluded so that only gear carried by creatures and NPCs can hide
                    // an item.
                    if (humanoid && !(humanoid is Player)) AddGear(humanoid, gear);
                }
            }

            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                // Prefabs without an ItemDrop or shared data are skipped, so Items can be shorter
                // than m_items.
                if (!drop || drop.m_itemData?.m_shared == null) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

                // Customization items are left out of the list entirely rather than filed under
                // Dev.
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Customization) continue;
                Sprite icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                string name = Name(shared.m_name, drop.gameObject.name);
                // not a usable item: no icon, no translated name, or creature gear that nothing produces
                bool hidden = !icon || Name(shared.m_name, "") == ""
                              || gear.Contains(drop.gameObject.name) && !used.Contains(drop.gameObject.name);
                // Tab precedence is hidden first, then fermenter input, then ItemCategory; for
                // example, a Material-type item that goes into a fermenter lands under Meads.
                // MaxStack and MaxQuality are floored at 1, so a prefab with a stack size of 0
                // still gives 1.
                Items.Add(new Entry
                {
                    Prefab = drop.gameObject.name, Object = drop.gameObject, Name = name, Icon = icon,
                    Category = hidden ? Dev : fermenting.Contains(drop.gameObject.name) ? Meads : ItemCategory(shared),
                    MaxStack = Mathf.Max(1, shared.m_maxStackSize), MaxQuality = Mathf.Max(1, shared.m_maxQuality)
                });
            }
            // Sorts by display name in the current culture; List.Sort is unstable, so entries with
            // equal names may come out in any order.
            Items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
        }

        /// <summary>
        /// Records the prefab name of every item a humanoid may carry: default items, the random
        /// weapon, armor and shield pools, every random set and the unarmed weapon. Null arrays,
        /// null sets and destroyed entries are skipped.
        /// </summary>
        private static void AddGear(Humanoid humanoid, HashSet<string> gear)
        {
            void add(GameObject item)
            {
                if (item) gear.Add(item.name);
            }
            void all(GameObject[] items)
            {
                if (items != null) foreach (GameObject item in items) add(item);
            }
            all(humanoid.m_defaultItems);
            all(humanoid.m_randomWeapon);
            all(humanoid.m_randomArmor);
            all(humanoid.m_randomShield);
            if (humanoid.m_randomSets != null)
                foreach (Humanoid.ItemSet itemSet in humanoid.m_randomSets) if (itemSet != null) all(itemSet.m_items);
            if (humanoid.m_unarmedWeapon) add(humanoid.m_unarmedWeapon.gameObject);
        }

        /// <summary>
        /// Lists every scene prefab with a Character component other than Player. Boss characters
        /// go under Bosses and the rest under Creatures. Tameable is true when the prefab has a
        /// Tameable component.
        /// </summary>
        private static void ReadCreatures(ZNetScene scene)
        {
            Monsters.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Character character = prefab ? prefab.GetComponent<Character>() : null;
                if (!character || character is Player) continue;
                Monsters.Add(new Entry
                {
                    Prefab = prefab.name, Object = prefab,
                    Name = Name(character.m_name, prefab.name),
                    Category = character.m_boss ? Bosses : Creatures,
                    Icon = TrophyIcon(prefab),
                    Tameable = prefab.GetComponent<Tameable>()
                });
            }
            Monsters.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
        }

        /// <summary>
        /// Returns the first icon of the first drop that is a Trophy-type item with a non-empty
        /// icon array, or null when the prefab has no drop table or no such drop.
        /// </summary>
        private static Sprite TrophyIcon(GameObject prefab)
        {
            CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
            if (!drops || drops.m_drops == null) return null;
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                ItemDrop item = drop?.m_prefab ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = item ? item.m_itemData?.m_shared : null;
                if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                    && shared.m_icons != null && shared.m_icons.Length > 0) return shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Covers every tab that ReadItems and ItemCategory can assign, in this order.
        /// </summary>
        internal static readonly string[] ItemCategories =
        {
            Melee, Ranged, Magic, Ammo, Shields, Armor, Tools, Food, Meads, Materials, Trophies, Misc, Dev
        };
        /// <summary>
        /// Tameable is never stored as a Category; Entry.In matches it through the Tameable flag.
        /// </summary>
        internal static readonly string[] CreatureCategories = { Bosses, Creatures, Tameable };
        internal static readonly List<Entry> Items = new List<Entry>();
        internal static readonly List<Entry> Monsters = new List<Entry>();

        /// <summary>
        /// These strings serve both as tab ids and as Entry.Category values, and they are compared
        /// by value.
        /// </summary>
        internal const string Melee = "cat.melee", Ranged = "cat.ranged", Magic = "cat.magic";
        internal const string Ammo = "cat.ammo", Shields = "cat.shields", Armor = "cat.armor";
        internal const string Tools = "cat.tools", Food = "cat.food", Meads = "cat.meads", Materials = "cat.materials", Trophies = "cat.trophies", Misc = "cat.misc", Dev = "cat.dev";
        internal const string Bosses = "cat.bosses", Creatures = "cat.creatures", Tameable = "cat.tameable";

        /// <summary>
        /// Weapon types are checked in a fixed order: magic skill, then ranged, then tools, and
        /// Melee otherwise. For example, a OneHandedWeapon with the Axes skill is Tools, while a
        /// TwoHandedWeapon with Axes is Melee, and a Bow-type item with a non-magic skill is
        /// Ranged. A Consumable with any positive health, stamina or eitr value is Food; one with
        /// none of these is a mead.
        /// </summary>
        private static string ItemCategory(ItemDrop.ItemData.SharedData shared)
        {
            Skills.SkillType skill = shared.m_skillType;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic) return Magic;
                    if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows
                        || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return Ranged;
                    if (skill == Skills.SkillType.Pickaxes
                        || (skill == Skills.SkillType.Axes && shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)) return Tools;
                    return Melee;
                case ItemDrop.ItemData.ItemType.Shield: return Shields;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return Ammo;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket: return Armor;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool: return Tools;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0 ? Food : Meads;
                case ItemDrop.ItemData.ItemType.Material: return Materials;
                case ItemDrop.ItemData.ItemType.Trophy: return Trophies;
                default: return Misc;
            }
        }

        /// <summary>
        /// Localizes the token and falls back to the prefab name when there is no token, no
        /// Localization instance, an empty result, or a result starting with "[". Passing "" as the
        /// fallback is how ReadItems tests whether an item has a real translated name.
        /// </summary>
        private static string Name(string token, string prefab)
        {
            string name = string.IsNullOrEmpty(token) || Localization.instance == null
                ? "" : Localization.instance.Localize(token);
            return string.IsNullOrEmpty(name) || name.StartsWith("[") ? prefab : name;
        }

        internal static void GiveItem(Entry entry, int amount, int quality, bool toGround)
        {
            GiveItem(entry.Object, amount, quality, toGround);
        }

        /// <summary>
        /// Resolves the name through ObjectDB; an unknown name or a missing ObjectDB yields null,
        /// and the call then returns without logging.
        /// </summary>
        internal static void GiveItem(string prefab, int amount, int quality, bool toGround)
        {
            GiveItem(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null, amount, quality, toGround);
        }

        /// <summary>
        /// Nothing happens without a local player, without an ItemDrop on the prefab, or when
        /// amount is zero or less. The local Entry only reuses Name, MaxStack and MaxQuality for
        /// this call.
        /// </summary>
        private static void GiveItem(GameObject prefab, int amount, int quality, bool toGround)
        {
            Player player = Player.m_localPlayer;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!player || !drop || amount <= 0) return;
            Entry entry = new Entry
            {
                Object = prefab, Name = Name(drop.m_itemData.m_shared.m_name, prefab.name),
                MaxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize),
                MaxQuality = Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality)
            };

            // an item whose variant has no icon goes to the ground instead of the inventory
            if (!HasIcon(drop.m_itemData)) toGround = true;

            Inventory inventory = player.GetInventory();
            // Ground drops land 1.5 units in front of the player and 1 unit up.
            Vector3 spot = player.transform.position + player.transform.forward * 1.5f + Vector3.up;
            int kept = 0;
            int dropped = 0;
            // Each pass takes at most one full stack; for example, 250 with a max stack of 100
            // gives stacks of 100, 100 and 50.
            while (amount > 0)
            {
                int stack = Mathf.Min(amount, entry.MaxStack);
                amount -= stack;
                // Each stack is a fresh clone, so the prefab's own item data is never changed.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = entry.Object;
                item.m_stack = stack;
                // Quality is clamped to 1..MaxQuality; a request for 5 on an item with a maximum
                // of 4 gives 4.
                item.m_quality = Mathf.Clamp(quality, 1, entry.MaxQuality);
                item.m_durability = item.GetMaxDurability();
                item.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_pickedUp = true;
                item.m_cheated = !PlayerProfile.s_bypassCheatChecks;
                // The log counts kept and dropped separately, because one call can end up partly
                // in each: what didn't fit is left in the item's stack.
                if (!toGround && inventory.AddItem(item)) kept += stack;
                else
                {
                    // When toGround is set, m_stack still equals stack, so kept gains 0 and the
                    // whole stack is dropped.
                    kept += stack - item.m_stack;
                    ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.identity);
                    dropped += item.m_stack;
                }
            }
            Commands.AddLog("<color=#8a857c>» " + L.F("log.given", entry.Name) + (kept > 0 ? L.F("log.given_inventory", kept) : "")
                                                 + (dropped > 0 ? L.F("log.given_ground", dropped) : "") + "</color>");
        }

        /// <summary>
        /// False when the variant is negative, lies past the end of the icon array, or points at an
        /// empty icon.
        /// </summary>
        private static bool HasIcon(ItemDrop.ItemData item)
        {
            return item.m_shared.m_icons != null && item.m_variant >= 0
                && item.m_variant < item.m_shared.m_icons.Length && item.m_shared.m_icons[item.m_variant];
        }

        /// <summary>
        /// Repairs the inventory: an item whose variant has no icon falls back to the first
        /// icon, and a stack that has no icon at all is removed.
        /// </summary>
        internal static void RepairInventory()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Inventory inventory = player.GetInventory();
            // Iterates over a copy because RemoveItem changes the inventory during the loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (HasIcon(item)) continue;
                if (item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 && item.m_shared.m_icons[0])
                {
                    // Resetting to variant 0 keeps the item, which then shows its first icon.
                    item.m_variant = 0;
                    continue;
                }
                // The item is unequipped before removal so the player does not keep an equipped
                // item that is no longer in the inventory.
                if (item.m_equipped) player.UnequipItem(item);
                inventory.RemoveItem(item);
                string what = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
                Plugin.Log.LogInfo("removed an item without an icon from the inventory: " + what);
                Commands.AddLog("<color=#e0a040>" + L.F("log.removed_iconless", what) + "</color>");
            }
        }

        /// <summary>
        /// Looked up by name once through reflection; each spawn invokes it with no arguments.
        /// </summary>
        private static readonly MethodInfo Tame = AccessTools.Method(typeof(Tameable), "Tame");

        /// <summary>
        /// Nothing happens without a local player, without a prefab, or when count is zero or less.
        /// For example, count 1 gives radius 0, count 4 gives 1.5 + 2 = 3.5, and the centre then
        /// sits 6.5 units ahead, so the circle's edge stays at least 3 units in front of the
        /// player.
        /// </summary>
        internal static void SpawnCreatures(Entry entry, int count, int level, bool tamed)
        {
            Player player = Player.m_localPlayer;
            if (!player || !entry.Object || count <= 0) return;
            // pack loosely; the ring widens with the count so a dozen don't stand on one spot
            float radius = count == 1 ? 0 : 1.5f + Mathf.Sqrt(count);
            Vector3 centre = player.transform.position + player.transform.forward * (3 + radius) + Vector3.up;
            for (int i = 0; i < count; i++)
            {
                // The unit-circle offset is scaled by the radius and applied on the horizontal x/z
                // plane, and each copy gets a random yaw.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
                GameObject spawned = UnityEngine.Object.Instantiate(entry.Object,
                    centre + new Vector3(offset.x, 0, offset.y),
                    Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                ZNetView view = spawned.GetComponent<ZNetView>();
                // Marks the networked object as cheated unless cheat checks are bypassed, the same
                // flag GiveItem sets on items.
                if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_cheated, !PlayerProfile.s_bypassCheatChecks);
                Character character = spawned.GetComponent<Character>();
                // A level of 1 or lower leaves the prefab's default level.
                if (character && level > 1) character.SetLevel(level);
                Tameable tameable = spawned.GetComponent<Tameable>();
                // Taming happens only when it was requested and the spawned object has a Tameable
                // component.
                if (tamed && tameable) Tame.Invoke(tameable, null);
            }
            Commands.AddLog("<color=#8a857c>» " + L.F("log.created", entry.Name, count)
                                                 + (level > 1 ? L.F("log.created_level", level) : "")
                                                 + (tamed ? L.T("log.created_tamed") : "") + "</color>");
        }

        /// <summary>
        /// One row of either list; Prefab, Category and Icon are filled only by the readers, not by
        /// GiveItem's local entry.
        /// </summary>
        internal sealed class Entry
        {
            internal string Prefab;
            internal string Name;
            internal string Category;
            internal GameObject Object;
            internal Sprite Icon;
            internal bool Tameable;
            // how many go in a stack; the ItemDrop holds the truth once the prefab resolves
            internal int MaxStack
            {
                // Reads the stack size from the ItemDrop whenever Object has one, floored at 1;
                // the stored value is used only when there is no ItemDrop, as for creature
                // entries.
                get
                {
                    ItemDrop drop = Object ? Object.GetComponent<ItemDrop>() : null;
                    return drop ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : maxStack;
                }
                set => maxStack = value;
            }
            // the highest quality the item can have
            internal int MaxQuality = 1;
            private int maxStack = 1;
            /// <summary>
            /// An entry matches its own Category, and the Tameable tab also matches any entry with
            /// the Tameable flag, so a tameable creature shows both under its own tab and under
            /// Tameable.
            /// </summary>
            internal bool In(string category) => Category == category || category == Spawner.Tameable && Tameable;
        }
    }
}
