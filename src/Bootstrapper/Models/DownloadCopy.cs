namespace Bootstrapper.Services;

public record DownloadCopy(string Url, long? Size, DateTimeOffset? LastModified);
