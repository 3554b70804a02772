/*
 * Record requiring SourceType; the fixed URL, version and source list default to null.
 */
using System.Collections.Generic;

namespace Bootstrapper.Models;

public record DownloadConfig(
	string SourceType,
	string? FixedUrl = null,
	string? FixedVersion = null,
	List<DownloadSourceConfig>? FixedSources = null);
