/*
 * Represents BER elements as LDAP uses them, and converts them between byte arrays and objects.
 * Constructors build an element from an LDAP operation, a universal type or a context tag, and
 * encode the given value into content octets. GetBytes serialises the element, recursing through
 * ChildAttributes for constructed elements. ParseAttributes walks a buffer the other way,
 * recursing into the content of each constructed element. GetValue and ToString turn primitive
 * content back into int, bool or text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Libs.LDAP.Core
{
    /// <summary>
    /// One BER element. A constructed element holds its children in ChildAttributes; a primitive
    /// one holds its content octets in Value.
    /// </summary>
    public class LdapAttribute
    {
        public Tag Tag { get; }
        /// <summary>
        /// Starts empty, so a constructed element, or one built from a Tag alone, encodes zero
        /// content octets.
        /// </summary>
        public byte[] Value { get; protected set; } = new byte[0];
        public List<LdapAttribute> ChildAttributes { get; } = new List<LdapAttribute>();

        /// <summary>
        /// Null unless the tag is of the application class.
        /// </summary>
        public LdapOperation? LdapOperation
        {
            // The tag number is read as an LdapOperation, so a SearchRequest tag yields
            // LdapOperation.SearchRequest.
            get { return Tag.Class == TagClass.Application ? (LdapOperation?)Tag.Number : null; }
        }

        public LdapAttribute(Tag tag)
        {
            Tag = tag;
        }

        /// <summary>
        /// Application tags are always marked constructed, because an LDAP operation carries its
        /// fields as children.
        /// </summary>
        public LdapAttribute(LdapOperation operation) : this(new Tag(TagClass.Application, true, (byte)operation))
        {
        }

        /// <summary>
        /// Universal and context tags built here are primitive, so their value goes into Value and
        /// ChildAttributes is ignored by GetBytes.
        /// </summary>
        public LdapAttribute(UniversalDataType dataType, object value) : this(new Tag(TagClass.Universal, false, (byte)dataType))
        {
            Value = Encode(value);
        }

        public LdapAttribute(byte contextTag, object value) : this(new Tag(TagClass.Context, false, contextTag))
        {
            Value = Encode(value);
        }

        /// <summary>
        /// Integers and enumerated values come back as int, booleans as bool and anything else as
        /// UTF-8 text, then are converted to T: an ENUMERATED 49 read as string gives "49".
        /// </summary>
        public T GetValue<T>()
        {
            // Convert.ChangeType throws if the decoded object cannot become T, for example text
            // that is not a number read as int.
            return (T)Convert.ChangeType(GetValue(), typeof(T));
        }

        private object GetValue()
        {
            if (Tag.Class == TagClass.Universal)
            {
                switch ((UniversalDataType)Tag.Number)
                {
                    case UniversalDataType.Boolean:
                        // Any nonzero first octet is true; empty content is false.
                        return Value.Length > 0 && Value[0] != 0;
                    case UniversalDataType.Integer:
                    case UniversalDataType.Enumerated:
                        // Starting at -1 sign-extends a leading octet of 0x80 or above: FF 38
                        // gives (-1<<8)|0xFF = -1, then (-1<<8)|0x38 = -200. Empty content gives
                        // 0.
                        long number = Value.Length > 0 && Value[0] >= 0x80 ? -1 : 0;
                        foreach (byte b in Value) number = (number << 8) | b;
                        return (int)number;
                }
            }
            return Encoding.UTF8.GetString(Value);
        }

        /// <summary>
        /// Tag, definite length (short form below 128, else long form) and content.
        /// </summary>
        public byte[] GetBytes()
        {
            // A constructed element's content is always rebuilt from its children, so changing
            // Value on one has no effect on the output.
            byte[] content = Tag.IsConstructed ? ChildAttributes.SelectMany(o => o.GetBytes()).ToArray() : Value;
            // Short form: one octet holding the length, valid only while the length is below 0x80.
            byte[] length = { (byte)content.Length };
            if (content.Length >= 0x80)
            {
                // On a little-endian host this gives the length's bytes most significant first,
                // with leading zeros dropped: 300 gives 01 2C, so the length field becomes 82 01
                // 2C.
                byte[] octets = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                length = new[] { (byte)(0x80 | octets.Length) }.Concat(octets).ToArray();
            }
            return new[] { Tag.GetTagByte() }.Concat(length).Concat(content).ToArray();
        }

        public override string ToString()
        {
            string name = Tag.Class == TagClass.Application ? LdapOperation.ToString()
                : Tag.Class == TagClass.Universal ? ((UniversalDataType)Tag.Number).ToString() : Tag.Number.ToString();
            // Primitive elements print as "Universal OctetString : text", the form the trace test
            // looks for.
            return Tag.Class + " " + name + (Tag.IsConstructed ? "" : " : " + GetValue());
        }

        /// <summary>
        /// Parses the elements that follow one another in bytes[offset..offset+length].
        /// </summary>
        public static List<LdapAttribute> ParseAttributes(byte[] bytes, int offset, int length)
        {
            var attributes = new List<LdapAttribute>();
            var stream = new MemoryStream(bytes, offset, length);
            while (stream.Position < stream.Length)
            {
                var attribute = new LdapAttribute(Tag.Parse((byte)stream.ReadByte()));
                // Reads the BER length that follows the tag octet and advances the stream past it.
                int size = Utils.BerLengthToInt(stream, out _, out _);
                // A negative length, or one that runs past the remaining bytes, throws instead of
                // reading a short element, so a truncated packet never yields a partial attribute.
                if (size < 0 || size > stream.Length - stream.Position)
                {
                    throw new InvalidDataException("Invalid BER length: " + size);
                }
                byte[] content = new byte[size];
                // The check above guarantees that size bytes remain in the buffer, so this read
                // fills content completely.
                stream.Read(content, 0, size);
                if (attribute.Tag.IsConstructed)
                {
                    // The recursion parses only this element's content, so children can never read
                    // past their parent's end.
                    attribute.ChildAttributes.AddRange(ParseAttributes(content, 0, size));
                }
                else
                {
                    attribute.Value = content;
                }
                attributes.Add(attribute);
            }
            return attributes;
        }

        private static byte[] Encode(object value)
        {
            if (value is string text) return Encoding.UTF8.GetBytes(text);
            if (value is bool flag) return new[] { flag ? (byte)0xFF : (byte)0 };
            // Everything other than string and bool is taken as an integer: enums, int and long
            // alike.
            long number = Convert.ToInt64(value);
            var octets = new List<byte>();
            do
            {
                octets.Insert(0, (byte)number);
                number >>= 8;
            } while (!((number == 0 && octets[0] < 0x80) || (number == -1 && octets[0] >= 0x80)));
            return octets.ToArray();
        }
    }
}
