// Stand-ins for the .NET crypto members that net48 under Mono lacks: Rfc2898DeriveBytes.Pbkdf2
// (handed to the Rfc2898DeriveBytes constructor), AesGcm and RSA.ImportFromPem /
// ImportSubjectPublicKeyInfo (handed to BouncyCastle).
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

public static class CryptoStandIns
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return derive.GetBytes(outputLength);
        }
    }

    extension(RSA rsa)
    {
        public void ImportFromPem(string input)
        {
            var key = new PemReader(new StringReader(input)).ReadObject();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)(key is AsymmetricCipherKeyPair pair ? pair.Private : key)));
        }

        // bytesRead is always the whole array here; .NET counts only the bytes of the key
        // structure and accepts data after it.
        public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
        {
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)PublicKeyFactory.CreateKey(source)));
            bytesRead = source.Length;
        }
    }
}

/// <summary>
/// Key and tag sizes are not checked in this constructor, unlike .NET's AesGcm.
/// </summary>
public sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    GcmBlockCipher Cipher(bool encrypt, byte[] nonce, byte[]? associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce, associatedData));
        return gcm;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        var gcm = Cipher(true, nonce, associatedData);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        gcm.DoFinal(output, gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0));
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, tag.Length);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        var gcm = Cipher(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try { gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0)); }
        catch (InvalidCipherTextException) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag."); }
        Buffer.BlockCopy(output, 0, plaintext, 0, plaintext.Length);
    }

    /// <summary>
    /// Dispose does nothing in this stub, whereas .NET's AesGcm releases the key it holds.
    /// </summary>
    public void Dispose() { }
}
