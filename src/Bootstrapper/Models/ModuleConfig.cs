/*
 * Immutable records describing a module and what to pause during an update; in ModuleConfig every
 * member after Type is optional and defaults to null.
 */
namespace Bootstrapper.Models;

public record ModuleConfig(
    string Id,
    string Name,
    string Description,
    string FolderName,
    string DllFileName,
    string Namespace,
    string ClassName,
    string Type,
    string? FixedUrl = null,
    List<string>? PreserveFiles = null,
    List<string>? PreserveDirectories = null,
    string? VersionsUrl = null,
    string? MinimumVersion = null,
    List<string>? RequiredFiles = null,
    DataphoneConfig? Dataphone = null
);

/// <summary>
/// All three members are nullable but have no defaults, so each must be passed, even as null.
/// </summary>
public record PauseDuringUpdateConfig(
    string? RegistryKey,
    List<string>? RegistryValues,
    List<string>? ScheduledTasks
);
