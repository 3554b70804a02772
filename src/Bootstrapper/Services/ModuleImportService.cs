/*
 * Copies uploaded module folders, module .zip files and product packages into a GUID-named token
 * folder under a temp imports root, checks them, and writes a .valid marker only when they pass.
 * Module uploads first go through StartImport, which resolves the module and creates the raw
 * folder. They then go through Analyze, which finds the single main DLL, checks its type, required
 * files, version and signature, and on success moves that DLL's folder to module. Packages stay
 * zipped and are checked entry by entry. The Get methods later turn a token back into a path only
 * if the marker exists, and SafeCombine guards each path built from an uploaded entry name.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography.X509Certificates;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Bootstrapper.Services;

/// <summary>
/// Importa componentes (imports) y paquetes de producto (packages) desde una carpeta o un .zip,
/// los valida y los deja listos para la instalación:
/// - Componentes: <c>&lt;ImportsRoot&gt;/&lt;moduleId&gt;/&lt;token&gt;/module/</c> con un marcador
///   <c>.valid</c> en la raíz de la importación. El marcador solo está presente si la validación pasó.
/// - Paquete: <c>&lt;ImportsRoot&gt;/package/&lt;token&gt;/package.zip</c> con marcador <c>.valid</c>.
/// </summary>
public class ModuleImportService(ActiveProductHolder activeProductHolder, ILogger<ModuleImportService> logger) : IModuleImportService
{
    public const string LocalUrlPrefix = "local:";
    private const string ModuleFolderName = "module";
    private const string ValidMarkerFileName = ".valid";
    private const string PackageImportsFolderName = "package";
    private const string PackageFileName = "package.zip";

    /// <summary>
    /// Shared by all instances; each import gets its own GUID subfolder, and DeleteImports removes
    /// every import at once.
    /// </summary>
    private static readonly string ImportsRoot = Path.Combine(Path.GetTempPath(), "tk_installer", "imports");

    public async Task<ModuleImportResult> ImportFolderAsync(
        string moduleId,
        IReadOnlyList<IFormFile> files,
        IReadOnlyList<string> relativePaths,
        CancellationToken cancellationToken)
    {
        // StartImport throws before anything is written if moduleId is unknown. relativePaths is
        // indexed in step with files, so it needs at least one entry per file.
        var (module, token, rawFolder) = StartImport(moduleId);
        var warnings = new List<string>();
        // The first segment of the first path names the picked folder, e.g. "MyMod\bin\a.dll"
        // gives "MyMod"; with no paths the fallback label is used.
        var sourceName = relativePaths.Count > 0 ? relativePaths[0].Replace('\\', '/').Split('/')[0] : "carpeta";

        for (var fileIndex = 0; fileIndex < files.Count; fileIndex++)
        {
            // Drops that leading folder segment: "MyMod/bin/a.dll" becomes "bin/a.dll", while a
            // bare "MyMod" becomes empty and is skipped.
            var relativePath = string.Join('/', relativePaths[fileIndex].Replace('\\', '/').Split('/').Skip(1));
            if (relativePath.Length == 0)
                continue;
            if (relativePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"Se ignoró {relativePath}: los .zip dentro de la carpeta no se usan (impórtalo con \"Importar .zip\" si es lo que quieres).");
                continue;
            }
            // A path such as "../x" makes SafeCombine throw; nothing here catches it, so the
            // partly written raw folder stays without a marker.
            var destinationPath = SafeCombine(rawFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            await using var destinationStream = File.Create(destinationPath);
            await files[fileIndex].CopyToAsync(destinationStream, cancellationToken);
        }

        // Validity, the final module layout and the marker are all decided in Analyze.
        return Analyze(module, token, rawFolder, sourceName, warnings);
    }

    public async Task<ModuleImportResult> ImportZipAsync(string moduleId, IFormFile zipFile, CancellationToken cancellationToken)
    {
        var (module, token, rawFolder) = StartImport(moduleId);
        var warnings = new List<string>();

        // The upload sits in the token folder beside raw, not inside it, so Analyze's recursive
        // search never sees it; the finally block deletes it on every exit path.
        var zipFilePath = Path.Combine(Path.GetDirectoryName(rawFolder)!, "upload.zip");
        await using (var uploadStream = File.Create(zipFilePath))
            await zipFile.CopyToAsync(uploadStream, cancellationToken);

        try
        {
            using var zip = DeployService.OpenZip(zipFilePath);
            foreach (var entry in zip.Entries)
            {
                var entryName = DeployService.EntryName(entry);
                // Directory entries are skipped because their folders are created on demand for
                // the files below them.
                if (entryName.EndsWith('/'))
                    continue;
                if (entryName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    warnings.Add($"Se ignoró {entryName}: un .zip dentro del .zip no se usa.");
                else
                {
                    var destinationPath = SafeCombine(rawFolder, entryName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                    entry.ExtractToFile(destinationPath, overwrite: true);
                }
            }
        }
        catch (InvalidDataException exception)
        {
            // A corrupt archive returns before Analyze, so raw keeps whatever was extracted and no
            // marker is written. An escaping entry name throws InvalidOperationException, which is
            // not caught here.
            return Invalid(token, zipFile.FileName, "El archivo no es un .zip válido: " + exception.Message);
        }
        finally
        {
            File.Delete(zipFilePath);
        }

        return Analyze(module, token, rawFolder, zipFile.FileName, warnings);
    }

    /// <summary>
    /// Devuelve la carpeta del módulo importado o null si el token no es válido o la importación no pasó
    /// la validación (sin marcador <c>.valid</c>).
    /// </summary>
    public string? GetImportedFolder(string moduleId, string token)
    {
        // Requiring exactly 32 hex digits keeps the token from carrying path segments into the
        // combined path.
        if (!Guid.TryParseExact(token, "N", out _))
            return null;
        var importRoot = Path.Combine(ImportsRoot, moduleId, token);
        // Analyze writes the marker only after moving the module folder into place, so a missing
        // marker means failed or unfinished validation.
        if (!File.Exists(Path.Combine(importRoot, ValidMarkerFileName)))
            return null;
        return Path.Combine(importRoot, ModuleFolderName);
    }

    /// <summary>
    /// Importa un paquete de producto (<c>package.zip</c>). Comprueba que trae el ejecutable de versión
    /// (&lt;VersionFile&gt; o el del Autostart) y el del Autostart, y saca de él la versión y el firmante.
    /// El paquete queda listo para <see cref="DeployService"/> como source.
    /// </summary>
    public async Task<ModuleImportResult> ImportPackageAsync(IFormFile zipFile, CancellationToken cancellationToken)
    {
        // Unlike StartImport, no null check is made on the product here.
        var product = activeProductHolder.Current;
        var token = Guid.NewGuid().ToString("N");
        var importFolder = Path.Combine(ImportsRoot, PackageImportsFolderName, token);
        Directory.CreateDirectory(importFolder);
        var packagePath = Path.Combine(importFolder, PackageFileName);

        await using (var uploadStream = File.Create(packagePath))
            await zipFile.CopyToAsync(uploadStream, cancellationToken);

        var errors = new List<string>();
        var warnings = new List<string>();
        string? version = null;
        string? signer = null;
        var fileCount = 0;
        long totalBytes = 0;

        try
        {
            using var zip = DeployService.OpenZip(packagePath);
            // Entries are keyed by the name minus the first root.Length characters, so
            // required-file lookups below use package-relative paths.
            var root = DeployService.GetRootPrefix(zip);
            // Case-insensitive keys let "App.exe" match "app.exe"; a duplicate name overwrites the
            // earlier entry but is still counted.
            var packageEntries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries)
            {
                var entryName = DeployService.EntryName(entry);
                if (entryName.EndsWith('/'))
                    continue;
                var relative = entryName[root.Length..];
                // Called only for its check: an entry that would resolve outside the import folder
                // throws, and the second catch turns that into a validation error.
                SafeCombine(importFolder, relative);
                packageEntries[relative] = entry;
                fileCount++;
                // Sums uncompressed sizes, not the size of the uploaded .zip.
                totalBytes += entry.Length;
            }

            // Backslashes are normalised to match zip entry names. Distinct means that when
            // VersionFile is null and the executable is used for both roles, a missing executable
            // is reported once.
            var versionFileName = (product.VersionFile ?? product.Autostart.Executable).Replace('\\', '/');
            var requiredFileNames = new[] { versionFileName, product.Autostart.Executable.Replace('\\', '/') }
                .Distinct();
            foreach (var missing in requiredFileNames.Where(requiredFileName => !packageEntries.ContainsKey(requiredFileName)))
                errors.Add($"No trae {missing}: no es un paquete de {product.Name}.");

            if (packageEntries.TryGetValue(versionFileName, out var versionEntry))
            {
                // The executable is extracted only so FileVersionInfo and the signature reader can
                // work on a real file. It is placed at the folder root by file name and deleted
                // straight after, leaving only package.zip.
                var extractedVersionPath = Path.Combine(importFolder, Path.GetFileName(versionFileName));
                versionEntry.ExtractToFile(extractedVersionPath, overwrite: true);
                version = FileVersionInfo.GetVersionInfo(extractedVersionPath).FileVersion;
                signer = ReadSigner(extractedVersionPath);
                File.Delete(extractedVersionPath);
                if (signer == null)
                    warnings.Add(Path.GetFileName(versionFileName) + " no está firmado digitalmente.");
            }
        }
        catch (InvalidDataException exception)
        {
            errors.Add("El archivo no es un .zip válido: " + exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            errors.Add(exception.Message);
        }

        var installedVersion = InstalledVersions.ForProduct(product);
        if (Version.TryParse(version, out var packageVersion) && Version.TryParse(installedVersion, out var installed))
        {
            if (packageVersion < installed)
                warnings.Add("Es anterior a la versión instalada (" + installedVersion + "): se empezará con una base de datos nueva.");
            else if (packageVersion == installed)
                warnings.Add("Es la misma versión que la instalada (" + installedVersion + "); se reinstalará.");
        }

        // On success the marker holds the version, or empty text if none was read. On failure the
        // whole token folder is removed, so GetImportedPackage returns null for this token.
        var valid = errors.Count == 0;
        if (valid)
            File.WriteAllText(Path.Combine(importFolder, ValidMarkerFileName), version ?? string.Empty);
        else
            Directory.Delete(importFolder, recursive: true);

        logger.LogInformation("Local package {Source}: valid={Valid}, version={Version}, errors={Errors}", zipFile.FileName, valid, version, errors.Count);

        // The token is returned even when invalid, so the caller still has an identifier for the
        // import.
        return new ModuleImportResult(token, zipFile.FileName, valid, version, signer != null, signer, fileCount, totalBytes, errors, warnings);
    }

    /// <summary>
    /// Devuelve la ruta del paquete importado (package.zip) o null si no existe o no es válido — análogo
    /// a <see cref="GetImportedFolder"/> para los componentes.
    /// </summary>
    public string? GetImportedPackage(string token)
    {
        if (!Guid.TryParseExact(token, "N", out _))
            return null;
        var importRoot = Path.Combine(ImportsRoot, PackageImportsFolderName, token);
        if (!File.Exists(Path.Combine(importRoot, ValidMarkerFileName)))
            return null;
        return Path.Combine(importRoot, PackageFileName);
    }

    /// <summary>Borra la carpeta de importaciones entera.</summary>
    public void DeleteImports()
    {
        try
        {
            if (Directory.Exists(ImportsRoot))
                Directory.Delete(ImportsRoot, recursive: true);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not delete {Folder}", ImportsRoot);
        }
    }

    /// <summary>
    /// A null product or module list is treated as an unknown module. The raw folder lives at
    /// imports/moduleId/token/raw; Analyze later turns token/ into the import root holding module/
    /// and the marker.
    /// </summary>
    private (ModuleConfig Module, string Token, string RawFolder) StartImport(string moduleId)
    {
        var product = activeProductHolder.Current;
        var module = product?.Modules?.FirstOrDefault(candidate => candidate.Id == moduleId)
            ?? throw new InvalidOperationException("Módulo desconocido: " + moduleId);

        var token = Guid.NewGuid().ToString("N");
        var rawFolder = Path.Combine(ImportsRoot, moduleId, token, "raw");
        Directory.CreateDirectory(rawFolder);
        return (module, token, rawFolder);
    }

    /// <summary>
    /// La carpeta elegida o el .zip pueden traer el módulo dentro de una subcarpeta: se localiza el DLL
    /// principal y se toma su carpeta, avisando del caso. Después se comprueba la clase, los archivos
    /// requeridos, la versión y la firma.
    /// </summary>
    private ModuleImportResult Analyze(ModuleConfig module, string token, string rawFolder, string sourceName, List<string> warnings)
    {
        // GetFileName drops any folders in DllFileName; with no DllFileName, module Id "Foo" gives
        // "Foo.dll".
        var mainDll = Path.GetFileName(module.DllFileName ?? (module.Id + ".dll"));
        var matches = Directory.GetFiles(rawFolder, mainDll, SearchOption.AllDirectories);
        if (matches.Length == 0)
            return Invalid(token, sourceName, $"No se encontró {mainDll}. Selecciona la carpeta del módulo (la que contiene {mainDll}) o un .zip que la contenga.");
        // All copies are listed relative to raw so the user can tell which subfolder to keep.
        if (matches.Length > 1)
            return Invalid(token, sourceName, $"Se encontraron {matches.Length} copias de {mainDll} en carpetas distintas: {string.Join(", ", matches.Select(candidate => Path.GetRelativePath(rawFolder, candidate)))}. Selecciona solo una.");

        // Only the folder holding the main DLL becomes the module: for raw/sub/Foo.dll, raw/sub is
        // used, with a warning naming "sub".
        var moduleFolder = Path.GetDirectoryName(matches[0])!;
        if (!moduleFolder.Equals(rawFolder, StringComparison.OrdinalIgnoreCase))
            warnings.Add($"El módulo estaba dentro de la subcarpeta \"{Path.GetRelativePath(rawFolder, moduleFolder)}\"; se usará esa carpeta.");

        var problems = new List<string>();
        var dllPath = matches[0];

        // The type check runs only when both namespace and class name are configured. If
        // ContainsType already recorded why the DLL could not be read, it returns true so this
        // message is not added as well.
        if (module.Namespace != null && module.ClassName != null &&
            !ContainsType(dllPath, module.Namespace, module.ClassName, problems))
        {
            problems.Add($"{mainDll} no contiene la clase {module.Namespace}.{module.ClassName}: no es el módulo {module.Name}.");
        }

        // Required files are resolved against the chosen module folder; an entry escaping it makes
        // SafeCombine throw out of Analyze.
        var missingFiles = (module.RequiredFiles ?? new List<string>())
            .Where(requiredFile => !File.Exists(SafeCombine(moduleFolder, requiredFile)))
            .ToList();

        if (missingFiles.Count > 0)
        {
            // At most five names are listed: seven missing files show the first five followed by "
            // y 2 más".
            var extraDescription = missingFiles.Count > 5 ? $" y {missingFiles.Count - 5} más" : string.Empty;
            problems.Add($"Faltan {missingFiles.Count} archivo(s) que el módulo necesita para arrancar: " +
                string.Join(", ", missingFiles.Take(5)) + extraDescription + ".");
            logger.LogWarning("Local import of {Module} is missing: {Files}", module.Id, string.Join(", ", missingFiles));
        }

        // A null FileVersion skips the version comparison and leaves the marker empty.
        var moduleVersion = FileVersionInfo.GetVersionInfo(dllPath).FileVersion;
        var installedVersion = InstalledVersions.ForModule(activeProductHolder.Current, module);
        if (Version.TryParse(moduleVersion, out var parsedImported) && Version.TryParse(installedVersion, out var parsedInstalled))
        {
            if (parsedImported < parsedInstalled)
                warnings.Add($"Es anterior a la versión instalada ({installedVersion}).");
            else if (parsedImported == parsedInstalled)
                warnings.Add($"Es la misma versión que la instalada ({installedVersion}); se reinstalará.");
        }

        var signer = ReadSigner(dllPath);
        if (signer == null)
            warnings.Add(mainDll + " no está firmado digitalmente.");

        // Counted before the move, over every file under the module folder including subfolders.
        var files = Directory.GetFiles(moduleFolder, "*", SearchOption.AllDirectories);
        var totalBytes = files.Sum(filePath => new FileInfo(filePath).Length);

        var valid = problems.Count == 0;
        if (valid)
        {
            var moduleParent = Path.GetDirectoryName(rawFolder)!;
            // If the DLL sat directly in raw, raw itself becomes module, so the Exists check below
            // then finds nothing to delete.
            Directory.Move(moduleFolder, Path.Combine(moduleParent, ModuleFolderName));
            File.WriteAllText(Path.Combine(moduleParent, ValidMarkerFileName), moduleVersion ?? string.Empty);
            try
            {
                if (Directory.Exists(rawFolder))
                    Directory.Delete(rawFolder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The module and marker are already in place, so a leftover raw folder is only
                // logged and does not fail the import.
                logger.LogWarning(exception, "Could not delete {Folder}", rawFolder);
            }
        }

        logger.LogInformation("Local import of {Module} from {Source}: valid={Valid}, version={Version}, errors={Errors}",
            module.Id, sourceName, valid, moduleVersion, problems.Count);

        return new ModuleImportResult(token, sourceName, valid, moduleVersion, signer != null, signer, files.Length, totalBytes, problems, warnings);
    }

    /// <summary>
    /// Lee con System.Reflection.Metadata los nombres de tipo definidos en el DLL, sin cargarlo, para
    /// comprobar que es el módulo indicado por product.json (nombre de clase), no otro fichero con ese
    /// nombre.
    /// </summary>
    private static bool ContainsType(string dllPath, string typeNamespace, string typeName, List<string> errors)
    {
        try
        {
            using var stream = File.OpenRead(dllPath);
            using var peReader = new PEReader(stream);
            // A file with no metadata is not .NET. The error is recorded here and true is
            // returned, so the caller does not add the missing-class problem on top of it.
            if (!peReader.HasMetadata)
            {
                errors.Add(Path.GetFileName(dllPath) + " no es un ensamblado .NET.");
                return true;
            }

            var metadataReader = peReader.GetMetadataReader();
            // Matches namespace and type name exactly, with case-sensitive comparison.
            return metadataReader.TypeDefinitions
                .Select(typeHandle => metadataReader.GetTypeDefinition(typeHandle))
                .Any(typeDefinition =>
                    metadataReader.GetString(typeDefinition.Namespace) == typeNamespace &&
                    metadataReader.GetString(typeDefinition.Name) == typeName);
        }
        catch (BadImageFormatException)
        {
            errors.Add(Path.GetFileName(dllPath) + " está dañado o no es una DLL válida.");
            return true;
        }
    }

    /// <summary>Nombre del certificado con el que está firmado el archivo (null si no está firmado).</summary>
    private static string? ReadSigner(string filePath)
    {
        try
        {
            // A file with no embedded signature makes this throw CryptographicException, which
            // maps to null below.
            using var signerCertificate = X509Certificate.CreateFromSignedFile(filePath);
            // SimpleName with forIssuer false takes the subject's name, not the issuer's.
            return new X509Certificate2(signerCertificate).GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a failed result with no version, no signer, zero file and byte counts, and the single
    /// error.
    /// </summary>
    private static ModuleImportResult Invalid(string token, string sourceName, string error) =>
        new(token, sourceName, false, null, false, null, 0, 0, new List<string> { error }, new List<string>());

    internal static string SafeCombine(string rootFolder, string relativePath)
    {
        // The trailing separator stops a sibling like "/tmp/x/raw2" from passing as inside
        // "/tmp/x/raw".
        var fullRoot = Path.GetFullPath(rootFolder) + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(rootFolder, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Example: root "/tmp/x/raw" with "a/../../b" resolves to "/tmp/x/b", which lacks the
        // "/tmp/x/raw/" prefix and throws.
        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Ruta no permitida dentro del paquete: " + relativePath);
        return combined;
    }
}
