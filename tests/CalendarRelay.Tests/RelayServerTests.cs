/*
 * Runs a RelayServer against a second in-process web app that serves the upstream feeds, and
 * drives it over HTTP with the Bearer connection key. Fetch tests check the relayed body and
 * content type, and check that an upstream 404, a non-http scheme, webcal and an oversize feed
 * come back as 502 with an error code, while a wrong key gets 401. Backup tests select a temporary
 * file, read it back through BackupFormat, and cover the .previous copy, an unchanged save and
 * refusals.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CalendarRelay.Tests;

/// <summary>A relay with a real CalendarFetcher on a free loopback port, and an upstream feed served here.</summary>
public sealed class RelayServerTests : IAsyncLifetime
{
    /// <summary>
    /// Sixty-four hex digits, the key form the example program takes; the relay is built with it
    /// and every request sends it as a Bearer token.
    /// </summary>
    private const string Key = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string Feed = "BEGIN:VCALENDAR\r\nEND:VCALENDAR\r\n";
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own temporary folder;
    /// the file is only named here, not created.
    /// </summary>
    private readonly string backupFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
    private readonly ConfigurationBackup backups = new();
    private readonly CalendarFetcher fetcher = new();
    /// <summary>
    /// The upstream server that the relay's real CalendarFetcher fetches from, so fetches cross
    /// real HTTP.
    /// </summary>
    private readonly WebApplication upstream = WebApplication.Create();
    private readonly HttpClient client = new();
    private RelayServer relay = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; Upstream builds feed URLs from the first entry of
        // Urls once the app has started.
        upstream.Urls.Add("http://127.0.0.1:0");
        upstream.MapGet("/feed.ics", () => Results.Text(Feed, "text/calendar"));
        // One byte past 5 MiB, enough for the relay to report feed-too-large.
        upstream.MapGet("/big.ics", () => Results.Text(new string('x', 5 * 1024 * 1024 + 1), "text/calendar"));
        await upstream.StartAsync();
        // The relay is given a concrete port number: a listener binds port 0 to learn a free
        // loopback port, then releases it so the relay can bind it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        client.BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}");
        port.Stop();
        relay = new RelayServer(Key, fetcher.FetchAsync, client.BaseAddress.Port, backups);
        await relay.StartAsync();
        // Set after the relay starts; WrongKeyIsRefused replaces it only for its own test
        // instance.
        client.DefaultRequestHeaders.Authorization = new("Bearer", Key);
    }

    public async Task DisposeAsync()
    {
        await relay.DisposeAsync();
        await upstream.DisposeAsync();
        fetcher.Dispose();
        client.Dispose();
    }

    private string Upstream(string path, string scheme = "http") => new UriBuilder(upstream.Urls.First() + path) { Scheme = scheme }.ToString();

    private Task<HttpResponseMessage> Fetch(string url) => client.PostAsJsonAsync("/v1/fetch", new { url });

    /// <summary>
    /// Posts a settings object holding only calendarUrls, asserts the status, and returns the JSON
    /// body, either the success reply or an error object.
    /// </summary>
    private async Task<JsonElement> Backup(string instanceId, string calendarUrls, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await client.PostAsJsonAsync("/v1/backup", new { instanceId, settings = new { calendarUrls } });
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task HealthAnswers()
    {
        var health = await client.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("Calendar Countdown Helper", health.GetProperty("name").GetString());
    }

    [Fact]
    public async Task FetchReturnsTheFeedAsCalendar()
    {
        var response = await Fetch(Upstream("/feed.ics"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/calendar", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(Feed, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UpstreamErrorComesBackAsFeedStatus()
    {
        // The upstream app maps no /missing.ics, so it answers 404; the relay answers 502 and
        // passes 404 on in upstreamStatus.
        var response = await Fetch(Upstream("/missing.ics"));
        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        var error = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("feed-status", error.GetProperty("error").GetString());
        Assert.Equal(404, error.GetProperty("upstreamStatus").GetInt32());
    }

    /// <summary>
    /// ftp fails CalendarFetcher's scheme check before any request is made.
    /// </summary>
    [Theory]
    [InlineData("ftp", "/feed.ics", "feed-url")]
    // webcal is fetched as https, so the plain-http upstream fails its TLS handshake.
    [InlineData("webcal", "/feed.ics", "feed-unreachable")]
    [InlineData("http", "/big.ics", "feed-too-large")]
    public async Task FeedsThatCannotBeRelayedAreRefused(string scheme, string path, string error)
    {
        var response = await Fetch(Upstream(path, scheme));
        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        Assert.Equal(error, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task WrongKeyIsRefused()
    {
        // Replacing every 0 with 1 keeps the key's length and hex form, so only its value is
        // wrong.
        client.DefaultRequestHeaders.Authorization = new("Bearer", Key.Replace('0', '1'));
        var response = await Fetch(Upstream("/feed.ics"));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task BackupWritesAFileThatReadsBack()
    {
        backups.SelectDestination(backupFile);
        await Backup("widget-1", "https://a.example/one.ics");
        // BackupFormat.Read checks the written file itself rather than trusting the relay's reply.
        var snapshot = Assert.Single(BackupFormat.Read(backupFile).Snapshots);
        Assert.Equal("widget-1", snapshot.InstanceId);
        Assert.Equal("https://a.example/one.ics", snapshot.Settings["calendarUrls"].GetString());
    }

    [Fact]
    public async Task ChangedSaveKeepsThePreviousFile()
    {
        backups.SelectDestination(backupFile);
        await Backup("widget-1", "https://a.example/one.ics");
        // A second save with different settings leaves the earlier content in
        // settings.json.previous.
        await Backup("widget-1", "https://a.example/two.ics");
        Assert.Equal("https://a.example/two.ics", BackupFormat.Read(backupFile).Snapshots[0].Settings["calendarUrls"].GetString());
        Assert.Equal("https://a.example/one.ics", BackupFormat.Read(backupFile + ".previous").Snapshots[0].Settings["calendarUrls"].GetString());
    }

    [Fact]
    public async Task UnchangedSaveKeepsSavedAt()
    {
        backups.SelectDestination(backupFile);
        var first = await Backup("widget-1", "https://a.example/one.ics");
        // The delay makes a fresh timestamp differ, so equal backedUpAt values show the unchanged
        // snapshot kept its first save time.
        await Task.Delay(20);
        var second = await Backup("widget-1", "https://a.example/one.ics");
        Assert.Equal(first.GetProperty("backedUpAt").GetDateTimeOffset(), second.GetProperty("backedUpAt").GetDateTimeOffset());
        // No .previous file means the unchanged save did not replace the file.
        Assert.False(File.Exists(backupFile + ".previous"));
    }

    [Fact]
    public async Task BackupIsRefusedWithoutDestinationOrWithBadInstance()
    {
        // With no destination selected the relay answers 409 backup-no-file.
        var error = await Backup("widget-1", "https://a.example/one.ics", HttpStatusCode.Conflict);
        Assert.Equal("backup-no-file", error.GetProperty("error").GetString());
        backups.SelectDestination(backupFile);
        // An instance id with a path segment is refused as 400 backup-invalid even with a
        // destination selected, and no file gets written.
        error = await Backup("../widget", "https://a.example/one.ics", HttpStatusCode.BadRequest);
        Assert.Equal("backup-invalid", error.GetProperty("error").GetString());
        Assert.False(File.Exists(backupFile));
    }
}
