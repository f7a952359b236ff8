/*
 * Protects setting strings with Windows DPAPI and returns them as base64 text. Both directions try
 * machine scope first, fall back to the current user's scope, and must use the same fixed entropy
 * bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;

namespace GarmeVan.Infrastructure.Security;

[SupportedOSPlatform("windows")]
public class DpapiEncryptionService
{
    /// <summary>
    /// Protect and Unprotect must receive identical entropy. Changing these bytes makes earlier
    /// stored values undecryptable, and Decrypt would then return them unchanged.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarmeVan-LocalDB-Entropy-2026");

    public string Encrypt(string plainText)
    {
        // Null and empty input pass through unencrypted.
        if (string.IsNullOrEmpty(plainText)) return plainText;
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.LocalMachine));
        }
        catch (CryptographicException)
        {
            return Convert.ToBase64String(ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            // Catches only non-cryptographic failures from the machine-scope call. An exception
            // thrown by the user-scope call inside the previous catch propagates as is.
            throw new CryptographicException("Hassas ayar DPAPI ile şifrelenemedi; düz metin olarak kaydedilmedi.", ex);
        }
    }

    public string Decrypt(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText)) return encryptedText;
        try
        {
            byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
            byte[] plainBytes;
            try
            {
                plainBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                // Values written by the user-scope fallback in Encrypt can only be read back here,
                // by the same Windows user.
                plainBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
            }
            
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception)
        {
            // Any failure, including text that is not valid base64, returns the input as given
            // instead of throwing.
            return encryptedText;
        }
    }
}
