/*
 * Decrypts AES-CBC text with a key fixed at construction; each call creates its own Aes instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarsaNex.Util;

/// AES-256-CBC（PKCS7）解密：密钥为密钥文本 UTF-8 字节的 SHA-256，密文为 Base64(16 字节 IV + 密文字节)
public sealed class AesHelper(string key)
{
    private readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes(key));

    public string Decrypt(string cipher)
    {
        var data = Convert.FromBase64String(cipher);
        using var aes = Aes.Create();
        aes.Key = _key;
        // Input that decodes to fewer than 16 bytes makes the IV slice throw.
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
