using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Libs.LDAP.Core
{
    internal static class Utils
    {
        public static bool Any<T>(IEnumerable<T> source, Verify<T> predicate)
        {
            return source.Any(o => predicate(o));
        }

        public static T SingleOrDefault<T>(IEnumerable<T> source, Verify<T> predicate)
        {
            return source.SingleOrDefault(o => predicate(o));
        }

        /// <summary>
        /// Reads a BER length in short form (one octet below 0x80) or long form (0x80 plus the
        /// count of the octets that follow, e.g. 0x82 0x01 0x00 is 256). lengthBytes are the octets
        /// as read. The end of the stream, the indefinite form or a length above int.MaxValue gives -1.
        /// </summary>
        public static int BerLengthToInt(Stream stream, out byte[] lengthBytes, out int count)
        {
            int first = stream.ReadByte();
            lengthBytes = new byte[1 + (first < 0x80 ? 0 : first & 0x7F)];
            lengthBytes[0] = (byte)first;
            count = 1;
            if (first < 0x80) return first;
            long length = 0;
            for (; count < lengthBytes.Length; count++)
            {
                int b = stream.ReadByte();
                if (b < 0) return -1;
                lengthBytes[count] = (byte)b;
                length = (length << 8) | (byte)b;
                if (length > int.MaxValue) return -1;
            }
            return count == 1 ? -1 : (int)length;
        }
    }
}
