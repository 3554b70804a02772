/*
 * Pause and Restore bracket an update; ProcessEndpoints calls Restore when preparation fails.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IUpdateGuardService
{
    void Pause();

    void Restore();

    void ScheduleResetAfterRestore(SyncResetConfig syncResetConfig);
}
