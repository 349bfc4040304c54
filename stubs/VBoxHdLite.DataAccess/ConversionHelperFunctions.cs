// Replacement written for this project: the outside library cannot be had.
using System.Reflection;
using System.Runtime.InteropServices;

namespace VBoxHdLite.DataAccess
{
    public static class ConversionHelperFunctions
    {
        /// <summary>
        /// Returns the fixed array length (MarshalAs SizeConst) of a field of a marshalled structure.
        /// </summary>
        public static int GetMarshalArrayLength<TStruct>(string fieldName)
        {
            var field = typeof(TStruct).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new ArgumentException($"{typeof(TStruct).Name} has no field {fieldName}.", nameof(fieldName));
            var marshalAs = field.GetCustomAttribute<MarshalAsAttribute>();
            if (marshalAs == null || marshalAs.Value != UnmanagedType.ByValArray)
            {
                throw new ArgumentException($"{typeof(TStruct).Name}.{fieldName} is not a fixed-length array.", nameof(fieldName));
            }
            return marshalAs.SizeConst;
        }

        /// <summary>
        /// Cuts <paramref name="values"/> to the fixed length of the field, or fills it up with <paramref name="pad"/>.
        /// </summary>
        public static TElem[] FitToMarshaledArray<TStruct, TElem>(string fieldName, TElem[] values, TElem pad)
        {
            var length = GetMarshalArrayLength<TStruct>(fieldName);
            var result = new TElem[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = values != null && i < values.Length ? values[i] : pad;
            }
            return result;
        }

        /// <summary>
        /// UTF-8 bytes of <paramref name="text"/> in an array of <paramref name="length"/> bytes, zero filled.
        /// </summary>
        internal static byte[] ToFixedBytes(string text, int length)
        {
            var result = new byte[length];
            var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            Array.Copy(bytes, result, Math.Min(bytes.Length, length));
            return result;
        }
    }
}
