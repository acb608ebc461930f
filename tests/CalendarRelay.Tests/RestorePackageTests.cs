/*
 * Builds a restore package from the widget template copied into the test output, then checks how
 * RestorePackage.Create writes a snapshot into index.html. Snapshot values become JSON-encoded
 * data-default attributes on head meta tags, except helperKey, which takes the key passed in, and
 * backupEnabled, which comes out false. Text outside head must be unchanged, and a setting with no
 * matching meta tag is refused.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;

namespace CalendarRelay.Tests;

/// <summary>RestorePackage with the Helper's own widget template, zipped as the Helper's build zips it.</summary>
public sealed class RestorePackageTests
{
    private const string Key = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private static readonly string Template = Path.Combine(AppContext.BaseDirectory, "WidgetTemplate");

    private static byte[] Restore(Dictionary<string, JsonElement> settings)
    {
        using var zip = new MemoryStream();
        // Zipping leaves the stream at its end, so it is rewound before Create reads the archive.
        ZipFile.CreateFromDirectory(Template, zip);
        zip.Position = 0;
        return RestorePackage.Create(zip, new ConfigSnapshot("widget-1", DateTimeOffset.UtcNow, settings), Key);
    }

    [Fact]
    public void RestoredWidgetCarriesTheSnapshot()
    {
        var package = Restore(new()
        {
            ["calendarUrls"] = JsonSerializer.SerializeToElement("https://a.example/one.ics"),
            ["helperKey"] = JsonSerializer.SerializeToElement("old key"),
            ["backupEnabled"] = JsonSerializer.SerializeToElement(true)
        });
        using var archive = new ZipArchive(new MemoryStream(package));
        var html = new StreamReader(archive.GetEntry("index.html")!.Open()).ReadToEnd();
        var original = File.ReadAllText(Path.Combine(Template, "index.html"));
        var end = html.IndexOf("</head>");
        // Only the head element is parsed as XML; end + 7 takes in the seven characters of
        // </head>.
        var head = XElement.Parse(html[html.IndexOf("<head>")..(end + 7)]);
        string Default(string key) => (string)head.Elements("meta").Single(m => (string?)m.Attribute("content") == key).Attribute("data-default")!;
        Assert.Equal("\"https://a.example/one.ics\"", Default("calendarUrls"));
        Assert.Equal($"\"{Key}\"", Default("helperKey"));
        Assert.Equal("false", Default("backupEnabled"));
        // Everything before <head> and from </head> on must match the template exactly.
        Assert.Equal(original[..original.IndexOf("<head>")], html[..html.IndexOf("<head>")]);
        Assert.Equal(original[original.IndexOf("</head>")..], html[end..]);
    }

    [Fact]
    public void SettingWithoutATagIsRefused()
    {
        // No meta tag names theme, so the whole restore fails with restore-template-invalid.
        var error = Assert.Throws<BackupException>(() => Restore(new() { ["theme"] = JsonSerializer.SerializeToElement("dark") }));
        Assert.Equal("restore-template-invalid", error.Code);
    }
}
