/*
 * Starts the app on launch, routes activations from later starts to the running instance, and
 * shuts it down exactly once. Launch builds AppServices on the UI dispatcher, creates the window
 * with it, and hooks later activations through Dispatch into HandleActivation; the launch
 * activation is handled after services.Start. HandleActivation sends toast activations to
 * AppServices.HandleToast and a launch carrying --quit to QuitRequestedExternally, which refuses
 * while a call exists. Quit tears down window and services and is backed by an eight-second
 * watchdog thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using BrateLin.App.Platform;

namespace BrateLin.App;

public partial class App : Microsoft.UI.Xaml.Application
{
    AppServices? services;
    MainWindow? window;
    /// <summary>
    /// Beenden laeuft nur einmal - jeder weitere Aufruf kehrt sofort zurueck.
    /// </summary>
    bool quitting;

    public App()
    {
        UnhandledException += (_, e) =>
        {
            // Before Launch has assigned services, the null-conditional skips the phone log, so
            // only StartupLog records the error.
            services?.Phone.AddLog("Unbehandelter Fehler: " + e.Message);
            StartupLog.Fatal("UI", e.Exception);
        };

        // Failures are logged and then rethrown, so a broken App.xaml still aborts startup.
        try { InitializeComponent(); }
        catch (Exception ex) { StartupLog.Fatal("App.xaml", ex); throw; }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try { Launch(); }
        catch (Exception ex) { StartupLog.Fatal("OnLaunched", ex); throw; }
    }

    void Launch()
    {
        // The queue captured here belongs to the UI thread; AppServices marshals every engine,
        // update and toast callback onto it.
        services = new AppServices(DispatcherQueue.GetForCurrentThread());
        window = new MainWindow(services);
        // AppServices.HandleToast raises ShowRequested, so toast actions bring this window
        // forward.
        services.ShowRequested += window.BringToFront;
        // Ein aktiv gewordenes Fenster uebernimmt wartende Waehlauftraege.
        window.Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated) services.Phone.Waehlauftraege.AktivGeworden();
        };

        // Folgestarts der einzigen Instanz laufen hierher
        AppInstance.GetCurrent().Activated += (_, e)
            => services?.Dispatch(() => HandleActivation(e));

        // Services start before the launch activation is processed, so a launching toast reaches a
        // phone that has already been started.
        services.Start();

        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        // Exactly one of three first-start paths runs: a toast launch is handled like a later
        // activation, --autostart keeps the window hidden, and anything else shows it.
        if (activation.Kind == ExtendedActivationKind.AppNotification)
            HandleActivation(activation);     // der erste Start kam aus einem Toast
        else if (Environment.GetCommandLineArgs().Contains("--autostart", StringComparer.Ordinal))
            window.StartHidden();
        else window.Activate();

        if (StartupLog.SelfTest)
        {
            // Nach ein paar Sekunden wieder zu - ueberprueft, dass der Start
            // alle Oberflaechen, Ressourcen und Systemdienste aufloest
            var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            // A one-shot three-second timer, so Quit runs once.
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.IsRepeating = false;
            timer.Tick += (_, _) => Quit();
            timer.Start();
        }
    }

    void HandleActivation(AppActivationArguments e)
    {
        // Both fields are null after Quit, so activations arriving during or after shutdown are
        // ignored.
        if (services == null || window == null) return;

        if (e.Kind == ExtendedActivationKind.AppNotification
            && e.Data is AppNotificationActivatedEventArgs notice)
        {
            window.BringToFront();
            services.HandleToast(notice.Arguments);
            return;
        }

        // --quit kommt aus dem Installer
        if (e.Kind == ExtendedActivationKind.Launch
            && e.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch
            && launch.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                   .Contains(Program.QuitArgument, StringComparer.Ordinal))
        {
            // Waehrend eines Gespraechs wird das Beenden abgelehnt
            QuitRequestedExternally();
            return;
        }

        // Any other activation, such as a plain second start, only raises the existing window.
        window.BringToFront();
    }

    void QuitRequestedExternally()
    {
        // Works on a local copy because Quit sets the field to null.
        var svc = services;
        // With at least one call listed, the request is dropped and the app keeps running; nothing
        // is reported back to the requester.
        if (svc != null && svc.Phone.Calls.Count > 0)
        {
            svc.Phone.AddLog("Beenden angefordert (Installer) - abgelehnt, Gespraech aktiv");
            StartupLog.Info("--quit abgelehnt: Gespraech aktiv");
            window?.BringToFront();                          // Benutzer sieht den Grund
            return;
        }
        StartupLog.Info("--quit: beende");
        Quit();
    }

    public void Quit()
    {
        // Later calls from the self-test timer, the installer path or the UI return at once.
        if (quitting) return;
        quitting = true;

        // Haengt das Beenden, beendet eine Uhr daneben den Prozess nach
        // acht Sekunden hart.
        var code = StartupLog.ExitCode;
        // A background thread does not keep the process alive, so when shutdown completes in time
        // the watchdog simply dies with the process. The exit code is captured before teardown
        // starts.
        new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(8));
            StartupLog.Info("Beenden haengt - Prozess wird hart beendet");
            // Muss vom Aufruf kommen: ein geerbter Code 1 liesse den
            // Statusbefehl des Installers falsch melden
            Environment.Exit(code);
        }) { IsBackground = true, Name = "quit-watchdog" }.Start();

        // Only these exception types are caught; any other one skips Close and Exit and leaves the
        // watchdog to end the process.
        try
        {
            window?.PrepareQuit();
            services?.Dispose();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or IOException)
        {
            StartupLog.Write("Quit", ex);
        }
        // Cleared even after a caught failure, so no later activation or refusal check uses
        // disposed services.
        services = null;

        // Close has its own try block, so a failed Dispose still closes the window.
        try { window?.Close(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
            { StartupLog.Write("Quit", ex); }
        window = null;                                       // die Wurzel gibt das Fenster frei
        // Exit comes last, after the window is closed and dropped.
        Exit();
    }
}
