namespace Libs.LDAP.Core
{
    /// <summary>
    /// One BER identifier octet: the class in the two high bits, the constructed flag in bit 5 and
    /// the number in the five low bits. For example, 0x60 is the constructed application tag 0.
    /// </summary>
    public class Tag
    {
        public TagClass Class { get; }
        public bool IsConstructed { get; }
        public byte Number { get; }

        public Tag(TagClass tagClass, bool isConstructed, byte number)
        {
            Class = tagClass;
            IsConstructed = isConstructed;
            Number = number;
        }

        public static Tag Parse(byte tagByte)
        {
            return new Tag((TagClass)(tagByte >> 6), (tagByte & 0x20) != 0, (byte)(tagByte & 0x1F));
        }

        public byte GetTagByte()
        {
            return (byte)(((byte)Class << 6) | (IsConstructed ? 0x20 : 0) | Number);
        }
    }
}
