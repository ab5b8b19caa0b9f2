/*
 * Decrypts AES ciphertext with a key and IV the caller supplies, and reads the plaintext back as
 * text.
 */
using System.IO;
using System.Security.Cryptography;

namespace RealTimeServer
{
    /// <summary>
    /// Decrypts the SearchFor of patterns whose SearchType is "Default".
    /// </summary>
    public class CommonTask
    {
        public string DecryptStringFromBytes_Aes(byte[] CipherText, byte[] Key, byte[] IV)
        {
            using (Aes ObjAes = Aes.Create())
            {
                ObjAes.Key = Key;
                ObjAes.IV = IV;
                // Aes.Create defaults to CBC with PKCS7 padding, so a wrong key or IV usually
                // throws CryptographicException when the padding is read.
                using (ICryptoTransform decryptor = ObjAes.CreateDecryptor())
                using (MemoryStream msDecrypt = new MemoryStream(CipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }
}
