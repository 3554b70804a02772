/*
 * Describes one registry key by hive and path, with its list of values.
 */
namespace Bootstrapper.Models;

public record RegistryKeyConfig(string Hive, string Path, List<RegistryValueConfig> Values);
