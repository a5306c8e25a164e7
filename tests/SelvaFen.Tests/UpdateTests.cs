using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelvaFen.Core.Updates;

namespace SelvaFen.Tests;

/// <summary>The update channel against a server on 127.0.0.1. The only class that sets SELVAFEN_UPDATES.</summary>
public sealed class UpdateTests : IDisposable
{
    private readonly UpdateServer _server = new();
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(300_000);
    private static readonly Version Current = UpdateChecker.CurrentVersion;
    private static readonly string Newer = new Version(Current.Major, Current.Minor + 1, 0).ToString();

    public UpdateTests() => _server.Files["/setup.exe"] = _installer;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELVAFEN_UPDATES", null);
        _server.Dispose();
    }

    private UpdateChecker Publish(string version, bool important = false, string? url = null, string? sha = null)
    {
        _server.Files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version = version, Date = "2026-03-01", Important = important,
            Notes = new Dictionary<string, string> { ["en"] = "Faster scans.", ["fr"] = "Analyse plus rapide." },
            Url = url ?? _server.Address + "setup.exe", Sha256 = sha ?? Convert.ToHexString(SHA256.HashData(_installer)),
        });
        return Channel(_server.Address + "manifest.json");
    }

    private static UpdateChecker Channel(string address)
    {
        Environment.SetEnvironmentVariable("SELVAFEN_UPDATES", address);
        return UpdateChecker.Official()!;
    }

    [Fact]
    public async Task OnlyANewerVersionIsOfferedAndASkippedOneOnlyWhenImportant()
    {
        var offer = await Publish(Newer).CheckAsync(null);
        Assert.Equal(Newer, offer?.Version.ToString());
        Assert.Equal("Analyse plus rapide.", offer!.Manifest.NotesFor("fr"));
        Assert.Equal("Faster scans.", offer.Manifest.NotesFor("de"));

        Assert.Null(await Publish(Current.ToString(2)).CheckAsync(null));
        Assert.Null(await Publish(Newer).CheckAsync(Newer));
        Assert.True((await Publish(Newer, important: true).CheckAsync(Newer))?.Manifest.Important);
    }

    [Fact]
    public async Task CheckFailsWithTheProblemOfTheChannel()
    {
        async Task<UpdateProblem> ProblemOf(UpdateChecker checker)
            => (await Assert.ThrowsAsync<UpdateException>(() => checker.CheckAsync(null))).Problem;

        var checker = Publish(Newer);
        _server.Files["/manifest.json"] = Encoding.UTF8.GetBytes("{ \"Version\": ");
        Assert.Equal(UpdateProblem.Invalid, await ProblemOf(checker));
        Assert.Equal(UpdateProblem.Invalid, await ProblemOf(Publish(Newer, sha: "")));
        Assert.Equal(UpdateProblem.BadUrl, await ProblemOf(Publish(Newer, url: "file:///tmp/setup.exe")));
        Assert.Equal(UpdateProblem.BadUrl, await ProblemOf(Publish(Newer, url: "http://example.com/setup.exe")));
        Assert.Equal(UpdateProblem.BadUrl, await ProblemOf(Channel("ftp://127.0.0.1/manifest.json")));
        Assert.Equal(UpdateProblem.Network, await ProblemOf(Channel($"http://127.0.0.1:{UpdateServer.FreePort()}/manifest.json")));
    }

    [Fact]
    public async Task DownloadWritesTheInstallerOnlyWhenItsSha256Matches()
    {
        using var dir = new TempFolder();
        var offer = await Publish(Newer).CheckAsync(null);
        var progress = new Recorder();
        var installer = await UpdateDownloader.DownloadAsync(offer!.Manifest, dir.Path, progress, CancellationToken.None, false);
        Assert.Equal(_installer, File.ReadAllBytes(installer));
        Assert.True(progress.Values.Count > 2 && progress.Values.All(v => v is >= 0 and <= 1));
        Assert.Equal([0d, 1d], [progress.Values[0], progress.Values[^1]]);

        File.Delete(installer);
        offer.Manifest.Sha256 = new string('0', 64);
        var error = await Assert.ThrowsAsync<UpdateException>(
            () => UpdateDownloader.DownloadAsync(offer.Manifest, dir.Path, new Recorder(), CancellationToken.None, false));
        Assert.Equal(UpdateProblem.Signature, error.Problem);
        Assert.Empty(Directory.EnumerateFiles(dir.Path));
    }

    [Fact]
    public void ScheduleMovesTheNextCheckAndForgetsAnOfferNoLongerWanted()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(UpdateSchedule.IsDue(new UpdateState(), now));

        var offer = new UpdateOffer(Version.Parse(Newer), new UpdateManifest { Version = Newer });
        var state = UpdateSchedule.Checked(offer, now);
        Assert.Equal(Newer, state.OfferVersion);
        Assert.False(UpdateSchedule.IsDue(state, now + UpdateSchedule.CheckInterval - TimeSpan.FromMinutes(1)));
        Assert.True(UpdateSchedule.IsDue(state, now + UpdateSchedule.CheckInterval));

        var later = now + TimeSpan.FromDays(3);
        UpdateSchedule.Failed(state, later);
        Assert.False(UpdateSchedule.IsDue(state, later));
        Assert.True(UpdateSchedule.IsDue(state, later + UpdateSchedule.RetryInterval));

        Assert.False(UpdateSchedule.ForgetStaleOffer(state, Current, ""));
        state.Important = true;
        Assert.False(UpdateSchedule.ForgetStaleOffer(state, Current, Newer));
        state.Important = false;
        Assert.True(UpdateSchedule.ForgetStaleOffer(state, Current, Newer));
        Assert.Null(state.OfferVersion);
        state.OfferVersion = Newer;
        Assert.True(UpdateSchedule.ForgetStaleOffer(state, Version.Parse(Newer), ""));
        Assert.Null(state.OfferVersion);
    }

    [Fact]
    public void ACopyWithoutAChannelHasNoChecker()
    {
        Environment.SetEnvironmentVariable("SELVAFEN_UPDATES", null);
        Assert.Null(UpdateChecker.Official());
    }

    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>Serves <see cref="Files"/> (path → body) on 127.0.0.1; anything else is a 404.</summary>
    private sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public UpdateServer()
        {
            Address = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            _ = ServeAsync();
        }

        public string Address { get; }
        public Dictionary<string, byte[]> Files { get; } = [];

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
