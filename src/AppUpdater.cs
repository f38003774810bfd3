/*
 * Keeps an installed server up to date. The installer leaves update.json beside the executable,
 * holding the address of the update feed; a build run from the source tree has none and never
 * checks. The feed maps each product to its newest version, the installer's address and its
 * SHA-256. A newer installer is downloaded to the data folder, checked, and then offered through
 * Ready and UpdateReady until ApplyAndRestart runs it.
 */
namespace Cablink.Server;

using Cablink.Shared;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

public sealed record UpdateAsset(string Version, string Url, string Sha256);

public sealed class AppUpdater(string product)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _settingsPath = Path.Combine(AppContext.BaseDirectory, "update.json");
    private string? _installer;

    public bool IsInstalled => File.Exists(_settingsPath);

    /// <summary>The downloaded version waiting to be installed, or null.</summary>
    public UpdateAsset? Ready { get; private set; }

    public event Action<UpdateAsset>? UpdateReady;

    public async Task RunPeriodicChecksAsync(TimeSpan interval)
    {
        if (!IsInstalled)
            return;
        while (true)
        {
            try { await CheckAsync(); }
            catch (Exception) { /* serveur injoignable ou fichier refusé : nouvel essai au prochain tour */ }
            await Task.Delay(interval);
        }
    }

    private async Task CheckAsync()
    {
        using var settings = JsonDocument.Parse(File.ReadAllText(_settingsPath));
        var feedUri = new Uri(settings.RootElement.GetProperty("feed").GetString()!);
        var feed = JsonSerializer.Deserialize<Dictionary<string, UpdateAsset>>(await Http.GetStringAsync(feedUri), Json.Options)!;
        if (!feed.TryGetValue(product, out var asset) || asset.Version == Ready?.Version
            || new Version(asset.Version) <= typeof(AppUpdater).Assembly.GetName().Version)
            return;
        var url = new Uri(feedUri, asset.Url);
        byte[] data = await Http.GetByteArrayAsync(url);
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Somme de contrôle incorrecte pour la version {asset.Version}.");
        string dir = Path.Combine(DataDirectory.Default, "updates");
        Directory.CreateDirectory(dir);
        _installer = Path.Combine(dir, Path.GetFileName(url.LocalPath));
        File.WriteAllBytes(_installer, data);
        Ready = asset;
        UpdateReady?.Invoke(asset);
    }

    /// <summary>Runs the installer silently; after "--" it gets the command line that restarts the server.</summary>
    public void ApplyAndRestart(string[] args)
    {
        string restart = string.Join(" ", new[] { Application.ExecutablePath }.Concat(args).Select(a => $"\"{a}\""));
        Process.Start(new ProcessStartInfo(_installer!, "/silent -- " + restart) { UseShellExecute = false });
        Environment.Exit(0);
    }
}
