/*
 * Reads private fields of the game's objects through Harmony: a static field reference to the save
 * manager's save file, and a general Field helper built on Traverse. Both return null or
 * default(T) instead of throwing, so callers must check the result.
 */
using System.IO;
using DiskCardGame;
using GBC;
using HarmonyLib;
using UnityEngine;

namespace KCMDeckBuilder
{
    // Field access into the game's private internals.
    internal static class GameInternals
    {
        /// <summary>
        /// Resolved once when the class is first used; each call reads the field's current value.
        /// </summary>
        private static readonly AccessTools.FieldRef<SaveFile> saveFile =
            AccessTools.StaticFieldRefAccess<SaveFile>(AccessTools.Field(typeof(SaveManager), "saveFile"));

        // The ascension data of the save file the game currently holds.
        internal static AscensionSaveData LoadedAscensionData
        {
            get
            {
                try { return saveFile()?.ascensionData; }
                catch { return null; }
            }
        }

        internal static GameObject UnlockSummaryScreen(AscensionMenuScreens menus)
        {
            return Field<GameObject>(menus, "unlockSummaryScreen");
        }

        // The font a PixelText uses.
        internal static Font PixelTextFont(PixelText label)
        {
            return Field<Font>(label, "defaultFont");
        }

        internal static T Field<T>(object owner, string name)
        {
            if (owner == null)
                return default(T);
            // Any failure, including a missing field or a wrong type, gives default(T), for
            // example 0f for a float.
            try { return Traverse.Create(owner).Field(name).GetValue<T>(); }
            catch { return default(T); }
        }
    }
}
