/*
 * Encrypts strings by UTF-8 encoding them, running them through AES-CBC with PKCS7 padding under
 * the class's fixed key and IV, and returning Base64. Decrypt reverses each step, so only
 * Encrypt's output round-trips.
 */
using System.Security.Cryptography;
using System.Text;

namespace GspTools.Core.Encryption;

/// <summary>
/// AES encryption for the fields we're storing.
/// </summary>
public class AesEncryptionService : IAesEncryptionService
{
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("REPLACE-WITH-32-CHAR-ASCII-KEY!!");
    /// <summary>
    /// Sixteen bytes, the AES block size that the IV setter requires.
    /// </summary>
    private static readonly byte[] IV = new byte[16];

    public string Decrypt(string base64CipherText)
    {
        byte[] cipherBytes = Convert.FromBase64String(base64CipherText);
        using var aes = Create();
        using var decryptor = aes.CreateDecryptor();
        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return Encoding.UTF8.GetString(plainBytes);
    }

    public string Encrypt(string plainText)
    {
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        using var aes = Create();
        using var encryptor = aes.CreateEncryptor();
        // PKCS7 pads to whole 16-byte blocks, so a 5-byte input becomes 16 cipher bytes, or 24
        // Base64 characters.
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        return Convert.ToBase64String(cipherBytes);
    }

    private static Aes Create()
    {
        Aes aes = Aes.Create();
        aes.Key = Key;
        aes.IV = IV;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }
}
