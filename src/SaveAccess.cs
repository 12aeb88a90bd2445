using DiskCardGame;
using HarmonyLib;

namespace KCMDeckBuilder
{
    // Save data helpers.
    internal static class SaveAccess
    {
        private static readonly AccessTools.FieldRef<SaveFile> saveFile =
            AccessTools.StaticFieldRefAccess<SaveFile>(AccessTools.Field(typeof(SaveManager), "saveFile"));

        internal static AscensionSaveData Data
        {
            get
            {
                // Any failure, including a missing save, reads as null, and callers treat that as
                // having no data.
                try { return saveFile()?.ascensionData; }
                catch { return null; }
            }
        }
    }
}
