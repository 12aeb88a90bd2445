using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiskCardGame;
using HarmonyLib;
using InscryptionAPI.Ascension;
using InscryptionAPI.Saves;
using UnityEngine;

namespace KCMDeckBuilder
{
    [BepInPlugin(Guid, "KCM Deck Builder", "2.2.0")]
    [BepInDependency("cyantist.inscryption.api", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "brivalix.inscryption.kcmdeckbuilder";
        public const string CustomDeckId = "brivalix.inscryption.kcmdeckbuilder_Custom";
        internal const string VanillaDeckId = "Vanilla";
        private const string SelectedKey = "CustomDeckSelected";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<string> Deck;
        internal static ConfigEntry<int> MaxCards;
        internal static ConfigEntry<int> MaxCopies;
        internal static ConfigEntry<bool> OnlyUnlocked;
        internal static ConfigEntry<bool> AllowSpecial;
        internal static ConfigEntry<string> Items;
        internal static ConfigEntry<string> Totem;
        internal static ConfigEntry<int> MaxRareCards;
        internal static ConfigEntry<bool> ShowCardsWithoutArt;
        internal static ConfigEntry<int> RandomDeckSize;
        internal static ConfigEntry<bool> RandomRabbitPelts;
        internal static ConfigEntry<bool> RememberView;
        internal static ConfigEntry<bool> HoverSound;
        internal static ConfigEntry<bool> BlinkHighlight;
        internal static ConfigEntry<string> LastView;
        // The entries the settings page shows and DEFAULTS resets; never the deck, items, totem
        // or the internal entries.
        internal static ConfigEntryBase[] Settings;
        private static ConfigEntry<bool> legacySelected;
        private static StarterDeckManager.FullStarterDeck apiDeck;

        private void Awake()
        {
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            Instance = this;
            Log = Logger;
            Deck = Config.Bind("Deck", "Cards", "Stoat, Bullfrog, Wolf",
                "Comma-separated card IDs. Usually edited from the in-game builder; see BepInEx/config/KCMDeckBuilder_cards.txt for valid IDs.");
            MaxCards = Config.Bind("Rules", "MaxCards", 5, "Maximum number of chosen cards. 0 = no limit.");
            MaxCopies = Config.Bind("Rules", "MaxCopiesPerCard", 0, "Maximum copies of the same card. 0 = no limit.");
            OnlyUnlocked = Config.Bind("Rules", "OnlyUnlockedCards", true, "Only allow cards you have unlocked.");
            AllowSpecial = Config.Bind("Rules", "AllowBossAndSpecialCards", true,
                "Allow boss-only cards and other cards you can't normally draft (terrain, Dam, ...).");
            Items = Config.Bind("Run start", "Items", "",
                "Comma-separated item IDs the custom deck run starts with (at most 3). Empty = the game's usual items. Usually set on the ITEMS & TOTEM page.");
            Totem = Config.Bind("Run start", "Totem", "",
                "Totem the custom deck run starts with, as Tribe:Sigil (e.g. Bird:Flying). Empty = no totem. Usually set on the ITEMS & TOTEM page.");
            MaxRareCards = Config.Bind("Rules", "MaxRareCards", 0, "Maximum number of rare cards. 0 = no limit.");
            ShowCardsWithoutArt = Config.Bind("Rules", "ShowCardsWithoutArt", false,
                "Also offer cards that have no portrait (mostly unused or unfinished ones).");
            RandomDeckSize = Config.Bind("Random", "RandomDeckSize", 5,
                "How many cards RANDOM picks, pelts included (at least 1). Never more than MaxCards.");
            RandomRabbitPelts = Config.Bind("Random", "RandomRabbitPelts", false,
                "RANDOM adds 2 Rabbit pelts, like the game's own starter decks.");
            RememberView = Config.Bind("Display", "RememberView", true,
                "Open the builder on the page, tab, sort, pack and search you left.");
            HoverSound = Config.Bind("Display", "HoverSound", true, "Click sound when the cursor moves onto a button or card.");
            BlinkHighlight = Config.Bind("Display", "BlinkHighlight", true,
                "Buttons under the cursor blink like the game's menus. false = a steady highlight.");
            LastView = Config.Bind("Internal", "LastView", "", "The builder's last view (page|filter|sort|pack|search).");
            Settings = new ConfigEntryBase[] { MaxCards, MaxCopies, MaxRareCards, OnlyUnlocked, AllowSpecial,
                ShowCardsWithoutArt, RandomDeckSize, RandomRabbitPelts, RememberView, HoverSound, BlinkHighlight };
            legacySelected = Config.Bind("Internal", SelectedKey, false,
                "Only read when upgrading from 1.x. The choice is now kept in the API's ModdedSaveFile.gwsave.");
            DeckStorage.Init(Paths.ConfigPath);
            apiDeck = StarterDeckManager.New(Guid, "Custom", "Custom Deck", LoadTexture("deck_icon.png"),
                DeckCode.ParseList(Deck.Value).ToArray(), 0);
            gameObject.AddComponent<DeckBuilderUI>();
            new Harmony(Guid).PatchAll();
            Log.LogInfo("KCM Deck Builder loaded in " + watch.Elapsed.TotalMilliseconds.ToString("0.0") + " ms.");
        }

        internal static bool CustomSelected
        {
            get
            {
                string value = ModdedSaveManager.SaveData?.GetValue(Guid, SelectedKey);
                // The modded save has no entry yet, so the value stored in the config by 1.x is
                // used.
                if (value == null) { return legacySelected.Value; }
                return value == bool.TrueString;
            }
            set
            {
                ModdedSaveManager.SaveData?.SetValue(Guid, SelectedKey, value);
            }
        }

        // Shows the given cards as the custom deck on the deck choice screen.
        internal static void UpdateDeckInfo(List<CardInfo> deck)
        {
            try
            {
                apiDeck.CardNames = deck.Select(c => c.name).ToList();
                // The API's copy and the one shown on the screen may or may not be the same
                // object. Distinct keeps the list from being rebuilt twice.
                StarterDeckInfo registered = StarterDeckManager.AllDecks.FirstOrDefault(d => d.Info.name == CustomDeckId)?.Info;
                StarterDeckInfo shown = StarterDecksUtil.GetInfo(CustomDeckId);
                foreach (StarterDeckInfo info in new[] { registered, shown }.Where(i => i != null).Distinct())
                {
                    // Each card is loaded again by name, so every entry is a fresh CardInfo and
                    // the shown deck never shares instances with the list passed in.
                    info.cards = deck.Select(c => CardLoader.GetCardByName(c.name)).ToList();
                }
            }
            catch (System.Exception e)
            {
                Log.LogError("Could not update the deck shown on the deck screen: " + e.Message);
            }
        }

        private static Texture2D LoadTexture(string name)
        {
            // A 2x2 texture with point filtering. If the resource is missing or cannot be decoded,
            // this blank texture is returned instead of null.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            try
            {
                using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(name))
                using (MemoryStream buffer = new MemoryStream())
                {
                    // A missing resource gives a null stream. The NullReferenceException is caught
                    // and logged as a warning.
                    stream.CopyTo(buffer);
                    tex.LoadImage(buffer.ToArray());
                }
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Could not load " + name + ": " + e.Message);
            }
            return tex;
        }
    }
}
