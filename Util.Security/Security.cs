/*
 * Encrypts strings to Base64 text and decrypts them back with a caller-supplied Rijndael instance,
 * using a key derived once in the constructor and a fixed IV shared by both directions. Encode and
 * Decode undo each other only while the key, IV and the instance's mode and padding stay the same,
 * and each logs and returns its input unchanged on failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Melravia.PureAccess.ADPod.Common;

namespace Util.Security
{
    /// <summary>
    /// Security Manager class to handle Encryption and Decryption
    /// of sensitive data.
    /// </summary>
    public class Security
    {
        /// <summary>
        /// Set once by InitializeSecurityManager and reused for every encryptor and decryptor, so
        /// text encoded by one instance decodes in another only when both derive the same values.
        /// </summary>
        private byte[] key;
        private byte[] iv;
        private readonly RijndaelManaged symmetricKey;

        public Security(RijndaelManaged rijndaelManaged)
        {
            symmetricKey = rijndaelManaged;
            InitializeSecurityManager();
        }

        /// <summary>
        /// Initialize the key and the Initialization vectors.
        /// </summary>
        private void InitializeSecurityManager()
        {
            var salt = "<SALT_PLACEHOLDER>";
            var pwd = "<PASSWORD_PLACEHOLDER>";

            // A 32-byte key means 256 bits, and the 16-byte IV fits only a 128-bit block size, so
            // any other block size set on the instance makes CreateEncryptor throw.
            var derivedKey = new Rfc2898DeriveBytes(pwd, Encoding.ASCII.GetBytes(salt));
            key = derivedKey.GetBytes(32);
            iv = new byte[] { 1, 17, 36, 89, 136, 35, 99, 135, 153, 5, 17, 64, 84, 18, 103, 51 };
        }

        public string Encode(string input)
        {
            try
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var encryptor = this.symmetricKey.CreateEncryptor(key, iv);

                byte[] outBytes;
                //Encrypt the given input here.
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(inputBytes, 0, inputBytes.Length);
                        // Writes the padded last block, which is lost without this call; with the
                        // default PKCS7 padding a 5-byte input becomes 16 bytes, or 24 Base64
                        // characters.
                        csEncrypt.FlushFinalBlock();
                        outBytes = msEncrypt.ToArray();
                    }
                }
                //Return an encrypted string.
                return Convert.ToBase64String(outBytes);
            }
            catch (Exception ex)
            {
                LogUtil.Error("Failed to Encode String.", ex);
            }
            // Reached only after a failure, so callers cannot tell unencrypted text from real
            // output; a null input comes back as null.
            return input;
        }

        public string Decode(string input)
        {
            try
            {
                var inputBytes = Convert.FromBase64String(input);
                var decryptor = this.symmetricKey.CreateDecryptor(key, iv);

                byte[] fromEncrypt;

                using (var msDecrypt = new MemoryStream(inputBytes))
                {
                    using (var fromEncryptStream = new MemoryStream())
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (BinaryReader srDecrypt = new BinaryReader(csDecrypt))
                            {
                                //Read the decrypted bytes from the decrypting stream
                                //and place them in a string.
                                var buffer = new byte[64];
                                int read;
                                // Copies plaintext in 64-byte chunks until Read returns 0; padding
                                // is stripped at the end, and a wrong key or damaged data throws
                                // here.
                                while ((read = srDecrypt.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    fromEncryptStream.Write(buffer, 0, read);
                                }

                                fromEncrypt = fromEncryptStream.ToArray();
                            }
                        }
                    }
                }

                return Encoding.UTF8.GetString(fromEncrypt);

            }
            catch (Exception ex)
            {
                LogUtil.Error("Failed to Decode Encrypted String.", ex);
            }
            // Input that is not Base64 or fails to decrypt is returned as is.
            return input;
        }
    }
}
