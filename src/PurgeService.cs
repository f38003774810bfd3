/*
 * Removes messages past the retention period and expired sessions, at start and then every hour.
 */
namespace Cablink.Server;

using Microsoft.Extensions.Hosting;

public sealed class PurgeService(ChatServer chat) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (true)
            {
                chat.PurgeExpired();
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Arrêt normal.
        }
    }
}
