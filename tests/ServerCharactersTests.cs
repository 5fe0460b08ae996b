/*
 * Drives a server and its clients through the rule that keeps characters on the server, then
 * checks the pieces under it directly. StoringServer switches the rule on, and BoundBob joins a
 * client that accepts the reset, so most job tests start from a bound character. The job tests
 * read the peers' printed lines through WaitFor and Until, and pause a peer to hold back its
 * confirmations. The rule tests build one ValheimHost in process and call CharacterStorage,
 * CharacterSnapshot, CharacterMapMerge, CharacterManualSavePolicy and ServerCharacters directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AdminMenu;
using Xunit;
using Xunit.Sdk;

namespace Tests
{
    /// Characters stored on the server, with a server (Host) and clients (Bob, Eve, Olaf)
    /// as separate example hosts; then the rules beneath.
    public class ServerCharactersTests
    {
        /// <summary>
        /// Bob's binding file, named by his id under the characters folder; the crash test writes
        /// it before Bob starts.
        /// </summary>
        private const string BobBinding = "config/AdminMenu.characters/" + Peer.BobId + ".bound";

        /// A server with "Store characters on the server" ticked on its Rules page.
        private static Peer StoringServer(int port)
        {
            var host = Peer.Server(port);
            // The Rules page only opens after cheat mode is confirmed, so the clicks must come in
            // this order.
            host.Do("key F2", "click Cheat mode", "click Confirm cheats", "click Rules", "click Store characters on the server");
            host.WaitFor("global key set: adminmenu_characters");
            return host;
        }

        /// Bob joins, accepts the reset and plays the server's copy (pushed once on his first spawn).
        private static Peer BoundBob(Peer host, int port)
        {
            var bob = Peer.Client("Bob", Peer.BobId, port);
            bob.Until("Reset and bind");
            bob.Do("click Reset and bind");
            // Creation and the first confirmed save are both awaited, so callers start from a
            // character the server already holds once.
            host.WaitFor("character of Bob created on the server");
            host.WaitFor("character of Bob saved on the server (1)");
            return bob;
        }

        /// <summary>
        /// Takes the number after the first "carries " up to the next space, read with the
        /// invariant culture so a dot is always the decimal mark: "carries 12.5 of" gives 12.5.
        /// </summary>
        private static float Carried(string text) =>
            float.Parse(text.Split(new[] { "carries " }, StringSplitOptions.None)[1].Split(' ')[0], CultureInfo.InvariantCulture);

        /// <summary>
        /// Passes only when WaitFor fails, that is, when the text does not show up within the short
        /// wait given by 1.
        /// </summary>
        private static void NotPrinted(Peer peer, string text) => Assert.Throws<XunitException>(() => peer.WaitFor(text, 1));

        // ---- jobs

        [Fact]
        public void RuleIsSwitchedOnAndOffAndClientsThatCannotTakePartAreRefused()
        {
            int port = Peer.FreePort();
            // Bob's id is on the host's admin list, so his client may switch the rule; Eve's is
            // not.
            using var host = Peer.Server(port, ("valheim/adminlist.txt", "Steam_" + Peer.BobId));
            using var bob = Peer.Client("Bob", Peer.BobId, port);
            bob.WaitFor("joined Midgard");
            // An admin's client may switch it (the server refuses others: AllowRuleChange below).
            bob.Do("key F2");
            bob.Until("The host gave you rights");
            bob.Do("click Cheat mode", "click Confirm cheats", "click Rules");
            bob.Until("button \"Store characters on the server");
            bob.Do("click Store characters on the server");
            host.WaitFor("global key set: adminmenu_characters");
            // A client started with --vanilla cannot take part and is turned away with the install
            // message.
            using var eve = Peer.Client("Eve", Peer.EveId, port, "--vanilla");
            eve.WaitFor("This server stores characters. Install AdminMenu 0.10.4.");
            bob.Until("Reset and bind");
            bob.Do("click Reset and bind");
            host.WaitFor("character of Bob saved on the server (1)");

            host.Do("key F2", "click Cheat mode", "click Confirm cheats", "click Rules");
            Assert.Contains("The character is local.", host.Until("Characters are bound to this world"));
            // Bob is paused so that his releasing save cannot be confirmed yet; the second click
            // then lands while the release is still pending and is refused.
            bob.Pause(true);
            host.Do("click Store characters on the server");
            host.Until("Saving progress and releasing the binding");
            host.Do("click Store characters on the server");
            host.WaitFor("Wait until the characters being released are saved");
            bob.Pause(false);
            // Releasing pushes one last save, numbered after the first, before the binding is
            // dropped.
            host.WaitFor("character of Bob saved on the server (2) and released");
            bob.WaitFor("the character is local again");
            Assert.Contains("The character is local.", host.Until("Local characters, as in the plain game"));
        }

        [Fact]
        public void FirstJoinAsksToResetAndBind()
        {
            int port = Peer.FreePort();
            using var host = StoringServer(port);
            using var eve = Peer.Client("Eve", Peer.EveId, port);
            Assert.Contains("Server \"Midgard\" keeps characters on the server", eve.Until("Reset and bind"));
            // Cancelling leaves the local character untouched and does not join.
            eve.Do("click Cancel");
            eve.Until("Joining cancelled. The character was not reset.");

            using var bob = Peer.Client("Bob", Peer.BobId, port);
            bob.Until("Reset and bind");
            // Held while the dialog is up: the player does not spawn.
            bob.Do("frames 400");
            NotPrinted(bob, "Bob gets Rested");
            bob.Do("click Reset and bind");
            host.WaitFor("character of Bob created on the server");
            bob.WaitFor("playing the character stored on Midgard");
            bob.WaitFor("Bob gets Rested");
        }

        [Fact]
        public void LaterJoinsLoadTheServersCopy()
        {
            int port = Peer.FreePort();
            using var host = StoringServer(port);
            float before;
            using (var bob = BoundBob(host, port))
            {
                // The weight is read after 30 stones are picked up, so the server's copy carries
                // them on the next join.
                before = Carried(bob.Do("game pick-up Stone 30"));
                bob.Do("game logout");
                host.WaitFor("character of Bob saved on the server (2)");
                bob.WaitFor("logged out of Midgard");
            }
            // Bob on another machine: nothing local, no binding; the copy comes with its stone.
            using var again = Peer.Client("Bob", Peer.BobId, port);
            again.WaitFor("playing the character stored on Midgard");
            Assert.DoesNotContain("Reset and bind", again.Do("screen"));
            // A larger weight after one more stone shows that the 30 stones came back with the
            // server's copy.
            Assert.True(Carried(again.Do("game pick-up Stone 1")) > before);
        }

        [Fact]
        public void ProgressIsPushedAndEachPushConfirmed()
        {
            int port = Peer.FreePort();
            using var host = StoringServer(port);
            using var bob = BoundBob(host, port);
            // Enough frames pass for a periodic push, the second save the server confirms.
            bob.Do("frames 3600");
            host.WaitFor("character of Bob saved on the server (2)");
            // Two clicks of the menu's Save within its cooldown: one save, one push.
            bob.Do("game menu save", "game menu save");
            host.WaitFor("character of Bob saved on the server (3)");
            // The fourth save must not appear: the two clicks within the cooldown give only the
            // third.
            NotPrinted(host, "character of Bob saved on the server (4)");

            host.Pause(true);
            // With the host paused no push is confirmed; after these frames the client warns that
            // confirmations stopped.
            bob.Do("frames 3600", "frames 1900");
            bob.WaitFor("The server stopped confirming character saves");
            host.Pause(false);
        }

        [Fact]
        public void LogoutWaitsForTheLastPush()
        {
            int port = Peer.FreePort();
            using var host = StoringServer(port);
            using var bob = BoundBob(host, port);
            host.Pause(true);
            // While the host is paused the logout is held back for at least 60 frames.
            Assert.DoesNotContain("logged out", bob.Do("game logout", "frames 60"));
            bob.Until("Saving the character on the server before leaving");
            bob.Do("frames 1900");
            // After enough frames the client leaves anyway and tells the player the last save was
            // not confirmed.
            bob.WaitFor("logged out of Midgard");
            bob.Until("The server did not confirm the last save");
            host.Pause(false);
        }

        [Fact]
        public void CrashedSessionIsRecoveredAndBoundOrOptedOutCharactersAreRefused()
        {
            int port = Peer.FreePort();
            string[] join = { "--join", port.ToString() };
            using var host = StoringServer(port);
            // Bob leaves properly once so that the server holds his character before the crash is
            // staged.
            BoundBob(host, port).Dispose();
            host.WaitFor("Bob disconnected");
            // What the crash left on Bob's machine: a binding whose session never ended.
            using var bob = new Peer("Bob", Peer.BobId, join, (BobBinding, "world=20240611\nserver=Midgard\nopen=1"));
            Assert.Contains("did not end properly", bob.Until("Restore and join"));
            bob.Do("click Restore and join");
            bob.WaitFor("playing the character stored on Midgard");

            using var eve = new Peer("Eve", Peer.EveId, join,
                ("config/AdminMenu.characters/" + Peer.EveId + ".bound", "world=7\nserver=Asgard\nopen=0"));
            using var olaf = new Peer("Olaf", "76561190000000004", join,
                ("config/" + Plugin.PluginGuid + ".cfg", "[General]\nUseServerCharacters = false\n"));
            eve.Until("This character is bound to the server \"Asgard\"");
            olaf.Until("UseServerCharacters is off in your AdminMenu settings");
        }

        // ---- rules

        /// A world's own profile, saved once so that it has player data and a map.
        private static PlayerProfile SavedProfile()
        {
            // Two frames bring up the world and its player before the profile is saved.
            new ValheimHost().Run("frames 2");
            Game.instance.SavePlayerProfile(false);
            return Game.instance.GetPlayerProfile();
        }

        /// <summary>
        /// The running world's id; Encode and Decode are tied to it, and World + 1 stands for
        /// another world.
        /// </summary>
        private static long World => ZNet.instance.GetWorldUID();

        [Fact]
        public void StorageChecksTheChecksumAndKeepsThePreviousFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "adminmenu-tests", Guid.NewGuid().ToString("N"), "bob.chr");
            // The second Write keeps the first file's bytes as path + ".old".
            CharacterStorage.Write(path, new byte[] { 1, 2, 3 });
            CharacterStorage.Write(path, new byte[] { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, CharacterStorage.Read(path));
            Assert.Equal(new byte[] { 1, 2, 3 }, CharacterStorage.Read(path + ".old"));

            byte[] file = File.ReadAllBytes(path);
            // Flipping one bit of the last byte keeps the length but breaks the checksum.
            file[file.Length - 1] ^= 1;
            File.WriteAllBytes(path, file);
            Assert.Contains("checksum", Assert.Throws<InvalidDataException>(() => CharacterStorage.Read(path)).Message);
            // Dropping the last byte is reported as a length error instead.
            File.WriteAllBytes(path, file.Take(file.Length - 1).ToArray());
            Assert.Contains("length", Assert.Throws<InvalidDataException>(() => CharacterStorage.Read(path)).Message);
            // Writing zero bytes is refused.
            Assert.Throws<InvalidDataException>(() => CharacterStorage.Write(path, new byte[0]));
            // Even an id with a slash hashes to 64 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{64}$", CharacterStorage.Hash("Steam_1/2"));
        }

        [Fact]
        public void SnapshotRoundTripsAndRefusesWhatIsNotThisWorldsCharacter()
        {
            PlayerProfile profile = SavedProfile();
            byte[] bytes = CharacterSnapshot.Encode(profile, World);
            PlayerProfile decoded = CharacterSnapshot.Decode(bytes, "host", FileHelpers.FileSource.Local, World);
            Assert.Equal(profile.GetName(), decoded.GetName());
            Assert.Equal(profile.GetPlayerID(), decoded.GetPlayerID());
            // Encoding the decoded profile again gives the same bytes, so the round trip keeps
            // everything that is encoded.
            Assert.Equal(bytes, CharacterSnapshot.Encode(decoded, World));

            // A fresh character keeps the name, the id and the look, which travels with it.
            PlayerProfile fresh = CharacterSnapshot.Fresh(profile);
            PlayerProfile sent = CharacterSnapshot.Decode(CharacterSnapshot.Encode(fresh, World), "host", FileHelpers.FileSource.Local, World);
            Assert.True(CharacterSnapshot.HasPendingAppearance(sent));
            Assert.Equal(profile.GetPlayerID(), sent.GetPlayerID());

            Func<byte[], Action> decode = b => () => CharacterSnapshot.Decode(b, "host", FileHelpers.FileSource.Local, World);
            // The same bytes decoded for another world id are refused.
            Assert.Throws<InvalidDataException>(() => CharacterSnapshot.Decode(bytes, "host", FileHelpers.FileSource.Local, World + 1));
            // One extra trailing byte, an empty array, a changed first byte and a changed byte at
            // index 4 are each refused.
            Assert.Throws<InvalidDataException>(decode(bytes.Concat(new byte[] { 0 }).ToArray()));
            Assert.Throws<InvalidDataException>(decode(new byte[0]));
            byte[] format = (byte[])bytes.Clone();
            format[0] = 3;
            Assert.Throws<InvalidDataException>(decode(format));
            byte[] version = (byte[])bytes.Clone();
            version[4] = 48;
            Assert.Throws<InvalidDataException>(decode(version));
        }

        /// <summary>
        /// Builds a map with Texture 2 and one pin per (name, x), placed at (x, x).
        /// </summary>
        private static CharacterMapMerge.Map Map(byte[] own, byte[] others, params (string Name, float X)[] pins)
        {
            var map = new CharacterMapMerge.Map { Texture = 2, Own = own, Others = others };
            foreach (var (name, x) in pins) map.Pins.Add(new CharacterMapMerge.Pin { Name = name, X = x, Z = x });
            return map;
        }

        [Fact]
        public void MapMergeAddsExplorationAndPinsWithoutNearDuplicates()
        {
            // Mine has explored the first cell, theirs the second and, for others, the third.
            byte[] mine = CharacterMapMerge.Write(Map(new byte[] { 1, 0, 0, 0 }, new byte[4], ("Home", 0f)));
            byte[] theirs = CharacterMapMerge.Write(Map(new byte[] { 0, 1, 0, 0 }, new byte[] { 0, 0, 1, 0 }, ("Home", 0.3f), ("Cave", 100f)));
            Assert.True(CharacterMapMerge.TryRead(CharacterMapMerge.Merge(mine, theirs), out CharacterMapMerge.Map merged));
            // Own is the union of both explorations, {1,0,0,0} and {0,1,0,0} giving {1,1,0,0};
            // Others takes theirs.
            Assert.Equal(new byte[] { 1, 1, 0, 0 }, merged.Own);
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, merged.Others);
            // Theirs' Home at 0.3 sits next to mine at 0 and is dropped as a near duplicate; Cave
            // is added after mine's pins.
            Assert.Equal(new[] { "Home", "Cave" }, merged.Pins.Select(p => p.Name));

            var bigger = Map(new byte[9], new byte[9]);
            bigger.Texture = 3;
            // A map with a different Texture (3 with nine bytes each) or unreadable bytes is not
            // merged: the very same array mine is returned.
            Assert.Same(mine, CharacterMapMerge.Merge(mine, CharacterMapMerge.Write(bigger)));
            Assert.Same(mine, CharacterMapMerge.Merge(mine, new byte[] { 8, 0, 0, 0, 1 }));
            // With no map of its own, the merge returns theirs unchanged.
            Assert.Same(theirs, CharacterMapMerge.Merge(null, theirs));
        }

        [Fact]
        public void PayloadTakesTheMapBackInPlace()
        {
            PlayerProfile profile = SavedProfile();
            byte[] whole = CharacterSnapshot.Encode(profile, World);
            CharacterPayload payload = CharacterSnapshot.Capture(profile, World);
            byte[] bare = payload.WithMap(null);
            // Asking twice without a map returns the same array instance.
            Assert.Same(bare, payload.WithMap(null));
            Assert.NotNull(CharacterSnapshot.Decode(bare, "host", FileHelpers.FileSource.Local, World));
            // The captured form marks the map absent where the whole one holds its length and bytes.
            int at = Enumerable.Range(0, bare.Length).First(i => whole[i] != bare[i]);
            // The slice assumes one differing byte followed by a four-byte length: for an n-byte
            // map whole is 4 + n bytes longer than bare, so it skips at + 5 bytes and takes the
            // difference less 4.
            byte[] map = whole.Skip(at + 5).Take(whole.Length - bare.Length - 4).ToArray();
            Assert.Equal(whole, payload.WithMap(map));
        }

        [Theory]
        [InlineData(0, 60, 3, 3, true)]
        [InlineData(0, 60, 3, 4, false)]
        [InlineData(60, 60, 3, 3, false)]
        public void ManualSavePushesOnlyWhenTheClickSavedWithoutAPush(int before, int after, long requestsBefore, long requestsAfter, bool push)
        {
            // Rows: the save count rose 0 to 60 with requests unchanged, so push; requests rose 3
            // to 4, so the save already pushed; the count stayed at 60, so nothing was saved.
            Assert.Equal(push, CharacterManualSavePolicy.ShouldPush(before, after, requestsBefore, requestsAfter));
        }

        [Fact]
        public void RuleKeysAreChangedOnlyByTheServerAndAdminsWhileOn()
        {
            new ValheimHost();
            const long stranger = 4242;
            // While the rule is off a stranger may change other adminmenu keys but not switch the
            // rule itself.
            Assert.True(ServerCharacters.AllowRuleChange(stranger, "adminmenu_stackmul 2"));
            Assert.False(ServerCharacters.AllowRuleChange(stranger, "adminmenu_characters"));
            ZoneSystem.instance.SetGlobalKey("adminmenu_characters");
            Assert.True(ServerCharacters.Enabled);
            // Once on, a stranger may no longer change adminmenu keys, a key outside them still
            // passes, and the server's own UID may change them.
            Assert.False(ServerCharacters.AllowRuleChange(stranger, "adminmenu_stackmul 2"));
            Assert.True(ServerCharacters.AllowRuleChange(stranger, "defeated_eikthyr"));
            Assert.True(ServerCharacters.AllowRuleChange(ZNet.GetUID(), "adminmenu_stackmul 2"));
        }
    }
}
