/*
 * Stand-in for the System.Security.Cryptography.ProtectedData package (Windows DPAPI), compiled into
 * the launcher where the system isn't Windows, where the package only throws. Protect encrypts with
 * AES-GCM under a key drawn from a random per-user secret (protected-data.key in the user's local
 * data folder, readable by this user alone), the user's name and the caller's entropy, so the bytes
 * open only for the same user with the same entropy; anything else throws CryptographicException.
 */
namespace System.Security.Cryptography;

using System.Text;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize));
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is too short to be protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var who = scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName;
        byte[] purpose = [.. Encoding.UTF8.GetBytes(scope + "\n" + who + "\n"), .. entropy ?? []];
        return HMACSHA256.HashData(Secret(), purpose);
    }

    // Made once per user, with the file's mode set so that only its owner can read it.
    static byte[] Secret()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "protected-data.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var secret = RandomNumberGenerator.GetBytes(32);
        using (var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            file.Write(secret);
        return secret;
    }
}
