using System;
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using UnityEngine;

namespace KCMDeckBuilder
{
    /// <summary>
    /// A line of a hover tip: an icon, or null for a text-only line, beside its text.
    /// </summary>
    internal class TipLine
    {
        internal readonly Texture icon;
        internal readonly string text;

        internal TipLine(Texture icon, string text)
        {
            this.icon = icon;
            this.text = text;
        }
    }

    /// <summary>
    /// The deck rules the builder and the run hooks share: filter tabs, sorting and packs, the
    /// deck limits, random decks, and saving and starting the custom deck.
    /// </summary>
    internal static class DeckLogic
    {
        /// <summary>Every filter tab in the order shown; "ALL" comes first and is always offered.</summary>
        internal static readonly string[] BaseFilters = { "ALL", "COMMON", "RARE", "STARTER", "PELTS", "BOSS", "OTHER", "MODDED" };

        /// <summary>The sort button steps through these in order.</summary>
        internal static readonly string[] Sorts = { "NAME", "COST", "ATTACK", "HEALTH" };

        /// <summary>Whether a card belongs under a tab; ALL takes every card.</summary>
        private static bool InFilter(CardInfo c, string filter, HashSet<string> starterNames)
        {
            switch (filter)
            {
                case "COMMON": return CardRules.IsRegularChoice(c);
                case "RARE": return CardRules.IsRare(c);
                case "STARTER": return starterNames.Contains(c.name);
                case "PELTS": return CardRules.IsPelt(c);
                case "BOSS": return CardRules.IsBossCard(c);
                case "OTHER": return CardRules.IsOtherCard(c, starterNames);
                case "MODDED": return CardRules.IsModded(c);
                default: return true;
            }
        }

        /// <summary>Only the tabs that hold a card of the pool, so no tab opens on nothing.</summary>
        internal static string[] Filters(List<CardInfo> pool)
        {
            HashSet<string> starterNames = CardRules.StarterCardNames();
            return BaseFilters.Where(f => f == "ALL" || pool.Exists(c => InFilter(c, f, starterNames))).ToArray();
        }

        /// <summary>
        /// The card is under the tab and its name or one of its sigils' names holds the search,
        /// ignoring case. The lower-cased text is kept per card, since the grid asks every frame
        /// the search changes.
        /// </summary>
        internal static bool Matches(CardInfo c, string filter, string search, HashSet<string> starterNames,
                                     Dictionary<CardInfo, string> searchCache)
        {
            if (!InFilter(c, filter, starterNames))
                return false;
            string query = (search ?? "").Trim().ToLowerInvariant();
            if (query.Length == 0)
                return true;
            if (!searchCache.TryGetValue(c, out string text))
                searchCache[c] = text = (CardRules.DisplayName(c) + " " + c.name + " " +
                                         string.Join(" ", c.Abilities.Select(AbilityName).ToArray())).ToLowerInvariant();
            return text.Contains(query);
        }

        /// <summary>Sorted by the named order; ties go by name.</summary>
        internal static IEnumerable<CardInfo> Sort(IEnumerable<CardInfo> cards, string sort)
        {
            Func<CardInfo, string> name = CardRules.DisplayName;
            switch (sort)
            {
                case "COST":
                    return cards.OrderBy(c => c.BloodCost).ThenBy(c => c.BonesCost).ThenBy(name, StringComparer.OrdinalIgnoreCase);
                case "ATTACK":
                    return cards.OrderByDescending(c => c.Attack).ThenBy(name, StringComparer.OrdinalIgnoreCase);
                case "HEALTH":
                    return cards.OrderByDescending(c => c.Health).ThenBy(name, StringComparer.OrdinalIgnoreCase);
                default:
                    return cards.OrderBy(name, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Card name to the name of the mod that added it, for the modded cards whose mod is known.
        /// </summary>
        internal static Dictionary<string, string> PackNames(List<CardInfo> pool)
        {
            var names = new Dictionary<string, string>();
            foreach (CardInfo c in pool.Where(CardRules.IsModded))
            {
                string mod = CardRules.ModOfAsset(c.name);
                if (mod != null) names[c.name] = mod;
            }
            return names;
        }

        /// <summary>"ALL", then each mod once, by name.</summary>
        internal static string[] Packs(Dictionary<string, string> packNames) =>
            new[] { "ALL" }.Concat(packNames.Values.Distinct().OrderBy(p => p, StringComparer.OrdinalIgnoreCase)).ToArray();

        internal static bool InPack(CardInfo c, string pack, Dictionary<string, string> packNames) =>
            pack == "ALL" || (packNames.TryGetValue(c.name, out string p) && p == pack);

        /// <summary>
        /// Why adding the card would break MaxCards, MaxCopies or MaxRareCards, or null when it
        /// may be added. A limit of 0 or below is no limit.
        /// </summary>
        internal static string CannotAdd(List<CardInfo> deck, CardInfo c)
        {
            int max = Plugin.MaxCards.Value, copies = Plugin.MaxCopies.Value, rares = Plugin.MaxRareCards.Value;
            if (max > 0 && deck.Count >= max)
                return "The deck is full (" + max + " cards).";
            if (copies > 0 && deck.Count(d => d.name == c.name) >= copies)
                return "At most " + copies + " of the same card.";
            if (rares > 0 && CardRules.IsRare(c) && deck.Count(CardRules.IsRare) >= rares)
                return "At most " + rares + " rare card(s).";
            return null;
        }

        /// <summary>Null for a deck that can start a run, else why it cannot.</summary>
        internal static string Validate(List<CardInfo> deck)
        {
            int max = Plugin.MaxCards.Value, copies = Plugin.MaxCopies.Value, rares = Plugin.MaxRareCards.Value;
            if (deck.Count == 0)
                return "The deck is empty.";
            if (max > 0 && deck.Count > max)
                return "Too many cards (" + deck.Count + "/" + max + ").";
            IGrouping<string, CardInfo> over = copies > 0 ? deck.GroupBy(c => c.name).FirstOrDefault(g => g.Count() > copies) : null;
            if (over != null)
                return "Too many copies of " + CardRules.DisplayName(over.First()) + ".";
            if (rares > 0 && deck.Count(CardRules.IsRare) > rares)
                return "Too many rare cards (at most " + rares + ").";
            return null;
        }

        /// <summary>"ATK 5  HP 9  BLOOD 4  BONES 2", summed over the deck.</summary>
        internal static string Totals(List<CardInfo> deck) =>
            "ATK " + deck.Sum(c => c.Attack) + "  HP " + deck.Sum(c => c.Health) +
            "  BLOOD " + deck.Sum(c => c.BloodCost) + "  BONES " + deck.Sum(c => c.BonesCost);

        /// <summary>
        /// Each name to the pool's own card, in order; a name the pool lacks stays as null so
        /// callers can count what was dropped.
        /// </summary>
        internal static List<CardInfo> Resolve(List<string> names, List<CardInfo> pool) =>
            names.Select(n => pool.Find(c => c.name == n)).ToList();

        /// <summary>
        /// The rulebook name, else the asset name, else the enum value; modded sigils have no enum
        /// name but do have an AbilityInfo.
        /// </summary>
        internal static string AbilityName(Ability a)
        {
            AbilityInfo info = ScriptableObjectLoader<AbilityInfo>.AllData.Find(i => i != null && i.ability == a);
            string name = null;
            try { name = info != null ? Localization.Translate(info.rulebookName) : null; } catch { }
            if (string.IsNullOrEmpty(name))
                name = info != null && !string.IsNullOrEmpty(info.name) ? info.name : a.ToString();
            return name;
        }

        internal static List<string> Tribes(CardInfo c) =>
            c.tribes.Select(t => RunStart.TribeName(t).ToUpperInvariant()).ToList();

        /// <summary>"STOAT  1 BLOOD  1/3", with RARE after a rare card.</summary>
        internal static string Header(CardInfo c)
        {
            string cost = c.BloodCost > 0 ? c.BloodCost + " BLOOD" : c.BonesCost > 0 ? c.BonesCost + " BONES" : "FREE";
            return CardRules.DisplayName(c).ToUpperInvariant() + "  " + cost + "  " + c.Attack + "/" + c.Health +
                   (CardRules.IsRare(c) ? "  RARE" : "");
        }

        /// <summary>One line per sigil, repeats shown once, as the card face shows them.</summary>
        internal static List<TipLine> Sigils(CardInfo c) =>
            c.Abilities.Distinct().Select(a => new TipLine(CardFace.Sigil(a), AbilityName(a).ToUpperInvariant() + ": " + SigilText(a))).ToList();

        private static string SigilText(Ability a)
        {
            try
            {
                AbilityInfo info = ScriptableObjectLoader<AbilityInfo>.AllData.Find(i => i != null && i.ability == a);
                return (info?.LocalizedRulebookDescription ?? "").Replace("[creature]", "The card");
            }
            catch { return ""; }
        }

        /// <summary>
        /// RandomDeckSize cards, capped by MaxCards, within the copy and rare limits; two Rabbit
        /// pelts first when RandomRabbitPelts is on. Null when the pool cannot fill it.
        /// </summary>
        internal static List<CardInfo> RandomDeck(List<CardInfo> pool, System.Random rng)
        {
            int size = Plugin.RandomDeckSize.Value;
            if (Plugin.MaxCards.Value > 0)
                size = Math.Min(size, Plugin.MaxCards.Value);
            var deck = new List<CardInfo>();
            if (Plugin.RandomRabbitPelts.Value)
            {
                CardInfo pelt = pool.Find(c => c.name == "PeltHare");
                while (deck.Count < Math.Min(2, size))
                {
                    if (pelt == null || CannotAdd(deck, pelt) != null)
                        return null;
                    deck.Add(pelt);
                }
            }
            while (deck.Count < size)
            {
                List<CardInfo> allowed = pool.Where(c => CannotAdd(deck, c) == null).ToList();
                if (allowed.Count == 0)
                    return null;
                deck.Add(allowed[rng.Next(allowed.Count)]);
            }
            return deck;
        }

        /// <summary>
        /// Writes the deck, items and totem to the config and shows the deck on the deck screen.
        /// </summary>
        internal static void SaveDeck(List<CardInfo> deck, List<string> items, string totem)
        {
            Plugin.Deck.Value = DeckCode.JoinList(deck.Select(c => c.name).ToList());
            Plugin.Items.Value = DeckCode.JoinList(items);
            Plugin.Totem.Value = totem ?? "";
            Plugin.Instance.Config.Save();
            Plugin.UpdateDeckInfo(deck);
        }

        /// <summary>
        /// Saves the deck, picks the custom deck and leaves the menu for a new run, which the
        /// NewRun hook builds from the saved deck.
        /// </summary>
        internal static void StartWithDeck(List<CardInfo> deck, List<string> items, string totem)
        {
            SaveDeck(deck, items, totem);
            AscensionSaveData.Data.currentStarterDeck = Plugin.CustomDeckId;
            DeckBuilderUI.Menu.TransitionToGame();
        }

        /// <summary>
        /// The configured deck under the builder's rules, or null when a card is missing or not
        /// allowed, or the deck breaks a limit.
        /// </summary>
        internal static List<CardInfo> DeckFromConfig()
        {
            List<CardInfo> deck = Resolve(DeckCode.ParseList(Plugin.Deck.Value), CardRules.CardPool());
            return deck.Contains(null) || Validate(deck) != null ? null : deck;
        }
    }
}
