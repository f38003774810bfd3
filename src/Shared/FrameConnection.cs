/*
 * One message per frame: a 4-byte big-endian length, then that many bytes of UTF-8 JSON
 * {"type": ..., "data": ...}. Writes go one at a time; reads are done by one loop per connection.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Cablink.Shared;

public sealed class FrameConnection(Stream stream, int maxFrameBytes)
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public static byte[] Encode(string type, object? data)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { type, data }, Json.Options);
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        return frame;
    }

    public Task SendAsync(string type, object? data, CancellationToken token) =>
        SendRawAsync(Encode(type, data), token);

    public async Task SendRawAsync(byte[] frame, CancellationToken token)
    {
        await _writeLock.WaitAsync(token);
        try
        {
            await stream.WriteAsync(frame, 0, frame.Length, token).WaitAsync(token);
            await stream.FlushAsync(token).WaitAsync(token);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>The next message, or null when the other side closed the stream between two frames.</summary>
    public async Task<Envelope?> ReceiveAsync(CancellationToken token)
    {
        var header = new byte[4];
        int got = await ReadAsync(header, token);
        if (got == 0)
            return null;
        if (got < header.Length)
            throw new EndOfStreamException("Trame tronquée.");
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > maxFrameBytes)
            throw new InvalidDataException($"Trame de {length} octets refusée.");
        var body = new byte[length];
        if (await ReadAsync(body, token) < length)
            throw new EndOfStreamException("Trame tronquée.");
        try
        {
            using var doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            return new Envelope(root.GetProperty("type").GetString() ?? throw new InvalidDataException("Type absent."),
                                root.TryGetProperty("data", out var data) ? data.Clone() : default);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("Trame mal formée.", ex);
        }
    }

    // Fills the buffer unless the stream ends first; the token also ends reads that ignore it.
    private async Task<int> ReadAsync(byte[] buffer, CancellationToken token)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer, total, buffer.Length - total, token).WaitAsync(token);
            if (n == 0)
                break;
            total += n;
        }
        return total;
    }
}

public sealed record Envelope(string Type, JsonElement Data)
{
    public T Read<T>() =>
        (Data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? default : Data.Deserialize<T>(Json.Options))
        ?? throw new InvalidDataException($"Données absentes pour « {Type} ».");
}
