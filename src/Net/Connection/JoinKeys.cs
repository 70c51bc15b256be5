/*
 * Mints, cleans up, checks, hashes and displays join keys. New turns 120 random bits into 24
 * base32 characters. Typed text goes through Normalise first, and the result is then checked by
 * IsValid, hashed to hex by Hash or grouped with hyphens by Format; none of these three clean
 * their input.
 */
namespace Spinlock.Net.Connection;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Join keys: 24 characters of base32, human readable, shown in groups of six.
/// </summary>
public static class JoinKeys
{
    public const int Length = 24;
    public const int GroupSize = 6;

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string New()
    {
        // 15 bytes are 120 bits, which is exactly 24 groups of 5, so the key fills Length with no
        // bits left over.
        var bytes = new byte[15];
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(bytes);

        var builder = new StringBuilder(Length);
        var buffer = 0;
        var bits = 0;

        foreach (var value in bytes)
        {
            // Only the low 12 bits are kept: at most 4 unread bits remain from before, plus 8 new
            // ones, so no unread bit is lost. Example: after the first byte, bits is 3; the second
            // byte makes it 11, emits two characters and leaves 1.
            buffer = ((buffer << 8) | value) & 0xFFF;
            bits += 8;

            while (bits >= 5)
            {
                bits -= 5;
                builder.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }
        }

        return builder.ToString();
    }

    /// <summary>Typed, not minted: uppercase, confusables folded, every other character dropped.</summary>
    public static string Normalise(string? typed)
    {
        if (string.IsNullOrEmpty(typed)) return "";

        var builder = new StringBuilder(Length);
        foreach (var raw in typed)
        {
            var character = char.ToUpperInvariant(raw);
            character = character switch
            {
                '0' => 'O',
                '1' => 'I',
                '8' => 'B',
                _ => character,
            };

            var valid = (character >= 'A' && character <= 'Z') || (character >= '2' && character <= '7');
            if (valid) builder.Append(character);

            // Stopping at Length + 1 rather than Length keeps overlong input overlong, so IsValid
            // rejects it instead of accepting a truncated key.
            if (builder.Length > Length) break;
        }

        return builder.ToString();
    }

    public static bool IsValid(string? normalised)
    {
        if (normalised is null || normalised.Length != Length) return false;
        foreach (var character in normalised)
            if (!((character >= 'A' && character <= 'Z') || (character >= '2' && character <= '7')))
                return false;
        return true;
    }

    /// <summary>
    /// SHA-256 of the token, as lowercase hex.
    /// </summary>
    public static string Hash(string? normalised)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(normalised ?? ""));
        var builder = new StringBuilder(bytes.Length * 2);
        foreach (var value in bytes) builder.Append(value.ToString("x2"));
        return builder.ToString();
    }

    public static string Format(string? normalised)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < (normalised ?? "").Length; index++)
        {
            // A hyphen goes before indexes 6, 12 and 18, so a 24-character key prints as 27
            // characters in four groups.
            if (index > 0 && index % GroupSize == 0) builder.Append('-');
            builder.Append(normalised![index]);
        }
        return builder.ToString();
    }
}
