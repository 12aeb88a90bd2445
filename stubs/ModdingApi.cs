// Stand-in for the game's modding API: starter decks registered with the game, values kept in
// the modded save, and the lists of base game cards, sigils, tribes and items it answers from.
using System;
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using UnityEngine;

namespace InscryptionAPI.Ascension
{
    public static class StarterDeckManager
    {
        public class FullStarterDeck
        {
            public StarterDeckInfo Info;
            public List<string> CardNames;
        }

        public static List<FullStarterDeck> AllDecks { get; } = new List<FullStarterDeck>();

        // The deck is named "<guid>_<name>" and joins the game's starter decks.
        public static FullStarterDeck New(string pluginGuid, string name, string title, Texture2D icon, string[] cardNames, int unlockLevel = 0)
        {
            var info = new StarterDeckInfo
            {
                name = pluginGuid + "_" + name,
                cards = cardNames.Select(CardLoader.GetCardByName).Where(c => c != null).ToList(),
            };
            var deck = new FullStarterDeck { Info = info, CardNames = cardNames.ToList() };
            AllDecks.Add(deck);
            ScriptableObjectLoader<StarterDeckInfo>.AllData.Add(info);
            AscensionUnlockSchedule.DeckLevels[info.name] = unlockLevel;
            return deck;
        }
    }
}

namespace InscryptionAPI.Saves
{
    public class ModdedSaveData
    {
        internal readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public string GetValue(string guid, string key) => values.TryGetValue(guid + "." + key, out string v) ? v : null;
        public void SetValue(string guid, string key, object value) => values[guid + "." + key] = Convert.ToString(value);
    }

    public static class ModdedSaveManager
    {
        // Read and written with the game's save.
        public static ModdedSaveData SaveData { get; internal set; }
    }
}

namespace InscryptionAPI.Card
{
    public static class CardManager
    {
        // The game's own cards, as they were before any mod added one.
        public static List<CardInfo> BaseGameCards { get; } = new List<CardInfo>();
    }

    public static class AbilityManager
    {
        public class FullAbility
        {
            public Ability Id;
            public string ModGUID;
            public Type AbilityBehavior;
        }

        public static List<FullAbility> AllAbilities { get; } = new List<FullAbility>();
    }

    public static class TribeManager
    {
        public class TribeInfo
        {
            public Tribe tribe;
            public string name, guid;
            public Texture2D icon;
        }

        public static List<TribeInfo> NewTribes { get; } = new List<TribeInfo>();
        public static bool IsCustomTribe(Tribe t) => NewTribes.Exists(i => i.tribe == t);
        public static TribeInfo GetCustomTribeInfo(Tribe t) => NewTribes.Find(i => i.tribe == t);
        public static Texture GetTribeIcon(Tribe t, bool useMissingIconIfMissing = true) => GetCustomTribeInfo(t)?.icon;
    }
}

namespace InscryptionAPI.Items
{
    public static class ConsumableItemManager
    {
        public static List<ConsumableItemData> NewConsumableItemDatas { get; } = new List<ConsumableItemData>();
    }
}
