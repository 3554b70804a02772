/*
 * All checks of one diagnostics run; DiagnosticsService sets Ok only when every check passed.
 */
namespace Bootstrapper.Models;

public record DiagnosticsResult(bool Ok, List<DiagnosticCheck> Checks);
