using System.Security.Cryptography;
using System.Text;

namespace GarsaNex.Util;

/// 终端鉴权头：终端键:Unix 秒:HMAC-SHA256(终端键:Unix 秒) 的小写十六进制，不含密钥本身
public static class WebApiAuthorization
{
    public static string GetString(string terminalKey, string terminalSecret)
    {
        var payload = $"{terminalKey}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(terminalSecret), Encoding.UTF8.GetBytes(payload));
        return $"{payload}:{Convert.ToHexStringLower(signature)}";
    }
}
