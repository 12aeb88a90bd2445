using System;
using System.Collections;
using System.Linq;
using DiskCardGame;
using GBC;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace KCMDeckBuilder
{
    // AscensionSaveData stores the starter deck as a single ID. The custom deck travels as its own
    // deck ID while the game runs, and is written to the save file as Vanilla.

    // NewRun() builds the run deck from the starter deck - hand it the card list
    // (the Vanilla deck is the fallback when it fails).
    [HarmonyPatch(typeof(AscensionSaveData), "NewRun")]
    internal static class NewRunPatch
    {
        private static void Prefix(ref System.Collections.Generic.List<CardInfo> starterDeck,
                                   out int? __state)
        {
            // Null means the custom deck is not in use or failed to build, and Postfix and
            // Finalizer then do nothing.
            __state = null;
            if (AscensionSaveData.Data.currentStarterDeck !=
                Plugin.CustomDeckId)
                return;
            System.Collections.Generic.List<CardInfo> fresh = null;
            try
            {
                // Reloads the config so deck edits made since launch are used.
                Plugin.Instance.Config.Reload();
                fresh = DeckLogic.DeckFromConfig();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Building the custom deck failed: " + ex);
            }
            if (fresh == null)
            {
                Plugin.Log.LogWarning("Custom deck invalid, using the Vanilla deck.");
                // The Vanilla fallback leaves __state null, so the run-start items are not applied
                // and the counter is untouched.
                starterDeck = StarterDecksUtil.GetInfo(Plugin.VanillaDeckId).cards;
                return;
            }
            starterDeck = fresh;
            // A fixed deck must stay exactly what it says: the run counter is set to -1 while the
            // run starts, and the old value goes back after.
            AscensionSaveData data = AscensionSaveData.Data;
            // Saved before it is overwritten. Finalizer puts it back even when NewRun throws.
            __state = data.numRunsSinceReachedFirstBoss;
            data.numRunsSinceReachedFirstBoss = -1;
        }

        private static void Postfix(AscensionSaveData __instance, int? __state)
        {
            if (!__state.HasValue)
                return;
            try
            {
                // Runs only when the custom deck was built.
                RunStart.Apply(__instance.currentRun);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set the starting items and totem: " + ex);
            }
        }

        private static Exception Finalizer(Exception __exception, int? __state)
        {
            // Finalizers run even when NewRun throws. Returning __exception passes it on
            // unchanged.
            if (__state.HasValue)
                AscensionSaveData.Data.numRunsSinceReachedFirstBoss = __state.Value;
            return __exception;
        }
    }

    // EndRun changes the run counter of the current deck; a fixed deck keeps its progress.
    [HarmonyPatch(typeof(AscensionSaveData), "EndRun")]
    internal static class EndRunPatch
    {
        // The value to keep between EndRun and any later save.
        internal static int? KeepCounter;

        private static void Prefix(AscensionSaveData __instance)
        {
            KeepCounter = null; // never carry a value over from a run where the hook did not fire
            try
            {
                // Only a run in progress with the custom deck keeps its counter.
                if (__instance.currentRun != null &&
                    __instance.currentStarterDeck == Plugin.CustomDeckId)
                    KeepCounter = __instance.numRunsSinceReachedFirstBoss;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("End run hook failed: " + ex.Message);
            }
        }

        // Also used by the save hook, so the kept value is what gets saved.
        internal static void Restore(AscensionSaveData data)
        {
            if (KeepCounter.HasValue && data != null)
                data.numRunsSinceReachedFirstBoss = KeepCounter.Value;
        }

        // Also when EndRun throws.
        private static Exception Finalizer(Exception __exception, AscensionSaveData __instance)
        {
            Restore(__instance);
            // Cleared once restored, so SavePatch only re-applies it to saves made while EndRun is
            // still running.
            KeepCounter = null;
            return __exception;
        }
    }

    // With the custom deck, the first-row trader of the first region appears only when the deck holds a pelt.
    [HarmonyPatch(typeof(MapGenerator), "ForceFirstNodeTraderForAscension")]
    internal static class FirstTraderPatch
    {
        private static void Postfix(int rowIndex, ref bool __result)
        {
            try
            {
                // Only row 1 of region tier 0 is affected.
                if (!SaveFile.IsAscension || rowIndex != 1)
                    return;
                if (RunState.Run.regionTier != 0)
                    return;
                if (AscensionSaveData.Data.currentStarterDeck !=
                        Plugin.CustomDeckId)
                    return;
                // Overrides the game's result in both directions: with no pelt, the trader is
                // removed. On an exception the game's result stands.
                __result = RunState.Run.playerDeck.Cards.Exists(CardRules.IsPelt);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Trader hook failed: " + ex.Message);
            }
        }
    }

    // Anything that SAVES must store a deck ID the game accepts. The custom ID is always put back
    // afterwards, even when saving throws.
    [HarmonyPatch(typeof(SaveManager), "SaveToFile")]
    internal static class SavePatch
    {
        private static void Prefix(out AscensionSaveData __state)
        {
            // Holds the data whose ID was swapped. Null means there is nothing to put back.
            __state = null;
            try
            {
                AscensionSaveData d = GameInternals.LoadedAscensionData;
                if (d == null)
                    return;
                // Restored before the swap, so the file gets the kept counter.
                EndRunPatch.Restore(d);
                bool custom = d.currentStarterDeck == Plugin.CustomDeckId;
                if (custom)
                {
                    d.currentStarterDeck = Plugin.VanillaDeckId;
                    __state = d;
                }
                // LoadPatch reads this flag to tell a real Vanilla choice from a swapped custom
                // one.
                Plugin.CustomSelected = custom;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save hook failed (the game still saves normally): " + ex.Message);
            }
        }

        private static Exception Finalizer(Exception __exception, AscensionSaveData __state)
        {
            // Put back after the write, even when it throws, so the running game still sees the
            // custom deck.
            if (__state != null)
                __state.currentStarterDeck = Plugin.CustomDeckId;
            return __exception;
        }
    }

    // Runs after the API's own load hook, so the save data read here is the one the game keeps.
    [HarmonyPatch(typeof(SaveManager), "LoadFromFile")]
    [HarmonyAfter("cyantist.inscryption.api")]
    internal static class LoadPatch
    {
        private static void Postfix()
        {
            try
            {
                AscensionSaveData d = GameInternals.LoadedAscensionData;
                // The custom deck is saved as Vanilla - with the custom flag raised, restore its ID.
                if (d != null && Plugin.CustomSelected && d.currentStarterDeck == Plugin.VanillaDeckId)
                    d.currentStarterDeck = Plugin.CustomDeckId;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Load hook failed: " + ex.Message);
            }
        }
    }

    // The run-reset punishment dialogue is skipped for the custom deck.
    [HarmonyPatch(typeof(TextDisplayer), "PlayDialogueEvent")]
    internal static class PunishmentDialoguePatch
    {
        private static bool Prefix(string eventId, ref IEnumerator __result)
        {
            // All other dialogue plays unchanged.
            if (eventId != "ResetRunPunishment")
                return true;
            try
            {
                AscensionSaveData d = GameInternals.LoadedAscensionData;
                if (d == null || !SaveFile.IsAscension ||
                    d.currentStarterDeck != Plugin.CustomDeckId)
                    return true;
            }
            catch
            {
                // On any error the game's dialogue plays.
                return true;
            }
            // An empty enumerator finishes at once. Returning false skips the original method.
            __result = Enumerable.Empty<object>().GetEnumerator();
            return false;
        }
    }

    // Our own button on the starter-deck picker, cloned from a button on the unlock summary screen.
    [HarmonyPatch(typeof(AscensionChooseStarterDeckScreen), "Start")]
    internal static class OpenButtonPatch
    {
        /// <summary>
        /// Set only once the button is fully built. False after a failure.
        /// </summary>
        internal static bool Added;

        private static void Postfix(AscensionChooseStarterDeckScreen __instance)
        {
            try
            {
                AscensionMenuScreens menus = Singleton<AscensionMenuScreens>.Instance;
                // Throws if the unlock summary layout differs. The catch logs it and Added stays
                // false.
                GameObject src = GameInternals.UnlockSummaryScreen(menus)
                    .transform.Find("Stats/ScreenAnchor").GetChild(0).gameObject;
                GameObject go = GameObject.Instantiate(src, __instance.transform);
                go.name = "KCM_BuildDeckButton";
                go.transform.localPosition = new Vector3(0f, 0.82f, 0f);

                PixelText label = go.GetComponentInChildren<PixelText>(true);
                label.SetText("- BUILD CUSTOM DECK -", false);
                // The label's width decides the button's collider and background.
                Text t = label.GetComponentInChildren<Text>(true);
                // 1.30 is used when there is no Text. 0.04 adds a little padding.
                float width = t != null ? t.preferredWidth * label.transform.localScale.x : 1.30f;
                width += 0.04f;

                BoxCollider2D bc = go.GetComponent<BoxCollider2D>();
                if (bc != null)
                {
                    bc.size = new Vector2(width, 0.1f);
                    bc.offset = Vector2.zero;
                }
                Transform back = label.transform.Find("Text/Back");
                if (back != null)
                    back.localScale = new Vector3(width / label.transform.localScale.x,
                                                  back.localScale.y, 1f);

                AscensionMenuInteractable button = go.GetComponent<AscensionMenuInteractable>();
                button.CursorSelectStarted = _ =>
                {
                    // The builder may not exist yet when the button is clicked.
                    if (DeckBuilderUI.Instance != null)
                        DeckBuilderUI.Instance.Open();
                };
                // The clone may start deactivated.
                go.SetActive(true);
                Added = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not add the BUILD CUSTOM DECK button, using the fallback one: " + ex);
            }
        }
    }

    // Remember the AscensionMenuScreens instance.
    [HarmonyPatch(typeof(AscensionMenuScreens), "Start")]
    internal static class MenuTrackPatch
    {
        private static void Postfix(AscensionMenuScreens __instance)
        {
            // Set on every menu start, so the latest instance is kept.
            DeckBuilderUI.Menu = __instance;
        }
    }
}
