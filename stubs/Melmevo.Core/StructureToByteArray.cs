// Replacement written for this project: the outside Melmevo.Core library cannot be had.
using System.Runtime.InteropServices;

namespace Melmevo.Core
{
    public static class StructureToByteArrayExtension
    {
        /// <summary>
        /// Returns the marshalled bytes of a structure (the reverse of <see cref="StructureFunctions.Create"/>).
        /// </summary>
        public static byte[] StructureToByteArray<T>(this T structure) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }
    }
}
