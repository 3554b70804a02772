/*
 * One named registry value; its type and data are both plain strings.
 */
namespace Bootstrapper.Models;

public record RegistryValueConfig(string Name, string Type, string Value);
