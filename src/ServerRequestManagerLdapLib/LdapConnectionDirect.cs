/*
 * Talks LDAP directly over a TcpClient, optionally wrapped in an SslStream, and builds and parses
 * BER messages with the Libs.LDAP.Core packet types. Connect must run first, because it stores the
 * host, port, TLS and trace settings that later calls read and creates the connection and, for
 * TLS, the SslStream. Bind and Other both write through WriteData and read replies with ReadData,
 * using the SslStream when TLS is on and the raw network stream otherwise. ReadData reads one
 * message as a tag byte, a BER length and its content, parses it into an LdapPacket, and rebuilds
 * the full raw bytes so they can be relayed unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Libs.LDAP.Core;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using System.DirectoryServices.Protocols;
using System.Security.Authentication;

namespace ServerRequestManagerLdapLib
{
    public class LdapConnectionDirect
    {
        private TcpClient ldapConn = null;
        private string _domain = string.Empty;
        private int _port = 389;
        /// <summary>
        /// Chooses the SslStream over the raw network stream in WriteData, Bind and Other, so it
        /// must agree with whether Connect created sslStream.
        /// </summary>
        private bool _useTls = false;
        private bool _trace;
        private bool _tracePacket;
        private SslStream sslStream = null;

        public LdapConnectionDirect()
        {
        }
        /// <summary>
        /// Returns false instead of throwing when the TCP connect or the TLS handshake fails; the
        /// fields are set before the attempt in either case. With TLS, AuthenticateAsClient uses
        /// the domain as the expected server name and no validation callback is given, so the
        /// server certificate must be issued for that name and pass default validation.
        /// </summary>
        public bool Connect(string domain, int port, bool useTls, bool trace, bool tracePacket)
        {
            _domain = domain;
            _port = port;
            _useTls = useTls;
            _trace = trace;
            _tracePacket = tracePacket;
            ldapConn = new TcpClient();
            try
            {
                Utils.WriteTraceFile($"LdapConnectionDirect Connect({domain}, {port}, {useTls}) Entry", trace);
                ldapConn.Connect(domain, port);
                if (useTls)
                {
                    sslStream = new SslStream(ldapConn.GetStream());
                    sslStream.AuthenticateAsClient(domain);
                }
                Utils.WriteTraceFile("LdapConnectionDirect Connect() Ok", trace);
            }
            catch (Exception ex)
            {
                Utils.WriteTraceFile("LdapConnectionDirect Connect() FAILED. Exception=" + ex.Message, trace);
                return false;
            }
            Utils.WriteTraceFile("LdapConnectionDirect Connect() Exit",trace);
            return true;


        }

        /// <summary>
        /// Builds a simple BindRequest containing protocol version 3, the bind name, and the
        /// password under context tag 0, which LDAP uses for simple authentication. The bind name
        /// is username followed by a comma and baseDN, so "cn=app" and "dc=ex,dc=com" give
        /// "cn=app,dc=ex,dc=com". The reply is read synchronously from the same stream.
        /// </summary>
        public void Bind(string username, string password, string baseDN, int messageId, 
            ref string ldapMessage, ref int ldapReturnCode)
        {
            LdapPacket bindPacket = new LdapPacket (messageId);
            var user = username;
            if (!string.IsNullOrEmpty(baseDN)) {
                user += ",";
                user += baseDN;
            }
            LdapAttribute bindRequest =
                new LdapAttribute (LdapOperation.BindRequest);
            bindRequest.ChildAttributes.Add(
                new LdapAttribute (UniversalDataType.Integer, (byte) 3));
            bindRequest.ChildAttributes.Add(
                new LdapAttribute (UniversalDataType.OctetString, user));	        
            bindRequest.ChildAttributes.Add(
                new LdapAttribute ((byte) 0, password));
            bindPacket.ChildAttributes.Add(bindRequest);
            if (_trace) {
                Utils.WriteTraceFile("LdapConnectionDirect Bind() Writing Data:", _trace);
                if (_tracePacket) {
                    Utils.WriteTraceFile("LdapConnectionDirect Bind() Writing Data Packet:\r\n", _trace);
                    LogPacket (bindPacket, 0);
                }
            }
            WriteData(bindPacket.GetBytes());
            Stream stream;
            if (_useTls)
            {
                stream = sslStream;
            }
            else
            {
                stream = ldapConn.GetStream();
            }
            ReadData(stream, out byte[] contentBytes, out LdapPacket packet);
            if (_trace) {
                Utils.WriteTraceFile("LdapConnectionDirect Bind() Read Ldap Response", _trace);
                if (_tracePacket) {
                    Utils.WriteTraceFile("LdapConnectionDirect Bind() Response Data Packet:\r\n", _trace);
                    LogPacket (packet, 0);
                }
            }
            LdapAttribute answer = packet.ChildAttributes[1]; // 0-Message id, 1-Answer
            // BindResponse children follow LDAP order: result code, matched DN, diagnostic
            // message, so the matched DN at index 1 is skipped; if the code is not numeric,
            // TryParse leaves ldapReturnCode at 0.
            int.TryParse(answer.ChildAttributes[0].GetValue<string>(),out ldapReturnCode);
            // 2 error message
            ldapMessage = answer.ChildAttributes[2].GetValue<string>();
            bindPacket.Dispose();
        }
        /// <summary>
        /// Prepends one byte by allocating an array one element longer and copying the original in
        /// at offset 1, so {0x02,0x01} with 0x30 gives {0x30,0x02,0x01}.
        /// </summary>
        public byte[] InsertByteToArray(byte[] bArray, byte newByte)
        {
            byte[] newArray = new byte[bArray.Length + 1];
            bArray.CopyTo(newArray, 1);
            newArray[0] = newByte;
            return newArray;
        }
        /// <summary>
        /// Prepends newBytes by placing the original after newBytes.Length positions and filling
        /// the front with newBytes, so content {A,B} with length octets {0x02} gives {0x02,A,B}.
        /// </summary>
        public byte[] InsertBytesToArray(byte[] bArray, byte[] newBytes)
        {
            byte[] newArray = new byte[bArray.Length + newBytes.Length];
            bArray.CopyTo(newArray, newBytes.Length);
            newBytes.CopyTo(newArray, 0);
            return newArray;
        }
        /// <summary>
        /// Returns true with a parsed packet only when a tag byte was read and the whole declared
        /// content arrived; when the stream is unreadable, already at its end or throws, it traces
        /// the cause and returns false with packet set to null.
        /// </summary>
        protected bool ReadData(Stream stream, out byte[] contentBytes, out LdapPacket packet)
        {
            contentBytes = null;
            try
            {
                if (stream.CanRead)
                {
                    int bytesRead;
                    int contentSize = -1;
                    byte[] contentSizeBytes = null;
                    byte[] packetType = new byte[1];
                    int read = stream.Read(packetType, 0, 1);
                    if (read != 0)
                    {
                        // BerLengthToInt consumes the length octets from the stream and returns
                        // the content length, along with the raw length octets and their count,
                        // which are needed later to rebuild the message.
                        contentSize = Libs.LDAP.Core.Utils.BerLengthToInt(stream, out contentSizeBytes, out bytesRead);
                        if (contentSize < 0)
                        {
                            throw new InvalidDataException("Invalid BER length: " + contentSize);
                        }
                        // Content is collected as it arrives, so memory follows the data actually received.
                        using (var content = new MemoryStream())
                        {
                            // The chunk is at most 8 KB and never larger than the declared length;
                            // when the length is zero the loop is skipped and contentBytes is
                            // empty.
                            byte[] chunk = new byte[Math.Min(contentSize, 8192)];
                            while (contentSize > 0)
                            {
                                // Read may return fewer bytes than requested, so the loop keeps
                                // reading until the declared length is used up; requesting no more
                                // than contentSize keeps it from consuming the next message.
                                read = stream.Read(chunk, 0, Math.Min(chunk.Length, contentSize));
                                if (read == 0)
                                {
                                    throw new EndOfStreamException("Connection closed before the LDAP message was complete.");
                                }
                                content.Write(chunk, 0, read);
                                contentSize -= read;
                            }
                            contentBytes = content.ToArray();
                        }
                        packet = new LdapPacket(Tag.Parse(packetType[0]));
                        packet.ChildAttributes.AddRange(LdapAttribute.ParseAttributes(contentBytes, 0, contentBytes.Length));
                        // Prepending the length octets and then the tag byte restores the message
                        // exactly as received, so tag 0x30, length 0x0C and 12 content bytes give
                        // 14 bytes.
                        contentBytes = InsertBytesToArray(contentBytes, contentSizeBytes);
                        contentBytes = InsertByteToArray(contentBytes, packetType[0]);
                        Utils.WriteTraceFile($"LdapConnectionDirect ReadData() Ldap Client Data Read={contentBytes.Length}", _trace);
                        if (_tracePacket)
                        {
                            Utils.WriteTraceFile($"LdapConnectionDirect ReadData() Ldap Client Data In Length={contentBytes.Length}:\r\n{Utils.HexDump(contentBytes, 16)}", _trace);
                        }
                        if (_trace)
                        {
                            Utils.WriteTraceFile($"LdapConnectionDirect ReadData() Ldap Client In Formatted MessagedId={packet.MessageId}", _trace);
                            if (_tracePacket)
                            {
                                Utils.WriteTraceFile("LdapConnectionDirect Bind() Response Data Packet:\r\n", _trace);
                                LogPacket(packet, 0);
                            }
                        }
                        return true;
                    }

                }
            }
            catch (Exception ex)
            {
                Utils.WriteTraceFile("LdapConnectionDirect ReadData() Exception Error=" + ex.Message, _trace);
            }
            Utils.WriteTraceFile("LdapConnectionDirect ReadData() Nothing to read.", _trace);
            packet = null;
            return false;
        }
        /// <summary>
        /// Writes synchronously to the same stream the reads use; with TLS it has to go through
        /// sslStream so the data is encrypted. It always returns true, and failures surface as
        /// exceptions.
        /// </summary>
        protected bool WriteData( byte[] bufferOut)
        {
            if (_useTls)
            {
                sslStream.Write(bufferOut, 0, bufferOut.Length);
            }
            else
            {
                ldapConn.GetStream().Write(bufferOut, 0, bufferOut.Length);
            }
            return true;
        }
        /// <summary>
        /// Relays raw request bytes and returns the raw response bytes. For a search, messages are
        /// read up to and including SearchResultDone and concatenated in arrival order.
        /// </summary>
        public byte[] Other(byte[] otherRequest, LdapPacket inPacket, bool isSearch)
        {
            Utils.WriteTraceFile($"LdapConnectionDirect Other() App passthrough to Ldap Server. MessageId={inPacket.MessageId}", _trace);
            if (_tracePacket)
            {
                Utils.WriteTraceFile($"LdapConnectionDirect Other() App passthrough to Ldap Server. MessageId={inPacket.MessageId}:\r\n{Utils.HexDump(otherRequest, 16)}", _trace);
                Utils.WriteTraceFile("LdapConnectionDirect Other() App passthrough to Ldap Formatted:\r\n", _trace);
                LogPacket(inPacket, 0);
            }
            WriteData(otherRequest);
            Stream stream;
            if (_useTls)
            {
                stream = sslStream;
            }
            else
            {
                stream = ldapConn.GetStream();
            }
            Utils.WriteTraceFile($"LdapConnectionDirect Other() Reading from Ldap server. ", _trace);
            ReadData(stream, out byte[] contentBytes, out LdapPacket packet);
            // A search answer arrives as several messages ending with SearchResultDone, so reading
            // continues until a packet holding a SearchResultDone child arrives, and each
            // message's raw bytes are appended as they are read.
            if (isSearch)
            {
                Utils.WriteTraceFile($"LdapConnectionDirect Other(). This is a search response. Combining SearchRequestEntry + SearchRequestDone ", _trace);
                var combined = new List<byte>(contentBytes);
                while (!Libs.LDAP.Core.Utils.Any<LdapAttribute>(packet.ChildAttributes, o => o.LdapOperation == LdapOperation.SearchResultDone))
                {
                    packet.Dispose();
                    ReadData(stream, out contentBytes, out packet);
                    combined.AddRange(contentBytes);
                }
                byte[] combinedBytes = combined.ToArray();
                if (_tracePacket)
                {
                    Utils.WriteTraceFile($"LdapConnectionDirect Other() Combined search outbound data:\r\n{Utils.HexDump(combinedBytes, 16)}", _trace);
                }
                packet.Dispose();
                return combinedBytes;
            }
            return contentBytes;
        }
        /// <summary>
        /// Any exception is swallowed, including the one thrown when Connect was never called and
        /// ldapConn is still null.
        /// </summary>
        public void Close()
        {
            try
            {
                ldapConn.Close();
            }
            catch { }
        }
        /// <summary>
        /// Walks the attribute tree depth-first and writes one line per attribute, prefixed by dots
        /// whose number grows with depth (three at the root, four for its children); the begin and
        /// end markers are written only around the top-level call.
        /// </summary>
        public void LogPacket(LdapAttribute attribute, int indent)
        {
            if (indent == 0)
            {
                Utils.WriteTraceFile("----------PACKET BEGIN----------", _trace);
            }
            Utils.WriteTraceFile(new string('.', 3 + indent) + " " + attribute.ToString(), _trace);
            foreach (LdapAttribute attrib in attribute.ChildAttributes)
                LogPacket(attrib, indent + 1); // may throw exception
            if (indent == 0)
            {
                Utils.WriteTraceFile("-----------PACKET END-----------", _trace);
            }
        }

    }
}
