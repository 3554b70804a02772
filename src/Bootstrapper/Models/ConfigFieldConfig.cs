/*
 * One configuration field. ApplyAsync rejects a missing or blank Required value and names its
 * Label.
 */
namespace Bootstrapper.Models;

public record ConfigFieldConfig(string Key, string Label, bool Required = false);
