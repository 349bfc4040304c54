using System.Security.Cryptography;
using Melmevo.Core;
using VBoxHdLite.MediatorService;

namespace VBoxHdLite.Tests
{
    public class CryptographyHandlerTests
    {
        private readonly CryptographyHandler _handler = new CryptographyHandler(new TripleDESEncryption(), new RandomWrapper());
        private readonly byte[] _data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();

        [Fact]
        public void DataDecryptsWithItsKeyPart()
        {
            var (keyPart, encrypted) = _handler.EncryptData(4, _data);

            Assert.Equal(4, keyPart.Length);
            Assert.NotEqual(_data, encrypted.Take(_data.Length));
            Assert.Equal(_data, _handler.DecryptData(keyPart, encrypted));
        }

        [Fact]
        public void AnotherKeyPartDoesNotGiveTheData()
        {
            var (keyPart, encrypted) = _handler.EncryptData(4, _data);
            keyPart[0] ^= 0xFF;

            byte[] decrypted = null;
            try
            {
                decrypted = _handler.DecryptData(keyPart, encrypted);
            }
            catch (CryptographicException)
            {
            }

            Assert.NotEqual(_data, decrypted);
        }
    }
}
