using Bootstrapper.Services;

namespace Bootstrapper.Endpoints;

public static class ConfigureEndpoints
{
    public static void MapConfigureEndpoints(this WebApplication app)
    {
        app.MapPost("/api/configure", async (
            Dictionary<string, string> values,
            IDeployService deployService,
            IConfigureService configureService,
            IUpdateGuardService updateGuardService,
            ILogger<Program> logger,
            CancellationToken cancellationToken) =>
        {
            // The click on Guardar is the explicit commit: take over the extraction /update staged for it now (a forgotten
            // Normal-mode command must not linger as a "paquete en preparación" for the rest of the session).
            try
            {
                // Commit runs before ApplyAsync so the staged package is taken over even if
                // applying the values fails afterwards; if commit fails, this returns before the
                // try/finally below, so the guard is never restored.
                deployService.CommitStagedPackage();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The staging folder is in use (antivirus / Explorer finishing a copy): leave the guard armed
                // and let the user click Guardar again.
                logger.LogError(ex, "Commit of the staged package failed");
                return Results.Conflict(new { success = false, error = ex.Message });
            }

            // Only the IOException path sets this, leaving the update guard paused; success,
            // InvalidOperationException and any other exception all reach Restore in the finally.
            var keepPaused = false;
            try
            {
                await configureService.ApplyAsync(values, cancellationToken);
                return Results.Ok(new { success = true });
            }
            catch (IOException ex)
            {
                // A module folder could not be cleared: keep the guard in place and tell the user which program to close.
                keepPaused = true;
                logger.LogError(ex, "Configure failed: a module folder is in use");
                return Results.Conflict(new { success = false, error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { success = false, error = ex.Message });
            }
            finally
            {
                if (!keepPaused)
                    updateGuardService.Restore();
            }
        });
    }
}
