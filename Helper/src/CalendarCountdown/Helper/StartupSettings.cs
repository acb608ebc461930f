/*
 * Keeps Windows sign-in startup for the helper in line with a stored user preference.
 * StartupSettings decides what should be stored. IStartupStore separates the preference flag from
 * the Run command, and RegistryStartupStore keeps both under the current user's registry hive.
 * Initialize reconciles the two on launch, and SetEnabled changes both when the user toggles the
 * box.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace CalendarCountdown.Helper;

internal sealed class StartupSettings
{
    private readonly IStartupStore store;
    private readonly string executablePath;

    public StartupSettings(IStartupStore store, string executablePath)
    {
        this.store = store;
        this.executablePath = executablePath;
    }

    internal static string BuildCommand(string path)
    {
        // Only fully qualified .exe paths without quotes or line breaks are accepted, because the
        // path is wrapped in quotes below.
        if (!Path.IsPathFullyQualified(path) || path.IndexOfAny(['"', '\r', '\n']) >= 0 ||
            !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Startup requires an absolute executable path.");
        // For example, C:\Apps\Helper.exe becomes "C:\Apps\Helper.exe" --startup, which Program
        // treats as a quiet launch. A result longer than 260 characters is refused.
        var command = $"\"{path}\" --startup";
        if (command.Length > 260)
            throw new ArgumentException("Move the helper to a shorter folder path to enable Windows startup.");
        return command;
    }

    /// <summary>
    /// Enabled means the stored Run command exactly matches the command for the current path, so an
    /// entry pointing at an old location counts as off.
    /// </summary>
    public bool IsEnabled =>
        store.ReadCommand() == BuildCommand(executablePath);

    public bool Initialize()
    {
        var preference = store.ReadPreference();
        var command = store.ReadCommand();
        if (preference is null)
        {
            // First use: startup is on by default and can be turned off.
            SetEnabled(true);
        }
        else if (!preference.Value)
        {
            // When the preference is off, any leftover Run entry is removed.
            if (command != null) store.WriteCommand(null);
        }
        else if (command != null && command != BuildCommand(executablePath))
        {
            // When the preference is on but the entry points elsewhere, for example after the exe
            // moved, the entry is rewritten. A missing entry is left missing.
            store.WriteCommand(BuildCommand(executablePath));
        }
        return IsEnabled;
    }

    public void SetEnabled(bool enabled)
    {
        var command = enabled ? BuildCommand(executablePath) : null;
        // The preference is written before the Run entry, so it records the choice even if the Run
        // write then throws.
        store.WritePreference(enabled);
        store.WriteCommand(command);
    }
}

internal interface IStartupStore
{
    bool? ReadPreference();
    string? ReadCommand();
    void WritePreference(bool enabled);
    void WriteCommand(string? command);
}

internal sealed class RegistryStartupStore : IStartupStore
{
    private readonly string settingsPath;
    private readonly string runPath;

    internal const string EntryName = "CalendarCountdownHelper";

    public RegistryStartupStore(
        string settingsPath = @"Software\CalendarCountdownHelper",
        string runPath = @"Software\Microsoft\Windows\CurrentVersion\Run")
    {
        this.settingsPath = settingsPath;
        this.runPath = runPath;
    }

    public bool? ReadPreference()
    {
        using var key = Registry.CurrentUser.OpenSubKey(settingsPath);
        var value = key?.GetValue("StartupEnabled");
        // A missing value means no choice yet (null). A DWORD of 1 means on, and anything else,
        // including a string, means off.
        return value is null ? null : value is int number && number == 1;
    }

    public string? ReadCommand()
    {
        using var key = Registry.CurrentUser.OpenSubKey(runPath);
        return key?.GetValue(EntryName) as string;
    }

    public void WritePreference(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(settingsPath, true)!;
        key.SetValue("StartupEnabled", enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    public void WriteCommand(string? command)
    {
        if (command is null)
        {
            using var key = Registry.CurrentUser.OpenSubKey(runPath, true);
            // Passing false makes deleting an absent entry a no-op, and a missing Run key is
            // skipped by the null check.
            key?.DeleteValue(EntryName, false);
        }
        else
        {
            using var key = Registry.CurrentUser.CreateSubKey(runPath, true)!;
            key.SetValue(EntryName, command, RegistryValueKind.String);
        }
    }
}
