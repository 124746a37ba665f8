/*
 * Gives the same string-to-Base64 encryption contract as the AES service, but uses BouncyCastle's
 * Rijndael with a 256-bit block. Each call builds a fresh PaddedBufferedBlockCipher through
 * CreateCipher, because the cipher holds buffered state between ProcessBytes and DoFinal. Decrypt
 * mirrors Encrypt step for step.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Text;

namespace GspTools.Core.Encryption;

/// <summary>
/// Rijndael with a 256-bit block, CBC mode and PKCS#7 padding, via
/// BouncyCastle.
/// </summary>
public class RijndaelEncryptionService : IRijndaelEncryptionService
{
    private static readonly byte[] Key = Convert.FromBase64String("REPLACEWITHBASE64KEYAAAAAAAAAAAAAAAAAAAAAAA=");
    /// <summary>
    /// CBC mode needs an IV as long as the block, which is 32 bytes for RijndaelEngine(256).
    /// </summary>
    private static readonly byte[] IV = Convert.FromBase64String("REPLACEWITHBASE64IVAAAAAAAAAAAAAAAAAAAAAAAA=");

    public string Encrypt(string plainText)
    {
        PaddedBufferedBlockCipher cipher = CreateCipher(forEncryption: true);
        byte[] input = Encoding.UTF8.GetBytes(plainText);
        // GetOutputSize is an upper bound. ProcessBytes writes complete blocks and DoFinal writes
        // the padded last one, so length counts what was actually produced; for example, 5 input
        // bytes give one 32-byte block.
        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        length += cipher.DoFinal(output, length);
        return Convert.ToBase64String(output, 0, length);
    }

    public string Decrypt(string base64CipherText)
    {
        PaddedBufferedBlockCipher cipher = CreateCipher(forEncryption: false);
        byte[] input = Convert.FromBase64String(base64CipherText);
        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        // Here DoFinal strips the padding, so length is smaller than the buffer and only that many
        // bytes are decoded.
        length += cipher.DoFinal(output, length);
        return Encoding.UTF8.GetString(output, 0, length);
    }

    private static PaddedBufferedBlockCipher CreateCipher(bool forEncryption)
    {
        var cipher = new PaddedBufferedBlockCipher(
            new CbcBlockCipher(new RijndaelEngine(256)),
            new Pkcs7Padding());
        var parameters = new ParametersWithIV(new KeyParameter(Key), IV);
        cipher.Init(forEncryption, parameters);
        return cipher;
    }
}
