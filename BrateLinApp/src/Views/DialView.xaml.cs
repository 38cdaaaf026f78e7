/*
 * The dial tab's code-behind rebuilds its display from the softphone core, the account and the
 * call list whenever Render runs. Every edit of the number field raises TextChanged, which calls
 * Render again, so keypad presses, backspace and clearing all refresh the whole view. KannWaehlen
 * is the single gate for starting a call, and the call button, the dial request, the callback
 * buttons and Enter all check it. Cached copies of the last built outgoing-number options and
 * recent-call rows let repeated renders skip rebuilding controls that have not changed. Enter,
 * Waehlen and the call button all end in Call_Click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BrateLin.Sip;
using BrateLin.Telefonie;
using BrateLin.TelefonKi;

namespace BrateLin.App.Views;

/// <summary>
/// Der Waehltastatur-Tab: Nummer eingeben und anrufen. Eingaben von aussen nutzen <see cref="Anhaengen"/>,
/// <see cref="Ruecktaste"/>, <see cref="Leeren"/> und <see cref="Waehlen"/>.
///
/// Oben zeigt eine Karte den Stand der Anmeldung, darunter stehen ein vorbelegter Waehlauftrag und die Wahl der ausgehenden
/// Rufnummer. Unten steht der Block "Letzte Anrufe" (die letzten acht Eintraege der Anrufliste): Der Knopf am Eintrag ruft
/// direkt zurueck, "Alle Anrufe" oeffnet die ganze Liste.
/// </summary>
internal sealed partial class DialView : UserControl
{
    /// <summary>
    /// Render is not called here, so the controls keep their XAML defaults (call button disabled,
    /// cards and combo collapsed) until a caller renders the view.
    /// </summary>
    public DialView(AppServices services, MainWindow window)
    {
        _services = services;
        _window = window;
        InitializeComponent();
    }

    /// <summary>Wie viele letzte Anrufe der Waehltastatur angezeigt werden (der vollstaendige Verlauf liegt unter "Anrufe").</summary>
    private const int LetzteAnzahl = 8;

    /// <summary>
    /// These supply the phone core, the account and the call list, and the window is used only for
    /// navigation.
    /// </summary>
    private readonly AppServices _services;
    private readonly MainWindow _window;

    // Abbild der zuletzt eingebauten Auswahlliste, um beim Neu-Rendern nicht unnoetig zu Fuellen.
    private IReadOnlyList<AusgehendeRufnummer> _cliOptionen = [];
    /// <summary>
    /// This flag is true while the combo is rebuilt, so selection changes raised by Items.Clear and
    /// by setting SelectedIndex are not written back to the phone.
    /// </summary>
    private bool _cliFilling;

    // Abbild der zuletzt eingebauten Eintraege, damit wiederholtes Rendern nur neu baut, wo sich etwas aendert.
    private IReadOnlyList<Anruflisteneintrag> _letzteQuelle = [];
    /// <summary>
    /// This holds the dial permission the cached rows were built with, because each row captures it
    /// and a change must force a rebuild even when the entries are the same.
    /// </summary>
    private bool _letzteWaehlbar;

    /// <summary>
    /// These getters read through to the services on every access, so they always use the instances
    /// the services currently hold.
    /// </summary>
    private Telefonie.Softphone Phone => _services.Phone;
    private TelefonKiAccount Account => _services.Account;

    /// <summary>Ob ein neuer Anruf beginnen darf: registriert und noch kein Gespraech aktiv.</summary>
    private bool KannWaehlen => Phone.Registration.IsRegistered && Phone.Calls.Count == 0;

    /// <summary>
    /// Die Anzeige als Abbild des Softphone-Kerns aufbauen; eine vorgemerkte Rueckrufnummer wird dabei ins Zielfeld uebernommen.
    /// </summary>
    public void Render()
    {
        // The callback number is cleared after it is taken over, so it fills the field once and
        // does not overwrite later user edits on each render.
        if (Phone.CallbackNumber is { } rueckruf)
        {
            NumberBox.Text = rueckruf;
            Phone.CallbackNumber = null;
        }

        RenderAccount();
        RenderAnrufHinweis();
        RenderWaehlauftrag();
        RenderAusgehendeRufnummer();
        RenderLetzte();

        // Only the trimmed text counts as a target, but the backspace button uses the raw length,
        // so for "  " the call button is disabled, the hint asks for a number and backspace still
        // shows.
        var hatZiel = NumberBox.Text.Trim().Length > 0;
        CallButton.IsEnabled = hatZiel && KannWaehlen;
        // "Nicht registriert" takes priority over everything else, and a registered phone with a
        // target shows "Anrufen (Enter)" even while an active call keeps the button disabled.
        CallHint.Text = !Phone.Registration.IsRegistered ? "Nicht registriert" : hatZiel ? "Anrufen (Enter)" : "Rufnummer eingeben oder tippen";
        BackspaceButton.Visibility = NumberBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Den Kasten des vorbelegten Waehlauftrags (Quelle, Ziel, Name, Hinweis) zeigen oder ausblenden.</summary>
    private void RenderWaehlauftrag()
    {
        if (Phone.WaehlauftragVorbelegung is not { } vorbelegung)
        {
            WaehlauftragCard.Visibility = Visibility.Collapsed;
            return;
        }
        var waehlbar = KannWaehlen;
        WaehlauftragCard.Visibility = Visibility.Visible;
        WaehlauftragTitel.Text = vorbelegung.Auftrag.Quelle is { } quelle ? $"Waehlauftrag aus {quelle}" : "Waehlauftrag";
        WaehlauftragNummer.Text = vorbelegung.Auftrag.ZielNummer;
        WaehlauftragName.Text = vorbelegung.Auftrag.Anzeigename ?? "";
        WaehlauftragName.Visibility = vorbelegung.Auftrag.Anzeigename is null ? Visibility.Collapsed : Visibility.Visible;
        WaehlauftragHinweis.Text = vorbelegung.Hinweis;
        // The spinner shows only for an automatic request that cannot dial yet, for example while
        // a call is active, while a manual request just gets a disabled button.
        var busy = vorbelegung.Automatisch && !waehlbar;
        WaehlauftragBusy.IsActive = busy;
        WaehlauftragBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        WaehlauftragAnrufen.IsEnabled = waehlbar;
    }

    /// <summary>Die Auswahlliste der ausgehenden Rufnummer abbilden - sichtbar erst, wenn wirklich eine Wahl besteht; das Abbild wird nur neu aufgebaut, wo es sich geaendert hat.</summary>
    private void RenderAusgehendeRufnummer()
    {
        var optionen = Phone.AusgehendeRufnummerOptionen;
        // With zero or one option there is no choice, so the combo is hidden and the cached
        // options are left as they were.
        if (optionen.Count <= 1)
        {
            CliCombo.Visibility = Visibility.Collapsed;
            return;
        }
        CliCombo.Visibility = Visibility.Visible;
        // IndexOf gives -1 when the current number is not among the options, and Math.Max turns
        // that into 0, so the first option appears selected without being written to the phone.
        var aktuellerIndex = Math.Max(0, optionen.ToList().IndexOf(Phone.AusgehendeRufnummer));
        // The rebuild is skipped only when the options are the same element by element and the
        // selection already matches.
        if (optionen.SequenceEqual(_cliOptionen) && CliCombo.SelectedIndex == aktuellerIndex) return;
        _cliFilling = true;
        try
        {
            // The cache is updated before the items are added, so CliCombo_Changed maps indexes
            // onto the same list the combo shows.
            _cliOptionen = optionen;
            CliCombo.Items.Clear();
            foreach (var option in optionen)
                CliCombo.Items.Add(option.Art == AusgehendeRufnummerArt.Standard
                    ? AusgehendeRufnummer.StandardTitel(Account.AusgehendeRufnummern)
                    : option.Titel);
            CliCombo.SelectedIndex = aktuellerIndex;
        }
        finally
        {
            _cliFilling = false;
        }
    }

    /// <summary>Den Stand der Anmeldung zeigen - der Knopf der Karte fuehrt zur Anmeldung oder zu den Einstellungen.</summary>
    private void RenderAccount()
    {
        // The title is the extension title when the settings come from TelefonKi and the account
        // has an extension, then the settings' display address if the settings are complete, then
        // the email or "telefon.ki" when signed in, and otherwise "Nicht angemeldet".
        var (settings, phase) = (Phone.Settings, Account.Phase);
        AccountTitle.Text = Account.Nebenstelle is { } nebenstelle && settings.Source == SipSettingsSource.TelefonKi
            ? nebenstelle.Titel
            : (settings.IsComplete ? settings.DisplayAddress : (Account.IsSignedIn ? Account.Email ?? "telefon.ki" : "Nicht angemeldet"));
            // When the session has expired and the settings are complete, the lowercased
            // registration text is put in front, so SIP state and login state show together.
            AccountSubtitle.Text = phase switch
            {
                AccountPhase.SigningIn => "Anmeldung bei telefon.ki ...",
                AccountPhase.Provisioning => "Nebenstelle wird eingerichtet ...",
                AccountPhase.Blocked blockiert => blockiert.Message,
                AccountPhase.SessionExpired => (settings.IsComplete ? $"SIP {Phone.Registration.Text.ToLowerInvariant()} - " : "") + "telefon.ki-Anmeldung abgelaufen",
                _ => settings.IsComplete
                    ? (Phone.Registration.IsRegistered ? "Bereit fuer Anrufe" : Phone.Registration.Text)
                    : "Mit telefon.ki anmelden, um die Nebenstelle einzurichten",
            };
        AccountBusy.IsActive = phase.IsBusy;
        AccountBusy.Visibility = phase.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        // The do-not-disturb pill shows only when the settings are complete.
        DndPill.Visibility = Phone.NichtStoeren && settings.IsComplete ? Visibility.Visible : Visibility.Collapsed;

        // Bei abgelaufener Sitzung fuehrt die Karte zur erneuten Anmeldung, sonst zu den Einstellungen oder zur Anmeldung.
        var angemeldet = settings.IsComplete || Account.IsSignedIn;
        AccountAction.Content = phase is AccountPhase.SessionExpired ? "Erneut anmelden" :
            angemeldet ? "Einstellungen" : "Anmelden";
        // The glyph is chosen from the brush key rather than from the phase, so icon and colour
        // always agree, and violet and gray fall back to the phone glyph.
        var statusKey = StatusBrushKey(phase);
        StatusKreis.Background = (Brush)Application.Current.Resources[statusKey];
        StatusIcon.Glyph = statusKey switch
        {
            "EvviniaGreenBrush" => Phone.NichtStoeren ? "\uE7ED" : "\uE717",
            "EvviniaRedBrush" => "\uE783",
            "EvviniaOrangeBrush" => "\uE895",
            _ => "\uE717",
        };
    }

    /// <summary>Den Status-Knopf einfaerben: rot bei Sperre oder Fehler, orange im Aufbau, gruen erreichbar, violett bei Nicht stoeren, sonst grau.</summary>
    private string StatusBrushKey(AccountPhase phase) => phase switch
    {
        AccountPhase.Blocked => "EvviniaRedBrush",
        _ when phase.IsBusy || phase is AccountPhase.SessionExpired => "EvviniaOrangeBrush",
        _ => Phone.Registration switch
        {
            Sip.RegistrationState.Registered => Phone.NichtStoeren ? "EvviniaVioletBrush" : "EvviniaGreenBrush",
            Sip.RegistrationState.Registering => "EvviniaOrangeBrush",
            Sip.RegistrationState.Failed => "EvviniaRedBrush",
            _ => "EvviniaGrayBrush",
        },
    };

    /// <summary>Den aktiven Hinweis eines vom Server gemeldeten Anruf-Fehlschlags zeigen und nach dem Schliessen verwerfen.</summary>
    private void RenderAnrufHinweis()
    {
        // Without a hint the bar is both closed and collapsed, so it takes no space in the stack.
        if (Phone.AnrufHinweis is not { } hinweis)
        {
            AnrufFehlerInfoBar.IsOpen = false;
            AnrufFehlerInfoBar.Visibility = Visibility.Collapsed;
            return;
        }
        AnrufFehlerInfoBar.Title = hinweis.Titel;
        AnrufFehlerInfoBar.Message = hinweis.Gegenstelle;
        AnrufFehlerInfoBar.Visibility = Visibility.Visible;
        AnrufFehlerInfoBar.IsOpen = true;
    }

    /// <summary>Den Hinweis zum gemeldeten Anruf-Fehlschlag schliessen und verwerfen.</summary>
    private void AnrufFehlerInfoBar_CloseButtonClick(InfoBar sender, object args)
    {
        // Rendering again reads Phone.AnrufHinweis after closing, so the bar shows what the core
        // still holds instead of simply being hidden.
        Phone.AnrufHinweisSchliessen();
        RenderAnrufHinweis();
    }

    /// <summary>
    /// Eine Zeile pro aktuellem Eintrag der Anrufliste als ItemsControl-Inhalt; ein Abbild des zuletzt
    /// gebauten Satzes verhindert, dass wiederholtes Rendern die ganze Liste jedes Mal ersetzt.
    /// </summary>
    private void RenderLetzte()
    {
        var eintraege = _services.Anrufliste.Eintraege;
        var waehlbar = KannWaehlen;
        // This keeps the first eight entries in the order the call list stores them.
        var aktuelle = eintraege.Take(LetzteAnzahl).ToList();
        LetzteLeer.Visibility = aktuelle.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The ItemsSource check makes the first call build the list even when there are no
        // entries, because the empty cache would otherwise match.
        if (aktuelle.SequenceEqual(_letzteQuelle) && waehlbar == _letzteWaehlbar && LetzteListe.ItemsSource is not null) return;
        _letzteQuelle = aktuelle;
        _letzteWaehlbar = waehlbar;
        var jetzt = DateTimeOffset.Now; // Alle Zeilen beziehen ihre Zeitangabe auf denselben Zeitpunkt.
        LetzteListe.ItemsSource = aktuelle.Select(e => new AnrufZeile(e, waehlbar, jetzt)).ToList();
    }

    /// <summary>Ein Zeichen ans Zielfeld anhaengen und den Cursor ans Ende setzen.</summary>
    public void Anhaengen(char zeichen)
    {
        // Changing the text raises TextChanged and thus Render, and the cursor is moved to the end
        // so typing continues after the appended digit.
        NumberBox.Text += zeichen;
        NumberBox.SelectionStart = NumberBox.Text.Length;
    }

    /// <summary>Wie die Anrufen-Schaltflaeche waehlen, sofern sie gerade aktiv ist.</summary>
    public bool Waehlen()
    {
        // This relies on IsEnabled as set by the last Render, so it uses the same rule as the
        // button, with a target and KannWaehlen.
        if (!CallButton.IsEnabled) return false;
        Call_Click(this, new RoutedEventArgs());
        return true;
    }

    /// <summary>Das letzte Zeichen des Zielfelds loeschen.</summary>
    public bool Ruecktaste()
    {
        if (NumberBox.Text.Length == 0) return false;
        // The empty case returns above, so removing the last character cannot fail, and false
        // tells the caller that nothing changed.
        NumberBox.Text = NumberBox.Text[..^1];
        NumberBox.SelectionStart = NumberBox.Text.Length;
        return true;
    }

    /// <summary>Das Zielfeld leeren.</summary>
    public bool Leeren()
    {
        if (NumberBox.Text.Length == 0) return false;
        NumberBox.Text = "";
        return true;
    }

    /// <summary>Der Knopf der Anmelde-Karte: bei abgelaufener Sitzung zur Anmeldung, angemeldet zu den Einstellungen, sonst zur Anmeldung.</summary>
    private void AccountCard_Click(object sender, RoutedEventArgs e)
    {
        // This checks the phases in the same order RenderAccount uses for the button label, so the
        // target always matches the text shown.
        if (Account.Phase is AccountPhase.SessionExpired)
        {
            _window.Show(Page.Login);
            return;
        }
        if (Phone.Settings.IsComplete || Account.IsSignedIn)
        {
            _window.Show(Page.Einstellungen);
            return;
        }
        _window.Show(Page.Login);
    }

    /// <summary>"Alle Anrufe" - die ganze Anrufliste oeffnen.</summary>
    private void AlleAnrufe_Click(object sender, RoutedEventArgs e) => _window.Show(Page.Anrufe);

    /// <summary>Der Rueckruf-Knopf einer Zeile ruft die Nummer aus Control.Tag direkt an, wenn gerade gewaehlt werden darf.</summary>
    private void Rueckruf_Click(object sender, RoutedEventArgs e)
    {
        // The tag is the row's number, and a missing or non-string tag does nothing. KannWaehlen
        // is checked again here because row visibility was built from the cached permission.
        if (sender is Button { Tag: string ziel } && KannWaehlen) Phone.Dial(ziel);
    }

    /// Den vorbelegten Waehlauftrag anrufen.
    private void WaehlauftragAnrufen_Click(object sender, RoutedEventArgs e) => Phone.WaehleVorbelegung();

    /// "Verwerfen" - den offenen Waehlauftrag entfernen.
    private void WaehlauftragVerwerfen_Click(object sender, RoutedEventArgs e) => Phone.VerwerfeVorbelegung();

    /// <summary>
    /// Eine Taste des Tastenfelds ins Zielfeld uebernehmen.
    /// </summary>
    private void Pad_KeyPressed(object sender, string key) => Anhaengen(key[0]);

    /// <summary>Die Ruecktaste-Schaltflaeche neben dem Zielfeld.</summary>
    private void Backspace_Click(object sender, RoutedEventArgs e) => Ruecktaste();

    /// <summary>Jede Aenderung der Texteingabe aktualisiert Anzeige und Anrufen-Schaltflaeche.</summary>
    private void NumberBox_TextChanged(object sender, TextChangedEventArgs e) => Render();

    /// <summary>Die ausgehende Rufnummer in der Auswahlliste gewaehlt - uebernehmen.</summary>
    private void CliCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // This ignores changes made while the combo is filled, the -1 raised when it is cleared
        // and any index beyond the cached options.
        if (_cliFilling || CliCombo.SelectedIndex < 0 || CliCombo.SelectedIndex >= _cliOptionen.Count) return;
        Phone.SetAusgehendeRufnummer(_cliOptionen[CliCombo.SelectedIndex]);
    }

    /// <summary>Enter im Zielfeld loest dieselbe Aktion wie die Anrufen-Schaltflaeche aus, wenn gerade angerufen werden darf.</summary>
    private void NumberBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // When the button is disabled, Enter is left unhandled and passes on to other handlers.
        if (e.Key != Windows.System.VirtualKey.Enter || !CallButton.IsEnabled) return;
        Call_Click(sender, e);
        e.Handled = true;
    }

    /// <summary>Die Anrufen-Schaltflaeche - nur aktiv mit Ziel und wenn gerade gewaehlt werden darf.</summary>
    private void Call_Click(object sender, RoutedEventArgs e)
    {
        // The number is dialled as typed, untrimmed, and only the emptiness check trims.
        var ziel = NumberBox.Text;
        if (ziel.Trim().Length == 0) return;
        Phone.Dial(ziel);
        // The field is cleared only when a call actually exists after dialling, so a failed dial
        // keeps the number for another try, and clearing it triggers Render through TextChanged.
        if (Phone.Calls.Count > 0) NumberBox.Text = "";
    }
}
