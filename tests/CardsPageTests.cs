using System.Linq;
using BepInEx;
using DiskCardGame;
using UnityEngine;
using Xunit;

namespace KCMDeckBuilder.Tests
{
    // A mod that adds one card, loaded beside the plug-in as the loader loads any mod.
    [BepInPlugin("test.pack", "Test Pack", "1.0.0")]
    public class TestPack : BaseUnityPlugin
    {
        private void Awake()
        {
            ScriptableObjectLoader<CardInfo>.AllData.Add(new CardInfo
            {
                name = "test.pack_Ghost", displayedName = "Ghost", cost = 1, baseHealth = 1,
                metaCategories = { CardMetaCategory.ChoiceNode },
                portraitTex = Sprite.Create(new Texture2D(114, 94), new Rect(0f, 0f, 114f, 94f), Vector2.zero),
            });
        }
    }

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
            Assert.True(s.Shows("5/5"));
            s.Click("ADDER");
            Assert.True(s.Shows("THE DECK IS FULL (5 CARDS)."));
            Assert.True(s.Shows("5/5"));
            s.Click("ELK", command: "rclick");
            Assert.True(s.Shows("4/5"));
            s.Click("X", 1); // the first row of the deck: Stoat
            Assert.True(s.Shows("3/5"));
            Assert.False(s.Shows("STOAT"));
            Assert.True(s.Shows("ATK 5  HP 5  BLOOD 4  BONES 0"));
        }

        [Fact]
        public void TabsSearchAndSortChooseTheShownCards()
        {
            using var s = new Session();
            s.Run("build");
            s.Click("RARE");
            Assert.True(s.Shows("MANTIS GOD") && s.Shows("MOOSE BUCK"));
            Assert.False(s.Shows("ADDER"));
            s.Click("ALL");
            Assert.True(s.Texts.IndexOf("ADDER") < s.Texts.IndexOf("GOLDEN PELT"));
            s.Click("SORT: NAME");
            Assert.True(s.Texts.IndexOf("GOLDEN PELT") < s.Texts.IndexOf("ADDER"));
            s.Search("AIRBORNE");
            Assert.True(s.Shows("SPARROW") && s.Shows("RAVEN"));
            Assert.False(s.Shows("ADDER"));
        }

        [Fact]
        public void PackButtonShowsOneModsCards()
        {
            using var s = new Session();
            BepInEx.Bootstrap.Chainloader.Load(typeof(TestPack).Assembly, new GameObject("Mods"));
            s.Run("build");
            Assert.True(s.Shows("MODDED"));
            s.Click("PACK: ALL");
            Assert.True(s.Shows("PACK: Test Pack"));
            Assert.Equal(new[] { "GHOST" }, s.Texts.Where(t => t == "GHOST" || t == "ADDER"));
        }

        [Fact]
        public void HoverShowsTheCardsTip()
        {
            using var s = new Session();
            s.Run("build");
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
            s.Click("RANDOM");
            Assert.True(s.Shows("5/5") && s.Shows("DECK READY."));
        }
    }
}
