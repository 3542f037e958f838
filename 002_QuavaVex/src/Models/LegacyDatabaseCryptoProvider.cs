using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuavaVex.Util;
using NLog;

namespace QuavaVex.Models
{
    public class LegacyDatabaseCryptoProvider
    {
        private static Logger _logger = LogManager.GetLogger(nameof(LegacyDatabaseCryptoProvider));
        private static byte[] keyRawData = Encoding.ASCII.GetBytes("LEGACY_KEY_DATA_PLACEHOLDER");
        public static uint MachineCustomKeyData { get; set; }
        public static byte[] Decrypt(byte[] encryptedBytes)
        {
            byte[] decryptedByte = null;
            byte[] hashedSecretKey;
            //Get Custom Key
            using (MD5CryptoServiceProvider hashMD5Provider = new MD5CryptoServiceProvider())
            {
                if (MachineCustomKeyData == 0)
                {
                    if (Win32API.GetVolumeInformation(@"c:\", null, 0, out uint machineVolumeID, out uint maxComponentLength, out uint fileSystemFlags, null, 0))
                    {
                        MachineCustomKeyData = machineVolumeID;
                    }
                }
                byte[] tempBytes = BitConverter.GetBytes(MachineCustomKeyData).Concat(keyRawData).ToArray();
                hashedSecretKey = hashMD5Provider.ComputeHash(tempBytes);
            }

            using (var rc2CryptoProvider = new RC2CryptoServiceProvider())
            {
                //Get the key and IV by using MD5 hashed custom key
                rc2CryptoProvider.Key = hashedSecretKey.Take(5).ToArray();
                rc2CryptoProvider.IV = hashedSecretKey.Skip(5).Take(8).ToArray();

                rc2CryptoProvider.Mode = CipherMode.CBC;
                rc2CryptoProvider.EffectiveKeySize = 40;
                var transform = rc2CryptoProvider.CreateDecryptor();
                using (var decryptStream = new MemoryStream(encryptedBytes))
                {
                    using (var cryptoStream = new CryptoStream(decryptStream, transform, CryptoStreamMode.Read))
                    {
                        try
                        {
                            using (var decryptReader = new StreamReader(cryptoStream))
                            {
                                string decrypted = decryptReader.ReadToEnd();
                                decryptedByte = Encoding.Default.GetBytes(decrypted);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Unexpected encrypted data format.");
                            decryptedByte = null;
                        }
                    }
                }
                rc2CryptoProvider.Clear();
            }
            return decryptedByte;
        }
    }
}
