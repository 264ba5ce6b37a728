using System;
using System.IO;

namespace Libs.LDAP.Core
{
    /// <summary>
    /// An LDAPMessage: a SEQUENCE whose first child is the message id and whose second is the
    /// protocol operation.
    /// </summary>
    public class LdapPacket : LdapAttribute, IDisposable
    {
        public LdapPacket(int messageId) : base(new Tag(TagClass.Universal, true, (byte)UniversalDataType.Sequence))
        {
            ChildAttributes.Add(new LdapAttribute(UniversalDataType.Integer, messageId));
        }

        public LdapPacket(Tag tag) : base(tag)
        {
        }

        public int MessageId
        {
            get { return ChildAttributes[0].GetValue<int>(); }
        }

        /// <summary>
        /// Reads one whole message. Gives false when the stream ends before or inside it.
        /// </summary>
        public static bool TryParsePacket(Stream stream, out LdapPacket packet)
        {
            packet = null;
            int tagByte = stream.ReadByte();
            if (tagByte < 0) return false;
            int length = Utils.BerLengthToInt(stream, out _, out _);
            if (length < 0) return false;
            byte[] content = new byte[length];
            for (int read = 0, count; read < length; read += count)
            {
                count = stream.Read(content, read, length - read);
                if (count == 0) return false;
            }
            packet = new LdapPacket(Tag.Parse((byte)tagByte));
            packet.ChildAttributes.AddRange(ParseAttributes(content, 0, length));
            return true;
        }

        public void Dispose()
        {
            ChildAttributes.Clear();
        }
    }
}
