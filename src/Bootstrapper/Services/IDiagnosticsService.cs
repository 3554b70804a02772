/*
 * Runs diagnostics synchronously and returns a single DiagnosticsResult.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IDiagnosticsService
{
    DiagnosticsResult Run();
}
