namespace Bootstrapper.Services;

public record ModuleVersion(string Version, string DownloadUrl, long? Size = null, bool IsSigned = true);
