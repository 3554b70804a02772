/*
 * One module version: download URL, optional size, and whether it is signed.
 */
namespace Bootstrapper.Models;

public record ModuleVersion(string Version, string DownloadUrl, long? Size = null, bool IsSigned = true);
