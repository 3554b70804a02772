/*
 * A titled group of fields; ApplyAsync checks the required fields across all steps.
 */
namespace Bootstrapper.Models;

public record ConfigStepConfig(string Title, List<ConfigFieldConfig> Fields);
