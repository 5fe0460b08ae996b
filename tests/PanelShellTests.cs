/*
 * Drives the panel's frame in an in-process host: the tab and hotkey, settings, header, command
 * log and the way the panel holds input, then the texts, page rules and stored state behind them.
 * Layout is checked on the click blocker, whose Panel, Tab and Window areas mirror what the panel
 * covers on a 1920 by 1080 screen. Settings and state live in the plugin's config file in the
 * host's directory. A second ValheimHost on the same directory stands for a restart and shows what
 * was saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AdminMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// The Valheim panel's start and shell (tab, hotkey, settings, header, command log,
    /// input), through the example host; then the rules they rest on.
    public class PanelShellTests
    {
        /// <summary>
        /// The plugin's config file inside the host's directory, where the settings and the [State]
        /// section are stored.
        /// </summary>
        private static string Config(ValheimHost host) => Path.Combine(host.Dir, "config", Plugin.PluginGuid + ".cfg");

        /// The number of the first control on the last `screen` whose line holds the text.
        private static int Index(ValheimHost host, string text) =>
            host.Screen().Split('\n').Select((line, i) => (line, i)).First(l => l.line.Contains(text)).i;

        /// One of the click blocker's areas (Panel, Tab, Window) as it covers the screen.
        private static Rect Blocked(string area)
        {
            // Inactive objects are included because the areas exist even while the panel is shut;
            // Single fails the test unless exactly one area has that name under the blocker.
            var t = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Single(r => r.gameObject.name == area && r.parent && r.parent.gameObject.name == "AdminMenu.InputBlocker");
            // Position and size only; an area that covers nothing has a zero size.
            return new Rect(t.anchoredPosition, t.sizeDelta);
        }

        private static void Near(Rect expected, Rect actual)
        {
            // Each value is rounded to one decimal, so float noise below that does not fail the
            // comparison.
            string Text(Rect r) => $"({r.x:0.#}, {r.y:0.#}, {r.width:0.#}, {r.height:0.#})";
            Assert.Equal(Text(expected), Text(actual));
        }

        // ---- jobs

        [Fact]
        public void TabAndHotkeyOpenAndCloseAndEscapeClosesOneThingAtATime()
        {
            var host = new ValheimHost();
            // Hovering the tab shows its tooltip with the hotkey.
            host.Run("screen", "hover #0");
            Assert.Contains("label \"Admin menu · F2\"", host.Screen());
            host.Run("click #0");
            Assert.True(Panel.Open);
            // The last control on the screen closes the panel.
            host.Run("screen", $"click #{host.Screen().Split('\n').Length - 1}");
            Assert.False(Panel.Open);
            Assert.DoesNotContain("Admin menu", host.Screen());

            host.WithCheats().Run("click Spawn", "click SwordBronze", "click Edit recipe");
            Assert.Contains("label \"Recipe\"", host.Screen());
            // Escape closes the recipe editor first and leaves the panel open; a second Escape
            // closes the panel without opening the game menu.
            host.Run("key Escape");
            Assert.DoesNotContain("label \"Recipe\"", host.Screen());
            Assert.True(Panel.Open);
            host.Run("key Escape");
            Assert.False(Panel.Open);
            Assert.False(Menu.IsVisible());
            host.Run("key F2");
            Assert.True(Panel.Open);
            host.Run("key F2");
            Assert.False(Panel.Open);
        }

        [Fact]
        public void AtTheMainMenuThePanelShowsOnlyWhileUnlocked()
        {
            var host = new ValheimHost(null, "--menu");
            // While the panel is locked, F2 at the main menu shows nothing.
            Plugin.PanelLocked.Value = true;
            host.Run("key F2");
            Assert.Equal("", host.Screen());
            // UnlockedFor is a semicolon-separated list. Once it holds the second entry the panel
            // shows, and removing that entry hides the open panel by the next frame.
            Plugin.UnlockedFor.Value = "someone; 76561190000000001";
            host.Run("key F2");
            Assert.Contains("label \"Main menu\"", host.Screen());
            Plugin.UnlockedFor.Value = "someone";
            host.Run("frames 1");
            Assert.Equal("", host.Screen());
            Assert.False(Panel.Open);
        }

        [Fact]
        public void ThePanelStaysAwayWhileTheGameMenuIsUp()
        {
            var host = new ValheimHost();
            // F2 does nothing while the game menu is up; opening the menu over an open panel hides
            // the panel, and closing the menu brings it back.
            host.Run("game menu", "key F2");
            Assert.Equal("", host.Screen());
            Assert.False(Panel.Open);
            host.Run("game menu close", "key F2", "game menu");
            Assert.Equal("", host.Screen());
            host.Run("game menu close");
            Assert.Contains("label \"Admin menu\"", host.Screen());
        }

        [Fact]
        public void DraggingTheInnerEdgeResizesThePanel()
        {
            // 560 wide on the right: the inner edge is at x 1360.
            var host = new ValheimHost();
            // Dragging the edge 140 px to the left widens the panel from 560 to 700, and the width
            // is written to the config file.
            host.Run("key F2", "drag 1360 500 1220 500");
            Assert.Equal(700f, Plugin.Width.Value);
            Assert.Contains("Width = 700", File.ReadAllText(Config(host)));
            // The panel starts 48 px below the top and stops 48 px above the bottom: 1080 − 96 =
            // 984.
            Near(new Rect(1220, 48, 700, 984), Blocked("Panel"));
        }

        [Fact]
        public void SettingsSwitchLanguageMoveAndScaleThePanelAndComeBackAfterARestart()
        {
            var host = new ValheimHost();
            host.Run("key F2", "click Settings", "click Русский");
            Assert.Contains("label \"Настройки панели\"", host.Screen());
            // Как в игре follows the game's language, which is still English here, and switches to
            // Russian once the game does.
            host.Run("click Как в игре");
            Assert.Contains("label \"Panel settings\"", host.Screen());
            host.Run("game language Russian");
            Assert.Contains("label \"Настройки панели\"", host.Screen());
            host.Run("click English");
            Assert.Contains("label \"Panel settings\"", host.Screen());

            host.Run("click Left", "screen");
            // Index finds each slider on the screen dumped just before it: scale, then width, then
            // the tab's position.
            host.Run($"slide {Index(host, "slider 0.6-2")} 1.5", "screen");
            host.Run($"slide {Index(host, "slider 360-1600")} 800", "screen");
            // frames 70 gives the change time to reach the config file before the restart reads
            // it.
            host.Run($"slide {Index(host, "slider 0-1 ")} 0.2", "click Русский", "frames 70");
            // Scale 1.5: 800 wide is 1200 px, 72 px from the top and bottom; the 45 x 117 tab
            // stands against the panel, a fifth of the way down.
            var panel = new Rect(0, 72, 1200, 936);
            // The tab is 30 × 78 at scale 1.5; at position 0.2 of the free height of 963, y is 963
            // − 192.6 = 770.4.
            var tab = new Rect(1200, 1080 - 117 - 0.2f * (1080 - 117), 45, 117);
            Near(panel, Blocked("Panel"));
            Near(tab, Blocked("Tab"));

            // A second host on the same directory stands for a restart.
            var again = new ValheimHost(host.Dir);
            again.Run("key F2");
            Assert.Contains("label \"Настройки панели\"", again.Screen());
            Near(panel, Blocked("Panel"));
            Near(tab, Blocked("Tab"));
        }

        /// The player page's Appearance section shows no content: the next control is the next section.
        private const string AppearanceFolded = "button \"Appearance\"[^\n]*\n\\[\\d+\\] button \"Character reset\"";

        [Fact]
        public void FoldAllUnfoldAllAndForget()
        {
            var host = new ValheimHost();
            host.Run("key F2", "click Settings", "click Fold all");
            // Fold all folds the settings page's own sections too, so the language buttons are
            // gone.
            Assert.DoesNotContain("\"English\"", host.Screen());
            host.Run("click Player");
            Assert.DoesNotContain("God mode", host.Screen());

            // After Unfold all (or Forget), a section not drawn since Fold all (the World page's) no longer
            // folds when it is first drawn.
            host.Run("click Settings", "click Sections", "click Unfold all", "screen", $"click #{Index(host, "button \"Player\"") + 1}");
            Assert.Contains("Reveal the whole map", host.Screen());
            host.Run("click Player");
            Assert.Contains("God mode", host.Screen());

            host.Run("click Console log");
            Assert.Contains("The game's answers to commands appear here.", host.Screen());
            // Forget clears the stored folds, so the defaults come back: Appearance folded and the
            // log closed again.
            host.Run("click Settings", "click Fold all", "click Sections", "click Forget the remembered layout", "click Player");
            Assert.Contains("God mode", host.Screen());
            Assert.Matches(AppearanceFolded, host.Screen());
            Assert.DoesNotContain("The game's answers to commands appear here.", host.Screen());
        }

        [Fact]
        public void PageFoldsLogScopeAndSpawnCategoryComeBackAfterARestart()
        {
            var host = new ValheimHost().WithCheats();
            // Modes folded, log open, whole-game scope and the Food category, then frames so the
            // state is saved.
            host.Run("click Modes", "click Console log", "click Whole game", "click Spawn", "click Food (", "frames 70");

            var again = new ValheimHost(host.Dir).WithCheats();
            var screen = again.Screen();
            // After the restart the spawn list is still on Food: cooked meat shows and the bronze
            // sword does not.
            Assert.Contains("image \"CookedMeat\"", screen);
            Assert.DoesNotContain("image \"SwordBronze\"", screen);
            Assert.Contains("label \"» devcommands\"", screen);
            again.Run("click Rules");
            Assert.Contains("Changes are saved for the whole game", again.Screen());
            again.Run("click Player");
            Assert.DoesNotContain("God mode", again.Screen());
        }

        [Fact]
        public void HeaderSwitchesCheatsAchievementsAndConfirmation()
        {
            var host = new ValheimHost();
            // Cheat mode runs devcommands; achievements are marked as cheated only once
            // confirmcheats runs.
            Assert.Contains("game: console> devcommands", host.Run("key F2", "click Cheat mode"));
            Assert.True(Terminal.m_cheat);
            Assert.False(Achievements.IsCheatedAtAll());
            Assert.Contains("game: console> confirmcheats", host.Run("click Confirm cheats"));
            Assert.True(Achievements.IsCheatedAtAll());
            Assert.DoesNotContain("Confirm cheats", host.Screen());

            // Achievements switches the game's bypass of cheat checks and notes it in the log.
            host.Run("click Achievements");
            Assert.True(PlayerProfile.s_bypassCheatChecks);
            Assert.Contains("» achievements with cheats: on", host.Screen());
            host.Run("click Achievements");
            Assert.False(PlayerProfile.s_bypassCheatChecks);

            // With cheats off, the cheat buttons stay on the page but are disabled.
            host.Run("click Cheat mode");
            Assert.False(Terminal.m_cheat);
            Assert.Contains("button disabled \"God mode", host.Screen());
        }

        [Fact]
        public void ScopeSwitchSendsRuleEditsToTheGameOrTheWorldAndReloadRereadsTheFile()
        {
            var host = new ValheimHost().WithCheats();
            var rules = Path.Combine(host.Dir, "config", "AdminMenu.game-rules.txt");
            // In whole-game scope, + writes only the rules file and sets no global key.
            Assert.DoesNotContain("global key", host.Run("click Rules", "click Whole game", "click +"));
            Assert.Equal("adminmenu_stackmul 1.25", File.ReadAllText(rules).Trim());

            // The file is edited from outside and read again by Reload: the ×3 and the rule count
            // follow it.
            File.WriteAllText(rules, "adminmenu_stackmul 3\n");
            host.Run("click Reload");
            Assert.Contains("label \"×3\"", host.Screen());
            Assert.Contains("changed recipes, 1 rules for the whole game", host.Screen());

            // World scope sets a global key instead and leaves the file as it was.
            Assert.Contains("game: global key set: adminmenu_stackmul", host.Run("click World", "click +"));
            Assert.Equal("adminmenu_stackmul 3", File.ReadAllText(rules).Trim());
        }

        [Fact]
        public void TheCommandLogEchoesCommandsMirrorsTheConsoleAndOpens()
        {
            var host = new ValheimHost();
            host.Run("key F2", "click Cheat mode");
            // While the log is closed, its button shows the log's last line.
            Assert.Contains("button \"Console log | Dev commands: True\"", host.Screen());
            host.Run("click Console log");
            Assert.Contains("label \"» devcommands\"", host.Screen());
            Assert.Contains("label \"Dev commands: True\"", host.Screen());
            host.Run("click Console log");
            Assert.DoesNotContain("label \"» devcommands\"", host.Screen());
        }

        [Fact]
        public void WhileThePanelHoldsTheKeysTheGameTreatsItAsOpen()
        {
            var host = new ValheimHost();
            // A private game method reached by reflection; it returns true while the panel is
            // open.
            var inInventory = typeof(PlayerController).GetMethod("InInventoryEtc", BindingFlags.Static | BindingFlags.NonPublic);
            host.Run("frames 1");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // Closed, the tab sits centred on the right edge: 1920 − 30 = 1890 and (1080 − 78) / 2
            // = 501, and the panel area is empty.
            Near(new Rect(1890, 501, 30, 78), Blocked("Tab"));
            Assert.Equal(Vector2.zero, Blocked("Panel").size);

            // Open, the cursor is free and the game treats a UI as open.
            host.Run("key F2");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True((bool)inInventory.Invoke(null, null));
            Assert.False(Console.IsVisible());
            // With the mouse over the panel, the console reports itself visible.
            host.Run("hover Player");
            Assert.True(Console.IsVisible());
            // The console's own update still sees it shut: F5 opens it.
            host.Run("key F5");
            Assert.True(Console.instance.m_chatWindow.gameObject.activeSelf);
            host.Run("key F5");
            // With the panel open, the tab moves to the panel's inner edge: 1360 − 30 = 1330.
            Near(new Rect(1360, 48, 560, 984), Blocked("Panel"));
            Near(new Rect(1330, 501, 30, 78), Blocked("Tab"));

            // Escape gives everything back: console hidden, no UI open, cursor locked and the
            // panel area empty.
            host.Run("key Escape");
            Assert.False(Console.IsVisible());
            Assert.False((bool)inInventory.Invoke(null, null));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Equal(Vector2.zero, Blocked("Panel").size);
        }

        // ---- rules

        [Fact]
        public void TextsLookUpTheKeyAndPickThePluralForm()
        {
            new ValheimHost();
            // An unknown key comes back as itself.
            Assert.Equal("no.such.key", L.T("no.such.key"));
            Assert.Equal("Admin menu", L.T("head.title"));
            // In English only 1 takes the singular, so 0 takes the plural.
            Assert.Equal("stack stacks stacks", string.Join(" ", new[] { 1, 2, 0 }.Select(n => L.N("n.stacks", n))));
            Plugin.Language.Value = LanguageMode.Russian;
            Assert.Equal("Админ-меню", L.T("head.title"));
            // Russian forms follow the last digits: 1 and 21 take one form, 2 and 22 another, and
            // 5, 11, 12, 111 and 0 the third, because endings 11 to 14 never take the forms of 1
            // or 2.
            Assert.Equal("стак стака стаков стаков стаков стак стака стаков стаков",
                string.Join(" ", new[] { 1, 2, 5, 11, 12, 21, 22, 111, 0 }.Select(n => L.N("n.stacks", n))));
        }

        [Fact]
        public void MessagesTravelAsKeysToClientsThatKnowThemAndInBothLanguagesElse()
        {
            new ValheimHost();
            // Versions are compared as numbers, not as text, so 0.10 is newer than 0.9.9; no
            // version at all knows no keys.
            Assert.True(L.KnowsKeys("0.10.4"));
            Assert.True(L.KnowsKeys("0.10"));
            Assert.True(L.KnowsKeys("1.0"));
            Assert.False(L.KnowsKeys("0.9.9"));
            Assert.False(L.KnowsKeys("0.1.0"));
            Assert.False(L.KnowsKeys(null));

            // A client that knows keys receives the key and its arguments, and they are decoded in
            // that client's own language on arrival.
            string sent = L.ForVersion("0.10.4", "host.difficulty_set", new object[] { 3 });
            Plugin.Language.Value = LanguageMode.Russian;
            Assert.Equal("Сервер: сложность как для 3 игроков.", L.Decode(sent));
            // Without a version, the text is sent in both languages, and Decode leaves such text
            // unchanged.
            string both = L.ForVersion(null, "host.difficulty_set", new object[] { 3 });
            Assert.Equal("Сервер: сложность как для 3 игроков.\nServer: difficulty as for 3 players.", both);
            Assert.Equal(both, L.Decode(both));
            // Older clients receive both of the key's texts.
            Assert.Equal(L.Both("host.no_player"), L.ForVersion("0.9", "host.no_player", new object[0]));
        }

        private static bool PageAllowed(int page) =>
            (bool)typeof(Panel).GetMethod("PageAllowed", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { page });

        [Fact]
        public void PagesAllowedAtTheMenuAndInAWorld()
        {
            var pages = Enumerable.Range(0, 10).Append(200);
            new ValheimHost(null, "--menu");
            // At the main menu only pages 3, 7, 8 and 9 are allowed; in a world every page except
            // 2; 10 and 200 never.
            Assert.Equal(new[] { 3, 7, 8, 9 }, pages.Where(PageAllowed));
            new ValheimHost();
            Assert.Equal(new[] { 0, 1, 3, 4, 5, 6, 7, 8, 9 }, pages.Where(PageAllowed));
        }

        [Fact]
        public void AHotkeyWithAModifierFiresOnlyWhileItIsHeld()
        {
            var host = new ValheimHost();
            // The config is edited on disk, and a new host reads it.
            File.WriteAllText(Config(host), File.ReadAllText(Config(host)).Replace("Hotkey = F2", "Hotkey = F2 + LeftControl"));
            var again = new ValheimHost(host.Dir);
            // Either key alone does nothing.
            again.Run("key F2", "key LeftControl");
            Assert.False(Panel.Open);
            again.Run("key LeftControl+F2");
            Assert.True(Panel.Open);
            again.Run("click Settings");
            Assert.Contains("Panel key: F2 + LeftControl.", again.Screen());
            // Pressed again with Shift held as well, the panel ends shut.
            again.Run("key LeftShift+LeftControl+F2");
            Assert.False(Panel.Open);

            // A hotkey of None turns the key off altogether.
            File.WriteAllText(Config(host), File.ReadAllText(Config(host)).Replace("Hotkey = F2 + LeftControl", "Hotkey = None"));
            new ValheimHost(host.Dir).Run("key F2");
            Assert.False(Panel.Open);
        }

        private static ValheimHost WithState(string state, params string[] options)
        {
            var dir = Path.Combine(Path.GetTempPath(), "adminmenu-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            // Each | in state becomes a new line under the [State] section.
            File.WriteAllText(Path.Combine(dir, "config", Plugin.PluginGuid + ".cfg"), "[State]\n" + state.Replace("|", "\n") + "\n");
            return new ValheimHost(dir, options);
        }

        [Fact]
        public void StateLoadsWithItsFallbacksAndTheMenuKeepsTheStoredScope()
        {
            // At the menu: page 0 is not allowed there (Spawn instead); ";" is no folded section
            // (Modpack protection opens); the dev list has no tab (All instead); the menu's forced
            // Game scope is not written back.
            var menu = WithState("Page = 0|Folded = ;|LogOpen = true|RulesForGame = false|SpawnCategory = cat.dev", "--menu");
            menu.Run("key F2");
            Assert.Contains("image \"SwordBronze\"", menu.Screen());
            Assert.Contains("The game's answers to commands appear here.", menu.Screen());
            menu.Run("click Rules");
            Assert.Contains("Lock the panel", menu.Screen());
            menu.Run("frames 70");
            var saved = File.ReadAllText(Config(menu));
            // The fallback page is what gets saved, while Folded and RulesForGame keep their
            // stored values.
            Assert.Contains("Page = 7", saved);
            Assert.Contains("Folded = ;", saved);
            Assert.Contains("RulesForGame = false", saved);

            // In a world: page 2 shows the world page; an empty value keeps the default folds; a
            // creature category, which the item list has no tab for, falls back to All.
            var world = WithState("Page = 2|Folded = |SpawnCategory = cat.tameable").WithCheats();
            Assert.Contains("Reveal the whole map", world.Screen());
            world.Run("click Player");
            Assert.Contains("God mode", world.Screen());
            Assert.Matches(AppearanceFolded, world.Screen());
            world.Run("click Spawn");
            Assert.Contains("image \"SwordBronze\"", world.Screen());
            world.Run("frames 70");
            // The fallback category is what gets saved.
            Assert.Contains("SpawnCategory = cat.all", File.ReadAllText(Config(world)));
        }
    }
}
