using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KCMDeckBuilder.Example;
using UnityEngine;

// The plug-in, the game and Harmony are process-wide, so one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KCMDeckBuilder.Tests
{
    /// <summary>The example host on a fresh game folder, driven as a person drives the start.</summary>
    internal sealed class Session : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "kcm-test-" + Guid.NewGuid().ToString("N"));
        internal Host Host { get; }
        internal string ConfigDir => Path.Combine(folder, "BepInEx", "config");

        internal Session(bool summaryButton = true) { Host = new Host(folder, summaryButton); }

        internal string Run(string command) => Host.Run(command);
        internal List<string> Texts => Engine.Texts.Select(t => t.Key).ToList();
        internal bool Shows(string text) => Texts.Contains(text);

        // The index-th text drawn that reads exactly so, clicked in its middle, or dx to the right.
        internal void Click(string text, int index = 0, string command = "click", float dx = 0f)
        {
            Rect r = Engine.Texts.Where(t => t.Key == text).ElementAt(index).Value;
            Run(FormattableString.Invariant($"{command} {r.center.x + dx} {r.center.y}"));
        }

        internal void Search(string text)
        {
            Click("NAME OR SIGIL");
            Run("type " + text);
        }

        internal string Config(string key) => File.ReadLines(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"))
            .First(l => l.StartsWith(key + " = ")).Substring(key.Length + 3);

        public void Dispose()
        {
            Host.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
