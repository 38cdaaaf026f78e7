/*
 * Builds the twelve keypad buttons in code when the control is constructed and places each in the
 * four-by-three Keys grid declared in markup. Clicking a button raises KeyPressed with that key's
 * text. The key style and the letter brush are read from application resources and shared by every
 * button.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;

namespace BrateLin.App.Views;

internal sealed partial class DialPad : UserControl
{
    /// <summary>
    /// A key's position in this table sets its grid row and column, so reordering moves keys on
    /// screen. An empty Letters string gives a key no second label.
    /// </summary>
    private static readonly (string Digit, string Letters)[][] Rows =
    [
        [("1", ""), ("2", "ABC"), ("3", "DEF")],
        [("4", "GHI"), ("5", "JKL"), ("6", "MNO")],
        [("7", "PQRS"), ("8", "TUV"), ("9", "WXYZ")],
        [("*", ""), ("0", "+"), ("#", "")]
    ];

    /// <summary>
    /// The argument is the key's own text: a digit, "*" or "#".
    /// </summary>
    public event EventHandler<string>? KeyPressed;

    public DialPad()
    {
        // Must run before the loop, because it creates the Keys grid that the buttons are added
        // to.
        InitializeComponent();

        var keyStyle = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["DialKeyStyle"];
        var secondaryBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"];

        for (var r = 0; r < Rows.Length; r++)
        {
            for (var c = 0; c < Rows[r].Length; c++)
            {
                var (key, letters) = Rows[r][c];
                var stack = new StackPanel { VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, Spacing = -2 };
                stack.Children.Add(new TextBlock
                {
                    Text = key,
                    FontSize = key is "*" or "#" ? 30 : 28,
                    FontWeight = FontWeights.Normal,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center
                });
                if (letters.Length > 0)
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = letters,
                        FontSize = 10,
                        CharacterSpacing = 120,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = secondaryBrush,
                        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center
                    });
                }

                var button = new Button
                {
                    Content = stack,
                    Style = keyStyle,
                    Tag = key
                };
                // The lambda captures this iteration's key, so each button reports its own value.
                // For example, the third button of the second row reports "6".
                button.Click += (_, _) => KeyPressed?.Invoke(this, key);
                Grid.SetRow(button, r);
                Grid.SetColumn(button, c);
                Keys.Children.Add(button);
            }
        }
    }
}
