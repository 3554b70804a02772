/*
 * Exposes prerequisite checks as a one-shot JSON snapshot and their installation as a server-sent
 * event stream. The stream forwards messages from the install sequence until a "complete" or
 * "error" message arrives or the client disconnects.
 */
using Bootstrapper.Infrastructure;
using Bootstrapper.Services;

namespace Bootstrapper.Endpoints;

public static class PrerequisiteEndpoints
{
    public static void MapPrerequisiteEndpoints(this WebApplication app)
    {
        app.MapGet("/api/prereqs/status", (IPrerequisiteService prerequisiteService) =>
            Results.Ok(prerequisiteService.CheckAll()));

        app.MapGet("/api/prereqs/stream", async (IPrerequisiteService prerequisiteService, HttpContext httpContext) =>
        {
            SseWriter.SetSseHeaders(httpContext.Response);

            var cancellationToken = httpContext.RequestAborted;

            await foreach (var msg in prerequisiteService.InstallAllAsync(cancellationToken))
            {
                await SseWriter.SendAsync(httpContext.Response, msg, cancellationToken);

                // Stopping here ends the response, which closes the stream for the browser.
                if (msg.Type is "complete" or "error")
                    break;
            }
        });
    }
}
