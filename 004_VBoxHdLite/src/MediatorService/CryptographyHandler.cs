/*
 * Encrypts and decrypts data with Triple DES, using a fixed base key whose leading bytes are
 * replaced by a short key part. EncryptData draws that part at random and returns it beside the
 * ciphertext. DecryptData takes the same part back to rebuild the full key, so the two sides share
 * only the part and the fixed IV.
 */
using Melmevo.Core;
using System.Linq;
using System.Security.Cryptography;

namespace VBoxHdLite.MediatorService
{
    public class CryptographyHandler : ICryptographyHandler
    {
        private readonly TripleDESEncryption _encryptionProvider;
        private readonly RandomWrapper _random;

        public CryptographyHandler(TripleDESEncryption encryptionProvider, RandomWrapper random)
        {
            _encryptionProvider = encryptionProvider;
            _random = random;
        }

        /// <summary>
        /// Triple DES key
        /// </summary>
        private byte[] TRIPLEDES_KEY
        {
            // Returns a new array on each read, so overwriting its leading bytes for one call
            // leaves the base key unchanged for later calls.
            get
            {
                return new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 };
            }
        }
        /// <summary>
        /// Triple DES IV
        /// </summary>
        private byte[] TRIPLEDES_IV
        {
            get
            {
                return new byte[] { 0x57, 0x51, 0xC7, 0x65, 0xB4, 0xF6, 0xEF, 0x63 };
            }
        }


        public byte[] DecryptData(byte[] partialKey, byte[] data)
        {
            var tripleDesKey = TRIPLEDES_KEY;
            // Copies only as many bytes as both arrays hold. For example, a 4-byte part replaces
            // key bytes 0 to 3, and the remaining bytes stay as in the base key.
            for (int i = 0; i < partialKey.Length && i < tripleDesKey.Length; i++)
            {
                tripleDesKey[i] = partialKey[i];
            }
            return _encryptionProvider.Decrypt(data, tripleDesKey, TRIPLEDES_IV);
        }

        public (byte[] keyPart, byte[] encryptedData) EncryptData(ushort partialKeyLength, byte[] data)
        {
            var partialKey = GenerateTripleDesKey(partialKeyLength);
            // Only the random leading bytes are returned, because the rest of the key is the fixed
            // base key.
            var partialKeyPart = partialKey.Take(partialKeyLength).ToArray();
            var encryptedData = _encryptionProvider.Encrypt(data, partialKey, TRIPLEDES_IV);
            return (partialKeyPart, encryptedData);
        }

        private byte[] GenerateTripleDesKey(uint keyPartLength)
        {
            var tripleDesKey = TRIPLEDES_KEY;
            var partialKey = new byte[keyPartLength];
            _random.NextBytes(partialKey);
            for (int i = 0; i < partialKey.Length; i++)
            {
                tripleDesKey[i] = partialKey[i];
            }
            return tripleDesKey;
        }
    }
}
