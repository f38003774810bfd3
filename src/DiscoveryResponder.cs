/*
 * Answers LAN discovery: a client broadcasts ProtocolInfo.DiscoveryRequest on the discovery UDP
 * port and gets back, as JSON, what it needs to connect and to pin the certificate. Any other
 * datagram is ignored.
 */
namespace Cablink.Server;

using Cablink.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

public sealed class DiscoveryResponder(ServerConfig config, ServerIdentity identity, ILogger<DiscoveryResponder> log)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, config.DiscoveryPort));
        log.LogInformation("Découverte à l'écoute sur le port UDP {Port}.", config.DiscoveryPort);
        byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new
        {
            serverName = config.Name,
            serverId = config.ServerId,
            tcpPort = config.TcpPort,
            fingerprint = identity.Fingerprint,
        }, Json.Options);
        while (!stoppingToken.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try
            {
                request = await udp.ReceiveAsync().WaitAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                continue; // e.g. an ICMP "port unreachable" from an earlier reply
            }
            if (Encoding.UTF8.GetString(request.Buffer) == ProtocolInfo.DiscoveryRequest)
                await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
        }
    }
}
