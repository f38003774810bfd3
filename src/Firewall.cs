/*
 * Checks for and creates the two named inbound rules with netsh. Checking runs netsh without a
 * window and reads its exit code. Configuring runs a single elevated cmd.exe that replaces both
 * rules, then checks again to decide success.
 */
namespace Cablink.Server;

using System.Diagnostics;

/// <summary>Ouverture du pare-feu Windows pour le serveur : le programme en entrée sur son port TCP, et en UDP
/// pour la découverte.</summary>
public static class Firewall
{
    private const string TcpRule = "Cablink Serveur (TCP)";
    private const string UdpRule = "Cablink Serveur (decouverte UDP)";

    public static bool IsConfigured() => RuleExists(TcpRule) && RuleExists(UdpRule);

    private static bool RuleExists(string name)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{name}\"")
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // Exit code 0 means netsh found the rule. If netsh cannot start, or has not exited
            // within 5 seconds (reading ExitCode then throws), the rule counts as missing.
            return p.ExitCode == 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Crée (ou recrée) les deux règles d'autorisation, en élévation (la boîte de dialogue s'affiche). Retourne si ça a marché.</summary>
    public static bool Configure(int tcpPort, int udpPort)
    {
        string exe = Environment.ProcessPath!;
        // Each rule is deleted before being added, so running this again replaces it rather than
        // adding a same-named duplicate. "&" runs the add even when the delete fails. The rule
        // applies only to this executable and to the private and domain profiles.
        string Add(string name, string proto, int port) =>
            $"netsh advfirewall firewall delete rule name=\"{name}\" >nul & " +
            $"netsh advfirewall firewall add rule name=\"{name}\" dir=in action=allow program=\"{exe}\" " +
            $"protocol={proto} localport={port} profile=private,domain enable=yes";
        try
        {
            // The "runas" verb needs UseShellExecute and triggers the UAC prompt. Output cannot be
            // redirected, so success is judged by IsConfigured afterwards.
            var psi = new ProcessStartInfo("cmd.exe", "/c " + Add(TcpRule, "TCP", tcpPort) + " & " + Add(UdpRule, "UDP", udpPort))
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi)!;
            // Waits at most 30 seconds; a slower prompt or netsh makes the check below report
            // failure.
            p.WaitForExit(30000);
        }
        catch (System.ComponentModel.Win32Exception) { return false; } // refus UAC
        return IsConfigured();
    }
}
