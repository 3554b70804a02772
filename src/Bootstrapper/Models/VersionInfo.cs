/*
 * A version string with its download URL, last-modified text, and optional size and source label.
 */
namespace Bootstrapper.Models;

public record VersionInfo(string Version, string DownloadUrl, long? Size, string LastModified, string? SourceLabel = null);
