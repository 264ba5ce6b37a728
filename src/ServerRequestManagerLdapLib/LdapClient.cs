using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Libs.LDAP.Core;

namespace ServerRequestManagerLdapLib
{
    /// <summary>
    /// One IPv4 TCP socket per instance. Init must connect it before SendRequest.
    /// </summary>
    public class LdapClient
    {
        #region attribute variables

        private static readonly object _locker = new object();
        private readonly Socket m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

        #endregion

        public void Init(string hostname, int port)
        {
            string hostTarget = hostname;
            try
            {
                // If resolution fails or returns no IPv4 address, hostTarget stays as given and
                // must then parse as a literal IP. Otherwise the first IPv4 address is used.
                IPHostEntry ipE = Dns.GetHostEntry(hostname);
                if (ipE.AddressList.Length == 0)
                    throw new Exception("Invalid host name:" + hostname);
                hostTarget = ipE.AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            }
            catch (Exception)
            {
            }
            var remoteEndPoint = new IPEndPoint(IPAddress.Parse(hostTarget), port);
            m_socWorker.Connect(remoteEndPoint);
        }

        public byte[] SendRequest(byte[] outLdapClient)
        {
            try
            {
                m_socWorker.ReceiveBufferSize = 65000;
                m_socWorker.SendBufferSize = 65000;
                m_socWorker.Send(outLdapClient);
                return ReceiveTransacation();
            }
            catch (Exception ex)
            {
                // The original exception is wrapped, and only its message is kept.
                throw new Exception("LdapClient.SendRequest Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Polls every 100 ms with no timeout. It returns one whole LDAP message: its tag, its BER
        /// length and then its content, which may arrive in several segments.
        /// </summary>
        public byte[] ReceiveTransacation()
        {
            if (m_socWorker == null)
            {
                return null;
            }

            while (true)
            {
                if (m_socWorker.Available != 0)
                    break;
                Thread.Sleep(100);
            }

            var stream = new NetworkStream(m_socWorker);
            int tag = stream.ReadByte();
            int length = Libs.LDAP.Core.Utils.BerLengthToInt(stream, out byte[] lengthBytes, out int count);
            var msgBuffer = new byte[1 + count + length];
            msgBuffer[0] = (byte)tag;
            Array.Copy(lengthBytes, 0, msgBuffer, 1, count);
            for (int read = 1 + count, n; read < msgBuffer.Length; read += n)
            {
                n = stream.Read(msgBuffer, read, msgBuffer.Length - read);
                if (n == 0)
                    throw new EndOfStreamException("Connection closed before the LDAP message was complete.");
            }
            return msgBuffer;
        }
    }
}
