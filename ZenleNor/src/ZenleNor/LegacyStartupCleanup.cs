/*
 * Deletes the current user's ZenleNor Run entry only when its command names "Vacations
 * Dortanex.exe" or matches the launcher path or the running process path.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ZenleNor;

internal static class LegacyStartupCleanup
{
    public static void RemoveOwnedEntry(string launcherPath)
    {
        using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
        // Returns without changes if the key is missing or the value is absent or not a string.
        if (key?.GetValue("ZenleNor") is not string command)
        {
            return;
        }

        // Removing outer whitespace and then quotes turns a quoted path into a bare path for
        // comparison.
        var executable = command.Trim().Trim('"');
        var isOwnedNameFile = string.Equals(Path.GetFileName(executable), "Vacations Dortanex.exe", StringComparison.OrdinalIgnoreCase);
        var matchesCurrent = string.Equals(executable, launcherPath, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(executable, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
        if (isOwnedNameFile || matchesCurrent)
        {
            // Passing false means no exception if the value is already gone.
            key.DeleteValue("ZenleNor", false);
        }
    }
}
