/*
 * Shows the signed-in account's phone contacts as a grouped, searchable list with a detail pane,
 * and starts calls from it. Render is the single refresh path: it reads account, contact-book and
 * phone state, updates the status and info bar, rebuilds the grouped list only when the hits
 * differ, restores the selection and fills the detail pane. The selected contact's Id and the
 * dialability flag live in fields, so the event handlers can act between renders. Every way of
 * calling goes through Waehlen, which does nothing unless the last Render found the phone
 * dialable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using BrateLin.Kontakte;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace BrateLin.App.Views;

/// <summary>Telefonkontakte — gruppiert nach Anfangsbuchstaben, mit Freisuche und Spam-Markierung.</summary>
internal sealed partial class ContactsView : UserControl
{
    private readonly AppServices _services;
    private readonly MainWindow _window;
    private IReadOnlyList<Kontakt> _quelle = Array.Empty<Kontakt>();
    /// <summary>
    /// Id of the selected contact, kept by Id so the selection survives list rebuilds; null means
    /// no selection.
    /// </summary>
    private string? _ausgewaehlt;
    /// <summary>
    /// Dialability as of the last Render; Waehlen and List_SelectionChanged use this copy, so it is
    /// only as current as that call.
    /// </summary>
    private bool _waehlbar;
    /// <summary>
    /// True while code sets ItemsSource or SelectedItem, so List_SelectionChanged does not treat
    /// those changes as user choices and clear _ausgewaehlt.
    /// </summary>
    private bool _syncingSelection;

    public ContactsView(AppServices services, MainWindow window)
    {
        _services = services;
        _window = window;
        InitializeComponent();
    }

    private Kontaktbuch Kontakte => _services.Kontakte;

    private Telefonie.Softphone Phone => _services.Phone;

    // ---- Anzeige ----------------------------------------------------------------------------------------

    /// <summary>Listet die Kontakte neu.</summary>
    public void Render()
    {
        // Calling needs a registered phone and no call in progress, even if a call is only ringing
        // or on hold.
        var waehlbar = Phone.Registration.IsRegistered && Phone.Calls.Count == 0;
        var laedt = Kontakte.Zustand == KontaktbuchZustand.Laedt;

        Busy.IsActive = laedt;
        Busy.Visibility = laedt ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = !laedt && _services.Account.IsSignedIn;

        if (!_services.Account.IsSignedIn)
        {
            ShowState(InfoBarSeverity.Informational, "Kontakte stehen nach der Anmeldung bei rufdienst.example zur Verfuegung.");
        }
        else if (Kontakte.Zustand is KontaktbuchZustand.Fehler)
        {
            // With contacts still cached, the error is shown as a failed refresh over the last
            // state rather than a failed load.
            ShowState(
                InfoBarSeverity.Warning,
                Kontakte.Kontakte.Count > 0
                    ? $"Aktualisierung fehlgeschlagen ({Kontakte.Fehler}) - letzter Stand wird angezeigt."
                    : $"Kontakte konnten nicht geladen werden ({Kontakte.Fehler}).");
        }
        else if (!waehlbar && Kontakte.Kontakte.Count > 0)
        {
            ShowState(
                InfoBarSeverity.Informational,
                Phone.Calls.Count > 0
                    ? "Waehrend eines Gespraechs kann kein Kontakt angerufen werden."
                    : "Anrufen ist erst nach der SIP-Registrierung moeglich.");
        }
        else
        {
            StateBar.IsOpen = false;
        }

        var treffer = Kontakte.Suche(SearchBox.Text);
        // With contacts present, the text shows either the total or the hit count, e.g. 3 hits out
        // of 10 contacts gives "3 von 10 Kontakten", plus the time from Stand.
        StatusText.Text = laedt && Kontakte.Kontakte.Count == 0
            ? "Kontakte werden geladen ..."
            : Kontakte.Kontakte.Count == 0
                ? Kontakte.Zustand == KontaktbuchZustand.Leer
                    ? "Keine Kontakte im rufdienst.example-Konto"
                    : "Nur lesend aus rufdienst.example"
                : treffer.Count == Kontakte.Kontakte.Count
                    ? $"{treffer.Count} Kontakte{Stand()}"
                    : $"{treffer.Count} von {Kontakte.Kontakte.Count} Kontakten{Stand()}";

        ListeLeer.Visibility = treffer.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListeLeer.Text = Kontakte.Kontakte.Count == 0 ? "Keine Kontakte" : "Keine Treffer";

        // Neu aufbauen nur wenn sich etwas geaendert hat - sonst flackert das ListView bei jedem Render
        if (!treffer.SequenceEqual(_quelle) || List.ItemsSource is null)
        {
            _quelle = treffer;

            var gruppen = treffer
                .Select(k => new KontaktEintrag(k))
                .GroupBy(e => Buchstabe(e.Kontakt))
                .Select(g => new KontaktGruppe(g.Key, g))
                .ToList();

            // Replacing ItemsSource raises SelectionChanged with no selection; the flag stops that
            // from wiping _ausgewaehlt.
            _syncingSelection = true;
            List.ItemsSource = new CollectionViewSource { Source = gruppen, IsSourceGrouped = true }.View;
            _syncingSelection = false;
        }

        // Auswahl nur behalten, solange der Kontakt noch da ist - bei genau einem Treffer wird er ausgewaehlt
        if (_ausgewaehlt is not null && treffer.All(k => k.Id != _ausgewaehlt))
        {
            _ausgewaehlt = null;
        }

        if (_ausgewaehlt is null && treffer.Count == 1)
        {
            _ausgewaehlt = treffer[0].Id;
        }

        _syncingSelection = true;
        // The entry is looked up again by Id because each rebuild creates new KontaktEintrag
        // objects.
        List.SelectedItem = _ausgewaehlt is null
            ? null
            : List.Items.OfType<KontaktEintrag>().FirstOrDefault(e => e.Kontakt.Id == _ausgewaehlt);
        _syncingSelection = false;

        // Stored before RenderDetail so the call buttons and later handlers agree on the same
        // state.
        _waehlbar = waehlbar;
        RenderDetail(treffer.FirstOrDefault(k => k.Id == _ausgewaehlt), waehlbar);
    }

    /// <summary>Der Anfangsbuchstabe fuer die Gruppierung - alles, was kein Buchstabe ist, zusammen unter '#'.</summary>
    private static string Buchstabe(Kontakt k)
    {
        // An empty sort key falls back to '#', which is not a letter and so also groups under "#".
        var s = k.Sortierschluessel;
        var z = s.Length > 0 ? s[0] : '#';
        // Letters are uppercased invariantly, so "anna" and "Anna" share group "A"; "1&1" or
        // "+49…" go to "#".
        return char.IsLetter(z) ? z.ToString().ToUpperInvariant() : "#";
    }

    /// <summary>Zeigt den ausgewaehlten Kontakt oder, ohne Auswahl, den Leerzustand.</summary>
    private void RenderDetail(Kontakt? kontakt, bool waehlbar)
    {
        if (kontakt is null)
        {
            Detail.Visibility = Visibility.Collapsed;
            DetailLeer.Visibility = Visibility.Visible;
            return;
        }

        Detail.Visibility = Visibility.Visible;
        DetailLeer.Visibility = Visibility.Collapsed;

        var anzeigename = kontakt.Anzeigename;
        DetailName.Text = anzeigename;
        DetailInitialen.Text = Avatare.Initialen(anzeigename);
        DetailAvatar.Background = Avatare.Verlauf(Avatare.Farbe(anzeigename));

        DetailUntertitel.Text = kontakt.Untertitel ?? "";
        DetailUntertitel.Visibility = kontakt.Untertitel is null ? Visibility.Collapsed : Visibility.Visible;

        DetailSpam.Visibility = kontakt.Spam ? Visibility.Visible : Visibility.Collapsed;
        DetailKeineNummer.Visibility = kontakt.Rufnummern.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each row carries the dialability flag, which the template binds to the call button's
        // IsEnabled.
        Nummern.ItemsSource = kontakt.Rufnummern.Select(r => new RufnummerZeile(r, waehlbar)).ToList();
    }

    private string Stand()
    {
        // AktualisiertAm is shown in local time as hours and minutes, e.g. "  ·  Stand 14:05";
        // without it the suffix is empty.
        return Kontakte.AktualisiertAm is { } stand ? $"  ·  Stand {stand.ToLocalTime():HH:mm}" : "";
    }

    private void ShowState(InfoBarSeverity severity, string message)
    {
        StateBar.Severity = severity;
        StateBar.Message = message;
        StateBar.IsOpen = true;
    }

    // ---- Aktionen ---------------------------------------------------------------------------------------

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Render();
    }

    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter calls only when the search leaves exactly one contact and that contact has a main
        // number.
        if (e.Key == VirtualKey.Enter
            && _quelle.Count == 1
            && _quelle[0].Hauptrufnummer is { } nummer)
        {
            Waehlen(nummer.Nummer);
            e.Handled = true;
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded, and this handler never calls Render itself.
        _ = Kontakte.AktualisierenAsync();
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by Render.
        if (_syncingSelection)
        {
            return;
        }

        _ausgewaehlt = (List.SelectedItem as KontaktEintrag)?.Kontakt.Id;
        RenderDetail(_quelle.FirstOrDefault(k => k.Id == _ausgewaehlt), _waehlbar);
    }

    /// <summary>Ein Klick auf den schon ausgewaehlten Eintrag waehlt dessen Hauptnummer.</summary>
    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The first click only selects the entry; a second click on the same entry calls its main
        // number.
        if (e.ClickedItem is KontaktEintrag eintrag
            && eintrag.Kontakt.Id == _ausgewaehlt
            && eintrag.Kontakt.Hauptrufnummer is { } nummer)
        {
            Waehlen(nummer.Nummer);
        }
    }

    private void Anrufen_Click(object sender, RoutedEventArgs e)
    {
        // The number arrives through the button's Tag, which the row template binds to the row's
        // number.
        if (sender is Button { Tag: string nummer })
        {
            Waehlen(nummer);
        }
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string nummer })
        {
            var paket = new DataPackage();
            paket.SetText(nummer);
            Clipboard.SetContent(paket);
        }
    }

    private void Waehlen(string nummer)
    {
        // Blocks Enter, double click and the call buttons while unregistered or in a call.
        if (!_waehlbar)
        {
            return;
        }

        Phone.Dial(nummer);
        // The screen navigates away only when the dial actually produced a call; clearing the
        // search raises TextChanged, which runs Render again.
        if (Phone.Calls.Count > 0)
        {
            // Suche leeren und zurueck zum Softphone
            SearchBox.Text = "";
            _window.Back();
        }
    }
}
