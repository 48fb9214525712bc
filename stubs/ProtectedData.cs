/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist
 * off Windows; only the test build compiles it. Protect seals the bytes with AES-GCM under a key
 * derived from the current user name and the scope, so a round trip gives them back and altered
 * or foreign bytes throw CryptographicException, as DPAPI does. Layout: nonce, tag, cipher text.
 */
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;

    static byte[] Key(byte[]? optionalEntropy, DataProtectionScope scope) => SHA256.HashData(
        Encoding.UTF8.GetBytes((scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName) + "|" + scope + "|" + Convert.ToBase64String(optionalEntropy ?? [])));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedBytes = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize); RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize));
        return sealedBytes;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        // A wrong key or any changed byte fails the tag check with AuthenticationTagMismatchException,
        // a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }
}
