// Stand-in for the outside ACT library's AotCrypto, which the launcher uses to read and write the
// game's encrypted resource version file (StreamingAssets/version.txt). The real library can't be
// had; this one really encrypts, with AES-CBC under a key of its own and a random IV written in
// front of the cipher text.
using System.Security.Cryptography;
using System.Text;

namespace ACT;

public static class AotCrypto
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("ACT.AotCrypto stand-in key"));

    public static string ReadDecrypted(string path)
    {
        var data = File.ReadAllBytes(path);
        using var aes = Aes.Create();
        aes.Key = Key;
        var iv = data.AsSpan(0, aes.BlockSize / 8).ToArray();
        var plain = aes.DecryptCbc(data.AsSpan(iv.Length), iv);
        return Encoding.UTF8.GetString(plain);
    }

    public static void WriteEncrypted(string path, string content)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(content), aes.IV);
        File.WriteAllBytes(path, [.. aes.IV, .. cipher]);
    }
}
