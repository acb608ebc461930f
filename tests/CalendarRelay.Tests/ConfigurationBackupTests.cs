/*
 * Checks that SelectDestination throws BackupException with code backup-invalid for a file that is
 * not an acceptable backup, and that the destination chosen before it survives the refusal.
 */
namespace CalendarRelay.Tests;

public sealed class ConfigurationBackupTests
{
    /// <summary>
    /// Cases: an unrelated JSON object, non-JSON text, version 2, and a version 1 snapshot whose
    /// instance id holds a slash.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"other"}""")]
    [InlineData("not json")]
    [InlineData("""{"format":"calendar-countdown-settings","version":2,"widgetVersion":"0.2.5","snapshots":[]}""")]
    [InlineData("""{"format":"calendar-countdown-settings","version":1,"widgetVersion":"0.2.5","snapshots":[{"instanceId":"a/b","savedAt":"2026-01-01T00:00:00Z","settings":{}}]}""")]
    public void SelectDestinationRefusesWhatIsNotABackup(string content)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var backups = new ConfigurationBackup();
        backups.SelectDestination(Path.Combine(folder, "backup.json"));
        var other = Path.Combine(folder, "other.json");
        File.WriteAllText(other, content);
        Assert.Equal("backup-invalid", Assert.Throws<BackupException>(() => backups.SelectDestination(other)).Code);
        Assert.Equal(Path.Combine(folder, "backup.json"), backups.Destination);
    }
}
