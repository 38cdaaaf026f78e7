/*
 * Shows the current call and its controls, reading everything from the shared Softphone state in
 * AppServices. Render redraws the whole screen in a fixed order: the other-line bar, the header
 * with avatar and number, the status line, and then which set of controls is visible. A one-second
 * timer calls only RenderState, so the running duration ticks without rebuilding the rest. Button
 * handlers pass straight to Phone, and only the keypad toggle calls Render itself. Audio device
 * choice is handed to an AudioDevicePicker bound to the two combo boxes in the flyout.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BrateLin.Kontakte;
using BrateLin.Sip;

namespace BrateLin.App.Views;

/// <summary>
/// Der Gespraechsbildschirm: Avatar, Name, Status und Steuerleiste.
///
/// Zustand und Gespraechssteuerung kommen aus dem gemeinsamen Zustand
/// (<see cref="Telefonie.Softphone"/>). Die Ansicht aktualisiert die
/// Statuszeile einmal pro Sekunde, damit die Gespraechsdauer mitlaeuft.
/// </summary>
internal sealed partial class CallView : UserControl
{
    private readonly AppServices _services;
    private readonly MainWindow _window;
    private readonly AudioDevicePicker _audio;
    /// <summary>
    /// Drives the duration display, and it runs only while the control is loaded, between the
    /// Loaded and Unloaded handlers below.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Keypad overlay flag kept by the view rather than by Phone; it is cleared on unload and
    /// whenever the call is not connected, so the screen comes back showing the control panel.
    /// </summary>
    private bool _showKeypad;

    public CallView(AppServices services, MainWindow window)
    {
        _services = services;
        _window = window;
        InitializeComponent();
        // Created after InitializeComponent because PlaybackCombo and CaptureCombo exist only once
        // the XAML has loaded.
        _audio = new AudioDevicePicker(services, PlaybackCombo, CaptureCombo);
        _timer.Tick += (_, _) => RenderState();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) =>
        {
            // Stopping here keeps the timer from redrawing a view that is no longer shown.
            _timer.Stop();
            _showKeypad = false;
        };
    }

    private Telefonie.Softphone Phone => _services.Phone;

    public void Render()
    {
        // Without a current call the screen keeps whatever it last showed.
        var call = Phone.Call;
        if (call is null)
        {
            return;
        }

        RenderOther(Phone.OtherCall);
        RenderKopf(call);
        RenderState();

        // While an incoming call rings, only the reject/answer pair is visible, and the early
        // return leaves the mute, hold and keypad state unchanged until ringing ends.
        var klingelt = call.IsRingingIncoming;
        IncomingButtons.Visibility = klingelt ? Visibility.Visible : Visibility.Collapsed;
        ActiveControls.Visibility = klingelt ? Visibility.Collapsed : Visibility.Visible;
        if (klingelt)
        {
            return;
        }

        MuteButton.IsChecked = call.Muted;
        MuteIcon.Glyph = call.Muted ? "\uF781" : "\uE720";

        HoldButton.IsChecked = call.OnHold;
        HoldIcon.Glyph = call.OnHold ? "\uE768" : "\uE769";
        HoldLabel.Text = call.OnHold ? "Fortsetzen" : "Halten";
        // Hold and transfer need a connected call that is not already transferring; transfer also
        // needs no second line, because the other-line bar offers Join in that case.
        HoldButton.IsEnabled = call.IsConnected && !call.Transferring;
        TransferButton.IsEnabled = call.IsConnected && !call.Transferring && Phone.OtherCall is null;
        SecondCallButton.IsEnabled = Phone.CanStartSecondCall;

        KeypadToggle.Visibility = call.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the flag here stops the keypad from reappearing by itself once the call
        // connects again.
        if (!call.IsConnected)
        {
            _showKeypad = false;
        }
        KeypadButton.IsChecked = _showKeypad;
        Keypad.Visibility = _showKeypad ? Visibility.Visible : Visibility.Collapsed;
        KeypadBack.Visibility = _showKeypad ? Visibility.Visible : Visibility.Collapsed;
        // The keypad and its back button replace the two toggle rows rather than adding to them,
        // while the hang-up button stays visible either way.
        ToggleRows.Visibility = _showKeypad ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderKopf(ActiveCall call)
    {
        // The contact found for the handle supplies the initials and subtitle; without one, the
        // call's own KontaktName is used for the initials.
        var kontakt = _services.Kontakte.Aufloesen(call.Handle);
        var name = call.DisplayName;
        var ini = Avatare.Initialen(kontakt?.Anzeigename ?? call.KontaktName);

        NameText.Text = name;
        var kanonisch = Rufnummer.Kanonisch(call.Handle, Rufnummer.StandardLand);
        var anzeige = Rufnummer.Anzeige(kanonisch);
        // If formatting gives an empty string, the raw handle is shown instead.
        HandleText.Text = anzeige.Length == 0 ? call.Handle : anzeige;
        // The number line is hidden when the display name already is the handle, so the same text
        // never appears twice.
        HandleText.Visibility = name != call.Handle ? Visibility.Visible : Visibility.Collapsed;
        UntertitelText.Text = kontakt?.Untertitel ?? "";
        UntertitelText.Visibility = kontakt?.Untertitel is null ? Visibility.Collapsed : Visibility.Visible;

        Initialen.Text = ini;
        Initialen.Visibility = ini.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DirectionIcon.Visibility = ini.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        DirectionIcon.Glyph = call.Incoming ? "\uE8AD" : "\uE8AB";
        RingBadge.Visibility = call.IsRingingIncoming ? Visibility.Visible : Visibility.Collapsed;

        // Der Kreis folgt dem Anliegen - klingelt es, wird auch er gruen.
        var farbe = call.IsRingingIncoming
            ? Avatare.Themenfarbe("EvviniaGreenBrush")
            : call.OnHold || call.RemoteHold
                ? Avatare.Themenfarbe("EvviniaOrangeBrush")
                : ini.Length > 0
                    ? Avatare.Farbe(kontakt?.Anzeigename ?? name)
                    : Avatare.Akzent;
        // Colour priority from the choice above: ringing beats hold on either side, and only an
        // avatar with initials gets a name-derived colour, while an icon-only avatar uses the
        // accent.
        Avatar.Background = Avatare.Verlauf(farbe);
    }

    /// <summary>
    /// Called once a second by the timer and at the end of Render, so it must stay cheap and touch
    /// only the status line.
    /// </summary>
    private void RenderState()
    {
        var call = Phone.Call;
        if (call is null)
        {
            return;
        }

        // Duration counts only while connected, not held, not transferring and with ConnectedAt
        // set; otherwise the call's state text is shown. For example, 125 s gives "02:05" and 3725
        // s gives "1:02:05", because the mm format drops whole hours.
        if (call is { IsConnected: true, OnHold: false, Transferring: false, ConnectedAt: { } seit })
        {
            var dauer = DateTimeOffset.Now - seit;
            StateText.Text = dauer.TotalHours >= 1
                ? dauer.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                : dauer.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        }
        else
        {
            // A ringing call while another call already exists is shown as call waiting.
            StateText.Text = call.IsRingingIncoming
                ? Phone.OtherCall is null ? "Eingehender Anruf" : "Anklopfen"
                : call.StateText;
        }

        // Klingelt es, wird der Status gruen - aehnlich wie beim Avatar.
        StateText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[
            call.IsRingingIncoming ? "EvviniaGreenBrush" : "TextFillColorSecondaryBrush"];
    }

    /// <summary>Die andere Leitung erscheint nur, solange es zwei Anrufe gibt.</summary>
    private void RenderOther(ActiveCall? other)
    {
        if (other is null)
        {
            OtherBar.Visibility = Visibility.Collapsed;
            return;
        }

        OtherBar.Visibility = Visibility.Visible;
        OtherName.Text = other.DisplayName;

        // A ringing second call is a waiting call: its avatar turns green, and reject/answer
        // replace swap/join.
        var klingelt = other.IsRingingIncoming;
        OtherState.Text = klingelt ? "Anklopfen" : other.StateText;
        var ini = Avatare.Initialen(other.KontaktName);
        OtherInitialen.Text = ini;
        OtherInitialen.Visibility = ini.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        OtherIcon.Visibility = ini.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        OtherIcon.Glyph = klingelt ? "\uE717" : "\uE769";
        OtherAvatar.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[
            klingelt ? "EvviniaGreenBrush" : "EvviniaOrangeBrush"];
        OtherWaitingButtons.Visibility = klingelt ? Visibility.Visible : Visibility.Collapsed;
        OtherHeldButtons.Visibility = klingelt ? Visibility.Collapsed : Visibility.Visible;
        SwapButton.IsEnabled = Phone.CanSwap;
        JoinButton.IsEnabled = Phone.CanTransferAttended;
    }

    private void Answer_Click(object sender, RoutedEventArgs e) => Phone.Answer();

    private void Hangup_Click(object sender, RoutedEventArgs e) => Phone.Hangup();

    private void Mute_Click(object sender, RoutedEventArgs e) => Phone.ToggleMute();

    private void Hold_Click(object sender, RoutedEventArgs e) => Phone.ToggleHold();

    private void Swap_Click(object sender, RoutedEventArgs e) => Phone.SwapCalls();

    private void Join_Click(object sender, RoutedEventArgs e) => Phone.TransferAttended();

    private void RejectWaiting_Click(object sender, RoutedEventArgs e) => Phone.RejectWaiting();

    private void AnswerWaiting_Click(object sender, RoutedEventArgs e)
    {
        // The waiting call is read again at click time, and if none remains the click does
        // nothing.
        var other = Phone.WaitingCall;
        if (other is not null)
        {
            Phone.Answer(other);
        }
    }

    /// <summary>
    /// Blendet die Wahltastatur ueber den Anruf. Der Anruf laeuft weiter -
    /// die Zuruecktaste oben links bringt die Steuerflaeche zurueck.
    /// </summary>
    private void KeypadToggle_Click(object sender, RoutedEventArgs e)
    {
        // Both the toggle button and the back arrow use this handler, so each click flips the
        // flag.
        _showKeypad = !_showKeypad;
        Render();
    }

    private void Keypad_KeyPressed(object? sender, string key) => Phone.SendDtmf(key);

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        // Null or empty input, such as a dismissed dialog, starts no transfer.
        var ziel = await NumberEntryDialog.ShowAsync(_window, "Weiterleiten an", "Weiterleiten");
        if (!string.IsNullOrEmpty(ziel))
        {
            Phone.Transfer(ziel);
        }
    }

    private async void SecondCall_Click(object sender, RoutedEventArgs e)
    {
        var ziel = await NumberEntryDialog.ShowAsync(_window, "Zweiter Anruf", "Anrufen");
        if (!string.IsNullOrEmpty(ziel))
        {
            // Dials a new call while the current one stays on the shared Phone.
            Phone.Dial(ziel);
        }
    }

    /// <summary>
    /// The device lists are filled again each time the flyout opens.
    /// </summary>
    private void AudioFlyout_Opening(object sender, object e) => _audio.Fill();

    private void PlaybackCombo_Changed(object sender, SelectionChangedEventArgs e) => _audio.PlaybackChanged();

    private void CaptureCombo_Changed(object sender, SelectionChangedEventArgs e) => _audio.CaptureChanged();
}
