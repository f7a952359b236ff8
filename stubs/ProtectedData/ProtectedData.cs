// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) so the program runs off
// Windows. Compiled into 004 only when not building on Windows, where the real package is used.
// Data is sealed with AES-GCM under a random 256-bit key kept per scope in a file under the app
// data root (AppPaths.Root/Keys); the optional entropy is bound in as associated data, so a wrong
// entropy or scope fails with CryptographicException as DPAPI does.
using GarmeVan.Application.Common;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

internal static class ProtectedData
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>Reads the scope's key, creating it (owner-only on Unix) on first use.</summary>
    private static byte[] Key(DataProtectionScope scope)
    {
        var path = Path.Combine(AppPaths.Root, "Keys", $"dpapi-{scope}.key");
        lock (KeyLock)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                try
                {
                    using var fs = new FileStream(path, options);
                    fs.Write(RandomNumberGenerator.GetBytes(KeySize));
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another process created it first; use theirs.
                }
            }
            var key = File.ReadAllBytes(path);
            if (key.Length != KeySize)
                throw new CryptographicException($"Koruma anahtarı bozuk: {path}");
            return key;
        }
    }
}
