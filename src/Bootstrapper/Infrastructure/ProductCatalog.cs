/*
 * Lists the loaded products and, when one is selected by id, records it in the shared
 * active-product holder.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Infrastructure;

public class ProductCatalog(Dictionary<string, ProductConfig> products, ActiveProductHolder activeProductHolder)
{
    public IReadOnlyList<ProductConfig> GetAll() => products.Values.ToList();
    public ProductConfig? Select(string id)
    {
        // An unknown id returns null and leaves the active product unchanged.
        if (!products.TryGetValue(id, out var p)) return null;
        activeProductHolder.Current = p;
        return p;
    }
}
