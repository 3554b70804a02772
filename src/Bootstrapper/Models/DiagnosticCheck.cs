/*
 * One named diagnostic result: whether it passed, and the detail text shown with it.
 */
namespace Bootstrapper.Models;

public record DiagnosticCheck(string Name, bool Ok, string Detail);
