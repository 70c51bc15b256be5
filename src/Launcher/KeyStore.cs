/*
 * Stores one join key per Windows user in key.bin under the local application data folder,
 * encrypted with DPAPI in CurrentUser scope plus a fixed entropy value. Save normalises and
 * validates the key before encrypting it. Load decrypts the file and validates again, so anything
 * that cannot be decrypted or is invalid reads as null. Forget deletes the file, and Masked builds
 * a display string that shows only the first block.
 */
using System.Security.Cryptography;
using System.Text;
using Spinlock.Net.Connection;

namespace Spinlock.Launcher;

/// <summary>
/// Your join key, kept on this machine between launches. Protected with the current
/// user's Windows data protection (DPAPI), never on a server and never in plain text:
/// your own signed-in session decrypts it, and anyone else reading the file sees nothing.
/// </summary>
public static class KeyStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes, so changing this string makes every
    /// existing key.bin fail to decrypt and Load return null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Spinlock Launcher join key");

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Spinlock Launcher", "key.bin");

    /// <summary>The saved key, normalised to its canonical form, or null.</summary>
    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            var text = Encoding.UTF8.GetString(plain);
            // Decrypted text that fails JoinKeys.IsValid is treated as no key at all rather than
            // returned as is.
            return JoinKeys.IsValid(text) ? text : null;
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null; // written by someone else / not present yet / machine changed
        }
    }

    /// <summary>Validate, normalise and store the typed key. Returns the canonical form
    /// saved, or <c>null</c> (and stores nothing) if it isn't a valid join key.</summary>
    public static string? Save(string typed)
    {
        // A null argument becomes an empty string, so the validity check below decides the result
        // instead of a null reaching JoinKeys.Normalise.
        var key = JoinKeys.Normalise(typed ?? "");
        if (!JoinKeys.IsValid(key)) return null;

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, blob);
        return key;
    }

    /// <summary>Forget the saved key (the session itself lasts until the launcher quits).</summary>
    public static void Forget()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    /// <summary>Display form: first block shown in full, the rest masked — <c>AAAA-••••••-••••••-••••••</c>.</summary>
    public static string Masked(string key)
    {
        var formatted = JoinKeys.Format(key);
        var dash = formatted.IndexOf('-');
        // The masked tail is fixed text, so its length never reflects the real key; for a
        // formatted key with no dash at all, only bullets are shown.
        return dash < 0 ? "••••••" : formatted[..dash] + "-••••••-••••••-••••••";
    }
}
