/*
 * The server's settings, kept as camelCase JSON in config.json in the data folder. A missing file
 * gives the defaults, with a new server id and join code, and is written at once.
 */
namespace Cablink.Server;

using Cablink.Shared;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Configuration du serveur (config.json dans le dossier des données).</summary>
public sealed class ServerConfig
{
    /// <summary>No 0/O or 1/I/L, so the code can be read out over the phone.</summary>
    private const string JoinAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private static readonly JsonSerializerOptions FileOptions = new(Json.Options) { WriteIndented = true };
    private string _path = "";

    public string Name { get; set; } = Environment.MachineName;
    public string ServerId { get; set; } = Guid.NewGuid().ToString("N");
    public int TcpPort { get; set; } = 47470;
    public int DiscoveryPort { get; set; } = 47471;
    public string JoinCode { get; set; } = NewJoinCode();
    public int RetentionDays { get; set; } = 90;
    public int SessionDays { get; set; } = 30;
    public bool AllowRegistration { get; set; } = true;
    public bool FirewallPrompted { get; set; }

    public static ServerConfig Load(string dataDir)
    {
        string path = Path.Combine(dataDir, "config.json");
        bool exists = File.Exists(path);
        var config = exists ? JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path), FileOptions)! : new ServerConfig();
        config._path = path;
        if (!exists)
            config.Save();
        return config;
    }

    public void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(this, FileOptions));

    /// <summary>"abcd-2345", " ABCD 2345 " and "ABCD2345" all give "ABCD2345".</summary>
    public static string NormalizeJoinCode(string? code) =>
        new((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string NewJoinCode()
    {
        var chars = RandomNumberGenerator.GetBytes(8).Select(b => JoinAlphabet[b % JoinAlphabet.Length]).ToArray();
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }
}
