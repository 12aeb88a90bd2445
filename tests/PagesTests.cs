/*
 * Drives the builder's other pages through a Session: items, totem, saved decks and share codes,
 * settings, and the ways the builder closes. Each test opens the builder with the build command
 * and clicks labels. Many then read the stored value with Config(key) or the game's starter-deck
 * data, so one test checks both the screen and what was written. Counts such as 3/5 come from the
 * starting deck of three cards and a card limit of five.
 */
using System.Linq;
using DiskCardGame;
using UnityEngine;
using Xunit;

namespace KCMDeckBuilder.Tests
{
    // The items, totem, decks and settings pages, and how the builder closes.
    public class PagesTests
    {
        [Fact]
        public void ItemsUpToThreeRemoveRandomAndUsual()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("ITEMS");
            // Three clicks on PLIERS reach the item limit, shown as 3 ITEMS and a x3 count on the
            // row.
            for (int i = 0; i < 3; i++) s.Click("PLIERS");
            Assert.True(s.Shows("3 ITEMS") && s.Shows("x3"));
            // A fourth item, even of another kind, is refused.
            s.Click("SCISSORS");
            Assert.True(s.Shows("AT MOST 3 ITEMS."));
            s.Click("PLIERS", command: "rclick");
            Assert.True(s.Shows("2 ITEMS"));
            // USUAL ITEMS replaces the chosen list, so the 2 ITEMS count is no longer shown.
            s.Click("USUAL ITEMS");
            Assert.False(s.Shows("2 ITEMS"));
            // RANDOM fills the item list back up to three.
            s.Click("RANDOM");
            Assert.True(s.Shows("3 ITEMS"));
        }

        [Fact]
        public void TotemTribeSigilSearchRandomAndNone()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("TOTEM");
            // The tribe is picked first, and the page then asks for the base.
            s.Click("BIRD");
            Assert.True(s.Shows("NOW PICK ITS BASE BELOW."));
            s.Click("SEARCH");
            // Typing "sprint" into the search filters the sigil list, which hides AIRBORNE.
            s.Run("type sprint");
            Assert.False(s.Shows("AIRBORNE"));
            s.Click("SPRINTER");
            Assert.True(s.Shows("BIRD + SPRINTER. EVERY BIRD CARD GETS THE SIGIL.") && s.Shows("TOTEM: BIRD + SPRINTER"));
            s.Click("NO TOTEM");
            Assert.True(s.Shows("NONE. PICK A HEAD AND A BASE."));
            s.Click("RANDOM");
            Assert.Contains(s.Texts, t => t.StartsWith("TOTEM: "));
        }

        [Fact]
        public void DecksSaveUpdateLoadAndDelete()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("DECKS");
            // Saving is refused until a name is typed.
            s.Click("SAVE CURRENT DECK");
            Assert.True(s.Shows("TYPE A NAME FIRST."));
            // dx moves the click 150 to the right of the NAME label, onto the input beside it,
            // before the name is typed.
            s.Click("NAME", dx: 150f);
            s.Run("type Mine");
            s.Click("SAVE CURRENT DECK");
            Assert.True(s.Shows("SAVED 'MINE'.") && s.Shows("MINE"));
            s.Click("CLEAR");
            s.Click("SURE?");
            // An empty deck cannot be saved, even under an existing name.
            s.Click("SAVE CURRENT DECK");
            Assert.True(s.Shows("DECK IS EMPTY."));
            // LOAD brings back the three saved cards after the clear.
            s.Click("LOAD");
            Assert.True(s.Shows("LOADED 'MINE'.") && s.Shows("3/5"));
            s.Click("DECKS");
            // Saving again under a name that is already stored updates that entry instead of
            // adding a second one.
            s.Click("SAVE CURRENT DECK");
            Assert.True(s.Shows("UPDATED 'MINE'."));
            // X on the first saved row only asks DELETE?, and the entry stays listed until that is
            // clicked.
            s.Click("X", 1);
            Assert.True(s.Shows("DELETE?") && s.Shows("MINE"));
            s.Click("DELETE?");
            Assert.True(s.Shows("DELETED 'MINE'.") && s.Shows("NO SAVED DECKS YET."));
        }

        [Fact]
        public void CopyAndPasteCodeCarryTheDeckAndRefuseOtherText()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("ITEMS");
            s.Click("PLIERS");
            s.Click("DECKS");
            // The copied code carries both the cards and the one item, and pasting after a clear
            // restores 3/5 and 1 ITEM.
            s.Click("COPY CODE");
            s.Click("CLEAR");
            s.Click("SURE?");
            s.Click("PASTE CODE");
            Assert.True(s.Shows("DECK LOADED FROM THE CODE.") && s.Shows("3/5") && s.Shows("1 ITEM"));
            // The clipboard gets a plain card list, which DeckCode.Parse reads as a saved line,
            // yet paste refuses it and leaves the deck at 3/5.
            s.Run("clip Stoat, Wolf");
            s.Click("DECKS");
            s.Click("PASTE CODE");
            Assert.True(s.Shows("NO DECK CODE IN THE CLIPBOARD.") && s.Shows("3/5"));
        }

        [Fact]
        public void SettingsAreSavedAtOnceAndTrimTheDeck()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("GRIZZLY");
            s.Click("SETTINGS");
            // The + button raises MaxCards from 5 to 6, and Config already reads 6, so settings
            // are written without pressing SAVE.
            s.Click("+");
            Assert.Equal("6", s.Config("MaxCards"));
            // Grizzly made the deck 4 cards. Turning boss and special cards off removes it,
            // leaving 3/6.
            s.Click("[X] ON", 1); // boss and special cards
            Assert.Equal("false", s.Config("AllowBossAndSpecialCards"));
            Assert.True(s.Shows("REMOVED 1 CARD(S) THAT ARE NO LONGER ALLOWED.") && s.Shows("3/6"));
            s.Click("RANDOM");
            s.Click("[ ] OFF"); // rabbit pelts
            Assert.Equal("true", s.Config("RandomRabbitPelts"));
        }

        [Fact]
        public void DefaultsAsksFirstAndResetsOnlyTheSettings()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("ELK");
            // SAVE stores Elk in the Cards setting before the builder is reopened.
            s.Click("SAVE");
            s.Run("build");
            s.Click("SETTINGS");
            s.Click("+");
            s.Click("DEFAULTS");
            // DEFAULTS only asks at first, so MaxCards is still 6 until RESET ALL? is clicked.
            Assert.Equal("6", s.Config("MaxCards"));
            s.Click("RESET ALL?");
            Assert.Equal("5", s.Config("MaxCards"));
            // The reset returns MaxCards to 5 but keeps the saved four-card deck.
            Assert.Equal("Stoat, Bullfrog, Wolf, Elk", s.Config("Cards"));
            Assert.True(s.Shows("SETTINGS RESET TO DEFAULTS."));
        }

        [Fact]
        public void ReopensOnTheLastViewUnlessTurnedOff()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("TOTEM");
            s.Click("CANCEL");
            s.Run("build");
            // Cancelling on the totem page and reopening shows the totem page again.
            Assert.True(s.Shows("1. HEAD: THE TRIBE"));
            s.Click("SETTINGS");
            s.Click("DISPLAY");
            // With the option off, the next opening starts on the cards page, where SORT: NAME is
            // shown.
            s.Click("[X] ON"); // remember last view
            s.Click("CANCEL");
            s.Run("build");
            Assert.True(s.Shows("SORT: NAME"));
        }

        [Fact]
        public void SaveWritesDeckItemsTotemAndTheDeckScreen()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("ELK");
            s.Click("ITEMS");
            s.Click("SCISSORS");
            s.Click("TOTEM");
            s.Click("BIRD");
            s.Click("AIRBORNE");
            s.Click("SAVE");
            // SAVE closes the builder.
            Assert.False(s.Shows("BUILD YOUR DECK"));
            Assert.Equal("Stoat, Bullfrog, Wolf, Elk", s.Config("Cards"));
            Assert.Equal("Scissors", s.Config("Items"));
            // The totem is stored as tribe:sigil with the sigil's internal name, so BIRD +
            // AIRBORNE becomes Bird:Flying.
            Assert.Equal("Bird:Flying", s.Config("Totem"));
            // Saving also rewrites the game's starter-deck entry for the custom id.
            Assert.Equal(new[] { "Stoat", "Bullfrog", "Wolf", "Elk" },
                StarterDecksUtil.GetInfo(Plugin.CustomDeckId).cards.Select(c => c.name));
        }

        [Fact]
        public void CancelEscapeAndBackDiscard()
        {
            using var s = new Session();
            // Each pass opens the builder, adds Elk, then closes it in one way: a button, the
            // Escape key or the X label.
            foreach (string close in new[] { "CANCEL", "key Escape", "X" })
            {
                s.Run("build");
                s.Click("ELK");
                if (close.StartsWith("key")) s.Run(close); else s.Click(close);
                Assert.False(s.Shows("BUILD YOUR DECK"));
            }
            // All three closings dropped the Elk, so the stored deck keeps its three cards.
            Assert.Equal("Stoat, Bullfrog, Wolf", s.Config("Cards"));
            s.Run("build");
            Assert.True(s.Shows("3/5"));
        }

        [Fact]
        public void StartRefusesAnInvalidDeckElseStartsARun()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("CLEAR");
            s.Click("SURE?");
            // Starting is refused with the reason shown while the deck is empty.
            s.Click("START WITH THIS DECK");
            Assert.True(s.Shows("INVALID DECK: THE DECK IS EMPTY."));
            s.Click("ELK");
            s.Click("START WITH THIS DECK");
            // A deck of one Elk starts a run: the screen report shows the menu left and the run
            // deck, and the save data selects the custom deck id.
            Assert.StartsWith("menu left for the game, run deck: Elk\n", s.Run("screen"));
            Assert.Equal(Plugin.CustomDeckId, AscensionSaveData.Data.currentStarterDeck);
        }
    }
}
