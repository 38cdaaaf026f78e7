/*
 * Shows a modal dialog with a number box and a dial pad, enabling confirmation only for non-blank
 * text and returning the trimmed entry.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace BrateLin.App.Views;

/// <summary>Small shared dialog to enter a phone number or extension via keyboard or dial pad.</summary>
internal static class NumberEntryDialog
{
    public static async Task<string?> ShowAsync(Window owner, string title, string buttonTitle)
    {
        TextBox box = new()
        {
            PlaceholderText = "Rufnummer oder Nebenstelle",
            FontSize = 22,
            FontFamily = new FontFamily("Consolas"),
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) } },
            IsSpellCheckEnabled = false
        };

        DialPad pad = new() { Width = 280, HorizontalAlignment = HorizontalAlignment.Center };
        pad.KeyPressed += (_, key) =>
        {
            // Appends the key and moves the caret to the end so typing continues after it.
            box.Text += key;
            box.SelectionStart = box.Text.Length;
        };

        ContentDialog dialog = new()
        {
            Title = title,
            PrimaryButtonText = buttonTitle,
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            XamlRoot = owner.Content.XamlRoot,
            Content = new StackPanel { Spacing = 16, Children = { box, pad } }
        };

        // Blank input like "  " trims to length 0 and keeps the button disabled.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
        dialog.Opened += (_, _) => box.Focus(FocusState.Programmatic);

        ContentDialogResult result = await dialog.ShowAsync();
        // Any result but Primary, such as the close button, yields null.
        return result == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }
}
