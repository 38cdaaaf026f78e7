/*
 * Shows the phone log as a list and copies it to the clipboard. Render takes a snapshot, so the
 * list stays fixed until Render runs again. The copy button reads the log anew, so it can include
 * lines added since the last Render.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BrateLin.App.Views;

internal sealed partial class LogView : UserControl
{
    private readonly AppServices _services;

    public LogView(AppServices services)
    {
        _services = services;
        InitializeComponent();
    }

    public void Render()
    {
        var zeilen = _services.Phone.Log.ToList();
        List.ItemsSource = zeilen;
        // The count comes from the snapshot, so it always matches the shown list.
        Zusammenfassung.Text = $"{zeilen.Count} Zeilen, neueste oben; " +
                               "SIP-Kern und Konto, ohne Zugangsdaten";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(string.Join(Environment.NewLine, _services.Phone.Log));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
    }
}
