/*
 * Keeps the call history newest-first in memory, capped at Maximum entries, and mirrors every
 * change into one JSON cache entry. The constructor loads the stored list and, given an account,
 * hooks its session changes so that a real sign-out clears the list. Eintragen and Entfernen write
 * the list to the cache and then raise Changed. Leeren writes null for the entry and then raises
 * Changed. GesehenBis decides which missed calls count as new and lives only in memory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrateLin.Abstractions;
using BrateLin.Sip;
using BrateLin.TelefonKi;

namespace BrateLin.Telefonie;

/// <summary>
/// Die lokal geführte Anrufliste, im Cache als JSON abgelegt.
/// </summary>
public sealed class Anrufliste
{
    /// <summary>Der Name des Cache-Eintrags.</summary>
    public const string CacheName = "anrufliste";

    /// <summary>So viele Einträge werden höchstens behalten.</summary>
    public const int Maximum = 200;

    /// <summary>
    /// Property names are camelCase and null properties such as a missing Name are omitted.
    /// AnrufArt is stored as a lower snake_case string rather than a number, so stored entries
    /// depend on the enum member names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter<AnrufArt>(JsonNamingPolicy.SnakeCaseLower) },
    };

    private readonly ICacheStore _cache;
    private readonly TimeProvider _time;

    private List<Anruflisteneintrag> _eintraege;

    public Anrufliste(ICacheStore cache, TelefonKiAccount? account = null, TimeProvider? time = null)
    {
        _cache = cache;
        _time = time ?? TimeProvider.System;
        // The seen-boundary starts at construction time, so missed calls loaded from the cache
        // never count as new after a restart.
        GesehenBis = _time.GetUtcNow();
        _eintraege = Laden();

        // Bei einer Abmeldung wird die Liste geleert, bei einer nur abgelaufenen
        // Sitzung nicht.
        if (account is not null)
        {
            account.SessionChanged += session =>
            {
                // A null session alone is not enough: the list is cleared only when the account is
                // also signed out and its phase is not SessionExpired.
                if (session is null && !account.IsSignedIn && account.Phase is not AccountPhase.SessionExpired)
                {
                    Leeren();
                }
            };
        }
    }

    public event Action? Changed;

    /// <summary>Neueste zuerst.</summary>
    public IReadOnlyList<Anruflisteneintrag> Eintraege => _eintraege;

    public int VerpassteAnrufe => _eintraege.Count(e => e.IstVerpasst);

    /// <summary>
    /// Bis wann die verpassten Anrufe gesehen wurden; davon hängt "Neu" ab.
    /// </summary>
    public DateTimeOffset GesehenBis { get; private set; }

    public int NeueVerpasste => _eintraege.Count(e => e.IstVerpasst && e.Zeitpunkt > GesehenBis);

    /// <summary>
    /// Setzt die „noch nicht gesehen"-Grenze auf jetzt, nur vorwärts, nie rückwärts.
    /// </summary>
    public void AlsGesehenMarkieren()
    {
        var jetzt = _time.GetUtcNow();

        if (jetzt > GesehenBis)
        {
            GesehenBis = jetzt;
        }
    }

    /// <summary>Trägt einen Anruf ein.</summary>
    public Anruflisteneintrag Eintragen(AnrufArt art, ActiveCall call)
    {
        var jetzt = _time.GetUtcNow();

        // Calls that never connected get 0. The clamp covers a connect time later than now, and
        // the cast truncates, so 95.7 seconds become 95.
        var dauer = call.ConnectedAt is { } seit
            ? Math.Max(0, (int)(jetzt - seit).TotalSeconds)
            : 0;

        var eintrag = new Anruflisteneintrag
        {
            Id = Guid.NewGuid(),
            Art = art,
            Nummer = call.Handle,
            Name = call.KontaktName,
            Zeitpunkt = jetzt,
            Dauer = dauer,
        };

        _eintraege.Insert(0, eintrag);

        // The new entry sits at index 0, so trimming drops the oldest; with 201 entries, only the
        // entry at index 200 is removed.
        if (_eintraege.Count > Maximum)
        {
            _eintraege.RemoveRange(Maximum, _eintraege.Count - Maximum);
        }

        Speichern();
        Changed?.Invoke();
        return eintrag;
    }

    public void Entfernen(Guid id)
    {
        if (_eintraege.RemoveAll(e => e.Id == id) > 0)
        {
            Speichern();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Leert die Liste und ihren Cache-Eintrag; andere Cache-Einträge bleiben.
    /// </summary>
    public void Leeren()
    {
        // Nichts zu leeren: keine Änderung melden.
        if (_eintraege.Count == 0 && _cache.Read(CacheName) is null)
        {
            return;
        }

        _eintraege = [];
        _cache.Write(CacheName, null);
        Changed?.Invoke();
    }

    // -- Persistenz --------------------------------------------------------

    private List<Anruflisteneintrag> Laden()
    {
        try
        {
            var json = _cache.Read(CacheName);
            var geladen = json is null ? null : JsonSerializer.Deserialize<List<Anruflisteneintrag>>(json, Json);
            // A missing cache entry or a stored JSON null gives an empty list, and Take cuts an
            // oversized stored list down to Maximum.
            return (geladen ?? []).Take(Maximum).ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void Speichern() => _cache.Write(CacheName, JsonSerializer.Serialize(_eintraege, Json));
}
