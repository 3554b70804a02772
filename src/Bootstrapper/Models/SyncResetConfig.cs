/*
 * Holds a registry key string, integer reset values by name, and names to delete.
 */
namespace Bootstrapper.Models;

public record SyncResetConfig(string RegistryKey, Dictionary<string, int> ResetValues, List<string> DeleteValues);
