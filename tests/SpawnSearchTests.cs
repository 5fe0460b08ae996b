/*
 * Works the spawn, effects, search, favourites, location, bookmarks and dev hammer pages through a
 * ValheimHost, clicking, typing and reading its screen and log. The rule tests then reach private
 * statics of Panel and Bookmarks by reflection to check amounts, file lines and query parsing
 * directly. Bookmarks and the dev hammer keep state for the whole process, so Dispose puts both
 * back after each test. Restarts reuse host.Dir, which is how saved config, cache and bookmarks
 * are checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AdminMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// The spawn and effects pages, search, favourites, location search, bookmarks and the
    /// dev hammer, through the example host; then the rules they rest on.
    public class SpawnSearchTests : IDisposable
    {
        /// <summary>
        /// Private statics of the tested classes, read and set by reflection in Dispose and the
        /// rule tests.
        /// </summary>
        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.NonPublic;

        public void Dispose()
        {
            // The dev hammer changes the Hammer's shared build categories, so it is turned off
            // before the next test.
            if (DevHammer.On) DevHammer.Set(false);
            // The bookmarks file is the process's (its path is read once): leave it empty.
            var file = (string)typeof(Bookmarks).GetField("FilePath", Statics).GetValue(null);
            if (File.Exists(file)) File.Delete(file);
            // Clearing the cached list makes the next use read the file again instead of carrying
            // this test's bookmarks forward.
            typeof(Bookmarks).GetField("all", Statics).SetValue(null, null);
        }

        /// <summary>
        /// Opens a host with cheats on and clicks the named page.
        /// </summary>
        private static ValheimHost On(string page) { var host = new ValheimHost().WithCheats(); host.Run("click " + page); return host; }

        /// <summary>
        /// Counts output lines that contain the text, so repeated events such as spawns can be
        /// counted.
        /// </summary>
        private static int Count(string text, string what) => text.Split('\n').Count(l => l.Contains(what));

        /// <summary>
        /// The Unity truth test on m_dropPrefab skips items whose drop prefab is missing or
        /// destroyed.
        /// </summary>
        private static List<ItemDrop.ItemData> Carried(string prefab) =>
            Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).ToList();

        // ---- jobs

        [Fact]
        public void SpawnPageListsItemsByCategoryAndGivesOnRightClick()
        {
            var host = On("Spawn");
            var screen = host.Screen();
            // Each tab label carries its item count, and Wood is shown as an image.
            foreach (var tab in new[] { "Ranged (1)", "Magic (1)", "Arrows & bolts (1)", "Shields (1)", "image \"Wood\"" })
                Assert.Contains(tab, screen);
            // Dev items such as Greydwarf_throw stay hidden until the Dev items switch is clicked.
            Assert.DoesNotContain("Greydwarf_throw", screen);

            int meat = Carried("CookedMeat").Sum(i => i.m_stack);
            // A plain right click gives one, with LeftShift a full stack, and with LeftAlt the
            // item is dropped on the ground.
            var given = host.Run("rclick CookedMeat", "rclick LeftShift ArrowWood", "rclick LeftAlt Wood");
            Assert.Equal(meat + 1, Carried("CookedMeat").Sum(i => i.m_stack));
            // A shifted give of arrows yields one stack of 100.
            Assert.Equal(100, Carried("ArrowWood").Single().m_stack);
            Assert.Contains("game: 1 Wood dropped", given);

            // The Quality slider applies to the hover card too.
            host.Slide("label \"Quality\"", 3);
            host.Run("hover SwordBronze");
            Assert.Contains("Quality: 3", host.Screen());

            host.Run("click Dev items", "click Dev (1)");
            Assert.Contains("image \"Greydwarf_throw\"", host.Screen());
            host.Type("label \"Search\"", "bow");
            Assert.Contains("image \"Bow\"", host.Screen());
            Assert.DoesNotContain("image \"Wood\"", host.Screen());
        }

        [Fact]
        public void ItemCardGivesStacksToTheInventoryAndTheRestToTheGround()
        {
            var host = On("Spawn");
            host.Run("click SwordBronze");
            host.Slide("label \"Quality\"", 3);
            host.Run("click Give");
            Assert.Equal(3, Carried("SwordBronze").Last().m_quality);
            // One arrow carried first: the give tops its stack up before it takes a slot.
            host.Run("click Close the setup", "rclick ArrowWood", "click ArrowWood");
            // A fraction in pieces and over 1000 stacks both disable Give and name the problem.
            foreach (var (amount, unit, problem) in new[] { ("1.5", "pcs", "a whole number above zero"), ("1001", "stacks", "No more than 1000 stacks") })
            {
                host.Type("label \"Amount\"", amount);
                host.Run("click " + unit, "hover Give");
                Assert.Contains("button disabled \"Give\"", host.Screen());
                Assert.Contains(problem, host.Screen());
            }
            host.Type("label \"Amount\"", "3000");
            host.Run("click pcs");
            Assert.Contains("label \"= 30 stacks of 100\"", host.Screen());
            // The test takes the inventory as 32 slots, so free counts the empty ones.
            int free = 32 - Player.m_localPlayer.GetInventory().GetAllItems().Count;
            var given = host.Run("click Give");
            // Of 3000 arrows, 99 top up the carried one, free * 100 fill empty slots and the rest
            // drop: with free = 20 that is 901 on the ground, nine drops of 100 counted here plus
            // one arrow.
            Assert.Equal(29 - free, Count(given, "100 ArrowWood dropped"));
            // The carried total is the topped-up stack of 100 plus 100 per empty slot, 2100 when
            // free is 20.
            Assert.Equal(free * 100 + 100, Carried("ArrowWood").Sum(i => i.m_stack));
            Assert.Contains($"given: Wood arrow — {free * 100 + 99} to the inventory — {2901 - free * 100} on the ground", Commands.Log.Last());

            // One stack sent to the ground drops 100 arrows at once.
            Assert.Contains("100 ArrowWood dropped", host.Run("click 1 stack", "click Ground", "click Give"));
        }

        [Fact]
        public void CreaturePageSpawnsAroundThePlayerAtTheLevelAndTamedWhenAsked()
        {
            var host = On("Spawn");
            // A right click spawns one, with LeftShift ten, with LeftAlt one tamed, so two boars
            // of which one is tamed.
            var quick = host.Run("click Creatures", "frames 3", "rclick Boar", "rclick LeftShift Deathsquito", "rclick LeftAlt Boar");
            Assert.Equal(2, Count(quick, "Boar appears"));
            Assert.Equal(10, Count(quick, "Deathsquito appears"));
            Assert.Equal(1, Count(quick, "Boar is tamed"));

            host.Run("click Greydwarf");
            // Greydwarf's setup has no Tamed switch; Boar's has.
            Assert.DoesNotContain("\"Tamed\"", host.Screen());
            host.Run("click Close the setup", "click Boar");
            host.Type("How many", "301");
            // 301 disables Spawn.
            Assert.Contains("button disabled \"Spawn\"", host.Screen());
            host.Type("How many", "5");
            host.Slide("label \"Level\"", 3);
            host.Run("click Tamed");
            // At picks the Spawn button by the How many field, not another Spawn on the screen.
            var made = host.Run("click " + host.At("How many", "button \"Spawn\""));
            // Count, level and tameness apply to every creature: five lines of each.
            foreach (var line in new[] { "Boar appears", "Boar is level 3", "Boar is tamed" }) Assert.Equal(5, Count(made, line));
        }

        [Fact]
        public void EffectsPageAppliesToYouOrTheAimedTargetAndRemoves()
        {
            var host = On("Effects");
            host.Type("Duration, s", "30");
            Assert.Contains("Host gets Poison", host.Run("click Poisoned"));
            // Poison keeps its typed 30 s; with the field emptied Minor healing shows 10 s.
            host.Type("Duration, s", "");
            host.Run("click Minor healing");
            Assert.Contains("label \"Poisoned · 30 s\"", host.Screen());
            Assert.Contains("label \"Minor healing · 10 s\"", host.Screen());
            host.Type("label \"Filter\"", "burn");
            Assert.DoesNotContain("\"Wet\"", host.Screen());

            // With the aimed target chosen, Burning goes on the boar looked at and Remove takes it
            // off there.
            var aimed = host.Run("click On the aimed target", "game look-at Boar", "click Burning", "click Remove");
            Assert.Contains("Boar gets Burning\n", aimed);
            Assert.Contains("Boar loses Burning", aimed);
            var cleared = host.Run("click On the aimed target", "click Clear all from myself");
            // Clear all from myself runs clearstatus even with the aimed target chosen.
            Assert.Contains("console> clearstatus", cleared);
            Assert.Contains("label \"No effects.\"", host.Screen());
        }

        [Fact]
        public void SearchFindsFunctionsItemsCreaturesAndEffectsAndOpensThem()
        {
            var host = new ValheimHost().WithCheats();
            // Types into the field found from the Rules button, waits three frames for results,
            // and returns the screen.
            string Search(string text) { host.Type("button \"Rules\"", text); host.Run("frames 3"); return host.Screen(); }
            foreach (var (query, found) in new[]
            {
                ("boar", "button \"Creatures (1)\""), ("!bronze", "button \"Bronze sword\""), ("#arrowwood", "button \"Wood arrow\""),
                ("=damage>30", "label \"Damage 80\""), ("?meadows and beyond", "Wood arrow"), ("@valheim", " · Valheim\""),
                ("~Кабан", "label \"Кабан\""), ("/weather", "button \"Natural weather\""), ("zzzz", "Nothing found."),
                ("=zzz>1", "No such property or number: zzz"), ("=", "button \"Food health\""),
                ("keep my", "label \"Player\""), ("apply to all", "label \"Rules\""),
            })
                Assert.Contains(found, Search(query));
            // The Crude bow's damage does not pass the damage above 30 filter.
            Assert.DoesNotContain("Crude bow", Search("=damage>30"));

            Search("/weather");
            host.Run("click Natural weather");
            Assert.Contains("label \"Each game runs its own weather", host.Screen());
            Search("boar");
            // The +1 next to the Boar result spawns exactly one.
            Assert.Equal(1, Count(host.Run("click " + host.At("button \"Boar\"", "button \"+1\"")), "Boar appears"));
            Search("bronze sword");
            Assert.Contains("button \"Close the setup\"", host.Run("click Bronze sword", "screen"));
            Search("poison");
            host.Run("click Poisoned");
            Assert.Contains("field \"Poisoned\"", host.Screen());
        }

        [Fact]
        public void FavouritesRunFromTheBarAndAreKeptAcrossARestart()
        {
            var host = new ValheimHost().WithCheats();
            host.Run("rclick God mode", "rclick Heal");
            Assert.Contains("console> god on", host.Run("click God mode"));
            host.Run("rclick Heal");
            var config = File.ReadAllText(Path.Combine(host.Dir, "config", Plugin.PluginGuid + ".cfg"));
            // Heal was favoured and then unfavoured by a second right click, leaving only god;
            // carriage returns are stripped first so the check does not depend on line endings.
            Assert.Contains("Favorites = god\n", config.Replace("\r", ""));

            // A new host on the same directory reads the saved favourites back.
            host = new ValheimHost(host.Dir).WithCheats();
            // Heal shows once, so it is not in the favourites bar as well.
            Assert.Equal(1, Count(host.Screen(), "button \"Heal\""));
            Assert.Contains("console> god on", host.Run("click God mode"));
        }

        [Fact]
        public void LocationSearchPinsTeleportsAndKeepsItsScanInTheCache()
        {
            var host = On("Search");
            host.Run("frames 3");
            Assert.Contains("button \"Eikthyr · 200 m · 1 in radius\"", host.Screen());
            host.Type("label \"Radius\"", "abc");
            // Text that is not a number leaves the radius at 1000.
            Assert.Equal(1000f, LocationFinder.Radius);
            host.Type("label \"Radius\"", "100");
            host.Type("label \"Filter\"", "camp");
            Assert.DoesNotContain("Eikthyr", host.Screen());

            var pins = host.Run("click Greydwarf camp", "frames 2");
            Assert.Contains("map pin \"Greydwarf camp\" at (320, -210)", pins);
            // The camp at -380 lies outside the 100 m radius and gets no pin.
            Assert.DoesNotContain("-380", pins);
            Assert.Contains("Host teleported to (320, 1, -210)", host.Run("click Teleport to the nearest"));
            // Refresh removes the pins and places them again.
            Assert.Contains("removed\ngame: map pin \"Greydwarf camp\" at (320, -210)", host.Run("click Refresh"));
            // Clicking the kind again removes its pin.
            Assert.Contains("map pin \"Greydwarf camp\" at (320, -210) removed", host.Run("click Greydwarf camp"));
            Assert.Contains("removed", host.Run("click Greydwarf camp", "click Remove pins"));
            host.Run("click TP");
            Assert.Contains("Host teleported to (-380, 1, -300)", host.Run("click " + host.At("-380", "button \"Teleport\"")));

            // The next start takes the places' facts from the cache instead of reading them again.
            var cache = Path.Combine(host.Dir, "cache", "AdminMenu.locations.txt");
            // Renaming an entry in the cache file shows whether the next start reads the cache or
            // scans again.
            File.WriteAllText(cache, File.ReadAllText(cache).Replace("$npc_haldor", "Hildir"));
            host = new ValheimHost(host.Dir).WithCheats();
            host.Run("click Search", "frames 3");
            // Hildir is shown, so the places came from the edited cache.
            Assert.Contains("button \"Hildir · 1.1 km\"", host.Screen());
        }

        [Fact]
        public void BookmarksAreRememberedPerWorldAndKeptAcrossARestart()
        {
            var host = new ValheimHost().WithCheats();
            // Remembering without a name records the spot as its coordinates, X 0 Z 0.
            host.Run("screen", "click #10", "click Remember here");
            Player.m_localPlayer.TeleportTo(new Vector3(30, 0, 40), Quaternion.identity, true);
            host.Type("button \"Bookmarks\"", "Camp");
            host.Run("click Remember here");
            Assert.Contains("label \"X 0 Z 0\"", host.Screen());
            // Camp at (30, 0, 40) is shown 50 m from the first bookmark at the origin: the square
            // root of 30² + 40².
            Assert.Contains("label \"50 m\"", host.Screen());
            Assert.Contains("Host teleported to (0, 0, 0)", host.Run("click " + host.At("X 0 Z 0", "button \"Teleport\"")));
            // The × beside X 0 Z 0 removes that bookmark, so it is gone after the restart.
            host.Run("click " + host.At("X 0 Z 0", "button \"×\""));

            // A line for another world is added to the file; it must not show in this one.
            File.AppendAllText((string)typeof(Bookmarks).GetField("FilePath", Statics).GetValue(null), "Asgard\tHall\t1\t2\t3\n");
            host = new ValheimHost(host.Dir).WithCheats();
            host.Run("screen", "click #10");
            Assert.Contains("label \"Camp\"", host.Screen());
            Assert.DoesNotContain("X 0 Z 0", host.Screen());
            Assert.DoesNotContain("Hall", host.Screen());
        }

        [Fact]
        public void DevHammerPlacesMarkedPiecesAndTakesDownOnlyThose()
        {
            var host = new ValheimHost().WithCheats();
            // The Hammer's category labels list, read once and checked as the dev hammer changes
            // it.
            var labels = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_categoryLabels;
            host.Run("click Dev hammer", "click Rocks (");
            Assert.Contains("Dev: Rocks 1/1", labels);
            host.Run("click Trees (");
            Assert.Contains("Dev: Trees 1/1", labels);
            // Choosing Trees replaces the Rocks category instead of adding to it.
            Assert.DoesNotContain("Dev: Rocks 1/1", labels);

            Player.m_localPlayer.TeleportTo(new Vector3(50, 0, 50), Quaternion.identity, true);
            host.Run("frames 2", "game build amdev_trees_Beech1");
            Assert.Contains("Dev hammer placed: Beech1", Commands.Log.Last());
            // The piece is found at (50, 0, 52), two metres ahead of the player at (50, 0, 50).
            var placed = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Single(v => v.transform.position.Equals(new Vector3(50, 0, 52)));
            // Pieces the dev hammer places are marked with adminmenu_dev on their ZDO.
            Assert.True(placed.GetZDO().GetBool("adminmenu_dev"));
            Assert.Contains("game: Beech1 removed", host.Run("game demolish", "frames 1"));
            // The Unity comparison is false once the placed object is destroyed.
            Assert.False(placed);
            // The world's own tree, straight ahead, is not the dev hammer's to take down.
            Player.m_localPlayer.TeleportTo(new Vector3(10, 0, -6), Quaternion.identity, true);
            Assert.Contains("took nothing down", host.Run("frames 2", "game demolish"));

            host.Run("click Dev hammer");
            // Turning the dev hammer off removes every Dev label from the Hammer.
            Assert.DoesNotContain(labels, l => l.StartsWith("Dev:"));
        }

        // ---- rules

        [Fact]
        public void SpawnerFilesItemsByCategorySplitsStacksAndClampsQuality()
        {
            new ValheimHost();
            var db = ObjectDB.instance;
            // An untranslated name and, next, an empty icon list both send the item to the dev
            // category.
            db.GetItemPrefab("Tin").GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_untranslated";
            db.GetItemPrefab("Copper").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new Sprite[0];
            // Forget then Refresh rebuilds the item list so the changed prefabs are read again.
            Spawner.Forget();
            Spawner.Refresh();
            foreach (var (prefab, category) in new[] { ("Wood", "materials"), ("Coins", "misc"), ("Bow", "ranged"), ("StaffFireball", "magic"), ("Hammer", "tools"),
                ("ArrowWood", "ammo"), ("MeadBaseHealthMinor", "meads"), ("CookedMeat", "food"), ("Greydwarf_throw", "dev"), ("Tin", "dev"), ("Copper", "dev") })
                Assert.Equal("cat." + category, Spawner.Items.Single(e => e.Prefab == prefab).Category);
            // Hair1 is left out of the list entirely.
            Assert.DoesNotContain(Spawner.Items, e => e.Prefab == "Hair1");

            // 250 arrows are given as stacks of 100, 100 and 50.
            Spawner.GiveItem("ArrowWood", 250, 9, false);
            Spawner.GiveItem("ShieldWood", 2, 9, false);
            Spawner.GiveItem("ShieldWood", 1, 0, false);
            Assert.Equal(new[] { 100, 100, 50 }, Carried("ArrowWood").Select(i => i.m_stack));
            // Quality 9 becomes 1 for arrows and 3 for the shield; quality 0 becomes 1.
            Assert.Equal(new[] { 1, 1, 1 }, Carried("ArrowWood").Select(i => i.m_quality));
            Assert.Equal(new[] { 3, 3, 1 }, Carried("ShieldWood").Select(i => i.m_quality));
            int from = Stubs.Host.Output.Count;
            Spawner.GiveItem("Wood", 120, 1, true);
            // 120 Wood on the ground drops as 50, 50 and 20; Substring skips the six-character
            // "game: " prefix of each line.
            Assert.Equal(new[] { "50 Wood", "50 Wood", "20 Wood" }, Stubs.Host.Output.Skip(from).Select(l => l.Substring(6, l.IndexOf(" dropped") - 6)));
        }

        [Fact]
        public void AmountMustBeAWholeNumberOfAtLeastOneAndAtMostAThousandStacks()
        {
            new ValheimHost();
            // Pieces takes the entry and fills two out arguments, the stack count and the problem
            // text, read back from args[1] and args[2].
            var pieces = typeof(Panel).GetMethod("Pieces", Statics);
            foreach (var (typed, inStacks, stack, want, stacks, problem) in new[]
            {
                ("250", false, 100, 250, 3, null), (" 2 ", true, 100, 200, 2, null), ("0", false, 100, 0, 0, "a whole number"),
                ("100001", false, 100, 100001, 1001, "1000 stacks"),
            })
            {
                typeof(Panel).GetField("spawnAmount", Statics).SetValue(null, typed);
                typeof(Panel).GetField("countInStacks", Statics).SetValue(null, inStacks);
                var args = new object[] { new Spawner.Entry { MaxStack = stack }, 0, null };
                Assert.Equal(want, (int)pieces.Invoke(null, args));
                Assert.Equal(stacks, (int)args[1]);
                if (problem == null) Assert.Null(args[2]);
                else Assert.Contains(problem, (string)args[2]);
            }
        }

        [Fact]
        public void PropertyQueriesReadEitherLanguageAndMatchOnlyWhenEveryClauseDoes()
        {
            new ValheimHost();
            foreach (var property in SearchCatalog.Properties) property.Ru = property.En = null;   // no catalogue built yet
            int Index(string key) => Array.FindIndex(SearchCatalog.Properties, p => p.Key == key);
            // Clauses split on semicolons: an operator with a number, a bare name in either
            // language, and ":" read as "=" with a comma decimal, 1,5 giving 1.5.
            var read = SearchCatalog.ParseConditions("Damage>=20; огонь; fire:1,5", out string bad);
            Assert.Null(bad);
            Assert.Equal((">=", 20f, Index("prop.damage")), (read[0].Op, read[0].Value, read[0].Properties.Single()));
            Assert.Equal(((string)null, Index("prop.fire")), (read[1].Op, read[1].Properties.Single()));
            Assert.Equal(("=", 1.5f), (read[2].Op, read[2].Value));
            // Every property's Russian and English name, lowercased, parses to that property.
            foreach (var property in SearchCatalog.Properties)
                foreach (var name in new[] { L.Ru(property.Key), L.En(property.Key) })
                    Assert.Contains(Index(property.Key), SearchCatalog.ParseConditions(name.ToLowerInvariant() + ">1", out _).Single().Properties);
            // An unknown name returns just the name; a bad number or a missing name returns the
            // whole clause; in all three the result is null.
            foreach (var (text, unknown) in new[] { ("zzz>1", "zzz"), ("fire>abc", "fire>abc"), (">5", ">5") })
            {
                Assert.Null(SearchCatalog.ParseConditions(text, out bad));
                Assert.Equal(unknown, bad);
            }

            // Item properties start at 0 and the others at NaN, then damage and slash are set to
            // 35.
            var values = SearchCatalog.Properties.Select(p => p.Kind == SearchCatalog.Kind.Item ? 0f : float.NaN).ToArray();
            values[Index("prop.damage")] = values[Index("prop.slash")] = 35f;
            var sword = new SearchCatalog.Thing { Values = values };
            bool Matches(SearchCatalog.Thing thing, string query, List<int> matched = null) =>
                SearchCatalog.Matches(thing, SearchCatalog.ParseConditions(query, out _), matched ?? new List<int>());
            var which = new List<int>();
            Assert.True(Matches(sword, "damage>20; slash=35", which));
            // Matched indices are added in clause order.
            Assert.Equal(new[] { Index("prop.damage"), Index("prop.slash") }, which);
            // Every clause must hold, so the bare fire clause fails the whole query.
            Assert.False(Matches(sword, "damage>20; fire"));
            // damage<35 fails since 35 is not below 35.
            Assert.False(Matches(sword, "damage<35"));
            Assert.False(Matches(sword, "run speed>=0"));
            // A Thing with no values matches nothing.
            Assert.False(Matches(new SearchCatalog.Thing(), "damage"));
        }

        [Fact]
        public void RadiusFieldTakesNumbersOfAtLeastOneMetre()
        {
            var host = On("Search");
            host.Slide("label \"Radius\"", 1);
            // The slider's end gives 20000.
            Assert.Equal(20000f, LocationFinder.Radius, 0.5f);
            Assert.Contains("field \"20000\"", host.Screen());
            // 0.5 is below one metre and leaves 20000; 1,5 with a comma is read as 1.5.
            foreach (var (typed, radius) in new[] { ("0.5", 20000f), ("1,5", 1.5f) })
            {
                host.Type("label \"Radius\"", typed);
                Assert.Equal(radius, LocationFinder.Radius, 0.5f);
            }
            // The slider still moves the radius after one was typed.
            host.Slide("label \"Radius\"", 1);
            Assert.Contains("field \"20000\"", host.Screen());
        }

        [Fact]
        public void NearestMarkedPlaceAndPinsComeFromTheMarkedKindsAndSurviveALanguageSwitch()
        {
            var host = On("Search");
            host.Run("frames 3");
            LocationFinder.Kind Kind(string name) => LocationFinder.Kinds.First(k => k.Name.StartsWith(name));
            // With no kind marked there is no nearest place.
            Assert.False(LocationFinder.NearestMarked(out _, out _));
            LocationFinder.Toggle(Kind("Hint: Eikthyr"));
            LocationFinder.Toggle(Kind("Haldor"));
            // Frames pass so the marked kinds can be searched and pinned.
            host.Run("frames 40");
            Assert.True(LocationFinder.NearestMarked(out Vector3 place, out var kind));
            Assert.Equal(("Hint: Eikthyr", new Vector3(60, 0, -45)), (kind.Name, place));
            // The Eikthyr hint gets two pins and Haldor one.
            Assert.Equal(new[] { 2, 1 }, new[] { Kind("Hint: Eikthyr").Pins.Count, Kind("Haldor").Pins.Count });

            var switched = host.Run("click Settings", "click Русский", "frames 40");
            // After the language switch the pins come back under the Russian name and both kinds
            // stay marked.
            Assert.Contains("map pin \"Наводка: Eikthyr\" at (60, -45)", switched);
            Assert.Equal(2, LocationFinder.Kinds.Count(k => k.Marked));
        }

        [Fact]
        public void APlacePrefabThatFailsToLoadIsNotReadAgainAndAgain()
        {
            var host = new ValheimHost().WithCheats();
            var dolmen = ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == "Dolmen01").m_prefab;
            dolmen.Load();
            // The asset is destroyed and released, so every later load of this place fails.
            UnityEngine.Object.DestroyImmediate(dolmen.Asset);
            dolmen.Release();
            host.Run("click Search", "frames 5");
            int version = LocationScanner.Version;
            host.Run("frames 20");
            // An unchanged Version after 20 frames means the failing prefab is not read again each
            // frame.
            Assert.Equal(version, LocationScanner.Version);
            Assert.Contains("Structures and other (1)", host.Screen());
        }

        [Fact]
        public void BookmarksFileKeepsGoodLinesOfEveryWorldAndCleansNames()
        {
            new ValheimHost();
            var file = (string)typeof(Bookmarks).GetField("FilePath", Statics).GetValue(null);
            // Two of the Midgard lines are bad, one with x for a number and one with too few
            // fields; the Asgard line is good.
            File.WriteAllText(file, "Midgard\tHome\t1.5\t2\t-3\nMidgard\tbroken\t1\tx\t3\nMidgard\tshort\t1\t2\nAsgard\tHall\t1\t2\t3\n");
            typeof(Bookmarks).GetField("all", Statics).SetValue(null, null);
            Assert.Equal(("Home", new Vector3(1.5f, 2, -3)), (Bookmarks.Here().Single().Name, Bookmarks.Here().Single().Place));
            Bookmarks.Add("a\tb\nc ", new Vector3(1.234f, 0, -7));
            Bookmarks.Add(" ", Vector3.zero);
            // Bad lines are dropped on save but other worlds' lines stay; tabs and line breaks in
            // names become spaces and ends are trimmed, a blank name becomes Point, and 1.234 is
            // written as 1.23.
            Assert.Equal(new[] { "Midgard\tHome\t1.5\t2\t-3", "Asgard\tHall\t1\t2\t3", "Midgard\ta b c\t1.23\t0\t-7", "Midgard\tPoint\t0\t0\t0" },
                File.ReadAllLines(file));
        }

        [Fact]
        public void SpawnTooltipFollowsTheLanguageAndGivesWayToSearchResults()
        {
            var host = On("Spawn");
            host.Run("hover SwordBronze", "click Settings", "click Русский", "click Спавн", "hover SwordBronze");
            Assert.Contains("Bronze sword\\n", host.Screen());
            Assert.DoesNotContain("LMB", host.Screen());
            // With search text set, search results take the tooltip's place.
            foreach (var typed in new[] { "searchText", "searchShown" }) typeof(Panel).GetField(typed, Statics).SetValue(null, "bronze");
            host.Run("frames 2");
            Assert.DoesNotContain("Bronze sword\\n", host.Screen());

            // The location page's Refresh is not the header's Reload in favourites.
            host.Run("click ×", "click Поиск");
            host.Run("rclick " + host.At("Радиус", "\"Обновить\""));
            // A right click on the location page's Refresh must not add a favourite, so the
            // favourites stay empty.
            Assert.Equal("", Plugin.StateFavorites.Value);
        }
    }
}
