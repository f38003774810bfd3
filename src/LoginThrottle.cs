using System.Collections.Concurrent;
using System.Net;

namespace Cablink.Server;

internal sealed class LoginThrottle
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private const int MaxFailures = 8;
    private readonly ConcurrentDictionary<IPAddress, (int Count, DateTime Since)> _failures = new();

    public bool IsBlocked(IPAddress ip)
    {
        return _failures.TryGetValue(ip, out var f) && f.Count >= MaxFailures && DateTime.UtcNow - f.Since < Window;
    }

    public void RegisterFailure(IPAddress ip)
    {
        _failures.AddOrUpdate(ip,
            _ => (1, DateTime.UtcNow),
            (_, f) => DateTime.UtcNow - f.Since > Window ? (1, DateTime.UtcNow) : (f.Count + 1, f.Since));
    }

    public void RegisterSuccess(IPAddress ip)
    {
        _failures.TryRemove(ip, out _);
    }
}
