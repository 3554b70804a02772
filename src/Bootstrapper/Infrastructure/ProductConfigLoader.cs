/*
 * Builds the table of product configurations, keyed by product id case-insensitively. In
 * Development it reads product.json files from the repository's products folder; otherwise it
 * reads product.json resources embedded in the assembly. Entries that fail to read or parse are
 * skipped, so a bad product only drops out of the list instead of failing the whole load.
 */
using System.Reflection;
using System.Text.Json;
using Bootstrapper.Models;
using Microsoft.AspNetCore.Hosting;

namespace Bootstrapper.Infrastructure;

public static class ProductConfigLoader
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static ProductConfig Load(string productJsonPath)
    {
        var json = File.ReadAllText(productJsonPath);
        // Deserialize returns null only for a JSON literal null, and that case is turned into an
        // exception.
        return JsonSerializer.Deserialize<ProductConfig>(json, JsonOptions)
            ?? throw new InvalidOperationException($"Could not deserialize product config at: {productJsonPath}");
    }

    public static Dictionary<string, ProductConfig> LoadAllProducts(IWebHostEnvironment env)
    {
        var products = new Dictionary<string, ProductConfig>(StringComparer.OrdinalIgnoreCase);

        if (env.IsDevelopment())
        {
            // Walk up from build output dir to find the repo root's /products folder.
            var baseDir = AppContext.BaseDirectory;
            var repoRoot = Path.GetFullPath(Path.Combine(baseDir, "../../../../.."));
            var productsDir = Path.Combine(repoRoot, "products");

            // With no products folder, the result is simply empty.
            if (!Directory.Exists(productsDir)) return products;

            foreach (var dir in Directory.GetDirectories(productsDir))
            {
                var productJsonPath = Path.Combine(dir, "product.json");
                if (!File.Exists(productJsonPath)) continue;
                try
                {
                    var config = Load(productJsonPath);
                    // Entries are keyed by the Id inside the JSON, not by the folder name. A later
                    // file with the same id, ignoring case, replaces the earlier one.
                    products[config.Id] = config;
                }
                catch (Exception)
                {
                    // skip malformed product.json in dev
                }
            }

            return products;
        }

        // Production: enumerate embedded resources with names like
        // Bootstrapper.products.{id}.product.json
        var asm = Assembly.GetExecutingAssembly();
        var productResources = asm.GetManifestResourceNames()
            .Where(resourceName =>
                resourceName.StartsWith("Bootstrapper.products.", StringComparison.OrdinalIgnoreCase) &&
                resourceName.EndsWith(".product.json", StringComparison.OrdinalIgnoreCase));

        foreach (var resourceName in productResources)
        {
            try
            {
                using var stream = asm.GetManifestResourceStream(resourceName)!;
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var config = JsonSerializer.Deserialize<ProductConfig>(json, JsonOptions)
                    ?? throw new InvalidOperationException($"Could not deserialize embedded product: {resourceName}");
                // Keying works the same as in Development: the resource name only decides which
                // resources are read.
                products[config.Id] = config;
            }
            catch (Exception)
            {
                // skip malformed product resources in prod
            }
        }

        return products;
    }
}
