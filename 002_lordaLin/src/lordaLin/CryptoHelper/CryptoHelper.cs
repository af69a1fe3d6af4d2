/*
 * Reads and writes files holding UTF-8 text sealed with Windows DPAPI in machine scope, so any
 * account on the same computer can unseal them but another computer cannot. TrySave creates the
 * folder, encrypts the text and overwrites the file; TryLoad reads the bytes, decrypts them and
 * decodes the text. Both calls must be given the same entropy bytes, or the load fails. Any
 * exception is logged and turned into a false return instead of being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lordaLin.CryptoHelper
{
    /// <summary>
    /// DPAPI envelope for helper-owned protected files, using machine scope.
    /// </summary>
    public static class CryptoHelper
    {
        // UTF-8 bytes are part of the on-disk format. Never make this derived from a
        // non-UTF-8 runtime encoding.
        public static readonly byte[] EncryptEntropyKey =
            Encoding.UTF8.GetBytes("ENTROPY_KEY_PLACEHOLDER");

        public static bool TryLoad(string path, byte[] entropy, out string json)
        {
            // Set before anything can fail, so every false return leaves json as an empty string.
            json = string.Empty;
            try
            {
                // A missing file returns false without writing a log entry, unlike a read or
                // decrypt failure.
                if (!File.Exists(path)) return false;
                byte[] cipher = File.ReadAllBytes(path);
                byte[] plain = ProtectedData.Unprotect(
                    cipher, entropy, DataProtectionScope.LocalMachine);
                json = Encoding.UTF8.GetString(plain);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("ProtectedJsonFile load failed. Path={0}, Error={1}", path, ex.Message);
                return false;
            }
        }

        public static bool TrySave(string path, string json, byte[] entropy)
        {
            try
            {
                // Creating a folder that already exists does nothing, so this step is safe to run
                // on every save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] plain = Encoding.UTF8.GetBytes(json);
                byte[] cipher = ProtectedData.Protect(
                    plain, entropy, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(path, cipher);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("ProtectedJsonFile save failed. Path={0}, Error={1}", path, ex.Message);
                return false;
            }
        }
    }
}
