/*
 * Lists modules with their versions and covers dataphone setup: per-module statuses, config folder
 * lookup, switching to a module's config, and async setup.
 */
using Bootstrapper.Models;

namespace Bootstrapper.Services;

public interface IModulesService
{
    Task<List<ModuleWithVersions>> GetAllVersionsAsync(CancellationToken cancellationToken = default);

    List<DataphoneStatus> GetDataphoneStatuses();

    string? GetDataphoneConfigFolder(string moduleId);

    DataphoneStatus UseModuleDataphoneConfig(string moduleId);

    Task SetUpDataphoneAsync(ModuleConfig module, CancellationToken cancellationToken);
}
