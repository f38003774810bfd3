/*
 * AppUpdater against a feed served on loopback, and Firewall against the netsh and cmd.exe
 * stand-ins in stubs/firewall.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Polyfills;
using Xunit;

namespace Cablink.Server.Tests;

/// <summary>
/// Serves an update feed from an HttpListener on a free loopback port and names it in an
/// update.json written beside the test binaries. Each check asserts that AppUpdater marks an update
/// ready only when the version is newer and the download matches the checksum. The server loop
/// records every path it is asked for, so a test can tell whether the installer was fetched. The
/// firewall test puts stub commands first on PATH and points them at a temp file for the rules.
/// </summary>
public sealed class UpdateAndFirewallTests : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly string _settings = Path.Combine(AppContext.BaseDirectory, "update.json");
    private readonly byte[] _installer = Encoding.UTF8.GetBytes("installateur");
    private string _feed = "{}";

    public UpdateAndFirewallTests()
    {
        int port = TestServer.FreePort();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        _ = Task.Run(ServeAsync);
        File.WriteAllText(_settings, $"{{\"feed\":\"http://127.0.0.1:{port}/feed.json\"}}");
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context = await _http.GetContextAsync();
            _requests.Enqueue(context.Request.Url.AbsolutePath);
            // Any path other than /feed.json gets the installer bytes, so whatever URL the feed
            // names returns them.
            byte[] body = context.Request.Url.AbsolutePath == "/feed.json" ? Encoding.UTF8.GetBytes(_feed) : _installer;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        File.Delete(_settings);
        _http.Close();
    }

    /// <summary>Runs one check of a fresh updater against a feed offering <paramref name="version"/>.</summary>
    private async Task<AppUpdater> CheckAsync(string version, string sha256)
    {
        // The feed is replaced before each check, and ServeAsync reads the current value on every
        // request.
        _feed = $"{{\"server\":{{\"version\":\"{version}\",\"url\":\"cablink-test-setup.exe\",\"sha256\":\"{sha256}\"}}}}";
        // Empties the request log so the assertions see only this check's requests.
        while (_requests.TryDequeue(out _)) { }
        var updater = new AppUpdater("server");
        var ready = new TaskCompletionSource<bool>();
        updater.UpdateReady += _ => ready.TrySetResult(true);
        Assert.True(updater.IsInstalled);
        // With a one-hour interval, only the first check falls inside the two-second wait below;
        // when no update becomes ready, the wait simply times out.
        _ = updater.RunPeriodicChecksAsync(TimeSpan.FromHours(1));
        await Task.WhenAny(ready.Task, Task.Delay(2000));
        return updater;
    }

    [Fact]
    public async Task OnlyANewerVersionWithTheRightChecksumIsReady()
    {
        string sha = Convert.ToHexString(SHA256.HashData(_installer));

        AppUpdater same = await CheckAsync("1.0.0", sha);
        Assert.Null(same.Ready);
        // The version is not newer, so only the feed was fetched and nothing was downloaded.
        Assert.Equal(["/feed.json"], _requests);

        // The installer is downloaded, but its checksum doesn't match, so no update is ready.
        AppUpdater tampered = await CheckAsync("1.0.1", new string('0', 64));
        Assert.Null(tampered.Ready);
        Assert.Contains("/cablink-test-setup.exe", _requests);

        // Lower-case hex is accepted here, although Convert.ToHexString above gives upper case.
        AppUpdater newer = await CheckAsync("1.0.1", sha.ToLowerInvariant());
        Assert.Equal("1.0.1", newer.Ready?.Version);
        string downloaded = Path.Combine(DataDirectory.Default, "updates", "cablink-test-setup.exe");
        Assert.Equal(_installer, File.ReadAllBytes(downloaded));
        File.Delete(downloaded);
    }

    [Fact]
    public void FirewallRulesExistOnlyAfterConfigure()
    {
        string stubs = AppContext.BaseDirectory;
        // Walks up from the test binaries until it finds a folder that contains stubs/firewall.
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "firewall")))
            stubs = Path.GetDirectoryName(stubs)!;
        string rules = Path.GetTempFileName();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Puts the stubs ahead of the real commands, joined with the Unix path separator;
        // NETSH_RULES names the file the rules go to.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "firewall") + ":" + path);
        Environment.SetEnvironmentVariable("NETSH_RULES", rules);
        try
        {
            Assert.False(Firewall.IsConfigured());
            Assert.True(Firewall.Configure(47470, 47471));
            Assert.True(Firewall.IsConfigured());
            // Configure was given two ports, and two lines end up in the rules file.
            Assert.Equal(2, File.ReadAllLines(rules).Length);
        }
        finally
        {
            // Restores PATH and clears NETSH_RULES, so later code in the same process sees the
            // real environment.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("NETSH_RULES", null);
            File.Delete(rules);
        }
    }
}
