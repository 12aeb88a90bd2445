/*
 * Runs the game's own run start, save, load, run end, map and dialogue methods through Session
 * commands. Each test switches the chosen starter deck between the custom id and Vanilla and
 * compares the text each command reports.
 */
using DiskCardGame;
using Xunit;

namespace KCMDeckBuilder.Tests
{
    // The run hooks, through the game's own methods as the start calls them.
    public class RunHookTests
    {
        /// <summary>
        /// The command text selects the plugin's custom starter deck by its id.
        /// </summary>
        private const string Custom = "deck " + Plugin.CustomDeckId;

        [Fact]
        public void NewCustomRunHasTheConfiguredCardsItemsAndTotemAndKeepsTheCounter()
        {
            using var s = new Session();
            Plugin.Deck.Value = "Elk, PeltHare";
            Plugin.Items.Value = "Scissors";
            Plugin.Totem.Value = "Bird:Flying";
            // The counter starts at 3, and both runs below still report 3.
            AscensionSaveData.Data.numRunsSinceReachedFirstBoss = 3;
            s.Run(Custom);
            Assert.Equal("run deck: Elk, PeltHare\nitems: Scissors\ntotem: Bird + Flying\nrun counter: 3", s.Run("newrun"));
            s.Run("deck Vanilla");
            // The Vanilla deck gets the game's own cards and items and no totem.
            Assert.Equal("run deck: Stoat, Bullfrog, Wolf, Opossum\nitems: SquirrelBottle, Pliers\ntotem: \nrun counter: 3", s.Run("newrun"));
        }

        [Fact]
        public void InvalidCustomDeckStartsWithTheVanillaDeck()
        {
            using var s = new Session();
            // Cat is not in the written card list, so this deck fails. The run uses the vanilla
            // items instead of the configured Scissors.
            Plugin.Deck.Value = "Elk, Cat";
            Plugin.Items.Value = "Scissors";
            s.Run(Custom);
            Assert.StartsWith("run deck: Stoat, Bullfrog, Wolf\nitems: SquirrelBottle, Pliers\n", s.Run("newrun"));
        }

        [Fact]
        public void SavedAsVanillaAndRestoredOnLoad()
        {
            using var s = new Session();
            s.Run(Custom);
            // The file stores Vanilla while the game keeps the custom id, and loading restores the
            // custom id.
            Assert.Equal("starter deck in the file: Vanilla, in the game: " + Plugin.CustomDeckId, s.Run("save"));
            Assert.Equal("starter deck in the file: Vanilla, in the game: " + Plugin.CustomDeckId, s.Run("load"));
            s.Run("deck Vanilla");
            s.Run("save");
            // A Vanilla choice stays Vanilla through save and load.
            Assert.Equal("starter deck in the file: Vanilla, in the game: Vanilla", s.Run("load"));
        }

        [Fact]
        public void EndingACustomRunKeepsTheCounter()
        {
            using var s = new Session();
            s.Run(Custom);
            s.Run("newrun");
            // Ending a custom run leaves the counter at 0; a Vanilla run raises it to 1.
            Assert.Equal("run ended, run counter: 0", s.Run("endrun"));
            s.Run("deck Vanilla");
            s.Run("newrun");
            Assert.Equal("run ended, run counter: 1", s.Run("endrun"));
        }

        [Fact]
        public void FirstRowTraderOnlyWhenTheCustomDeckHoldsAPelt()
        {
            using var s = new Session();
            s.Run(Custom);
            s.Run("newrun");
            // The deck has no pelt, so there is no first-row trader; adding PeltHare turns it on.
            Assert.Equal("first-row trader: no", s.Run("trader"));
            Plugin.Deck.Value = "Elk, PeltHare";
            s.Run("newrun");
            Assert.Equal("first-row trader: yes", s.Run("trader"));
        }

        [Fact]
        public void ResetRunPunishmentIsSkippedForTheCustomDeckOnly()
        {
            using var s = new Session();
            s.Run("deck Vanilla");
            Assert.Equal("dialogue ResetRunPunishment: played", s.Run("dialogue ResetRunPunishment"));
            s.Run(Custom);
            // Only ResetRunPunishment is skipped for the custom deck; Intro still plays.
            Assert.Equal("dialogue ResetRunPunishment: skipped", s.Run("dialogue ResetRunPunishment"));
            Assert.Equal("dialogue Intro: played", s.Run("dialogue Intro"));
        }
    }
}
