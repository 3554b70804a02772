/*
 * Lists the downloadable versions of the active product. Only the "fixed" source type is handled.
 * Each entry of FixedSources, or FixedUrl alone when there are none, is resolved through
 * FindNewestCopyAsync, giving one VersionInfo per source in order.
 */
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;

namespace Bootstrapper.Services;

/// <summary>The product's downloadable versions, from its DownloadConfig, with what the server says of each copy.</summary>
public class VersionService(ActiveProductHolder activeProductHolder, IFreshDownloadService freshDownloadService) : IVersionService
{
    public async Task<List<VersionInfo>> GetVersionsAsync(CancellationToken cancellationToken = default)
    {
        var downloadConfig = activeProductHolder.Current.DownloadConfig;
        // No DownloadConfig means an empty list, not an error.
        if (downloadConfig is null) return [];
        if (downloadConfig.SourceType != "fixed")
            throw new InvalidOperationException($"Tipo de origen de descarga no admitido: {downloadConfig.SourceType}.");

        // A lone FixedUrl becomes a single source with a null label.
        var sources = downloadConfig.FixedSources ?? [new DownloadSourceConfig(null!, downloadConfig.FixedUrl!)];
        var versions = new List<VersionInfo>();
        foreach (var source in sources)
        {
            // The sources are resolved one at a time; a failure in any of them ends the whole
            // call.
            var copy = await freshDownloadService.FindNewestCopyAsync(source.Url, cancellationToken);
            versions.Add(new VersionInfo(
                downloadConfig.FixedVersion ?? "latest",
                copy.Url,
                copy.Size,
                copy.LastModified?.ToString("o") ?? string.Empty,
                source.Label));
        }

        return versions;
    }
}
