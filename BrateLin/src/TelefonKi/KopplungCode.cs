/*
 * Turns user input into a bare pairing code and formats codes for display. Normalisieren accepts a
 * raw code, a hyphenated code or a link with a code parameter. It strips spaces and hyphens,
 * uppercases the result and then requires exactly Laenge characters from Alphabet. Formatieren
 * builds on it and splits a valid code into two groups of four.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrateLin.TelefonKi
{
    /// <summary>Kurzcode-Format der Geraetekopplung.</summary>
    public static partial class KopplungCode
    {
        /// <summary>Ohne I, L, O und 0/1: am Telefon tippbar, am Monitor ablesbar.</summary>
        public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        public const int Laenge = 8;

        /// <summary>
        /// Zurueck auf den nackten Code, oder null wenn es keiner ist.
        ///
        /// Nimmt Rohcode, Code mit Trennstrich ("ABCD-EFGH") und einen Link mit
        /// code-Parameter an.
        /// </summary>
        public static string? Normalisieren(string? eingabe)
        {
            var roh = (eingabe ?? "").Trim();
            if (roh.Length == 0)
            {
                return null;
            }

            // Only the first code parameter is taken, after ? or &, up to &, # or whitespace, and
            // its percent escapes are decoded. For example, "...?code=abcd-efgh&x=1" yields
            // "abcd-efgh".
            var link = LinkParameter().Match(roh);
            if (link.Success)
            {
                roh = Uri.UnescapeDataString(link.Groups["code"].Value);
            }

            // Separators are removed anywhere and case is folded afterwards, so "abcd efgh"
            // becomes "ABCDEFGH". A letter outside Alphabet, such as O, then rejects the input.
            var code = Trenner().Replace(roh, "").ToUpperInvariant();
            if (code.Length != Laenge || code.Any(c => !Alphabet.Contains(c, StringComparison.Ordinal)))
            {
                return null;
            }
            return code;
        }

        /// <summary>
        /// Mit Trennstrich ("ABCD-EFGH") fuer die Anzeige; ist es kein gueltiger Code,
        /// kommt die Eingabe unveraendert zurueck.
        /// </summary>
        public static string Formatieren(string code)
        {
            var n = Normalisieren(code);
            // Splitting at 4 relies on Normalisieren returning exactly Laenge, which is 8,
            // characters.
            return n is null ? code : $"{n[..4]}-{n[4..]}";
        }

        [GeneratedRegex(@"[?&]code=(?<code>[^&#\s]+)", RegexOptions.IgnoreCase)]
        private static partial Regex LinkParameter();
        [GeneratedRegex(@"[\s\-]")]
        private static partial Regex Trenner();
    }
}
