/*
 * Builds one DiagnosticCheck per item the installer sets up for the active product. The checks are
 * added in this order: the installed version, each prerequisite, each configured registry value,
 * the autostart executable under DeployTarget, and each dataphone. The overall result is Ok only
 * when every check passes, so one failure marks the whole run as not Ok.
 */
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;

namespace Bootstrapper.Services;

/// <summary>Checks what the installer set up for the active product, one check each.</summary>
public class DiagnosticsService(
    ActiveProductHolder activeProductHolder,
    IPrerequisiteService prerequisiteService,
    IModulesService modulesService) : IDiagnosticsService
{
    public DiagnosticsResult Run()
    {
        var product = activeProductHolder.Current;
        var checks = new List<DiagnosticCheck>();

        // A null version means the product is not installed under DeployTarget.
        var version = InstalledVersions.ForProduct(product);
        checks.Add(new DiagnosticCheck($"{product.Name} instalado", version != null,
            version != null ? $"Versión {version}" : $"No está instalado en {product.DeployTarget}."));

        foreach (var prerequisite in prerequisiteService.CheckAll())
        {
            // Only Detected counts as a pass; CheckAll yields either Detected or Missing.
            var detected = prerequisite.State == PrereqState.Detected;
            checks.Add(new DiagnosticCheck(prerequisite.Name, detected,
                detected ? $"Instalado ({prerequisite.InstalledVersion})" : "No está instalado."));
        }

        foreach (var registryKey in product.RegistryKeys)
        {
            // A missing key yields null, so each value under it is reported as missing rather than
            // throwing.
            using var key = RegistryHives.Hive(registryKey.Hive).OpenSubKey(registryKey.Path);
            foreach (var registryValue in registryKey.Values)
            {
                var data = key?.GetValue(registryValue.Name);
                // Only presence is checked. The data is shown as stored and is not compared with
                // the configured value.
                checks.Add(new DiagnosticCheck($@"{registryKey.Hive}\{registryKey.Path}\{registryValue.Name}", data != null,
                    data != null ? $"{data}" : "Falta en el registro."));
            }
        }

        var executablePath = Path.Combine(product.DeployTarget, product.Autostart.Executable);
        var executableFound = File.Exists(executablePath);
        checks.Add(new DiagnosticCheck(product.Autostart.Executable, executableFound,
            executableFound ? executablePath : $"No se encontró {executablePath}."));

        foreach (var dataphone in modulesService.GetDataphoneStatuses())
            checks.Add(new DiagnosticCheck(dataphone.Name, dataphone.Problems.Count == 0,
                dataphone.Problems.Count == 0 ? $"Configurado en {dataphone.ConfigFolder}" : string.Join(" ", dataphone.Problems)));

        return new DiagnosticsResult(checks.All(check => check.Ok), checks);
    }
}
