/*
 * Calls the deck logic directly instead of clicking: the add and validate checks against the
 * MaxCards, MaxCopies and MaxRareCards settings, the saved-line and share-code formats, the tab
 * filters, the art option of the card pool, random decks and reading the configured deck. Tests
 * that set Plugin values or read the card pool open a Session first. The DeckCode tests need none.
 */
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using Xunit;

namespace KCMDeckBuilder.Tests
{
    // The deck rules and the deck's text forms, as the builder and the run hooks call them.
    public class DeckRulesTests
    {
        /// <summary>
        /// Looks each name up by internal card name. List.Find returns null for a name not in the
        /// pool, so the list would hold a null entry instead of throwing.
        /// </summary>
        private static List<CardInfo> Cards(List<CardInfo> pool, params string[] names) =>
            names.Select(n => pool.Find(c => c.name == n)).ToList();

        [Fact]
        public void CannotAddKeepsEachLimitAndZeroIsNone()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            CardInfo stoat = Cards(pool, "Stoat")[0], rare = Cards(pool, "MooseBuck")[0];
            // A MaxCards of zero means no size limit, so a third card is allowed.
            Plugin.MaxCards.Value = 0;
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "Wolf", "Elk"), stoat));
            Plugin.MaxCopies.Value = 1;
            // With MaxCopies at 1, a second Stoat gets a reason (non-null), while a Stoat beside a
            // Wolf gets none.
            Assert.NotNull(DeckLogic.CannotAdd(Cards(pool, "Stoat"), stoat));
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "Wolf"), stoat));
            Plugin.MaxRareCards.Value = 1;
            // With MaxRareCards at 1, Mantis God already fills the rare slot, so Moose Buck is
            // refused, but the common Stoat still fits.
            Assert.NotNull(DeckLogic.CannotAdd(Cards(pool, "MantisGod"), rare));
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "MantisGod"), stoat));
            // A MaxRareCards of zero lifts the rare limit entirely.
            Plugin.MaxRareCards.Value = 0;
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "MantisGod"), rare));
        }

        [Fact]
        public void ValidateRefusesADeckOverALimit()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            Plugin.MaxCards.Value = 3;
            // Four cards against MaxCards 3 gives a reason string; a valid deck gives null.
            Assert.NotNull(DeckLogic.Validate(Cards(pool, "Stoat", "Wolf", "Elk", "Adder")));
            Plugin.MaxCopies.Value = 1;
            // The message names the card by its internal name.
            Assert.Equal("Too many copies of Stoat.", DeckLogic.Validate(Cards(pool, "Stoat", "Stoat")));
            Plugin.MaxRareCards.Value = 1;
            Assert.NotNull(DeckLogic.Validate(Cards(pool, "MantisGod", "MooseBuck")));
        }

        [Fact]
        public void SavedDeckLinesRoundTripAndOldLinesStillParse()
        {
            var spec = new DeckSpec { Cards = { "Stoat", "Wolf" }, Items = { "Pliers", "Scissors" }, Totem = "Bird:Flying" };
            // ToText writes the spec with ", " between entries, and Parse must give back the same
            // cards, items and totem.
            DeckSpec back = DeckCode.Parse(DeckCode.ToText(spec, ", "));
            Assert.Equal(spec.Cards, back.Cards);
            Assert.Equal(spec.Items, back.Items);
            Assert.Equal("Bird:Flying", back.Totem);
            // A line with only card names still parses, with no items and a null totem.
            DeckSpec old = DeckCode.Parse("Stoat, Wolf");
            Assert.Equal(new[] { "Stoat", "Wolf" }, old.Cards);
            Assert.Empty(old.Items);
            Assert.Null(old.Totem);
        }

        [Fact]
        public void ShareCodeWithBadBase64OrNoCardGivesNull()
        {
            // Both invalid base64 after the KCMDECK: prefix and an empty body give null rather
            // than an exception.
            Assert.Null(DeckCode.DecodeSpec("KCMDECK:not base64!"));
            Assert.Null(DeckCode.DecodeSpec("KCMDECK:"));
        }

        [Fact]
        public void FiltersOfferOnlyTabsWithCardsAndStarterFindsStarterCards()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            // The tabs come back in this order. Filtering out every rare card removes the RARE
            // tab, so only tabs that would show cards are offered.
            Assert.Equal(new[] { "ALL", "COMMON", "RARE", "STARTER", "PELTS", "BOSS", "OTHER", "MODDED" }, DeckLogic.Filters(pool));
            Assert.DoesNotContain("RARE", DeckLogic.Filters(pool.Where(c => !CardRules.IsRare(c)).ToList()));
            HashSet<string> starter = CardRules.StarterCardNames();
            var cache = new Dictionary<CardInfo, string>();
            // Filters with STARTER and an empty search; the cache dictionary is passed in empty.
            // Sorting the names makes the check independent of pool order.
            Assert.Equal(new[] { "Adder", "Bullfrog", "RiverOtter", "Stoat", "Wolf" }, pool.Where(c => DeckLogic.Matches(c, "STARTER", "", starter, cache)).Select(c => c.name).OrderBy(n => n));
        }

        [Fact]
        public void CardsWithoutArtOnlyWhenAsked()
        {
            using var s = new Session();
            // Porcupine is left out of the pool by default and appears once ShowCardsWithoutArt is
            // set.
            Assert.DoesNotContain(CardRules.CardPool(), c => c.name == "Porcupine");
            Plugin.ShowCardsWithoutArt.Value = true;
            Assert.Contains(CardRules.CardPool(), c => c.name == "Porcupine");
        }

        [Fact]
        public void RandomDeckKeepsItsSizeTheLimitsAndTheRabbitPelts()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            // A fixed seed of 1 makes the random picks repeat on every run.
            var rng = new System.Random(1);
            Plugin.MaxCards.Value = 0;
            Plugin.RandomDeckSize.Value = 8;
            // With no MaxCards limit, RandomDeckSize sets the count: 8 cards.
            Assert.Equal(8, DeckLogic.RandomDeck(pool, rng).Count);
            Plugin.MaxCards.Value = 4;
            Plugin.RandomRabbitPelts.Value = true;
            // MaxCards 4 caps the size below the configured 8, and RandomRabbitPelts puts in at
            // least two PeltHare.
            List<CardInfo> deck = DeckLogic.RandomDeck(pool, rng);
            Assert.Equal(4, deck.Count);
            Assert.True(deck.Count(c => c.name == "PeltHare") >= 2);
            Plugin.MaxCards.Value = 0;
            Plugin.MaxCopies.Value = 1;
            // With one copy allowed per card, a deck of pool.Count + 1 distinct cards cannot
            // exist, so RandomDeck gives null.
            Plugin.RandomDeckSize.Value = pool.Count + 1;
            Assert.Null(DeckLogic.RandomDeck(pool, rng));
        }

        [Fact]
        public void DeckFromConfigGivesNullForADeckOverALimit()
        {
            using var s = new Session();
            // Two Elks against MaxCopies 1 breaks a limit, so the configured deck is refused as a
            // whole.
            Plugin.Deck.Value = "Elk, Elk, MantisGod";
            Plugin.MaxCopies.Value = 1;
            Assert.Null(DeckLogic.DeckFromConfig());
        }
    }
}
