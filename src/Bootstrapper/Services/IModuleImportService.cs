/*
 * Imports uploads per module as a folder or zip, or as a whole package zip, each returning a
 * ModuleImportResult.
 */
using Bootstrapper.Models;
using Microsoft.AspNetCore.Http;

namespace Bootstrapper.Services;

public interface IModuleImportService
{
    Task<ModuleImportResult> ImportFolderAsync(string moduleId, IReadOnlyList<IFormFile> files, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken);

    Task<ModuleImportResult> ImportZipAsync(string moduleId, IFormFile zipFile, CancellationToken cancellationToken);

    /// <summary>
    /// Resolves a folder import by module id and token, returning a string or null.
    /// </summary>
    string? GetImportedFolder(string moduleId, string token);

    Task<ModuleImportResult> ImportPackageAsync(IFormFile zipFile, CancellationToken cancellationToken);

    string? GetImportedPackage(string token);

    void DeleteImports();
}
