/*
 * Trace helpers that write the negotiated cipher, hash, key exchange, protocol, authentication
 * state, stream capabilities and both certificates of an SslStream to the trace file. A reader
 * collects UTF-8 text from the stream until it holds the marker <EOF> or the stream ends. Each
 * display method passes its trace flag to WriteTraceFile, except that a missing certificate is
 * always traced.
 */
using System;
using System.Text;
using System.Net.Security;

namespace ServerRequestManagerLdapLib
{
    internal class SslUtil
    {
        /// <summary>
        /// Mono's SslStream throws from some of these properties (HashStrength with an AEAD cipher,
        /// CheckCertRevocationStatus); the exception's name is traced in their place.
        /// </summary>
        private static object Read(Func<object> property)
        {
            try
            {
                return property();
            }
            catch (Exception ex)
            {
                return ex.GetType().Name;
            }
        }

        /// <summary>
        /// Only HashStrength goes through Read; the other properties are read directly, so an
        /// exception from them reaches the caller.
        /// </summary>
        public static void DisplaySecurityLevel(SslStream stream, bool trace)
        {
            Utils.WriteTraceFile(string.Format("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength), trace);
            Utils.WriteTraceFile(string.Format("Hash: {0} strength {1}", stream.HashAlgorithm, Read(() => stream.HashStrength)), trace);
            Utils.WriteTraceFile(string.Format("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength), trace);
            Utils.WriteTraceFile(string.Format("Protocol: {0}", stream.SslProtocol), trace);
        }

        public static void DisplaySecurityServices(SslStream stream, bool trace)
        {
            Utils.WriteTraceFile(string.Format("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer), trace);
            Utils.WriteTraceFile(string.Format("IsSigned: {0}", stream.IsSigned), trace);
            Utils.WriteTraceFile(string.Format("Is Encrypted: {0}", stream.IsEncrypted), trace);
        }
        public static void DisplayStreamProperties(SslStream stream, bool trace)
        {
            Utils.WriteTraceFile(string.Format("Can read: {0}, write {1}", stream.CanRead, stream.CanWrite),trace);
            Utils.WriteTraceFile(string.Format("Can timeout: {0}", stream.CanTimeout), trace);
        }
        /// <summary>
        /// Both certificate checks pass true when the certificate is missing, so a null local or
        /// remote certificate is traced even with tracing off. On the server side RemoteCertificate
        /// is null when the client sent none.
        /// </summary>
        public static void DisplayCertificateInformation(SslStream stream, bool trace)
        {
            Utils.WriteTraceFile(string.Format("Certificate revocation list checked: {0}",
                Read(() => stream.CheckCertRevocationStatus)),trace);

            var localCertificate= stream.LocalCertificate;
            if (stream.LocalCertificate != null)
            {
                Utils.WriteTraceFile("Local cert was issued to " + localCertificate.Subject +
                                  " and is valid from " + localCertificate.GetEffectiveDateString() +
                                  " until " + localCertificate.GetExpirationDateString() + ".",trace);
            }
            else
                Utils.WriteTraceFile("Local certificate is null.", true);
           
            // Display the properties of the client's certificate.
            var remoteCertificate = stream.RemoteCertificate;
            if (stream.RemoteCertificate != null)
            {
                Utils.WriteTraceFile("Remote cert was issued to " + remoteCertificate.Subject +
                                  " and is valid from " + remoteCertificate.GetEffectiveDateString() +
                                  " until " + remoteCertificate.GetExpirationDateString() + ".",trace);
            }
            else
                Utils.WriteTraceFile("Remote certificate is null.",true);
            
        }
        /// <summary>
        /// Reads chunks until the text gathered so far contains &lt;EOF&gt; or a read returns 0 at
        /// end of stream. The result keeps the marker and anything after it in the same chunk. A
        /// stream that closes early returns whatever arrived, possibly an empty string.
        /// </summary>
        public static string ReadMessage(SslStream sslStream)
        {
            
            // Read the  message sent by the server.
            // The end of the message is signaled using the "<EOF>" marker.
            byte[] buffer = new Byte[8096];
            var messageData = new StringBuilder();
            int bytes = -1;
            do
            {
                bytes = sslStream.Read(buffer, 0, buffer.Length);
                // Use Decoder class to convert from bytes to UTF8
                // in case a character spans two buffers.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                decoder.GetChars(buffer, 0, bytes, chars, 0);
                messageData.Append(chars);
                // Check for EOF or an empty message.
            } while (messageData.ToString().IndexOf("<EOF>") == -1 && bytes !=0);
            return messageData.ToString();
        }
    }
}
