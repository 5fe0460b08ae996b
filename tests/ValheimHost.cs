using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AdminMenu;
using Example;
using Stubs;

namespace Tests
{
    /// Starts the example host on Valheim, as `dotnet run --project example` does.
    internal sealed class ValheimHost
    {
        public readonly string Dir;

        public ValheimHost(string dir = null, params string[] options)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "adminmenu-tests", Guid.NewGuid().ToString("N"));
            NewProcess();
            Launcher.Start(new[] { "--game", "valheim", "--dir", Dir }.Concat(options).ToArray());
            // Bookmarks too (their file's path is taken once, when the first host has set the folders).
            typeof(Bookmarks).GetField("all", Statics).SetValue(null, null);
        }

        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// The panel's session state as a new process has it (its static constructor's values).
        private static readonly Dictionary<FieldInfo, object> Fresh = FreshPanel();

        private static Dictionary<FieldInfo, object> FreshPanel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(Panel).TypeHandle);
            return typeof(Panel).GetFields(Statics).Where(f => !f.IsInitOnly && !f.IsLiteral).ToDictionary(f => f, f => f.GetValue(null));
        }

        /// Each host is a new run of the game: the plug-in's static panel state (open, page, folded
        /// sections, loaded state), command log and game rules from the file start as in a new process.
        private static void NewProcess()
        {
            foreach (var field in Fresh) field.Key.SetValue(null, field.Value);
            var folded = (HashSet<string>)typeof(Panel).GetField("folded", Statics).GetValue(null);
            folded.Clear();
            folded.UnionWith((string[])typeof(Panel).GetField("DefaultFolded", Statics).GetValue(null));
            ((HashSet<string>)typeof(Panel).GetField("foldedByAll", Statics).GetValue(null)).Clear();
            Commands.Log.Clear();
            // Favourites and the places read so far are read anew from their files.
            ((List<string>)typeof(Panel).GetField("favorites", Statics).GetValue(null)).Clear();
            typeof(LocationScanner).GetField("cacheRead", Statics).SetValue(null, false);
            foreach (var name in new[] { "facts", "factsAsset", "roomHints", "roomsQueued", "Failed" })
            {
                var read = typeof(LocationScanner).GetField(name, Statics).GetValue(null);
                read.GetType().GetMethod("Clear").Invoke(read, null);
            }
            LocationFinder.Radius = 1000f;
            // Other mods' tabs and menus are looked for at the first frame, and no tab has failed;
            // the console has only the commands registered at the start.
            typeof(ModTabs).GetField("next", Statics).SetValue(null, 0f);
            typeof(WelvotraMenus).GetField("next", Statics).SetValue(null, 0f);
            ((HashSet<string>)typeof(ModTabs).GetField("broken", Statics).GetValue(null)).Clear();
            WelvotraMenus.Message = "";
            ((System.Collections.IDictionary)typeof(Terminal).GetField("commands", Statics).GetValue(null)).Clear();
            var gameRules = (Dictionary<string, string>)typeof(WorldRules).GetField("localGame", Statics).GetValue(null);
            foreach (var key in gameRules.Keys.ToList()) gameRules[key] = "";
            // The world's rules are read at the first frame, not when the last host's clock says.
            typeof(WorldRules).GetField("nextRead", Statics).SetValue(null, 0f);
        }

        public string Run(params string[] commands) => string.Join("\n", commands.Select(Host.Run));

        public string Screen() => Host.Screen();

        /// `#N` of the first control on screen whose line holds `what`, at or after the line holding `after`.
        public string At(string after, string what)
        {
            var lines = Screen().Split('\n');
            int from = Array.FindIndex(lines, l => l.Contains(after));
            return "#" + Enumerable.Range(from, lines.Length - from).First(i => lines[i].Contains(what));
        }

        /// Types TEXT into the first field at or after the line holding `after`.
        public string Type(string after, string text) => Run($"type {At(after, "] field").Substring(1)} {text}");

        /// Moves the first slider at or after the line holding `after` to VALUE.
        public string Slide(string after, float value) => Run(FormattableString.Invariant($"slide {At(after, "] slider").Substring(1)} {value}"));

        /// Opens the panel with its hotkey, turns cheats on and confirms them.
        public ValheimHost WithCheats()
        {
            Run("key F2", "click Cheat mode", "click Confirm cheats");
            return this;
        }
    }
}
