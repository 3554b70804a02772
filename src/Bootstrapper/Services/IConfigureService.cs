/*
 * Applies a set of string key-value settings asynchronously, with optional cancellation.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IConfigureService
{
    Task ApplyAsync(Dictionary<string, string> values, CancellationToken cancellationToken = default);
}
