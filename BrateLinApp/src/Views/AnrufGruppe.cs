/*
 * AnrufGruppe holds the call list rows (AnrufZeile) that share one day label. The label in Tag is
 * the key AnrufeView groups by, so rows with equal labels land in one AnrufGruppe.
 */

namespace BrateLin.App.Views;

/// <summary>Ein Tag der Anrufliste.</summary>
internal sealed class AnrufGruppe
{
    public AnrufGruppe(string tag, List<AnrufZeile> zeilen)
    {
        Tag = tag;
        Zeilen = zeilen;
    }

    public string Tag { get; }

    public IReadOnlyList<AnrufZeile> Zeilen { get; }
}
