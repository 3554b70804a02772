using System.Diagnostics;
using Bootstrapper.Models;

namespace Bootstrapper.Infrastructure;

/// <summary>
/// Reads installed product/module versions directly from files in the deploy target using
/// the values loaded into the product configuration.
/// </summary>
public static class InstalledVersions
{
    /// <summary>
    /// Directory that hosts module DLLs on disk, derived from the product's DeployTarget.
    /// </summary>
    public static string ModulesDirectory(ProductConfig product)
        => Path.Combine(product.DeployTarget, "Modules");

    /// <summary>
    /// File version of the product's primary executable, or null if not installed. Returns
    /// the raw FileVersion string (e.g. "4.4.117").
    /// </summary>
    public static string? ForProduct(ProductConfig product)
        => ReadFileVersion(Path.Combine(product.DeployTarget, product.VersionFile ?? product.Autostart.Executable));

    /// <summary>
    /// File version of the module's DLL inside the product's Modules directory, or null if
    /// not installed / module has no DllFileName. Returns the raw FileVersion string.
    /// </summary>
    public static string? ForModule(ProductConfig product, ModuleConfig module)
    {
        // A module without a DllFileName reports null, same as one not installed.
        if (module.DllFileName is null) return null;
        return ReadFileVersion(Path.Combine(ModulesDirectory(product), module.DllFileName));
    }

    private static string? ReadFileVersion(string filePath)
    {
        // A missing file means not installed, so null rather than an exception.
        if (!File.Exists(filePath)) return null;
        // A present file with no version resource gives an empty string, keeping it distinct from
        // null (absent).
        return FileVersionInfo.GetVersionInfo(filePath).FileVersion ?? string.Empty;
    }
}
