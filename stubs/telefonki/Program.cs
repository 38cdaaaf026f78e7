/*
 * Stand-in for the telefon.ki cloud, the hosted backend of the Supabase kind that the app signs in
 * to; it is not the real service. It serves, in memory and seeded from seed.json, what the app
 * calls: password and refresh sign-in, magic-link verify and logout (/auth/v1), the edge functions
 * softphone-kopplung, softphone-provision and softphone-device-revoke (/functions/v1), the tables
 * contacts and telefonie_waehlauftraege with simple PostgREST filters (/rest/v1), the two dial-job
 * RPCs, the realtime websocket in the Phoenix form (join, reply, heartbeat, access_token,
 * postgres_changes), and, over HTTPS with a certificate made at start, an update manifest and an
 * installer of the version seed.json names. Dashboard actions that no app code calls live under
 * /stub: make, approve or refuse a pairing code, create a dial job, change an account, expire
 * sessions, publish an update, fetch the certificate.
 * Start: dotnet run --project stubs/telefonki -- --urls http://127.0.0.1:PORT [--https-port PORT]
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelefonKiStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var app = Cloud.Build(args);
        await app.StartAsync();
        foreach (var url in app.Urls) Console.WriteLine("telefon.ki stand-in: " + url);
        await app.WaitForShutdownAsync();
    }
}

public sealed class Cloud
{
    const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    const string Jobs = "telefonie_waehlauftraege";

    readonly object _lock = new();
    readonly string _anonKey;
    readonly List<JsonObject> _users;
    /// <summary>
    /// Unlike the real service, where access tokens are JWTs that stop working once expires_in has
    /// passed, this value is only reported in the sign-in answer. Tokens here stay valid until a
    /// logout or /stub/sitzung-ablaufen drops them.
    /// </summary>
    readonly int _expiresIn;
    readonly Dictionary<string, JsonObject> _access = new(), _refresh = new(), _tokenHashes = new();
    // Access and refresh tokens -> their session: one per sign-in, kept by each refresh.
    readonly Dictionary<string, string> _sessions = new();
    readonly Dictionary<string, Pairing> _pairings = new();
    readonly List<JsonObject> _jobs = new();
    readonly List<Subscriber> _subscribers = new();
    // The published update: its version, a wrong hash in the manifest if asked, and its installer.
    string _updateVersion = "";
    bool _wrongHash;
    byte[] _installer = [];
    readonly X509Certificate2 _cert = MakeCertificate();

    sealed class Pairing
    {
        public required JsonObject User;
        public required string Id, Secret;
        public required DateTimeOffset Expires;
        public string Status = "offen";
        public string? TokenHash;
    }

    sealed record Subscriber(WebSocket Socket, SemaphoreSlim Gate, string Topic, string Table)
    {
        public JsonObject? User { get; set; }
    }

    Cloud(JsonObject seed, int expiresIn)
    {
        _anonKey = (string)seed["anon_key"]!;
        _users = seed["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
        foreach (var u in _users) u["geraete"] = new JsonArray();
        _expiresIn = expiresIn;
        Publish((string)seed["update_version"]!, false);
    }

    void Publish(string version, bool wrongHash)
    {
        _updateVersion = version;
        _wrongHash = wrongHash;
        _installer = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("BrateLin installer stand-in " + version + "\n", 2000)));
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var config = builder.Configuration;
        var seedPath = config["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var cloud = new Cloud(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject(), int.Parse(config["expires-in"] ?? "3600"));
        var urls = (config["urls"] ?? "http://127.0.0.1:0").Split(';', StringSplitOptions.RemoveEmptyEntries);
        builder.WebHost.UseUrls();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k =>
        {
            foreach (var url in urls.Select(u => new Uri(u)))
                k.Listen(url.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(url.Host), url.Port);
            k.Listen(IPAddress.Loopback, int.Parse(config["https-port"] ?? "0"), l => l.UseHttps(cloud._cert));
        });
        var app = builder.Build();
        app.UseWebSockets();
        cloud.Map(app);
        return app;
    }

    static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    static IResult J(JsonNode? body, int status = 200) => Results.Content(body?.ToJsonString() ?? "null", "application/json", null, status);
    static IResult Fehler(int status, string message) => J(new JsonObject { ["message"] = message }, status);
    static string Pg(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture) + "+00";
    static DateTimeOffset? Zeit(string? s) =>
        s is not null && DateTimeOffset.TryParse(s.Length > 10 && s[10] == ' ' ? s[..10] + "T" + s[11..] : s,
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;
    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static async Task<JsonObject> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    JsonObject? UserByEmail(string? email) => _users.FirstOrDefault(u => string.Equals((string?)u["email"], email?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Null and the answer to send where the apikey or the Bearer token is not taken.</summary>
    (JsonObject? User, IResult? Refusal) Caller(HttpContext ctx, bool anonOk = false)
    {
        if (ctx.Request.Headers["apikey"].ToString() != _anonKey) return (null, Fehler(401, "Invalid API key"));
        var token = Bearer(ctx);
        lock (_lock)
        {
            if (_access.TryGetValue(token, out var user)) return (user, null);
        }
        return anonOk && token == _anonKey ? (null, null) : (null, Fehler(401, "JWT expired"));
    }

    static string Bearer(HttpContext ctx)
    {
        var bearer = ctx.Request.Headers.Authorization.ToString();
        return bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer[7..] : "";
    }

    /// <summary>Drops every token of that user (called under the lock).</summary>
    static void Vergessen(Dictionary<string, JsonObject> tokens, JsonObject? user)
    {
        foreach (var k in tokens.Where(kv => kv.Value == user).Select(kv => kv.Key).ToList()) tokens.Remove(k);
    }

    IResult Session(JsonObject user, string? session = null)
    {
        var access = Token();
        var refresh = Token();
        lock (_lock)
        {
            _access[access] = user;
            _refresh[refresh] = user;
            _sessions[access] = _sessions[refresh] = session ?? Token();
        }
        return J(new JsonObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["token_type"] = "bearer", ["expires_in"] = _expiresIn,
            ["user"] = new JsonObject { ["id"] = (string?)user["id"], ["email"] = (string?)user["email"] },
        });
    }

    void Map(WebApplication app)
    {
        app.MapPost("/auth/v1/token", async (HttpContext ctx) =>
        {
            if (ctx.Request.Headers["apikey"].ToString() != _anonKey) return Fehler(401, "Invalid API key");
            var b = await Body(ctx);
            if (ctx.Request.Query["grant_type"] == "password")
            {
                var user = UserByEmail((string?)b["email"]);
                return user is not null && (string?)user["password"] == (string?)b["password"]
                    ? Session(user) : J(new JsonObject { ["msg"] = "E-Mail oder Passwort ist falsch." }, 400);
            }
            JsonObject? owner;
            string? session;
            var refreshToken = (string?)b["refresh_token"] ?? "";
            lock (_lock)
            {
                _refresh.Remove(refreshToken, out owner);
                _sessions.Remove(refreshToken, out session);
            }
            return owner is not null ? Session(owner, session) : J(new JsonObject { ["msg"] = "Refresh-Token ungueltig" }, 400);
        });
        app.MapPost("/auth/v1/verify", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            JsonObject? user;
            lock (_lock) _tokenHashes.Remove((string?)b["token_hash"] ?? "", out user);
            return user is not null && (string?)b["type"] == "magiclink" ? Session(user) : J(new JsonObject { ["msg"] = "Token ungueltig oder abgelaufen" }, 403);
        });
        app.MapPost("/auth/v1/logout", (HttpContext ctx) =>
        {
            var (user, refusal) = Caller(ctx);
            if (user is null) return refusal!;
            lock (_lock)
            {
                // scope=local ends the caller's session; none or global every session of the user.
                if (ctx.Request.Query["scope"] == "local")
                {
                    var session = _sessions[Bearer(ctx)];
                    foreach (var t in _sessions.Where(kv => kv.Value == session).Select(kv => kv.Key).ToList())
                    {
                        _access.Remove(t);
                        _refresh.Remove(t);
                        _sessions.Remove(t);
                    }
                }
                else
                {
                    Vergessen(_access, user);
                    Vergessen(_refresh, user);
                }
            }
            return Results.NoContent();
        });

        app.MapPost("/functions/v1/softphone-kopplung", async (HttpContext ctx) =>
        {
            var (_, refusal) = Caller(ctx, anonOk: true);
            if (refusal is not null) return refusal;
            var b = await Body(ctx);
            lock (_lock)
            {
                if ((string?)b["aktion"] == "einreichen")
                {
                    var code = ((string?)b["code"] ?? "").Replace("-", "").ToUpperInvariant();
                    if (!_pairings.TryGetValue(code, out var p) || p.Status != "offen" || p.Expires < DateTimeOffset.UtcNow)
                        return Fehler(404, "Kopplungscode ungueltig oder abgelaufen.");
                    p.Status = "wartet";
                    return J(new JsonObject { ["kopplung_id"] = p.Id, ["geraete_geheimnis"] = p.Secret, ["laeuft_ab"] = Pg(p.Expires), ["abfrage_intervall_s"] = 1 });
                }
                var pairing = _pairings.Values.FirstOrDefault(x => x.Id == (string?)b["kopplung_id"] && x.Secret == (string?)b["geraete_geheimnis"]);
                if (pairing is null) return Fehler(404, "Kopplung unbekannt");
                if (pairing.Status == "wartet" && pairing.Expires < DateTimeOffset.UtcNow) pairing.Status = "abgelaufen";
                var answer = new JsonObject { ["status"] = pairing.Status, ["abfrage_intervall_s"] = 1 };
                if (pairing.Status == "freigegeben" && pairing.TokenHash is null)
                {
                    pairing.TokenHash = Token();
                    _tokenHashes[pairing.TokenHash] = pairing.User;
                    answer["token_hash"] = pairing.TokenHash;
                    answer["email"] = (string?)pairing.User["email"];
                }
                return J(answer);
            }
        });

        app.MapPost("/functions/v1/softphone-provision", async (HttpContext ctx) =>
        {
            var (user, refusal) = Caller(ctx);
            if (user is null) return refusal!;
            var b = await Body(ctx);
            lock (_lock)
            {
                var konto = user["konto"]!.AsObject();
                var nebenstelle = user["nebenstelle"] as JsonObject;
                var geraete = user["geraete"]!.AsArray();
                if ((string?)b["aktion"] == "status")
                    return J(new JsonObject
                    {
                        ["konto"] = konto.DeepClone(), ["darf_verwalten"] = user["darf_verwalten"]?.DeepClone(),
                        ["nebenstelle"] = nebenstelle?.DeepClone(), ["geraete"] = geraete.DeepClone(),
                        ["ausgehende_rufnummern"] = user["ausgehende_rufnummern"]?.DeepClone(),
                    });
                if (konto["modul_aktiv"]?.GetValue<bool>() != true) return Fehler(403, "Modul Softphone im Konto abgeschaltet");
                if (nebenstelle is null) return Fehler(404, "Keine Nebenstelle fuer diesen Benutzer");
                if ((string?)nebenstelle["status"] == "gesperrt") return Fehler(423, "Nebenstelle gesperrt");
                var id = (string?)b["geraete_id"] ?? "";
                var geraet = geraete.Select(g => g!.AsObject()).FirstOrDefault(g => (string?)g["geraete_id"] == id);
                if (geraet is null)
                {
                    if (geraete.Count >= konto["max_geraete_je_nebenstelle"]!.GetValue<int>()) return Fehler(409, "Gerätelimit erreicht");
                    geraet = new JsonObject { ["id"] = "g-" + Token()[..8], ["geraete_id"] = id, ["status"] = "aktiv" };
                    geraete.Add(geraet);
                }
                geraet["plattform"] = (string?)b["plattform"];
                geraet["geraete_name"] = (string?)b["geraete_name"];
                geraet["app_version"] = (string?)b["app_version"];
                geraet["zuletzt_provisioniert_am"] = Pg(DateTimeOffset.UtcNow);
                return J(new JsonObject
                {
                    ["nebenstelle"] = nebenstelle.DeepClone(), ["geraet"] = geraet.DeepClone(), ["sip"] = user["sip"]!.DeepClone(),
                    ["beta"] = konto["beta"]?.DeepClone(),
                });
            }
        });

        app.MapPost("/functions/v1/softphone-device-revoke", async (HttpContext ctx) =>
        {
            var (user, refusal) = Caller(ctx);
            if (user is null) return refusal!;
            var b = await Body(ctx);
            lock (_lock)
            {
                var geraete = user["geraete"]!.AsArray();
                var weg = geraete.Where(g => (string?)g!["geraete_id"] == (string?)b["geraete_id"]).ToList();
                foreach (var g in weg) geraete.Remove(g);
                return J(new JsonObject { ["widerrufen"] = weg.Count, ["rotiert"] = false });
            }
        });

        app.MapGet("/rest/v1/{table}", (HttpContext ctx, string table) =>
        {
            var (user, refusal) = Caller(ctx);
            if (user is null) return refusal!;
            lock (_lock)
            {
                IEnumerable<JsonObject>? rows = table switch
                {
                    "contacts" => user["contacts"]!.AsArray().Select(c => c!.AsObject()),
                    Jobs => _jobs.Where(j => (string?)j["user_id"] == (string?)user["id"]),
                    _ => null,
                };
                if (rows is null) return Fehler(404, "Tabelle " + table + " gibt es nicht");
                return J(new JsonArray(Query(rows, ctx.Request.Query).Select(r => (JsonNode)r.DeepClone()).ToArray()));
            }
        });

        app.MapPost("/rest/v1/rpc/{name}", async (HttpContext ctx, string name) =>
        {
            var (user, refusal) = Caller(ctx);
            if (user is null) return refusal!;
            var b = await Body(ctx);
            lock (_lock)
            {
                var job = _jobs.FirstOrDefault(j => (string?)j["id"] == (string?)b["p_auftrag_id"] && (string?)j["user_id"] == (string?)user["id"]);
                if (job is null) return Fehler(404, "Waehlauftrag nicht gefunden");
                var status = (string)job["status"]!;
                if (name == "telefonie_waehlauftrag_beanspruchen")
                {
                    if (status == "offen" && Zeit((string?)job["laeuft_ab_am"]) < DateTimeOffset.UtcNow) Aendern(job, status = "abgelaufen");
                    if (status != "offen") return J(new JsonObject { ["gewonnen"] = false, ["status"] = status, ["auftrag"] = null });
                    job["geraete_id"] = (string?)b["p_geraete_id"];
                    Aendern(job, "beansprucht");
                    var auftrag = new JsonObject();
                    foreach (var key in new[] { "id", "ziel_nummer", "ziel_nummer_kanonisch", "anzeigename", "laeuft_ab_am", "kontext" })
                        auftrag[key] = job[key]?.DeepClone();
                    return J(new JsonObject { ["gewonnen"] = true, ["status"] = "beansprucht", ["auftrag"] = auftrag });
                }
                if (name != "telefonie_waehlauftrag_status") return Fehler(404, "Funktion unbekannt");
                var neu = (string?)b["p_status"] ?? "";
                if (status != "beansprucht" || neu is not ("gestartet" or "fehlgeschlagen" or "abgebrochen"))
                    return Fehler(409, $"Statuswechsel von {status} nach {neu} nicht erlaubt");
                job["fehler"] = (string?)b["p_fehler"];
                Aendern(job, neu);
                return J(new JsonObject { ["status"] = neu, ["uebergang"] = true });
            }
        });

        app.Map("/realtime/v1/websocket", Realtime);

        app.MapGet("/updates/manifest.json", (HttpContext ctx) =>
        {
            lock (_lock)
                return J(new JsonObject
                {
                    ["version"] = _updateVersion,
                    ["downloadUrl"] = $"https://{ctx.Request.Host}/updates/BrateLinSetup-{_updateVersion}.exe",
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(_wrongHash ? [] : _installer)),
                    ["releaseNotes"] = "Stand-in-Version", ["releaseDate"] = "2026-12-01T00:00:00Z",
                });
        });
        app.MapGet("/updates/{datei}", (string datei) =>
        {
            lock (_lock)
                return datei == $"BrateLinSetup-{_updateVersion}.exe" ? Results.Bytes(_installer, "application/octet-stream") : Results.NotFound();
        });

        // Dashboard actions of the stand-in: what a person does in the telefon.ki dashboard.
        app.MapGet("/stub/zertifikat", () => Results.Text(_cert.ExportCertificatePem()));
        app.MapPost("/stub/kopplung", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var user = UserByEmail((string?)b["email"]);
            if (user is null) return Fehler(404, "Benutzer unbekannt");
            var code = new string(Enumerable.Range(0, 8).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
            lock (_lock)
                _pairings[code] = new Pairing
                {
                    User = user, Id = Guid.NewGuid().ToString(), Secret = Token(),
                    Expires = DateTimeOffset.UtcNow.AddSeconds((int?)b["gueltig_s"] ?? 300),
                };
            return J(new JsonObject { ["code"] = code[..4] + "-" + code[4..] });
        });
        app.MapPost("/stub/kopplung/{entscheidung}", async (HttpContext ctx, string entscheidung) =>
        {
            var b = await Body(ctx);
            lock (_lock)
            {
                if (!_pairings.TryGetValue(((string?)b["code"] ?? "").Replace("-", ""), out var p)) return Fehler(404, "Code unbekannt");
                p.Status = entscheidung == "freigeben" ? "freigegeben" : "abgelehnt";
                return J(new JsonObject { ["status"] = p.Status });
            }
        });
        app.MapPost("/stub/waehlauftrag", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var user = UserByEmail((string?)b["email"]);
            if (user is null) return Fehler(404, "Benutzer unbekannt");
            var jetzt = DateTimeOffset.UtcNow;
            var job = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["user_id"] = (string?)user["id"], ["status"] = "offen",
                ["ziel_nummer"] = (string?)b["ziel_nummer"], ["ziel_nummer_kanonisch"] = (string?)b["ziel_nummer_kanonisch"],
                ["anzeigename"] = (string?)b["anzeigename"], ["kontext"] = new JsonObject { ["quelle"] = (string?)b["quelle"] ?? "Dashboard" },
                ["created_at"] = Pg(jetzt), ["laeuft_ab_am"] = Pg(jetzt.AddSeconds((int?)b["gueltig_s"] ?? 120)),
            };
            lock (_lock)
            {
                _jobs.Add(job);
                Push(job, "INSERT");
                return J(job.DeepClone());
            }
        });
        app.MapPost("/stub/konto", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var user = UserByEmail((string?)b["email"]);
            if (user is null) return Fehler(404, "Benutzer unbekannt");
            lock (_lock)
            {
                if (b["modul_aktiv"] is { } m) user["konto"]!["modul_aktiv"] = m.GetValue<bool>();
                if (b["max_geraete"] is { } max) user["konto"]!["max_geraete_je_nebenstelle"] = max.GetValue<int>();
                if (b["gesperrt"] is { } g && user["nebenstelle"] is JsonObject n) n["status"] = g.GetValue<bool>() ? "gesperrt" : "aktiv";
                if (b["ohne_nebenstelle"]?.GetValue<bool>() == true) user["nebenstelle"] = null;
                return J(user.DeepClone());
            }
        });
        app.MapPost("/stub/update", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (_lock) Publish((string?)b["version"] ?? _updateVersion, (bool?)b["falscher_hash"] ?? false);
            return J(new JsonObject { ["version"] = _updateVersion });
        });
        app.MapPost("/stub/sitzung-ablaufen", async (HttpContext ctx) =>
        {
            var user = UserByEmail((string?)(await Body(ctx))["email"]);
            lock (_lock) Vergessen(_access, user);
            return J(new JsonObject());
        });
    }

    /// <summary>PostgREST in small: col=eq.x / gt.x / lt.x filters, order=a.asc,b.desc.nullslast, limit, offset.</summary>
    static IEnumerable<JsonObject> Query(IEnumerable<JsonObject> rows, IQueryCollection q)
    {
        foreach (var (key, value) in q)
        {
            // The select parameter is skipped, so whole rows come back, unlike PostgREST, which
            // returns only the listed columns.
            if (key is "select" or "order" or "limit" or "offset") continue;
            var (op, wanted) = (value.ToString().Split('.', 2)[0], value.ToString().Split('.', 2).ElementAtOrDefault(1) ?? "");
            rows = rows.Where(r =>
            {
                var have = r[key] is JsonValue v ? v.ToString() : null;
                // Values are compared as timestamps only when both sides parse as times, and
                // otherwise as ordinal strings, so numbers compare as text ("10" sorts before
                // "9"); PostgREST compares by column type. An operator other than eq, gt or lt
                // matches no row here, whereas PostgREST answers with an error.
                var cmp = Zeit(have) is { } a && Zeit(wanted) is { } b ? a.CompareTo(b) : string.CompareOrdinal(have, wanted);
                return have is not null && op switch { "eq" => have == wanted, "gt" => cmp > 0, "lt" => cmp < 0, _ => false };
            });
        }
        var list = rows.ToList();
        foreach (var part in ((string?)q["order"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            var bits = part.Split('.');
            var desc = bits.ElementAtOrDefault(1) == "desc";
            // Sorting is by string value, and nulls go last for every direction; any nullsfirst or
            // nullslast suffix is ignored. PostgreSQL, which PostgREST uses, sorts nulls first for
            // desc by default and compares values by column type.
            list = list.OrderBy(r => r[bits[0]] is null ? 1 : 0)
                .ThenBy(r => r[bits[0]]?.ToString() ?? "", desc ? Comparer<string>.Create((x, y) => string.CompareOrdinal(y, x)) : StringComparer.Ordinal)
                .ToList();
        }
        var offset = int.TryParse(q["offset"], out var o) ? o : 0;
        var limit = int.TryParse(q["limit"], out var l) ? l : int.MaxValue;
        return list.Skip(offset).Take(limit);
    }

    void Aendern(JsonObject job, string status)
    {
        job["status"] = status;
        Push(job, "UPDATE");
    }

    /// <summary>Sends the change to every channel of the job's user on that table (called under the lock).</summary>
    void Push(JsonObject job, string type)
    {
        // The event kind asked for in the join config is not checked, so every channel joined on
        // the jobs table gets both INSERT and UPDATE frames. Real Realtime sends only the events a
        // channel subscribed to.
        foreach (var s in _subscribers.Where(s => s.Table == Jobs && (string?)s.User?["id"] == (string?)job["user_id"]))
            _ = Send(s, new JsonObject
            {
                ["topic"] = s.Topic, ["event"] = "postgres_changes", ["ref"] = null,
                ["payload"] = new JsonObject
                {
                    ["ids"] = new JsonArray(1),
                    ["data"] = new JsonObject { ["type"] = type, ["schema"] = "public", ["table"] = Jobs, ["record"] = job.DeepClone(), ["commit_timestamp"] = Pg(DateTimeOffset.UtcNow) },
                },
            });
    }

    static async Task Send(Subscriber s, JsonObject frame)
    {
        await s.Gate.WaitAsync();
        try { await s.Socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { s.Gate.Release(); }
    }

    async Task Realtime(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest || ctx.Request.Query["apikey"] != _anonKey)
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var gate = new SemaphoreSlim(1);
        var buffer = new byte[64 * 1024];
        Subscriber? sub = null;
        using var ende = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted,
            ctx.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ende.Token);
                    ms.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (JsonNode.Parse(ms.ToArray()) is not JsonObject msg) continue;
                var topic = (string?)msg["topic"] ?? "";
                var payload = msg["payload"] as JsonObject ?? new JsonObject();
                var status = "ok";
                switch ((string?)msg["event"])
                {
                    case "phx_join":
                        var change = payload["config"]?["postgres_changes"]?[0];
                        JsonObject? user;
                        lock (_lock) user = _access.GetValueOrDefault((string?)payload["access_token"] ?? "");
                        // A join succeeds only when the first postgres_changes entry carries
                        // exactly the filter user_id=eq.<id> for the token's user. Real Realtime
                        // also accepts other filters and joins with no filter, and it honours
                        // further entries in the list.
                        if (user is null || (string?)change?["filter"] != "user_id=eq." + (string?)user["id"])
                        {
                            status = "error";
                            break;
                        }
                        lock (_lock)
                        {
                            if (sub is not null) _subscribers.Remove(sub);
                            sub = new Subscriber(ws, gate, topic, (string?)change?["table"] ?? "") { User = user };
                            _subscribers.Add(sub);
                        }
                        break;
                    case "access_token":
                        lock (_lock)
                            if (sub is not null && _access.GetValueOrDefault((string?)payload["access_token"] ?? "") is { } u) sub.User = u;
                        continue;
                }
                await Send(new Subscriber(ws, gate, topic, ""), new JsonObject
                {
                    ["topic"] = topic, ["event"] = "phx_reply", ["ref"] = msg["ref"]?.DeepClone(), ["join_ref"] = msg["join_ref"]?.DeepClone(),
                    ["payload"] = new JsonObject { ["status"] = status, ["response"] = new JsonObject() },
                });
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException) { }
        finally
        {
            lock (_lock) if (sub is not null) _subscribers.Remove(sub);
        }
    }
}
