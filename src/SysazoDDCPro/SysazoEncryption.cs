/*
 * Turns base64 ciphertext into plain text with AES, using a key and IV fixed in this class; null
 * or empty input gives an empty string.
 */
using System;
using RealTimeServer;

namespace SysazoDDCPro
{
    /// <summary>
    /// Decrypts the passwords that profiles, dbinfo.dat and DatabaseInfo hold (AES, base64).
    /// </summary>
    public static class SysazoEncryption
    {
        private const string KEY_BASE64 = "VNM8nBgX8oo+AwUUkwQl0jSNDajybhveahCPlV0YKLE=";
        private const string IV_BASE64 = "m83rA+tIzkIFolHOyGWmIA==";

        public static string DecryptString(string CipherText)
        {
            if (string.IsNullOrEmpty(CipherText))
                return "";
            // Invalid base64 makes Convert.FromBase64String throw FormatException.
            return new CommonTask().DecryptStringFromBytes_Aes(Convert.FromBase64String(CipherText), Convert.FromBase64String(KEY_BASE64), Convert.FromBase64String(IV_BASE64));
        }
    }
}
