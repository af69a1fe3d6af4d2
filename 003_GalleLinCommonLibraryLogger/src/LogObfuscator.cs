/*
 * Turns each log line into a reversible text record and back again. Encoding takes a 16-byte nonce
 * and XORs the UTF-8 bytes with a keystream of SHA-256 blocks, each hashed from a fixed key, the
 * nonce and a block counter. It then emits the prefix, the Base64 nonce, a colon and the Base64
 * payload. Decoding splits the record at the first colon after the prefix, rebuilds the same
 * keystream from the embedded nonce and XORs again, because XOR with the same stream undoes
 * itself. The only shared state is the nonce counter, which is incremented atomically.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GalleLin.CommonLibrary.Logger
{
    public static class LogObfuscator
    {
        /// <summary>
        /// The prefix contains colons of its own, which is why TryDecodeRecord looks for its
        /// separator only after Prefix.Length.
        /// </summary>
        public const String Prefix = "NSSLOG1:v1:";

        /// <summary>
        /// Both encoding and decoding demand exactly this length, so a record whose nonce decodes
        /// to any other length is rejected.
        /// </summary>
        private const Int32 NonceSize = 16;
        /// <summary>
        /// This is the SHA-256 output length, so each keystream block covers 32 bytes of input.
        /// </summary>
        private const Int32 Sha256Size = 32;

        /// <summary>
        /// BuildKey joins these four strings with colons and hashes them, so changing any of them
        /// makes existing records undecodable.
        /// </summary>
        private const String SecretPart1 = "NSS-LOG";
        private const String SecretPart2 = "OBFUSCATION-V1";
        private const String CompanyName = "GalleLinurity";
        private const String VersionSalt = "2026-07";

        /// <summary>
        /// The counter fills nonce bytes 12-15, so two nonces created in the same clock tick by one
        /// process still differ.
        /// </summary>
        private static Int32 s_nonceCounter;

        public static Boolean IsEncodedRecord(String record)
        {
            return record != null &&
                record.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// A fresh nonce is drawn on each call, so encoding the same text twice gives two different
        /// records.
        /// </summary>
        public static Boolean TryEncodeRecord(
            String plainText,
            out String encodedRecord)
        {
            return TryEncodeRecordWithNonce(
                plainText,
                CreateNonce(),
                out encodedRecord);
        }

        /// <summary>
        /// Null text is encoded as empty, which yields the prefix, the nonce, a colon and an empty
        /// payload.
        /// </summary>
        public static Boolean TryEncodeRecordWithNonce(
            String plainText,
            Byte[] nonce,
            out String encodedRecord)
        {
            // The out value is assigned before validation, so a false result still leaves it
            // non-null.
            encodedRecord = String.Empty;

            if (nonce == null || nonce.Length != NonceSize)
            {
                return false;
            }

            Byte[] plainBytes = Encoding.UTF8.GetBytes(plainText ?? String.Empty);

            if (!TryXorPayload(plainBytes, nonce, out Byte[] encodedBytes))
            {
                return false;
            }

            // For example, a 16-byte nonce becomes 24 Base64 characters and a 20-byte message
            // becomes 28.
            encodedRecord =
                Prefix + Convert.ToBase64String(nonce) + ":" +
                Convert.ToBase64String(encodedBytes);

            return true;
        }

        public static Boolean TryDecodeRecord(
            String encodedRecord,
            out String plainText)
        {
            plainText = String.Empty;

            if (!IsEncodedRecord(encodedRecord))
            {
                return false;
            }

            // Base64 never contains a colon, so the first colon after the prefix ends the nonce.
            Int32 separatorIndex = encodedRecord.IndexOf(':', Prefix.Length);

            if (separatorIndex < 0)
            {
                return false;
            }

            String nonceBase64 =
                encodedRecord.Substring(
                    Prefix.Length,
                    separatorIndex - Prefix.Length);

            String payloadBase64 =
                encodedRecord.Substring(separatorIndex + 1);

            try
            {
                Byte[] nonce = Convert.FromBase64String(nonceBase64);

                // An empty payload is what empty text encodes to, and here it maps to zero bytes.
                Byte[] encodedBytes =
                    String.IsNullOrEmpty(payloadBase64)
                        ? Array.Empty<Byte>()
                        : Convert.FromBase64String(payloadBase64);

                // The nonce length is checked inside TryXorPayload, so a wrongly sized nonce ends
                // here with false.
                if (!TryXorPayload(encodedBytes, nonce, out Byte[] plainBytes))
                {
                    return false;
                }

                plainText = Encoding.UTF8.GetString(plainBytes);

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The layout is bytes 0-7 for the UTC file time, 8-11 for the process id and 12-15 for the
        /// counter, each in the machine byte order used by BitConverter.
        /// </summary>
        private static Byte[] CreateNonce()
        {
            Byte[] nonce = new Byte[NonceSize];

            Byte[] timeBytes = BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc());
            Buffer.BlockCopy(timeBytes, 0, nonce, 0, sizeof(Int64));

            Byte[] pidBytes = BitConverter.GetBytes(Process.GetCurrentProcess().Id);
            Buffer.BlockCopy(pidBytes, 0, nonce, 8, sizeof(Int32));

            Byte[] counterBytes =
                BitConverter.GetBytes(Interlocked.Increment(ref s_nonceCounter));

            Buffer.BlockCopy(counterBytes, 0, nonce, 12, sizeof(Int32));

            return nonce;
        }

        /// <summary>
        /// The same call both encodes and decodes. For example, 70 input bytes use blocks 0, 1 and
        /// 2 to cover 32, 32 and 6 bytes.
        /// </summary>
        private static Boolean TryXorPayload(
            Byte[] input,
            Byte[] nonce,
            out Byte[] output)
        {
            output = Array.Empty<Byte>();

            if (nonce == null || nonce.Length != NonceSize || input == null)
            {
                return false;
            }

            // The key is re-derived by hashing on every call rather than cached.
            Byte[] key = BuildKey();

            output = new Byte[input.Length];

            UInt32 blockIndex = 0;
            Int32 offset = 0;

            while (offset < input.Length)
            {
                Byte[] streamBlock =
                    BuildStreamBlock(key, nonce, blockIndex++);

                Int32 chunkLength =
                    Math.Min(Sha256Size, input.Length - offset);

                for (Int32 index = 0; index < chunkLength; index++)
                {
                    output[offset + index] =
                        (Byte)(input[offset + index] ^ streamBlock[index]);
                }

                offset += chunkLength;
            }

            return true;
        }

        /// <summary>
        /// The result is 32 bytes and identical on every call, since the hashed material is
        /// constant.
        /// </summary>
        private static Byte[] BuildKey()
        {
            String material =
                SecretPart1 + ":" +
                SecretPart2 + ":" +
                CompanyName + ":" +
                VersionSalt;

            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(
                    Encoding.UTF8.GetBytes(material));
            }
        }

        /// <summary>
        /// Each block hashes 52 bytes: the 32-byte key, the 16-byte nonce and the 4-byte index. A
        /// distinct index per chunk gives each 32-byte chunk its own stream bytes.
        /// </summary>
        private static Byte[] BuildStreamBlock(
            Byte[] key,
            Byte[] nonce,
            UInt32 blockIndex)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(key, 0, key.Length);
                stream.Write(nonce, 0, nonce.Length);

                Byte[] blockBytes = BitConverter.GetBytes(blockIndex);
                stream.Write(blockBytes, 0, blockBytes.Length);

                using (SHA256 sha256 = SHA256.Create())
                {
                    return sha256.ComputeHash(stream.ToArray());
                }
            }
        }
    }
}
