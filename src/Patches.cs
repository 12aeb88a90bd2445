using System;
using System.Collections.Generic;
using DiskCardGame;
using GBC;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace KCMDeckBuilder
{
    // --- Save/load hack ---------------------------------------------------------

    [HarmonyPatch(typeof(SaveManager), "LoadFromFile")]
    [HarmonyAfter("cyantist.inscryption.api")]
    internal static class LoadPatch
    {
        private static void Postfix()
        {
            try
            {
                var data = SaveAccess.Data;
                // The save file only ever holds the vanilla deck id. On load, the mod's own flag
                // tells whether that id really stood for the custom deck.
                if (data != null && Plugin.CustomSelected && data.currentStarterDeck == Plugin.VanillaDeckId)
                {
                    data.currentStarterDeck = Plugin.CustomDeckId;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Load hook failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(SaveManager), "SaveToFile")]
    internal static class SavePatch
    {
        private static void Prefix(out AscensionSaveData __state)
        {
            __state = null;
            try
            {
                AscensionSaveData data = SaveAccess.Data;
                if (data == null) { return; }
                // If a custom run is ending, the counter NewRun's pattern kept is put back before
                // the file is written.
                EndRunPatch.Restore(data);
                bool custom = data.currentStarterDeck == Plugin.CustomDeckId;
                if (custom)
                {
                    data.currentStarterDeck = Plugin.VanillaDeckId;
                    // __state carries the data to the Finalizer so the custom id is restored even
                    // if the save throws.
                    __state = data;
                }
                // The choice is stored on every save, so choosing a stock deck clears the flag.
                Plugin.CustomSelected = custom;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Save hook failed (the game still saves normally): " + e.Message);
            }
        }

        private static Exception Finalizer(Exception __exception, AscensionSaveData __state)
        {
            if (__state != null) { __state.currentStarterDeck = Plugin.CustomDeckId; }
            return __exception;
        }
    }

    // --- Run start: our deck + keep the counter -----------------------------------

    [HarmonyPatch(typeof(AscensionSaveData), "NewRun")]
    internal static class NewRunPatch
    {
        private static void Prefix(ref List<CardInfo> starterDeck, out int? __state)
        {
            __state = null;
            // This reads AscensionSaveData.Data directly, so any exception here escapes the patch.
            if (AscensionSaveData.Data.currentStarterDeck != Plugin.CustomDeckId) { return; }
            List<CardInfo> cards = null;
            try
            {
                Plugin.Instance.Config.Reload();
                cards = DeckLogic.DeckFromConfig();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Building the custom deck failed: " + e);
            }
            if (cards == null)
            {
                Plugin.Log.LogWarning("Custom deck invalid, using the Vanilla deck.");
                // A missing or failing custom deck falls back to the vanilla cards. __state stays
                // null, so the counter and the run-start items are left alone.
                starterDeck = StarterDecksUtil.GetInfo(Plugin.VanillaDeckId).cards;
                return;
            }
            starterDeck = cards;
            AscensionSaveData data = AscensionSaveData.Data;
            __state = new int?(data.numRunsSinceReachedFirstBoss);
            // The counter is set to -1 for the duration of NewRun and restored in the Finalizer,
            // so a custom run leaves the stored counter unchanged.
            data.numRunsSinceReachedFirstBoss = -1;
        }

        private static void Postfix(AscensionSaveData __instance, int? __state)
        {
            if (__state == null) { return; }
            try
            {
                RunStart.Apply(__instance.currentRun);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set the starting items and totem: " + e);
            }
        }

        private static Exception Finalizer(Exception __exception, int? __state)
        {
            // Restoring here instead of in Postfix puts the value back even when NewRun throws.
            if (__state != null) { AscensionSaveData.Data.numRunsSinceReachedFirstBoss = __state.Value; }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(AscensionSaveData), "EndRun")]
    internal static class EndRunPatch
    {
        // The counter as it was when a custom deck run ended, so that the saves during EndRun keep it.
        internal static int? KeepCounter;

        private static void Prefix(AscensionSaveData __instance)
        {
            // Cleared first so a value left over from an earlier EndRun can never leak into this
            // one.
            KeepCounter = null;
            try
            {
                if (__instance.currentRun != null && __instance.currentStarterDeck == Plugin.CustomDeckId)
                {
                    KeepCounter = __instance.numRunsSinceReachedFirstBoss;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("End run hook failed: " + e.Message);
            }
        }

        internal static void Restore(AscensionSaveData data)
        {
            // Called both from the save hook and from the Finalizer, because EndRun can save
            // before it returns.
            if (KeepCounter != null && data != null) { data.numRunsSinceReachedFirstBoss = KeepCounter.Value; }
        }

        private static Exception Finalizer(Exception __exception, AscensionSaveData __instance)
        {
            Restore(__instance);
            // After EndRun finishes, saves no longer override the counter.
            KeepCounter = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MapGenerator), "ForceFirstNodeTraderForAscension")]
    internal static class FirstTraderPatch
    {
        private static void Postfix(int rowIndex, ref bool __result)
        {
            try
            {
                // This applies only to the first map row of the first region in ascension mode.
                // Every other row keeps the game's own answer.
                if (!SaveFile.IsAscension || rowIndex != 1 || RunState.Run.regionTier != 0) { return; }
                var data = AscensionSaveData.Data;
                if (data.currentStarterDeck != Plugin.CustomDeckId) { return; }
                // A custom deck gets the forced first-node trader only if it has a pelt to trade.
                __result = RunState.Run.playerDeck.Cards.Exists(CardRules.IsPelt);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Trader hook failed: " + e.Message);
            }
        }
    }

    // --- "BUILD CUSTOM DECK" button on the ascension deck choice screen ----------

    [HarmonyPatch(typeof(AscensionChooseStarterDeckScreen), "Start")]
    internal static class OpenButtonPatch
    {
        internal static bool Added;

        private static void Postfix(AscensionChooseStarterDeckScreen __instance)
        {
            try
            {
                var menus = Singleton<AscensionMenuScreens>.Instance;
                GameObject cloneSource = Traverse.Create(menus).Field("unlockSummaryScreen")
                    .GetValue<GameObject>().transform.Find("Stats/ScreenAnchor").GetChild(0).gameObject;
                GameObject go = UnityEngine.Object.Instantiate(cloneSource, __instance.transform);
                go.name = "KCM_BuildDeckButton";
                go.transform.localPosition = new Vector3(0f, 0.82f, 0f);
                var pixelText = go.GetComponentInChildren<PixelText>(true);
                pixelText.SetText("- BUILD CUSTOM DECK -", false);
                // Size the box + selection marker to the real text width (+ 2 border rows of 0.02 units)
                var text = pixelText.GetComponentInChildren<Text>(true);
                // When there is no Text component, a width of 1.30 units is assumed. The extra
                // 0.04 is the two 0.02 border rows.
                float width = (text != null ? text.preferredWidth * pixelText.transform.localScale.x : 1.30f) + 0.04f;
                var box = go.GetComponent<BoxCollider2D>();
                if (box != null)
                {
                    box.size = new Vector2(width, 0.10f);
                    box.offset = Vector2.zero;
                }
                Transform back = pixelText.transform.Find("Text/Back");
                if (back != null)
                {
                    // Back is a child of pixelText, so the width is divided by the parent's scale
                    // to turn world units into local units.
                    back.localScale = new Vector3(width / pixelText.transform.localScale.x, back.localScale.y, 1f);
                }
                var interactable = go.GetComponent<AscensionMenuInteractable>();
                interactable.CursorSelectStarted = _ =>
                {
                    if (DeckBuilderUI.Instance != null) { DeckBuilderUI.Instance.Open(); }
                };
                go.SetActive(true);
                Added = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not add the BUILD CUSTOM DECK button, using the fallback one: " + e);
            }
        }
    }

    // Track the active ascension menu.
    [HarmonyPatch(typeof(AscensionMenuScreens), "Start")]
    internal static class MenuTrackPatch
    {
        private static void Postfix(AscensionMenuScreens __instance)
        {
            DeckBuilderUI.Menu = __instance;
        }
    }

    // Skip the reset-run punishment dialogue while the custom deck is selected in an ascension run.
    [HarmonyPatch(typeof(TextDisplayer), "PlayDialogueEvent")]
    internal static class PunishmentDialoguePatch
    {
        private static bool Prefix(string eventId, ref System.Collections.IEnumerator __result)
        {
            if (eventId != "ResetRunPunishment") { return true; }
            try
            {
                var data = SaveAccess.Data;
                if (data == null || !SaveFile.IsAscension || data.currentStarterDeck != Plugin.CustomDeckId)
                {
                    return true;
                }
            }
            catch { return true; }
            // An empty enumerator makes the caller's coroutine finish at once without showing any
            // dialogue.
            __result = System.Linq.Enumerable.Empty<object>().GetEnumerator();
            return false;
        }
    }
}
