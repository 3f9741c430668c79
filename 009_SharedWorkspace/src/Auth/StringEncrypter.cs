/*
 * Encrypts and decrypts ASCII strings with TripleDES in ECB mode, keyed by the MD5 hash of a
 * passphrase, and carries the ciphertext as Base64. Both methods derive the key the same way, so
 * Decrypt only reverses Encrypt when given the same passphrase. Failures differ: Encrypt returns a
 * message string, while Decrypt throws a CryptographicException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SharedWorkspace.Auth
{
    public static class StringEncrypter
    {
        /// <summary>
        /// Returns Base64 ciphertext. Any failure returns a string starting with "Wrong Input."
        /// instead of throwing, so callers cannot tell it apart from ciphertext by type.
        /// </summary>
        public static string Encrypt(string strToEncrypt, string strKey)
        {
            try
            {
                TripleDESCryptoServiceProvider objDESCrypto = new TripleDESCryptoServiceProvider();
                MD5CryptoServiceProvider objHashMD5 = new MD5CryptoServiceProvider();
                byte[] byteHash, byteBuff;
                string strTempKey = strKey;
                // MD5 yields 16 bytes, which TripleDES accepts as a two-part key. Non-ASCII
                // characters in the passphrase become '?' before hashing.
                byteHash = objHashMD5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(strTempKey));
                objDESCrypto.Key = byteHash;
                objDESCrypto.Mode = CipherMode.ECB;
                // ASCII encoding replaces non-ASCII characters with '?', so those characters do
                // not survive a round trip.
                byteBuff = ASCIIEncoding.ASCII.GetBytes(strToEncrypt);
                return Convert.ToBase64String(objDESCrypto.CreateEncryptor().TransformFinalBlock(byteBuff, 0, byteBuff.Length));
            }
            catch (Exception ex)
            {
                return "Wrong Input. "+ex.Message;
            }
        }

        /// <summary>
        /// Reverses Encrypt using the same key derivation. Bad Base64, a wrong key or bad padding
        /// ends in a CryptographicException that wraps the original error.
        /// </summary>
        public static string Decrypt(string strEncrypted, string strKey)
        {
            try
            {
                TripleDESCryptoServiceProvider objDESCrypto = new TripleDESCryptoServiceProvider();
                MD5CryptoServiceProvider objHashMD5 = new MD5CryptoServiceProvider();
                byte[] byteHash, byteBuff;
                string strTempKey = strKey;
                byteHash = objHashMD5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(strTempKey));
                objDESCrypto.Key = byteHash;
                objDESCrypto.Mode = CipherMode.ECB;
                byteBuff = Convert.FromBase64String(strEncrypted);
                string strDecrypted = ASCIIEncoding.ASCII.GetString(objDESCrypto.CreateDecryptor().TransformFinalBlock(byteBuff, 0, byteBuff.Length));
                objDESCrypto = null;
                return strDecrypted;
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Wrong Input. " + ex.Message, ex);
            }
        }

    }


}
