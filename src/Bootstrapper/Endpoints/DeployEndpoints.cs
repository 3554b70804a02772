/*
 * Streams a package download-and-deploy run to the browser as server-sent events, forwarding each
 * progress message from the deploy service until a terminal message arrives or the client
 * disconnects.
 */
using Bootstrapper.Infrastructure;
using Bootstrapper.Services;

namespace Bootstrapper.Endpoints;

public static class DeployEndpoints
{
    public static void MapDeployEndpoints(this WebApplication app)
    {
        app.MapGet("/api/deploy/stream", async (IDeployService deployService, HttpContext httpContext, string url) =>
        {
            // This check runs before the SSE headers go out, so a missing url still gets a
            // plain-text 400 reply instead of an event stream.
            if (string.IsNullOrWhiteSpace(url))
            {
                httpContext.Response.StatusCode = 400;
                await httpContext.Response.WriteAsync("Missing required query parameter: url");
                return;
            }

            SseWriter.SetSseHeaders(httpContext.Response);

            var cancellationToken = httpContext.RequestAborted;

            await foreach (var msg in deployService.DownloadAndDeployAsync(url, cancellationToken))
            {
                await SseWriter.SendAsync(httpContext.Response, msg, cancellationToken);

                if (msg.Type is "complete" or "error")
                    break;
            }
        });
    }
}
