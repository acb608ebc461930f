/*
 * Builds a new zip from a template zip, copying every entry under the same name and rewriting only
 * "index.html". The snapshot's settings, plus the supplied key and a disabled backup flag, are
 * written as JSON into the data-default attributes of matching meta tags in that page's head. Any
 * entry count, order or content other than the head is carried over unchanged. Failures surface as
 * BackupException codes, and the finished archive is returned as bytes.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace CalendarRelay;

public static class RestorePackage
{
    public static byte[] Create(Stream template, ConfigSnapshot snapshot, string helperKey)
    {
        // The key must be exactly 64 characters, each a hex digit of either case.
        if (helperKey.Length != 64 || !helperKey.All(Uri.IsHexDigit))
        {
            throw new BackupException("backup-invalid");
        }

        var settings = BackupFormat.Settings(
            JsonSerializer.SerializeToElement(snapshot.Settings)
        );
        settings["helperKey"] = JsonSerializer.SerializeToElement(helperKey);
        // A restored package always has backup turned off, whatever the snapshot held.
        settings["backupEnabled"] = JsonSerializer.SerializeToElement(false);

        using var input = new ZipArchive(template, ZipArchiveMode.Read, leaveOpen: true);
        using var memory = new MemoryStream();
        // The output archive is disposed before ToArray so its central directory is written into
        // the memory stream.
        using (
            var output = new ZipArchive(
                memory,
                ZipArchiveMode.Create,
                leaveOpen: true
            )
        )
        {
            var replaced = false;
            foreach (var source in input.Entries)
            {
                using var destination = output
                    .CreateEntry(source.FullName, CompressionLevel.Optimal)
                    .Open();
                using var stream = source.Open();
                if (source.FullName != "index.html")
                {
                    stream.CopyTo(destination);
                    continue;
                }

                using var reader = new StreamReader(stream, Encoding.UTF8);
                var html = reader.ReadToEnd();
                // Only the first "<head>" and first "</head>" count; for start 10 and end 50 the
                // slice is 10..57, where 7 is the length of "</head>".
                var start = html.IndexOf("<head>", StringComparison.Ordinal);
                var end = html.IndexOf("</head>", StringComparison.Ordinal);
                if (start < 0 || end < start)
                {
                    throw new BackupException("restore-template-invalid");
                }

                // The head must be well-formed XML on its own, with DTDs refused.
                using var xmlReader = XmlReader.Create(
                    new StringReader(html[start..(end + 7)]),
                    new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null,
                    }
                );
                var document = XDocument.Load(xmlReader, LoadOptions.PreserveWhitespace);
                if (document.Root?.Element("title")?.Value != "Calendar Countdown")
                {
                    throw new BackupException("restore-template-invalid");
                }

                // Keys are counted once even if several tags share one, so every setting needs at
                // least one tag.
                var matched = new HashSet<string>();
                foreach (
                    var meta in document
                        .Descendants("meta")
                        .Where(e => (string?)e.Attribute("name") == "x-icue-property")
                )
                {
                    var key = (string?)meta.Attribute("content");
                    if (key is null || !settings.TryGetValue(key, out var value))
                    {
                        continue;
                    }

                    // A false value becomes the text false; a string keeps its JSON quotes.
                    meta.SetAttributeValue("data-default", JsonSerializer.Serialize(value));
                    matched.Add(key);
                }
                if (matched.Count != settings.Count)
                {
                    throw new BackupException("restore-template-invalid");
                }

                // Text outside the head is kept as read; only the head is reserialized without
                // formatting.
                var updated =
                    html[..start]
                    + document.ToString(SaveOptions.DisableFormatting)
                    + html[(end + 7)..];
                destination.Write(Encoding.UTF8.GetBytes(updated));
                replaced = true;
            }
            // A template with no "index.html" entry is rejected.
            if (!replaced)
            {
                throw new BackupException("restore-template-invalid");
            }
        }

        return memory.ToArray();
    }
}
