/*
 * Checks StartupSettings against an in-memory IStartupStore: Initialize turns startup on when no
 * preference is stored, clears the command when the preference is off, and rewrites a command
 * naming another executable, returning whether startup ends up on. BuildCommand must reject paths
 * that are relative, contain a quote, do not end in .exe, or are too long.
 */
using CalendarCountdown.Helper;

namespace CalendarRelay.Tests;

public sealed class StartupSettingsTests
{
    /// <summary>
    /// Null in either field stands for nothing stored, which is the state FirstUseTurnsStartupOn
    /// starts from.
    /// </summary>
    private sealed class MemoryStore : IStartupStore
    {
        public bool? Preference;
        public string? Command;
        public bool? ReadPreference() => Preference;
        public string? ReadCommand() => Command;
        public void WritePreference(bool enabled) => Preference = enabled;
        public void WriteCommand(string? command) => Command = command;
    }

    private static readonly string Executable = Path.Combine(Path.GetTempPath(), "CalendarCountdownHelper.exe");

    [Fact]
    public void FirstUseTurnsStartupOn()
    {
        var store = new MemoryStore();
        Assert.True(new StartupSettings(store, Executable).Initialize());
        Assert.True(store.Preference);
        // The command quotes the executable path and appends --startup.
        Assert.Equal($"\"{Executable}\" --startup", store.Command);
    }

    [Fact]
    public void PreferenceOffRemovesTheCommand()
    {
        var store = new MemoryStore { Preference = false, Command = $"\"{Executable}\" --startup" };
        Assert.False(new StartupSettings(store, Executable).Initialize());
        Assert.Null(store.Command);
    }

    [Fact]
    public void StaleCommandIsRewritten()
    {
        // The stored command names another folder, so it no longer matches Executable and must be
        // replaced.
        var store = new MemoryStore { Preference = true, Command = "\"C:\\Old\\CalendarCountdownHelper.exe\" --startup" };
        Assert.True(new StartupSettings(store, Executable).Initialize());
        Assert.Equal($"\"{Executable}\" --startup", store.Command);
    }

    [Fact]
    public void BuildCommandRefusesUnsafePaths()
    {
        var folder = Path.GetTempPath();
        // Each path breaks one rule: relative, holding a quote, a .dll, and a 264-character file
        // name that alone exceeds the 260-character Windows MAX_PATH.
        foreach (var path in new[]
        {
            "CalendarCountdownHelper.exe",
            Path.Combine(folder, "Calendar\"Helper.exe"),
            Path.Combine(folder, "CalendarCountdownHelper.dll"),
            Path.Combine(folder, new string('a', 260) + ".exe")
        })
            Assert.Throws<ArgumentException>(() => StartupSettings.BuildCommand(path));
    }
}
