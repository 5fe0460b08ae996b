using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit.Sdk;

namespace Tests
{
    /// An example host in a process of its own (`dotnet example.dll --serve/--join PORT`), driven
    /// through its standard input as a user types; what it prints is kept.
    internal sealed class Peer : IDisposable
    {
        public const string HostId = "76561190000000001", BobId = "76561190000000002", EveId = "76561190000000003";

        private readonly string name;
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        private int seen, syncs;

        /// NAME with platform id ID; FILES (path under its folder, text) are written before it starts.
        public Peer(string name, string id, string[] options, params (string Path, string Text)[] files)
        {
            this.name = name;
            string dir = Path.Combine(Path.GetTempPath(), "adminmenu-tests", Guid.NewGuid().ToString("N"));
            foreach (var (path, text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path)));
                File.WriteAllText(Path.Combine(dir, path), text);
            }
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--name", name, "--id", id, "--dir", dir }.Concat(options))
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public static Peer Server(int port, params (string, string)[] files) => new Peer("Host", HostId, new[] { "--serve", port.ToString() }, files);

        public static Peer Client(string name, string id, int port, params string[] options) =>
            new Peer(name, id, new[] { "--join", port.ToString() }.Concat(options).ToArray());

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// Runs the commands and returns what they printed (an unknown command marks the end).
        public string Do(params string[] commands)
        {
            string mark = "sync" + ++syncs;
            int from;
            lock (lines) from = lines.Count;
            foreach (string command in commands.Append(mark)) process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            int end = Find($"unknown command \"{mark}\"", from, 60);
            lock (lines) return string.Join("\n", lines.Skip(from).Take(end - from));
        }

        /// Waits for a line with TEXT printed after the last one waited for.
        public string WaitFor(string text, int seconds = 30)
        {
            int at = Find(text, seen, seconds);
            seen = at + 1;
            lock (lines) return lines[at];
        }

        /// Whether a line with TEXT has been printed so far.
        public bool Printed(string text)
        {
            lock (lines) return lines.Any(l => l.Contains(text));
        }

        /// Looks at the screen until it shows TEXT (or passes CHECK); returns that screen.
        public string Until(string text, Func<string, bool> check = null)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                string screen = Do("screen");
                if (check != null ? check(screen) : screen.Contains(text)) return screen;
                if (DateTime.UtcNow > until) throw new XunitException($"{name}'s screen never showed \"{text}\":\n{screen}");
                Thread.Sleep(50);
            }
        }

        /// Presses the panel's hotkey until the panel shows (it opens once this player may use it).
        public string OpenPanel() => Until("the panel", screen =>
        {
            if (screen.Contains("label \"Admin menu\"")) return true;
            Do("key F2");
            return false;
        });

        /// Clicks the first control on screen whose text is TEXT (after the line holding AFTER),
        /// waiting for it to show; with OFFSET the control that many places after it (a card's arrow
        /// is the one before its name).
        public string Click(string text, string after = "", int offset = 0)
        {
            string hit = null;
            Until(text, screen =>
            {
                var listed = screen.Split('\n').Where(l => l.StartsWith("[")).ToList();
                return (hit = listed.Skip(listed.FindIndex(l => l.Contains(after))).FirstOrDefault(l => l.Contains($" \"{text}\" at "))) != null;
            });
            return Do("click #" + (int.Parse(hit.Substring(1, hit.IndexOf(']') - 1)) + offset));
        }

        /// Moves the first slider whose line holds WHAT (its range: "slider 0-10") to VALUE.
        public string Slide(string what, int value)
        {
            string line = Do("screen").Split('\n').First(l => l.StartsWith("[") && l.Contains(what));
            return Do($"slide {line.Substring(1, line.IndexOf(']') - 1)} {value}");
        }

        /// Types TEXT into the field just before the button LABEL.
        public string Type(string label, string text)
        {
            string[] screen = Do("screen").Split('\n').Where(l => l.StartsWith("[")).ToArray();
            int button = Array.FindIndex(screen, l => l.Contains($" \"{label}\" at "));
            string field = screen.Take(button).Last(l => l.Contains("] field "));
            return Do($"type {field.Substring(1, field.IndexOf(']') - 1)} {text}");
        }

        private int Find(string text, int from, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                lock (lines)
                {
                    for (int i = from; i < lines.Count; i++)
                        if (lines[i].Contains(text)) return i;
                    if (DateTime.UtcNow > until || process.HasExited)
                        throw new XunitException($"{name} did not print \"{text}\"; its last lines:\n{string.Join("\n", lines.Skip(Math.Max(from, lines.Count - 40)))}");
                }
                Thread.Sleep(10);
            }
        }

        /// Stops the process where it stands (true), as a machine that hangs, or lets it go on.
        public void Pause(bool paused) => Process.Start("kill", (paused ? "-STOP " : "-CONT ") + process.Id).WaitForExit();

        public void Dispose()
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            process.WaitForExit(2000);
            process.Dispose();
        }
    }
}
