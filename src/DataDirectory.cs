/*
 * Provides the default data folder under the machine-wide application-data location. EnsureCreated
 * creates a missing folder with an explicit access list.
 */
namespace Cablink.Server;

using System.Runtime.InteropServices;

/// <summary>Où le serveur stocke sa configuration, ses comptes et son journal : un seul dossier commun, accessible
/// seulement par celui qui le crée, SYSTEM et les administrateurs.</summary>
public static class DataDirectory
{
    public static string Default => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cablink");

    public static void EnsureCreated(string path)
    {
        // An existing folder is returned unchanged, with whatever permissions it already has.
        if (Directory.Exists(path))
            return;
        // Mono cannot apply a Windows access list: there the folder is created for its owner alone (0700).
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            if (mkdir(path, 0x1C0) != 0)
                throw new IOException($"Impossible de créer le dossier {path} (errno {Marshal.GetLastWin32Error()}).");
            return;
        }
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Blocks inheritance from the parent (true) and drops the inherited entries (false), so
        // only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        // Gives full control to each listed account, inherited by subfolders and files.
        foreach (var sid in new[]
        {
            System.Security.Principal.WindowsIdentity.GetCurrent().User!, // celui qui installe (souvent l'administrateur)
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
        })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        // The access list is applied when the folder is created, so there is no moment when the
        // folder exists with the parent's permissions.
        new DirectoryInfo(path).Create(security);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int mkdir(string path, int mode);
}
