/*
 * Drives the cart game's admin menu end to end through CartHost, which takes scripted steps such
 * as "key", "click", "type", "frames", "screen" and "game …" and returns their printed output,
 * while Screen() and Status() read back the drawn menu and its last status line. Each test builds
 * a fresh host, opens the menu with F1, and then checks both the menu text and the game objects
 * the menu acted on, found through Body and Cart. A host built on an earlier host's Dir reuses
 * that directory, which is how a restart is checked.
 */
using System.IO;
using System.Linq;
using AdminMenu;
using Ox1;
using Trash;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    /// One test a job of the cart game's admin menu, through the example host.
    public class CartMenuTests
    {
        /// <summary>
        /// Finds the online player by the name shown in the menu, then the spawned body owned by
        /// that player's client id. First throws if no player has that name, and the bool that
        /// TryGetPlayerOwnedBy returns is ignored.
        /// </summary>
        private static Trash.PlayerController Body(string name)
        {
            var online = OnlinePlayer.All.First(p => p.PlayerName.Value == name);
            PlayerSpawner.TryGetPlayerOwnedBy(online.OwnerClientId, out var body);
            return body;
        }

        /// <summary>
        /// Takes the first cart found in the scene in no set order, so the tests rely on the host
        /// holding a single cart.
        /// </summary>
        private static ShoppingCartController Cart() => Object.FindObjectsByType<ShoppingCartController>(FindObjectsSortMode.None).First();

        [Fact]
        public void LoadWritesConfigAndRestartKeepsChangedValues()
        {
            var host = new CartHost();
            Assert.Contains("[Info   :AdminMenu] AdminMenu 0.1.1 loaded; press F1 while hosting", string.Join("\n", Stubs.Host.Output));
            // The config file lives under the host's directory as config/<PluginGuid>.cfg, and the
            // first load writes every default into it.
            var file = Path.Combine(host.Dir, "config", Plugin.PluginGuid + ".cfg");
            var text = File.ReadAllText(file);
            foreach (var key in new[] { "ToggleKey = F1", "CloseOnEscape = true", "InvinciblePlayers = false", "InvincibleCart = false" })
                Assert.Contains(key, text);
            Assert.True(Plugin.PatchesApplied);

            // Turns on "Invincible cart" so that the second host, built on the same directory,
            // must read the changed value back from the file instead of the default false.
            host.Run("key F1", "click Cart", "click Invincible cart");
            var again = new CartHost(host.Dir);
            Assert.True(Plugin.InvincibleCart.Value);
            again.Run("key F1", "click Cart");
            Assert.Contains("toggle on \"Invincible cart\"", again.Screen());
        }

        [Fact]
        public void ToggleKeyOpensForTheHostAndEscapeClosesWithoutThePauseMenu()
        {
            var host = new CartHost();
            // Opening the menu takes input from the game: the input actions are disabled and the
            // cursor is unlocked, so the menu can be clicked.
            host.Run("key F1");
            Assert.Contains("button \"Players\"", host.Screen());
            Assert.False(InputSystem.actions.enabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // With the menu open, Escape closes it and is used up there, so the game's pause menu
            // never sees it, and input and the locked cursor come back.
            var output = host.Run("key Escape");
            Assert.Equal("", host.Screen());
            Assert.DoesNotContain("pause menu", output);
            Assert.False(MenuSceneManager.IsMenuOpen);
            Assert.True(InputSystem.actions.enabled);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // F1 twice opens and closes the menu, so the Escape that follows finds no menu open
            // and reaches the game's pause menu.
            host.Run("key F1", "key F1");
            Assert.Equal("", host.Screen());
            Assert.Contains("pause menu opened", host.Run("key Escape"));

            // A host started with "--not-host" plays a client: F1 only shows a toast and draws
            // nothing.
            var client = new CartHost(null, "--not-host");
            Assert.Contains("toast \"Admin menu: host only\"", client.Run("key F1"));
            Assert.Equal("", client.Screen());
        }

        [Fact]
        public void PlayersTabActsOnPlayersAndInvincibilityBlocksDamage()
        {
            // Rows: you [6-12], alice [13-19], Bob [20-26]: name, state, Revive, Heal, Kill, Bring to me, Go to.
            var host = new CartHost();
            // "screen" numbers the drawn items that "#n" clicks refer to; #22 is Bob's Revive
            // (Bob's row starts at 20: name 20, state 21, Revive 22).
            host.Run("key F1", "screen", "click #22");
            Assert.False(Body("Bob").IsDead);
            Assert.Equal("Revived Bob", host.Status());

            // #18 is alice's "Bring to me" (13 + 5), which must leave her within 2 units of the
            // host.
            host.Run("screen", "click #18");
            Assert.Equal("Brought alice to you", host.Status());
            Assert.True(Vector3.Distance(Body("alice").transform.position, Body("Host").transform.position) < 2f);
            host.Run("screen", "click #19");
            Assert.Equal("Went to alice", host.Status());

            // With everyone invincible a 10-point hit leaves alice at 100, and after the toggle is
            // switched off the same hit takes her to 90.
            host.Run("click Invincible (everyone)");
            Assert.Contains("alice health 100 -> 100", host.Run("game hurt-player alice 10"));
            host.Run("click Invincible (everyone)", "frames 70");
            Assert.Contains("alice health 100 -> 90", host.Run("game hurt-player alice 10"));

            // #17 is alice's Kill, then #15 her Revive and #16 her Heal; "screen" runs again
            // before each click because the numbering can shift as the rows change.
            host.Run("frames 70", "screen", "click #17");
            Assert.True(Body("alice").IsDead);
            host.Run("screen", "click #15");
            Assert.Equal("Revived alice", host.Status());
            host.Run("screen", "click #16");
            Assert.Equal("Healed alice", host.Status());

            // Bob's character goes before the list catches up: the action says why it can't run.
            Body("Bob").OwnerClientId = 99;
            // #26 is Bob's "Go to"; his body now belongs to client 99, so the action finds no body
            // for him, and the row only shows "No character" after the list refreshes within the
            // next 70 frames.
            host.Run("screen", "click #26");
            Assert.Equal("Go to: Bob has no character right now", host.Status());
            Assert.Contains("label \"No character\"", host.Run("frames 70", "screen"));
        }

        [Fact]
        public void ItemsTabAddsMoneyFiltersAndSpawns()
        {
            var host = new CartHost();
            // The team starts with $500 here, so +$100 gives 600, and both the stored value and
            // the label must show it.
            host.Run("key F1", "click Items", "click +$100");
            Assert.Equal(600f, TeamInventory.Instance.TryGet(out var team) ? team.MoneyVar.Value : 0f);
            Assert.Contains("label \"Team money: $600\"", host.Screen());

            // Item #10 is the amount field: " $1,250.5" parses to 1250.5 and brings 600 up to
            // 1850.5, while "0" is refused with a status message and the money stays unchanged.
            host.Run("type 10 $1,250.5", "click Add");
            Assert.Equal(1850.5f, team.MoneyVar.Value);
            host.Run("type 10 0", "click Add");
            Assert.Equal("Add: enter an amount between 1 and 1,000,000", host.Status());
            Assert.Equal(1850.5f, team.MoneyVar.Value);

            // Item #13 is the search field; "watch" leaves Gold Watch on screen and hides Apple,
            // and "Spawn 5" must print exactly five spawn lines.
            host.Run("type 13 watch");
            var screen = host.Screen();
            Assert.Contains("label \"Gold Watch\"", screen);
            Assert.DoesNotContain("Apple", screen);
            var spawned = host.Run("click Spawn 5");
            Assert.Equal(5, spawned.Split('\n').Count(l => l.StartsWith("game: spawned GoldWatch")));
            Assert.Equal("Spawned 5 x Gold Watch", host.Status());
        }

        [Fact]
        public void CartTabBringsFlipsRepairsAndInvincibilityBlocksDamage()
        {
            var host = new CartHost();
            host.Run("key F1", "click Cart");
            // The fixture cart starts at 3 of 5 panels and damage 25, so Repair has something to
            // restore.
            Assert.Contains("Cart: 3/5 panels intact, damage 25", host.Screen());
            // Rolling the cart 120 degrees about z tips it over, which gives "Flip upright"
            // something to fix.
            Cart().transform.rotation = Quaternion.Euler(0, 90, 120);
            host.Run("click Flip upright");
            Assert.False(Cart().IsTippedOver());
            host.Run("click Bring cart to me");
            Assert.True(Vector3.Distance(Cart().transform.position, Body("Host").transform.position) < 4f);
            host.Run("click Repair");
            Assert.Contains("Cart: 5/5 panels intact, damage 0", host.Screen());

            host.Run("click Invincible cart");
            // While the cart is invincible a 10-point hit changes neither damage nor the wheels,
            // and with it off the same hit gives 10 % damage and takes the wheels from 400 to 320.
            Assert.Contains("cart damage 0 % -> 0 %, wheels 400 -> 400", host.Run("game hurt-cart 10"));
            host.Run("click Invincible cart");
            Assert.Contains("cart damage 0 % -> 10 %, wheels 400 -> 320", host.Run("game hurt-cart 10"));
        }

        [Fact]
        public void LevelTabCompletesOnSecondClickAndTeleports()
        {
            var host = new CartHost();
            // The first "Next checkpoint" teleports everyone, and the second finds no checkpoint
            // left to reach and says so instead of acting.
            host.Run("key F1", "click Level", "click Next checkpoint");
            Assert.Equal("Teleported everyone to the next checkpoint", host.Status());
            host.Run("click Next checkpoint");
            Assert.Equal("Next checkpoint: every checkpoint is already reached", host.Status());

            // "Complete level" needs a second click soon after the first: with 200 frames between
            // them the armed first click runs out, so the later click only arms again, and the
            // click right after it completes the level.
            Assert.DoesNotContain("level completed", host.Run("click Complete level", "frames 200", "click Complete level"));
            Assert.Contains("level completed", host.Run("click Complete level"));

            var points = host.Screen();
            // Exactly three checkpoint buttons are listed, one each for Bakery, Checkout and
            // Parking lot.
            Assert.Equal(3, points.Split('\n').Count(l => l.Contains("button \"Bakery\"") || l.Contains("button \"Checkout\"") || l.Contains("button \"Parking lot\"")));
            host.Run("click Checkout");
            // Teleporting to Checkout puts players at the checkpoint, (20, 0, -10), and the cart 2
            // units further along z, at (20, 0, -8).
            Assert.Equal(new Vector3(20, 0, -10), Body("Bob").transform.position);
            Assert.Equal(new Vector3(20, 0, -8), Cart().transform.position);
        }
    }
}
