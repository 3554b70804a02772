using Bootstrapper.Models;

namespace Bootstrapper.Infrastructure;

/// <summary>
/// Holds the product configuration that is currently active.
/// </summary>
public class ActiveProductHolder
{
    /// <summary>
    /// Starts as null despite the non-nullable type; reading before assignment returns null.
    /// </summary>
    public ProductConfig Current { get; set; } = null!;
}
