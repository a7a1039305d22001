/*
 * Declares the seed-keyed pair of text encryption and decryption calls that CryptographyService
 * implements.
 */
namespace SendDataAgent.Services.Hosted.Cryptography
{
    public interface ICryptographyService
    {
        string decryptFromMD5(string seed, string sourceText);
        string encryptToMD5(string seed, string sourceText);
    }
}
