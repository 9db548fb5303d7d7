using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MyRGB.Cloud;

/// <summary>What survives between runs. Refresh tokens are effectively passwords,
/// so on Windows they go through DPAPI; everywhere else nothing is kept and the
/// user signs in again each run.</summary>
internal sealed record StoredSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    CloudUser User);

internal sealed class SessionStore(string path)
{
    // Binding the ciphertext to this app stops another process under the same
    // user from unprotecting it silently.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MyRGB session v1");

    public StoredSession? Load()
    {
        // Off Windows, or when no file exists, the user simply has no saved session.
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredSession>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // The file is removed so the next Load doesn't hit the same exception again.
            Clear(); // corrupt or from another profile — don't keep failing on it
            return null;
        }
    }

    public void Save(StoredSession session)
    {
        if (!OperatingSystem.IsWindows()) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), Entropy, DataProtectionScope.CurrentUser);
        // Writing to a temp file and then moving it over the target means a crash mid-write never
        // leaves a truncated ciphertext that Load would throw away.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, cipher);
        File.Move(tmp, path, overwrite: true);
    }

    public void Clear()
    {
        try { File.Delete(path); } catch (IOException) { }
    }
}
