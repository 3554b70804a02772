/*
 * Exposes two process routes: a GET that returns the process service's running list, and a POST
 * that pauses the update guard and then closes all processes. Any exception is logged and answered
 * with 409 Conflict carrying its message.
 */
using Bootstrapper.Models;
using Bootstrapper.Services;

namespace Bootstrapper.Endpoints;

public static class ProcessEndpoints
{
    public static void MapProcessEndpoints(this WebApplication app)
    {
        app.MapGet("/api/app/processes", (IProcessService processService) =>
        {
            return Results.Ok(processService.GetRunning());
        });

        app.MapPost("/api/app/prepare-update", (
            IUpdateGuardService updateGuardService,
            IProcessService processService,
            ILogger<Program> logger) =>
        {
            try
            {
                updateGuardService.Pause();
                processService.CloseAll();
                return Results.Ok(new { closed = true });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Prepare update failed");
                // Restore runs even when Pause itself threw, so the guard is put back whichever
                // step failed.
                updateGuardService.Restore();
                return Results.Conflict(new { error = ex.Message });
            }
        });
    }
}
