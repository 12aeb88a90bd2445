/*
 * Drives the plug-in from text commands inside imitations of the game and its loader, and advances
 * Engine one frame after every command. The constructor's order matters: paths are set before any
 * plug-in is built, the game-data assembly's plug-ins start before the plug-in's own, and the menu
 * is created only once the save exists. Run splits a line into a command word and its arguments,
 * then acts through Engine, the menu or the ascension save data. After that it always frames and
 * returns a report, which is empty for most input commands. Dispose removes the patches made under
 * the plug-in's Harmony id and clears Engine again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;

namespace KCMDeckBuilder.Example
{
    /// <summary>
    /// The host's part: the game and BepInEx around the plug-in, driven one command at a time,
    /// each followed by a frame.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public AscensionMenuScreens Menu { get; }

        /// <summary>summaryButton false leaves out the menu button the plug-in's own button is cloned from.</summary>
        public Host(string gameFolder, bool summaryButton = true)
        {
            Engine.Clear();
            // This must be set before Chainloader.Load, because each plug-in's constructor builds
            // its .cfg path from this folder and the plug-in's GUID.
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            GameData.Load();
            // SavePath and the modded save path are built from this folder, so it has to be set
            // before LoadFromFile.
            SaveManager.SaveFolder = gameFolder;
            SaveFile.IsAscension = true;
            // The loader starts plug-ins, the game data's mod too, before the game reads its save
            // and shows the menu.
            var manager = new GameObject("BepInEx_Manager");
            Chainloader.Load(typeof(GameData).Assembly, manager);
            Chainloader.Load(typeof(Plugin).Assembly, manager);
            // This creates the save object; until this call AscensionSaveData.Data is null.
            SaveManager.LoadFromFile();
            // TextDisplayer.Instance finds its object by type, so the dialogue command depends on
            // this object existing.
            new GameObject("TextDisplayer").AddComponent<TextDisplayer>();
            Menu = AscensionMenuScreens.Create(summaryButton);
            Engine.Frame();
        }

        /// <summary>
        /// Read anew on every use, because LoadFromFile replaces the save object and a stored
        /// reference would go stale after the load command.
        /// </summary>
        private static AscensionSaveData Data => AscensionSaveData.Data;

        public string Run(string line)
        {
            // Splits at the first space only: "click 10 20" gives the word "click" and rest "10
            // 20", whose args are "10" and "20"; type and dialogue keep the rest whole, spaces
            // included.
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : "";
            string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string output = "";
            switch (words[0])
            {
                case "screen": output = Screen(); break;
                // Missing or unparsable coordinates throw out of Run before the frame; the last
                // argument picks the mouse button, 0 here and 1 for rclick.
                case "click": Engine.Click(Number(args[0]), Number(args[1]), 0); break;
                case "rclick": Engine.Click(Number(args[0]), Number(args[1]), 1); break;
                case "move": Engine.MoveMouse(Number(args[0]), Number(args[1])); break;
                case "scroll": Engine.Scroll(Number(args[0]), Number(args[1]), Number(args[2])); break;
                // The key name is matched case-insensitively, so "key return" gives
                // KeyCode.Return, sent with no character.
                case "key": Engine.Key((KeyCode)Enum.Parse(typeof(KeyCode), rest, true), '\0'); break;
                case "type": foreach (char c in rest) Engine.Key(KeyCode.None, c); break;
                case "wait": Engine.Wait(Number(rest)); break;
                case "clip":
                    // With no text the clipboard is only reported, not cleared.
                    if (rest.Length > 0) GUIUtility.systemCopyBuffer = rest;
                    output = "clipboard: " + GUIUtility.systemCopyBuffer;
                    break;
                case "build":
                    AscensionMenuInteractable button = BuildButton();
                    // When the button is found, its CursorSelectStarted delegate is invoked
                    // directly with the button itself; this throws if no handler has been
                    // assigned.
                    if (button == null) output = "no BUILD CUSTOM DECK button";
                    else button.CursorSelectStarted(button);
                    break;
                case "menu": Menu.SwitchToScreen((AscensionMenuScreens.Screen)Enum.Parse(typeof(AscensionMenuScreens.Screen), rest, true)); break;
                // The id is stored without a check, so an id with no StarterDeckInfo makes the
                // next newrun throw.
                case "deck": Data.currentStarterDeck = rest; break;
                case "newrun":
                    Data.NewRun(StarterDecksUtil.GetInfo(Data.currentStarterDeck).cards);
                    output = RunText();
                    break;
                case "endrun":
                    Data.EndRun();
                    output = "run ended, run counter: " + Data.numRunsSinceReachedFirstBoss;
                    break;
                case "save": SaveManager.SaveToFile(); output = Ids(); break;
                case "load": SaveManager.LoadFromFile(); output = Ids(); break;
                case "trader": output = "first-row trader: " + (MapGenerator.ForceFirstNodeTraderForAscension(1) ? "yes" : "no"); break;
                case "dialogue":
                    TextDisplayer shown = TextDisplayer.Instance;
                    // Cleared first, so a LastShown left over from an earlier dialogue cannot
                    // count as played.
                    shown.LastShown = null;
                    var playing = shown.PlayDialogueEvent(rest);
                    // Runs the enumerator to its end at once rather than over frames; LastShown
                    // equals the id only if the dialogue's own code actually ran.
                    while (playing.MoveNext()) { }
                    output = "dialogue " + rest + ": " + (shown.LastShown == rest ? "played" : "skipped");
                    break;
                default: output = "unknown command: " + words[0]; break;
            }
            // Every command that returns, unknown ones included, is followed by one frame; a
            // command that throws skips the frame.
            Engine.Frame();
            return output;
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same under any system locale.
        /// </summary>
        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private AscensionMenuInteractable BuildButton() =>
            Menu.GetComponentsInChildren<AscensionMenuInteractable>().FirstOrDefault(b => b.name == "KCM_BuildDeckButton");

        // The menu screen and its button, then each text of the last frame at its screen rect.
        private string Screen()
        {
            // TransitionToGame deactivates the menu, so an inactive menu is reported as the run in
            // progress.
            string screen = Menu.isActiveAndEnabled ? "menu: " + Menu.CurrentScreen : "menu left for the game, " + RunText();
            GBC.PixelText label = BuildButton()?.GetComponentInChildren<GBC.PixelText>();
            if (label != null) screen += ", button " + label.Text;
            // Each text becomes x, y, width and height rounded to whole numbers in fixed columns,
            // followed by the text with its line breaks shown as " / ". For example, a rect of
            // 12.4, 30, 64, 8 holding "A\nB" prints "   12   30    64x8    A / B".
            return screen + string.Concat(Engine.Texts.Select(t => string.Format(CultureInfo.InvariantCulture,
                "\n{0,5:0} {1,4:0} {2,5:0}x{3,-4:0} {4}", t.Value.x, t.Value.y, t.Value.width, t.Value.height, t.Key.Replace("\n", " / "))));
        }

        private static string RunText()
        {
            RunState run = Data.currentRun;
            if (run == null) return "no run";
            return "run deck: " + string.Join(", ", run.playerDeck.Cards.Select(c => c.name)) +
                   "\nitems: " + string.Join(", ", run.consumables) +
                   "\ntotem: " + string.Join(", ", run.totems.Select(t => t.tribe + " + " + t.ability)) +
                   "\nrun counter: " + Data.numRunsSinceReachedFirstBoss;
        }

        private static string Ids()
        {
            // Takes the value from the file on disk, to set beside the in-memory one. With no save
            // file, or no currentStarterDeck line, this throws, so load without a save reports an
            // error.
            string file = File.ReadLines(SaveManager.SavePath).First(l => l.StartsWith("currentStarterDeck=")).Split('=')[1];
            return "starter deck in the file: " + file + ", in the game: " + Data.currentStarterDeck;
        }

        /// <summary>The game closes: its objects and the plug-ins' hooks go.</summary>
        public void Dispose()
        {
            // Removes only the patches registered under the plug-in's GUID as the Harmony owner
            // id.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Engine.Clear();
        }
    }
}
