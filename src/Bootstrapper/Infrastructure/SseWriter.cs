/*
 * Writes server-sent events: headers come first via SetSseHeaders, then each message is sent as
 * one camelCase JSON "data:" frame.
 */
using System.Text.Json;
using Bootstrapper.Models;
using Microsoft.AspNetCore.Http;

namespace Bootstrapper.Infrastructure;

public static class SseWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task SendAsync(HttpResponse response, SseMessage message, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(message, JsonOptions);
        await response.WriteAsync($"data: {json}\n\n", cancellationToken);
        // Flushing after each message pushes every event to the browser at once, rather than when
        // the response buffer fills.
        await response.Body.FlushAsync(cancellationToken);
    }

    public static void SetSseHeaders(HttpResponse response)
    {
        response.Headers.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        response.Headers.Connection = "keep-alive";
    }
}
