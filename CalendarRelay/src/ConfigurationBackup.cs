/*
 * ConfigurationBackup keeps one chosen .json destination and a status line. Save checks the widget
 * id and settings with BackupFormat, reads the current document or starts an empty one, replaces
 * that widget's snapshot and writes the result through AtomicWrite. AtomicWrite writes a temporary
 * file, then swaps it in and keeps the old file as ".previous". SelectDestination or
 * RestoreDestination must set a destination before Save can succeed. Each failure in Save sets
 * Status to a readable message and rethrows the exception.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CalendarRelay;

/// <summary>
/// Automatic transactional backup of settings for each CalendarCountdown widget instance. The
/// helper writes only validated documents atomically and preserves a previous generation.
/// </summary>
public sealed class ConfigurationBackup
{
    /// <summary>
    /// One lock guards both fields, and Save holds it across the whole read-modify-write, so two
    /// saves in this process cannot drop each other's snapshots.
    /// </summary>
    private readonly object gate = new();
    private string status = "Choose a backup file, then enable automatic backups in iCUE.";
    private string? destination;

    public string Status { get { lock (gate) return status; } }
    public void ReportUnavailable()
    {
        lock (gate) status = "Saved backup destination unavailable. Choose a valid backup file again.";
    }

    /// <summary>
    /// Unlike SelectDestination, this never opens the file, so a damaged existing file is only
    /// found when Save reads it.
    /// </summary>
    public void RestoreDestination(string path)
    {
        path = Path.GetFullPath(path);
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            throw new BackupException("backup-file-type");
        lock (gate) { destination = path; status = "Ready — waiting for an enabled widget to save settings."; }
    }

    /// <summary>Selects an existing backup document for validation or the next atomic update.</summary>
    public string? Destination { get { lock (gate) return destination; } }
    public void SelectDestination(string path)
    {
        path = Path.GetFullPath(path);
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            throw new BackupException("backup-file-type");

        lock (gate)
        {
            // A file that is too large or malformed throws here, leaving the destination and
            // status unchanged; a path that does not exist yet is accepted and Save creates the
            // file.
            if (File.Exists(path)) BackupFormat.Read(path);
            destination = path;
            status = "Ready — waiting for an enabled widget to save settings.";
        }
    }

    /// <summary>
    /// Replaces the snapshot for an allow-listed instance. New instances may be added only while the
    /// document holds fewer than 32 widgets, and an unchanged snapshot is not rewritten.
    /// </summary>
    public DateTimeOffset Save(string instance, JsonElement settings)
    {
        lock (gate)
        {
            try
            {
                instance = BackupFormat.Instance(instance);
                var live = BackupFormat.Settings(settings);
                if (destination is null) throw new BackupException("backup-no-file");
                var document = File.Exists(destination)
                    ? BackupFormat.Read(destination)
                    : new BackupDocument("calendar-countdown-settings", 1, "0.2.5", new List<ConfigSnapshot>());
                var previous = document.Snapshots.Find(s => s.InstanceId == instance);
                // This compares serialized JSON text rather than values, so the same settings
                // listed in a different property order count as a change and are rewritten.
                if (previous is not null && JsonSerializer.Serialize(previous.Settings) == JsonSerializer.Serialize(live))
                {
                    status = $"Last backup: {previous.SavedAt.ToLocalTime():g} · {document.Snapshots.Count} widget(s)";
                    return previous.SavedAt;
                }
                // The limit applies only to new ids: with 32 snapshots, updating one of them still
                // succeeds, but a 33rd id is refused.
                if (previous is null && document.Snapshots.Count >= 32) throw new BackupException("backup-limit");
                var savedAt = DateTimeOffset.UtcNow;
                // RemoveAll also drops any duplicate entries with this id, while Find above
                // returns only the first one.
                document.Snapshots.RemoveAll(s => s.InstanceId == instance);
                document.Snapshots.Add(new ConfigSnapshot(instance, savedAt, live));
                // The with-expression stamps the current widget version on every write, whatever
                // version the file held before.
                AtomicWrite(destination, JsonSerializer.SerializeToUtf8Bytes(document with { WidgetVersion = "0.2.5" }, BackupFormat.Json));
                status = $"Last backup: {savedAt.ToLocalTime():g} · {document.Snapshots.Count} widget(s)";
                return savedAt;
            }
            catch (BackupException ex)
            {
                // Other codes are turned into text by RejectionMessage; the bare throw keeps the
                // original stack trace.
                status = ex.Code == "backup-no-file" ? "Choose a backup file in this helper first." : "Backup rejected: " + BackupFormat.RejectionMessage(ex.Code);
                throw;
            }
            catch
            {
                status = "Backup failed. Check the destination and available disk space.";
                throw;
            }
        }
    }

    public static void AtomicWrite(string path, byte[] bytes)
    {
        // The size is checked before any file is touched, so an oversized document leaves the
        // existing backup intact.
        if (bytes.Length > 2_097_152) throw new BackupException("backup-limit");
        // The random suffix lets concurrent writers use separate temporary files, and CreateNew
        // fails instead of overwriting a file that already exists.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flushing to disk before the swap ensures the replacement file holds the full
                // bytes when it takes the target's name.
                stream.Flush(true);
            }
            // Replace moves the old target to ".previous", overwriting the older generation, so
            // only one earlier copy is kept.
            if (File.Exists(path)) File.Replace(temp, path, path + ".previous", true);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>Reads and checks backup files and the values stored in them.</summary>
public static class BackupFormat
{
    // Relaxed escaping keeps the subscription links in the file readable.
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static string Instance(string id)
    {
        // Ids must be 1 to 128 ASCII letters, digits, '-', '_' or '.'; "clock_2.a" passes, "a b"
        // fails.
        if (id.Length is < 1 or > 128 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            throw new BackupException("backup-invalid");
        return id;
    }

    public static Dictionary<string, JsonElement> Settings(JsonElement settings)
    {
        // Arrays, strings and JSON null are refused; only an object's properties become settings.
        if (settings.ValueKind != JsonValueKind.Object) throw new BackupException("backup-invalid");
        var result = new Dictionary<string, JsonElement>();
        // Clone detaches each value from the request's document, which is disposed after the reply.
        foreach (var property in settings.EnumerateObject()) result[property.Name] = property.Value.Clone();
        return result;
    }

    public static BackupDocument Read(string path)
    {
        // The same 2 MiB limit that AtomicWrite keeps for the files it writes.
        if (new FileInfo(path).Length > 2_097_152) throw new BackupException("backup-limit");
        BackupDocument? document;
        // Only parse errors become "backup-invalid"; I/O exceptions from reading the file
        // propagate unchanged.
        try { document = JsonSerializer.Deserialize<BackupDocument>(File.ReadAllBytes(path), Json); }
        catch (JsonException) { throw new BackupException("backup-invalid"); }
        // Both format and version must match exactly, and a file holding just null also fails this
        // pattern.
        if (document is not { Format: "calendar-countdown-settings", Version: 1, Snapshots: not null })
            throw new BackupException("backup-invalid");
        foreach (var snapshot in document.Snapshots)
        {
            // A missing id is checked as an empty one, which Instance refuses.
            Instance(snapshot?.InstanceId ?? "");
            // The null-forgiving operator holds because Instance has already thrown for a null
            // snapshot.
            if (snapshot!.Settings is null) throw new BackupException("backup-invalid");
        }
        return document;
    }

    /// <summary>
    /// Unknown codes fall back to the generic text; Save reports "backup-no-file" with its own
    /// message.
    /// </summary>
    public static string RejectionMessage(string code) => code switch
    {
        "backup-invalid" => "the settings or the backup file are not a valid Calendar Countdown backup.",
        "backup-limit" => "a backup holds at most 32 widgets and 2 MiB.",
        _ => "the backup could not be accepted."
    };
}
