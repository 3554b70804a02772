/*
 * Lists running processes and closes all of them; both are synchronous.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IProcessService
{
    List<RunningProcess> GetRunning();

    void CloseAll();
}
