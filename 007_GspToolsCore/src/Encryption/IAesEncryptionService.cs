/*
 * Declares string encryption and decryption, with decryption taking Base64-encoded ciphertext.
 */
namespace GspTools.Core.Encryption;

public interface IAesEncryptionService
{
    string Decrypt(string base64CipherText);
    string Encrypt(string plainText);
}
