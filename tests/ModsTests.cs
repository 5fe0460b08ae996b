using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AdminMenu;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// Other mods' tabs, the Mods page, the public APIs and the bridges, with the stand-in
    /// mods the host loads with `--mods`; then the rules they rest on.
    public class ModsTests
    {
        /// <summary>
        /// Puts "--mods" ahead of any other options; the null first argument gives the host no
        /// chosen directory.
        /// </summary>
        private static ValheimHost WithMods(params string[] options) => new ValheimHost(null, new[] { "--mods" }.Concat(options).ToArray());

        /// <summary>
        /// Counts the local player's coins as the sum of every inventory stack named "$item_coins",
        /// since they can be split over several stacks.
        /// </summary>
        private static int Coins() => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_coins").Sum(i => i.m_stack);

        // ---- jobs

        [Fact]
        public void ModTabsShowAndDrawWithThePanelApi()
        {
            var host = WithMods();
            host.Run("key F2");
            Assert.Contains("[Warning:AdminMenu] mod tab discovery (example.cuttab): Unexpected end", string.Join("\n", Stubs.Host.Output));
            Assert.DoesNotContain("\"Cut\"", host.Screen());
            host.Run("click Sample");
            var screen = host.Screen();
            Assert.Contains("A tab of the Welvotra Sample mod", screen);
            // The Sample tab's button stays disabled, with a hint, until cheat mode is confirmed;
            // after that it adds exactly 10 coins to the count taken just before.
            Assert.Contains("button disabled \"Give 10 coins\"", screen);
            Assert.Contains("First turn on cheat commands", screen);
            Assert.Contains("The player at this computer", host.Run("hover Host", "screen"));

            host.Run("click Cheat mode", "click Confirm cheats");
            int coins = Coins();
            host.Run("click Give 10 coins", "click Write to the log");
            Assert.Equal(coins + 10, Coins());
            Assert.Contains("Welvotra Sample: hello from its tab", Commands.Log.Last());
            // Clicking the "Player" entry found next to the Sample tab's text switches tabs, so
            // the Sample tab's buttons go away.
            host.Run("click " + host.At("A tab of the Welvotra Sample mod", "\"Player\""));
            Assert.DoesNotContain("Give 10 coins", host.Screen());
            // A tab that throws while drawing is switched off: the error shows in the panel and
            // its button is removed.
            Assert.Contains("failed and is switched off: System.InvalidOperationException: Broken tab: its page data is missing", host.Run("click Broken"));
            screen = host.Screen();
            Assert.Contains("The tab \"Broken\" of example.brokentab failed", screen);
            Assert.DoesNotContain("button \"Broken\"", screen);
            // After switching the language to Russian, the tab's Russian title "Пример" and its
            // Russian text are used.
            host.Run("click Settings", "click Русский", "click Пример");
            Assert.Contains("Вкладка мода Welvotra Sample", host.Screen());

            // A host started with "--menu" as well still lists Sample but not Broken.
            host = WithMods("--menu");
            host.Run("key F2");
            Assert.Contains("button \"Sample\"", host.Screen());
            Assert.DoesNotContain("Broken", host.Screen());
        }

        [Fact]
        public void ModsPageOpensAModsMenuAndComesBack()
        {
            var host = WithMods();
            host.Run("key F2", "click Mods");
            // Each mod menu is listed as its name, two spaces and its version.
            Assert.Contains("button \"Welvotra Sample  1.2.0\"", host.Screen());
            host.Run("click Welvotra Sample");
            Assert.Contains("Welvotra Sample settings", host.Screen());
            Assert.DoesNotContain("Admin menu", host.Screen());
            // Switching the Sample tab off in the mod's settings and closing them brings the admin
            // panel back without the Sample tab.
            host.Run("click Sample tab: shown", "click Close the settings");
            Assert.Contains("Admin menu", host.Screen());
            Assert.DoesNotContain("button \"Sample\"", host.Screen());
        }

        [Fact]
        public void CatalogApiAnswersAnotherMod()
        {
            var host = WithMods();
            var said = host.Run("key F6");
            Assert.Contains("SwordBronze (Ближний бой, icon SwordBronze)", said);
            Assert.Contains("SeafarerHarpoon (Ближний бой, icon SeafarerHarpoon)", said);
            Assert.Contains("mod menus: Welvotra Sample 1.2.0", said);
            // A creature icon comes a few frames after it is first asked for, with the panel closed.
            Assert.Contains("creatures: Boar (icon yes)", host.Run("frames 30", "key F6"));

            // A menu opened from outside while the panel is closed leaves it closed.
            Assert.Contains("opened the settings of Welvotra Sample", host.Run("key F7"));
            Assert.Contains("Welvotra Sample settings", host.Screen());
            Assert.Contains("Welvotra Sample settings closed", host.Run("click Close the settings"));
            Assert.False(Panel.Open);
        }

        [Fact]
        public void ThemeRestylesThePanelWhenItBumpsTheVersion()
        {
            var host = WithMods();
            host.Run("key F2");
            Assert.Null(Skin.Label.font);
            Assert.Contains("theme on", host.Run("key F8"));
            Assert.Equal("Theme Serif", Skin.Label.font.name);
            Assert.Equal("Theme Serif Bold", Skin.Title.font.name);
            Assert.Equal(new Color(0.95f, 0.8f, 0.45f), Skin.Title.normal.textColor);
            Assert.Equal("theme_button", Skin.Button.normal.background.name);
            host.Run("key F8");
            Assert.Null(Skin.Label.font);
        }

        [Fact]
        public void WackysDatabasePageSendsItsCommands()
        {
            var host = WithMods();
            host.Run("key F2", "click Mods", "click WackysDatabase");
            Assert.Contains("console> wackydb_reload", host.Run("click Reload YAML"));
            // Fills the field labelled "Search"; picking Bronze sword then makes the page's
            // buttons send their console commands for SwordBronze.
            host.Type("label \"Search\"", "sword");
            host.Run("click Bronze sword");
            Assert.Contains("console> wackydb_save_item SwordBronze", host.Run("click Export to YAML"));
            string items = Path.Combine(host.Dir, "config", "wackysDatabase", "Items");
            Assert.True(File.Exists(Path.Combine(items, "item_SwordBronze.yml")));
            // Clone stays disabled until a clone name is typed, and cloning writes
            // item_SwordCopper.yml pointing back to SwordBronze.
            Assert.Contains("button disabled \"Clone\"", host.Screen());
            host.Type("Clone name", "SwordCopper");
            Assert.Contains("console> wackydb_clone item SwordBronze SwordCopper", host.Run("click Clone"));
            Assert.Contains("clonePrefabName: SwordBronze", File.ReadAllText(Path.Combine(items, "item_SwordCopper.yml")));
            Assert.Contains("console: Exported 7 se to", host.Run("click Status effects"));
            Assert.Contains("console: WackysDatabase commands: wackydb_reload", host.Run("click Help"));
        }

        [Fact]
        public void DropsMoveFromValheimUnified()
        {
            var host = WithMods().WithCheats();
            host.Run("click Spawn", "click Creatures", "click Boar", "click Drops");
            var said = host.Run("click Move from ValheimUnified");
            // Moving the drops writes them into a global key, and ValheimUnified's own rule is
            // reset; the coins entry, coins*5*10*0.5, reads back on screen as 5–10 at 50%, and the
            // move button is gone afterwards.
            Assert.Contains("global key set: adminmenu_drops boar=rawmeat*2*3*1/coins*5*10*0.5", said);
            Assert.Contains("Valheim Unified: drops of Boar (world) back to the game's own", said);
            Assert.Contains("Coins | 5–10 | 50%", host.Screen());
            Assert.DoesNotContain("Move from ValheimUnified", host.Screen());
        }

        [Fact]
        public void SearchByModNamesJotunnModsAndBundles()
        {
            var host = WithMods();
            host.Run("key F2");
            // "@" searches by mod name; the results come after a few frames, which is why 10
            // frames run before checking for the Seafarer items.
            host.Type("Everything", "@Seafarer");
            host.Run("frames 10");
            Assert.Contains("SeafarerHarpoon · Seafarer", host.Screen());
            Assert.Contains("SeafarerCrab · Seafarer", host.Screen());
            // Typing "@hearth" into the Mod field finds an item that comes from an asset bundle
            // and labels it that way.
            host.Type("Mod ▾", "@hearth");
            Assert.Contains("HearthStew · hearth (asset bundle)", host.Screen());
        }

        [Fact]
        public void DevHammerWritesBuildMenusCategories()
        {
            var host = WithMods().WithCheats();
            var said = host.Run("click Dev hammer", "frames 30");
            Assert.Contains("BuildMenu is installed", host.Screen());
            // The dev hammer writes its piece category into BuildMenu's categories file under the
            // config folder and reports how many pieces it filed.
            Assert.Contains("amdev_trees_* = Dev/Trees", File.ReadAllText(Path.Combine(host.Dir, "config", "welvotra.buildmenu.categories.txt")));
            Assert.Contains("BuildMenu files pieces: ", said);
            Assert.Contains("Dev/Trees 1", said);
        }

        // ---- rules

        /// The tab info this assembly's Welvotra.AdminMenuTab gives, read through TabPlugin.
        [Theory]
        [InlineData("{\"Api\": 1, \"Id\": \"t\", \"Title\": \"Test\"}", "Test||100|False")]
        [InlineData("{\"api\": 1, \"id\": \"t\", \"title\": \"A title longer than twenty-four\", \"titleRu\": \"Тест\", \"order\": -5, \"mainMenu\": true}",
            "A title longer than twen|Тест|-5|True")]
        [InlineData("{\"Api\": 2, \"Id\": \"t\", \"Title\": \"Test\"}", null)]
        [InlineData("{\"Api\": 1, \"Title\": \"Test\"}", null)]
        [InlineData("{\"Api\": 1, \"Id\": \"t\"}", null)]
        [InlineData(null, null)]
        [InlineData("long", null)]
        [InlineData("{\"Api\": 1, \"Id\": \"t\"", "warning")]
        public void ModTabsReadTabInfo(string info, string expected)
        {
            new ValheimHost();
            // "long" stands for a title of 4,100 characters, which must be refused.
            Welvotra.AdminMenuTab.Info = info == "long" ? "{\"Api\": 1, \"Id\": \"t\", \"Title\": \"" + new string('x', 4100) + "\"}" : info;
            // Adds a plugin whose assembly holds Welvotra.AdminMenuTab, so that discovery finds
            // this assembly's tab under the id tests.tab.
            new GameObject("BepInEx_Manager").AddComponent<TabPlugin>();
            // Remembers how long the log already is, so only the lines written by this discovery
            // count as warnings.
            int from = Stubs.Host.Output.Count;
            // Sets ModTabs' private static "next" to 0 before calling Update directly.
            typeof(ModTabs).GetField("next", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            ModTabs.Update();
            var tab = ModTabs.Find("t");
            bool warned = Stubs.Host.Output.Skip(from).Any(l => l.Contains("mod tab discovery (tests.tab)"));
            // Folds the outcome into one string: "warning" when discovery logged one, null when no
            // tab was made, otherwise title, Russian title, order and main-menu flag; in the cases
            // above, order defaults to 100, titles are cut to 24 characters and key case does not
            // matter.
            Assert.Equal(expected, warned ? "warning" : tab == null ? null : $"{tab.Title}|{tab.TitleRu}|{tab.Order}|{tab.MainMenu}");
        }

        [Theory]
        [InlineData(typeof(Welvotra.ModMenuApi),
            "{\"Api\": 1, \"Publisher\": \"Welvotra\", \"Name\": \"Menu\", \"Id\": \"tests.menu\", \"Version\": \"2.0\"}", "Menu 2.0")]
        [InlineData(typeof(Welvotra.ModMenuApi), "{\"Api\": 1, \"Publisher\": \"Welvotra\", \"Id\": \"tests.menu\"}", "tests.menu ")]
        [InlineData(typeof(Welvotra.ModMenuApi), "{\"Api\": 1, \"Publisher\": \"Other\", \"Id\": \"tests.menu\"}", null)]
        [InlineData(typeof(Welvotra.ModMenuApi), "{\"Api\": 1, \"Publisher\": \"Welvotra\", \"Id\": \"another.mod\"}", null)]
        [InlineData(typeof(Welvotra.ModMenuApi), "{\"Api\": 2, \"Publisher\": \"Welvotra\", \"Id\": \"tests.menu\"}", null)]
        [InlineData(typeof(Welvotra.ModMenuApi), "long", null)]
        [InlineData(typeof(MenuWithoutState), "{\"Api\": 1, \"Publisher\": \"Welvotra\", \"Id\": \"tests.menu\"}", null)]
        public void WelvotraMenusFindProviders(Type api, string info, string expected)
        {
            // Sets both Info strings, so either menu class given as api returns the same info;
            // "long" stands for a name of 8,200 characters.
            Welvotra.ModMenuApi.Info = MenuWithoutState.Info = info == "long"
                ? "{\"Api\": 1, \"Publisher\": \"Welvotra\", \"Id\": \"tests.menu\", \"Name\": \"" + new string('x', 8200) + "\"}" : info;
            // In the cases above a provider counts only with Api 1, publisher Welvotra, the id
            // asked for and a bool IsSettingsOpen; a missing Name falls back to the id, and a
            // missing Version gives an empty one, hence "tests.menu ".
            var entry = WelvotraMenus.ReadProvider(api, "tests.menu");
            Assert.Equal(expected, entry == null ? null : entry.Name + " " + entry.Version);
        }

        [Fact]
        public void UnifiedDropsWithoutTheModGiveNothing()
        {
            var host = new ValheimHost().WithCheats();
            // Without ValheimUnified loaded, reading and resetting drops give null, and the Drops
            // page shows no button for moving them.
            Assert.Null(UnifiedDrops.Read("Boar", RuleScope.World));
            Assert.Null(UnifiedDrops.Reset("Boar", RuleScope.Game));
            host.Run("click Spawn", "click Creatures", "click Boar", "click Drops");
            Assert.Contains("Save drops", host.Screen());
            Assert.DoesNotContain("ValheimUnified", host.Screen());
        }
    }

    /// <summary>
    /// The id tests.tab is the one named in the discovery warning that ModTabsReadTabInfo looks
    /// for.
    /// </summary>
    [BepInPlugin("tests.tab", "Test tab", "1.0.0")]
    public class TabPlugin : BaseUnityPlugin
    {
    }

    /// A settings menu whose open state is not a bool.
    public static class MenuWithoutState
    {
        /// <summary>
        /// Set by WelvotraMenusFindProviders before each read, like ModMenuApi.Info.
        /// </summary>
        public static string Info;
        public static string GetMenuInfo() => Info;
        public static void OpenSettings(Action onClosed) { }
        /// <summary>
        /// A string where a bool is expected, which must make ReadProvider refuse this menu.
        /// </summary>
        public static string IsSettingsOpen => "no";
    }
}

namespace Welvotra
{
    /// The tab and the menu of this test assembly, with the info a test gives.
    public static class AdminMenuTab
    {
        /// <summary>
        /// Set by ModTabsReadTabInfo before each discovery; GetTabInfo returns it as it stands.
        /// </summary>
        public static string Info;
        public static string GetTabInfo() => Info;
        public static void DrawTab(float width) { }
    }

    public static class ModMenuApi
    {
        /// <summary>
        /// Set by WelvotraMenusFindProviders; OpenSettings does nothing, and the settings always
        /// report closed.
        /// </summary>
        public static string Info;
        public static string GetMenuInfo() => Info;
        public static void OpenSettings(Action onClosed) { }
        public static bool IsSettingsOpen => false;
    }
}
