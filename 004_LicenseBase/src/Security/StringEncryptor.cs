/*
 * Encrypts a string with AES under a key derived from Secret and Salt, and holds the result as
 * Base64 in EncryptedData. Setting Data appends eight random digits before encrypting; reading
 * Data decrypts and drops the last eight characters. Each ciphertext carries its own IV in a
 * length-prefixed header, so Encrypt and Decrypt must keep the same layout. Salt has to be
 * assigned before Data is used, because GetSalt reads it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;

using System.IO;

namespace LicenseBase.Security
{
    public class StringEncryptor
    {
        private string salt;

        public string Secret { get; set; }

        public string Salt 
        { 
            get
            {
                return salt;
            }
            set
            {
                // An empty or null salt is replaced by a fixed eight-character default.
                if (value == null || value.Length == 0)
                {
                    salt = "12345678";
                }
                else
                {
                    salt = value;
                }

                // Rfc2898DeriveBytes needs a salt of at least eight bytes, so a short value is
                // repeated until long enough: "abc" grows to "abcabcabc", nine characters.
                while(salt.Length < 8)
                {
                    salt += value;
                }
            }
        }
        public string EncryptedData { get; set; }

        public StringEncryptor()
        {
            Secret = "YOUR_SECRET_KEY"; //Match it in JS
        }

        public virtual string Data
        {
            get
            {
                if (EncryptedData == null)
                {
                    return "";
                }

                string rawdata = Decrypt(EncryptedData);

                // Removes the eight digits RandomString8 appended when Data was set: "user1" is
                // stored as "user1" plus eight digits and read back as "user1".
                int charstoremove = 8;
                var toreturn = rawdata.Length - charstoremove;

                // Decrypt returns "" on a decryption failure, and anything shorter than eight
                // characters also yields "".
                if (toreturn < 0)
                {
                    return "";
                }

                return rawdata.Substring(0, toreturn);
            }

            set
            {
                EncryptedData = Encrypt(value + RandomString8());
            }
        }

        private string Encrypt(string indata)
        {
            if (string.IsNullOrEmpty(indata))
            {
                return "";
            }

            String enc = null;
            AesManaged aes = null;

            //http://stackoverflow.com/questions/273452/using-aes-encryption-in-c-sharp

            try
            {
                // Both methods derive the key from the same Secret and salt, so the bytes they
                // take match; changing either makes old ciphertexts undecryptable.
                var key = new Rfc2898DeriveBytes(Secret, GetSalt());

                aes = new AesManaged();
                // AesManaged defaults to a 256-bit key, so 32 bytes are taken, and it creates a
                // fresh random IV on construction.
                aes.Key = key.GetBytes(aes.KeySize / 8); //No IV needed as we create it dynamically in Encrypt method and send it as part of the encrypted string

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // Add the IV to the stream
                    msEncrypt.Write(BitConverter.GetBytes(aes.IV.Length), 0, sizeof(int));
                    msEncrypt.Write(aes.IV, 0, aes.IV.Length);

                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(indata);
                        }
                    }

                    // Layout is a 4-byte IV length, the IV, then ciphertext; with a 16-byte IV and
                    // 11 bytes of text that is 4 + 16 + 16 padded bytes = 36 bytes, or 48 Base64
                    // characters.
                    enc = Convert.ToBase64String(msEncrypt.ToArray()); //Return data as base 64
                }
            }
            finally
            {
                if (aes != null)
                {
                    // Clear releases the AES object in finally, whether or not encryption threw.
                    aes.Clear();
                }
            }

            return enc;
        }

        private string Decrypt(string encrypteddata)
        {
            if (string.IsNullOrEmpty(encrypteddata))
            {
                return "";
            }

            AesManaged aes = null;
            string data = "";

            try
            {
                var key = new Rfc2898DeriveBytes(Secret, GetSalt());

                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(encrypteddata)))
                {
                    aes = new AesManaged();
                    aes.Key = key.GetBytes(aes.KeySize / 8);
                    // Reads the length prefix and IV written by Encrypt, leaving the stream at the
                    // start of the ciphertext.
                    aes.IV = ReadByteArray(msDecrypt); //Read the IV from the front of the string

                    ICryptoTransform dec = aes.CreateDecryptor(aes.Key, aes.IV);
                    using (CryptoStream cs = new CryptoStream(msDecrypt, dec, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                        {
                            // Only a CryptographicException, such as from a wrong key or bad
                            // padding, is caught below; data then stays "" and that is returned.
                            data = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
            }
            finally
            {
                if (aes != null)
                {
                    aes.Clear();
                }
            }

            return data;
        }

        private static byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            // The length comes from the 4-byte prefix via BitConverter, matching how Encrypt wrote
            // it on the same byte order.
            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }

        private byte[] GetSalt()
        {
            // ASCII gives one byte per character, so the eight-character minimum holds as eight
            // bytes.
            return Encoding.ASCII.GetBytes(Salt);
        }

        private string RandomString8()
        {
            // Each call seeds from TickCount and adds eight digits 0–9, each one character, which
            // is the count Data strips.
            Random r = new Random(Environment.TickCount);
            String toreturn = "";
            for (int i = 0; i < 8; i++)
            {
                toreturn += r.Next(10).ToString();
            }
            return toreturn;
        }
    }
}
