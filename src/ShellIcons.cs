using System.IO;
using System.Runtime.InteropServices;

namespace WelveVel;

/// <summary>
/// Makes shell UI re-read a file's icon after a self-update swapped the exe.
///
/// <para>Windows caches icons per file, so shortcuts pointing at the launcher
/// would keep showing the old exe's icon after an update. Notifying the shell
/// about the exe and each known shortcut, then about association changes,
/// makes it refresh them.</para>
///
/// <para>Runs in the background and swallows every error, so it never blocks
/// or breaks startup.</para>
/// </summary>
internal static class ShellIcons
{
    // SHChangeNotify event ids.
    private const int SHCNE_UPDATEITEM = 0x00002000;   // item's icon/name/attrs changed
    private const int SHCNE_ASSOCCHANGED = 0x08000000; // file type -> handler association/icon changed

    // SHChangeNotify flags.
    private const uint SHCNF_IDLIST = 0x0000;
    /// <summary>
    /// Item strings are wide-char paths, matching CharSet.Unicode on the import.
    /// </summary>
    private const uint SHCNF_PATHW = 0x0005;
    private const uint SHCNF_FLUSHNOWAIT = 0x3000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string? item1, string? item2);

    private static IEnumerable<string> Shortcuts()
    {
        // Per-user and all-users desktop and Start menu, each with the same shortcut name.
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Daltevik.lnk");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Daltevik.lnk");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Daltevik.lnk");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Daltevik.lnk");
    }

    /// <summary>
    /// Fire-and-forget shell notifications on a background task. May be
    /// repeated — repainting twice is harmless.
    /// </summary>
    public static void RefreshInBackground(string exePath)
    {
        // The task is discarded; every exception is caught inside, so none goes unobserved.
        _ = Task.Run(() =>
        {
            try
            {
                SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_FLUSHNOWAIT | SHCNF_PATHW, exePath, null);
                foreach (var lnk in Shortcuts())
                {
                    // Only shortcuts that exist are notified.
                    if (File.Exists(lnk))
                        SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_FLUSHNOWAIT | SHCNF_PATHW, lnk, null);
                }
                // Flags without PATHW mean the ID-list form, whose items must be null for this
                // event.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSHNOWAIT, null, null);
            }
            catch
            {
                // Best effort; the swap and shortcut still work without repaint.
            }
        });
    }
}
