/*
 * Reads the active product's module list from a shared holder and answers two kinds of request.
 * For versions, it downloads each module's directory listing over HTTP, extracts versioned zip
 * links and sorts them, and falls back to a single fixed download when the listing yields nothing.
 * For the card-payment terminal, it builds a status from the files in the module's install folder
 * and a base-folder value read from the vendor's registry keys. It changes that state by writing
 * the same registry value, optionally after downloading and running a USB driver installer and
 * editing Latin-1 .properties files. Every registry helper splits a path the same way, on its
 * first backslash, into hive and subkey.
 */
using System.Text.RegularExpressions;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using Microsoft.Win32;

namespace Bootstrapper.Services;

/// <summary>
/// Finds the installable versions of each module and handles its datáfono (card-payment terminal):
/// its state, its USB driver, its configuration files and the registry values that point at them.
/// </summary>
public partial class ModulesService : IModulesService
{
    /// <summary>
    /// Each public method reads Current once at its start and passes that product down, so one call
    /// works against a single product throughout.
    /// </summary>
    private readonly ActiveProductHolder _activeProductHolder;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ModulesService> _logger;

    public ModulesService(
        ActiveProductHolder activeProductHolder,
        IHttpClientFactory httpFactory,
        ILogger<ModulesService> logger)
    {
        _activeProductHolder = activeProductHolder;
        _httpClientFactory = httpFactory;
        _logger = logger;
    }

    // ---------- versions

    [GeneratedRegex(@"(?<size>\d+)\s*<A HREF=""(?<href>[^""]+\.zip)""", RegexOptions.IgnoreCase)]
    private static partial Regex ZipLinkRegex();

    /// <summary>
    /// Takes the first three-part number in a file name, so app_1.2.3.4.zip yields 1.2.3, while
    /// app_1.2.zip yields no match and is skipped.
    /// </summary>
    [GeneratedRegex(@"\d+\.\d+\.\d+")]
    private static partial Regex VersionNumberRegex();

    public async Task<List<ModuleWithVersions>> GetAllVersionsAsync(CancellationToken cancellationToken = default)
    {
        var product = _activeProductHolder.Current;
        var result = new List<ModuleWithVersions>();

        // A null module list counts as empty, and modules are queried one after another, each
        // awaiting its own listing download before the next starts.
        foreach (var module in product.Modules ?? [])
            result.Add(new ModuleWithVersions(
                module.Id,
                module.Name,
                module.Description,
                await GetVersionsAsync(module, cancellationToken),
                InstalledVersions.ForModule(product, module)));

        return result;
    }

    /// <summary>
    /// The versions published in <see cref="ModuleConfig.VersionsUrl"/> (an IIS directory listing), newest
    /// first. Archives without a version number in their name are dropped, and
    /// <see cref="ModuleConfig.MinimumVersion"/> is the oldest one kept. If the listing is unavailable or
    /// empty, the only version is <see cref="ModuleConfig.FixedUrl"/> (<c>latest</c>).
    /// </summary>
    private async Task<List<ModuleVersion>> GetVersionsAsync(ModuleConfig module, CancellationToken cancellationToken)
    {
        // Any exception here leads to the same fallback as an empty listing, including a
        // MinimumVersion that Version.Parse rejects and a size digit run too large for long.
        if (module.VersionsUrl != null)
        {
            try
            {
                var versions = await ReadVersionListingAsync(module.VersionsUrl, module.MinimumVersion, cancellationToken);
                if (versions.Count > 0) return versions;

                _logger.LogWarning("No versions found at {Url} — falling back to fixedUrl", module.VersionsUrl);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not read {Url} — falling back to fixedUrl", module.VersionsUrl);
            }
        }

        // With neither a usable listing nor FixedUrl the module has no versions at all; the
        // fallback entry has no size and carries the signed flag set.
        return module.FixedUrl != null
            ? [new ModuleVersion("latest", module.FixedUrl, null, true)]
            : [];
    }

    private async Task<List<ModuleVersion>> ReadVersionListingAsync(string versionsUrl, string? minimumVersionText, CancellationToken cancellationToken)
    {
        using var http = _httpClientFactory.CreateClient();
        var html = await http.GetStringAsync(versionsUrl, cancellationToken);
        // Hrefs are resolved against the listing URL itself, so relative links in the listing
        // become absolute download URLs.
        var baseUri = new Uri(versionsUrl);

        var minimum = minimumVersionText == null ? null : Version.Parse(minimumVersionText);
        var versions = new List<(Version Number, ModuleVersion Value)>();

        // Each link is preceded by its size.
        foreach (Match match in ZipLinkRegex().Matches(html))
        {
            // Example: an entry '1234567 <A HREF="app_1.2.3.signed.zip">' gives size 1234567 and
            // version 1.2.3, and it is flagged signed because the unescaped file name contains
            // .signed.
            var href = match.Groups["href"].Value;
            var fileName = Uri.UnescapeDataString(Path.GetFileName(href));

            // Archives without a version number in their name are skipped.
            var version = VersionNumberRegex().Match(fileName);
            if (!version.Success) continue;

            var number = Version.Parse(version.Value);
            // MinimumVersion is inclusive: with minimum 1.2.0, version 1.2.0 is kept and 1.1.9 is
            // dropped.
            if (minimum != null && number < minimum) continue;

            versions.Add((number, new ModuleVersion(
                version.Value,
                new Uri(baseUri, href).ToString(),
                long.Parse(match.Groups["size"].Value),
                fileName.Contains(".signed.", StringComparison.OrdinalIgnoreCase))));
        }

        // Sorting by the parsed Version rather than by text puts 1.10.0 before 1.9.0; equal
        // numbers, such as signed and unsigned archives of 1.2.3, both stay, in listing order.
        return versions.OrderByDescending(version => version.Number).Select(version => version.Value).ToList();
    }

    // ---------- datáfonos

    public List<DataphoneStatus> GetDataphoneStatuses()
    {
        var product = _activeProductHolder.Current;

        // Only modules that declare a dataphone and have an installed version are reported; the
        // others are left out rather than listed with problems.
        return (product.Modules ?? [])
            .Where(module => module.Dataphone != null && InstalledVersions.ForModule(product, module) != null)
            .Select(module => DescribeDataphone(product, module, module.Dataphone!))
            .ToList();
    }

    public string? GetDataphoneConfigFolder(string moduleId)
    {
        var product = _activeProductHolder.Current;
        var module = product.Modules?.FirstOrDefault(candidate => candidate.Id == moduleId);
        // Returns the configuration folder the registry points at, not the module's own. It is
        // null when the id is unknown, the module has no dataphone or the registry holds no
        // folder, and unlike the status list it does not require the module to be installed.
        return module?.Dataphone is { } dataphone ? DescribeDataphone(product, module!, dataphone).ConfigFolder : null;
    }

    /// <summary>Points the dataphone's registry at the configuration the module carries, when no folder is set there yet.</summary>
    public DataphoneStatus UseModuleDataphoneConfig(string moduleId)
    {
        var product = _activeProductHolder.Current;
        var module = product.Modules?.FirstOrDefault(candidate => candidate.Id == moduleId);
        var dataphone = module?.Dataphone;

        if (dataphone == null || dataphone.ModuleBaseFolder == null)
            throw new InvalidOperationException("Este módulo no incluye una configuración de datáfono.");

        // A folder the dataphone already has is never overridden.
        var own = ReadVendorBaseFolder(dataphone);
        // The registry check comes before the folder check, so an already configured terminal is
        // reported as such even when the module lacks its config folder.
        if (own != null) throw new InvalidOperationException($"{dataphone.Name} ya está configurado ({own}); no se modifica.");

        var moduleBaseFolder = ModuleBaseFolderPath(product, module!, dataphone);
        if (!Directory.Exists(Path.Combine(moduleBaseFolder, dataphone.ConfigSubfolder)))
            throw new InvalidOperationException($"El módulo no trae la carpeta {Path.Combine(moduleBaseFolder, dataphone.ConfigSubfolder)}.");

        // The registry receives the base folder, not the config subfolder, because readers append
        // ConfigSubfolder themselves; the returned status therefore reflects the write just made.
        WriteVendorBaseFolder(dataphone, moduleBaseFolder);
        return DescribeDataphone(product, module!, dataphone);
    }

    // ---------- setup

    /// <summary>
    /// Installs the USB driver if it isn't, creates the module's datáfono folders, fills in its
    /// configuration (<see cref="DataphoneSetupConfig.Settings"/>) and points the dataphone's registry at the
    /// module's folder -- so running the setup again just replaces the registry value.
    /// </summary>
    public async Task SetUpDataphoneAsync(ModuleConfig module, CancellationToken cancellationToken)
    {
        var product = _activeProductHolder.Current;
        // Both ModuleBaseFolder and Setup must be present, and the pattern binds them so the code
        // below needs no further null checks.
        if (module.Dataphone is not { ModuleBaseFolder: not null, Setup: { } setup } dataphone)
            throw new InvalidOperationException($"{module.Name} no trae la instalación automática del datáfono.");

        var moduleBaseFolder = ModuleBaseFolderPath(product, module, dataphone);
        if (!Directory.Exists(Path.Combine(moduleBaseFolder, dataphone.ConfigSubfolder)))
            throw new InvalidOperationException($"El módulo no trae la carpeta {Path.Combine(moduleBaseFolder, dataphone.ConfigSubfolder)}.");

        // The DriverDetectionKey is the only sign used that the driver is installed; the installer
        // path checks the same key again to confirm success.
        if (RegistryKeyExists(setup.DriverDetectionKey))
            _logger.LogInformation("{Dataphone}: USB driver already installed", dataphone.Name);
        else
            await InstallDataphoneDriverAsync(dataphone, setup, cancellationToken);

        // Folders are created before settings are written because SetIniValue writes with
        // File.WriteAllBytes, which fails when the file's directory does not exist.
        foreach (var folder in setup.Folders)
            Directory.CreateDirectory(Path.Combine(moduleBaseFolder, folder));

        foreach (var setting in setup.Settings)
        {
            // Placeholders are plain text substitutions: with ComPort 5, 'COM{comPort}' becomes
            // 'COM5', and '{baseFolder}' becomes the module's absolute base folder.
            var value = setting.Value
                .Replace("{baseFolder}", moduleBaseFolder)
                .Replace("{comPort}", setup.ComPort.ToString());
            SetIniValue(Path.Combine(moduleBaseFolder, setting.File.Replace('/', Path.DirectorySeparatorChar)), setting.Key, value);
        }

        // Unlike UseModuleDataphoneConfig, an existing registry folder does not stop the setup; it
        // is only logged and then overwritten.
        if (ReadVendorBaseFolder(dataphone) is { } previousFolder)
            _logger.LogInformation("{Dataphone}: replacing previous folder {Folder}", dataphone.Name, previousFolder);

        WriteVendorBaseFolder(dataphone, moduleBaseFolder);
    }

    /// <summary>Downloads the driver package and runs its installer with the configured arguments.</summary>
    private async Task InstallDataphoneDriverAsync(DataphoneConfig dataphone, DataphoneSetupConfig setup, CancellationToken cancellationToken)
    {
        // A fresh GUID per call keeps separate runs from sharing a folder, and the zip sits beside
        // that folder rather than inside it, so the installer search never walks the archive
        // itself.
        var driverFolder = Path.Combine(Path.GetTempPath(), "tk_installer", $"driver_{Guid.NewGuid():N}");
        var zipFilePath = driverFolder + ".zip";

        try
        {
            _logger.LogInformation("{Dataphone}: downloading USB driver from {Url}", dataphone.Name, setup.DriverUrl);

            Directory.CreateDirectory(driverFolder);
            using (var http = _httpClientFactory.CreateClient())
                await File.WriteAllBytesAsync(zipFilePath, await http.GetByteArrayAsync(setup.DriverUrl, cancellationToken), cancellationToken);

            System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, driverFolder);

            // The installer name is used as a search pattern across all subfolders and the first
            // hit is taken, so the package's internal layout does not matter.
            var installer = Directory.GetFiles(driverFolder, setup.DriverInstaller, SearchOption.AllDirectories).FirstOrDefault()
                              ?? throw new InvalidOperationException($"El paquete del driver de {dataphone.Name} no trae {setup.DriverInstaller}.");

            // Removing the Zone.Identifier alternate stream drops the downloaded-from-the-internet
            // mark, which can otherwise make Windows block the installer or prompt for it; errors
            // are ignored because the stream may not exist.
            try { File.Delete(installer + ":Zone.Identifier"); } catch { }

            // With UseShellExecute off, the installer starts directly with the given arguments and
            // working directory and without a window, under this process's account.
            var start = new System.Diagnostics.ProcessStartInfo(installer, setup.DriverArguments.Replace("{comPort}", setup.ComPort.ToString()))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(installer)!,
            };

            using var process = System.Diagnostics.Process.Start(start)!;
            await process.WaitForExitAsync(cancellationToken);

            // A zero exit code alone is not enough: the detection key must also be present
            // afterwards, otherwise the install counts as failed.
            if (process.ExitCode != 0 || !RegistryKeyExists(setup.DriverDetectionKey))
                throw new InvalidOperationException($"No se pudo instalar el driver USB de {dataphone.Name} (código {process.ExitCode}).");

            _logger.LogInformation("{Dataphone}: USB driver installed on COM{Port}", dataphone.Name, setup.ComPort);
        }
        catch (HttpRequestException exception)
        {
            // Only download failures are rewrapped with a user-facing message; extraction, process
            // and other errors propagate as thrown.
            throw new InvalidOperationException($"No se pudo descargar el driver USB de {dataphone.Name}: {exception.Message}", exception);
        }
        finally
        {
            // Cleanup runs on success and failure alike and swallows its own errors, so it cannot
            // replace the exception already in flight.
            try { File.Delete(zipFilePath); } catch { }
            try { Directory.Delete(driverFolder, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Replaces the value line of a key in a .properties file (Latin-1) in place, keeping its line endings,
    /// and adds the whole line when the key isn't there yet. Comments stay comments.
    /// </summary>
    private static void SetIniValue(string iniPath, string key, string value)
    {
        // Splitting on '\n' alone leaves any '\r' at the end of each line, and the key regex stops
        // before '\r', so a replaced CRLF line keeps its ending: 'Port = 3\r' becomes 'Port =
        // 5\r'.
        var lines = File.Exists(iniPath)
            ? System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(iniPath)).Split('\n').ToList()
            : [];

        var settingLine = key + " = " + value;
        var existingIndex = lines.FindIndex(line => IniKeyRegex(key).IsMatch(line));
        // Only the first line that sets the key is changed, and the prefix group keeps its leading
        // whitespace and any UTF-8 byte-order mark read as Latin-1 characters, so a key on a
        // file's first line is still found.
        if (existingIndex >= 0)
            lines[existingIndex] = IniKeyRegex(key).Replace(lines[existingIndex], match => match.Groups["prefix"].Value + settingLine);
        else
            lines.Add(settingLine);

        // Latin-1 maps each byte to one character and back, so bytes outside the edited line are
        // written back unchanged.
        File.WriteAllBytes(iniPath, System.Text.Encoding.Latin1.GetBytes(string.Join('\n', lines)));
    }

    /// <summary>The key followed by <c>=</c> means a line sets that key -- not another one that starts with the same letters.</summary>
    private static Regex IniKeyRegex(string key) => new(@"^(?<prefix>(\u00EF\u00BB\u00BF)?\s*)" + Regex.Escape(key) + @"\s*=[^\r]*");

    /// <summary>Whether a registry key exists; paths starting with HKLM are looked up in HKLM, the rest in HKCU.</summary>
    private static bool RegistryKeyExists(string registryKeyPath)
    {
        try
        {
            // Example: 'HKLM\Software\X' opens Software\X under LocalMachine, any other prefix
            // such as HKCU goes to CurrentUser, and a path without a backslash is used whole;
            // errors such as denied access read as the key not existing.
            var hive = registryKeyPath.StartsWith("HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
            using var key = hive.OpenSubKey(registryKeyPath[(registryKeyPath.IndexOf('\\') + 1)..]);
            return key != null;
        }
        catch
        {
            return false;
        }
    }

    private void WriteVendorBaseFolder(DataphoneConfig dataphone, string baseFolder)
    {
        // The first key is always written; the others only where they already hold the value.
        for (var index = 0; index < dataphone.RegistryKeys.Count; index++)
        {
            var registryKeyPath = dataphone.RegistryKeys[index];
            var hive = registryKeyPath.StartsWith("HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
            var subKeyPath = registryKeyPath[(registryKeyPath.IndexOf('\\') + 1)..];

            // Secondary keys are only opened read-only here to test for the value, so they are
            // never created; unlike the read path, registry errors in this method are not caught
            // and reach the caller.
            if (index > 0)
            {
                using var shared = hive.OpenSubKey(subKeyPath);
                if (shared?.GetValue(dataphone.RegistryValue) == null) continue;
            }

            using var key = hive.CreateSubKey(subKeyPath, writable: true)!;
            key.SetValue(dataphone.RegistryValue, baseFolder, RegistryValueKind.String);
            _logger.LogInformation("{Dataphone}: {Key}\\{Value} = {Folder}", dataphone.Name, registryKeyPath, dataphone.RegistryValue, baseFolder);
        }
    }

    // ---------- helpers

    private static string ModuleBaseFolderPath(ProductConfig product, ModuleConfig module, DataphoneConfig dataphone) =>
        Path.Combine(InstalledVersions.ModulesDirectory(product), module.FolderName ?? module.Id,
            dataphone.ModuleBaseFolder!.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The state of a module's dataphone: its DLL, the configuration folder the registry points at, the
    /// files missing there and whether the module carries a configuration of its own.
    /// </summary>
    private DataphoneStatus DescribeDataphone(ProductConfig product, ModuleConfig module, DataphoneConfig dataphone)
    {
        // The install folder is FolderName when it is set and the module id otherwise, the same
        // choice ModuleBaseFolderPath makes.
        var moduleFolder = Path.Combine(InstalledVersions.ModulesDirectory(product), module.FolderName ?? module.Id);
        var problems = new List<string>();

        var dllPath = Path.Combine(moduleFolder, dataphone.DllFile.Replace('/', Path.DirectorySeparatorChar));
        string? dllVersion = null;
        // A missing DLL is recorded as a problem instead of thrown, so a status is still built;
        // the version comes from the file's version resource and may be null.
        if (File.Exists(dllPath))
            dllVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath).FileVersion;
        else
            problems.Add($"No se encontró {dataphone.DllFile} en la carpeta del módulo.");

        var vendorBaseFolder = ReadVendorBaseFolder(dataphone);
        string? configFolder = null;
        var missingFiles = new List<string>();

        // With no registry folder there is no config folder to inspect, so missingFiles stays
        // empty and only the missing-registry problem is reported.
        if (vendorBaseFolder == null)
        {
            problems.Add($"{dataphone.Name} no está instalado en este equipo o no sabe dónde están sus ajustes (falta {dataphone.RegistryValue} en {dataphone.RegistryKeys[0]}). Sin esto, los pagos con tarjeta por {dataphone.Name} no funcionan.");
        }
        else
        {
            configFolder = Path.Combine(vendorBaseFolder, dataphone.ConfigSubfolder);
            missingFiles = dataphone.ConfigFiles.Select(configFile => configFile.Name).Where(fileName => !File.Exists(Path.Combine(configFolder, fileName))).ToList();
            if (missingFiles.Count > 0)
                problems.Add($"A la carpeta de ajustes le faltan: {string.Join(", ", missingFiles)}. Sin ellos, los pagos con tarjeta por {dataphone.Name} no funcionan.");
        }

        var moduleConfigFolder = dataphone.ModuleBaseFolder == null ? null
            : Path.Combine(ModuleBaseFolderPath(product, module, dataphone), dataphone.ConfigSubfolder);

        // Paths are compared after full normalisation, ignoring case and a trailing backslash, so
        // 'C:\Mods\App\conf\' and 'c:\mods\app\conf' count as the same folder.
        var inModuleFolder = configFolder != null && moduleConfigFolder != null
                             && Path.GetFullPath(configFolder).TrimEnd('\\')
                                 .Equals(Path.GetFullPath(moduleConfigFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        var moduleHasConfig = moduleConfigFolder != null && Directory.Exists(moduleConfigFolder);

        // The second-to-last value offers the module's folder only when the registry points
        // somewhere else, and the last only when the registry has no folder and the module carries
        // one; the two conditions exclude each other, so at most one is non-null.
        return new DataphoneStatus(
            module.Id,
            dataphone.Name,
            File.Exists(dllPath) ? dllPath : null,
            dllVersion,
            configFolder,
            dataphone.ConfigFiles,
            missingFiles,
            inModuleFolder,
            configFolder != null && !inModuleFolder ? moduleConfigFolder : null,
            vendorBaseFolder == null && moduleHasConfig ? moduleConfigFolder : null,
            problems);
    }

    /// <summary>The folder from the vendor's registry: the first non-empty value among its keys, else null.</summary>
    private string? ReadVendorBaseFolder(DataphoneConfig dataphone)
    {
        foreach (var registryKeyPath in dataphone.RegistryKeys)
        {
            try
            {
                var hive = registryKeyPath.StartsWith("HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
                using var key = hive.OpenSubKey(registryKeyPath[(registryKeyPath.IndexOf('\\') + 1)..]);
                // Non-string and empty values are skipped, so keys are tried in order and the
                // first one holding text wins; a key that fails to open is logged and the next one
                // is tried.
                if (key?.GetValue(dataphone.RegistryValue) is string { Length: > 0 } found) return found;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not read {Key}", registryKeyPath);
            }
        }

        return null;
    }
}
