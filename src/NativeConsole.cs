/*
 * Lets the Windows-mode executable write to the console of the terminal that started it. Without a
 * parent console nothing changes.
 */
namespace Cablink.Server;

using System.Runtime.InteropServices;

/// <summary>Rattache la console d'une application en mode Windows quand elle est lancée depuis un terminal
/// (mode --console).</summary>
internal static partial class NativeConsole
{
    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AttachConsole(int processId);

    private const int ATTACH_PARENT_PROCESS = -1;

    public static void AttachToParent()
    {
        // Fails and leaves the console untouched when the process was not started from a console,
        // for example from Explorer.
        if (AttachConsole(ATTACH_PARENT_PROCESS))
        {
            // Rebinds Console output to the newly attached handles, with AutoFlush so every write
            // appears at once.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            // Starts the server's output on a new line in the terminal.
            Console.WriteLine();
        }
    }
}
