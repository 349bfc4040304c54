// Replacement written for this project: the outside library cannot be had.
namespace VBoxHdLite
{
    /// <summary>
    /// Encrypts the settings payload with a random key part and decrypts it with the key part stored
    /// beside it (implemented by VBoxHdLite.MediatorService.CryptographyHandler).
    /// </summary>
    public interface ICryptographyHandler
    {
        byte[] DecryptData(byte[] partialKey, byte[] data);

        (byte[] keyPart, byte[] encryptedData) EncryptData(ushort partialKeyLength, byte[] data);
    }
}
