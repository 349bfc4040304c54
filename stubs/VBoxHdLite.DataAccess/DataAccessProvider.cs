// Replacement written for this project: the outside library cannot be had.
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using Melmevo.Core;

namespace VBoxHdLite.DataAccess
{
    public interface IDataAccessProvider
    {
        /// <summary>
        /// Reads a configuration image (.rlc) file; null when it is missing or not a valid image.
        /// Its metadata can be read without decrypting the payload.
        /// </summary>
        RootEeprom? LoadFromFile(string path);
    }

    public class DataAccessProvider : IDataAccessProvider
    {
        public DataAccessProvider(IFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        protected IFileSystem FileSystem { get; }

        public RootEeprom? LoadFromFile(string path)
        {
            if (!FileSystem.File.Exists(path))
            {
                return null;
            }
            return LoadFromByteArray(FileSystem.File.ReadAllBytes(path));
        }

        /// <summary>
        /// The image in <paramref name="bytes"/>; null unless its size, file type, payload length and
        /// payload checksum are right.
        /// </summary>
        protected static RootEeprom? LoadFromByteArray(byte[] bytes)
        {
            if (bytes == null || bytes.Length != Marshal.SizeOf<RootEeprom>())
            {
                return null;
            }

            var root = (RootEeprom)StructureFunctions.Create(bytes, typeof(RootEeprom));
            var header = root.Header;
            if (header.type != FileTypeEnum.RLConfig || header.payLoadLength > RootEeprom.PayloadSlotLength
                || header.payLoadChecksum != PayloadChecksum(root.GetEncryptedPayload()))
            {
                return null;
            }
            return root;
        }

        protected static ushort PayloadChecksum(byte[] encryptedPayload)
        {
            return (ushort)VideoVboxConfigCreator.Checksum.Calculate(new List<byte>(encryptedPayload), (uint)encryptedPayload.Length, 4129u, 0);
        }
    }
}
