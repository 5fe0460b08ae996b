/*
 * These tests drive the admin menu through a ValheimHost. Each test builds a host, usually with
 * cheats on, and issues click, type, slide, key and game commands as text. It then checks the game
 * objects the rules changed, the rendered screen, the command log or the game-rules file under the
 * host's config folder. The helpers locate a button by the labelled line above it, count matching
 * output lines, look recipes up by name and read that file. The later tests call the rule-text
 * codecs and WorldRules directly to check parsing, clamping and how the world and game layers
 * merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AdminMenu;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// The Rules page and the recipe and drop editors through the example host: recipes, drops, stack
    /// and chest sizes, speeds, repair, settings for all players, the world and game layers and the
    /// panel lock; then the rule texts and layers they rest on.
    public class RulesTests
    {
        /// Clicks the first button `text` after the line holding `after`.
        private static string Click(ValheimHost host, string after, string text) => host.Run("click " + host.At(after, $"button \"{text}\""));

        /// <summary>
        /// Most tests start from here: a host with cheats and the Rules page already open, so the
        /// next clicks find its rows.
        /// </summary>
        private static ValheimHost OnRules()
        {
            var host = new ValheimHost().WithCheats();
            host.Run("click Rules");
            return host;
        }

        /// <summary>
        /// Counts lines that contain the part, not occurrences, so two matches on one line count
        /// once.
        /// </summary>
        private static int Count(string text, string part) => text.Split('\n').Count(l => l.Contains(part));

        /// <summary>
        /// Returns null when no recipe carries exactly that name, which the deletion check depends
        /// on; the `r &amp;&amp;` test skips entries Unity treats as destroyed.
        /// </summary>
        private static Recipe RecipeOf(string name) => ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.name == name);

        /// <summary>
        /// A missing file reads as empty, so the checks that a rule has gone still pass once the
        /// last whole-game rule is removed.
        /// </summary>
        private static string GameRules(ValheimHost host)
        {
            string path = Path.Combine(host.Dir, "config", "AdminMenu.game-rules.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Assumes the object has a CharacterDrop with at least one drop; otherwise this throws.
        /// </summary>
        private static CharacterDrop.Drop FirstDrop(GameObject creature) => creature.GetComponent<CharacterDrop>().m_drops[0];

        // ---- jobs

        [Fact]
        public void RecipeEditorSavesRevertsCreatesAndDeletes()
        {
            var host = new ValheimHost().WithCheats();
            // Opens the recipe editor for the bronze sword from its entry on the Spawn page.
            host.Run("click Spawn", "click SwordBronze", "click Edit recipe");
            // Raises the number made from 1 to 2, as the first assertion checks.
            Click(host, "Makes, pcs", "+");
            host.Run("click Change", "click Workbench");
            // Adds a resource row marked upgrade-only; the picker below fills it with Copper.
            Click(host, "Upgrade only ↑", "+");
            host.Type("Pick a resource", "Copper");
            // Looking the button up after the picker line keeps the click off any other Copper on
            // screen.
            host.Run("click " + host.At("Pick a resource", "button \"Copper\""), "click Save");
            var sword = RecipeOf("Recipe_SwordBronze");
            Assert.Equal((2, "piece_workbench"), (sword.m_amount, sword.m_craftingStation.name));
            Assert.Contains(sword.m_resources, r => r.m_resItem.name == "Copper" && r.m_upgraderResource);

            // Restoring brings back every game value at once: 1 made, the forge and the 4 original
            // resources, so the added Copper row is gone.
            host.Run("click Restore the original");
            Assert.Equal((1, "forge", 4), (sword.m_amount, sword.m_craftingStation.name, sword.m_resources.Length));

            // For the whole game; set back to the game's recipe, the rule goes instead of being kept.
            Click(host, "label \"Save to\"", "Whole game");
            Click(host, "Makes, pcs", "+");
            host.Run("click Save");
            // The whole-game rule is stored under the lower-cased recipe name in the game-rules
            // file.
            Assert.Contains("recipe_swordbronze=forge,1,2,", GameRules(host));
            // Stepping back to 1 matches the game's recipe, so saving deletes the rule instead of
            // writing one that changes nothing.
            Click(host, "Makes, pcs", "−");
            host.Run("click Save");
            Assert.DoesNotContain("recipe_swordbronze", GameRules(host));
            Assert.Equal(1, sword.m_amount);

            // The lantern has no recipe, so the editor offers to create one; it is saved under the
            // name am_lantern.
            host.Run("click Close", "click Lantern", "click Create a recipe");
            Click(host, "Crafting resources", "+");
            host.Type("Pick a resource", "Bronze");
            host.Run("click " + host.At("Pick a resource", "button \"Bronze\""), "click Save");
            Assert.Equal("Bronze", RecipeOf("am_lantern").m_resources.Single().m_resItem.name);
            // A successful save leaves no unsaved-changes warning on screen.
            Assert.DoesNotContain("unsaved changes", host.Screen());
            host.Run("click Delete recipe");
            // Deleting removes the recipe from ObjectDB altogether, not just its rule.
            Assert.Null(RecipeOf("am_lantern"));
        }

        [Fact]
        public void DropEditorChangesTheCreatureAndItsLiveCopies()
        {
            var host = new ValheimHost().WithCheats();
            var prefab = ZNetScene.instance.GetPrefab("Boar");
            // A boar already in the scene has its own CharacterDrop, separate from the prefab's,
            // so both must be changed.
            var live = Object.FindObjectsByType<CharacterDrop>(FindObjectsSortMode.None).First(d => d.name.StartsWith("Boar"));
            // "RawMeat | 1" is the first drop row of the boar.
            host.Run("click Spawn", "click Creatures", "click Boar", "click Drops", "click RawMeat | 1");
            // The maximum goes from 2 to 3 and the chance to 25%, giving the (1, 3, 0.25) checked
            // on both copies.
            Click(host, "Amount, maximum", "+");
            host.Run("click 25%", "click Save drops");
            foreach (var drop in new[] { FirstDrop(prefab), FirstDrop(live.gameObject) })
                Assert.Equal((1, 3, 0.25f), (drop.m_amountMin, drop.m_amountMax, drop.m_chance));

            // A boar born while the rule holds goes back to the game's drops with the others.
            var born = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
            // The restore reaches the prefab, the boar already present and the one instantiated
            // from the changed prefab, all back to a maximum of 2 at full chance.
            host.Run("click Restore the game's drops");
            foreach (var creature in new[] { prefab, live.gameObject, born })
                Assert.Equal((2, 1f), (FirstDrop(creature).m_amountMax, FirstDrop(creature).m_chance));

            // An item another mod added under a name the rules cannot hold: Save is refused.
            var tusk = new GameObject("Boar tusk");
            // A shared name containing a space is what the picker lists and what ValidName
            // refuses.
            tusk.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Boar tusk";
            // Registering the object in ObjectDB makes it appear in the drop picker.
            ObjectDB.instance.m_items.Add(tusk);
            host.Run("click Close", "click Drops", "click +");
            // Hovering the disabled button brings its refusal message onto the screen.
            host.Run("click " + host.At("Pick an item to drop", "button \"Boar tusk\""), "hover Save drops");
            Assert.Contains("button disabled \"Save drops\"", host.Screen());
            Assert.Contains("The name \"Boar tusk\" cannot go into a rule", host.Screen());
        }

        [Fact]
        public void StackRulesResizeStacksEverywhere()
        {
            var host = new ValheimHost().WithCheats();
            host.Run("click Spawn", "click LeatherScraps");
            // Gives leather scraps their own stack of 80.
            host.Type("Stack for all", "80");
            host.Run("click Set");
            var scraps = ObjectDB.instance.GetItemPrefab("LeatherScraps").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(80, scraps.m_maxStackSize);

            // The search catalog, read before the rule, shows the new sizes after it.
            host.Type("button \"Rules\"", "=stack>150");
            // The frames let the search catalog build before the screen is read.
            Assert.DoesNotContain("Stack 200", host.Run("frames 80", "screen"));
            Click(host, "button \"Rules\"", "×");
            host.Run("click Rules");
            // An item loaded from a save holds its own copy of the item's data.
            var loaded = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            // Clone alone would keep the prefab's SharedData; the memberwise copy gives the loaded
            // item data of its own, which the multiplier must still reach.
            loaded.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(loaded.m_shared, null);
            Player.m_localPlayer.GetInventory().GetAllItems().Add(loaded);
            // Three steps take the multiplier to ×2, and the same search now finds a stack of 200.
            for (int i = 0; i < 3; i++) Click(host, "Stack multiplier", "+");
            host.Type("button \"Rules\"", "=stack>150");
            Assert.Contains("Stack 200", host.Run("frames 80", "screen"));
            Click(host, "button \"Rules\"", "×");
            // Dropping one wood on the ground creates a third copy, next to the carried and the
            // loaded ones, and all are checked.
            var ground = ItemDrop.DropItem(Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Wood"), 1, Vector3.zero, Quaternion.identity);
            var carried = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Wood");
            // Scraps stay at their own 80 because an item with its own stack is not multiplied.
            Assert.Equal((100, 100, 80), (ground.m_itemData.m_shared.m_maxStackSize, carried.m_shared.m_maxStackSize, scraps.m_maxStackSize));
            // The loaded copy follows; an item that does not stack stays at 1.
            Assert.Equal((100, 1), (loaded.m_shared.m_maxStackSize, ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize));

            // Removing the scraps' own stack puts them under the multiplier, at 100 like the wood.
            host.Run("click " + host.At("Items with their own stack", "\"×\""));
            Assert.Equal(100, scraps.m_maxStackSize);
        }

        [Fact]
        public void ChestSizesResizeLiveChests()
        {
            var host = OnRules();
            var chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.name.StartsWith("piece_chest_wood"));
            string moves = "";
            // Four steps shrink the wood chest to 1×2; the outputs are kept so the drop message
            // can be checked.
            for (int i = 0; i < 4; i++) moves += Click(host, "label \"Chest\"", "−");
            Assert.Equal((1, 2), (chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight()));
            // What no longer fits is dropped, which leaves 2 stacks in the two remaining slots.
            Assert.Contains("6 Copper dropped", moves);
            Assert.Equal(2, chest.GetInventory().GetAllItems().Count);

            // A chest built now gets the size too; × gives every chest the game's size back.
            var built = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Vector3.one, Quaternion.identity).GetComponent<Container>();
            // A chest instantiated after the rule is set starts at the rule's width.
            Assert.Equal(1, built.GetInventory().GetWidth());
            // × returns both chests to the game's 5 columns.
            Click(host, "label \"Chest\"", "×");
            Assert.Equal((5, 5), (chest.GetInventory().GetWidth(), built.GetInventory().GetWidth()));

            // Chests found in the world are hidden from the list until the checkbox shows them.
            Assert.DoesNotContain("Treasure chest", host.Screen());
            host.Run("click Also show ones found in the world");
            Assert.Contains("label \"Treasure chest\"", host.Screen());

            // A size past the grid's limits, as a rule from the file or another admin can hold, is cut to them.
            WorldRules.SetChests(RuleScope.World, new Dictionary<string, Vector2Int> { ["Piece_Chest_Wood"] = new Vector2Int(12, 30) });
            Assert.Equal((ContainerSizes.MaxColumns, ContainerSizes.MaxRows), (chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight()));
        }

        [Fact]
        public void SpeedsChangeCraftingProductionAndGrowth()
        {
            var host = OnRules();
            // Three steps speed up crafting without a station enough for the hammer to finish
            // within 50 frames.
            for (int i = 0; i < 3; i++) Click(host, "Crafting without a station", "+");
            Assert.Contains("crafted 1 Hammer by hand", host.Run("game craft Hammer", "frames 50"));

            // The forge's level 2 at ×0.5: the level's own speed wins over the general one.
            host.Run("click ▸ by level (1–2)", "game pick-up Copper 2", "game pick-up Tin 1");
            // The label's leading spaces match the indented row as it appears on screen.
            for (int i = 0; i < 2; i++) Click(host, "label \"      level 2\"", "−");
            // At ×0.5 the bronze is not done after 150 frames but finishes within 40 more.
            Assert.DoesNotContain("crafted", host.Run("game craft Bronze", "frames 150"));
            Assert.Contains("crafted 1 Bronze by forge level 2", host.Run("frames 40"));

            for (int i = 0; i < 3; i++) Click(host, "Production: all stations", "+");
            // Faster production yields two bronze in 30 s of game time; after × only one.
            Assert.Equal(2, Count(host.Run("game feed smelter Copper 2", "game time-passes 30"), "made 1 Bronze"));
            Click(host, "Production: all stations", "×");
            Assert.Equal(1, Count(host.Run("game feed smelter Copper 2", "game time-passes 30"), "made 1 Bronze"));

            // Each of the four rows gets three steps, halving its time.
            foreach (var row in new[] { "Plant and crop growth", "Regrowth (berries", "Creature pregnancy", "Offspring growing up" })
                for (int i = 0; i < 3; i++) Click(host, row, "+");
            // Each comes at half the game's time: birth 60 s, growing up and the plant 3000 s, regrowth 240 min.
            Assert.Contains("Boar at (0, 5) gave birth to Piglet", host.Run("game pick Pickable_Mushroom", "game breed Boar", "game time-passes 30"));
            var half = host.Run("game time-passes 1500");
            Assert.Contains("grew up into Boar", half);
            Assert.Contains("sapling_carrot at (-10, -12) has grown", half);
            // The passes add up to 30 + 1500 + 5670 = 7200 s, which is 120 minutes since the pick.
            Assert.Contains("Pickable_Mushroom at (-12, -12) has grown back", host.Run("game time-passes 5670"));
        }

        [Fact]
        public void RepairNowAndTheRepairRadius()
        {
            var host = OnRules();
            host.Slide("Radius for all", 2);
            Click(host, "Radius for all", "Apply");
            // Damages 5 pieces close enough that the hammer repair below could reach them all.
            Assert.Contains("5 pieces within 4 m damaged", host.Run("game damage-pieces 4"));
            // Only 2 of the 5 are repaired, because the radius rule bounds the hammer repair.
            Assert.Contains("message to Host: Pieces repaired around: 2", host.Run("game hammer-repair"));

            // Under another player's ward the rule repairs nothing around; Repair now repairs it all.
            host.Run("game ward 3", "game damage-pieces 4");
            // Under the ward RepairAround repairs nothing, even over 30 m.
            Assert.Equal(0, RepairAround.Around(Vector3.zero, 30f, true));
            // Repair now ignores the ward and repairs all 5, each on its own output line.
            Assert.Equal(5, Count(Click(host, "Repair now", "Repair"), "repaired"));
            Assert.Contains("pieces repaired: 5", string.Join("\n", Commands.Log));
        }

        [Fact]
        public void SettingsForAllPlayersSizeInventoriesAndFreezeCreatures()
        {
            var host = OnRules();
            var inventory = Player.m_localPlayer.GetInventory();
            host.Run("game pick-up Copper 30");
            host.Slide("label \"Rows\"", 1);
            // Shrinking to one row drops the 30 copper that no longer fits.
            Assert.Contains("30 Copper dropped", host.Run("click Apply to all"));
            Assert.Equal(1, inventory.GetHeight());
            // As before returns every player to their own size, here 4 rows.
            host.Run("click As before");
            Assert.Equal(4, inventory.GetHeight());

            var boar = Object.FindObjectsByType<BaseAI>(FindObjectsSortMode.None).First();
            host.Run("click Turn off creature AI");
            // While creature AI is off, UpdateAI returns false; toggling again restores true.
            Assert.False(boar.UpdateAI(0.1f));
            host.Run("click Turn off creature AI");
            Assert.True(boar.UpdateAI(0.1f));
            var log = string.Join("\n", Commands.Log);
            // Every change is logged as a command, in both directions.
            foreach (var text in new[] { "inventory size for everyone: 1 rows", "inventory size: each player's own", "creature AI: off", "creature AI: on" })
                Assert.Contains(text, log);
        }

        [Fact]
        public void RulesPageCountsListsAndResets()
        {
            var host = OnRules();
            // Two world rules and one game rule set directly, without the panel, to check the
            // counts.
            WorldRules.SetRecipes(RuleScope.World, "recipe_swordbronze=forge,1,2,bronze*8*4");
            DropRules.Set("Boar", new List<DropCellRule>(), RuleScope.World);
            WorldRules.SetSpeed(RuleScope.Game, "craft", 2f);
            // Two frames let the page recount before the screen is read.
            Assert.Contains("Rules: 2 in this world, 1 for the whole game.", host.Run("frames 2", "screen"));

            // Only changed hides rows with no rule; the second click brings them back.
            host.Run("click Only changed");
            Assert.DoesNotContain("Plant and crop growth", host.Screen());
            host.Run("click Only changed");
            host.Run("click " + host.At("Recipe: recipe_swordbronze", "\"×\""));
            Assert.Empty(WorldRules.Layer(RuleScope.World).Recipes);

            // The first click only arms the reset, so the drop rule is still there.
            host.Run("click Reset everything here");
            Assert.Single(WorldRules.Layer(RuleScope.World).Drops);
            host.Run("click Really reset? Click again");
            // The reset clears only the world layer; the game's craft speed rule remains.
            Assert.Equal((0, 1), (WorldRules.Layer(RuleScope.World).Count, WorldRules.Layer(RuleScope.Game).Count));
            // Clearing the drop rule restores the boar's drops on the prefab.
            Assert.Equal(2, FirstDrop(ZNetScene.instance.GetPrefab("Boar")).m_amountMax);
        }

        [Fact]
        public void WorldAndGameLayersComeBackAndWorldWins()
        {
            // A rule for the whole game, set at the main menu; then a world rule for the same.
            var host = new ValheimHost(null, "--menu");
            host.Run("key F2", "click Rules", "click Whole game");
            for (int i = 0; i < 3; i++) Click(host, "Stack multiplier", "+");
            // The whole-game rule is saved as a key line in the game-rules file.
            Assert.Contains("adminmenu_stackmul 2", GameRules(host));
            // A new host on the same folder reads the game rules back and loads the world.
            host = new ValheimHost(host.Dir).WithCheats();
            host.Run("click Rules", "click World");
            Click(host, "Stack multiplier", "+");
            // One step on the world layer gives 1.25, and the world value wins over the game's 2.
            Assert.Equal(1.25f, WorldRules.StackMultiplier);
            host.Run("game logout");

            // Rejoining the world after logging out brings both layers back.
            host = new ValheimHost(host.Dir);
            host.Run("frames 2");
            Assert.Equal((1.25f, 2f), (WorldRules.StackMultiplier, WorldRules.Layer(RuleScope.Game).StackMultiplier.Value));

            // Another admin (or the console) changes a world key; the file is edited outside the game.
            ZoneSystem.instance.SetGlobalKey("adminmenu_stackmul 3");
            // Seventy frames let the menu notice the changed world key.
            host.Run("frames 70");
            Assert.Equal(3f, WorldRules.StackMultiplier);
            // Replaces the file so it holds only a craft speed; Reload drops the game's stack
            // multiplier.
            File.WriteAllText(Path.Combine(host.Dir, "config", "AdminMenu.game-rules.txt"), "adminmenu_speed craft=4\n");
            host.Run("key F2", "click Reload");
            Assert.Equal((4f, (float?)null), (WorldRules.Speed("craft").Value, WorldRules.Layer(RuleScope.Game).StackMultiplier));
        }

        [Fact]
        public void LockedPanelStaysOnlyForTheKeptId()
        {
            var host = OnRules();
            // "Keep access for me" is on from the start.
            host.Run("click Modpack protection", "click Lock the panel", "click Really lock? Click again");
            // The lock is written to the plug-in's single config file.
            var config = File.ReadAllText(Directory.GetFiles(Path.Combine(host.Dir, "config"), "*.cfg").Single());
            // The note names the file the plug-in writes.
            Assert.Contains("(BepInEx/config/" + Plugin.PluginGuid + ".cfg)", host.Screen());
            Assert.Contains("PanelLocked = true", config);
            Assert.Contains("UnlockedFor = Steam_76561190000000001", config);
            // The player whose id was kept still sees the panel.
            Assert.Contains("Admin menu", host.Run("frames 2", "screen"));

            // A host with another id on the same folder cannot open the panel.
            var other = new ValheimHost(host.Dir, "--id", "76561190000000002");
            Assert.DoesNotContain("Admin menu", other.Run("key F2", "screen"));

            // An entry matches the player's name too, in any case: this other player is also called Host.
            string file = Directory.GetFiles(Path.Combine(host.Dir, "config"), "*.cfg").Single();
            // The entry is a comma list; "host" matches the player's name regardless of case.
            File.WriteAllText(file, File.ReadAllText(file).Replace("UnlockedFor = Steam_76561190000000001", "UnlockedFor = 123,host"));
            other = new ValheimHost(host.Dir, "--id", "76561190000000002");
            Assert.Contains("Admin menu", other.Run("key F2", "screen"));
        }

        // ---- rules beneath

        [Fact]
        public void RecipeRuleTextRoundTripsAndRefuses()
        {
            // Decoding trims and lower-cases names, and clamps the numbers: 12 comes out as 10 and
            // 0 as 1; the ^ marker survives.
            var rule = RecipeRuleText.Decode(" Forge ,12,0,iron*20*5/^Wood*10*0");
            Assert.Equal("forge,10,1,iron*20*5/^wood*10*0", RecipeRuleText.Encode(rule));
            Assert.Equal("-,1,1,", RecipeRuleText.Encode(RecipeRuleText.Decode("-,1,1,")));
            // Refused: empty text, a missing resource field, a non-number, a resource with too few
            // parts, an empty name.
            foreach (var bad in new[] { "", "forge,1,1", "forge,x,1,", "forge,1,1,iron*2", "forge,1,1,*2*0", "forge,1,1,iron*2*z" })
                Assert.Null(RecipeRuleText.Decode(bad));

            // Keys are lower-cased, so b later replaces B; bad entries are dropped and the output
            // is sorted, putting a first.
            var table = RecipeRuleText.ParseTable("B=forge,1,2,;a=-,1,1,wood*1*0;bad=forge;=x;b=forge,1,3,");
            Assert.Equal("a=-,1,1,wood*1*0;b=forge,1,3,", RecipeRuleText.FormatTable(table));
            // An empty table formats as null, not as an empty string.
            Assert.Null(RecipeRuleText.FormatTable(new Dictionary<string, RecipeRule>()));
            // Names with a space, a semicolon, or none at all are refused.
            Assert.False(RecipeRuleText.ValidName("boar tusk") || RecipeRuleText.ValidName("a;b") || RecipeRuleText.ValidName(""));
        }

        [Fact]
        public void DropRuleTextRoundTripsAndRefuses()
        {
            // Clamping traced: meat's minimum −3 becomes 0, its maximum 20000 becomes 10000, and
            // its chance is cut to four decimals; hide's maximum 2 is raised to its minimum 5 and
            // its chance 1.5 lowered to 1.
            var cells = DropRuleText.Decode("Meat*-3*20000*0.33333/hide*5*2*1.5");
            Assert.Equal("meat*0*10000*0.3333/hide*5*5*1", DropRuleText.Encode(cells));
            Assert.True(DropRuleText.Same(cells, DropRuleText.Decode(DropRuleText.Encode(cells))));
            // "-" means no drops at all, an empty list, unlike bad text, which gives null.
            Assert.Empty(DropRuleText.Decode("-"));
            foreach (var bad in new[] { null, "meat*1*2", "*1*2*1", "meat*1*2*x/hide*1*1*1" })
                Assert.Null(DropRuleText.Decode(bad));

            // An empty drop list survives the table as "-"; bad entries are dropped.
            var table = DropRuleText.ParseTable("Boar=-;greydwarf=wood*1*2*1;bad=meat*1;=x");
            Assert.Equal("boar=-;greydwarf=wood*1*2*1", DropRuleText.FormatTable(table));
        }

        [Fact]
        public void WorldRulesMergeLayersWithTheWorldFirst()
        {
            var host = OnRules();
            WorldRules.SetStack(RuleScope.Game, "Wood", 70);
            WorldRules.SetStack(RuleScope.Game, "Stone", 60);
            WorldRules.SetStack(RuleScope.World, "wood", 90);
            WorldRules.SetRepairRadius(RuleScope.Game, 80f);
            // World wood 90 wins, game stone 60 shows through, and a game radius of 80 comes out
            // as 50.
            Assert.Equal((90, 60, 50f), (WorldRules.Stacks["wood"], WorldRules.Stacks["stone"], WorldRules.RepairRadius));

            WorldRules.SetRepairRadius(RuleScope.World, 5f);
            // A stack of 0 removes the world entry, so the game's 70 for wood shows again.
            WorldRules.SetStack(RuleScope.World, "wood", 0);
            Assert.Equal((70, 5f), (WorldRules.Stacks["wood"], WorldRules.RepairRadius));
            // Counts only the valid non-zero entries under known keys: a and d, so 2.
            Assert.Equal(2, WorldRules.CountOf(new Dictionary<string, string> { ["adminmenu_stacks"] = "a=1;b=0;c=x;d=4", ["adminmenu_speed"] = "e=0", ["other"] = "1" }));

            WorldRules.ResetAll(RuleScope.Game);
            // Resetting the game layer removes stone but leaves the world radius of 5.
            Assert.Equal((0f, false), (WorldRules.RepairRadius - 5f, WorldRules.Stacks.ContainsKey("stone")));
        }
    }
}
