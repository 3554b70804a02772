/*
 * Maps three product routes: read the holder's active product, list the catalog, and select one by
 * route id through the catalog.
 */
using Bootstrapper.Infrastructure;

namespace Bootstrapper.Endpoints;

public static class ProductEndpoints
{
    public static void MapProductEndpoints(this WebApplication app)
    {
        app.MapGet("/api/product", (ActiveProductHolder activeProductHolder) =>
        {
            var product = activeProductHolder.Current;
            // A null Current is answered with 404 rather than a 200 with an empty body.
            if (product is null) return Results.NotFound();
            return Results.Ok(product);
        });

        app.MapGet("/api/products", (ProductCatalog productCatalog) =>
        {
            return Results.Ok(productCatalog.GetAll());
        });

        app.MapPost("/api/products/{id}/select", (string id, ProductCatalog productCatalog) =>
        {
            var product = productCatalog.Select(id);
            // Select returning null, such as for an id it does not match, becomes 404.
            if (product is null) return Results.NotFound();
            return Results.Ok(product);
        });
    }
}
