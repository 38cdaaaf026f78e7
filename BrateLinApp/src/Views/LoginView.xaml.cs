/*
 * Drives the sign-in form from the account's current state. Render reads Account.Phase,
 * SignInError and IsConfigured and sets every control's text, enabled state and visibility from
 * them. Nothing here calls Render, so the owner must call it after each account change. Submit and
 * SubmitCode start a sign-in without awaiting it and set _codeFlow, so that Render puts progress
 * on the button of the flow in use. _wasBusy lets Render clear the typed password and code once a
 * sign-in started here ends in Ready. A one-second timer refreshes the remaining time while
 * approval is pending.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using BrateLin.TelefonKi;
using Windows.System;

namespace BrateLin.App.Views;

internal sealed partial class LoginView : UserControl
{
    private readonly AppServices _services;
    /// <summary>
    /// True from a submit until Render sees the sign-in end; this separates a Ready reached after a
    /// sign-in from a Ready that was already there.
    /// </summary>
    private bool _wasBusy;
    /// <summary>
    /// Which flow submitted last: true for the pairing code, false for e-mail and password.
    /// </summary>
    private bool _codeFlow;
    /// <summary>
    /// Runs only while Render sees WartetAufFreigabe, and stops when that phase ends or the view
    /// unloads.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };

    public LoginView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        _countdown.Tick += (_, _) => RenderCountdown();
        Loaded += (_, _) =>
        {
            // Bekannte Konten sind vorausgefuellt
            if (string.IsNullOrEmpty(EmailBox.Text)
                && _services.Account.Email is { } bekannt)
            {
                EmailBox.Text = bekannt;
                PasswordExpander.IsExpanded = true;
            }
            // Render disables the inputs while busy, so no focus is set then.
            if (Account.Phase.IsBusy)
                return;
            if (PasswordExpander.IsExpanded)
                (EmailBox.Text.Length == 0 ? (Control)EmailBox : PasswordBox).Focus(FocusState.Programmatic);
            else
                CodeBox.Focus(FocusState.Programmatic);
        };
        // Ohne diese Haltestelle tickt der Countdown ueber die View hinaus weiter
        Unloaded += (_, _) => _countdown.Stop();
    }

    private TelefonKiAccount Account => _services.Account;
    private bool CanSubmit =>
        Account.IsConfigured && !Account.Phase.IsBusy
        && EmailBox.Text.Contains('@') && PasswordBox.Password.Length > 0;

    private bool CanSubmitCode =>
        Account.IsConfigured && !Account.Phase.IsBusy
        && KopplungCode.Normalisieren(CodeBox.Text) is not null;

    public void Render()
    {
        var phase = Account.Phase;
        var busy = phase.IsBusy;
        var warten = phase is AccountPhase.WartetAufFreigabe;

        // Der eine aktive Vorgang traegt den Fortschritt an seinem Knopf
        Busy.IsActive = busy && !_codeFlow;
        Busy.Visibility = busy && !_codeFlow ? Visibility.Visible : Visibility.Collapsed;
        SubmitText.Text = phase switch
        {
            AccountPhase.SigningIn when !_codeFlow => "Anmeldung ...",
            AccountPhase.Provisioning when !_codeFlow => "Nebenstelle wird eingerichtet ...",
            _ => "Anmelden",
        };
        SubmitButton.IsEnabled = CanSubmit;
        EmailBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;

        // No ring while waiting for approval, because the code panel is collapsed and the card
        // shows the countdown instead.
        CodeBusy.IsActive = busy && _codeFlow && !warten;
        CodeBusy.Visibility = busy && _codeFlow && !warten ? Visibility.Visible : Visibility.Collapsed;
        CodeText.Text = phase switch
        {
            AccountPhase.SigningIn when _codeFlow => "Code wird geprueft ...",
            AccountPhase.Provisioning when _codeFlow => "Nebenstelle wird eingerichtet ...",
            _ => "Mit Code anmelden",
        };
        CodeButton.IsEnabled = CanSubmitCode;
        CodeBox.IsEnabled = !busy;

        // Ein Zustand, ein Eingabeblock: das Code-Panel tritt zurueck,
        // solange auf den Code gewartet wird
        CodePanel.Visibility = warten ? Visibility.Collapsed : Visibility.Visible;
        WartetCard.Visibility = warten ? Visibility.Visible : Visibility.Collapsed;
        if (warten)
        {
            // Drawn once here so the text is correct at once and not only after the first tick.
            RenderCountdown();
            _countdown.Start();
        }
        else
            _countdown.Stop();
        UnconfiguredBar.IsOpen = !Account.IsConfigured;
        ErrorBar.IsOpen = Account.SignInError is not null;
        ErrorBar.Message = Account.SignInError ?? "";

        if (phase is AccountPhase.Blocked blocked)
        {
            BlockedCard.Visibility = Visibility.Visible;
            BlockedText.Text = blocked.Message;
        }
        else
            BlockedCard.Visibility = Visibility.Collapsed;

        // Nach erfolgreicher Anmeldung verschwindet die Sicht; Zugangsdaten
        // danach aus dem Speicher nehmen.
        if (_wasBusy && !busy && phase is AccountPhase.Ready
            && _services.Phone.Settings.IsComplete)
        {
            PasswordBox.Password = "";
            CodeBox.Text = "";
            _wasBusy = false;
            return;
        }
        _wasBusy = busy;
    }

    private void RenderCountdown()
    {
        if (Account.Phase is not AccountPhase.WartetAufFreigabe w)
            return;
        // Example: 65 seconds left shows "1:05"; zero or less shows the expired text.
        var rest = w.LaeuftAb - DateTimeOffset.UtcNow;
        WartetRest.Text = rest > TimeSpan.Zero
            ? $"Der Code gilt noch {rest:m\\:ss} Minuten."
            : "Der Code ist abgelaufen.";
    }

    /// <summary>
    /// Shared by all three inputs; it only refreshes the buttons and leaves the full redraw to
    /// Render.
    /// </summary>
    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        SubmitButton.IsEnabled = CanSubmit;
        CodeButton.IsEnabled = CanSubmitCode;
    }

    private void CodeBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            SubmitCode();
            e.Handled = true;
        }
    }

    private void Code_Click(object sender, RoutedEventArgs e) => SubmitCode();

    private void SubmitCode()
    {
        if (!CanSubmitCode)
            return;
        // Set before the call so that Render, during the sign-in, shows progress on the code
        // button.
        _codeFlow = true;
        _wasBusy = true;
        // Not awaited; the result reaches the screen only through account state and the next
        // Render. The raw text is passed, and normalisation is used only for the check.
        _ = Account.SignInWithCodeAsync(CodeBox.Text);
    }

    private void KopplungAbbrechen_Click(object sender, RoutedEventArgs e) =>
        Account.KopplungAbbrechen();

    private void EmailBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // Enter in the e-mail box moves on to the password instead of submitting.
            PasswordBox.Focus(FocusState.Programmatic);
            e.Handled = true;
        }
    }

    private void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            Submit();
            e.Handled = true;
        }
    }

    private void Submit_Click(object sender, RoutedEventArgs e) => Submit();

    private void Submit()
    {
        if (!CanSubmit)
            return;
        // Only the e-mail is trimmed; the password is passed exactly as typed.
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        _codeFlow = false;
        _wasBusy = true;
        _ = Account.SignInAsync(email, password);
    }

    private void Retry_Click(object sender, RoutedEventArgs e) =>
        _ = Account.ProvisionAsync("manuell", CancellationToken.None);
}
