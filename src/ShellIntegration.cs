/*
 * Adds and removes the per-user Explorer context-menu entries listed in Entries, and both methods
 * walk the same table. For each entry Install writes the menu text, an icon and a command subkey
 * that starts this executable with the entry's arguments. Uninstall deletes each entry's key tree
 * again.
 */
using Microsoft.Win32;

namespace RoboCopyUI;

/// <summary>Explorer context-menu entries for the current user (HKCU\Software\Classes, no administrator rights).</summary>
public static class ShellIntegration
{
    // Key under Software\Classes, menu text, arguments after the executable.
    static readonly (string key, string text, string args)[] Entries =
    {
        (@"*\shell\RoboCopyUI.Copy", "RoboCopy: копировать в…", "--copy \"%1\""),
        (@"*\shell\RoboCopyUI.Move", "RoboCopy: переместить в…", "--move \"%1\""),
        (@"Directory\shell\RoboCopyUI.Copy", "RoboCopy: копировать в…", "--copy \"%1\""),
        (@"Directory\shell\RoboCopyUI.Move", "RoboCopy: переместить в…", "--move \"%1\""),
        (@"Directory\Background\shell\RoboCopyUI.Paste", "RoboCopy: вставить сюда", "--paste \"%V\""),
        (@"Directory\shell\RoboCopyUI.PasteInto", "RoboCopy: вставить в эту папку", "--paste \"%1\""),
        (@"Drive\shell\RoboCopyUI.Paste", "RoboCopy: вставить в корень диска", "--paste \"%1\""),
    };

    /// <summary>
    /// CreateSubKey opens a key that already exists, so running Install again rewrites the values
    /// in place. The menu text is translated into the language active at that moment and does not
    /// follow later language changes.
    /// </summary>
    public static void Install()
    {
        foreach (var (key, text, args) in Entries)
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + key);
            // The key's default value is the text Explorer shows in the menu.
            k.SetValue("", L.T(text));
            k.SetValue("Icon", Application.ExecutablePath);
            using var c = k.CreateSubKey("command");
            // The executable path is quoted so the command still parses when the path contains
            // spaces.
            c.SetValue("", "\"" + Application.ExecutablePath + "\" " + args);
        }
    }

    public static void Uninstall()
    {
        // DeleteSubKeyTree with false does not throw for a key that is already gone, and the empty
        // catch stops any other failure from halting the loop, so every remaining entry is still
        // attempted.
        foreach (var (key, _, _) in Entries)
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + key, false); } catch { }
    }
}
