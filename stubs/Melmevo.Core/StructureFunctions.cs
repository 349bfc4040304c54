// Replacement written for this project: the outside Melmevo.Core library cannot be had.
using System.Runtime.InteropServices;

namespace Melmevo.Core
{
    public static class StructureFunctions
    {
        /// <summary>
        /// Builds a structure of type <paramref name="type"/> from its marshalled bytes.
        /// </summary>
        public static object Create(byte[] bytes, Type type)
        {
            if (bytes.Length < Marshal.SizeOf(type))
            {
                throw new ArgumentException($"{bytes.Length} bytes are too few for {type.Name} ({Marshal.SizeOf(type)} bytes).", nameof(bytes));
            }

            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
