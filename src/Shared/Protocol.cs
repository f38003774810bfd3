/*
 * Constants and helpers of the client protocol that the server and its clients share.
 */
using System.Text.Json;

namespace Cablink.Shared;

/// <summary>Options JSON communes au protocole et aux données chiffrées (camelCase, dates yyyy-MM-dd).</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

public static class ProtocolInfo
{
    public const int Version = 1;

    /// <summary>Clients ping every 20 seconds, so a connection silent for this long is gone.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The UDP datagram that asks servers on the LAN to answer.</summary>
    public const string DiscoveryRequest = "CABLINK-DISCOVER/1";
}

public static class CertFingerprint
{
    /// <summary>The first 8 bytes of the SHA-256 hex fingerprint as pairs, e.g. "3F:A0:…", to read out
    /// and compare by eye.</summary>
    public static string Short(string fingerprint) =>
        string.Join(":", Enumerable.Range(0, 8).Select(i => fingerprint.Substring(i * 2, 2)));
}

/// <summary>Colonnes du tableau des tâches.</summary>
public static class TaskStatuses
{
    private static readonly string[] All = ["todo", "doing", "done"];

    public static bool IsValid(string? status) => status is not null && All.Contains(status);
}
