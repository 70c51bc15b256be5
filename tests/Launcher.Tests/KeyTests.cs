using System.Text;
using Spinlock.Launcher;
using Spinlock.Net.Connection;

namespace Spinlock.Tests;

public class KeyTests
{
    [Fact]
    public void KeyStoreKeepsAValidKeyProtectedAndStoresNothingElse()
    {
        var data = Sandbox.NewDataFolder();
        var file = Path.Combine(data, "Spinlock Launcher", "key.bin");
        Assert.Null(KeyStore.Save("ABCDEF"));
        Assert.False(File.Exists(file));

        Assert.Equal("ABCDEFGHIJKIMNOPQRSTUVWB", KeyStore.Save("abcdef-ghijk1-mn0pqr-stuvw8"));
        Assert.Equal("ABCDEFGHIJKIMNOPQRSTUVWB", KeyStore.Load());
        Assert.DoesNotContain("ABCDEF", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal("ABCDEF-••••••-••••••-••••••", KeyStore.Masked("ABCDEFGHIJKIMNOPQRSTUVWB"));

        var damaged = File.ReadAllBytes(file);
        damaged[^1] ^= 1;
        File.WriteAllBytes(file, damaged);
        Assert.Null(KeyStore.Load());
    }

    [Fact]
    public void JoinKeysMintNormaliseFormatAndHash()
    {
        var minted = JoinKeys.New();
        Assert.Equal(JoinKeys.Length, minted.Length);
        Assert.True(JoinKeys.IsValid(minted));
        Assert.NotEqual(minted, JoinKeys.New());

        Assert.Equal("OIBABC", JoinKeys.Normalise(" 0-1-8 abc!"));
        var overlong = JoinKeys.Normalise(new string('A', 40));
        Assert.Equal(JoinKeys.Length + 1, overlong.Length);
        Assert.False(JoinKeys.IsValid(overlong));
        Assert.False(JoinKeys.IsValid(new string('1', JoinKeys.Length)));

        Assert.Equal("ABCDEF-GHIJKL-MNOPQR-STUVWX", JoinKeys.Format("ABCDEFGHIJKLMNOPQRSTUVWX"));
        Assert.Equal("ABCDEF-G", JoinKeys.Format("ABCDEFG"));
        Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", JoinKeys.Hash(null));
    }
}
