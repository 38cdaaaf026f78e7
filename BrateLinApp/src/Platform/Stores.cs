/*
 * The device stores of the app: secrets in the Windows credential vault, settings in one JSON file
 * and cache snapshots as one JSON file per name, all under the app's data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BrateLin.Abstractions;
using Windows.Security.Credentials;

namespace BrateLin.App.Platform;

/// <summary>Geheimnisse in der Windows-Anmeldeinformationsverwaltung.</summary>
internal sealed class CredentialStore : ISecureStore
{
    const string Ressource = "BrateLin";
    readonly PasswordVault _vault = new();

    public string? Read(string key)
    {
        try
        {
            var c = _vault.Retrieve(Ressource, key);
            c.RetrievePassword();
            return c.Password;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or KeyNotFoundException) { return null; }
    }

    public void Write(string key, string value)
    {
        Delete(key);
        _vault.Add(new PasswordCredential(Ressource, key, value));
    }

    public void Delete(string key)
    {
        try { _vault.Remove(_vault.Retrieve(Ressource, key)); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or KeyNotFoundException) { }
    }
}

/// <summary>Einstellungen als eine JSON-Datei; jede Aenderung wird sofort geschrieben.</summary>
internal sealed class JsonSettingsStore : ISettingsStore
{
    readonly string _datei = Path.Combine(AppPaths.Ordner, "settings.json");
    readonly Dictionary<string, string> _werte;

    public JsonSettingsStore()
    {
        try { _werte = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_datei)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { _werte = new(); }
    }

    public string? GetString(string key) => _werte.GetValueOrDefault(key);

    public void SetString(string key, string value)
    {
        _werte[key] = value;
        Speichern();
    }

    public bool? GetBool(string key) => bool.TryParse(GetString(key), out var b) ? b : null;

    public void SetBool(string key, bool? value)
    {
        if (value is { } b) _werte[key] = b ? "true" : "false";
        else _werte.Remove(key);
        Speichern();
    }

    void Speichern() => File.WriteAllText(_datei, JsonSerializer.Serialize(_werte));
}

/// <summary>Ein Snapshot je Name als Datei im Cache-Ordner; null loescht ihn.</summary>
internal sealed class JsonCacheStore : ICacheStore
{
    readonly string _ordner = Directory.CreateDirectory(Path.Combine(AppPaths.Ordner, "cache")).FullName;

    string Datei(string name) => Path.Combine(_ordner, name + ".json");

    public string? Read(string name)
    {
        try { return File.ReadAllText(Datei(name)); }
        catch (IOException) { return null; }
    }

    public void Write(string name, string? json)
    {
        if (json is null) File.Delete(Datei(name));
        else File.WriteAllText(Datei(name), json);
    }
}
