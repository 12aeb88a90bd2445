using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KCMDeckBuilder
{
    /// <summary>
    /// Everything a saved deck or a share code keeps: card IDs, item IDs and the totem.
    /// </summary>
    internal class DeckSpec
    {
        internal List<string> Cards { get; set; } = new List<string>();
        internal List<string> Items { get; set; } = new List<string>();
        /// <summary>"Tribe:Sigil" as RunStart.TotemText makes it, or null for no totem.</summary>
        internal string Totem { get; set; }
    }

    /// <summary>
    /// The text forms of a deck: the config's comma lists, a saved-decks line and the share code.
    /// </summary>
    internal static class DeckCode
    {
        /// <summary>
        /// Marks clipboard text as a deck code, so any other text is refused rather than read as
        /// card names.
        /// </summary>
        private const string CodePrefix = "KCMDECK:";
        private const string ItemsTag = "ITEMS:";
        private const string TotemTag = "TOTEM:";

        /// <summary>"Stoat, Wolf" gives [Stoat, Wolf]; empty entries are dropped.</summary>
        internal static List<string> ParseList(string text) =>
            (text ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        internal static string JoinList(List<string> names) => string.Join(", ", names.ToArray());

        /// <summary>
        /// "Stoat, Wolf; ITEMS: Pliers; TOTEM: Bird:Flying". Items and totem are written only when
        /// set, so a deck without them is the plain card list older versions saved.
        /// </summary>
        internal static string ToText(DeckSpec spec, string separator)
        {
            string text = string.Join(separator, spec.Cards.ToArray());
            if (spec.Items.Count > 0) text += "; " + ItemsTag + " " + string.Join(separator, spec.Items.ToArray());
            if (!string.IsNullOrEmpty(spec.Totem)) text += "; " + TotemTag + " " + spec.Totem;
            return text;
        }

        /// <summary>
        /// Reads what ToText writes. Any text gives a spec: parts it does not know are read as
        /// card names, which Resolve later drops.
        /// </summary>
        internal static DeckSpec Parse(string text)
        {
            var spec = new DeckSpec();
            foreach (string raw in (text ?? "").Split(';'))
            {
                string part = raw.Trim();
                if (part.StartsWith(ItemsTag, StringComparison.Ordinal))
                    spec.Items = ParseList(part.Substring(ItemsTag.Length));
                else if (part.StartsWith(TotemTag, StringComparison.Ordinal))
                {
                    string totem = part.Substring(TotemTag.Length).Trim();
                    spec.Totem = totem.Length > 0 ? totem : null;
                }
                else spec.Cards.AddRange(ParseList(part));
            }
            return spec;
        }

        /// <summary>The prefix and the deck's text in base64, so the code stays one clean line.</summary>
        internal static string Encode(DeckSpec spec) =>
            CodePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(ToText(spec, ",")));

        /// <summary>
        /// The deck in a code, or null for null, empty or any other text, and for a code without
        /// a card, which COPY CODE never makes.
        /// </summary>
        internal static DeckSpec DecodeSpec(string code)
        {
            string text = code?.Trim();
            if (string.IsNullOrEmpty(text) || !text.StartsWith(CodePrefix, StringComparison.Ordinal))
                return null;
            try
            {
                DeckSpec spec = Parse(Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(CodePrefix.Length))));
                return spec.Cards.Count > 0 ? spec : null;
            }
            catch (FormatException) { return null; }
        }
    }
}
