/*
 * Main wraps Run so that any exception is logged and becomes exit code 1. Run claims the instance
 * key; a later launch hands its activation to the registered process and exits with 0. Only the
 * first process checks for the quit argument, takes the mutex and starts the dispatcher-bound App.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using BrateLin.App.Platform;

namespace BrateLin.App
{
    internal static class Program
    {
        private const string InstanceKey = "evvinia.softphone.main";

        internal const string RunningMutexName = "BrateLin.Running";

        internal const string QuitArgument = "--quit";

        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced until the process ends.
        /// </summary>
        private static Mutex? s_running;

        [STAThread]
        private static int Main(string[] args)
        {
            StartupLog.Install();
            try
            {
                return Run(args);
            }
            catch (Exception ex)
            {
                StartupLog.Fatal("Start", ex);
                return 1;
            }
        }

        private static int Run(string[] args)
        {
            // Must precede the AppInstance calls, which go through C#/WinRT.
            WinRT.ComWrappersSupport.InitializeComWrappers();

            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
            if (!instance.IsCurrent)
            {
                try
                {
                    // Blocks synchronously because Main is not async; a failed redirect is only
                    // logged.
                    instance.RedirectActivationToAsync(activation).AsTask().GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
                {
                    StartupLog.Info("Weiterleitung an laufende Instanz fehlgeschlagen: " + ex.Message);
                }
                return 0;
            }

            // Reached only when no other process holds the key, so quitting just exits without
            // creating the mutex or UI.
            if (args.Contains(QuitArgument, StringComparer.Ordinal))
            {
                return 0;
            }

            s_running = new Mutex(initiallyOwned: true, RunningMutexName);

            Application.Start(_ =>
            {
                // Makes awaits in the UI code resume on this thread's dispatcher queue.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                new App();
            });

            // Application.Start returns only after the UI shuts down.
            return StartupLog.ExitCode;
        }
    }
}
