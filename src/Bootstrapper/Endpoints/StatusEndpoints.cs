/*
 * Maps GET /api/status to the prerequisite service's CheckAll, returning its status list with 200.
 */
using Bootstrapper.Services;

namespace Bootstrapper.Endpoints;

public static class StatusEndpoints
{
    public static void MapStatusEndpoints(this WebApplication app)
    {
        app.MapGet("/api/status", (IPrerequisiteService prerequisiteService) =>
        {
            return Results.Ok(prerequisiteService.CheckAll());
        });
    }
}
