/*
 * Starts a real server process and one or two client processes through Peer, each on a free local
 * port, and drives their panels with text commands. Each test then waits for the lines they print
 * or the screens they show. Every Peer is held by a using, so a session ends with its test. The
 * later tests run this test process itself as Bob through ValheimHost. Frames steps it while the
 * server process answers, so the game's statics (Player.m_localPlayer, ZNet.instance, HostLink,
 * Commands.Log) can be asserted directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using AdminMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// A server (player Host) and one or two clients (Bob, Eve) as separate example hosts
    /// joined over TCP on 127.0.0.1; then the rules the jobs rest on.
    public class NetworkTests
    {
        /// <summary>
        /// A (path, text) pair that Peer.Server takes as a file to start with: the admin list
        /// holding Bob's id with its platform prefix, so Bob has rights from the moment he joins.
        /// </summary>
        private static readonly (string, string) BobIsAdmin = ("valheim/adminlist.txt", "Steam_" + Peer.BobId);

        /// The panel open on the Server page (after the clients are in, so that they are listed).
        private static void ServerPage(Peer peer, params string[] waitFor)
        {
            peer.OpenPanel();
            peer.Do("click Server");
            // Until returns only once each text shows on the host's screen, so callers name the
            // rows they are about to click.
            foreach (string text in waitFor) peer.Until(text);
        }

        // ---- jobs

        [Fact]
        public void ClientSaysHelloAndTheServerShowsWhatEachRuns()
        {
            // FreePort gives each session a port of its own.
            int port = Peer.FreePort();
            using var host = Peer.Server(port, BobIsAdmin);
            using var bob = Peer.Client("Bob", Peer.BobId, port);
            // Eve runs with --vanilla, as a player without the mod; the host must still list her,
            // marked as having no AdminMenu.
            using var eve = Peer.Client("Eve", Peer.EveId, port, "--vanilla");
            bob.WaitFor("joined Midgard");
            eve.WaitFor("joined Midgard");

            // Bob's row appears as a button holding his prefixed id; Eve's row carries the
            // no-AdminMenu mark instead.
            ServerPage(host, "button \"Bob | Steam_" + Peer.BobId + "\"");
            host.Until("Eve   · no AdminMenu");
            bob.OpenPanel();
            // Bob's own panel confirms that the rights from BobIsAdmin reached his client.
            bob.Until("The host gave you rights: the whole menu is yours");
        }

        [Fact]
        public void HostGivesAndTakesRights()
        {
            int port = Peer.FreePort();
            using var host = Peer.Server(port);
            using var bob = Peer.Client("Bob", Peer.BobId, port);
            ServerPage(host, "Bob | Steam");
            // Before any grant, F2 on Bob's side shows no panel, since he has no rights yet.
            Assert.DoesNotContain("Admin menu", bob.Do("key F2", "screen"));

            // Clicking a player's row gives them rights; Bob's panel then opens with the whole
            // menu.
            host.Do("click Bob | Steam");
            bob.OpenPanel();
            bob.Until("The host gave you rights");
            string seen = bob.Do("click Server", "screen");
            Assert.Contains("The host gives rights by ticking players", seen);
            // A client admin sees the rows, but the host's row is disabled and there is no grant
            // field, since only the host gives rights.
            Assert.Contains("button disabled \"Host | Steam_" + Peer.HostId, seen);
            Assert.DoesNotContain("Grant rights", seen);

            // Ticking an offline player counts too: the admin list now holds two ids. The number
            // in the message is the count of ids written.
            host.Do("click Eve  · offline");
            host.WaitFor("adminlist.txt written (2)");
            // An id typed by hand joins the list without the player ever having been seen, which
            // makes three ids.
            host.Type("Grant rights", "Steam_76561190000000009");
            host.Do("click Grant rights");
            host.WaitFor("adminlist.txt written (3)");
            Assert.Contains("Steam_76561190000000009", host.Until("With rights, but offline"));
            // Bob's client receives the whole list again each time it changes.
            bob.WaitFor("admin list received (3)");
            // Clicking Bob's row a second time takes his rights away, and his open panel closes by
            // itself.
            host.Do("click Bob | Steam");
            bob.Until("the panel closed", screen => !screen.Contains("Admin menu"));
        }

        [Fact]
        public void ServerPageShowsTheSessionAndActsOnPlayers()
        {
            int port = Peer.FreePort();
            using var host = Peer.Server(port);
            using var bob = Peer.Client("Bob", Peer.BobId, port, "--vanilla");
            using var eve = Peer.Client("Eve", Peer.EveId, port, "--vanilla");
            ServerPage(host, "Bob   · no AdminMenu", "Eve   · no AdminMenu");
            // Cheats are turned on and confirmed before acting on players.
            host.Do("click Cheat mode", "click Confirm cheats");

            // On the server itself, Ping and System info answer locally and count the two vanilla
            // clients.
            Assert.Contains("You host the server. Players connected: 2.", host.Do("screen"));
            Assert.Contains("Ping: this is the server", host.Do("click Ping"));
            Assert.Contains("World Midgard (20240611), server, 2 peers", host.Do("click System info"));
            // Slide returns the screen after moving the slider, and the LOD bias of 3 shows with
            // one decimal.
            Assert.Contains("LOD bias 3.0", host.Slide("slider 1-5", 3));

            // offset -1 clicks the control just before the matching line, so the actions below act
            // on Bob.
            host.Click("Bob   · no AdminMenu | Steam_" + Peer.BobId, offset: -1);
            Assert.Contains("Host teleported to", host.Do("click Teleport to them"));
            host.Click("Move", "Bob   ·");
            host.Click("Move to them");
            // Both ways of moving Bob are checked on Bob's side, through his own teleport message.
            bob.WaitFor("Bob teleported to");
            host.Do("click Move Bob to me");
            bob.WaitFor("Bob teleported to");

            // Kick needs no confirmation. Ban asks Sure? first, then kicks Bob and writes a ban
            // list of one id.
            host.Click("Kick", "Eve   ·");
            eve.WaitFor("disconnected from the server: kicked");
            host.Click("Ban", "Bob   ·");
            host.Click("Sure?");
            bob.WaitFor("disconnected from the server: kicked");
            host.WaitFor("bannedlist.txt written (1)");
            // Once both players are gone, their rows show them offline, with Bob's marked banned
            // and offering an unban.
            string away = host.Until("Bob  · offline");
            Assert.Contains("Banned · unban", away);
            Assert.Contains("Eve  · offline", away);
            Assert.Contains("console: Steam_" + Peer.BobId, host.Do("click Show the ban list"));
            // Unbanning by a typed id runs the game's own command, and its answer shows on the
            // panel.
            host.Type("Unban", "Steam_" + Peer.BobId);
            Assert.Contains("Unbanning user Steam_" + Peer.BobId, host.Do("click Unban"));
        }

        [Fact]
        public void ClientAdminActsThroughTheServer()
        {
            int port = Peer.FreePort();
            using var host = Peer.Server(port, BobIsAdmin);
            using var bob = Peer.Client("Bob", Peer.BobId, port);
            // Bob's rights come from BobIsAdmin, so his panel offers the whole menu without the
            // host doing anything.
            bob.OpenPanel();
            bob.Until("The host gave you rights: the whole menu");
            bob.Do("click Cheat mode", "click Confirm cheats");

            bob.Do("click Server");
            // The teleport goes to the server as a request: Bob's client prints the move, and the
            // server logs who moved whom.
            bob.Click("Host | Steam_" + Peer.HostId, offset: -1);
            bob.Do("click Teleport to them");
            bob.WaitFor("Bob teleported to");
            host.WaitFor("Bob teleports Bob to Host");

            bob.Click("World", "Whole game");
            // Each World-page action is checked in the host's output, because that is where it
            // actually runs.
            bob.Do("click foresttrolls", "click Start");
            host.WaitFor("event foresttrolls started");
            // Random lets the server pick the event, and the asserts expect army_eikthyr; Stop
            // then ends it.
            bob.Do("click Random");
            host.WaitFor("event army_eikthyr started");
            bob.Do("click Stop");
            host.WaitFor("event army_eikthyr stopped");
            // A difficulty counted as for 3 players, taken from the 0–10 slider and applied on the
            // server.
            bob.Slide("slider 0-10", 3);
            bob.Do("click Apply");
            host.WaitFor("difficulty counts 3 players");
            // +1 h is sent as 75 seconds of game time, as the host's log shows.
            bob.Do("click +1 h");
            host.WaitFor("Bob moves time by 75 s");

            // Locations… fetches the list through the server, and its entries then show on Bob's
            // panel.
            bob.Do("click Locations…");
            bob.Until("Greydwarf camp · ");
            string log = bob.Do("click Console log", "screen");
            // Every request Bob sent is echoed in his log with the » server: mark.
            foreach (string sent in new[] { "moving a player", "event foresttrolls", "random event", "stop event", "difficulty 3", "time +75 s" })
                Assert.Contains("» server: " + sent, log);
            // The server's answer comes back as a translated message in Bob's language.
            Assert.Contains("Server: difficulty as for 3 players.", log);
        }

        [Fact]
        public void GameRulesReachTheClients()
        {
            int port = Peer.FreePort();
            using var host = Peer.Server(port);
            using var bob = Peer.Client("Bob", Peer.BobId, port);
            bob.WaitFor("joined Midgard");
            ServerPage(host, "Bob | Steam");
            // The host gives Bob rights by clicking his row, then adds one rule with the
            // whole-game scope.
            host.Do("click Bob | Steam", "click Cheat mode", "click Confirm cheats", "click Whole game", "click Rules");
            host.Click("+");
            // Rule counts are split by scope: none in this world, one in the whole-game rules.
            Assert.Contains("Rules: 0 in this world, 1 for the whole game.", host.Do("screen"));

            bob.OpenPanel();
            bob.Until("The host gave you rights");
            bob.Do("click Whole game", "click Rules");
            // Once the rules are on, Bob sees that joining now requires the mod at the named
            // version.
            bob.Until("Rules are on: only players with AdminMenu 0.10.4 may join");
            bob.Do("click Reload");
            // Reload asks the server again, and its answer names one rule.
            bob.WaitFor("message to Bob: Server rules received: 1");

            // A server without the mod never answers: the client shows that it waits.
            int plain = Peer.FreePort();
            // This server is started directly with --vanilla, so it runs without the mod.
            using var vanilla = new Peer("Host", Peer.HostId, new[] { "--serve", plain.ToString(), "--vanilla" });
            using var eve = Peer.Client("Eve", Peer.EveId, plain);
            eve.WaitFor("joined Midgard");
            eve.Until("AdminMenu: receiving the server's rules…");
        }

        [Fact]
        public void RulesOnKickAClientWithoutTheMod()
        {
            int port = Peer.FreePort();
            // The server starts with one game rule already in its rules file, which is enough to
            // turn the rules on.
            using var host = Peer.Server(port, ("config/AdminMenu.game-rules.txt", "adminmenu_speed craft=2"));
            using var eve = Peer.Client("Eve", Peer.EveId, port, "--vanilla");
            ServerPage(host, "Eve   · no AdminMenu");
            // F2 and the frames keep the host running while it checks Eve.
            host.Do("key F2", "frames 3000");
            // Eve is told to install the mod before she is kicked, and the host logs the reason.
            eve.WaitFor("Install AdminMenu 0.10.4 to play here.");
            eve.WaitFor("disconnected from the server: kicked");
            host.WaitFor("kicking Eve: AdminMenu missing");
        }

        [Fact]
        public void AdminActsOnAnotherPlayersCharacter()
        {
            int port = Peer.FreePort();
            using var host = Peer.Server(port);
            using var bob = Peer.Client("Bob", Peer.BobId, port);
            bob.WaitFor("joined Midgard");
            ServerPage(host, "Bob | Steam");
            host.Do("click Cheat mode", "click Confirm cheats");
            host.Click("Bob | Steam_" + Peer.BobId, offset: -1);

            // Give hands the item to the selected player instead of the host, and Bob's client
            // reports it.
            host.Do("click Item", "click Coins", "click Give: Bob");
            bob.WaitFor("message to Bob: Host gave you: Coins ×1");
            // Effects go to Bob as well: Poisoned arrives on his side as the Poison status.
            host.Do("click Server", "click Effect", "click Poisoned");
            bob.WaitFor("Bob gets Poison");

            host.Do("click Server", "click Inventory");
            // In the inventory view, offset 1 takes Wood ×20 from Bob; Bob's message is awaited
            // after Close.
            host.Click("Wood ×20", offset: 1);
            host.Do("click Close");
            bob.WaitFor("Host took from you: Wood ×20");
            host.Until("» given: Wood");

            host.Do("click Inventory");
            // offset 2 is the delete control, which asks Sure? before the stone leaves Bob's
            // inventory.
            host.Click("Stone ×10", offset: 2);
            host.Click("Sure?");
            bob.WaitFor("Host deleted from you: Stone ×10");
            host.Until("Stone ×10 gone", screen => !screen.Contains("Stone ×10"));
        }

        [Fact]
        public void HostIsProtectedFromItsClients()
        {
            int port = Peer.FreePort();
            using var host = Peer.Server(port, BobIsAdmin);
            using var bob = Peer.Client("Bob", Peer.BobId, port);
            bob.OpenPanel();
            bob.Until("The host gave you rights");

            bob.Do("click Cheat mode");
            // Pressing Cheat mode on a client prints that the host controls its own cheats, while
            // confirming still marks Bob as having confirmed.
            bob.WaitFor("The host controls their own cheat commands");
            bob.Do("click Confirm cheats");
            bob.WaitFor("Cheats confirmed for Bob");
            bob.WaitFor("The host controls their own cheat commands");
            // Console commands typed on Bob's client are checked before they reach the host:
            // kicking or banning the host is refused outright.
            bob.Do("game console kick Host");
            bob.WaitFor("The host cannot be kicked.");
            bob.Do("game console ban Host");
            bob.WaitFor("The host cannot be banned.");
            bob.Do("game console skiptime 60");
            // skiptime needs cheats on the host itself, which stay off, so it is not run and the
            // host never prints Dev commands.
            bob.WaitFor("Cheat commands are off on the host; \"skiptime\" was not run.");
            Assert.False(host.Printed("Dev commands"));

            // God mode acts on Bob's own character, so it still works.
            Assert.Contains("God mode on", bob.Do("click God mode"));
            bob.Do("click Server");
            bob.Click("Host | Steam_" + Peer.HostId, offset: -1);
            // Selecting the host's row shows why the move, kick and ban actions are not offered
            // for it.
            Assert.Contains("This is the host: they cannot be moved, kicked or banned", bob.Do("screen"));
        }

        // ---- rules (this process joins as Bob where a client is needed)

        /// Joins the server on PORT as Bob once it is open, and runs frames until in its world.
        private static ValheimHost Join(Peer server, int port)
        {
            // Waiting for this line means the in-process client starts only after the server
            // listens.
            server.WaitFor("open on 127.0.0.1");
            // The arguments make this process a client named Bob, with Bob's id, joining the given
            // port.
            var bob = new ValheimHost(null, "--join", port.ToString(), "--name", "Bob", "--id", Peer.BobId);
            // Done once the local player exists and the player list holds more than the host,
            // which means Bob is in.
            Frames(bob, () => Player.m_localPlayer && ZNet.instance.GetPlayerList().Count > 1);
            return bob;
        }

        /// Runs frames while the other processes answer, until DONE.
        private static void Frames(ValheimHost host, Func<bool> done)
        {
            // After thirty seconds the assert fails the test with a message instead of looping
            // forever.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "no answer from the server");
                // One frame per pass, so done is checked after every frame, and the short sleep
                // leaves time for the other process to answer.
                host.Run("frames 1");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void WorldSettingsReachAJoinedClient()
        {
            int port = Peer.FreePort();
            using var server = Peer.Server(port);
            var bob = Join(server, port);
            server.OpenPanel();
            server.Do("click Cheat mode", "click Confirm cheats", "click Rules", "click World");
            server.Slide("slider 1-9", 6);
            // Apply to all sets the row count as a global key on the server; the joined client's
            // inventory then takes height 6.
            server.Do("click Apply to all");
            server.WaitFor("global key set: adminmenu_rows 6");
            Frames(bob, () => Player.m_localPlayer.GetInventory().GetHeight() == 6);
        }

        [Fact]
        public void AdminIdsMatchWithOrWithoutTheirPlatform()
        {
            // Plain trims the id and drops this platform's prefix in any letter case, keeps
            // another platform's prefix whole, and turns null into an empty string.
            Assert.Equal("123", AdminRights.Plain(" Steam_123 "));
            Assert.Equal("123", AdminRights.Plain("steam_123"));
            Assert.Equal("Xbox_123", AdminRights.Plain("Xbox_123"));
            Assert.Equal("", AdminRights.Plain(null));
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "adminmenu-tests", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "valheim"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "valheim", "adminlist.txt"), "Steam_123\n456\n");
            // The new host reads the admin list from dir, where one id is prefixed and one is
            // plain.
            new ValheimHost(dir);
            // Has matches with or without the prefix on either side, but only whole ids, so 1234
            // does not match 123.
            Assert.True(AdminRights.Has("123"));
            Assert.True(AdminRights.Has("Steam_456"));
            Assert.False(AdminRights.Has("1234"));
        }

        [Fact]
        public void ServerRefusesRequestsOfClientsWithoutRights()
        {
            int port = Peer.FreePort();
            using var server = Peer.Server(port);
            var bob = Join(server, port);
            // Wait until the client has seen that the host runs the mod before sending it
            // anything.
            Frames(bob, () => HostLink.HostHasMenu);
            // Bob has no rights here, so asking for a difficulty of 3 players only brings back a
            // refusal, and the server never applies it.
            HostLink.Players(3);
            Frames(bob, () => Commands.Log.Any(l => l.Contains("Server: you have no admin rights.")));
            Assert.False(server.Printed("difficulty counts"));
        }

        [Fact]
        public void PlayerRequestsAreTrustedFromTheServerAndAdmins()
        {
            int port = Peer.FreePort();
            using var server = Peer.Server(port, ("valheim/adminlist.txt", Peer.EveId));
            using var eve = Peer.Client("Eve", Peer.EveId, port, "--vanilla");
            var bob = Join(server, port);
            Frames(bob, () => ZNet.instance.GetPlayerList().Count == 3);
            // Trusted is private, so it is called by reflection, and its out parameter is read
            // back from the argument array.
            var trusted = typeof(PlayerLink).GetMethod("Trusted", BindingFlags.Static | BindingFlags.NonPublic);
            (bool, string) Trusted(string id)
            {
                var args = new object[] { long.Parse(id), null };
                return ((bool)trusted.Invoke(null, args), (string)args[1]);
            }
            // The server and an id on the admin list are trusted, Bob is not, and each known id
            // returns the player's name; an unknown id is refused.
            Assert.Equal((true, "Host"), Trusted(Peer.HostId));
            Assert.Equal((true, "Eve"), Trusted(Peer.EveId));
            Assert.Equal((false, "Bob"), Trusted(Peer.BobId));
            Assert.False(Trusted("42").Item1);
        }

        [Fact]
        public void LocationListComesWholeFromTheServer()
        {
            int port = Peer.FreePort();
            using var server = Peer.Server(port, BobIsAdmin);
            var bob = Join(server, port);
            // The client's own location list stays empty; only the server's answer fills
            // HostLink.Locations.
            Assert.Empty(ZoneSystem.instance.GetLocationList());
            HostLink.RequestLocations();
            // LocationsVersion rises above 0 once the answer is in.
            Frames(bob, () => HostLink.LocationsVersion > 0);
            Assert.Contains(new KeyValuePair<string, Vector3>("Eikthyrnir", new Vector3(-120f, 0f, 160f)), HostLink.Locations);
            // One name can stand for several places: both Greydwarf_camp1 entries arrive, in
            // order.
            Assert.Equal(new[] { new Vector3(320f, 0f, -210f), new Vector3(-380f, 0f, -300f) },
                HostLink.Locations.Where(l => l.Key == "Greydwarf_camp1").Select(l => l.Value));
        }
    }
}
