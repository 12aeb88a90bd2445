using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DiskCardGame;
using CardAppearance = DiskCardGame.CardAppearanceBehaviour.Appearance;

namespace KCMDeckBuilder
{
    /// <summary>
    /// Which cards the builder offers, and how a card is classified: draftable, pelt,
    /// boss card, modded, and which mod it or its sigils came from.
    /// </summary>
    internal static class CardRules
    {
        // Cards filed as boss cards unless they are also draftable.
        private static readonly HashSet<string> BossCandidates = new HashSet<string>
        {
            "Shark", "BaitBucket", "Snapper", "Kingfisher", "SkeletonPirate", "SkeletonParrot",
            "Mule", "Bloodhound", "Grizzly", "Coyote", "GoldNugget", "TrapFrog", "Trap",
            "Urayuli", "Amalgam"
        };

        // Dialogue and unlock fragments that live in Cards/.
        private static readonly HashSet<string> Excluded = new HashSet<string>
        {
            "CardMergeStones", "Ijiraq_UnlockScreen",
            "Stoat_Talking", "Wolf_Talking", "Stinkbug_Talking"
        };

        /// <summary>
        /// Cache of asset name to mod display name; a null value is stored too, so a base game
        /// asset or a failed lookup is not searched again.
        /// </summary>
        private static readonly Dictionary<string, string> assetMods = new Dictionary<string, string>();
        /// <summary>
        /// Cache of sigil to mod name, null included, filled on first lookup by ModOfSigil.
        /// </summary>
        private static readonly Dictionary<Ability, string> sigilMods = new Dictionary<Ability, string>();

        /// <summary>
        /// Built lazily on the first IsModded call, once the API's base game list exists.
        /// </summary>
        private static HashSet<string> baseGameNames;

        /// <summary>Rare cards.</summary>
        internal static bool IsRare(CardInfo c) => c.metaCategories.Contains(CardMetaCategory.Rare);

        /// <summary>Pelt cards.</summary>
        internal static bool IsPelt(CardInfo c) => CardLoader.PeltNames.Contains(c.name);

        /// <summary>
        /// Rare cards count as draftable even without the choice node category.
        /// </summary>
        private static bool Draftable(CardInfo c) => c.metaCategories.Contains(CardMetaCategory.ChoiceNode) || IsRare(c);

        /// <summary>An everyday draft card: choice node, but not rare.</summary>
        internal static bool IsRegularChoice(CardInfo c) =>
            c.metaCategories.Contains(CardMetaCategory.ChoiceNode) && !IsRare(c);

        /// <summary>
        /// A boss card: one of <see cref="BossCandidates"/> that is not draftable.
        /// </summary>
        internal static bool IsBossCard(CardInfo c) => BossCandidates.Contains(c.name) && !Draftable(c);

        /// <summary>
        /// The rest of the cards: not draftable, not a pelt, not a boss card and not in any starter
        /// deck. The starter names are passed in so one set serves the whole pool.
        /// </summary>
        internal static bool IsOtherCard(CardInfo c, HashSet<string> starterNames) =>
            !Draftable(c) && !IsPelt(c) && !IsBossCard(c) && !starterNames.Contains(c.name);

        /// <summary>
        /// A card is modded when its name is missing from the base game list, so a mod card reusing
        /// a base game name counts as base game.
        /// </summary>
        internal static bool IsModded(CardInfo c)
        {
            if (baseGameNames == null)
                baseGameNames = new HashSet<string>(InscryptionAPI.Card.CardManager.BaseGameCards.Select(b => b.name));
            return !baseGameNames.Contains(c.name);
        }

        /// <summary>
        /// Runs a getter and turns both an exception and an empty string into null, so callers
        /// handle a single "no value" case.
        /// </summary>
        private static string Safe(Func<string> get)
        {
            try
            {
                string s = get();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            catch { return null; }
        }

        /// <summary>
        /// The display name of a loaded plugin, or null when there is none.
        /// </summary>
        internal static string PluginName(string guid)
        {
            // A GUID that is not loaded, or a plugin whose name is empty, both give null, so
            // callers can fall back to the GUID itself with ??.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ||
                string.IsNullOrEmpty(info.Metadata.Name))
                return null;
            return info.Metadata.Name;
        }

        /// <summary>
        /// The mod a card asset's name says it came from, or null for base game assets.
        /// Mod assets are named "GUID_Card". Cached per asset name.
        /// Match on "GUID_" rather than guessing where the GUID ends.
        /// </summary>
        internal static string ModOfAsset(string assetName)
        {
            // Null or empty names are not cached, since a dictionary key cannot be null.
            if (string.IsNullOrEmpty(assetName))
                return null;
            if (assetMods.TryGetValue(assetName, out string cached))
                return cached;
            try
            {
                // The longest matching GUID wins. With plugins "a.b" and "a.b_c", the asset
                // "a.b_c_Wolf" matches both prefixes and goes to "a.b_c".
                string guid = BepInEx.Bootstrap.Chainloader.PluginInfos.Keys
                    .Where(g => assetName.StartsWith(g + "_", StringComparison.Ordinal))
                    .OrderByDescending(g => g.Length)
                    .FirstOrDefault();
                // Cached even when null. The display name is preferred, with the bare GUID as the
                // fallback.
                return assetMods[assetName] = guid == null ? null : PluginName(guid) ?? guid;
            }
            catch { return assetMods[assetName] = null; }
        }

        /// <summary>The mod that added a sigil - the API records the plugin's GUID against it.</summary>
        internal static string ModOfSigil(Ability a)
        {
            // Ability is an enum key, so every sigil, base game ones included, is cached after its
            // first lookup.
            if (sigilMods.TryGetValue(a, out string cached))
                return cached;
            try
            {
                // A linear search of every registered ability, run once per sigil because of the
                // cache.
                var ability = InscryptionAPI.Card.AbilityManager.AllAbilities.Find(f => f.Id == a);
                // A sigil with no recorded GUID is filed as not modded.
                if (ability == null || string.IsNullOrEmpty(ability.ModGUID))
                    return sigilMods[a] = null;

                // When the GUID names no loaded plugin, look for the plugin whose assembly
                // holds the sigil's behaviour.
                var asm = ability.AbilityBehavior?.Assembly;
                // Tried in order: the name of the plugin with that GUID, then the name of the
                // plugin whose assembly holds the behaviour, then the raw GUID.
                return sigilMods[a] = PluginName(ability.ModGUID)
                    ?? BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                        .Where(p => asm != null && p.Instance != null &&
                                    p.Instance.GetType().Assembly == asm)
                        .Select(p => p.Metadata.Name)
                        .FirstOrDefault()
                    ?? ability.ModGUID;
            }
            catch { return sigilMods[a] = null; }
        }

        /// <summary>
        /// The English display name if it can be read and is not empty, otherwise the asset name.
        /// </summary>
        internal static string DisplayName(CardInfo c)
        {
            string localized = null;
            try { localized = c.DisplayedNameEnglish; } catch { }
            return string.IsNullOrEmpty(localized) ? c.name : localized;
        }

        /// <summary>
        /// True when the card's data can be read without throwing; a card that cannot is
        /// simply left out of the pool.
        /// </summary>
        private static bool Readable(CardInfo c)
        {
            // These four are checked first because Usable and HasArt dereference name,
            // metaCategories and appearanceBehaviour without null checks.
            if (c == null || string.IsNullOrEmpty(c.name) || c.metaCategories == null ||
                c.appearanceBehaviour == null)
                return false;
            // Broken data throws here rather than later, far from its cause.
            _ = c.BloodCost; _ = c.BonesCost; _ = c.Attack; _ = c.Health;
            // Abilities is read by the face drawing code; null here would leave the card with no
            // sigil list.
            return c.Abilities != null;
        }

        /// <summary>
        /// Only Nature temple cards are used. A name starting with "!" and a card with a special
        /// card back are left out. The cheap checks run before HasArt, which may load a texture.
        /// </summary>
        private static bool Usable(CardInfo c) =>
            !c.name.StartsWith("!") && !Excluded.Contains(c.name) &&
            c.temple == CardTemple.Nature && !c.appearanceBehaviour.Contains(CardAppearance.SpecialCardBack) &&
            (Plugin.ShowCardsWithoutArt.Value || HasArt(c));

        /// <summary>A card can be drawn at all: a portrait, or a decal/portrait a loader supplies.</summary>
        private static bool HasArt(CardInfo c)
        {
            // Checked from cheapest to dearest; only the last check loads from Resources.
            if (c.portraitTex != null && c.portraitTex.texture != null) return true;
            if (c.appearanceBehaviour.Contains(CardAppearance.AnimatedPortrait)) return true;
            // Decals can throw on broken data; that counts as having no decals, not as an
            // unreadable card.
            try { if (c.Decals.Any(d => d != null)) return true; } catch { }
            return CardFace.FallbackPortrait(c) != null;
        }

        /// <summary>Names found in a starter deck's cards.</summary>
        internal static HashSet<string> StarterCardNames() => DeckCardNames(d => true);

        /// <summary>
        /// The names from every starter deck that passes include, leaving out null decks and this
        /// plugin's own deck so its picks never feed back into the pool.
        /// </summary>
        private static HashSet<string> DeckCardNames(Func<StarterDeckInfo, bool> include)
        {
            HashSet<string> names = new HashSet<string>();
            // Each deck is guarded on its own, so a single broken deck does not drop the names
            // from the others.
            foreach (StarterDeckInfo deck in ScriptableObjectLoader<StarterDeckInfo>.AllData)
            {
                try
                {
                    // A third-party deck's own data can hold a null entry or a name that
                    // cannot even be read; skipping its deck is better than dying there.
                    // The plugin's own deck is skipped.
                    if (deck == null || deck.cards == null || deck.name == Plugin.CustomDeckId ||
                        !include(deck))
                        continue;
                    foreach (CardInfo c in deck.cards)
                        if (c != null) names.Add(c.name);
                }
                catch (Exception e)
                {
                    // deck can be null inside the catch if the failure came from the deck itself,
                    // hence ?.
                    Plugin.Log.LogWarning($"Skipping starter deck '{deck?.name}': {e.Message}");
                }
            }
            return names;
        }

        /// <summary>
        /// The offering: unlocked draft cards, the cards of unlocked starter decks and the
        /// pelts; with special cards allowed, also boss cards and the other non-draft cards.
        /// </summary>
        internal static List<CardInfo> CardPool()
        {
            // A starter deck counts when it is unlocked for the current challenge level;
            // the vanilla deck always does.
            HashSet<string> unlockedStarter = DeckCardNames(d => !Plugin.OnlyUnlocked.Value ||
                d.name == Plugin.VanillaDeckId ||
                AscensionUnlockSchedule.StarterDeckIsUnlockedForLevel(d.name, AscensionSaveData.Data.challengeLevel));
            // All starter decks, whether unlocked or not, so a locked deck's cards are never filed
            // as "other" cards.
            HashSet<string> allStarter = StarterCardNames();
            return ScriptableObjectLoader<CardInfo>.AllData.FindAll(c =>
            {
              // A card that throws anywhere in this test is dropped and reported once, instead of
              // aborting the whole FindAll.
              try
              {
                // Readable must run before Usable, which relies on its null checks. Unlocked
                // starter cards and pelts skip the unlock check; draft cards need it only when
                // OnlyUnlocked is set.
                return Readable(c) && Usable(c) &&
                       (unlockedStarter.Contains(c.name) || IsPelt(c) ||
                        (Draftable(c) &&
                         (!Plugin.OnlyUnlocked.Value || ConceptProgressionTree.Tree.CardUnlocked(c, false))) ||
                        (Plugin.AllowSpecial.Value && (IsBossCard(c) || IsOtherCard(c, allStarter))));
              }
              catch (Exception e)
              {
                CardFace.Report(c, "card data, leaving it out", e);
                return false;
              }
            });
        }
    }
}
