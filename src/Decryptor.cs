/*
 * Decrypts a base64 license key with a passphrase and returns the recovered text as UTF-8. Decrypt
 * splits the decoded bytes into a salt, an IV and the ciphertext. It then passes the salt and
 * passphrase to GetKey for the Rijndael key and streams the ciphertext through a decryptor.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace LicenseKeyManager
{
    class Decryptor
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string Decrypt(string licenseKey, string passPhrase)
        {
            SymmetricAlgorithm algorithm = new RijndaelManaged();

            // Expected layout: 16 salt bytes, then the IV, then the ciphertext, so the two reads
            // below must keep this order.
            byte[] bytes = Convert.FromBase64String(licenseKey);
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            {
                byte[] rgbSalt = new byte[16];
                // The IV length comes from the algorithm's default IV, which is 16 bytes for
                // Rijndael's default 128-bit block.
                byte[] rgbIV = new byte[algorithm.IV.Length];
                memoryStream.Read(rgbSalt, 0, rgbSalt.Length);
                memoryStream.Read(rgbIV, 0, rgbIV.Length);
                // Key and IV must be set before CreateDecryptor, which uses the values current at
                // that call.
                algorithm.Key = GetKey(rgbSalt, passPhrase);
                algorithm.IV = rgbIV;

                using (CryptoStream cs = new CryptoStream(memoryStream,      
                 algorithm.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    byte[] tempBytes = new byte[256];
                    int i = 0;
                    using (MemoryStream plainTextStream = new MemoryStream())
                    {
                        do
                        {
                            // The loop ends when Read returns 0 at the end of the stream.
                            i = cs.Read(tempBytes, 0, 256);
                            plainTextStream.Write(tempBytes, 0, i);
                        } while (i > 0);
                        cs.Close();
                        byte[] plainText = plainTextStream.ToArray();
                        plainTextStream.Close();
                        return Encoding.UTF8.GetString(plainText);
                    }
                }
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        private byte[] GetSalt()
        {
            RandomNumberGenerator gen = RandomNumberGenerator.Create();
            byte[] salt = new byte[16];
            gen.GetNonZeroBytes(salt);
            return salt;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        private byte[] GetKey(byte[] salt, string passPhrase)
        {
            // Sixteen bytes gives a 128-bit key, and the same passphrase and salt always derive
            // the same key.
            int keySize = 16;
            PasswordDeriveBytes keyGenerator = new PasswordDeriveBytes(passPhrase, salt);
            keyGenerator.IterationCount = 5;
            byte[] key = keyGenerator.GetBytes(keySize);
            return key;
        }
    }
}
