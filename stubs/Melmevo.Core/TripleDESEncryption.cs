// Replacement written for this project: the outside Melmevo.Core library cannot be had.
using System.Security.Cryptography;

namespace Melmevo.Core
{
    /// <summary>
    /// Triple DES in CBC mode with PKCS7 padding, the key and IV given by the caller.
    /// </summary>
    public class TripleDESEncryption
    {
        public byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            using var tripleDes = Create(key);
            return tripleDes.EncryptCbc(data, iv, PaddingMode.PKCS7);
        }

        /// <summary>
        /// Throws <see cref="CryptographicException"/> when the key or IV does not match the data.
        /// </summary>
        public byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            using var tripleDes = Create(key);
            return tripleDes.DecryptCbc(data, iv, PaddingMode.PKCS7);
        }

        private static TripleDES Create(byte[] key)
        {
            var tripleDes = TripleDES.Create();
            tripleDes.Key = key;
            return tripleDes;
        }
    }
}
