using System.Net;
using System.Threading.Channels;
using Cablink.Shared;

namespace Cablink.Server;

internal sealed class ClientSession
{
    private readonly CancellationTokenSource _cts;
    public long Id { get; }

    public long UserId { get; }

    public string AuthToken { get; }

    public FrameConnection Connection { get; }

    public IPAddress Remote { get; }

    public CancellationToken Token => _cts.Token;

    private readonly Channel<byte[]> _outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(10000)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });

    public ClientSession(long id, long userId, string authToken, FrameConnection connection, IPAddress remote, CancellationToken stop)
    {
        Id = id;
        UserId = userId;
        AuthToken = authToken;
        Connection = connection;
        Remote = remote;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
    }

    public void Enqueue(byte[] frame)
    {
        if (!_outbox.Writer.TryWrite(frame))
        {
            Abort();
        }
    }

    public async Task RunWriterAsync()
    {
        try
        {
            await foreach (byte[] frame in _outbox.Reader.ReadAllAsync(_cts.Token))
            {
                await Connection.SendRawAsync(frame, _cts.Token);
            }
        }
        catch (Exception)
        {
            Abort();
        }
    }

    public void Abort()
    {
        _outbox.Writer.TryComplete();
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
