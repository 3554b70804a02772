/*
 * Maps a GET that lists versions, turning any exception into a 502 problem with its message, and a
 * POST that imports a package archive. The upload needs a form file named "file" ending in .zip,
 * or it gets a 400 with an error message.
 */
using Bootstrapper.Services;

namespace Bootstrapper.Endpoints;

public static class VersionsEndpoints
{
    /// <summary>
    /// 2 * 1024 * 1024 * 1024 = 2,147,483,648 bytes, used for both the body and multipart limits.
    /// </summary>
    private const long MaxImportBytes = 2L * 1024 * 1024 * 1024; // 2GB

    public static void MapVersionsEndpoints(this WebApplication app)
    {
        app.MapGet("/api/versions", async (IVersionService versionService, CancellationToken cancellationToken) =>
        {
            try
            {
                return Results.Ok(await versionService.GetVersionsAsync(cancellationToken));
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: 502);
            }
        });

        app.MapPost("/api/versions/import", async (HttpContext httpContext, IModuleImportService moduleImportService, CancellationToken cancellationToken) =>
        {
            // Raises the request body limit before the form is read; the null-forgiving operator
            // assumes the server provides this feature.
            httpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = MaxImportBytes;

            var form = await httpContext.Request.ReadFormAsync(new Microsoft.AspNetCore.Http.Features.FormOptions { MultipartBodyLengthLimit = MaxImportBytes }, cancellationToken);
            var file = form.Files.GetFile("file");
            if (file is null)
            {
                return Results.BadRequest(new { error = "No se recibió ningún archivo." });
            }
            if (!file.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(new { error = "El archivo debe ser un .zip." });
            }

            var result = await moduleImportService.ImportPackageAsync(file, cancellationToken);
            return Results.Ok(result);
        });
    }
}
