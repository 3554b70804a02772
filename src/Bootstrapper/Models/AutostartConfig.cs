/*
 * Holds an executable name, which diagnostics join to DeployTarget and look for.
 */
namespace Bootstrapper.Models;

public record AutostartConfig(string Executable);
