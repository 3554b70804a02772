/*
 * Positional record pairing a Label with a Url; DownloadConfig.FixedSources holds these.
 */
namespace Bootstrapper.Models;

public record DownloadSourceConfig(
	string Label,
	string Url);
