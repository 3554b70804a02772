using System.Collections.Generic;

namespace Bootstrapper.Models;

/// <summary>
/// Status record; leaving out InstalledVersion at construction sets it to null.
/// </summary>
public record PrerequisiteStatus(string Id, string Name, PrereqState State, string? InstalledVersion = null);

/// <summary>
/// Callers must pass DetectionMinValue, even as null, while DetectionMinVersion may be omitted and
/// then defaults to null.
/// </summary>
public record PrerequisiteConfig(
    string Id,
    string Name,
    string DetectionKey,
    string DetectionValue,
    int? DetectionMinValue,
    string InstallerUrl,
    string InstallerArgs,
    string InstallerFilename,
    string? DetectionMinVersion = null);

/// <summary>
/// The first nine parameters are required and the last seven default to null. Record equality
/// compares the List members by reference, not by content.
/// </summary>
public record ProductConfig(string Id, string Name, string Publisher, string LogoUrl,
    string DeployTarget, List<PrerequisiteConfig> Prerequisites,
    List<RegistryKeyConfig> RegistryKeys, AutostartConfig Autostart,
    List<ConfigStepConfig> ConfigSteps, DownloadConfig? DownloadConfig = null,
    List<ModuleConfig>? Modules = null, string? VersionFile = null,
    PreserveOnUpdateConfig? PreserveOnUpdate = null,
    PauseDuringUpdateConfig? PauseDuringUpdate = null,
    DowngradeConfig? OnDowngrade = null,
    SyncResetConfig? ResetSyncOnUpdate = null);

/// <summary>
/// Two instances holding equal but separate lists are not equal as records.
/// </summary>
public record PreserveOnUpdateConfig(List<string> Directories, List<string> Extensions);
