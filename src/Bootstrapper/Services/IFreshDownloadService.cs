/*
 * Finds the newest copy for a URL, either as a DownloadCopy or as an HttpResponseMessage read per
 * the given completion option.
 */
using System.Net.Http;
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IFreshDownloadService
{
    Task<DownloadCopy> FindNewestCopyAsync(string url, CancellationToken cancellationToken);

    Task<HttpResponseMessage> GetNewestCopyAsync(string url, HttpCompletionOption completionOption, CancellationToken cancellationToken);
}
