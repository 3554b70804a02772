using Bootstrapper.Infrastructure;
using Bootstrapper.Services;

namespace Bootstrapper.Endpoints;

public static class DiagnosticsEndpoints
{
    public static void MapDiagnosticsEndpoints(this WebApplication app)
    {
        app.MapGet("/api/diagnostics", (IDiagnosticsService diagnosticsService) =>
            Results.Ok(diagnosticsService.Run()));

        app.MapPost("/api/finish", async (
            HttpContext httpContext,
            ActiveProductHolder activeProductHolder,
            IHostApplicationLifetime lifetime,
            ILogger<Program> logger) =>
        {
            var product = activeProductHolder.Current;
            // Current is set by ProductCatalog.Select, so finishing before a product is chosen
            // gets a 400.
            if (product == null)
            {
                httpContext.Response.StatusCode = 400;
                await httpContext.Response.WriteAsJsonAsync(new { error = "No hay producto seleccionado." });
                return;
            }

            // Executable is relative to DeployTarget; if it is a rooted path, Path.Combine returns
            // it unchanged.
            var exePath = Path.Combine(product.DeployTarget, product.Autostart.Executable);
            if (!File.Exists(exePath))
            {
                httpContext.Response.StatusCode = 400;
                await httpContext.Response.WriteAsJsonAsync(new { error = $"Ejecutable no encontrado: {exePath}" });
                return;
            }

            // Let the response flush, launch the app, then shut the installer down.
            // Launching detached (UseShellExecute = true) means the launched process
            // survives the installer process exiting.
            httpContext.Response.StatusCode = 200;
            await httpContext.Response.WriteAsJsonAsync(new { success = true });
            // The success body is flushed before launching, so the client has it even if the
            // launch fails or shutdown follows quickly.
            await httpContext.Response.Body.FlushAsync();

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                });
                logger.LogInformation("Launched: {Exe}", exePath);
            }
            catch (Exception ex)
            {
                // A launch failure is only logged: the client already got success and the server
                // still stops.
                logger.LogError(ex, "Failed to launch {Exe}", exePath);
            }

            // A short delay lets the browser finish reading the response and move to the
            // now-dead page before the server goes down.
            _ = Task.Delay(3000).ContinueWith(_ => lifetime.StopApplication());
        });
    }
}
