/*
 * Saves and loads two UTF-8 text files, the selectable card list and the saved decks, whose paths
 * are set only by Init. Saved decks are one "name|cards" line each under a '#' header line;
 * LoadSavedDecks reads back exactly that format. WriteCardList builds the whole list in memory,
 * compares it with the text it last wrote in this process, and writes only when the text differs
 * or the file is gone. Every method catches and logs its own errors instead of throwing to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KCMDeckBuilder
{
    // Card list and saved decks as plain text files in the config folder. The card list is only
    // written when its content changed.
    internal static class DeckStorage
    {
        private static string cardListPath;
        private static string savedDecksPath;
        /// <summary>
        /// Null until the first successful write, so the first call in a process always writes the
        /// file.
        /// </summary>
        private static string lastCardList;

        internal static void Init(string configDir)
        {
            cardListPath = Path.Combine(configDir, "KCMDeckBuilder_cards.txt");
            savedDecksPath = Path.Combine(configDir, "KCMDeckBuilder_decks.txt");
        }

        internal static List<KeyValuePair<string, string>> LoadSavedDecks()
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                if (!File.Exists(savedDecksPath))
                    return list;
                foreach (string raw in File.ReadAllLines(savedDecksPath, System.Text.Encoding.UTF8))
                {
                    // Each line is split at its first '|', so "Deck A|Stoat, Bullfrog" gives the
                    // key "Deck A" and the value "Stoat, Bullfrog"; any later '|' stays in the
                    // value.
                    int pos = raw.IndexOf('|');
                    // Skips the header and other '#' lines, and lines with no '|' or with '|'
                    // first, which would give an empty name.
                    if (raw.StartsWith("#") || pos <= 0)
                        continue;
                    list.Add(new KeyValuePair<string, string>(raw.Substring(0, pos).Trim(),
                                                              raw.Substring(pos + 1).Trim()));
                }
            }
            catch (Exception ex)
            {
                // A read error returns the decks parsed before it, or an empty list.
                Plugin.Log.LogError("Could not read saved decks: " + ex.Message);
            }
            return list;
        }

        internal static void WriteSavedDecks(List<KeyValuePair<string, string>> decks)
        {
            try
            {
                var lines = new List<string> { "# KCM Deck Builder - saved decks (Name|Card, Card, ...)" };
                // Must match the parsing in LoadSavedDecks: a name holding '|' reads back split at
                // that character.
                lines.AddRange(decks.Select(d => d.Key + "|" + d.Value));
                // Replaces the whole file on each call, so the list passed in must hold every deck
                // to keep.
                File.WriteAllLines(savedDecksPath, lines.ToArray(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not write saved decks: " + ex.Message);
            }
        }

        internal static void WriteCardList(List<DiskCardGame.CardInfo> pool,
                                           Dictionary<string, string> packNames)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# KCM Deck Builder - selectable cards (ID | name | blood/bones | sigils | mod)");
                sb.AppendLine("# Max cards: " + LimitText(Plugin.MaxCards.Value) +
                              ", max copies per card: " + LimitText(Plugin.MaxCopies.Value));
                // Sorting by name makes the text independent of pool order, so the unchanged check
                // below can match.
                foreach (DiskCardGame.CardInfo c in pool.OrderBy(c => c.name))
                {
                    try
                    {
                        string sigils = string.Join(", ", c.Abilities.Select(a => a.ToString()).ToArray());
                        string flags = CardRules.IsRare(c) ? " [RARE]" : "";
                        string pack, packSuffix;
                        // The mod column appears only for cards whose name is a key in packNames.
                        packSuffix = packNames.TryGetValue(c.name, out pack) ? " | " + pack : "";
                        sb.AppendLine(c.name + " | " + CardRules.DisplayName(c) + flags + " | " +
                                      c.BloodCost + "blood/" + c.BonesCost + "bones | " + sigils + packSuffix);
                    }
                    catch
                    {
                        // A card whose details throw still gets a line with its ID, and the rest
                        // of the list is written.
                        sb.AppendLine(c.name);
                    }
                }
                string content = sb.ToString();
                // Deleting the file forces a rewrite even when the content is the same.
                if (content == lastCardList && File.Exists(cardListPath))
                    return; // unchanged -> nothing worth saving
                File.WriteAllText(cardListPath, content, System.Text.Encoding.UTF8);
                // The cache is updated only after a successful write, so a failed write is tried
                // again next call.
                lastCardList = content;
                Plugin.Log.LogDebug(string.Format("Card list written in {0:0.0} ms.",
                                                  sw.Elapsed.TotalMilliseconds));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not write card list: " + ex);
            }
        }

        /// <summary>
        /// 0 or any negative limit reads "no limit"; 30 reads "30".
        /// </summary>
        private static string LimitText(int n)
        {
            return n <= 0 ? "no limit" : n.ToString();
        }
    }
}
