// Valheim's content for `--game valheim`: the items (a weapon with qualities and its recipe at the
// forge, a bow, arrows, a shield, a staff, armour, food, a mead and its fermenter input, materials,
// trophies, the greydwarf's own throw, the hammer with its piece table, a hair and a beard), status
// effects, the scene's prefabs (a tameable boar with a drop list, a greydwarf, a boss, a flying
// deathsquito, a piglet that grows up, a chest and a treasure chest, the workbench, the forge with
// its extension, walls, a smelter, a fermenter, a cooking station, a beehive, a sap extractor, a
// plant, a pickable, a tree and a rock), item sets, the text tables, and the local player with what
// stands around them when a world is entered.
using System.Collections.Generic;
using System.Linq;
using Stubs;
using UnityEngine;

namespace Example
{
    public static class ValheimContent
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly List<string> Texts = new List<string> { "Key,English,Russian" };
        private static ObjectDB Db;
        /// Inactive, so that the prefabs under it never run; their copies do.
        private static GameObject PrefabHolder;

        /// Builds ObjectDB, ZNetScene, the item sets and the text tables; registers the commands and verbs.
        public static void LoadDatabase(string[] args)
        {
            Prefabs.Clear();
            Spawned.Clear();
            Texts.RemoveRange(1, Texts.Count - 1);
            PrefabHolder = new GameObject("_Prefabs");
            PrefabHolder.SetActive(false);
            var holder = new GameObject("_GameMain");
            holder.SetActive(false);
            var db = Db = holder.AddComponent<ObjectDB>();
            var scene = holder.AddComponent<ZNetScene>();
            var sets = holder.AddComponent<ItemSets>();

            // ---- Items
            var hammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            hammerTable.transform.SetParent(PrefabHolder.transform, false);
            hammerTable.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench });
            hammerTable.m_categoryLabels.AddRange(new[] { "Misc", "Crafting", "Building" });

            NewItem("Wood", "Wood", "Дерево", ItemDrop.ItemData.ItemType.Material, s => { s.m_maxStackSize = 50; s.m_weight = 2f; });
            NewItem("Stone", "Stone", "Камень", ItemDrop.ItemData.ItemType.Material, s => { s.m_maxStackSize = 50; s.m_weight = 2f; });
            NewItem("Copper", "Copper", "Медь", ItemDrop.ItemData.ItemType.Material, s => { s.m_maxStackSize = 30; s.m_weight = 12f; });
            NewItem("Tin", "Tin", "Олово", ItemDrop.ItemData.ItemType.Material, s => { s.m_maxStackSize = 30; s.m_weight = 12f; });
            NewItem("Bronze", "Bronze", "Бронза", ItemDrop.ItemData.ItemType.Material, s => { s.m_maxStackSize = 30; s.m_weight = 12f; });
            NewItem("LeatherScraps", "Leather scraps", "Обрывки кожи", ItemDrop.ItemData.ItemType.Material, s => { s.m_maxStackSize = 50; s.m_weight = 0.5f; });
            NewItem("RawMeat", "Boar meat", "Мясо кабана", ItemDrop.ItemData.ItemType.Material, s => { s.m_maxStackSize = 20; s.m_weight = 1f; });
            NewItem("Coins", "Coins", "Монеты", ItemDrop.ItemData.ItemType.Misc, s => { s.m_maxStackSize = 999; s.m_weight = 0.01f; s.m_value = 1; });
            NewItem("CookedMeat", "Cooked meat", "Жареное мясо", ItemDrop.ItemData.ItemType.Consumable,
                s => { s.m_maxStackSize = 20; s.m_weight = 1f; s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodBurnTime = 1200f; });
            NewItem("Mushroom", "Mushroom", "Гриб", ItemDrop.ItemData.ItemType.Consumable,
                s => { s.m_maxStackSize = 50; s.m_weight = 0.1f; s.m_food = 15f; s.m_foodStamina = 15f; s.m_foodBurnTime = 900f; });
            NewItem("MeadBaseHealthMinor", "Mead base: Minor healing", "Основа для медовухи: малое лечение", ItemDrop.ItemData.ItemType.Material,
                s => { s.m_maxStackSize = 10; s.m_weight = 1f; });
            NewItem("MeadHealthMinor", "Minor healing mead", "Малая лечебная медовуха", ItemDrop.ItemData.ItemType.Consumable,
                s => { s.m_maxStackSize = 10; s.m_weight = 0.5f; });
            NewItem("SwordBronze", "Bronze sword", "Бронзовый меч", ItemDrop.ItemData.ItemType.OneHandedWeapon, s =>
            {
                s.m_maxQuality = 4; s.m_weight = 0.8f; s.m_maxDurability = 200f; s.m_skillType = Skills.SkillType.Swords;
                s.m_damages.m_slash = 35f; s.m_blockPower = 10f; s.m_value = 0;
            });
            NewItem("HelmetBronze", "Bronze helmet", "Бронзовый шлем", ItemDrop.ItemData.ItemType.Helmet,
                s => { s.m_maxQuality = 4; s.m_weight = 3f; s.m_maxDurability = 1000f; s.m_armor = 8f; s.m_movementModifier = -0.05f; });
            NewItem("Bow", "Crude bow", "Простой лук", ItemDrop.ItemData.ItemType.Bow,
                s => { s.m_maxQuality = 4; s.m_weight = 1f; s.m_maxDurability = 100f; s.m_skillType = Skills.SkillType.Bows; s.m_damages.m_pierce = 22f; });
            NewItem("ArrowWood", "Wood arrow", "Деревянная стрела", ItemDrop.ItemData.ItemType.Ammo, s => { s.m_maxStackSize = 100; s.m_weight = 0.1f; s.m_damages.m_pierce = 22f; });
            NewItem("ShieldWood", "Wood shield", "Деревянный щит", ItemDrop.ItemData.ItemType.Shield, s => { s.m_maxQuality = 3; s.m_weight = 4f; s.m_blockPower = 10f; });
            NewItem("StaffFireball", "Staff of embers", "Посох углей", ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                s => { s.m_weight = 2f; s.m_skillType = Skills.SkillType.ElementalMagic; s.m_damages.m_fire = 80f; });
            NewItem("Greydwarf_throw", "Greydwarf stone throw", "Бросок камня", ItemDrop.ItemData.ItemType.OneHandedWeapon, s => { s.m_damages.m_blunt = 10f; });
            NewItem("Wishbone", "Wishbone", "Вилочка", ItemDrop.ItemData.ItemType.Utility, s => { s.m_weight = 0.1f; });
            NewItem("Lantern", "Dvergr lantern", "Фонарь двергов", ItemDrop.ItemData.ItemType.Utility, s => { s.m_weight = 1f; s.m_maxDurability = 200f; });
            NewItem("TrophyBoar", "Boar trophy", "Трофей: кабан", ItemDrop.ItemData.ItemType.Trophy, s => { s.m_maxStackSize = 20; s.m_weight = 2f; });
            NewItem("TrophyGreydwarf", "Greydwarf trophy", "Трофей: серый карлик", ItemDrop.ItemData.ItemType.Trophy, s => { s.m_maxStackSize = 20; s.m_weight = 1f; });
            NewItem("TrophyEikthyr", "Eikthyr trophy", "Трофей: Эйктюр", ItemDrop.ItemData.ItemType.Trophy, s => { s.m_weight = 2f; });
            NewItem("Hammer", "Hammer", "Молот", ItemDrop.ItemData.ItemType.Tool,
                s => { s.m_weight = 2f; s.m_maxDurability = 100f; s.m_buildPieces = hammerTable; s.m_toolTier = 0; });
            NewItem("Hair1", "Braided", "Косы", ItemDrop.ItemData.ItemType.Customization, s => { });
            NewItem("Beard1", "Short beard", "Короткая борода", ItemDrop.ItemData.ItemType.Customization, s => { });

            // ---- Pieces and stations (they are prefabs of the scene too)
            var workbench = NewStation("piece_workbench", "Workbench", "Верстак", false);
            var forge = NewStation("forge", "Forge", "Кузница", true);
            NewPiece(Prefab("forge_ext1"), "$piece_forgeext1").gameObject.AddComponent<StationExtension>().m_craftingStation = forge;
            Text("piece_forgeext1", "Forge cooler", "Охладитель кузни");
            var chest = NewPiece(Prefab("piece_chest_wood"), "$piece_chestwood");
            var box = chest.gameObject.AddComponent<Container>();
            box.m_name = "$piece_chestwood";
            box.m_width = 5;
            box.m_height = 2;
            Text("piece_chestwood", "Chest", "Сундук");
            NewPiece(Prefab("smelter"), "$piece_smelter").gameObject.AddComponent<Smelter>().Conversions[Drop("Copper")] = Drop("Bronze");
            Text("piece_smelter", "Smelter", "Плавильня");
            var vat = NewPiece(Prefab("fermenter"), "$piece_fermenter").gameObject.AddComponent<Fermenter>();
            vat.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop("MeadBaseHealthMinor"), m_to = Drop("MeadHealthMinor") });
            Text("piece_fermenter", "Fermenter", "Бродильный чан");
            NewPiece(Prefab("wood_wall"), "$piece_woodwall");
            Text("piece_woodwall", "Wood wall", "Деревянная стена");
            NewPiece(Prefab("piece_cookingstation"), "$piece_cookingstation").gameObject.AddComponent<CookingStation>()
                .m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat") });
            Text("piece_cookingstation", "Cooking station", "Вертел");
            NewPiece(Prefab("piece_beehive"), "$piece_beehive").gameObject.AddComponent<Beehive>();
            Text("piece_beehive", "Beehive", "Улей");
            NewPiece(Prefab("piece_sapcollector"), "$piece_sapcollector").gameObject.AddComponent<SapCollector>();
            Text("piece_sapcollector", "Sap extractor", "Сборщик сока");
            var treasure = Prefab("TreasureChest_meadows").AddComponent<Container>();
            treasure.m_name = "$piece_chesttreasure";
            treasure.m_width = treasure.m_height = 2;
            Text("piece_chesttreasure", "Treasure chest", "Сундук с сокровищами");
            foreach (var name in new[] { "piece_workbench", "forge", "forge_ext1", "piece_chest_wood", "smelter", "fermenter", "wood_wall" })
                hammerTable.m_pieces.Add(Prefabs[name]);
            workbench.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;

            Prefab("sapling_carrot").AddComponent<Plant>();
            Text("prop_carrot_sapling", "Carrot sapling", "Росток моркови");
            var pick = Prefab("Pickable_Mushroom").AddComponent<Pickable>();
            pick.m_itemPrefab = Prefabs["Mushroom"];
            Prefab("Beech1").AddComponent<TreeBase>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Prefabs["Wood"] });
            Prefabs["Beech1"].AddComponent<SphereCollider>().center = Vector3.up * 2f;
            Text("prop_beech", "Beech", "Бук");
            var rock = Prefab("Rock_3");
            rock.AddComponent<Destructible>();
            rock.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Prefabs["Stone"] });
            Text("prop_rock", "Rock", "Скала");

            // ---- Creatures
            var boar = NewCreature<Character>("Boar", "Boar", "Кабан", Character.Faction.AnimalsVeg, 10f);
            boar.gameObject.AddComponent<Tameable>();
            Drops(boar, ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 1, 0.5f), ("TrophyBoar", 1, 1, 0.1f));
            var greydwarf = NewCreature<Humanoid>("Greydwarf", "Greydwarf", "Серый карлик", Character.Faction.ForestMonsters, 40f);
            greydwarf.m_defaultItems = new[] { Prefabs["Greydwarf_throw"] };
            Drops(greydwarf, ("Wood", 1, 2, 1f), ("TrophyGreydwarf", 1, 1, 0.05f));
            var eikthyr = NewCreature<Character>("Eikthyr", "Eikthyr", "Эйктюр", Character.Faction.Boss, 500f);
            eikthyr.m_boss = true;
            Drops(eikthyr, ("TrophyEikthyr", 1, 1, 1f));
            NewCreature<Character>("Deathsquito", "Deathsquito", "Смертокомар", Character.Faction.PlainsMonsters, 10f).m_flying = true;
            var piggy = NewCreature<Character>("Piglet", "Piglet", "Поросёнок", Character.Faction.AnimalsVeg, 5f);
            piggy.gameObject.AddComponent<Growup>().GrownPrefab = boar.gameObject;
            boar.gameObject.AddComponent<Procreation>().Offspring = piggy.gameObject;

            // ---- Recipes
            NewRecipe("Recipe_Hammer", "Hammer", null, 1, ("Wood", 3, 1), ("Stone", 2, 0));
            NewRecipe("Recipe_SwordBronze", "SwordBronze", forge, 1, ("Bronze", 8, 4), ("Wood", 2, 0), ("LeatherScraps", 2, 1), ("Tin", 0, 2));
            Db.m_recipes.Last().m_resources.Last().m_upgraderResource = true;
            NewRecipe("Recipe_HelmetBronze", "HelmetBronze", forge, 1, ("Bronze", 5, 3), ("LeatherScraps", 2, 0));
            NewRecipe("Recipe_Bronze", "Bronze", forge, 1, ("Copper", 2, 0), ("Tin", 1, 0));
            NewRecipe("Recipe_CookedMeat", "CookedMeat", workbench, 1, ("RawMeat", 1, 0));
            NewRecipe("Recipe_MeadBaseHealthMinor", "MeadBaseHealthMinor", workbench, 1, ("Mushroom", 10, 0), ("RawMeat", 1, 0));

            // ---- Status effects: good ones, bad ones (by kind or by name) and a forsaken power
            NewEffect<StatusEffect>("Rested", "Rested", "Отдых", 480f);
            NewEffect<StatusEffect>("Potion_health_minor", "Minor healing", "Малое лечение", 10f);
            NewEffect<StatusEffect>("GP_Eikthyr", "Eikthyr", "Эйктюр", 300f);
            NewEffect<StatusEffect>("Wet", "Wet", "Мокрый", 120f);
            NewEffect<SE_Poison>("Poison", "Poisoned", "Отравление", 20f);
            NewEffect<SE_Burning>("Burning", "Burning", "Горение", 5f);
            NewEffect<SE_Puke>("Puke", "Nauseous", "Тошнота", 15f);

            // ---- Item sets
            sets.Sets.Add(new ItemSets.Set
            {
                Name = "Bronze",
                Items = { ("SwordBronze", 2, 1, true), ("HelmetBronze", 2, 1, true), ("CookedMeat", 1, 10, false) },
                Skills = { (Skills.SkillType.Swords, 20), (Skills.SkillType.Blocking, 15) },
            });
            sets.Sets.Add(new ItemSets.Set
            {
                Name = "Builder",
                Items = { ("Hammer", 1, 1, true), ("Wood", 1, 50, false), ("Stone", 1, 50, false) },
            });

            // ---- Texts of the item tooltips and of the world's places
            foreach (var (token, english, russian) in new[] { ("damage", "Damage", "Урон"), ("armor", "Armor", "Броня"), ("food_health", "Health", "Здоровье"),
                ("quality", "Quality", "Качество"), ("weight", "Weight", "Вес") })
                Text("item_" + token, english, russian);
            Text("location_forestcrypt", "Burial chambers", "Погребальные камеры");
            Text("lore_meadows_boars", "The boars of the meadows can be tamed with food", "Кабанов лугов можно приручить едой");
            Text("npc_haldor", "Haldor", "Халдор");
            Text("biome_meadows", "Meadows", "Луга");
            Text("biome_blackforest", "Black Forest", "Чёрный лес");

            // ---- Skill names
            foreach (var (skill, russian) in new[]
            {
                ("Swords", "Мечи"), ("Knives", "Ножи"), ("Clubs", "Дубины"), ("Polearms", "Алебарды"), ("Spears", "Копья"),
                ("Blocking", "Блок"), ("Axes", "Топоры"), ("Bows", "Луки"), ("ElementalMagic", "Магия стихий"),
                ("BloodMagic", "Магия крови"), ("Unarmed", "Без оружия"), ("Pickaxes", "Кирки"), ("WoodCutting", "Рубка деревьев"),
                ("Crossbows", "Арбалеты"), ("Jump", "Прыжки"), ("Sneak", "Скрытность"), ("Run", "Бег"), ("Swim", "Плавание"),
            })
                Text("skill_" + skill.ToLowerInvariant(), skill == "ElementalMagic" ? "Elemental magic" : skill == "BloodMagic" ? "Blood magic" : skill == "WoodCutting" ? "Wood cutting" : skill, russian);

            foreach (var prefab in Prefabs.Values)
            {
                if (prefab.GetComponent<ItemDrop>()) db.m_items.Add(prefab);
                scene.m_prefabs.Add(prefab);
            }
            var settings = ScriptableObject.CreateInstance<LocalizationSettings>();
            settings.Localizations.Add(new TextAsset(string.Join("\n", Texts)) { name = "Valheim_Texts" });
            Localization.Setup(settings, "English");
            holder.SetActive(true);
            ValheimGameplay.Register();
        }

        private static readonly HashSet<string> Spawned = new HashSet<string>();

        /// The local player (inventory 8 x 4, skills, food, status effects), the game's windows, and
        /// on a world's host the creatures and things standing around the spawn point. After a death
        /// the player comes back with the skills but no items (those lie in the tombstone).
        public static void SpawnPlayer(string name, long id)
        {
            bool again = !Spawned.Add(name);
            if (!InventoryGui.instance)
            {
                var gui = new GameObject("_GameGui");
                gui.AddComponent<InventoryGui>();
                gui.AddComponent<StoreGui>();
                gui.AddComponent<Hud>();
                gui.AddComponent<MessageHud>();
            }
            var body = new GameObject("Player");
            body.SetActive(false);
            body.AddComponent<ZNetView>();
            var player = body.AddComponent<Player>();
            body.AddComponent<PlayerController>();
            body.SetActive(true);
            player.PlayerName = name;
            player.PlayerID = id;
            player.m_name = name;
            Player.m_localPlayer = player;

            var skills = player.GetSkills();
            skills.Set(Skills.SkillType.Swords, 15);
            skills.Set(Skills.SkillType.Run, 10);
            skills.Set(Skills.SkillType.WoodCutting, 12);
            skills.Set(Skills.SkillType.Axes, 5);
            player.GuardianPower = "GP_Eikthyr";
            player.SetHair("Hair1");
            if (again) return;

            Give(player, "Hammer", 1, 1, false);
            Give(player, "SwordBronze", 1, 2, true).m_durability = 120f;
            Give(player, "HelmetBronze", 1, 1, true);
            Give(player, "Wood", 20, 1, false);
            Give(player, "Stone", 10, 1, false);
            Give(player, "CookedMeat", 5, 1, false);
            Give(player, "MeadHealthMinor", 2, 1, false);
            Give(player, "Coins", 50, 1, false);
            player.Foods.Add(Drop("CookedMeat").m_itemData.Clone());
            player.Health = player.MaxHealth;
            player.m_guardianPowerCooldown = 300f;
            player.GetSEMan().AddStatusEffect("Rested".GetStableHashCode());
            player.GetSEMan().AddStatusEffect("Wet".GetStableHashCode());

            // The host's world has things around the spawn point; a client sees the host's.
            if (ZNet.instance && !ZNet.instance.IsServer()) return;
            Place("Boar", 0, 5);
            Place("Greydwarf", 6, 6);
            Place("Eikthyr", -30, 30);
            Place("piece_workbench", -4, 0);
            Place("Beech1", 10, -2);
            Place("Beech1", 11, 3);
            Place("Rock_3", -8, -8);
            foreach (var (piece, x, z) in new[] { ("forge", -4f, 4f), ("forge_ext1", -6f, 4f), ("wood_wall", -2f, -2f), ("wood_wall", 0f, -2f), ("wood_wall", 2f, -2f),
                ("smelter", -10f, -4f), ("fermenter", -12f, -4f), ("piece_cookingstation", -14f, -4f), ("piece_beehive", -16f, -4f),
                ("piece_sapcollector", -18f, -4f), ("sapling_carrot", -10f, -12f), ("Pickable_Mushroom", -12f, -12f), ("TreasureChest_meadows", -20f, 20f) })
                Place(piece, x, z);
            var chest = Place("piece_chest_wood", 3, 0).GetComponent<Container>();
            foreach (var (item, amount) in new[] { ("Bronze", 10), ("Copper", 6), ("MeadBaseHealthMinor", 2) })
            {
                var data = Drop(item).m_itemData.Clone();
                data.m_stack = amount;
                chest.GetInventory().AddItem(data);
            }
        }

        // ---- Helpers

        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabHolder.transform, false);
            prefab.AddComponent<ZNetView>();
            Prefabs[name] = prefab;
            return prefab;
        }

        /// One row of the text table (plain comma-separated fields, so no commas inside).
        private static void Text(string token, string english, string russian) => Texts.Add($"{token},{english},{russian}");

        private static Sprite Icon(string name)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        private static ItemDrop Drop(string name) => Prefabs[name].GetComponent<ItemDrop>();

        private static void NewItem(string name, string english, string russian, ItemDrop.ItemData.ItemType type, System.Action<ItemDrop.ItemData.SharedData> setup)
        {
            string token = "item_" + name.ToLowerInvariant();
            var drop = Prefab(name).AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$" + token;
            shared.m_description = "$" + token + "_description";
            shared.m_itemType = type;
            shared.m_icons = new[] { Icon(name) };
            setup(shared);
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            drop.m_itemData.m_durability = shared.m_maxDurability;
            Text(token, english, russian);
            Text(token + "_description", english + " from the meadows and beyond", russian + " — описание");
        }

        private static Piece NewPiece(GameObject prefab, string token)
        {
            var piece = prefab.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_icon = Icon(prefab.name);
            prefab.AddComponent<WearNTear>();
            return piece;
        }

        private static CraftingStation NewStation(string name, string english, string russian, bool upgrades)
        {
            var token = "$piece_" + name.Replace("piece_", "");
            var piece = NewPiece(Prefab(name), token);
            var station = piece.gameObject.AddComponent<CraftingStation>();
            station.m_name = token;
            station.m_icon = piece.m_icon;
            station.m_upgrader = upgrades;
            Text(token.Substring(1), english, russian);
            return station;
        }

        private static T NewCreature<T>(string name, string english, string russian, Character.Faction faction, float health) where T : Character
        {
            var prefab = Prefab(name);
            var creature = prefab.AddComponent<T>();
            creature.m_name = "$enemy_" + name.ToLowerInvariant();
            creature.m_faction = faction;
            creature.m_health = health;
            prefab.AddComponent<BaseAI>();
            prefab.AddComponent<Renderer>().bounds = new Bounds(Vector3.up, Vector3.one * 2f);
            Text("enemy_" + name.ToLowerInvariant(), english, russian);
            return creature;
        }

        private static void Drops(Character creature, params (string Item, int Min, int Max, float Chance)[] drops)
        {
            var list = creature.gameObject.AddComponent<CharacterDrop>();
            foreach (var (item, min, max, chance) in drops)
                list.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefabs[item], m_amountMin = min, m_amountMax = max, m_chance = chance });
        }

        private static void NewRecipe(string name, string item, CraftingStation station, int level, params (string Item, int Amount, int PerLevel)[] resources)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = Drop(item);
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = level;
            recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Drop(r.Item), m_amount = r.Amount, m_amountPerLevel = r.PerLevel }).ToArray();
            Db.m_recipes.Add(recipe);
        }

        private static void NewEffect<T>(string name, string english, string russian, float ttl) where T : StatusEffect, new()
        {
            var effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_name = "$se_" + name.ToLowerInvariant() + "_name";
            effect.m_tooltip = "$se_" + name.ToLowerInvariant() + "_tooltip";
            effect.m_icon = Icon(name);
            effect.m_ttl = ttl;
            Text("se_" + name.ToLowerInvariant() + "_name", english, russian);
            Text("se_" + name.ToLowerInvariant() + "_tooltip", english + " (status effect)", russian + " (эффект)");
            Db.m_StatusEffects.Add(effect);
        }

        private static ItemDrop.ItemData Give(Player player, string item, int amount, int quality, bool equip)
        {
            var data = Drop(item).m_itemData.Clone();
            data.m_stack = amount;
            data.m_quality = quality;
            data.m_durability = data.GetMaxDurability();
            player.GetInventory().AddItem(data);
            var held = player.GetInventory().GetAllItems().Last(i => i.m_shared == data.m_shared);
            held.m_equipped = equip;
            return held;
        }

        private static GameObject Place(string prefab, float x, float z)
            => Object.Instantiate(Prefabs[prefab], new Vector3(x, 0, z), Quaternion.identity);
    }
}
