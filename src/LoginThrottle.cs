using System.Collections.Concurrent;
using System.Net;

namespace Cablink.Server;

internal sealed class LoginThrottle
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10.0);
    private const int MaxFailures = 8;
    private readonly ConcurrentDictionary<IPAddress, (int, DateTime)> _failures = new ConcurrentDictionary<IPAddress, (int, DateTime)>();

    public bool IsBlocked(IPAddress ip)
    {
        (int, DateTime) tuple;
        return _failures.TryGetValue(ip, out tuple) && tuple.Item1 >= 8 && DateTime.UtcNow - tuple.Item2 < Window;
    }

    public void RegisterFailure(IPAddress ip)
    {
        _failures.AddOrUpdate(ip,
            (IPAddress _) => (1, DateTime.UtcNow),
            (IPAddress _, (int Count, DateTime Since) f) => (DateTime.UtcNow - f.Since > Window) ? (1, DateTime.UtcNow) : (f.Count + 1, f.Since));
    }

    public void RegisterSuccess(IPAddress ip)
    {
        _failures.TryRemove(ip, out _);
    }
}
