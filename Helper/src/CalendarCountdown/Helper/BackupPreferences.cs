/*
 * Remembers the chosen backup file in a per-user registry value. Load hands back a
 * ConfigurationBackup preloaded with that path, and Save writes the path.
 */
using CalendarRelay;
using Microsoft.Win32;

namespace CalendarCountdown.Helper;

internal static class BackupPreferences
{
    private const string RegistryPath = @"Software\CalendarCountdownHelper";

    public static ConfigurationBackup Load()
    {
        var backup = new ConfigurationBackup();
        // A failure opening the key or restoring the path is swallowed. It is reported through the
        // returned object instead of being thrown.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key?.GetValue("BackupPath") is string remembered)
                backup.RestoreDestination(remembered);
        }
        catch { backup.ReportUnavailable(); }
        return backup;
    }

    public static void Save(string path)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
        key.SetValue("BackupPath", path, RegistryValueKind.String);
    }
}
