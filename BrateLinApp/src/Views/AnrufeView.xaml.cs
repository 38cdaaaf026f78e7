/*
 * Builds the call history screen from the Anrufliste and Softphone held in AppServices, turning
 * each entry into an AnrufZeile and grouping the rows by day label into AnrufGruppe objects for
 * the nested ItemsControl. Render reads the list, the filter and whether dialing is possible
 * afresh on every call. It always refreshes the summary and empty-state texts, but rebuilds the
 * rows only when something shown in them has changed. Row buttons and menu items carry the number
 * or id in their Tag, which the click handlers read back. Deleting and clearing share one
 * confirmation dialog, while calling back or taking over the number returns to the previous view
 * through MainWindow.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BrateLin.Telefonie;

namespace BrateLin.App.Views;

/// <summary>
/// Anrufliste des Softphones: alle eingehenden, ausgehenden und verpassten Anrufe,
/// gruppiert nach Heute, Gestern und weiter zurueckliegenden Tagen.
/// </summary>
internal sealed partial class AnrufeView : UserControl
{
    private readonly AppServices _services;
    private readonly MainWindow _window;
    /// <summary>
    /// _quelle, _nurVerpasst and _waehlbar record what the current rows were built from, so Render
    /// can skip rebuilding them; _waehlbar also decides whether Rueckruf_Click dials at all.
    /// </summary>
    private IReadOnlyList<Anruflisteneintrag> _quelle = Array.Empty<Anruflisteneintrag>();
    private bool _nurVerpasst;
    private bool _waehlbar;
    private bool _dialogOffen;

    public AnrufeView(AppServices services, MainWindow window)
    {
        _services = services;
        _window = window;
        InitializeComponent();
    }

    private Anrufliste Liste => _services.Anrufliste;

    private Telefonie.Softphone Phone => _services.Phone;

    public void Render()
    {
        IReadOnlyList<Anruflisteneintrag> eintraege = Liste.Eintraege;
        // Dialing is offered only while registered and with no call in progress, and this value is
        // baked into each row's callback button visibility.
        bool waehlbar = Phone.Registration.IsRegistered && Phone.Calls.Count == 0;
        bool nurVerpasst = FilterVerpasst.IsSelected;
        int verpasste = Liste.VerpassteAnrufe;

        Zusammenfassung.Text = eintraege.Count == 0
            ? "Nur auf diesem Geraet gespeichert"
            : verpasste == 0
                ? $"{eintraege.Count} Anrufe auf diesem Geraet"
                : $"{eintraege.Count} Anrufe · {verpasste} verpasst";
        LeerenButton.IsEnabled = eintraege.Count > 0;

        List<Anruflisteneintrag> anzeige = nurVerpasst
            ? eintraege.Where(e => e.IstVerpasst).ToList()
            : eintraege.ToList();

        bool leer = anzeige.Count == 0;
        Leer.Visibility = leer ? Visibility.Visible : Visibility.Collapsed;
        ListeScroller.Visibility = leer ? Visibility.Collapsed : Visibility.Visible;
        LeerTitel.Text = nurVerpasst ? "Keine verpassten Anrufe" : "Keine Anrufe";
        LeerText.Text = nurVerpasst
            ? "Alle eingehenden Anrufe wurden angenommen."
            : "Ein- und ausgehende Anrufe dieses Geraets erscheinen hier.";

        // Solange weder Eintraege noch Filter noch Waehlbarkeit sich geaendert haben, bleiben die
        // Zeilen-Viewmodels bestehen.
        if (anzeige.SequenceEqual(_quelle) && nurVerpasst == _nurVerpasst && waehlbar == _waehlbar && Gruppen.ItemsSource != null)
        {
            // The ItemsSource check forces the first build: _quelle starts empty, so an empty list
            // would otherwise match it and the template would never receive a source.
            return;
        }

        _quelle = anzeige;
        _nurVerpasst = nurVerpasst;
        _waehlbar = waehlbar;
        // One shared moment for all rows, so every entry is compared with the same today when its
        // day label is chosen; GroupBy keeps the groups in the order their first entry appears in
        // the list.
        DateTimeOffset jetzt = DateTimeOffset.Now;
        Gruppen.ItemsSource = anzeige
            .Select(e => new AnrufZeile(e, waehlbar, jetzt))
            .GroupBy(z => z.Tag)
            .Select(gruppe => new AnrufGruppe(gruppe.Key, gruppe.ToList()))
            .ToList();
    }

    private void Filter_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args) => Render();

    private void Rueckruf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string nummer && _waehlbar)
        {
            Phone.Dial(nummer);
            // Leave the view only when dialing actually produced a call; otherwise the user stays
            // on the list.
            if (Phone.Calls.Count > 0)
            {
                _window.Back();
            }
        }
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string nummer)
        {
            var paket = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            paket.SetText(nummer);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(paket);
        }
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string nummer)
        {
            Phone.CallbackNumber = nummer;
            _window.Back();
        }
    }

    private async void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the Guid string from AnrufZeile.Id; the confirmation appears only after it
        // parses, and a declined dialog leaves the entry untouched.
        if (sender is MenuFlyoutItem item
            && item.Tag is string tag
            && Guid.TryParse(tag, out Guid id)
            && await BestaetigenAsync("Eintrag loeschen", "Der Eintrag wird nur aus der Liste auf diesem Geraet entfernt.", "Loeschen"))
        {
            Liste.Entfernen(id);
        }
    }

    private async void Leeren_Click(object sender, RoutedEventArgs e)
    {
        if (await BestaetigenAsync("Anrufliste leeren", "Alle Eintraege der Anrufliste auf diesem Geraet werden entfernt.", "Leeren"))
        {
            Liste.Leeren();
        }
    }

    private async Task<bool> BestaetigenAsync(string titel, string text, string aktion)
    {
        // Returns false, as if cancelled, while another dialog is open or while the control is not
        // attached to a XAML root.
        if (_dialogOffen || XamlRoot == null) // Nur ein Dialog zur gleichen Zeit.
        {
            return false;
        }

        _dialogOffen = true;
        try
        {
            // Close is the default button, so pressing Enter cancels instead of deleting.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = titel,
                Content = text,
                PrimaryButtonText = aktion,
                CloseButtonText = "Abbrechen",
                DefaultButton = ContentDialogButton.Close
            };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally
        {
            // Reset in finally so that a failing ShowAsync cannot block every later confirmation.
            _dialogOffen = false;
        }
    }
}
