using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DesktopMascot.App.Infrastructure;

/// <summary>
/// Named secrets such as API keys, each encrypted with DPAPI for the current Windows user.
/// </summary>
public sealed class SecretStore(string path)
{
    private readonly object _gate = new();

    public string? Get(string name)
    {
        lock (_gate)
        {
            return Read().TryGetValue(name, out var encrypted)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser))
                : null;
        }
    }

    public void Set(string name, string value)
    {
        lock (_gate)
        {
            var secrets = Read();
            secrets[name] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(secrets));
        }
    }

    private Dictionary<string, string> Read()
        => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];
}
