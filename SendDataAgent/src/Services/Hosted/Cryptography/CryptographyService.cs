/*
 * Turns text into Base64 ciphertext and back with TripleDES, keyed by the MD5 digest of a seed
 * string. Both methods set up the same key, ECB mode and PKCS7 padding, so a string from
 * encryptToMD5 reads back through decryptFromMD5 only with the identical seed. The class keeps no
 * state between calls, and text is handled as UTF-8 on both sides.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SendDataAgent.Services.Hosted.Cryptography
{
    public class CryptographyService
        : ICryptographyService
    {
        public CryptographyService()
        {
        }

        public string decryptFromMD5(string seed, string sourceText)
        {
            byte[] resultArray;

            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider hashMD5Con = new MD5CryptoServiceProvider();

            // The MD5 digest is always 16 bytes, which TripleDES accepts as a two-part key, so a
            // seed of any length yields a key of the right size.
            byte[] MD5Key = hashMD5Con.ComputeHash(utf8.GetBytes(seed));
            TripleDESCryptoServiceProvider TDESAlg = new TripleDESCryptoServiceProvider();

            //Definicao das propriedades relativas a criptografia
            TDESAlg.Key = MD5Key;
            TDESAlg.Mode = CipherMode.ECB;
            TDESAlg.Padding = PaddingMode.PKCS7;

            // Decoding runs before the try block, so a sourceText that is not valid Base64 throws
            // FormatException before the cleanup in finally is reached.
            byte[] dataToDecode = Convert.FromBase64String(sourceText);

            try
            {
                ICryptoTransform cTransform = TDESAlg.CreateDecryptor();
                resultArray = cTransform.TransformFinalBlock(dataToDecode, 0, dataToDecode.Length);
            }
            finally
            {
                // Clear the TripleDes and Hashprovider services.
                TDESAlg.Clear();
                hashMD5Con.Clear();
            }

            //Retorna a string descriptografada
            return utf8.GetString(resultArray);
        }

        public string encryptToMD5(string seed, string sourceText)
        {
            byte[] resultArray;

            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider hashMD5Con = new MD5CryptoServiceProvider();

            byte[] MD5Key = hashMD5Con.ComputeHash(utf8.GetBytes(seed));
            TripleDESCryptoServiceProvider TDESAlg = new TripleDESCryptoServiceProvider();

            //Definicao das propriedades relativas a criptografia
            TDESAlg.Key = MD5Key;
            TDESAlg.Mode = CipherMode.ECB;
            TDESAlg.Padding = PaddingMode.PKCS7;

            //Transforma a string que voce deseja criptografar em Bytes
            byte[] dataToEncode = utf8.GetBytes(sourceText);

            try
            {
                ICryptoTransform cTransform = TDESAlg.CreateEncryptor();
                resultArray = cTransform.TransformFinalBlock(dataToEncode, 0, dataToEncode.Length);
            }
            finally
            {
                // Clear the TripleDes and Hashprovider services.
                TDESAlg.Clear();
                hashMD5Con.Clear();
            }

            //Retorna a string criptografada em Base64
            return Convert.ToBase64String(resultArray);
        }
    }
}
