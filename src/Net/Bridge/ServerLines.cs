/*
 * Turns a plain text line into a prefixed, encrypted and authenticated form and back. Encode
 * encrypts with AES-256-CBC under a random IV, appends a 16-byte truncated HMAC-SHA256 over the IV
 * and ciphertext, and writes the whole in base64 after the prefix. TryDecode checks that tag
 * before it decrypts. Both keys are SHA-256 digests of fixed labels, computed once when the class
 * is first used. Lines without the prefix pass through TryDecode unchanged, so plain and encoded
 * entries can be mixed.
 */
namespace Spinlock.Net.Bridge;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// servers.txt entries, encrypted and sealed. This is obfuscation: the cipher
/// key and MAC key are derived from fixed labels in this binary. Every change
/// here breaks lines encoded before it.
/// </summary>
public static class ServerLines
{
    public const string Prefix = "SL1:";

    private const int BlockSize = 16;
    private const int MacSize = 16;

    private static readonly byte[] CipherKey = KeyFrom("Spinlock servers.txt SL1 cipher");
    private static readonly byte[] MacKey = KeyFrom("Spinlock servers.txt SL1 seal");

    public static bool IsEncrypted(string? line) =>
        line is not null && line.Trim().StartsWith(Prefix, StringComparison.Ordinal);

    public static string Encode(string plain)
    {
        var iv = new byte[BlockSize];
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(iv);

        byte[] cipher;
        using (var aes = NewAes())
        using (var encryptor = aes.CreateEncryptor(CipherKey, iv))
        {
            var bytes = Encoding.UTF8.GetBytes((plain ?? "").Trim());
            cipher = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
        }

        // The layout is IV, ciphertext, then tag. The tag covers only the first BlockSize +
        // cipher.Length bytes and is computed before the tag slot is filled.
        var packet = new byte[BlockSize + cipher.Length + MacSize];
        Buffer.BlockCopy(iv, 0, packet, 0, BlockSize);
        Buffer.BlockCopy(cipher, 0, packet, BlockSize, cipher.Length);
        Buffer.BlockCopy(Seal(packet, BlockSize + cipher.Length), 0, packet, BlockSize + cipher.Length, MacSize);

        return Prefix + Convert.ToBase64String(packet);
    }

    /// <summary>
    /// A line is untrusted: this returns false rather than throwing.
    /// </summary>
    public static bool TryDecode(string? line, out string? plain)
    {
        plain = null;
        var trimmed = (line ?? "").Trim();

        if (!trimmed.StartsWith(Prefix, StringComparison.Ordinal))
        {
            plain = trimmed;
            return true;
        }

        try
        {
            var packet = Convert.FromBase64String(trimmed[Prefix.Length..]);
            var cipherLength = packet.Length - BlockSize - MacSize;
            // PKCS7 always adds 1 to 16 bytes, so real ciphertext is a non-empty multiple of 16.
            // An empty entry gives 16 bytes of ciphertext and a 48-byte packet. Any other length
            // is rejected before any crypto runs.
            if (cipherLength < BlockSize || cipherLength % BlockSize != 0) return false;

            var expected = Seal(packet, BlockSize + cipherLength);
            // Every tag byte is compared and the differences are OR-ed together, so the loop does
            // not stop at the first mismatch.
            var diff = 0;
            for (var index = 0; index < MacSize; index++)
                diff |= expected[index] ^ packet[BlockSize + cipherLength + index];
            if (diff != 0) return false;

            var iv = new byte[BlockSize];
            Buffer.BlockCopy(packet, 0, iv, 0, BlockSize);

            using var aes = NewAes();
            using var decryptor = aes.CreateDecryptor(CipherKey, iv);
            var plainBytes = decryptor.TransformFinalBlock(packet, BlockSize, cipherLength);
            plain = Encoding.UTF8.GetString(plainBytes).Trim();

            // An entry that decrypts to only whitespace yields false, though plain then holds the
            // empty string.
            return plain.Length > 0;
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    private static Aes NewAes()
    {
        var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }

    private static byte[] Seal(byte[] data, int count)
    {
        using var hmac = new HMACSHA256(MacKey);
        var full = hmac.ComputeHash(data, 0, count);
        var tag = new byte[MacSize];
        Buffer.BlockCopy(full, 0, tag, 0, MacSize);
        return tag;
    }

    private static byte[] KeyFrom(string label)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(label));
    }
}
