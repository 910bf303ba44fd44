using System.Security.Cryptography;
using System.Text;

namespace Zalrorix.Launcher.Utilities;

/// <summary>
/// AES under the launcher's own fixed key: the format of its config, cache, log and app_info files.
/// </summary>
public static class AesEncryption
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Zalrorix.Launcher.AesEncryption.Key"));

    private static readonly byte[] IV = MD5.HashData(Encoding.UTF8.GetBytes("Zalrorix.Launcher.AesEncryption.IV"));

    public static byte[] Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        return aes.EncryptCbc(Encoding.UTF8.GetBytes(text), IV);
    }

    public static string Decrypt(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data, IV));
    }
}
