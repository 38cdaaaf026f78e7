/*
 * The ringtone key an incoming call brings: only short keys of letters, digits, '-' and '_' are
 * taken, anything else plays the standard tone.
 */
namespace BrateLin.Telefonie;

public static class Klingelton
{
    public const string Standard = "standard";

    /// <summary>Der Schluessel in Kleinschreibung, oder null fuer den Standard.</summary>
    public static string? Bereinigen(string? key)
    {
        var k = key?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(k) || k.Length > 32 || !k.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return null;
        return k;
    }

    public static string Name(string? key) => key ?? Standard;
}
