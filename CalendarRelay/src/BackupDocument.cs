using System.Text.Json;

namespace CalendarRelay;

/// <summary>The saved settings of one widget instance.</summary>
public sealed record ConfigSnapshot(string InstanceId, DateTimeOffset SavedAt, Dictionary<string, JsonElement> Settings);

/// <summary>The backup file: a format tag and version, then one snapshot per widget instance.</summary>
public sealed record BackupDocument(string Format, int Version, string WidgetVersion, List<ConfigSnapshot> Snapshots);

/// <summary>A refused backup or restore; Code is the error code the relay and the helper report.</summary>
public sealed class BackupException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
