/*
 * Declares string encryption plus decryption of Base64-encoded ciphertext, both returning strings.
 */
namespace GspTools.Core.Encryption;

public interface IRijndaelEncryptionService
{
    string Encrypt(string plainText);
    string Decrypt(string base64CipherText);
}
