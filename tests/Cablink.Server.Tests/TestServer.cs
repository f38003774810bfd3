/*
 * A ChatServer on a free loopback port over a fresh data folder, opened as TrayApp opens it, and a
 * TLS client that speaks the protocol through FrameConnection.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Cablink.Server.Data;
using Cablink.Shared;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Cablink.Server.Tests;

public sealed class TestServer : IDisposable
{
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "cablink-test-" + Guid.NewGuid().ToString("N"));
    public ServerRuntime Runtime { get; }
    public ServerIdentity Identity { get; }
    public ChatServer Chat { get; }

    public TestServer()
    {
        Directory.CreateDirectory(DataDir);
        Runtime = ServerRuntime.Open(DataDir);
        Runtime.Config.TcpPort = FreePort();
        Identity = ServerIdentity.LoadOrCreate(DataDir, Runtime.Config.Name);
        Chat = new ChatServer(Runtime.Config, Runtime.Database, Identity, NullLogger<ChatServer>.Instance);
        Chat.StartAsync(CancellationToken.None).Wait();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public Task<TestClient> ConnectAsync() => TestClient.ConnectAsync(Runtime.Config.TcpPort);

    /// <summary>Registers a new account and returns its connected client and what auth.ok carried.</summary>
    public async Task<(TestClient Client, AuthOk Ok)> RegisterAsync(string username, string password = "motdepasse")
    {
        var client = await ConnectAsync();
        await client.SendAsync("auth.register", new RegisterRequest(1, Runtime.Config.JoinCode, username, username.ToUpperInvariant(), password));
        return (client, (await client.ExpectAsync("auth.ok")).Read<AuthOk>());
    }

    public async Task<Envelope> LoginAsync(string? username, string? password, string? token = null)
    {
        using var client = await ConnectAsync();
        await client.SendAsync("auth.login", new LoginRequest(1, token, username, password));
        return await client.NextAsync();
    }

    public void Dispose()
    {
        Chat.StopAsync(CancellationToken.None).Wait();
        // The database stays open: a closing session may still be using it, and Linux removes an
        // open file once it is closed.
        Directory.Delete(DataDir, true);
    }
}

public sealed class TestClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly FrameConnection _conn;

    private TestClient(TcpClient tcp, FrameConnection conn)
    {
        _tcp = tcp;
        _conn = conn;
    }

    public static async Task<TestClient> ConnectAsync(int port)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var ssl = new System.Net.Security.SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("cablink", null, SslProtocols.Tls12, false);
        return new TestClient(tcp, new FrameConnection(ssl, 1 << 20));
    }

    private static CancellationToken Soon() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public Task SendAsync(string type, object? data) => _conn.SendAsync(type, data, Soon());

    /// <summary>The next frame whose type passes <paramref name="wanted"/>; fails when the server closes first.</summary>
    private async Task<Envelope> NextWhereAsync(Func<string, bool> wanted)
    {
        while (true)
        {
            Envelope env = await _conn.ReceiveAsync(Soon()) ?? throw new EndOfStreamException("Connexion fermée.");
            if (wanted(env.Type))
                return env;
        }
    }

    /// <summary>The next frame other than a presence list.</summary>
    public Task<Envelope> NextAsync() => NextWhereAsync(type => type != "users");

    public async Task<Envelope> ExpectAsync(string type)
    {
        Envelope env = await NextAsync();
        Assert.Equal(type, env.Type);
        return env;
    }

    /// <summary>The next presence list.</summary>
    public async Task<UserListDto> UsersAsync() => (await NextWhereAsync(type => type == "users")).Read<UserListDto>();

    /// <summary>True when the server ends the connection before sending anything but presence lists.</summary>
    public async Task<bool> IsClosedAsync()
    {
        try
        {
            await NextAsync();
            return false;
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
        {
            return true;
        }
    }

    public void Dispose() => _tcp.Dispose();
}
