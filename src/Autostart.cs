/*
 * Turns start at logon on or off for the current user through a value under the user's Run
 * registry key. The stored command quotes the running executable's path and adds --minimized, so a
 * logon start stays in the tray.
 */
namespace Cablink.Server;

using Microsoft.Win32;

/// <summary>Démarrage automatique du serveur à l'ouverture de session (clé Run du profil courant - pas besoin
/// de droits administrateur).</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Cablink Serveur";
    private static string Command => '"' + Environment.ProcessPath! + "\" --minimized";
    public static bool IsEnabled
    {
        // A missing key or a value that is not a string both count as disabled.
        get { using var run = Registry.CurrentUser.OpenSubKey(RunKey); return run?.GetValue(ValueName) is string; }
    }
    public static void Enable()
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        run.SetValue(ValueName, Command);
    }
    public static void Disable()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // Does nothing when the key or the value is missing.
        run?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
