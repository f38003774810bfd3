/*
 * Stand-in for the server's installer (the real one comes from the update server, which is not
 * reachable here). It installs nothing: it records that it ran in installer.log beside itself, waits
 * for the server to finish stopping, then restarts the command line it was handed after "--".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

static class Installer
{
    static void Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.log");
        File.AppendAllText(log, DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
        string[] restart = args.SkipWhile(a => a != "--").Skip(1).ToArray();
        Thread.Sleep(3000);
        if (restart.Length > 0)
            Process.Start(new ProcessStartInfo(restart[0], string.Join(" ", restart.Skip(1).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false });
    }
}
