using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using Xunit;

namespace KCMDeckBuilder.Tests
{
    // The deck rules and the deck's text forms, as the builder and the run hooks call them.
    public class DeckRulesTests
    {
        private static List<CardInfo> Cards(List<CardInfo> pool, params string[] names) =>
            names.Select(n => pool.Find(c => c.name == n)).ToList();

        [Fact]
        public void CannotAddKeepsEachLimitAndZeroIsNone()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            CardInfo stoat = Cards(pool, "Stoat")[0], rare = Cards(pool, "MooseBuck")[0];
            Plugin.MaxCards.Value = 2;
            Assert.NotNull(DeckLogic.CannotAdd(Cards(pool, "Wolf", "Elk"), stoat));
            Plugin.MaxCards.Value = 0;
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "Wolf", "Elk"), stoat));
            Plugin.MaxCopies.Value = 1;
            Assert.NotNull(DeckLogic.CannotAdd(Cards(pool, "Stoat"), stoat));
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "Wolf"), stoat));
            Plugin.MaxRareCards.Value = 1;
            Assert.NotNull(DeckLogic.CannotAdd(Cards(pool, "MantisGod"), rare));
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "MantisGod"), stoat));
            Plugin.MaxRareCards.Value = 0;
            Assert.Null(DeckLogic.CannotAdd(Cards(pool, "MantisGod"), rare));
        }

        [Fact]
        public void ValidateRefusesAnEmptyDeckAndOneOverALimit()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            Assert.Equal("The deck is empty.", DeckLogic.Validate(new List<CardInfo>()));
            Assert.Null(DeckLogic.Validate(Cards(pool, "Stoat", "Stoat", "MantisGod", "MooseBuck")));
            Plugin.MaxCards.Value = 3;
            Assert.NotNull(DeckLogic.Validate(Cards(pool, "Stoat", "Wolf", "Elk", "Adder")));
            Plugin.MaxCopies.Value = 1;
            Assert.Equal("Too many copies of Stoat.", DeckLogic.Validate(Cards(pool, "Stoat", "Stoat")));
            Plugin.MaxRareCards.Value = 1;
            Assert.NotNull(DeckLogic.Validate(Cards(pool, "MantisGod", "MooseBuck")));
        }

        [Fact]
        public void SavedDeckLinesRoundTripAndOldLinesStillParse()
        {
            var spec = new DeckSpec { Cards = { "Stoat", "Wolf" }, Items = { "Pliers", "Scissors" }, Totem = "Bird:Flying" };
            DeckSpec back = DeckCode.Parse(DeckCode.ToText(spec, ", "));
            Assert.Equal(spec.Cards, back.Cards);
            Assert.Equal(spec.Items, back.Items);
            Assert.Equal("Bird:Flying", back.Totem);
            DeckSpec old = DeckCode.Parse("Stoat, Wolf");
            Assert.Equal(new[] { "Stoat", "Wolf" }, old.Cards);
            Assert.Empty(old.Items);
            Assert.Null(old.Totem);
        }

        [Fact]
        public void ShareCodesRoundTripAndOtherTextGivesNull()
        {
            var spec = new DeckSpec { Cards = { "Stoat", "Stoat" }, Items = { "Pliers" }, Totem = "Canine:Strafe" };
            DeckSpec back = DeckCode.DecodeSpec(DeckCode.Encode(spec));
            Assert.Equal(spec.Cards, back.Cards);
            Assert.Equal(spec.Items, back.Items);
            Assert.Equal(spec.Totem, back.Totem);
            foreach (string other in new[] { null, "", "Stoat, Wolf", "KCMDECK:not base64!" })
                Assert.Null(DeckCode.DecodeSpec(other));
        }

        [Fact]
        public void ResolveKeepsANullForANameNotInThePool()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            List<CardInfo> cards = DeckLogic.Resolve(new List<string> { "Stoat", "Cat", "Wolf" }, pool);
            Assert.Equal(new[] { "Stoat", null, "Wolf" }, cards.Select(c => c?.name));
            Assert.Same(pool.Find(c => c.name == "Stoat"), cards[0]);
        }

        [Fact]
        public void FiltersOfferOnlyTabsWithCardsAndSearchFindsSigils()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            Assert.Equal(new[] { "ALL", "COMMON", "RARE", "STARTER", "PELTS", "BOSS", "OTHER" }, DeckLogic.Filters(pool));
            Assert.DoesNotContain("RARE", DeckLogic.Filters(pool.Where(c => !CardRules.IsRare(c)).ToList()));
            HashSet<string> starter = CardRules.StarterCardNames();
            var cache = new Dictionary<CardInfo, string>();
            Assert.Equal(new[] { "Raven", "Sparrow" }, pool.Where(c => DeckLogic.Matches(c, "ALL", "airBORNE", starter, cache)).Select(c => c.name).OrderBy(n => n));
            Assert.Equal(new[] { "Adder", "Bullfrog", "RiverOtter", "Stoat", "Wolf" }, pool.Where(c => DeckLogic.Matches(c, "STARTER", "", starter, cache)).Select(c => c.name).OrderBy(n => n));
        }

        [Fact]
        public void CardsWithoutArtOnlyWhenAsked()
        {
            using var s = new Session();
            Assert.DoesNotContain(CardRules.CardPool(), c => c.name == "Porcupine");
            Plugin.ShowCardsWithoutArt.Value = true;
            Assert.Contains(CardRules.CardPool(), c => c.name == "Porcupine");
        }

        [Fact]
        public void RandomDeckKeepsItsSizeTheLimitsAndTheRabbitPelts()
        {
            using var s = new Session();
            List<CardInfo> pool = CardRules.CardPool();
            var rng = new System.Random(1);
            Plugin.MaxCards.Value = 0;
            Plugin.RandomDeckSize.Value = 8;
            Assert.Equal(8, DeckLogic.RandomDeck(pool, rng).Count);
            Plugin.MaxCards.Value = 4;
            Plugin.RandomRabbitPelts.Value = true;
            List<CardInfo> deck = DeckLogic.RandomDeck(pool, rng);
            Assert.Equal(4, deck.Count);
            Assert.True(deck.Count(c => c.name == "PeltHare") >= 2);
            Plugin.MaxCards.Value = 0;
            Plugin.MaxCopies.Value = 1;
            Plugin.RandomDeckSize.Value = pool.Count + 1;
            Assert.Null(DeckLogic.RandomDeck(pool, rng));
        }

        [Fact]
        public void DeckFromConfigGivesTheConfiguredCardsOrNull()
        {
            using var s = new Session();
            Plugin.Deck.Value = "Elk, Elk, MantisGod";
            Assert.Equal(new[] { "Elk", "Elk", "MantisGod" }, DeckLogic.DeckFromConfig().Select(c => c.name));
            Plugin.MaxCopies.Value = 1;
            Assert.Null(DeckLogic.DeckFromConfig());
            Plugin.MaxCopies.Value = 0;
            Plugin.Deck.Value = "Elk, Skeleton";
            Assert.Null(DeckLogic.DeckFromConfig());
        }
    }
}
