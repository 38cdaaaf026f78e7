/*
 * Keeps the signed-in user's contact list in memory. It restores the list from that user's cached
 * JSON at construction and replaces it with a full, paged fetch from the account. Cloud loads and
 * cache restores both pass through Uebernehmen, which sorts the list, rebuilds the number index
 * that Aufloesen reads and sets the timestamp that IstVeraltet checks. Session events drive the
 * lifecycle: a different user clears the book and reloads, and a real sign-out clears everything
 * including the cache file. AktualisierenAsync hands back a load that is still running instead of
 * starting a second one, and Changed fires on every state change.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrateLin.Abstractions;
using BrateLin.TelefonKi;

namespace BrateLin.Kontakte;

/// <summary>telefon.ki-Kontaktbuch des angemeldeten Anwenders — ausschließlich lesend.
/// Kommt immer aus der Cloud und wird bei jedem Laden voll überschrieben.
/// Suche und Nummern-Auflösung laufen über die vorberechnete kanonische Nummer.
/// Spam-Nummern verlieren Kollisionen gegen Normalkontakte.</summary>
public sealed class Kontaktbuch
{
    public const string CacheName = "kontakte";

    /// <summary>Veraltet-Grenze (Anforderungen: Abschnitt Kontakte).</summary>
    public static readonly TimeSpan Aktualisierungsintervall = TimeSpan.FromMinutes(15);

    private const string Tabelle = "contacts";
    /// <summary>
    /// A page shorter than this ends the paging loop, so a last page of exactly 1000 rows costs one
    /// more request that returns an empty page.
    /// </summary>
    private const int Seitengroesse = 1000;
    /// <summary>
    /// The nested select brings each contact's numbers in the same request; the names must match
    /// the JsonPropertyName attributes on Zeile and Rufnummernzeile.
    /// </summary>
    private const string Spalten = "id,first_name,last_name,company_name,contact_type,is_spam,contact_phone_numbers(phone_number,label,is_primary)";

    /// <summary>
    /// Lets the cache file reuse the cloud row shape: unattributed properties such as Id and Label
    /// serialize as "id" and "label".
    /// </summary>
    private static readonly JsonSerializerOptions CacheJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly TelefonKiAccount _account;
    private readonly ICacheStore _cache;
    private readonly TimeProvider _time;
    /// <summary>
    /// Filled in priority order with TryAdd, so the first contact to claim a canonical number keeps
    /// it.
    /// </summary>
    private readonly Dictionary<string, Kontakt> _nachNummer = new(StringComparer.Ordinal);

    private List<Kontakt> _kontakte = new();
    /// <summary>
    /// Compared on session events to tell a reconnect of the same user from a switch to another
    /// user.
    /// </summary>
    private string? _nutzer;
    /// <summary>
    /// Kept so that repeated refresh requests share one running load; Leeren lets go of it, so the
    /// next user's load is a new one.
    /// </summary>
    private Task? _laufend;

    public Kontaktbuch(TelefonKiAccount account, ICacheStore cache, TimeProvider? time = null)
    {
        _account = account;
        _cache = cache;
        _time = time ?? TimeProvider.System;
        _account.SessionChanged += OnSession;
        // bei bestehender Sitzung zuerst den Cache dieses Nutzers laden
        if (_account.Session is { } s) { _nutzer = s.UserId; AusCacheLaden(s.UserId); }
    }

    /// <summary>Alle Kontakte, ordinal nach Sortierschlüssel sortiert. Leer ohne Anmeldung; einen Fehler
    /// liest die UI aus <see cref="Zustand"/> und <see cref="Fehler"/>.</summary>
    public IReadOnlyList<Kontakt> Kontakte => _kontakte;

    public KontaktbuchZustand Zustand { get; private set; } = KontaktbuchZustand.Leer;
    public string? Fehler { get; private set; }

    /// <summary>Stand der letzten erfolgreichen Aktualisierung — aus Cache oder Cloud.</summary>
    public DateTimeOffset? AktualisiertAm { get; private set; }

    /// <summary>Kontaktbuch/Zustand geändert (Abrufe laufen auf dem Hintergrund-Task).</summary>
    public event Action? Changed;

    /// <summary>Diagnose-Zeile.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Laufende Aktualisierung oder eine neu gestartete; ohne Anmeldung wird geleert.</summary>
    public Task AktualisierenAsync(CancellationToken ct = default)
    {
        var laufend = _laufend;
        // A completed task, faulted ones included, does not block a new load.
        if (laufend is not null && !laufend.IsCompleted) return laufend;
        if (!_account.IsSignedIn) { Leeren(); return Task.CompletedTask; }
        return _laufend = LadenAsync(ct);
    }

    /// <summary>Sind die Daten veraltet (gar nie erfolgreich geladen oder älter als 15 Min)?</summary>
    public bool IstVeraltet => AktualisiertAm is not { } a || _time.GetUtcNow() - a >= Aktualisierungsintervall;

    /// <summary>Aktualisiert nur bei veralteten Daten.</summary>
    public void BeiBedarfAktualisieren()
    {
        // Fire-and-forget; a TelefonKiException surfaces only through Zustand and Fehler, because
        // LadenAsync catches it.
        if (_account.IsSignedIn && IstVeraltet) _ = AktualisierenAsync();
    }

    /// <summary>Nummer → Kontakt (Auflösung über die kanonische Nummer).
    /// Bei Nummern-Kollisionen gewinnt der Normalkontakt; Spam-Kontakte verlieren zuerst.</summary>
    public Kontakt? Aufloesen(string? nummerOderUri)
    {
        // Input that yields no canonical form (empty, "anonymous", no digits) returns null without
        // a lookup.
        var k = Rufnummer.Kanonisch(nummerOderUri);
        return k is not null && _nachNummer.TryGetValue(k, out var kontakt) ? kontakt : null;
    }

    /// <summary>Anzeigename zur Nummer, sonst null.</summary>
    public string? Name(string? nummerOderUri) => Aufloesen(nummerOderUri)?.Anzeigename;

    /// <summary>Suche: ohne Text alle Kontakte, sonst die passenden.</summary>
    public IReadOnlyList<Kontakt> Suche(string? text)
        => string.IsNullOrWhiteSpace(text) ? _kontakte : _kontakte.Where(k => k.Passt(text)).ToList();

    private async Task LadenAsync(CancellationToken ct)
    {
        // Set before the first await so the UI sees the loading state at once; the previous
        // contacts stay visible until the new rows are taken over.
        Zustand = KontaktbuchZustand.Laedt;
        Fehler = null;
        Changed?.Invoke();
        var fuer = _account.Session?.UserId;
        try
        {
            var zeilen = new List<Zeile>();
            // Offsets run 0, 1000, 2000…; the fixed server-side order by last, first and company
            // name keeps the pages consistent with one another.
            for (var offset = 0;; offset += Seitengroesse)
            {
                var seite = await _account.SelectAsync<List<Zeile>>(Tabelle, new()
                {
                    ["select"] = Spalten,
                    ["order"] = "last_name.asc.nullslast,first_name.asc.nullslast,company_name.asc.nullslast",
                    ["limit"] = Seitengroesse.ToString(CultureInfo.InvariantCulture),
                    ["offset"] = offset.ToString(CultureInfo.InvariantCulture)
                }, ct).ConfigureAwait(true);
                zeilen.AddRange(seite);
                if (seite.Count < Seitengroesse) break;
            }
            // The session is checked again after the fetch: if the user signed out meanwhile, the
            // rows are discarded and the book is cleared; if another user signed in, the rows are
            // discarded and that user's own load fills the book.
            if (_account.Session is not { UserId: { } nutzer }) { Leeren(); return; }
            if (!string.Equals(nutzer, fuer, StringComparison.Ordinal)) return;
            _nutzer = nutzer;
            Uebernehmen(zeilen.Select(z => z.ZuKontakt()).ToList(), _time.GetUtcNow());
            Zustand = KontaktbuchZustand.Bereit;
            // The cache stores raw rows, so a restore goes through the same ZuKontakt conversion;
            // Uebernehmen has just set AktualisiertAm, so the value is present.
            _cache.Write(CacheName, JsonSerializer.Serialize(new CacheDatei(nutzer, AktualisiertAm!.Value, zeilen), CacheJson));
            Log?.Invoke($"Kontakte: {_kontakte.Count} geladen");
        }
        catch (TelefonKiException e)
        {
            Zustand = KontaktbuchZustand.Fehler;
            // An expired session gets a fixed text; other messages are cut to 120 characters, so a
            // 300-character message keeps its first 120.
            Fehler = e.Kind == TelefonKiErrorKind.SessionExpired ? "telefon.ki-Anmeldung abgelaufen" : e.Message is { Length: > 120 } m ? m[..120] : e.Message;
            Log?.Invoke($"Kontakte: Laden fehlgeschlagen ({Fehler})");
        }
        catch (OperationCanceledException) { Zustand = _kontakte.Count > 0 ? KontaktbuchZustand.Bereit : KontaktbuchZustand.Leer; }
        finally { Changed?.Invoke(); }
    }

    /// <summary>Alles weg (Abmeldung/Sitzung erledigt) — auch die Cache-Datei.</summary>
    public void Leeren()
    {
        _nutzer = null;
        _laufend = null;
        _kontakte = new();
        _nachNummer.Clear();
        AktualisiertAm = null;
        Fehler = null;
        Zustand = KontaktbuchZustand.Leer;
        _cache.Write(CacheName, null);
        Changed?.Invoke();
    }

    private void OnSession(TelefonKiSession? s)
    {
        if (s is null)
        {
            // A null session caused by expiry keeps the contacts available; only a real sign-out
            // clears them.
            if (!_account.IsSignedIn && _account.Phase is not AccountPhase.SessionExpired) Leeren();
            return;
        }
        if (string.Equals(_nutzer, s.UserId, StringComparison.Ordinal)) return; // Reconnect/gleicher Nutzer: Daten bleiben
        // On the first sign-in _nutzer is null, so nothing is cleared; after a user switch, the
        // old user's contacts are removed before the new load starts.
        if (_nutzer is not null) Leeren(); // anderer Nutzer: Listen leeren, vollständig neu laden
        _nutzer = s.UserId;
        _ = AktualisierenAsync();
    }

    /// <summary>
    /// A cache file that fails to parse or belongs to another user is wiped and nothing is loaded.
    /// A matching file restores its stored Stand, so IstVeraltet judges the cache by its real age.
    /// Only a JsonException is caught.
    /// </summary>
    private void AusCacheLaden(string nutzer)
    {
        CacheDatei? datei;
        try
        {
            var json = _cache.Read(CacheName);
            datei = json is null ? null : JsonSerializer.Deserialize<CacheDatei>(json, CacheJson);
        }
        catch (JsonException) { datei = null; }
        if (datei is null || !string.Equals(datei.Nutzer, nutzer, StringComparison.Ordinal))
        {
            _cache.Write(CacheName, null);
            return;
        }
        Uebernehmen(datei.Kontakte.Select(z => z.ZuKontakt()).ToList(), datei.Stand);
        Zustand = KontaktbuchZustand.Bereit;
    }

    private void Uebernehmen(List<Kontakt> kontakte, DateTimeOffset stand)
    {
        // ordinal nach Sortierschlüssel sortieren (kulturunabhängig)
        kontakte.Sort((a, b) => string.CompareOrdinal(a.Sortierschluessel, b.Sortierschluessel));
        _kontakte = kontakte;
        _nachNummer.Clear();
        // OrderBy is stable: named normal contacts rank 0, unnamed ones 1 and spam 2. Within a
        // rank the sorted order decides, so when two named contacts share a number, the one with
        // the lower sort key wins.
        foreach (var k in kontakte.OrderBy(k => k.Spam ? 2 : HatNamen(k) ? 0 : 1)) // Spam/Unbenannt verlieren Kollisionen
            foreach (var r in k.Rufnummern)
                if (r.Kanonisch is { } kanon) _nachNummer.TryAdd(kanon, k);
        AktualisiertAm = stand;
    }

    /// <summary>
    /// A name made only of whitespace counts as no name.
    /// </summary>
    private static bool HatNamen(Kontakt k) => !string.IsNullOrWhiteSpace(k.Vorname) || !string.IsNullOrWhiteSpace(k.Nachname) || !string.IsNullOrWhiteSpace(k.Firma);

    // ── Cache: Zeilen in der telefon.ki-Form (snake_case) ──

    private sealed record CacheDatei(string Nutzer, DateTimeOffset Stand, List<Zeile> Kontakte);

    /// <summary>
    /// The contacts table row, used both for the cloud response and for the rows inside the cache
    /// file.
    /// </summary>
    private sealed record Zeile
    {
        public string Id { get; init; } = "";
        [JsonPropertyName("first_name")] public string? FirstName { get; init; }
        [JsonPropertyName("last_name")] public string? LastName { get; init; }
        [JsonPropertyName("company_name")] public string? CompanyName { get; init; }
        [JsonPropertyName("contact_type")] public string? ContactType { get; init; }
        [JsonPropertyName("is_spam")] public bool? IsSpam { get; init; }
        [JsonPropertyName("contact_phone_numbers")] public List<Rufnummernzeile>? ContactPhoneNumbers { get; init; }

        /// <summary>
        /// Blank numbers are dropped and the rest are trimmed; a missing label becomes empty, and a
        /// null is_spam or is_primary counts as false.
        /// </summary>
        public Kontakt ZuKontakt() => new()
        {
            Id = Id, Vorname = FirstName, Nachname = LastName, Firma = CompanyName,
            Typ = ContactType, Spam = IsSpam == true,
            Rufnummern = (ContactPhoneNumbers ?? new()).Where(r => !string.IsNullOrWhiteSpace(r.PhoneNumber))
                .Select(r => new KontaktRufnummer { Nummer = r.PhoneNumber.Trim(), Label = r.Label ?? "", Primaer = r.IsPrimary == true }).ToList()
        };
    }

    private sealed record Rufnummernzeile
    {
        [JsonPropertyName("phone_number")] public string PhoneNumber { get; init; } = "";
        public string? Label { get; init; }
        [JsonPropertyName("is_primary")] public bool? IsPrimary { get; init; }
    }
}
