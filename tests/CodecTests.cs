/*
 * Checks that messages built from LdapPacket and LdapAttribute parse back from a stream with the
 * same id, operation and values, and that long-form BER lengths are read and rewritten in short
 * form. The assembly attribute makes all test classes run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Libs.LDAP.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CodecTests
{
    [Fact]
    public void BindRequestIsReadBackWithItsIdOperationAndValues()
    {
        // Built as LdapConnectionDirect.Bind builds it.
        var packet = new LdapPacket(7);
        var bind = new LdapAttribute(LdapOperation.BindRequest);
        bind.ChildAttributes.Add(new LdapAttribute(UniversalDataType.Integer, (byte)3));
        bind.ChildAttributes.Add(new LdapAttribute(UniversalDataType.OctetString, "uid=alice,dc=example,dc=com"));
        // Context-specific tag 0 under the bind; its value must come back as the same string.
        bind.ChildAttributes.Add(new LdapAttribute((byte)0, "secret,123456"));
        packet.ChildAttributes.Add(bind);
        var stream = new MemoryStream(packet.GetBytes());

        Assert.True(LdapPacket.TryParsePacket(stream, out LdapPacket read));
        Assert.Equal(7, read.MessageId);
        var op = read.ChildAttributes[1];
        Assert.Equal(LdapOperation.BindRequest, op.LdapOperation);
        Assert.Equal(3, op.ChildAttributes[0].GetValue<int>());
        Assert.Equal("uid=alice,dc=example,dc=com", op.ChildAttributes[1].GetValue<string>());
        Assert.Equal("secret,123456", op.ChildAttributes[2].GetValue<string>());
        // The stream now stands at its end, so a further read gives false.
        Assert.False(LdapPacket.TryParsePacket(stream, out _));
    }

    [Fact]
    public void LongFormLengthsAreReadAndWrittenBackToTheSameContent()
    {
        // ldapsearch's search for (uid=alice), returning cn and mail, with its two outer lengths in long form.
        const string search = "020102633c041164633d6578616d706c652c64633d636f6d0a01020a0100020100020100010100a30c04037569640405616c696365300a0402636e04046d61696c";
        // Substring(10) drops the id and the short 633c header; 0x45 is 69: the 3 id octets, the 6
        // of the long header, then the 60 octets of the operation.
        byte[] longForm = Hex("30840000004502010263840000003c" + search.Substring(10));

        Assert.True(LdapPacket.TryParsePacket(new MemoryStream(longForm), out LdapPacket read));
        Assert.Equal(2, read.MessageId);
        Assert.Equal(LdapOperation.SearchRequest, read.ChildAttributes[1].LdapOperation);
        Assert.Equal("dc=example,dc=com", read.ChildAttributes[1].ChildAttributes[0].GetValue<string>());
        byte[] written = read.GetBytes();
        // Rewritten, both lengths take short form: 0x41 is 65, the 3 id octets, 2 header octets
        // and 60 content octets.
        Assert.Equal(Hex("3041" + search), written);
        Assert.True(LdapPacket.TryParsePacket(new MemoryStream(written), out LdapPacket again));
        Assert.Equal(written, again.GetBytes());
    }

    static byte[] Hex(string hex)
    {
        // Two hex digits make each byte; an odd last digit is dropped.
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }
}
