/*
 * Drives the cards page of the deck builder through a Session, which opens the builder with the
 * build command, clicks labelled texts and checks which texts are shown. The session's starting
 * deck shows as 3/5: three cards against a limit of five. Each test builds its Session in a using
 * declaration, so it is disposed when the test method returns.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace KCMDeckBuilder.Tests
{
    // The cards page: adding and removing within the limits, tabs, packs, search, sort, tips.
    public class CardsPageTests
    {
        [Fact]
        public void ClickAddsWithinTheLimitsAndRightClickOrXRemoves()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("ELK");
            s.Click("MANTIS");
            // The starting deck holds three cards, so the two clicks above reach the limit: 3 + 2
            // = 5.
            Assert.True(s.Shows("5/5"));
            // A sixth card is refused with a message, and the count stays at 5/5.
            s.Click("ADDER");
            Assert.True(s.Shows("THE DECK IS FULL (5 CARDS)."));
            Assert.True(s.Shows("5/5"));
            // Right-clicking a card's label removes one copy, so 5 becomes 4.
            s.Click("ELK", command: "rclick");
            Assert.True(s.Shows("4/5"));
            s.Click("X", 1); // the first row of the deck: Stoat
            Assert.True(s.Shows("3/5"));
            // Clicking X on the deck row takes the whole Stoat entry off the page, not just the
            // count down to 3/5.
            Assert.False(s.Shows("STOAT"));
            Assert.True(s.Shows("ATK 5  HP 5  BLOOD 4  BONES 0"));
        }

        [Fact]
        public void TabsSearchAndSortChooseTheShownCards()
        {
            using var s = new Session();
            s.Run("build");
            // The RARE tab keeps the rare cards and hides the common Adder.
            s.Click("RARE");
            Assert.True(s.Shows("MANTIS GOD") && s.Shows("MOOSE BUCK"));
            Assert.False(s.Shows("ADDER"));
            s.Click("ALL");
            // Texts holds the shown labels in screen order, so comparing IndexOf positions checks
            // the list order, and the next click reverses it.
            Assert.True(s.Texts.IndexOf("BULLFROG") < s.Texts.IndexOf("GOLDEN PELT"));
            s.Click("SORT: NAME");
            Assert.True(s.Texts.IndexOf("GOLDEN PELT") < s.Texts.IndexOf("BULLFROG"));
            // AIRBORNE appears in no card name, yet Sparrow and Raven match, so the search also
            // looks beyond the names.
            s.Search("AIRBORNE");
            Assert.True(s.Shows("SPARROW") && s.Shows("RAVEN"));
            Assert.False(s.Shows("ADDER"));
        }

        [Fact]
        public void PackButtonShowsOneModsCards()
        {
            using var s = new Session();
            s.Run("build");
            Assert.True(s.Shows("MODDED"));
            // The pack button cycles from ALL to the one mod pack, and clicking it again returns
            // to all packs.
            s.Click("PACK: ALL");
            Assert.True(s.Shows("PACK: Sample Pack"));
            // Where keeps screen order, so equality with a one-item array proves that GHOST is
            // shown and ADDER is hidden.
            Assert.Equal(new[] { "GHOST" }, s.Texts.Where(t => t == "GHOST" || t == "ADDER"));
            s.Click("PACK: Sample Pack");
            Assert.Equal(new[] { "ADDER", "GHOST" }, s.Texts.Where(t => t == "GHOST" || t == "ADDER"));
        }

        [Fact]
        public void HoverShowsTheCardsTip()
        {
            using var s = new Session();
            s.Run("build");
            // Reads the on-screen rectangle of the ELK label and moves the pointer to its centre.
            // Invariant formatting keeps a decimal point in the command on any culture.
            Rect elk = UnityEngine.Engine.Texts.First(t => t.Key == "ELK").Value;
            s.Run(System.FormattableString.Invariant($"move {elk.center.x} {elk.center.y}"));
            Assert.True(s.Shows("ELK  2 BLOOD  2/4"));
            Assert.True(s.Shows("HOOVED"));
            Assert.True(s.Shows("SPRINTER: At the end of its turn, The card moves one space aside."));
        }

        [Fact]
        public void ClearAsksFirst()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("CLEAR");
            // The first CLEAR only asks for confirmation, so the deck still shows 3/5.
            Assert.True(s.Shows("SURE?") && s.Shows("3/5"));
            s.Click("SURE?");
            Assert.True(s.Shows("0/5") && s.Shows("THE DECK IS EMPTY."));
        }

        [Fact]
        public void RandomFillsTheDeck()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("CLEAR");
            s.Click("SURE?");
            // After a confirmed clear, RANDOM fills the deck to the full limit of five.
            s.Click("RANDOM");
            Assert.True(s.Shows("5/5") && s.Shows("DECK READY."));
        }
    }
}
