/*
 * Checks all prerequisites synchronously and installs them as an SseMessage stream.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IPrerequisiteService
{
    List<PrerequisiteStatus> CheckAll();

    IAsyncEnumerable<SseMessage> InstallAllAsync(CancellationToken cancellationToken);
}
