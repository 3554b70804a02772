/*
 * Fetches the version list asynchronously; the versions endpoint maps its failures to 502.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IVersionService
{
    Task<List<VersionInfo>> GetVersionsAsync(CancellationToken cancellationToken = default);
}
