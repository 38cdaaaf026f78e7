/*
 * The one window of the app. It hosts the views and shows one of them: the call screen while a
 * call exists, otherwise the page chosen in the top navigation or by Show, with Back going to the
 * page before. It renders the shown view whenever the services report a change, above it a bar while
 * the network is gone and one for an update that loads, waits to be installed or failed. Closing the window
 * only hides it, so the phone stays registered; PrepareQuit lets the next close go through.
 * Digits typed anywhere but a text box go to the dial page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using BrateLin.App.Views;
using BrateLin.TelefonKi;
using BrateLin.Update;
using Windows.System;

namespace BrateLin.App;

/// <summary>Die Seiten des Fensters.</summary>
public enum Page { Waehlen, Kontakte, Anrufe, Einstellungen, Protokoll, Login }

public sealed partial class MainWindow : Window
{
    readonly AppServices _services;
    readonly DialView _dial;
    readonly CallView _call;
    readonly ContactsView _kontakte;
    readonly AnrufeView _anrufe;
    readonly SettingsView _settings;
    readonly LoginView _login;
    readonly LogView _log;
    readonly Stack<Page> _zurueck = new();
    Page _seite = Page.Waehlen;
    bool _quitting;
    bool _renderGeplant;
    bool _navigiert;

    internal MainWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        Title = "BrateLin";
        _dial = new DialView(services, this);
        _call = new CallView(services, this);
        _kontakte = new ContactsView(services, this);
        _anrufe = new AnrufeView(services, this);
        _settings = new SettingsView(services, this);
        _login = new LoginView(services);
        _log = new LogView(services);

        services.FensterSichtbar = () => AppWindow.IsVisible;
        services.Phone.Changed += RenderSpaeter;
        services.Kontakte.Changed += RenderSpaeter;
        services.UpdateChanged += RenderSpaeter;
        services.NetzChanged += RenderSpaeter;
        // Schliessen versteckt nur; beendet wird ueber PrepareQuit.
        AppWindow.Closing += (window, e) =>
        {
            if (_quitting) return;
            e.Cancel = true;
            window.Hide();
        };
        if (!services.Account.IsSignedIn && !services.Phone.Settings.IsComplete) _seite = Page.Login;
        Render();
    }

    /// <summary>Holt das Fenster nach vorn, auch aus dem Versteck und aus der Taskleiste.</summary>
    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        AppWindow.Show();
        Activate();
    }

    /// <summary>Start mit Windows: das Telefon laeuft, das Fenster bleibt verborgen.</summary>
    public void StartHidden() => AppWindow.Hide();

    public void PrepareQuit()
    {
        _quitting = true;
        _services.Phone.Changed -= RenderSpaeter;
        _services.Kontakte.Changed -= RenderSpaeter;
        _services.UpdateChanged -= RenderSpaeter;
        _services.NetzChanged -= RenderSpaeter;
    }

    public void Show(Page seite)
    {
        if (seite != _seite) _zurueck.Push(_seite);
        _seite = seite;
        Render();
    }

    public void Back()
    {
        _seite = _zurueck.Count > 0 ? _zurueck.Pop() : Page.Waehlen;
        Render();
    }

    public async Task QuitWithConfirmationAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "BrateLin beenden?",
            Content = _services.Phone.Calls.Count > 0
                ? "Ein Gespraech ist aktiv und wird beendet. Danach ist das Telefon nicht mehr erreichbar."
                : "Danach ist das Telefon nicht mehr erreichbar. Zum Verbergen genuegt es, das Fenster zu schliessen.",
            PrimaryButtonText = "Beenden",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) ((App)Application.Current).Quit();
    }

    /// <summary>Mehrere Aenderungen hintereinander zeichnen einmal neu.</summary>
    void RenderSpaeter()
    {
        if (_renderGeplant) return;
        _renderGeplant = true;
        _services.Dispatch(() =>
        {
            _renderGeplant = false;
            if (!_quitting) Render();
        });
    }

    void Render()
    {
        // Nach der Anmeldung verschwindet die Anmeldeseite, nachdem sie die Zugangsdaten geleert hat.
        if (_seite == Page.Login && _services.Account.Phase is AccountPhase.Ready && _services.Phone.Settings.IsComplete)
        {
            _login.Render();
            Back();
            return;
        }
        var imGespraech = _services.Phone.Calls.Count > 0;
        var zurueck = _zurueck.Count > 0 && !imGespraech;
        Nav.IsBackButtonVisible = zurueck ? NavigationViewBackButtonVisible.Visible : NavigationViewBackButtonVisible.Collapsed;
        Nav.IsBackEnabled = zurueck;
        NetzBar.IsOpen = !_services.NetzVerfuegbar;
        RenderUpdate();
        _navigiert = true;
        Nav.SelectedItem = Nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => (string)i.Tag == _seite.ToString());
        _navigiert = false;
        if (imGespraech) { Host.Content = _call; _call.Render(); return; }
        switch (_seite)
        {
            case Page.Waehlen: Host.Content = _dial; _dial.Render(); break;
            case Page.Kontakte: Host.Content = _kontakte; _kontakte.Render(); break;
            case Page.Anrufe: Host.Content = _anrufe; _anrufe.Render(); break;
            case Page.Einstellungen: Host.Content = _settings; _settings.Render(); break;
            case Page.Protokoll: Host.Content = _log; _log.Render(); break;
            case Page.Login: Host.Content = _login; _login.Render(); break;
        }
    }

    /// <summary>Ein ladendes, bereites oder gescheitertes Update; bereit mit dem Knopf, der den Installer startet.</summary>
    void RenderUpdate()
    {
        var flow = _services.Updates.Flow;
        var text = SettingsView.UpdateStageText(flow);
        UpdateBar.IsOpen = text is not null;
        UpdateBar.Message = text ?? "";
        UpdateBar.Severity = flow.Stage switch
        {
            UpdateStage.Bereit => InfoBarSeverity.Success,
            UpdateStage.Fehler => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational,
        };
        InstallierenButton.Visibility = flow.Stage == UpdateStage.Bereit ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Der Installer beendet die App danach mit --quit, das waehrend eines Gespraechs abgelehnt wird.</summary>
    void Installieren_Click(object sender, RoutedEventArgs e)
    {
        if (_services.Updates.Flow.InstallerPath is not { } pfad) return;
        try { Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true }); }
        catch (Win32Exception ex) { _services.Phone.AddLog("Installer konnte nicht starten: " + ex.Message); }
    }

    void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_navigiert || args.SelectedItem is not NavigationViewItem { Tag: string tag }) return;
        Show(Enum.Parse<Page>(tag));
    }

    void Nav_BackRequested(NavigationView sender, NavigationViewBackRequestedEventArgs args) => Back();

    /// <summary>Ziffern, Ruecktaste, Escape und Enter von ueberall ausser aus Textfeldern gehen an die Waehlseite.</summary>
    void Nav_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (Host.Content != _dial || e.OriginalSource is TextBox or PasswordBox) return;
        var key = (int)e.Key;
        if (key is >= (int)VirtualKey.Number0 and <= (int)VirtualKey.Number9)
        {
            _dial.Anhaengen((char)('0' + key - (int)VirtualKey.Number0));
            e.Handled = true;
        }
        else if (key is >= (int)VirtualKey.NumberPad0 and <= (int)VirtualKey.NumberPad9)
        {
            _dial.Anhaengen((char)('0' + key - (int)VirtualKey.NumberPad0));
            e.Handled = true;
        }
        else
        {
            e.Handled = e.Key switch
            {
                VirtualKey.Back => _dial.Ruecktaste(),
                VirtualKey.Escape => _dial.Leeren(),
                VirtualKey.Enter => _dial.Waehlen(),
                _ => false,
            };
        }
    }
}
