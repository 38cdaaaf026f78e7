/*
 * Derives avatar visuals from a name: up to two initials and a palette colour picked by a hash of
 * its characters. It also provides a diagonal gradient brush and theme colour lookups.
 */
using System.Linq;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

using Windows.UI;

namespace BrateLin.App.Views;

internal static class Avatare
{
    // Akzentton zufällig, aber je Name fest — kein flackerndes Vorher-Nachher.
    private static readonly Color[] Palette =
    [
        Color.FromArgb(255, 89, 140, 242),   // Blau
        Color.FromArgb(255, 242, 115, 89),   // Rot
        Color.FromArgb(255, 51, 179, 153),   // Smaragd
        Color.FromArgb(255, 217, 140, 51),   // Orange
        Color.FromArgb(255, 153, 115, 230),  // Violett
        Color.FromArgb(255, 230, 102, 166),  // Magenta
    ];

    /// <summary>
    /// Initials come from the first and last words that start with a letter. For example, anna von
    /// berg gives AB, 42 Müller gives M, and a name with no such word gives an empty string.
    /// </summary>
    public static string Initialen(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }
        // Nur Wörter, die mit einem Buchstaben beginnen, liefern Initialen.
        var woerter = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0])).ToList();
        if (woerter.Count == 0)
        {
            return "";
        }
        return woerter.Count == 1
            ? char.ToUpperInvariant(woerter[0][0]).ToString()
            : char.ToUpperInvariant(woerter[0][0]) + char.ToUpperInvariant(woerter[^1][0]).ToString();
    }

    /// <summary>Der Akzentton eines Namens — stabil über die Zeichen, unabhängig vom String-Hash.</summary>
    public static Color Farbe(string name)
    {
        var hash = 0;
        foreach (var rune in name.EnumerateRunes())
        {
            // The hash wraps on overflow, and the mask clears the sign bit so the modulo index is
            // never negative. For example, Ab gives 65, then 65*31+98 = 2113, and 2113 % 6 = 1,
            // the second entry; an empty name picks the first.
            hash = unchecked((hash * 31) + rune.Value) & 0x7fffffff;
        }
        return Palette[hash % Palette.Length];
    }

    /// <summary>
    /// The gradient runs diagonally from top left to bottom right in the same colour, fading from
    /// alpha 230 to 150.
    /// </summary>
    public static LinearGradientBrush Verlauf(Color farbe) => new()
    {
        StartPoint = new Windows.Foundation.Point(0, 0),
        EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops =
        {
            new GradientStop { Color = Color.FromArgb(230, farbe.R, farbe.G, farbe.B), Offset = 0 },
            new GradientStop { Color = Color.FromArgb(150, farbe.R, farbe.G, farbe.B), Offset = 1 },
        },
    };

    /// <summary>Die Farbe eines Theme-Pinsels aus den App-Ressourcen.</summary>
    public static Color Themenfarbe(string key) =>
        ((SolidColorBrush)Application.Current.Resources[key]).Color;

    /// <summary>Der Windows-Akzentton — folgt der Systemeinstellung.</summary>
    public static Color Akzent => (Color)Application.Current.Resources["SystemAccentColor"];

    public static Color Grau => Colors.Gray;
}
