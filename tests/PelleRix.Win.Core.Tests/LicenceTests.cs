using System.Net;
using System.Net.Sockets;
using System.Text;
using PelleRix.Win.Core.Licensing;
using Xunit;

namespace PelleRix.Win.Core.Tests;

// The licence through LicenseManager with the engine's own verifiers, which refuse every key.
public class LicenceTests
{
    // Not a key of any kind: 32 zero bytes, so the build counts as one with a public key while
    // nothing can verify against it.
    private static readonly string ZeroKey = Convert.ToBase64String(new byte[32]);
    /// <summary>
    /// A fixed start keeps the day counts exact.
    /// </summary>
    private static readonly DateTime Start = new(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// These are the only entries the manager writes when there is no server, listed sorted as
    /// Order() returns them.
    /// </summary>
    private static readonly string[] LocalOnly = ["latest-clock", "trial-start"];

    /// <summary>
    /// Write always succeeds, and a name never written reads as Missing.
    /// </summary>
    private sealed class MemoryStore : ISecretStore
    {
        public readonly Dictionary<string, string> Entries = new();
        public StoreRead Read(string name)
            => Entries.TryGetValue(name, out var value) ? new(StoreReadStatus.Value, value) : new(StoreReadStatus.Missing, null);
        public bool Write(string name, string value) { Entries[name] = value; return true; }
        public void Delete(string name) => Entries.Remove(name);
    }

    // Answers each request on loopback with the next canned reply, noting path and body.
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly List<(string Path, string Body)> Requests = new();
        public string Address { get; }

        public LoopbackServer(params (int Status, string Body)[] replies)
        {
            // Port 0 makes the system pick a free port. The probe is stopped so HttpListener can
            // take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            // Serves exactly as many requests as there are replies, then stops taking them.
            _ = Task.Run(async () =>
            {
                foreach (var (status, body) in replies)
                {
                    var context = await _listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    // The request is noted before the reply is sent, so it is listed by the time
                    // the client's await returns.
                    Requests.Add((context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync()));
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private readonly MemoryStore _store = new();
    private DateTime _clock = Start;

    private LicenseManager Manager(string publicKey, ILicenseServer? server = null)
        => new(_store, server, publicKey, "machine", () => _clock, _ => { });

    [Fact]
    public async Task ActivationWithoutAPublicKeySaysKeysCannotBeChecked()
    {
        // An empty public key gives Development, and activation is refused before any key is read.
        var licence = Manager("");
        licence.Evaluate();
        Assert.IsType<LicenseState.Development>(licence.State);
        Assert.Equal(LicenseManager.ActivateResult.NoPublicKey, await licence.ActivateAsync("AA1-anything", default));
        Assert.Contains("can't be checked", licence.LastMessage);
    }

    [Fact]
    public void TrialCountsDownWithTheClockAndEnds()
    {
        var licence = Manager(ZeroKey);
        licence.Evaluate();
        // The trial runs 90 days: 60 remain at day 30, and at day 90 the state is Expired rather
        // than Trial(0).
        Assert.Equal(new LicenseState.Trial(90), licence.State);
        _clock = Start.AddDays(30);
        licence.Evaluate();
        Assert.Equal(new LicenseState.Trial(60), licence.State);
        _clock = Start.AddDays(90);
        licence.Evaluate();
        Assert.IsType<LicenseState.Expired>(licence.State);
    }

    [Fact]
    public void ClockSetBackPastTheAllowanceReadsAsExpired()
    {
        var licence = Manager(ZeroKey);
        licence.Evaluate();
        _clock = Start.AddDays(10);
        licence.Evaluate();
        // Within the allowance the latest time seen stands in for now, so no day is won back.
        _clock = Start.AddDays(9.5);
        licence.Evaluate();
        Assert.Equal(new LicenseState.Trial(80), licence.State);
        _clock = Start.AddDays(8);
        // A restart reads the same store.
        var restarted = Manager(ZeroKey);
        restarted.Evaluate();
        Assert.IsType<LicenseState.Expired>(restarted.State);
    }

    [Fact]
    public async Task TickRegistersTheTrialOnlyWithAServer()
    {
        var alone = Manager(ZeroKey);
        await alone.TickAsync(default);
        Assert.Equal(new LicenseState.Trial(90), alone.State);
        Assert.Equal(LocalOnly, _store.Entries.Keys.Order());

        using var server = new LoopbackServer((200, "{}"));
        await Manager(ZeroKey, new LicenseServerClient(server.Address)).TickAsync(default);
        // With a server, the tick posts the machine id to /v1/trial once.
        Assert.Equal(("/v1/trial", """{"machine":"machine"}"""), Assert.Single(server.Requests));
    }

    [Fact]
    public async Task AKeyThatDoesNotVerifyIsRefused()
    {
        var licence = Manager(ZeroKey);
        // An unknown prefix is Malformed. "AA1-" with 96 zero bytes parses but cannot verify.
        Assert.Equal(LicenseManager.ActivateResult.Malformed, await licence.ActivateAsync("BB1-pasted", default));
        Assert.Equal(LicenseManager.ActivateResult.BadSignature,
            await licence.ActivateAsync("AA1-" + Convert.ToBase64String(new byte[96]), default));
        licence.Evaluate();
        // Refused keys leave the trial as it was and write nothing new.
        Assert.Equal(new LicenseState.Trial(90), licence.State);
        Assert.Equal(LocalOnly, _store.Entries.Keys.Order());
    }

    [Fact]
    public async Task ServerClientReadsAnswersAndNamedRefusalsButNotOtherErrors()
    {
        using var server = new LoopbackServer((200, """{"status":"ok"}"""), (429, """{"error":"rate-limited"}"""), (500, "down"));
        // The trailing slash on the address does not double the path, which stays "/v1/check".
        var client = new LicenseServerClient(server.Address + "/");
        Assert.Equal("ok", (await client.PostAsync("/v1/check", new { key = "k" }, default))?.GetProperty("status").GetString());
        // A 429 that carries a JSON body comes back parsed. A 500 with a plain body gives null.
        Assert.Equal("rate-limited", (await client.PostAsync("/v1/check", new { key = "k" }, default))?.GetProperty("error").GetString());
        Assert.Null(await client.PostAsync("/v1/check", new { key = "k" }, default));
        // Property names are sent as written, in lower case.
        Assert.Equal(("/v1/check", """{"key":"k"}"""), server.Requests[0]);
    }
}
