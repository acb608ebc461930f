/*
 * Runs a loopback-only HTTP helper that a browser page can call to fetch a calendar feed by URL,
 * or to save settings when a ConfigurationBackup is supplied. HandleAsync checks host, preflight,
 * route, method, bearer key and content type in that order, then takes one of four shared slots
 * before reading the body. The injected fetch delegate does the retrieval, and its FetchResult
 * becomes either a raw text/calendar body or a JSON error code. StartAsync must run before
 * requests are served, and DisposeAsync stops the host before disposing the semaphore.
 */
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CalendarRelay;

public sealed class RelayServer : IAsyncDisposable
{
    public const int Port = 8766;
    private readonly WebApplication app;
    /// <summary>
    /// Holds the whole expected Authorization value, "Bearer " plus the key, so one fixed-time
    /// comparison checks both the scheme and the key.
    /// </summary>
    private readonly byte[] expectedToken;
    private readonly Func<string, CancellationToken, Task<FetchResult>> fetch;
    private readonly ConfigurationBackup? backups;
    /// <summary>
    /// Caps in-flight POST work at four. A fifth request gets 429 rather than waiting, because
    /// WaitAsync is called with a zero timeout.
    /// </summary>
    private readonly SemaphoreSlim slots = new(4, 4);
    public RelayServer(string token, Func<string, CancellationToken, Task<FetchResult>> fetch, int port = Port, ConfigurationBackup? backups = null)
    {
        if (token.Length != 64 || !token.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid connection key");
        expectedToken = Encoding.ASCII.GetBytes("Bearer " + token);
        this.fetch = fetch;
        this.backups = backups;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, port);
            options.AddServerHeader = false;
            // 64 KiB is the server-wide body ceiling. Fetch requests are lowered to 16 KiB below,
            // so only backups can use the full 64 KiB.
            options.Limits.MaxRequestBodySize = 64 * 1024;
            options.Limits.MaxRequestHeadersTotalSize = 8 * 1024;
            options.Limits.MaxConcurrentConnections = 16;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(5);
            options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(15);
        });
        app = builder.Build();
        app.Run(HandleAsync);
    }
    public Task StartAsync(CancellationToken cancellationToken = default) => app.StartAsync(cancellationToken);
    public async ValueTask DisposeAsync() { await app.StopAsync(); await app.DisposeAsync(); slots.Dispose(); }
    private static async Task Error(HttpContext ctx, int status, string error, int? upstreamStatus = null, string? retryAfter = null)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { error, upstreamStatus, retryAfter }, ctx.RequestAborted);
    }
    private async Task HandleAsync(HttpContext ctx)
    {
        if (ctx.Request.Host.Host != "127.0.0.1" || ctx.Connection.RemoteIpAddress is null || !IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress))
        {
            await Error(ctx, 403, "helper-host-denied");
            return;
        }
        ctx.Response.Headers.AccessControlAllowOrigin = "*";
        ctx.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
        ctx.Response.Headers.AccessControlAllowHeaders = "Authorization, Content-Type";
        ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
        ctx.Response.Headers.CacheControl = "no-store";
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        // Preflight is answered before the key check, and its 204 carries the CORS headers set
        // above.
        if (HttpMethods.IsOptions(ctx.Request.Method)) { ctx.Response.StatusCode = 204; return; }
        if (ctx.Request.Path == "/health" && HttpMethods.IsGet(ctx.Request.Method)) { await ctx.Response.WriteAsJsonAsync(new { name = "Calendar Countdown Helper", version = 1, app = "0.2.5" }); return; }
        // /v1/backup resolves only when a backup store was passed in. Otherwise it gets 404 like
        // any unknown path.
        if (ctx.Request.Path != "/v1/fetch" && !(ctx.Request.Path == "/v1/backup" && backups != null)) { await Error(ctx, 404, "helper-not-found"); return; }
        if (!HttpMethods.IsPost(ctx.Request.Method)) { await Error(ctx, 405, "helper-method-denied"); return; }
        // FixedTimeEquals returns false at once when the lengths differ, so a missing header
        // fails. Headers of equal length are compared without an early exit.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(ctx.Request.Headers.Authorization.ToString()), expectedToken)) { await Error(ctx, 401, "helper-key"); return; }
        if (!ctx.Request.HasJsonContentType()) { await Error(ctx, 415, "helper-request-invalid"); return; }
        // The 429 path returns before the try, so the finally releases a slot only after one was
        // actually taken.
        if (!await slots.WaitAsync(0, ctx.RequestAborted)) { await Error(ctx, 429, "helper-busy", retryAfter: "2"); return; }
        try
        {
            if (ctx.Request.Path != "/v1/backup")
            {
                var bodyLimit = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                if (bodyLimit is not null && !bodyLimit.IsReadOnly) bodyLimit.MaxRequestBodySize = 16 * 1024;
            }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            // The 20-second limit covers body parsing, the upstream fetch and the response write.
            // If it fires while the client is still connected and no response has started, the
            // second OperationCanceledException handler answers 408.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, new JsonDocumentOptions { MaxDepth = 4 }, cts.Token);
            if (ctx.Request.Path == "/v1/backup")
            {
                var root = doc.RootElement;
                // The root must be an object with exactly two properties: a string instanceId and
                // a settings value of any kind. An extra property, or a repeated one that leaves
                // settings absent, fails with backup-invalid.
                if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2 || !root.TryGetProperty("instanceId", out var instanceId) || instanceId.ValueKind != JsonValueKind.String || !root.TryGetProperty("settings", out var settings))
                    throw new BackupException("backup-invalid");
                var saved = backups!.Save(instanceId.GetString()!, settings);
                await ctx.Response.WriteAsJsonAsync(new { backedUpAt = saved }, cts.Token);
                return;
            }
            if (doc.RootElement.ValueKind is not JsonValueKind.Object || !doc.RootElement.TryGetProperty("url", out var urlElement) || urlElement.ValueKind is not JsonValueKind.String)
            { await Error(ctx, 400, "helper-request-invalid"); return; }
            var result = await fetch(urlElement.GetString()!, cts.Token);
            if (result.Error is not null) { await Error(ctx, 502, result.Error, result.UpstreamStatus, result.RetryAfter); return; }
            // For example, a 6 MiB body exceeds 5 × 1024 × 1024 = 5,242,880 bytes and becomes 502
            // feed-too-large. A null body without an error gets the same response.
            if (result.Body is null || result.Body.Length > 5 * 1024 * 1024) { await Error(ctx, 502, "feed-too-large"); return; }
            ctx.Response.ContentType = "text/calendar; charset=utf-8";
            await ctx.Response.Body.WriteAsync(result.Body, cts.Token);
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested || ctx.Response.HasStarted) { }
        catch (OperationCanceledException) { if (!ctx.Response.HasStarted) await Error(ctx, 408, "timeout"); }
        catch (BadHttpRequestException) { if (!ctx.Response.HasStarted) await Error(ctx, 413, "helper-request-invalid"); }
        catch (JsonException) { if (!ctx.Response.HasStarted) await Error(ctx, 400, "helper-request-invalid"); }
        catch (BackupException ex) { if (!ctx.Response.HasStarted) await Error(ctx, ex.Code == "backup-no-file" ? 409 : 400, ex.Code); }
        catch (Exception) { if (!ctx.Response.HasStarted) await Error(ctx, 500, "helper-failure"); }
        finally { slots.Release(); }
    }
}
