/*
 * Encrypts and decrypts strings with TripleDES in ECB mode with PKCS7 padding, keyed by the MD5
 * hash of a seed. Plaintext is handled as UTF-8 and ciphertext as Base64.
 */
namespace SendDataAgent.Services.Cryptography;

using System;
using System.Security.Cryptography;
using System.Text;

public class CryptographyService : ICryptographyService
{
    public CryptographyService()
    {
    }

    public string decryptFromMD5(string seed, string sourceText)
    {
        byte[] toEncryptArray;

        var utf8 = new UTF8Encoding();

        var md5 = new MD5CryptoServiceProvider();

        // The 16-byte MD5 digest of the UTF-8 seed serves as a two-key TripleDES key, so both
        // methods need the same seed for a round trip.
        var key = md5.ComputeHash(utf8.GetBytes(seed));

        var tdes = new TripleDESCryptoServiceProvider();

        tdes.Key = key;
        tdes.Mode = CipherMode.ECB;
        tdes.Padding = PaddingMode.PKCS7;

        // Input that is not Base64 throws FormatException here, before the try block, so the
        // finally cleanup does not run for it.
        byte[] toDecryptArray = Convert.FromBase64String(sourceText);

        try
        {
            var cTransform = tdes.CreateDecryptor();

            toEncryptArray = cTransform.TransformFinalBlock(
                toDecryptArray, 0,
                toDecryptArray.Length);
        }
        finally
        {
            // Clearing both providers happens whether or not the transform threw.
            tdes.Clear();
            md5.Clear();
        }

        return utf8.GetString(toEncryptArray);
    }

    public string encryptToMD5(string seed, string sourceText)
    {
        byte[] encArray;

        var utf8 = new UTF8Encoding();

        var md5 = new MD5CryptoServiceProvider();

        var key = md5.ComputeHash(utf8.GetBytes(seed));

        var tdes = new TripleDESCryptoServiceProvider();

        tdes.Key = key;
        tdes.Mode = CipherMode.ECB;
        tdes.Padding = PaddingMode.PKCS7;

        byte[] toEncryptArray = utf8.GetBytes(sourceText);

        try
        {
            var cTransform = tdes.CreateEncryptor();

            encArray = cTransform.TransformFinalBlock(
                toEncryptArray, 0,
                toEncryptArray.Length);
        }
        finally
        {
            tdes.Clear();
            md5.Clear();
        }

        return Convert.ToBase64String(encArray);
    }
}
