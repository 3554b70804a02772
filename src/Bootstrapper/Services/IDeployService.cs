/*
 * Download-and-deploy from a URL as an SseMessage stream, plus a staged-package commit.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IDeployService
{
    IAsyncEnumerable<SseMessage> DownloadAndDeployAsync(string downloadUrl, CancellationToken cancellationToken);

    void CommitStagedPackage();
}
