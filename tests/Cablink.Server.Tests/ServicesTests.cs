/*
 * The hosted services beside ChatServer, and the account actions of the status window.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Cablink.Shared;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Cablink.Server.Tests;

/// <summary>
/// Runs DiscoveryResponder, PurgeService and ChatServer's account actions against a TestServer and
/// checks what clients observe. Discovery must send a UDP reply only to the exact request string.
/// Removing expired messages must send a chat.purge frame. Resetting a password or deleting an
/// account must close that account's open connection.
/// </summary>
public sealed class ServicesTests : IDisposable
{
    private readonly TestServer _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task DiscoveryAnswersOnlyTheRequest()
    {
        // Binds a UDP socket to port 0 so the system picks a free port, then releases it for the
        // responder.
        using (var probe = new UdpClient(0))
            _server.Runtime.Config.DiscoveryPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        var responder = new DiscoveryResponder(_server.Runtime.Config, _server.Identity, NullLogger<DiscoveryResponder>.Instance);
        await responder.StartAsync(CancellationToken.None);
        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var target = new IPEndPoint(IPAddress.Loopback, _server.Runtime.Config.DiscoveryPort);
            async Task SendAsync(string request)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                await udp.SendAsync(bytes, bytes.Length, target);
            }
            // A single receive is started before anything is sent: the wrong request must leave it
            // pending, and the right request must then complete it.
            Task<UdpReceiveResult> answer = udp.ReceiveAsync();

            // A request string other than ProtocolInfo.DiscoveryRequest must get no reply within
            // one second.
            await SendAsync("CABLINK-DISCOVER/2");
            Assert.NotSame(answer, await Task.WhenAny(answer, Task.Delay(1000)));
            await SendAsync(ProtocolInfo.DiscoveryRequest);
            Assert.Same(answer, await Task.WhenAny(answer, Task.Delay(10000)));
            using var reply = JsonDocument.Parse((await answer).Buffer);
            // The JSON reply carries the TCP port and the certificate fingerprint, and both are
            // checked against the server's own values.
            Assert.Equal(_server.Runtime.Config.TcpPort, reply.RootElement.GetProperty("tcpPort").GetInt32());
            Assert.Equal(_server.Identity.Fingerprint, reply.RootElement.GetProperty("fingerprint").GetString());
        }
        finally
        {
            await responder.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task PurgeRemovesExpiredMessagesAndTellsClients()
    {
        var (alice, ok) = await _server.RegisterAsync("alice");
        using (alice)
        {
            var db = _server.Runtime.Database;
            // Dated one day past the configured retention, so this is the message that counts as
            // expired.
            db.InsertMessage(ok.Self.Id, null, "ancien", DateTimeOffset.UtcNow.AddDays(-_server.Runtime.Config.RetentionDays - 1));
            db.InsertMessage(ok.Self.Id, null, "récent", DateTimeOffset.UtcNow.AddDays(-1));

            var purge = new PurgeService(_server.Chat);
            await purge.StartAsync(CancellationToken.None);
            // StartAsync on its own is expected to run a purge soon enough for the connected
            // client to receive chat.purge.
            await alice.ExpectAsync("chat.purge");
            await purge.StopAsync(CancellationToken.None);
            Assert.Equal(["récent"], db.GetMessagesFor(ok.Self.Id, DateTimeOffset.MinValue, 10).Select(m => m.Text));
        }
    }

    [Fact]
    public async Task ResetPasswordAndDeleteUserDisconnectTheAccount()
    {
        var (alice, aliceOk) = await _server.RegisterAsync("alice");
        var (bob, bobOk) = await _server.RegisterAsync("bob");
        using (alice)
        using (bob)
        {
            // Resetting the password closes that account's open session, and the old password
            // stops working.
            _server.Chat.ResetPassword(aliceOk.Self.Id, "nouveaumotdepasse");
            Assert.True(await alice.IsClosedAsync());
            Assert.Equal("auth.error", (await _server.LoginAsync("alice", "motdepasse")).Type);
            Assert.Equal("auth.ok", (await _server.LoginAsync("alice", "nouveaumotdepasse")).Type);

            // Deleting the account closes its session, removes it from ListUsers and makes the
            // token from its registration fail.
            _server.Chat.DeleteUser(bobOk.Self.Id);
            Assert.True(await bob.IsClosedAsync());
            Assert.DoesNotContain(_server.Runtime.Database.ListUsers(), u => u.Username == "bob");
            Assert.Equal("auth.error", (await _server.LoginAsync(null, null, bobOk.Token)).Type);
        }
    }
}
