using System;
using System.IO;
using System.Linq;
using Example;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// Starts the example host on the cart game, as `dotnet run --project example -- --game cart` does.
    internal sealed class CartHost
    {
        public readonly string Dir;

        public CartHost(string dir = null, params string[] options)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "adminmenu-tests", Guid.NewGuid().ToString("N"));
            Launcher.Start(new[] { "--game", "cart", "--dir", Dir }.Concat(options).ToArray());
        }

        public string Run(params string[] commands) => string.Join("\n", commands.Select(Host.Run));

        public string Screen() => Host.Screen();

        /// The menu's status line: the last label on screen.
        public string Status() => Screen().Split('\n').Last(l => l.Contains("] label ")).Split(new[] { "label " }, 2, StringSplitOptions.None)[1].Trim('"');
    }
}
