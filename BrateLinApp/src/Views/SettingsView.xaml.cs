/*
 * Keeps the settings page in step with the app's services: each `Render` call reads the account,
 * the phone, the update service and the autostart state, then writes them into the named XAML
 * elements. The constructor only wires the audio picker, which refills its two combos each time
 * the control loads. The toggle handlers compare the switch with the stored value before writing,
 * so when `Render` sets `IsOn` nothing is written back. Nothing here re-renders after sign-out or
 * setup, so the account section changes only on the next `Render`. Dialogs open on this control's
 * `XamlRoot`.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using BrateLin.App.Platform;
using BrateLin.TelefonKi;
using BrateLin.Telefonie;
using BrateLin.Update;

namespace BrateLin.App.Views;

/// <summary>
/// Settings: device ID, account, audio devices, behaviour, versions, stop, update check.
/// </summary>
internal sealed partial class SettingsView : UserControl
{
    private readonly AppServices _services;
    private readonly MainWindow _window;
    private readonly AudioDevicePicker _audio;

    private Telefonie.Softphone Phone => _services.Phone;
    private TelefonKiAccount Account => _services.Account;

    public SettingsView(AppServices services, MainWindow window)
    {
        _services = services;
        _window = window;
        InitializeComponent();
        // Built after `InitializeComponent`, because `PlaybackCombo` and `CaptureCombo` exist only
        // once the XAML is loaded.
        _audio = new AudioDevicePicker(services, PlaybackCombo, CaptureCombo);
        // `Loaded` fires each time the control enters the visual tree, so the device list is
        // refreshed every time the page is opened.
        Loaded += (_, _) => _audio.Fill();
    }

    public void Render()
    {
        RenderAccount();
        // Setting `IsOn` raises `Toggled`, but the handler then finds the stored value equal to
        // the switch and writes nothing.
        WaehlauftragSofortSwitch.IsOn = _services.WaehlauftragSofort;
        NichtStoerenSwitch.IsOn = _services.NichtStoeren;
        AutostartSwitch.IsOn = Autostart.IsEnabled;
        VersionText.Text = _services.Device.AppVersion;
        PjText.Text = Phone.PjVersion;
        SipStatusText.Text = Phone.Registration.Text;
        RenderUpdate();
        // Only the first 8 characters are shown, so a 12-character ID shows its first 8 and an ID
        // of 8 or fewer shows in full.
        DeviceIdText.Text = Account.DeviceId.Length > 8 ? Account.DeviceId[..8] : Account.DeviceId;
    }

    /// <summary>
    /// Account section: signed in = E-Mail, number + device, last setup, status, import-now,
    /// sign-out; signed out = a sign-in button. Shows the extra rows only while signed in /
    /// in a recovery phase.
    /// </summary>
    private void RenderAccount()
    {
        var phase = Account.Phase;
        // SessionExpired still shows the account rows.
        var inAccount = Account.IsSignedIn || phase is AccountPhase.SessionExpired;
        AccountRows.Visibility = inAccount ? Visibility.Visible : Visibility.Collapsed;
        SignedOutRows.Visibility = inAccount ? Visibility.Collapsed : Visibility.Visible;
        // Signed-out users see only the sign-in button; the hidden account rows keep their old
        // texts.
        if (!inAccount)
        {
            return;
        }

        EmailText.Text = Account.Email ?? "-";
        var ne = Account.Nebenstelle;
        NebenstelleRow.Visibility = ne == null ? Visibility.Collapsed : Visibility.Visible;
        // The status row follows the extension row, so both appear only when an extension exists.
        NebenstelleStatusRow.Visibility = NebenstelleRow.Visibility;
        TarifRow.Visibility = ne is { MobilFlat: true } ? Visibility.Visible : Visibility.Collapsed;
        if (ne != null)
        {
            NebenstelleTitel.Text = ne.Titel;
            // With a `Rufnummer` the line reads "`Nummer` - `Rufnummer`"; without one only
            // `Nummer` is shown.
            NebenstelleNummer.Text = ne.Rufnummer is { } r ? $"{ne.Nummer} - {r}" : ne.Nummer;
            NebenstelleStatus.Text = ne.IstAktiv ? "aktiv" : ne.Status;
        }

        var status = Account.Status;
        GeraeteRow.Visibility = status == null ? Visibility.Collapsed : Visibility.Visible;
        if (status != null)
        {
            // Counts only devices whose `IstAktiv` is true, so a list of three with one inactive
            // shows "2 aktiv".
            GeraeteText.Text = $"{status.Geraete.Count(g => g.IstAktiv)} aktiv";
        }

        ProvisioniertRow.Visibility = phase is AccountPhase.Ready && Account.LastProvisionedAt is { }
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The text is set whenever a time exists, but the row above shows it only in the `Ready`
        // phase.
        if (Account.LastProvisionedAt is { } last)
        {
            ProvisioniertText.Text = last.ToLocalTime().ToString("g");
        }

        // `Blocked` brings its own message, and phases with no case give empty text, which hides
        // the whole row below.
        var (text, busy) = phase switch
        {
            AccountPhase.SigningIn or AccountPhase.Provisioning => ("Nebenstelle wird eingerichtet ...", true),
            AccountPhase.Blocked b => (b.Message, false),
            AccountPhase.SessionExpired => ("Anmeldung abgelaufen - bitte neu anmelden.", false),
            _ => ("", false),
        };
        PhaseRow.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        PhaseText.Text = text;
        PhaseBusy.IsActive = busy;
        PhaseBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        var expired = phase is AccountPhase.SessionExpired;
        // An expired session swaps the setup button for a re-login button that opens the login
        // page.
        ReloginButton.Visibility = expired ? Visibility.Visible : Visibility.Collapsed;
        ReprovisionButton.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;
        // While the phase reports busy, setup and sign-out are both disabled so they cannot start
        // during a running step.
        ReprovisionButton.IsEnabled = !phase.IsBusy;
        SignOutButton.IsEnabled = !phase.IsBusy;
    }

    private void Login_Click(object sender, RoutedEventArgs e) => _window.Show(Page.Login);

    /// <summary>
    /// Starts setup with the reason "manuell" and returns at once; progress appears through `Phase`
    /// on later renders.
    /// </summary>
    private void Reprovision_Click(object sender, RoutedEventArgs e)
        => _ = Account.ProvisionAsync("manuell", CancellationToken.None);

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Von voip-dienst.example abmelden?",
            Content = "Das Geraet wird in voip-dienst.example abgemeldet; die SIP-Zugangsdaten werden vom "
                      + "Geraet geloescht. Andere Geraete bleiben angemeldet.",
            PrimaryButtonText = "Abmelden und Geraet entfernen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Only the primary button signs out; Close or dismissing the dialog does nothing.
            await Account.SignOutAsync();
        }
    }

    private void WaehlauftragSofort_Toggled(object sender, RoutedEventArgs e)
    {
        // The guard skips the echo when `Render` sets the switch to the stored value.
        if (_services.WaehlauftragSofort != WaehlauftragSofortSwitch.IsOn)
        {
            _services.WaehlauftragSofort = WaehlauftragSofortSwitch.IsOn;
            if (WaehlauftragSofortSwitch.IsOn)
            {
                // Reconsider the queue right away when the setting is switched on.
                Phone.Waehlauftraege.AktivGeworden();
            }
        }
    }

    private void PlaybackCombo_Changed(object sender, SelectionChangedEventArgs e) => _audio.PlaybackChanged();
    private void CaptureCombo_Changed(object sender, SelectionChangedEventArgs e) => _audio.CaptureChanged();

    private void NichtStoeren_Toggled(object sender, RoutedEventArgs e)
    {
        if (_services.NichtStoeren != NichtStoerenSwitch.IsOn)
        {
            _services.NichtStoeren = NichtStoerenSwitch.IsOn;
        }
    }

    private void Autostart_Toggled(object sender, RoutedEventArgs e)
    {
        // Returns when the registry state already matches, which also covers the re-entry caused
        // by the reset in the else branch.
        if (Autostart.IsEnabled == AutostartSwitch.IsOn)
        {
            return;
        }

        if (Autostart.Set(AutostartSwitch.IsOn))
        {
            Phone.AddLog(AutostartSwitch.IsOn ? "Autostart mit Windows ein" : "Autostart mit Windows aus");
        }
        else
        {
            // Registry not writable: show the truth instead of a silent no-op.
            AutostartSwitch.IsOn = Autostart.IsEnabled;
            // The reset of `IsOn` above raises `Toggled` again; that call stops at the equality
            // check, so it does not loop.
            ShowInfo("Autostart konnte nicht geaendert werden (Registrierung nicht beschreibbar).", "Autostart");
        }
    }

    private async void Quit_Click(object sender, RoutedEventArgs e) => await _window.QuitWithConfirmationAsync();

    /// <summary>Updates: status line + manual check button.</summary>
    private void RenderUpdate()
    {
        // When updates are disabled, `Flow` is read but plays no part in the status text.
        var flow = _services.Updates.Flow;
        UpdateStatusText.Text = !_services.Updates.IsEnabled
            ? "In diesem Build nicht konfiguriert"
            : UpdateStageText(flow) ?? (_services.Updates.LastError is { } err ? "Pruefung fehlgeschlagen: " + err : "Aktuell");
        // The button stays disabled while a download is in the `LaedtHerunter` stage, so checks cannot
        // overlap.
        CheckUpdateButton.IsEnabled = _services.Updates.IsEnabled && flow.Stage != UpdateStage.LaedtHerunter;
    }

    /// <summary>The words for a loading, ready or failed update; null in any other stage.</summary>
    internal static string? UpdateStageText(UpdateFlow flow) => flow.Stage switch
    {
        UpdateStage.LaedtHerunter => "Version " + flow.Manifest?.Version + " wird geladen ...",
        UpdateStage.Bereit => "Version " + flow.Manifest?.Version + " bereit zur Installation",
        UpdateStage.Fehler => "Fehlgeschlagen: " + flow.Fehler,
        _ => null,
    };

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.Updates.IsEnabled)
        {
            ShowInfo("Update-Pruefung ist in diesem Build nicht konfiguriert.");
            return;
        }

        // Disabled before the await to block a second click; `RenderUpdate` enables it again
        // unless the stage is now `LaedtHerunter`.
        CheckUpdateButton.IsEnabled = false;
        await _services.CheckUpdatesAsync(force: true);
        RenderUpdate();
        var flow = _services.Updates.Flow;
        // When an update is loading or ready to install, the window goes back instead of showing a
        // dialog.
        if (flow.Stage is UpdateStage.LaedtHerunter or UpdateStage.Bereit)
        {
            _window.Back();
        }
        else
        {
            // Otherwise a failed flow shows its `Fehler`, a failed check shows `LastError`, and if
            // neither applies the current version is confirmed.
            var text = flow.Stage switch
            {
                UpdateStage.Fehler => "Update fehlgeschlagen: " + flow.Fehler,
                _ => _services.Updates.LastError is { } err
                    ? "Update-Pruefung fehlgeschlagen: " + err
                    : $"Version {_services.Device.AppVersion} ist aktuell.",
            };
            ShowInfo(text);
        }
    }

    /// <summary>
    /// `async void`: callers continue while the dialog is open; the title defaults to the update
    /// section, and autostart passes its own.
    /// </summary>
    private async void ShowInfo(string text, string title = "Updates")
    {
        var dialog = new ContentDialog { Title = title, Content = text, CloseButtonText = "OK", XamlRoot = XamlRoot };
        await dialog.ShowAsync();
    }
}
