/*
 * The URL a HEAD answer came from, with its length and modification time.
 */
namespace Bootstrapper.Models;

public record DownloadCopy(string Url, long? Size, DateTimeOffset? LastModified);
