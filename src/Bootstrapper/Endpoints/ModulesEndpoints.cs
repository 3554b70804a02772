/*
 * Maps the module endpoints: version lookup, dataphone status and config-folder actions, and
 * import of module files as a zip or a folder. Each route turns the service's exceptions into HTTP
 * status codes, so the browser gets a JSON error message instead of a server failure.
 */
using System.Diagnostics;
using Bootstrapper.Models;
using Bootstrapper.Services;
using Microsoft.AspNetCore.Http.Features;

namespace Bootstrapper.Endpoints;

public static class ModulesEndpoints
{
    /// <summary>
    /// 1L &lt;&lt; 30 = 1,073,741,824 bytes. It is used both as the request body cap and as the
    /// multipart limit, so neither one rejects an upload the other would allow.
    /// </summary>
    private const long MaxImportBytes = 1L << 30; // 1 GB

    public static void MapModulesEndpoints(this WebApplication app)
    {
        app.MapGet("/api/modules/versions", async (IModulesService modulesService, CancellationToken cancellationToken) =>
        {
            try
            {
                return Results.Ok(await modulesService.GetAllVersionsAsync(cancellationToken));
            }
            catch (Exception ex)
            {
                // Any failure while fetching versions is reported as a 502, with the exception
                // message as the detail.
                return Results.Problem(
                    detail: ex.Message,
                    statusCode: StatusCodes.Status502BadGateway);
            }
        });

        app.MapGet("/api/modules/dataphone", (IModulesService modulesService) => Results.Ok(modulesService.GetDataphoneStatuses()));

        app.MapPost("/api/modules/{moduleId}/dataphone/open", (string moduleId, IModulesService modulesService) =>
        {
            var folder = modulesService.GetDataphoneConfigFolder(moduleId);
            // A null folder and a folder that is absent from disk both answer 404.
            if (folder is null || !Directory.Exists(folder))
                return Results.NotFound(new { error = "La carpeta de configuración del datáfono no existe en este equipo." });

            // The path is quoted so Explorer receives it as a single argument, even when it
            // contains spaces.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
            return Results.Ok(new { path = folder });
        });

        app.MapPost("/api/modules/{moduleId}/dataphone/use-module-config", (string moduleId, IModulesService modulesService) =>
        {
            try
            {
                return Results.Ok(modulesService.UseModuleDataphoneConfig(moduleId));
            }
            catch (InvalidOperationException ex)
            {
                // The service's InvalidOperationException becomes a 409 carrying its message.
                return Results.Conflict(new { error = ex.Message });
            }
        });

        app.MapPost("/api/modules/{moduleId}/import", async (
            string moduleId,
            HttpContext httpContext,
            IModuleImportService moduleImportService,
            CancellationToken cancellationToken) =>
        {
            // The default Kestrel request body cap is too small for datafiles & modules.
            httpContext.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = MaxImportBytes;

            // ValueCountLimit counts form values, and a folder import sends one "paths" value per
            // file, so folders with many files need this raised limit.
            var form = await httpContext.Request.ReadFormAsync(new FormOptions
            {
                MultipartBodyLengthLimit = MaxImportBytes,
                ValueCountLimit = 20_000,
            }, cancellationToken);
            try
            {
                var files = form.Files.GetFiles("files");
                if (files.Count == 0)
                    return Results.BadRequest(new { error = "No se recibieron archivos." });
                // Paths line up with files by index, and a null entry becomes an empty string.
                var relativePaths = form["paths"].Select(path => path ?? string.Empty).ToList();

                // A zip carries its own internal paths; only a folder import needs one relative path per file.
                if (form["kind"] != "zip" && relativePaths.Count != files.Count)
                    return Results.BadRequest(new { error = "Cada archivo debe traer su ruta relativa." });

                // For a zip, only the first uploaded file is imported and any others are ignored.
                var result = form["kind"] == "zip"
                    ? await moduleImportService.ImportZipAsync(moduleId, files[0], cancellationToken)
                    : await moduleImportService.ImportFolderAsync(moduleId, files, relativePaths, cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                // Validation failures from either import path come back as a 400 with the message.
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }
}
