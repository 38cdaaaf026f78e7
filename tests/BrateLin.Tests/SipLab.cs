// The call jobs' lab: a UI-like thread for the phone, and baresip far ends driven over ctrl_tcp.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BrateLin.Tests;

/// <summary>One thread that runs everything posted to it, as the app's UI thread does.</summary>
sealed class UiThread : SynchronizationContext, IDisposable
{
    /// <summary>
    /// Holds posted callbacks until the one "ui" thread takes them off, one at a time in FIFO
    /// order.
    /// </summary>
    readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

    public UiThread()
    {
        // The thread installs this context as its own, so awaits inside posted callbacks resume
        // here. Its loop ends once CompleteAdding is called. Being a background thread, it does
        // not keep the test process alive.
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true, Name = "ui" }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        // After Dispose, Add throws InvalidOperationException. Late posts are dropped quietly.
        try { _queue.Add((d, state)); }
        catch (InvalidOperationException) { }
    }

    public void Dispatch(Action action) => Post(_ => action(), null);

    public Task<T> Get<T>(Func<T> f)
    {
        // RunContinuationsAsynchronously stops the awaiting test code from continuing inline on
        // the ui thread, where it would block the queue.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            // Exceptions from f go into the task. Otherwise they would escape the loop and end the
            // ui thread.
            try { done.SetResult(f()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    public Task Run(Action action) => Get(() => { action(); return true; });

    /// <summary>
    /// Evaluates the condition on the ui thread, every 20 ms through Phone.Eventually, until it
    /// holds or the seconds run out.
    /// </summary>
    public Task Until(Func<bool> condition, int seconds = 10) => Phone.Eventually(() => Get(condition), seconds);

    public void Dispose() => _queue.CompleteAdding();
}

/// <summary>A baresip far end (stubs/baresip/USER), its SIP trace and its call events.</summary>
sealed class FarEnd : IDisposable
{
    public readonly string User;
    readonly Process _process;
    /// <summary>
    /// Only stdout lines, guarded by a lock on this list, because output arrives on a
    /// process-reader thread.
    /// </summary>
    readonly List<string> _trace = new();
    readonly List<JsonObject> _events = new();
    /// <summary>
    /// Maps a command token to the pending Command awaiting its response. ReadAsync completes and
    /// removes the entry.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _responses = new();
    TcpClient? _tcp;
    int _token;

    FarEnd(string user, Process process)
    {
        User = user;
        _process = process;
    }

    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "baresip"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static async Task<FarEnd> StartAsync(string user)
    {
        var p = new Process
        {
            StartInfo = new ProcessStartInfo("baresip", ["-s", "-f", Path.Combine(Root, "stubs", "baresip", user)])
            { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true },
        };
        var far = new FarEnd(user, p);
        p.OutputDataReceived += (_, e) => { if (e.Data is { } l) lock (far._trace) far._trace.Add(l); };
        p.Start();
        // Stderr is read so its pipe keeps draining, but its lines are not kept.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Waits up to 15 s for the registration's 200 OK in the trace before connecting to the
        // control port.
        await Phone.Eventually(() => far.Saw($"{user}@127.0.0.1: {{0/UDP/v4}} 200 OK"), 15);
        // The control port is 4400 plus the numeric user, for example user "201" gives 4601. The
        // user name must therefore parse as an int.
        far._tcp = new TcpClient("127.0.0.1", 4400 + int.Parse(user));
        // The reader runs unawaited for the life of the connection.
        _ = far.ReadAsync(far._tcp.GetStream());
        return far;
    }

    public bool Saw(string text)
    {
        lock (_trace) return _trace.Any(l => l.Contains(text, StringComparison.Ordinal));
    }

    public void Forget()
    {
        lock (_trace) _trace.Clear();
        lock (_events) _events.Clear();
    }

    async Task ReadAsync(NetworkStream s)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        try
        {
            // Netstring framing: digits collect until ':', then the payload plus the trailing ','
            // is read. For example "12:{...12 bytes},".
            while (await s.ReadAsync(one) == 1)
            {
                if (one[0] != ':') { buf.Add(one[0]); continue; }
                var data = new byte[int.Parse(Encoding.ASCII.GetString(buf.ToArray())) + 1];
                buf.Clear();
                await s.ReadExactlyAsync(data);
                // Parses every byte except the last, which is the ',' terminator.
                var msg = JsonNode.Parse(data.AsSpan(0, data.Length - 1))!.AsObject();
                // Responses with a known token complete their Command. Everything else, including
                // call events, goes to _events for Event to find.
                if (msg["response"] is not null && _responses.TryRemove((string)msg["token"]!, out var r)) r.SetResult(msg);
                else lock (_events) _events.Add(msg);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    /// <summary>A menu command such as dial, accept, hangup, hold or resume.</summary>
    public async Task<JsonObject> Command(string command, string param = "")
    {
        // Interlocked gives concurrent commands distinct tokens. The waiter is registered before
        // sending, so a fast response still finds it.
        var token = Interlocked.Increment(ref _token).ToString();
        var answer = _responses[token] = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        var json = Encoding.UTF8.GetBytes(new JsonObject { ["command"] = command, ["params"] = param, ["token"] = token }.ToJsonString());
        // Frames the request with the same netstring format: length, ':', JSON, ','.
        await _tcp!.GetStream().WriteAsync(Encoding.ASCII.GetBytes(json.Length + ":").Concat(json).Append((byte)',').ToArray());
        // Throws TimeoutException if no matching response arrives within 10 s.
        return await answer.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The first call event of that type (from that peer) since the last Forget.</summary>
    public async Task<JsonObject> Event(string type, string? peer = null, int seconds = 10)
    {
        JsonObject? found = null;
        await Phone.Eventually(() =>
        {
            // Matches on "type" and, when a peer is given, also on "peeruri". Events older than
            // the last Forget are gone.
            lock (_events) found = _events.FirstOrDefault(e => (string?)e["type"] == type && (peer is null || (string?)e["peeruri"] == peer));
            return found is not null;
        }, seconds);
        return found!;
    }

    public void Dispose()
    {
        // Closing the socket first lets ReadAsync end through its caught exceptions. An
        // InvalidOperationException from Kill is ignored.
        _tcp?.Dispose();
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
