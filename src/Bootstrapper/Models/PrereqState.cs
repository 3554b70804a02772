/*
 * Lists the states a prerequisite can report, from detection through install outcome.
 */
namespace Bootstrapper.Models;

public enum PrereqState
{
    Detected,
    Missing,
    Installing,
    Installed,
    Failed
}
