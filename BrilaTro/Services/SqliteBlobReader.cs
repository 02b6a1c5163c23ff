/*
 * Turns a value read from SQLite into a byte[] or null. Empty input, unparseable text and
 * unrecognized types all yield null, so callers only need a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrilaTro.Services
{
    /// <summary>
    /// Normalizes SQLite BLOB values from different providers/connection states
    /// (byte arrays, base64 text, byte sequences or one-dimensional arrays).
    /// </summary>
    public static class SqliteBlobReader
    {
        public static byte[] ToByteArray(object value)
        {
            if (value == null || value is DBNull)
                return null;

            // An empty array becomes null; a non-empty array is returned as the same instance.
            if (value is byte[] b)
                return b.Length == 0 ? null : b;

            if (value is string s)
            {
                var trimmed = (s ?? string.Empty).Trim();
                if (trimmed.Length == 0)
                    return null;
                try
                {
                    // String values are read as base64; text that is not valid base64 yields null.
                    return Convert.FromBase64String(trimmed);
                }
                catch
                {
                    return null;
                }
            }

            if (value is IEnumerable<byte> enumerable && !(value is string))
            {
                var bytes = enumerable as byte[] ?? enumerable.ToArray();
                return bytes.Length == 0 ? null : bytes;
            }

            // Any other one-dimensional array is converted element by element with Convert.ToByte,
            // which throws OverflowException for values outside 0–255; this path has no catch.
            if (value is Array arr && arr.Rank == 1)
            {
                var len = arr.Length;
                if (len == 0)
                    return null;
                var bytes = new byte[len];
                for (var i = 0; i < len; i++)
                    bytes[i] = Convert.ToByte(arr.GetValue(i));
                return bytes;
            }

            return null;
        }

        /// <summary>
        /// Only effect is mapping null or empty arrays to null.
        /// </summary>
        public static byte[] Normalize(byte[] value)
        {
            return ToByteArray(value);
        }
    }
}
