/*
 * Verifies signed release documents against a P-256 public key embedded as a resource and keeps
 * the highest game version seen in a small JSON file. Unwrap checks the envelope's format and kind
 * and then verifies the signature over the kind, a newline and the payload before returning the
 * payload. CheckGameVersion uses Compare against the stored highest version, rejects anything
 * lower and records anything higher. Every refusal surfaces as UntrustedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Spinlock.Launcher;

/// <summary>Checks signed release documents against the release key built into the launcher,
/// and refuses game versions older than the highest one already seen.</summary>
public static class ReleaseTrust
{
    public const string GameKind = "spinlock-game-manifest";
    public const string LauncherKind = "spinlock-launcher-feed";
    const string ResourceName = "ReleasePublicKey";

    /// <summary>
    /// The key is loaded once on first use. If LoadPublicKey throws, Lazy caches that exception, so
    /// HasKey and Unwrap throw it again on every later call.
    /// </summary>
    static readonly Lazy<ECDsa> PublicKey = new(LoadPublicKey);

    public static bool HasKey => PublicKey.Value != null;

    static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Spinlock Launcher", "trust.json");

    static ECDsa LoadPublicKey()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (stream == null) return null;
        var text = new StreamReader(stream, Encoding.ASCII).ReadToEnd().Trim();
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(text), out _);
        // A KeySize of 256 means the curve is P-256, which matches the 64-byte signatures that
        // Unwrap requires.
        if (key.KeySize != 256) throw new InvalidDataException("The built-in release key isn't a P-256 key.");
        return key;
    }

    /// <summary>Returns the payload of a signed document of the given kind, or throws if it isn't genuine.</summary>
    public static byte[] Unwrap(byte[] signed, string kind)
    {
        var key = PublicKey.Value ?? throw new UntrustedException("This launcher build has no release key, so it trusts no updates.");
        byte[] payload, signature;
        try
        {
            // GetProperty throws KeyNotFoundException for a missing field, and GetInt32 or
            // GetString throws InvalidOperationException for the wrong JSON type. The filter below
            // maps both to UntrustedException.
            using var document = JsonDocument.Parse(signed, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.GetProperty("format").GetInt32() != 1 || root.GetProperty("kind").GetString() != kind)
                throw new UntrustedException("The update list isn't a signed " + kind + ".");
            payload = Convert.FromBase64String(root.GetProperty("payload").GetString() ?? "");
            signature = Convert.FromBase64String(root.GetProperty("signature").GetString() ?? "");
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            throw new UntrustedException("The update list isn't signed (or is damaged).");
        }
        // The kind is part of the signed bytes, so a valid launcher feed signature never verifies
        // as a game manifest.
        byte[] message = [.. Encoding.ASCII.GetBytes(kind), (byte)'\n', .. payload];
        // Sixty-four bytes is the fixed r‖s form for P-256. Any other length is refused before
        // verification.
        if (signature.Length != 64 || !key.VerifyData(message, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new UntrustedException("The update list isn't signed by Spinlock's release key.");
        return payload;
    }

    /// <summary>Refuses a game version older than the highest one seen, and remembers a newer one.</summary>
    public static void CheckGameVersion(string version)
    {
        // If the store is missing or unreadable, highest is null, so nothing is refused and the
        // offered version is written.
        var highest = ReadHighest();
        if (highest != null && Compare(version, highest) < 0)
            throw new UntrustedException($"The update site offers game {version}, older than {highest}, which this launcher has already seen.");
        // An equal version is accepted without rewriting the store.
        if (highest == null || Compare(version, highest) > 0)
            WriteHighest(version);
    }

    /// <summary>Compares dotted versions part by part, numerically where both parts are numbers.</summary>
    public static int Compare(string a, string b)
    {
        // Missing parts count as "0", so "1.0" equals "1". "1.10" ranks above "1.9" because 10 >
        // 9. The first "-" becomes a part of its own, which ranks ordinally below "0" and any word,
        // so "1.0-beta" ranks below "1.0" and "1.0.1".
        var left = string.Join(".-.", a.Split('-', 2)).Split('.', '+');
        var right = string.Join(".-.", b.Split('-', 2)).Split('.', '+');
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var x = i < left.Length ? left[i] : "0";
            var y = i < right.Length ? right[i] : "0";
            var order = long.TryParse(x, out var m) && long.TryParse(y, out var n)
                ? m.CompareTo(n) : string.CompareOrdinal(x, y);
            if (order != 0) return order;
        }
        return 0;
    }

    static string ReadHighest()
    {
        try
        {
            if (!File.Exists(StorePath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(StorePath));
            return document.RootElement.GetProperty("highestGame").GetString();
        }
        catch (Exception) { return null; }
    }

    static void WriteHighest(string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // The version is written to a temporary file first and then moved over the store. An
        // interrupted write therefore leaves the previous value readable.
        var temp = StorePath + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Dictionary<string, string> { ["highestGame"] = version }));
        File.Move(temp, StorePath, true);
    }
}

public sealed class UntrustedException : Exception
{
    public UntrustedException(string message) : base(message) { }
}
