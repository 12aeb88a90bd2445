// Stand-in for the card game itself: its card, sigil, item and deck data classes, unlocks, the
// ascension save with its save file, runs, the map's first trader, dialogue and the ascension
// menu. What the plug-in hooks is a real method; sound, cursor and 3D parts do nothing.
// It also stands in for Unity UI's Text and TextMeshPro's font asset, which only hold values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using InscryptionAPI.Saves;
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance => FindObjectOfType<T>();
}

namespace DiskCardGame
{
    public enum Tribe { None, Squirrel, Bird, Canine, Hooved, Reptile, Insect }
    public enum Ability { None, Flying, MightyLeap, SplitStrike, Deathtouch, Strafe, Submerge, TriStrike, Sharp }
    public enum CardMetaCategory { ChoiceNode, Rare }
    public enum CardTemple { Nature, Undead }
    public enum AbilityMetaCategory { Part1Rulebook, Part1Modular }
    public enum SpecialStatIcon { None }
    public enum AscensionChallenge { None, LessConsumables }
    public enum CursorType { Default = 0, Pointer = 10 }

    public class CardAppearanceBehaviour
    {
        public enum Appearance
        {
            RareCardBackground, TerrainLayout, GoldPelt, AnimatedPortrait,
            AlternatingMainDecal, SpecialCardBack,
        }
    }

    public class CardInfo : ScriptableObject
    {
        public string displayedName;
        public CardTemple temple;
        public List<CardMetaCategory> metaCategories = new List<CardMetaCategory>();
        public List<CardAppearanceBehaviour.Appearance> appearanceBehaviour = new List<CardAppearanceBehaviour.Appearance>();
        public List<Tribe> tribes = new List<Tribe>();
        public List<Ability> abilities = new List<Ability>();
        public List<Texture> decals = new List<Texture>();
        public Sprite portraitTex, pixelPortrait;
        public int baseAttack, baseHealth, cost, bonesCost;

        public int BloodCost => cost;
        public int BonesCost => bonesCost;
        public int Attack => baseAttack;
        public int Health => baseHealth;
        public List<Ability> Abilities => abilities;
        public List<Texture> Decals => decals;
        public string DisplayedNameEnglish => displayedName;
        public SpecialStatIcon SpecialStatIcon => SpecialStatIcon.None;
    }

    public static class CardLoader
    {
        public static readonly string[] PeltNames = { "PeltHare", "PeltWolf", "PeltGolden" };

        // A fresh copy of the named card, null when there is none.
        public static CardInfo GetCardByName(string name)
        {
            CardInfo c = ScriptableObjectLoader<CardInfo>.AllData.Find(x => x.name == name);
            if (c == null) return null;
            CardInfo copy = UnityEngine.Object.Instantiate(c);
            copy.abilities = new List<Ability>(c.abilities);
            return copy;
        }
    }

    public static class ScriptableObjectLoader<T> where T : UnityEngine.Object
    {
        public static List<T> AllData { get; } = new List<T>();
    }

    public class StarterDeckInfo : ScriptableObject
    {
        public List<CardInfo> cards = new List<CardInfo>();
    }

    public static class StarterDecksUtil
    {
        public static StarterDeckInfo GetInfo(string id) => ScriptableObjectLoader<StarterDeckInfo>.AllData.Find(d => d.name == id);
    }

    public class AbilityInfo : ScriptableObject
    {
        public Ability ability;
        public string rulebookName, rulebookDescription;
        public List<AbilityMetaCategory> metaCategories = new List<AbilityMetaCategory>();
        public string LocalizedRulebookDescription => Localization.Translate(rulebookDescription);
    }

    public static class AbilitiesUtil
    {
        public static Texture LoadAbilityIcon(string abilityName, bool fillerAbility, bool something) =>
            Resources.Load<Texture>("Art/Cards/AbilityIcons/ability_" + abilityName);
    }

    public class StatIconInfo : ScriptableObject
    {
        public Texture iconGraphic;
        public static StatIconInfo GetIconInfo(SpecialStatIcon icon) => null;
        public static bool IconAppliesToAttack(SpecialStatIcon icon) => false;
    }

    public class ConsumableItemData : ScriptableObject
    {
        public AbilityMetaCategory rulebookCategory;
        public int powerLevel;
        public string rulebookName, rulebookDescription;
        public Sprite rulebookSprite;
    }

    public static class ItemsUtil
    {
        public static ConsumableItemData GetConsumableByName(string name) =>
            Resources.LoadAll<ConsumableItemData>("Data/Consumables").FirstOrDefault(i => i.name == name);
    }

    // The game ships in English here.
    public static class Localization
    {
        public static string Translate(string english) => english;
    }

    public class ConceptProgressionTree
    {
        internal static readonly HashSet<string> Locked = new HashSet<string>();
        public static ConceptProgressionTree Tree { get; } = new ConceptProgressionTree();
        public bool CardUnlocked(CardInfo card, bool forSaving) => !Locked.Contains(card.name);
        public bool ConsumableUnlocked(ConsumableItemData item) => !Locked.Contains(item.name);
    }

    public static class ProgressionData
    {
        internal static readonly HashSet<Ability> Learned = new HashSet<Ability>();
        public static bool LearnedAbility(Ability a) => Learned.Contains(a);
    }

    public static class AscensionUnlockSchedule
    {
        internal static readonly Dictionary<string, int> DeckLevels = new Dictionary<string, int>();
        public static bool StarterDeckIsUnlockedForLevel(string deck, int level) =>
            !DeckLevels.TryGetValue(deck, out int needed) || level >= needed;
    }

    public class TotemDefinition
    {
        public Tribe tribe;
        public Ability ability;
    }

    public class DeckInfo
    {
        public List<CardInfo> Cards { get; } = new List<CardInfo>();
        public void AddCard(CardInfo card) => Cards.Add(card);
    }

    public class RunState
    {
        public static RunState Run => SaveFile.IsAscension ? AscensionSaveData.Data?.currentRun : null;
        public int regionTier;
        public DeckInfo playerDeck = new DeckInfo();
        public List<string> consumables = new List<string>();
        public List<TotemDefinition> totems = new List<TotemDefinition>();
        public List<Tribe> totemTops = new List<Tribe>();
        public List<Ability> totemBottoms = new List<Ability>();
        public int MaxConsumables => 3 - (AscensionSaveData.Data?.GetNumChallengesOfTypeActive(AscensionChallenge.LessConsumables) ?? 0);
    }

    public class AscensionSaveData
    {
        // A run starts with these when nothing else is set.
        internal static readonly string[] UsualItems = { "SquirrelBottle", "Pliers" };
        public static AscensionSaveData Data => SaveManager.saveFile?.ascensionData;

        public string currentStarterDeck = "Vanilla";
        public int challengeLevel;
        public int numRunsSinceReachedFirstBoss;
        public List<AscensionChallenge> activeChallenges = new List<AscensionChallenge>();
        public RunState currentRun;

        public int GetNumChallengesOfTypeActive(AscensionChallenge c) => activeChallenges.Count(a => a == c);

        // The run's deck is a copy of the starter deck; a player who keeps failing before the
        // first boss gets a helping Opossum.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NewRun(List<CardInfo> starterDeck)
        {
            currentRun = new RunState();
            foreach (CardInfo c in starterDeck) currentRun.playerDeck.AddCard(CardLoader.GetCardByName(c.name));
            if (numRunsSinceReachedFirstBoss >= 2) currentRun.playerDeck.AddCard(CardLoader.GetCardByName("Opossum"));
            currentRun.consumables = UsualItems.Take(currentRun.MaxConsumables).ToList();
        }

        // A run that ends counts as one more run without reaching the first boss.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndRun()
        {
            numRunsSinceReachedFirstBoss++;
            currentRun = null;
        }
    }

    public class SaveFile
    {
        public static bool IsAscension { get; set; }
        public AscensionSaveData ascensionData = new AscensionSaveData();
    }

    // The save lives in SaveFile.gwsave in the game folder, one "key=value" a line; the modding
    // API's values go to ModdedSaveFile.gwsave beside it.
    public static class SaveManager
    {
        internal static SaveFile saveFile;
        public static string SaveFolder { get; set; }
        public static string SavePath => Path.Combine(SaveFolder, "SaveFile.gwsave");
        private static string ModdedPath => Path.Combine(SaveFolder, "ModdedSaveFile.gwsave");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveToFile()
        {
            AscensionSaveData d = saveFile.ascensionData;
            var lines = new List<string>
            {
                "currentStarterDeck=" + d.currentStarterDeck,
                "challengeLevel=" + d.challengeLevel,
                "activeChallenges=" + string.Join(",", d.activeChallenges),
                "numRunsSinceReachedFirstBoss=" + d.numRunsSinceReachedFirstBoss,
            };
            if (d.currentRun != null)
            {
                lines.Add("run.deck=" + string.Join(",", d.currentRun.playerDeck.Cards.Select(c => c.name)));
                lines.Add("run.items=" + string.Join(",", d.currentRun.consumables));
                lines.Add("run.totems=" + string.Join(",", d.currentRun.totems.Select(t => t.tribe + ":" + t.ability)));
            }
            File.WriteAllLines(SavePath, lines);
            File.WriteAllLines(ModdedPath, ModdedSaveManager.SaveData.values.Select(v => v.Key + "=" + v.Value));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFromFile()
        {
            saveFile = new SaveFile();
            ModdedSaveManager.SaveData = new ModdedSaveData();
            if (File.Exists(ModdedPath))
                foreach (var v in Read(ModdedPath)) ModdedSaveManager.SaveData.values[v.Key] = v.Value;
            if (!File.Exists(SavePath)) return;
            Dictionary<string, string> f = Read(SavePath);
            AscensionSaveData d = saveFile.ascensionData;
            d.currentStarterDeck = f["currentStarterDeck"];
            d.challengeLevel = int.Parse(f["challengeLevel"]);
            d.activeChallenges = Split(f["activeChallenges"]).Select(c => (AscensionChallenge)Enum.Parse(typeof(AscensionChallenge), c)).ToList();
            d.numRunsSinceReachedFirstBoss = int.Parse(f["numRunsSinceReachedFirstBoss"]);
            if (!f.ContainsKey("run.deck")) return;
            d.currentRun = new RunState();
            foreach (string name in Split(f["run.deck"])) d.currentRun.playerDeck.AddCard(CardLoader.GetCardByName(name));
            d.currentRun.consumables = Split(f["run.items"]);
            foreach (string[] t in Split(f["run.totems"]).Select(t => t.Split(':')))
                d.currentRun.totems.Add(new TotemDefinition
                    { tribe = (Tribe)Enum.Parse(typeof(Tribe), t[0]), ability = (Ability)Enum.Parse(typeof(Ability), t[1]) });
        }

        private static List<string> Split(string list) => list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        private static Dictionary<string, string> Read(string path) => File.ReadAllLines(path)
            .Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
    }

    public static class MapGenerator
    {
        // An ascension run offers a trader in the first region's first row.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ForceFirstNodeTraderForAscension(int rowIndex) =>
            SaveFile.IsAscension && rowIndex == 1 && RunState.Run != null && RunState.Run.regionTier == 0;
    }

    public class TextDisplayer : Singleton<TextDisplayer>
    {
        public string LastShown { get; set; }

        // The dialogue shows as the returned enumerator runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator PlayDialogueEvent(string eventId) => Show(eventId);

        private IEnumerator Show(string eventId)
        {
            LastShown = eventId;
            yield break;
        }
    }

    public static class CommandLineTextDisplayer
    {
        public static void PlayCommandLineClickSound() { }
    }

    public class MainInputInteractable : MonoBehaviour
    {
        public Action<MainInputInteractable> CursorSelectStarted;
    }

    public class AscensionMenuInteractable : MainInputInteractable { }

    public class AscensionMenuBlinkEffect : MonoBehaviour
    {
        public float originalFrequency;
    }

    public class CursorTrailEffect : MonoBehaviour
    {
        public float originalFrequency;
    }

    public class InteractionCursor : MonoBehaviour
    {
        public bool InteractionDisabled { get; set; }
        public bool OSCursorShown { get; set; }
        public void ForceCursorType(CursorType type) { }
        public void ClearForcedCursorType() { }
    }

    public class AscensionChooseStarterDeckScreen : MonoBehaviour
    {
        // The deck tiles are 3D objects the stand-in does not have.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }
    }

    public class AscensionMenuScreens : Singleton<AscensionMenuScreens>
    {
        public enum Screen { Start, SelectChallenges, StarterDeckSelect, UnlockSummary }

        private GameObject unlockSummaryScreen;
        private GameObject starterDeckScreen;
        public Screen CurrentScreen { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        public void SwitchToScreen(Screen screen)
        {
            gameObject.SetActive(true);
            CurrentScreen = screen;
            starterDeckScreen.SetActive(screen == Screen.StarterDeckSelect);
            unlockSummaryScreen.SetActive(screen == Screen.UnlockSummary);
        }

        // Leaves the menu for the game, with a new run from the chosen starter deck.
        public void TransitionToGame()
        {
            AscensionSaveData d = AscensionSaveData.Data;
            d.NewRun(StarterDecksUtil.GetInfo(d.currentStarterDeck).cards);
            SaveManager.SaveToFile();
            gameObject.SetActive(false);
        }

        // The menu with its screens; the unlock summary holds a button whose layout the game's
        // other buttons share.
        public static AscensionMenuScreens Create(bool summaryButton = true)
        {
            var root = new GameObject("AscensionMenu");
            AscensionMenuScreens menu = root.AddComponent<AscensionMenuScreens>();
            menu.unlockSummaryScreen = Child(root, "UnlockSummaryScreen");
            GameObject anchor = Child(Child(menu.unlockSummaryScreen, "Stats"), "ScreenAnchor");
            if (summaryButton)
            {
                GameObject button = Child(anchor, "ContinueButton");
                button.AddComponent<BoxCollider2D>();
                button.AddComponent<AscensionMenuInteractable>();
                GameObject label = Child(button, "Label");
                label.AddComponent<GBC.PixelText>();
                label.transform.localScale = new Vector3(0.01f, 0.01f, 1f);
                GameObject text = Child(label, "Text");
                text.AddComponent<UnityEngine.UI.Text>();
                Child(text, "Back");
            }
            menu.starterDeckScreen = Child(root, "StarterDeckScreen");
            menu.starterDeckScreen.AddComponent<AscensionChooseStarterDeckScreen>();
            menu.SwitchToScreen(Screen.StarterDeckSelect);
            return menu;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }
    }
}

namespace GBC
{
    public class PixelText : MonoBehaviour
    {
        protected Font defaultFont;

        public string Text => GetComponentInChildren<UnityEngine.UI.Text>(true)?.text;
        public void SetText(string text, bool immediate)
        {
            UnityEngine.UI.Text t = GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (t != null) t.text = text;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Derives straight from Behaviour in this stub, so it lacks the font, size, colour and
    /// RectTransform that Unity's Text gets through Graphic. Its preferred width also only counts
    /// characters, whereas Unity measures it with its text generator from the font and size.
    /// </summary>
    public class Text : Behaviour
    {
        public string text = "";
        // Eight pixels a character.
        public float preferredWidth => text.Length * 8f;
    }
}

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile;
    }
}
