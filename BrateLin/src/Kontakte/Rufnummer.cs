/*
 * Reduces phone numbers and tel:/sip: URIs to one lookup key. The result is a "+" followed by the
 * country code and digits, or a bare extension of up to six digits, or the trimmed input unchanged
 * when it holds other characters. Empty, anonymous, unknown or digitless input gives null. Anzeige
 * only inserts a space after the default country code.
 */
using System.Text.RegularExpressions;

namespace BrateLin.Kontakte;

/// <summary>Nummern-Normalisierung (Anforderungen Abschnitt Kontakte): Eingabe → kanonische
/// internationale Form <c>+4921181...</c> oder null (unbekannt/ungültig/anonym).
/// Für Auflösung und Suche einheitlich.</summary>
public static class Rufnummer
{
    /// <summary>Standardland für nationalen 0-Start / längere nationale Nummern.</summary>
    public const string StandardLand = "49";

    /// <summary>Nebenstellen (bis 6 Ziffern) bleiben lokal.</summary>
    public const int MaxNebenstelle = 6;

    /// <summary>
    /// Captures the user part of a sip: or sips: URI up to "@", ";" or "&gt;", so
    /// "&lt;sip:0211123@host&gt;" yields "0211123".
    /// </summary>
    private static readonly Regex SipUser = new(@"sips?:([^@;>]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Kanonische Rufnummer oder null.</summary>
    public static string? Kanonisch(string? eingabe, string land = StandardLand)
    {
        if (string.IsNullOrWhiteSpace(eingabe)) return null;
        var roh = eingabe.Trim();
        if (roh.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) roh = roh[4..];
        if (SipUser.Match(roh) is { Success: true } m) roh = m.Groups[1].Value; // sip-URI → Nutzerteil
        roh = roh.Replace("%2B", "+", StringComparison.OrdinalIgnoreCase);
        if (roh.Equals("anonymous", StringComparison.OrdinalIgnoreCase) || roh.Equals("unknown", StringComparison.OrdinalIgnoreCase))
            return null;

        var plus = roh.StartsWith('+');
        // Without a leading "+", parentheses are only separators and the 0 inside "(0)" is kept.
        if (plus) roh = roh.Replace("(0)", "", StringComparison.Ordinal); // +49 (0) 211 → +49211
        var ziffern = new System.Text.StringBuilder(roh.Length);
        foreach (var c in roh)
        {
            if (c is >= '0' and <= '9') ziffern.Append(c);
            else if (c is ' ' or '(' or ')' or '+' or '-' or '.' or '/') continue;
            else return roh; // Buchstaben/Sonderzeichen → nicht normalisierbar, bleibt unverändert
        }
        if (ziffern.Length == 0) return null;
        var num = ziffern.ToString();

        // Zeros after the plus are dropped, so "+0049 211" becomes "+49211".
        if (plus) return "+" + num.TrimStart('0');
        if (num.StartsWith("00", StringComparison.Ordinal))
        {
            // "0049 211 5" becomes "+492115"; "000" leaves no digits and gives null.
            var intl = num[2..].TrimStart('0');
            return intl.Length == 0 ? null : "+" + intl;
        }
        if (num.StartsWith('0'))
        {
            var national = num.TrimStart('0');
            // "0211 5550" becomes "+492115550".
            return national.Length == 0 ? null : "+" + land + national;
        }
        // "12345" stays "12345".
        if (num.Length <= MaxNebenstelle) return num; // Nebenstellen
        // "492115550123" has 12 digits (at least 9), so it becomes "+492115550123"; "4921155" has
        // only 7 and falls through to "+494921155".
        if (num.StartsWith(land, StringComparison.Ordinal) && num.Length >= land.Length + 7)
            return "+" + num; // fehlendes „+"
        return "+" + land + num; // nationale Nummer ohne 0-Start
    }

    /// <summary>Lesbare Darstellung kanonischer Nummern (+49 1234567).</summary>
    public static string Anzeige(string? kanonisch)
    {
        if (string.IsNullOrEmpty(kanonisch) || !kanonisch.StartsWith('+')) return kanonisch ?? "";
        // "+49211555" becomes "+49 211555"; other country codes, and "+49" alone, are returned
        // unchanged.
        if (kanonisch.StartsWith("+" + StandardLand, StringComparison.Ordinal) && kanonisch.Length > 1 + StandardLand.Length)
            return "+" + StandardLand + " " + kanonisch[(1 + StandardLand.Length)..];
        return kanonisch;
    }
}
