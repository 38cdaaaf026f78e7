/*
 * The start log: one text file beside the app data that records the start, what went wrong before
 * the phone log exists, and fatal errors. A fatal error sets the process exit code to 1. The
 * command-line switch --selftest lets the app start, show its window and quit after a few seconds.
 */
using System;
using System.IO;

namespace BrateLin.App.Platform;

internal static class StartupLog
{
    static readonly object Sperre = new();
    static string Datei => Path.Combine(AppPaths.Ordner, "start.log");

    /// <summary>0, bis ein fataler Fehler auftritt, dann 1.</summary>
    public static int ExitCode { get; private set; }

    public static bool SelfTest { get; } = Environment.GetCommandLineArgs().Contains("--selftest", StringComparer.Ordinal);

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Fatal("Prozess", ex);
        };
        Info($"Start {Environment.ProcessPath} {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}");
    }

    public static void Info(string text) => Zeile(text);

    public static void Write(string kontext, Exception ex) => Zeile($"{kontext}: {ex}");

    public static void Fatal(string kontext, Exception ex)
    {
        ExitCode = 1;
        Zeile($"FATAL {kontext}: {ex}");
    }

    static void Zeile(string text)
    {
        try
        {
            lock (Sperre) File.AppendAllText(Datei, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Der Datenordner der App unter %LOCALAPPDATA%\BrateLin.</summary>
internal static class AppPaths
{
    public static string Ordner { get; } = Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrateLin")).FullName;
}
