/*
 * A module with its available versions and, optionally, the installed one.
 */
namespace Bootstrapper.Models;

public record ModuleWithVersions(string Id, string Name, string Description, List<ModuleVersion> Versions, string? InstalledVersion = null);
