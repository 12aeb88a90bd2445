/*
 * Checks the plugin as it loads and runs: default settings, the custom starter-deck entry, the
 * Harmony patches it owns, the builder instance, how the builder opens and closes with the game's
 * menu screens, and the two text files it writes to the config folder.
 */
using System.IO;
using System.Linq;
using DiskCardGame;
using HarmonyLib;
using Xunit;

namespace KCMDeckBuilder.Tests
{
    // Loading, opening and closing the builder, and the files it writes.
    public class PluginTests
    {
        [Fact]
        public void LoadsWithSettingsDeckHooksAndBuilder()
        {
            using var s = new Session();
            Assert.Equal("5", s.Config("MaxCards"));
            Assert.Equal("0", s.Config("MaxRareCards"));
            Assert.Equal(new[] { "Stoat", "Bullfrog", "Wolf" }, StarterDecksUtil.GetInfo(Plugin.CustomDeckId).cards.Select(c => c.name));
            // Only patches owned by the plugin's Guid are listed, and the names are sorted so the
            // comparison does not depend on patch order.
            var hooked = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[] { "AscensionChooseStarterDeckScreen.Start", "AscensionMenuScreens.Start", "AscensionSaveData.EndRun",
                "AscensionSaveData.NewRun", "MapGenerator.ForceFirstNodeTraderForAscension", "SaveManager.LoadFromFile",
                "SaveManager.SaveToFile", "TextDisplayer.PlayDialogueEvent" }, hooked);
            Assert.NotNull(DeckBuilderUI.Instance);
        }

        [Fact]
        public void BuildButtonOpensTheBuilder()
        {
            using var s = new Session();
            Assert.Contains("button - BUILD CUSTOM DECK -", s.Run("screen"));
            Assert.DoesNotContain("BUILD YOUR DECK", s.Texts);
            s.Run("build");
            Assert.Contains("BUILD YOUR DECK", s.Texts);
        }

        [Fact]
        public void FallbackButtonOpensTheBuilderWhenTheCloneFails()
        {
            // Added is a static member, so it is cleared before the Session is built; the session
            // then starts without a summary button, leaving the fallback button.
            OpenButtonPatch.Added = false;
            using var s = new Session(summaryButton: false);
            // The build command finds no cloned button and reports it; clicking the fallback label
            // opens the builder instead.
            Assert.Equal("no BUILD CUSTOM DECK button", s.Run("build"));
            s.Click("BUILD CUSTOM DECK");
            Assert.Contains("BUILD YOUR DECK", s.Texts);
        }

        [Fact]
        public void LeavingTheDeckScreensClosesTheBuilder()
        {
            using var s = new Session();
            s.Run("build");
            // Moving to the challenges menu keeps the builder open; going back through Start to
            // StarterDeckSelect closes it.
            s.Run("menu SelectChallenges");
            Assert.Contains("BUILD YOUR DECK", s.Texts);
            s.Run("menu Start");
            s.Run("menu StarterDeckSelect");
            Assert.DoesNotContain("BUILD YOUR DECK", s.Texts);
        }

        [Fact]
        public void WritesTheCardListAndTheSavedDecks()
        {
            using var s = new Session();
            s.Run("build");
            string cards = File.ReadAllText(Path.Combine(s.ConfigDir, "KCMDeckBuilder_cards.txt"));
            // Each line of the card list has the form internal name | shown name with a RARE tag |
            // blood and bone costs | sigils. Cat is not listed.
            Assert.Contains("MantisGod | Mantis God [RARE] | 1blood/0bones | TriStrike", cards);
            Assert.DoesNotContain("Cat |", cards);
            s.Click("DECKS");
            s.Click("NAME", dx: 150f);
            s.Run("type Birds");
            s.Click("SAVE CURRENT DECK");
            // The saved-deck file holds one name|cards line for each deck.
            Assert.Contains("Birds|Stoat, Bullfrog, Wolf", File.ReadAllLines(Path.Combine(s.ConfigDir, "KCMDeckBuilder_decks.txt")));
        }
    }
}
