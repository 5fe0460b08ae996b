/*
 * Drives the panel of an in-process game host with text commands and checks the game's state
 * directly through its statics. Each command returns its echoes, game messages and screen dumps as
 * text. Every test builds its own world with cheats on and opens the Player or World page. The
 * panel's five own switches are static and outlive a host, so the class clears them before and
 * after every test. The later tests pin down the rules: the switches act only while cheats are on,
 * number fields refuse bad input, confirm buttons time out, and item sets keep or drop the
 * inventory.
 */
using System;
using System.Linq;
using System.Reflection;
using AdminMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// The panel's Player, World and Time pages through the example host; then
    /// the rules they rest on.
    public class PanelPagesTests : IDisposable
    {
        // The panel's own switches are statics ValheimHost does not reset: each test starts and ends with them off.
        public PanelPagesTests() => Dispose();

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so calling this
        /// from the constructor as well clears any switch a failed test left on.
        /// </summary>
        public void Dispose() => InfiniteStamina.Enabled = InfiniteEitr.Enabled = NoCarryLimit.Enabled = BuildAnywhere.Enabled = IgnoreWards.Enabled = false;

        /// A world with cheats on, the panel open on the Player (0) or World (1) page.
        private static ValheimHost OnPage(int page)
        {
            var host = new ValheimHost().WithCheats();
            // Page 0 ends on the Player tab; any other value ends on the World tab.
            host.Run("click " + host.At("button \"Player\"", "button \"" + (page == 0 ? "Player" : "World") + "\""));
            return host;
        }

        private static Vector3 Me => Player.m_localPlayer.transform.position;

        /// Loads the player, puts a ward before them and switches the panel's own five rules on.
        private static readonly string[] OwnSwitchesOn = { "game pick-up Stone 400", "game ward 3", "click Infinite stamina",
            "click Infinite eitr", "click No weight limit", "click Build in protected areas", "click Ignore wards" };

        /// What the game asks those rules: run, cast, pick up, open a chest and build inside the ward.
        private static readonly string[] Uses = { "game use-stamina 20", "game use-eitr 5", "game pick-up Stone 1", "game open-chest", "game build wood_wall" };

        // ---- jobs

        [Fact]
        public void PlayerPageSwitchesCheatsAndActsOnTheCharacter()
        {
            var host = OnPage(0);
            var me = Player.m_localPlayer;
            // Each cheat is clicked on and then off, with its state read straight from the game;
            // the button's name serves as the assert message.
            foreach (var (button, on) in new (string, Func<bool>)[]
            {
                ("God mode", me.InGodMode), ("Ghost mode", me.InGhostMode), ("Flight", me.IsDebugFlying),
                ("Build without resources", me.NoCostCheat), ("Creative mode", () => Player.m_debugMode),
                ("Damage per second debug", Character.IsDPSDebugEnabled),
            })
            {
                host.Run("click " + button);
                Assert.True(on(), button);
                host.Run("click " + button);
                Assert.False(on(), button);
            }

            // The panel's own switches bend the game's rules through their patches.
            host.Run(OwnSwitchesOn);
            // Run returns everything the commands printed, so one string holds all five results:
            // stamina and eitr not spent, no weight burden from 400 stones, and the chest and wall
            // allowed inside the ward.
            var game = host.Run(Uses);
            foreach (var text in new[] { "50 of 50 left", "20 of 20 left", "not encumbered", "Host opens Chest", "Host built wood_wall" })
                Assert.Contains(text, game);
            // At this spot the place itself forbids building, yet Build in protected areas still
            // lets the wall stand.
            me.TeleportTo(new Vector3(-120, 0, 150), Quaternion.identity, true);
            Assert.Contains("Host built wood_wall at (-120, 152)", host.Run("game build wood_wall"));
            // Back to the origin before the character actions.
            me.TeleportTo(Vector3.zero, Quaternion.identity, true);

            // Hurting the player and wearing the gear first gives Heal and Repair gear something
            // to mend, and the cooldown is cleared before the power is used.
            var acts = host.Run("game hurt-player Host 20", "game wear-gear 50", "click Heal", "click Empty the stomach",
                "click Repair gear", "click Forsaken power cooldown off", "game use-power");
            foreach (var text in new[] { "Healed: health 55", "Host threw up", "Repaired 2 items", "Host uses GP_Eikthyr" })
                Assert.Contains(text, acts);

            host.Run("click Free camera | freefly", "screen");
            host.Slide("Smoothness", 0.8f);
            host.Run("click Load the world around the camera", "frames 2");
            Assert.True(GameCamera.InFreeFly());
            Assert.Equal(0.8f, GameCamera.instance.GetFreeFlySmoothness(), 3);
            // m_referencePosition is private; while flying it follows the camera, which is how the
            // world loads around it.
            var reference = typeof(ZNet).GetField("m_referencePosition", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(GameCamera.instance.transform.position, (Vector3)reference.GetValue(ZNet.instance));
            // Moving the character to the camera runs goto with the camera's X and Z.
            Assert.Contains("goto 0 -4", host.Run("click Move the character to the camera", "frames 5"));
            Assert.Equal(new Vector3(0, 0, -4), Me);
            host.Run("click Free camera | freefly", "frames 40");
            // Once free camera is off, the reference position goes back to the character.
            Assert.Equal(Me, (Vector3)reference.GetValue(ZNet.instance));

            host.Type("label \"Levels\"", "7");
            // Swords starts at 15, so raising it by 7 gives 22.
            Assert.Contains("raiseskill Swords 7", host.Run("click Swords  15", "click Raise"));
            Assert.Equal(22f, me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            host.Run("click Reset");
            Assert.Equal(0f, me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));

            Assert.Contains("Host gets item set Bronze", host.Run("click Bronze"));
            // The Bronze set also sets Swords to 20.
            Assert.Equal(20f, me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));

            var looks = host.Run("click Appearance", "click Female", "click Short beard", "click Braided");
            Assert.Equal(1, me.GetPlayerModel());
            Assert.Contains("Beard set to Beard1", looks);
            Assert.Contains("Hair set to Hair1", looks);

            // Run stands at 10 before the reset and at 0 after it, so the reset clears skills.
            Assert.Equal(10f, me.GetSkills().GetSkillLevel(Skills.SkillType.Run));
            // Character reset asks twice before it runs.
            Assert.Contains("Character Host reset", host.Run("click Character reset", "click Reset character", "click Really reset"));
            Assert.Equal(0f, me.GetSkills().GetSkillLevel(Skills.SkillType.Run));
        }

        [Fact]
        public void WorldPageMovesTheCharacterAndRunsTheWorldCommands()
        {
            var host = OnPage(1);
            Player.m_localPlayer.GetSEMan().AddStatusEffect("Burning".GetStableHashCode());
            // Kill all needs a second confirming click; the counts are those of the example world.
            var creatures = host.Run("click Tame everyone nearby", "click Kill enemies", "click Kill all", "click Sure? Again",
                "click No monster spawns", "click Put out fires");
            foreach (var text in new[] { "Tamed 1 creatures", "Killed 2 monsters", "Killed 1 creatures", "creature spawning off", "Put out 1 fires" })
                Assert.Contains(text, creatures);
            Assert.True(SpawnSystem.m_nospawn);

            // With radius 15 and a name filter, only objects whose name contains beech are
            // deleted, and only after Really delete.
            host.Slide("label \"Radius\"", 15);
            host.Type("Only names with", "beech");
            Assert.Contains("Deleted 2 objects within 15 m named *beech*", host.Run("click Delete everything in radius", "click Really delete"));

            // The fields take whole numbers; the player lands at that X and Z with Y 0, and the
            // position label follows.
            host.Type("label \"X\"", "100");
            host.Type("label \"Z\"", "-50");
            Assert.Contains("console> goto 100 -50", host.Run("click Teleport"));
            Assert.Equal(new Vector3(100, 0, -50), Me);
            Assert.Contains("label \"X 100    Y 0    Z -50\"", host.Screen());

            // Hide the map asks again before resetting; 4096 cells make up the whole map here.
            var map = host.Run("click Reveal the whole map", "click Hide the map", "click Sure? Again");
            Assert.Contains("map explored (4096 of 4096 cells)", map);
            Assert.Contains("map reset (0 of 4096 cells)", map);

            // Start runs the event at the player's position, which is the teleport target above;
            // Random followed by Stop leaves no event running.
            var events = host.Run("click foresttrolls", "click Start", "click Stop", "click Random", "click Stop");
            Assert.Contains("game: event foresttrolls started at 100 -50\ngame: console> stopevent\ngame: event foresttrolls stopped", events);
            Assert.Matches("console> randomevent\ngame: event \\w+ started", events);
            Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());

            host.Slide("label \"Direction\"", 270);
            host.Slide("label \"Force\"", 0.9f);
            // Direction is in degrees and force runs from 0 to 1, printed with two decimals;
            // Natural wind hands control back to the world.
            var wind = host.Run("click Set wind", "click Natural wind");
            Assert.Contains("wind set: 270 degrees, 0.90", wind);
            Assert.Contains("wind back to the world's", wind);

            host.Slide("label \"Players\"", 4);
            host.Run("click Apply");
            Assert.Contains("label \"Now: as for 4 players (set by hand).\"", host.Screen());
            // 0 players means automatic: the count of players nearby, which here is only the host.
            host.Slide("label \"Players\"", 0);
            host.Run("click Apply");
            Assert.Contains("label \"Now: as for 1 players (by the number of players nearby).\"", host.Screen());

            // Saving writes both the world and the character.
            var save = host.Run("click Save the world");
            Assert.Contains("world Midgard saved", save);
            Assert.Contains("character Host saved", save);
        }

        [Fact]
        public void TimeBarAndStepsSkipTimeAndWeatherButtonsForceTheEnvironment()
        {
            var host = OnPage(1);
            // The example world opens on day 2 at 07:12.
            Assert.Contains("label \"Day 2, 07:12\"", host.Screen());
            host.Run("hover 06:00");
            // Hovering a label leaves the mouse on it, so the label's position is read back from
            // the mouse stub.
            var six = Stubs.Keys.Mouse;
            host.Run("hover 12:00");
            var twelve = Stubs.Keys.Mouse;
            // Two hours dragged to the right (the labels stand six hours apart) pass on release.
            var time = host.Run($"drag {twelve.x} {twelve.y} {twelve.x + (twelve.x - six.x) / 3} {twelve.y}");
            var skipped = System.Text.RegularExpressions.Regex.Match(time, "console> skiptime ([0-9.]+)").Groups[1].Value;
            // Two game hours come to 150 seconds of skiptime, so a game hour is 75 s; the range
            // allows for rounding in the drag.
            Assert.InRange(double.Parse(skipped, System.Globalization.CultureInfo.InvariantCulture), 149, 151);
            double before = ZNet.instance.GetTimeSeconds();
            // +1 h is 75 s forward, −5 min is 6.25 s back and −5 h is 375 s back: 75 − 6.25 − 375
            // = −306.25.
            time = host.Run("click +1 h", "click −5 min", "click −5 h");
            Assert.Contains("skiptime 75\n", time);
            Assert.Contains("skiptime -6.25\n", time);
            Assert.InRange(ZNet.instance.GetTimeSeconds() - before, -306.25, -306);

            var weather = host.Run("click Thunderstorm");
            Assert.Contains("environment forced: ThunderStorm", weather);
            Assert.Contains("label \"Now: Thunderstorm · set by hand\"", host.Screen());
            // Natural weather clears m_debugEnv, and the world's own weather, Clear here, comes
            // back.
            Assert.Contains("environment back to the world's: Clear", host.Run("click Natural weather"));
            Assert.Equal("", EnvMan.instance.m_debugEnv);
        }

        // ---- rules

        [Fact]
        public void OwnSwitchesBendTheGameOnlyWhileCheatsAreOn()
        {
            var host = OnPage(0);
            // All the switches are turned on and then cheats are turned off: the switches stay
            // ticked but have no effect.
            host.Run(OwnSwitchesOn.Append("click Cheat mode").ToArray());
            Assert.False(Terminal.m_cheat);
            var game = host.Run(Uses);
            // The plain game rules apply again: 20 stamina and 5 eitr are spent, 400 stones
            // encumber, and the ward blocks both chest and wall.
            foreach (var text in new[] { "30 of 50 left", "15 of 20 left", ", encumbered", "protected by a ward", "a ward protects it" })
                Assert.Contains(text, game);
            Player.m_localPlayer.TeleportTo(new Vector3(-120, 0, 150), Quaternion.identity, true);
            // Without cheats, the place itself refuses building at this spot.
            Assert.Contains("the place forbids it", host.Run("game build wood_wall"));
        }

        [Fact]
        public void NumberFieldsTakeWholeNumbersAndRefuseTheRestWithAMessage()
        {
            var host = OnPage(1);
            // First a letter in X, then an empty Z: neither runs goto, and each leaves the same
            // message as the log's last line.
            foreach (var (x, z) in new[] { ("12x", "40"), ("12", "") })
            {
                host.Type("label \"X\"", x);
                host.Type("label \"Z\"", z);
                Assert.DoesNotContain("goto", host.Run("click Teleport"));
                Assert.Contains("Enter whole numbers for X and Z to teleport.", Commands.Log.Last());
            }
            // X still holds 12 from the second pass, and the spaces around Z are trimmed.
            host.Type("label \"Z\"", " -40 ");
            Assert.Contains("console> goto 12 -40", host.Run("click Teleport"));

            host.Run("click Player");
            host.Type("label \"Levels\"", "ten");
            Assert.DoesNotContain("raiseskill", host.Run("click Swords  15", "click Raise"));
            Assert.Contains("Enter a number of levels", Commands.Log.Last());
            host.Type("label \"Levels\"", "-5");
            // Negative levels are accepted and lower the skill: 15 − 5 = 10.
            Assert.Contains("console> raiseskill Swords -5", host.Run("click Raise"));
            Assert.Equal(10f, Player.m_localPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        }

        [Fact]
        public void ConfirmButtonsRunOnlyOnASecondPressWithinFourSeconds()
        {
            var host = OnPage(0);
            // The first press only arms the button, whose label then asks for a second click.
            Assert.DoesNotContain("resetcharacter", host.Run("click Character reset", "click Reset character"));
            Assert.Contains("button \"Really reset? Click again\"", host.Screen());
            // 250 frames outlast the confirmation window, so the label returns to its first form
            // and the next press only arms it again.
            host.Run("frames 250");
            Assert.Contains("button \"Reset character\"", host.Screen());
            Assert.DoesNotContain("resetcharacter", host.Run("click Reset character"));
            // A second press while armed runs the command and resets the label.
            Assert.Contains("game: console> resetcharacter", host.Run("click Really reset"));
            Assert.Contains("button \"Reset character\"", host.Screen());
        }

        [Fact]
        public void ItemSetsKeepTheCharactersItemsOnlyWhenAsked()
        {
            var host = OnPage(0);
            // Keep my items starts on, so Builder first keeps the inventory and passes keep; after
            // the switch is turned off, the old stacks go to the ground.
            var kept = host.Run("click Builder");
            var dropped = host.Run("click Keep my items", "click Builder");
            Assert.Contains("console> itemset Builder keep\n", kept);
            Assert.Contains("keeping their items", kept);
            Assert.Contains("console> itemset Builder\n", dropped);
            Assert.Contains("stacks dropped to the ground: 3 stacks in the inventory", dropped);
        }
    }
}
