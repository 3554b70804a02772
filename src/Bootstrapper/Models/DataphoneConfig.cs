/*
 * Immutable positional records that describe one dataphone module: its DLL, registry lookup,
 * config files and an optional setup block with driver and settings details.
 */
using System.Collections.Generic;

namespace Bootstrapper.Models
{
#pragma warning disable CS8618 // Non-nullable property must contain a non-null value when exiting constructor.
    /// <summary>
    /// ModuleBaseFolder and Setup default to null, so they can be left out when constructing.
    /// Record equality compares the List properties by reference, not by their contents.
    /// </summary>
    public record DataphoneConfig(string Name, string DllFile, List<string> RegistryKeys, string RegistryValue, string ConfigSubfolder, List<DataphoneFileConfig> ConfigFiles, string? ModuleBaseFolder=null, DataphoneSetupConfig? Setup=null);

    public record DataphoneSetupConfig(int ComPort, string DriverUrl, string DriverInstaller, string DriverArguments, string DriverDetectionKey, List<string> Folders, List<DataphoneSettingConfig> Settings);

    /// <summary>
    /// Each setting is a single key and value paired with the file it belongs to.
    /// </summary>
    public record DataphoneSettingConfig(string File, string Key, string Value);

    public record DataphoneFileConfig(string Name, string Description);
#pragma warning restore CS8618 // Non-nullable property must contain a non-null value when exiting constructor.
}
