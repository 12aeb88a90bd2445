/*
 * Builds the choices a player can pick from at the start of a run (tribes, starting items and
 * totem sigils), converts a totem choice to and from "tribeKey:sigilKey" text, and writes the
 * configured items and totem into a new RunState. Vanilla tribes are keyed by enum name and modded
 * ones by guid and name. Sigils are keyed by enum name or asset name. Apply reads the plugin's
 * Items and Totem settings, drops anything it cannot resolve, and logs what it applied. Tribe icon
 * sprites are loaded on first request and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using InscryptionAPI.Card;
using InscryptionAPI.Items;
using UnityEngine;

namespace KCMDeckBuilder
{
internal static class RunStart
{
    internal const int MaxItems = 3;

    /// <summary>
    /// The base tribes seed the list, so Tribes() always returns them first, ahead of modded ones.
    /// </summary>
    private static readonly Tribe[] BaseTribes = new Tribe[]
    {
        Tribe.Squirrel, Tribe.Bird, Tribe.Canine, Tribe.Hooved, Tribe.Insect, Tribe.Reptile
    };

    // loaded tribe icon sprites, by tribe
    private static readonly Dictionary<Tribe, Sprite> tribeIcons = new Dictionary<Tribe, Sprite>();

    // every tribe the game has: the base six plus any added by mods
    internal static List<Tribe> Tribes()
    {
        List<Tribe> list = new List<Tribe>(BaseTribes);
        // If the modded tribes cannot be read, only the base six are returned.
        try
        {
            foreach (TribeManager.TribeInfo info in TribeManager.NewTribes)
                if (info != null && !list.Contains(info.tribe))
                    list.Add(info.tribe);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Could not list modded tribes: " + e.Message); }
        return list;
    }

    private static TribeManager.TribeInfo ModTribe(Tribe t)
    {
        try
        {
            // Any exception from the tribe API makes the tribe count as vanilla (null info).
            return TribeManager.IsCustomTribe(t)
                ? TribeManager.GetCustomTribeInfo(t) : null;
        }
        catch { return null; }
    }

    // "Arachnid", not "ArachnidTribe" or "DeadlyDuel_ArachnidTribe"
    internal static string TribeName(Tribe t)
    {
        TribeManager.TribeInfo info = ModTribe(t);
        if (info == null || string.IsNullOrEmpty(info.name))
            return t.ToString();
        string name = info.name;
        // Length > 5 keeps a name that is exactly "Tribe" from becoming empty; "GiantSpiderTribe"
        // loses the suffix and the regex then splits lower-to-upper boundaries, giving "Giant
        // Spider".
        if (name.Length > 5 && name.EndsWith("Tribe", StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - 5);
        return System.Text.RegularExpressions.Regex.Replace(name.Replace("_", " "),
            "(?<=[a-z])(?=[A-Z])", " ").Trim();
    }

    // the mod that added a tribe, or null if it is a vanilla one
    internal static string TribeMod(Tribe t)
    {
        TribeManager.TribeInfo info = ModTribe(t);
        if (info == null)
            return null;
        // Falls back to the raw guid when no plugin name is found for it.
        return CardRules.PluginName(info.guid) ?? info.guid;
    }

    // modded tribes are keyed by their guid and name
    private static string TribeKey(Tribe t)
    {
        TribeManager.TribeInfo info = ModTribe(t);
        if (info == null)
            return t.ToString();
        // A vanilla tribe's key is just its enum name, e.g. "Canine".
        return info.guid + "_" + info.name;
    }

    private static bool FindTribe(string key, out Tribe tribe)
    {
        tribe = Tribes().Find(t => TribeKey(t) == key);
        // List.Find yields the default Tribe when no key matches, and the result is compared with
        // Tribe.None.
        return tribe != Tribe.None;
    }

    // a tribe's icon; uv is its rect within the texture, aspect its width/height
    internal static Texture TribeArt(Tribe t, out Rect uv, out float aspect)
    {
        // Defaults of the full texture and a square aspect are what callers get for modded icons
        // and for failed loads.
        uv = new Rect(0f, 0f, 1f, 1f);
        aspect = 1f;
        if (ModTribe(t) != null)
        {
            try { return TribeManager.GetTribeIcon(t, false); } catch { return null; }
        }
        Sprite icon = TribeSprite(t);
        if (icon == null || icon.texture == null) return null;
        Rect r = icon.textureRect;
        // Converts the sprite's pixel rect to 0–1 texture coordinates, e.g. a 32x32 sprite at
        // (64,0) in a 256x128 texture gives (0.25, 0, 0.125, 0.25) with aspect 1.
        uv = new Rect(r.x / icon.texture.width, r.y / icon.texture.height,
                      r.width / icon.texture.width, r.height / icon.texture.height);
        aspect = r.width / r.height;
        return icon.texture;
    }

    // items the player can start with, once per item; the special dagger is left out
    internal static List<ConsumableItemData> Items()
    {
        try
        {
            List<ConsumableItemData> all = new List<ConsumableItemData>(
                Resources.LoadAll<ConsumableItemData>("Data/Consumables"));
            try { all.AddRange(ConsumableItemManager.NewConsumableItemDatas); }
            catch (Exception mods) { Plugin.Log.LogWarning("Could not list modded items: " + mods.Message); }

            // GroupBy keeps the first item of each name, and vanilla assets are added before
            // modded ones, so a vanilla item wins a name clash; results are sorted by power level,
            // then by display name.
            return all
                .Where(i => i != null && i.name != "SpecialDagger"
                         && i.rulebookCategory == AbilityMetaCategory.Part1Rulebook
                         && (!Plugin.OnlyUnlocked.Value
                             || ConceptProgressionTree.Tree.ConsumableUnlocked(i)))
                .GroupBy(i => i.name)
                .Select(g => g.First())
                .OrderBy(i => i.powerLevel)
                .ThenBy(i => ItemName(i))
                .ToList();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not list items: " + e.Message);
            // Any failure yields an empty list, so callers never get null.
            return new List<ConsumableItemData>();
        }
    }

    // the localized name, or the asset name if there is none, in uppercase
    internal static string ItemName(ConsumableItemData i)
    {
        string loc = null;
        try { loc = Localization.Translate(i.rulebookName); } catch { }
        // A failed or empty translation falls back to the asset name.
        return (string.IsNullOrEmpty(loc) ? i.name : loc).ToUpperInvariant();
    }

    internal static string ItemText(ConsumableItemData i)
    {
        string loc = null;
        try { loc = Localization.Translate(i.rulebookDescription); } catch { }
        // Returns an empty string rather than null when no description translates.
        return loc ?? "";
    }

    // the sigils a totem can carry, once per sigil
    internal static List<AbilityInfo> TotemSigils(List<CardInfo> pool)
    {
        try
        {
            // sigils that already sit on cards in the pool count as known
            HashSet<Ability> onCards = new HashSet<Ability>();
            foreach (CardInfo c in pool)
            {
                // A card whose abilities cannot be read is skipped, not fatal.
                try { onCards.UnionWith(c.Abilities); } catch { }
            }

            return ScriptableObjectLoader<AbilityInfo>.AllData
                .Where(a => a != null
                         && a.metaCategories != null && a.metaCategories.Contains(AbilityMetaCategory.Part1Modular)
                         && (!Plugin.OnlyUnlocked.Value || onCards.Contains(a.ability) || Learned(a.ability)))
                .GroupBy(a => a.ability)
                .Select(g => g.First())
                .OrderBy(a => DeckLogic.AbilityName(a.ability))
                .ToList();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not list totem sigils: " + e.Message);
            return new List<AbilityInfo>();
        }
    }

    // whether the player has learned a sigil
    private static bool Learned(Ability a)
    {
        try { return ProgressionData.LearnedAbility(a); }
        catch { return false; }
    }

    // custom sigils have no game enum value, so they are identified by their asset name
    internal static string SigilKey(AbilityInfo a)
    {
        // A value outside the enum's defined names (a custom sigil) uses the asset name instead.
        return Enum.IsDefined(typeof(Ability), a.ability)
            ? a.ability.ToString() : a.name;
    }

    // "Tribe:Sigil"
    internal static string TotemText(Tribe tribe, AbilityInfo sigil)
    {
        // ParseTotem splits at the first colon, so the sigil key may itself contain colons but the
        // tribe key may not.
        return TribeKey(tribe) + ":" + SigilKey(sigil);
    }

    internal static bool ParseTotem(string text, out Tribe tribe, out AbilityInfo sigil)
    {
        tribe = Tribe.None;
        sigil = null;
        if (string.IsNullOrEmpty(text)) return false;
        int colon = text.IndexOf(':');
        // Rejects text with no colon or one at the start, which would leave an empty tribe key.
        if (colon <= 0) return false;

        string tribeKey = text.Substring(0, colon);
        string sigilKey = text.Substring(colon + 1);
        if (!FindTribe(tribeKey, out tribe)) return false;
        // Matches either the sigil key or the asset name, taking the first hit in load order.
        sigil = ScriptableObjectLoader<AbilityInfo>.AllData.Find(
            a => a != null && (SigilKey(a) == sigilKey || a.name == sigilKey));
        return sigil != null;
    }

    // the starting items and the starting totem of a new run
    internal static void Apply(RunState run)
    {
        // Unknown item names are dropped silently; if none remain, the run keeps whatever
        // consumables it already had.
        List<string> items = DeckCode.ParseList(Plugin.Items.Value)
            .Where(n => ItemsUtil.GetConsumableByName(n) != null).ToList();
        if (items.Count > 0)
        {
            // Extra items beyond the run's consumable limit are cut off in list order.
            run.consumables = items.Take(run.MaxConsumables).ToList();
            Plugin.Log.LogInfo("Starting items: " + DeckCode.JoinList(run.consumables));
        }

        Tribe totemTribe; AbilityInfo totemSigil;
        if (ParseTotem(Plugin.Totem.Value, out totemTribe, out totemSigil))
        {
            // Replaces any existing totems with this single one, and adds its top and bottom to
            // the owned pieces without duplicating them.
            run.totems = new List<TotemDefinition>
                { new TotemDefinition { tribe = totemTribe, ability = totemSigil.ability } };
            if (!run.totemTops.Contains(totemTribe)) run.totemTops.Add(totemTribe);
            if (!run.totemBottoms.Contains(totemSigil.ability)) run.totemBottoms.Add(totemSigil.ability);
            Plugin.Log.LogInfo("Starting totem: " + TribeName(totemTribe)
                + " + " + DeckLogic.AbilityName(totemSigil.ability));
        }
        else if (!string.IsNullOrEmpty(Plugin.Totem.Value))
        {
            Plugin.Log.LogWarning("Unknown totem '" + Plugin.Totem.Value + "', starting without one.");
        }
    }

    internal static Sprite TribeSprite(Tribe t)
    {
        Sprite s;
        // Failed loads are cached as null too, so each tribe's sprite load is attempted at most
        // once.
        if (!tribeIcons.TryGetValue(t, out s))
        {
            try { s = Resources.Load<Sprite>("Art/Cards/TribeIcons/tribeicon_" + t.ToString().ToLowerInvariant()); }
            catch { s = null; }
            tribeIcons[t] = s;
        }
        return s;
    }
}

}
