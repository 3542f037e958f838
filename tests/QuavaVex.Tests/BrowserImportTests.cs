using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using QuavaVex.Util;
using Xunit;

namespace QuavaVex.Tests
{
    // I4 Chrome passwords: ImportPasswordsFromChrome reads the profile key once and hands it to Unprotect for each value.
    // The rows are saved through Database, which reads WPF's Application, so the two steps are called as the import joins them.
    public class BrowserImportTests
    {
        static object Call(string name, params object[] args) =>
            typeof(BrowserImportHandler).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void ChromePasswords_V10ValueIsReadWithTheLocalStateKey()
        {
            // Under Mono the tests' LocalApplicationData is in their own home folder: Chrome's "User Data" holds Local State beside Default.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
            Assert.Contains("quavavex-tests-home", userData);
            Directory.CreateDirectory(Path.Combine(userData, "Default"));
            try
            {
                var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                var encryptedKey = Encoding.ASCII.GetBytes("DPAPI").Concat(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser)).ToArray();
                File.WriteAllText(Path.Combine(userData, "Local State"), "{\"os_crypt\":{\"encrypted_key\":\"" + Convert.ToBase64String(encryptedKey) + "\"}}");

                var nonce = Enumerable.Range(100, 12).Select(i => (byte)i).ToArray();
                var gcm = new GcmBlockCipher(new AesEngine());
                gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));
                var plain = Encoding.UTF8.GetBytes("pässword");
                var sealedText = new byte[gcm.GetOutputSize(plain.Length)];
                gcm.DoFinal(sealedText, gcm.ProcessBytes(plain, 0, plain.Length, sealedText, 0));
                var value = Encoding.ASCII.GetBytes("v10").Concat(nonce).Concat(sealedText).ToArray();

                var profileKey = (byte[])Call("ChromeKey");
                Assert.Equal("pässword", Call("Unprotect", value, profileKey));
                // A value whose tag does not match stays skipped, and so does one of the app-bound "v20" kind.
                value[value.Length - 1] ^= 1;
                Assert.Null(Call("Unprotect", value, profileKey));
                Assert.Null(Call("Unprotect", Encoding.ASCII.GetBytes("v20").Concat(sealedText).ToArray(), profileKey));
                // Older values without a prefix are still DPAPI blobs.
                Assert.Equal("old", Call("Unprotect", ProtectedData.Protect(Encoding.UTF8.GetBytes("old"), null, DataProtectionScope.CurrentUser), profileKey));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(userData)), true);
            }
        }
    }
}
