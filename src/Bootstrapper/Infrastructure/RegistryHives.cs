using Microsoft.Win32;

namespace Bootstrapper.Infrastructure;

/// <summary>
/// Registry keys as product.json names them: a hive ("HKLM", else HKCU), or a key path whose first segment
/// names the hive, as ModulesService reads them.
/// </summary>
public static class RegistryHives
{
    public static RegistryKey Hive(string hiveOrKeyPath) =>
        hiveOrKeyPath.StartsWith("HKLM") ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>Opens a key path whose first segment names its hive; null when the key is not there.</summary>
    public static RegistryKey? OpenKey(string keyPath) => Hive(keyPath).OpenSubKey(SubKey(keyPath));

    /// <summary>Opens a key path whose first segment names its hive for writing, creating it where it is not there.</summary>
    public static RegistryKey CreateKey(string keyPath) => Hive(keyPath).CreateSubKey(SubKey(keyPath), writable: true);

    private static string SubKey(string keyPath) => keyPath[(keyPath.IndexOf('\\') + 1)..];
}
