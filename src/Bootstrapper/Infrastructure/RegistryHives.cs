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

    /// <summary>The path below the hive of a key path whose first segment names it.</summary>
    public static string SubKey(string keyPath) => keyPath[(keyPath.IndexOf('\\') + 1)..];
}
