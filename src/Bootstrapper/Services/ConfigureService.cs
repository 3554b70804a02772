/*
 * Applies the values a configuration form submitted, keyed either by a field Key or by "module:"
 * plus a module Id. ApplyAsync first rejects any missing or blank required field, so nothing is
 * installed or written when one is absent. Then, for each module that has a value,
 * InstallModuleAsync replaces the module's folder from a download or an import, and the module's
 * dataphone is set up. Last, each configured registry value is written, with its {deployTarget}
 * and {key} placeholders filled from the values. Errors reach the caller as exceptions carrying
 * user-facing Spanish messages.
 */
using System.IO.Compression;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using Microsoft.Win32;

namespace Bootstrapper.Services;

/// <summary>
/// Applies what the page's configuration steps collected: checks the required fields, installs the chosen modules
/// (downloaded or imported), sets up their dataphones and writes the product's registry values.
/// </summary>
public class ConfigureService(
    ActiveProductHolder activeProductHolder,
    IFreshDownloadService freshDownloadService,
    IModuleImportService moduleImportService,
    IModulesService modulesService,
    ILogger<ConfigureService> logger) : IConfigureService
{
    /// <summary>
    /// A value under a key of this form is that module's source: an import reference when it starts
    /// with ModuleImportService.LocalUrlPrefix, else a download URL.
    /// </summary>
    private const string ModuleValuePrefix = "module:";

    public async Task ApplyAsync(Dictionary<string, string> values, CancellationToken cancellationToken = default)
    {
        var product = activeProductHolder.Current;

        foreach (var field in product.ConfigSteps.SelectMany(step => step.Fields).Where(field => field.Required))
        {
            // A key that is present but empty or whitespace counts as missing.
            if (!values.TryGetValue(field.Key, out var value) || string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException($"Falta un dato obligatorio: {field.Label}.");
        }

        foreach (var module in product.Modules ?? [])
        {
            // Modules without such a key keep whatever is installed now.
            if (!values.TryGetValue(ModuleValuePrefix + module.Id, out var source)) continue;

            await InstallModuleAsync(product, module, source, cancellationToken);
            // Setup runs only after the new files are in place, and only for modules whose
            // dataphone has a Setup.
            if (module.Dataphone?.Setup != null)
                await modulesService.SetUpDataphoneAsync(module, cancellationToken);
        }

        foreach (var registryKey in product.RegistryKeys)
        {
            using var key = RegistryHives.Hive(registryKey.Hive).CreateSubKey(registryKey.Path, writable: true);
            foreach (var registryValue in registryKey.Values)
            {
                // {deployTarget} is filled first, so a submitted key of that name cannot override
                // it. Each submitted key is then replaced in turn. Example: "{deployTarget}\data"
                // with DeployTarget C:\App becomes "C:\App\data".
                var data = values.Aggregate(registryValue.Value.Replace("{deployTarget}", product.DeployTarget),
                    (text, entry) => text.Replace("{" + entry.Key + "}", entry.Value));
                // A DWord value must parse as an int after substitution; otherwise int.Parse
                // throws, and the values after it are not written.
                if (registryValue.Type == "DWord")
                    key.SetValue(registryValue.Name, int.Parse(data), RegistryValueKind.DWord);
                else
                    key.SetValue(registryValue.Name, data, RegistryValueKind.String);
            }
        }

        logger.LogInformation("Configuration of {Product} applied", product.Name);
    }

    /// <summary>
    /// Puts the module's new files into its folder: the folder is emptied but for the names in PreserveFiles and
    /// PreserveDirectories, which keep the installed copy.
    /// </summary>
    private async Task InstallModuleAsync(ProductConfig product, ModuleConfig module, string source, CancellationToken cancellationToken)
    {
        // The folder is named after FolderName when that is set, else after the module Id.
        var moduleFolder = Path.Combine(InstalledVersions.ModulesDirectory(product), module.FolderName ?? module.Id);
        // A new GUID on each call gives every download its own temp folder and zip, and the
        // finally block removes both.
        var downloadFolder = Path.Combine(Path.GetTempPath(), "tk_installer", $"module_{Guid.NewGuid():N}");
        var zipFilePath = downloadFolder + ".zip";

        try
        {
            string newFilesFolder;
            // The text after the prefix identifies the import. GetImportedFolder returns null once
            // that import is gone.
            if (source.StartsWith(ModuleImportService.LocalUrlPrefix))
            {
                newFilesFolder = moduleImportService.GetImportedFolder(module.Id, source[ModuleImportService.LocalUrlPrefix.Length..])
                    ?? throw new InvalidOperationException($"La importación de {module.Name} ya no está disponible. Vuelve a importarlo.");
            }
            else
            {
                logger.LogInformation("{Module}: downloading {Url}", module.Name, source);
                Directory.CreateDirectory(downloadFolder);
                // ResponseHeadersRead lets the body stream into the zip file instead of being
                // buffered whole.
                using (var response = await freshDownloadService.GetNewestCopyAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                await using (var zipFile = File.Create(zipFilePath))
                    await response.Content.CopyToAsync(zipFile, cancellationToken);
                ZipFile.ExtractToDirectory(zipFilePath, downloadFolder);

                // The folder holding the DLL, found at any depth, is taken as the module's root,
                // so a package that wraps its files in a subfolder still installs. Only the
                // file-name part of DllFileName is matched, and the first hit is used.
                var dllPath = Directory.GetFiles(downloadFolder, Path.GetFileName(module.DllFileName), SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidOperationException($"El paquete de {module.Name} no trae {module.DllFileName}.");
                newFilesFolder = Path.GetDirectoryName(dllPath)!;
            }

            // Names compare without regard to case, as Windows file names do.
            var preservedNames = (module.PreserveFiles ?? []).Concat(module.PreserveDirectories ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(moduleFolder);
            foreach (var entryPath in Directory.GetFileSystemEntries(moduleFolder))
            {
                var entryName = Path.GetFileName(entryPath);
                if (preservedNames.Contains(entryName))
                {
                    // The installed copy stays: the new one is not taken
                    DeleteEntry(Path.Combine(newFilesFolder, entryName));
                    continue;
                }

                try
                {
                    DeleteEntry(entryPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Whatever OpenHandles.Under reports for the entry is listed in the message.
                    // When it reports nothing, the system's own error text is shown instead.
                    var holders = OpenHandles.Under(entryPath);
                    throw new IOException(holders.Count > 0
                        ? $"No se pudo borrar {entryPath}: lo tiene abierto {string.Join("; ", holders)}. Cierra ese programa y reintenta."
                        : $"No se pudo borrar {entryPath}: Windows no lo permitió ({exception.Message}). Cierra los programas que lo usen y reintenta.", exception);
                }
            }

            // The copy runs after the purge, so each preserved entry stays as installed because
            // its new copy was removed above.
            DeployService.CopyDirectory(newFilesFolder, moduleFolder);
            logger.LogInformation("{Module} installed in {Folder}", module.Name, moduleFolder);
        }
        catch (HttpRequestException exception)
        {
            // Download failures are turned into the same exception type as the other user-facing
            // errors here.
            throw new InvalidOperationException($"No se pudo descargar {module.Name}: {exception.Message}", exception);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the exception that got here. For an
            // import, neither path was ever created.
            try { File.Delete(zipFilePath); } catch { }
            try { Directory.Delete(downloadFolder, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Deletes a folder with all its contents, or else a file. A path that is neither goes to
    /// File.Delete, which does not throw for an absent file.
    /// </summary>
    private static void DeleteEntry(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        else File.Delete(path);
    }
}
