// Stand-in for the game's data files: a small set of cards, sigils, items and starter decks, the
// unlocks of a fresh save, and the game's registries filled from them; and a mod that adds a card.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using InscryptionAPI.Card;
using UnityEngine;
using Appearance = DiskCardGame.CardAppearanceBehaviour.Appearance;

namespace DiskCardGame
{
    public static class GameData
    {
        public static void Load()
        {
            // Only these few cards exist here, while the game defines many more, so a lookup by
            // any other card name finds nothing.
            var cards = new List<CardInfo>
            {
                Card("Squirrel", "Squirrel", 0, 0, 0, 1, null, Tribe.Squirrel),
                Card("Stoat", "Stoat", 1, 0, 1, 3, CardMetaCategory.ChoiceNode),
                Card("Bullfrog", "Bullfrog", 1, 0, 1, 2, CardMetaCategory.ChoiceNode, Tribe.Reptile, Ability.MightyLeap),
                Card("Wolf", "Wolf", 2, 0, 3, 2, CardMetaCategory.ChoiceNode, Tribe.Canine),
                Card("Sparrow", "Sparrow", 1, 0, 1, 2, CardMetaCategory.ChoiceNode, Tribe.Bird, Ability.Flying),
                Card("Raven", "Raven", 2, 0, 2, 3, CardMetaCategory.ChoiceNode, Tribe.Bird, Ability.Flying),
                Card("Mantis", "Mantis", 1, 0, 1, 1, CardMetaCategory.ChoiceNode, Tribe.Insect, Ability.SplitStrike),
                Card("Adder", "Adder", 2, 0, 1, 1, CardMetaCategory.ChoiceNode, Tribe.Reptile, Ability.Deathtouch),
                Card("Opossum", "Opossum", 0, 2, 1, 1, CardMetaCategory.ChoiceNode, Tribe.Canine),
                Card("Elk", "Elk", 2, 0, 2, 4, CardMetaCategory.ChoiceNode, Tribe.Hooved, Ability.Strafe),
                Card("RiverOtter", "River Otter", 1, 0, 1, 1, CardMetaCategory.ChoiceNode, Tribe.None, Ability.Submerge),
                Card("MantisGod", "Mantis God", 1, 0, 1, 1, CardMetaCategory.Rare, Tribe.Insect, Ability.TriStrike),
                Card("MooseBuck", "Moose Buck", 3, 0, 3, 7, CardMetaCategory.Rare, Tribe.Hooved, Ability.Strafe),
                Card("PeltHare", "Rabbit Pelt", 0, 0, 0, 1, null),
                Card("PeltWolf", "Wolf Pelt", 0, 0, 0, 2, null),
                Card("PeltGolden", "Golden Pelt", 0, 0, 0, 3, null),
                Card("Grizzly", "Grizzly", 3, 0, 4, 6, null, Tribe.Canine),
                Card("Warren", "Warren", 0, 0, 0, 2, null),
                // No portrait, locked, and of another temple.
                Card("Porcupine", "Porcupine", 1, 0, 1, 2, CardMetaCategory.ChoiceNode, Tribe.None, Ability.Sharp),
                Card("Cat", "Cat", 1, 0, 0, 1, CardMetaCategory.ChoiceNode),
                Card("Skeleton", "Skeleton", 0, 1, 1, 1, CardMetaCategory.ChoiceNode),
            };
            cards.Find(c => c.name == "Porcupine").portraitTex = null;
            cards.Find(c => c.name == "Skeleton").temple = CardTemple.Undead;
            cards.Find(c => c.name == "MantisGod").appearanceBehaviour.Add(Appearance.RareCardBackground);
            cards.Find(c => c.name == "PeltGolden").appearanceBehaviour.Add(Appearance.GoldPelt);
            Fill(ScriptableObjectLoader<CardInfo>.AllData, cards);
            Fill(CardManager.BaseGameCards, cards);

            var sigils = new List<AbilityInfo>
            {
                Sigil(Ability.Flying, "Airborne", "[creature] strikes the opponent directly, over any card in the way.", true),
                Sigil(Ability.MightyLeap, "Mighty Leap", "[creature] blocks cards with Airborne.", true),
                Sigil(Ability.SplitStrike, "Bifurcated Strike", "[creature] strikes both spaces beside the one in front.", true),
                Sigil(Ability.Deathtouch, "Touch of Death", "[creature] kills any card it damages.", true),
                Sigil(Ability.Strafe, "Sprinter", "At the end of its turn, [creature] moves one space aside.", true),
                Sigil(Ability.Submerge, "Waterborne", "[creature] hides under water on the opponent's turn.", true),
                Sigil(Ability.TriStrike, "Trifurcated Strike", "[creature] strikes the space in front and both beside it.", false),
                Sigil(Ability.Sharp, "Sharp Quills", "A card that strikes [creature] takes 1 damage.", true),
            };
            Fill(ScriptableObjectLoader<AbilityInfo>.AllData, sigils);
            Fill(AbilityManager.AllAbilities, sigils.Select(s => new AbilityManager.FullAbility { Id = s.ability }));
            Fill(ProgressionData.Learned, new[] { Ability.Flying, Ability.MightyLeap, Ability.Strafe, Ability.Submerge });

            foreach (var item in new[] { Item("SquirrelBottle", "Squirrel Bottle", 1), Item("Pliers", "Pliers", 2),
                         Item("Scissors", "Scissors", 3), Item("Hourglass", "Hourglass", 3), Item("SpecialDagger", "Special Dagger", 4) })
                Resources.Add("Data/Consumables/" + item.name, item);
            Fill(ConceptProgressionTree.Locked, new[] { "Cat", "Hourglass" });

            Fill(ScriptableObjectLoader<StarterDeckInfo>.AllData, new[]
            {
                Deck("Vanilla", "Stoat", "Bullfrog", "Wolf"),
                Deck("Burrowers", "Warren", "RiverOtter", "Adder"),
            });
            AscensionUnlockSchedule.DeckLevels.Clear();
            AscensionUnlockSchedule.DeckLevels["Burrowers"] = 3;
            InscryptionAPI.Ascension.StarterDeckManager.AllDecks.Clear();
            TribeManager.NewTribes.Clear();
            InscryptionAPI.Items.ConsumableItemManager.NewConsumableItemDatas.Clear();
        }

        private static void Fill<T>(ICollection<T> target, IEnumerable<T> values)
        {
            target.Clear();
            foreach (T v in values) target.Add(v);
        }

        internal static CardInfo Card(string name, string displayed, int blood, int bones, int attack, int health,
                                     CardMetaCategory? category, Tribe tribe = Tribe.None, Ability sigil = Ability.None)
        {
            // Every card gets a blank texture as its portrait, where the game's cards carry drawn
            // art; no art is loaded.
            var c = new CardInfo
            {
                name = name, displayedName = displayed, cost = blood, bonesCost = bones, baseAttack = attack, baseHealth = health,
                portraitTex = Sprite.Create(new Texture2D(114, 94), new Rect(0f, 0f, 114f, 94f), Vector2.zero),
            };
            if (category.HasValue) c.metaCategories.Add(category.Value);
            if (tribe != Tribe.None) c.tribes.Add(tribe);
            if (sigil != Ability.None) c.abilities.Add(sigil);
            return c;
        }

        private static AbilityInfo Sigil(Ability a, string name, string text, bool totem)
        {
            var s = new AbilityInfo { name = a.ToString(), ability = a, rulebookName = name, rulebookDescription = text };
            s.metaCategories.Add(AbilityMetaCategory.Part1Rulebook);
            if (totem) s.metaCategories.Add(AbilityMetaCategory.Part1Modular);
            return s;
        }

        private static ConsumableItemData Item(string name, string shown, int power) => new ConsumableItemData
            { name = name, rulebookName = shown, rulebookDescription = shown + ", an item to use in battle.", powerLevel = power };

        private static StarterDeckInfo Deck(string name, params string[] cards) => new StarterDeckInfo
            { name = name, cards = cards.Select(CardLoader.GetCardByName).ToList() };
    }

    // Another mod, loaded beside the plug-in: one card, named as the modding API names a mod's
    // cards, "<guid>_<Name>".
    [BepInPlugin("sample.pack", "Sample Pack", "1.0.0")]
    public class SamplePack : BaseUnityPlugin
    {
        private void Awake() => ScriptableObjectLoader<CardInfo>.AllData.Add(
            GameData.Card("sample.pack_Ghost", "Ghost", 1, 0, 1, 1, CardMetaCategory.ChoiceNode));
    }
}
