/*
 * Passphrase-based symmetric encryption for settings text. The string overloads wrap the byte
 * overloads with UTF-8 and Base64 conversion, and the byte overloads derive a Rijndael key and IV
 * from the passphrase and a fixed salt, then pass the data through a CryptoStream. A value
 * round-trips only when encrypt and decrypt get the same passphrase and padding mode; ReadConfig
 * uses DecryptData(string, string) for the password setting.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace AcServerWatcher
{
    public static class MainMod
    {

        //ENCRYPT DATA TO BASE64 STRING
        public static string EncryptData(string data, string password)
        {
            // Null or empty text gives an empty string rather than reaching the byte overload,
            // which throws on a zero-length array.
            if (data == null || data.Length == 0)
            {
                return "";
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // ISO10126 fills the last block with random bytes ahead of a length byte, so the same
            // text can encrypt to different Base64 each time.
            byte[] encryptedData = EncryptData(Encoding.UTF8.GetBytes(data), password,
                                               PaddingMode.ISO10126);
            return Convert.ToBase64String(encryptedData);

        }

        //DECRYPT DATA FROM BASE64 STRING
        public static string DecryptData(string data, string password)
        {
            if (data == null || data.Length == 0)
            {
                return "";
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // Non-Base64 input throws FormatException here, before any decryption.
            byte[] dataToDecrypt = Convert.FromBase64String(data);

            byte[] decryptedData = DecryptData(dataToDecrypt, password, PaddingMode.ISO10126);

            return Encoding.UTF8.GetString(decryptedData);
        }

        //ENCRYPT DATA
        public static byte[] EncryptData(byte[] data, string password, PaddingMode paddingMode)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            PasswordDeriveBytes passwordBytes =
                new PasswordDeriveBytes(password, Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"));

            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.Padding = paddingMode;

            // Two successive GetBytes(16) calls on one deriver give consecutive bytes, the first
            // 16 as a 128-bit key and the next 16 as the IV; DecryptData takes them in the same
            // order, which is what lets its output match.
            ICryptoTransform transform = rijndaelManaged.CreateEncryptor(passwordBytes.GetBytes(16),
                                                                         passwordBytes.GetBytes(16));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform,
                                                                    CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded last block, so ToArray must come after it
                    // or the output would lack that block.
                    cryptoStream.FlushFinalBlock();

                    return memoryStream.ToArray();
                }
            }
        }

        //DECRYPT DATA
        public static byte[] DecryptData(byte[] data, string password, PaddingMode paddingMode)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            PasswordDeriveBytes passwordBytes =
                new PasswordDeriveBytes(password, Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"));

            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.Padding = paddingMode;

            ICryptoTransform transform = rijndaelManaged.CreateDecryptor(passwordBytes.GetBytes(16),
                                                                         passwordBytes.GetBytes(16));

            using (MemoryStream memoryStream = new MemoryStream(data))
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform,
                                                                    CryptoStreamMode.Read))
                {
                    // Ciphertext is whole blocks plus padding, so the plaintext never exceeds
                    // data.Length; for example, 5 bytes of text encrypt to one 16-byte block, and
                    // a count of 5 trims the 16-byte buffer to 5.
                    byte[] decryptedData = new byte[data.Length];
                    int decryptedCount = cryptoStream.Read(decryptedData, 0, decryptedData.Length);

                    if (decryptedCount < decryptedData.Length)
                    {
                        byte[] output = new byte[decryptedCount];
                        Buffer.BlockCopy(decryptedData, 0, output, 0, decryptedCount);
                        return output;
                    }
                    else
                    {
                        return decryptedData;
                    }
                }
            }
        }
    }
}
