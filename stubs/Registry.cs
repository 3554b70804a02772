// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into the installer where the OS is not Windows.
// Each key is a folder under $REGISTRY_ROOT (else <temp>/registry): HKLM or HKCU, then one folder per segment of its path;
// each value is a file named after it, holding a string's text, or "dword:" and the number in decimal.
namespace Microsoft.Win32;

public enum RegistryValueKind
{
    String = 1,
    DWord = 4,
}

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKLM");
    public static readonly RegistryKey CurrentUser = new("HKCU");
}

public sealed class RegistryKey(string path) : IDisposable
{
    private const string DWordPrefix = "dword:";

    private string Folder => Path.Combine(
        Environment.GetEnvironmentVariable("REGISTRY_ROOT") ?? Path.Combine(Path.GetTempPath(), "registry"),
        path.Replace('\\', Path.DirectorySeparatorChar));

    public RegistryKey? OpenSubKey(string name)
    {
        var subKey = new RegistryKey(path + '\\' + name);
        return Directory.Exists(subKey.Folder) ? subKey : null;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var subKey = new RegistryKey(path + '\\' + subkey);
        Directory.CreateDirectory(subKey.Folder);
        return subKey;
    }

    public object? GetValue(string name)
    {
        var valuePath = Path.Combine(Folder, name);
        if (!File.Exists(valuePath)) return null;
        var data = File.ReadAllText(valuePath);
        return data.StartsWith(DWordPrefix) ? int.Parse(data[DWordPrefix.Length..]) : data;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind) =>
        File.WriteAllText(Path.Combine(Folder, name), valueKind == RegistryValueKind.DWord ? DWordPrefix + Convert.ToInt32(value) : value.ToString());

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var valuePath = Path.Combine(Folder, name);
        if (throwOnMissingValue && !File.Exists(valuePath))
            throw new ArgumentException($"No value exists with the name {name}.");
        File.Delete(valuePath);
    }

    public void Dispose()
    {
    }
}
