/*
 * Entry point: reads the two switches, makes sure the data folder exists and hands over to the
 * tray application, whose result becomes the exit code.
 */
namespace Cablink.Server;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--console"))
            NativeConsole.AttachToParent();
        string dataDir = DataDirectory.Default;
        // The join code balloon is shown only when this start creates the folder.
        bool firstRun = !Directory.Exists(dataDir);
        DataDirectory.EnsureCreated(dataDir);
        return TrayApp.Run(dataDir, args.Contains("--minimized"), firstRun);
    }
}
