/*
 * Looks up certificates in the local machine's personal (My) store, either by friendly name or by
 * thumbprint, and returns the first match as PKCS#12 bytes or as the certificate object. Every
 * lookup goes through GetLocalMachineCertificates, which opens the store read-only, copies its
 * collection and closes it again, so each call reads the store afresh and no store handle is held
 * between calls.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;


namespace ServerRequestManagerLdapLib
{
    public class CertificateHelpers
    {
        // get the .net certificate by friendlyName
        // return the certificate exported as Pfx byteArray
        public static byte[] GetCertificateFromLocalMachineStore(string friendlyName)
        {
            var certs = GetLocalMachineCertificates();
            X509Certificate2 x509 = null;
            // String.Equals here is an ordinal, case-sensitive comparison, so the friendly name
            // must match exactly; if several certificates share the name, only the first one
            // enumerated is used.
            var matches = certs.Cast<X509Certificate2>().Where(cert => cert.FriendlyName.Equals(friendlyName));
            foreach (var cert in matches)
            {
                x509 = cert;
                break;
            }
            if (x509 == null)
            { return null; }
            return x509.Export(X509ContentType.Pfx);
        }

        /// <summary>
        /// Same flow as the friendly-name lookup, but it matches the Thumbprint property, which
        /// .NET reports as uppercase hex, exactly and case-sensitively; it returns null when
        /// nothing matches.
        /// </summary>
        public static byte[] GetCertificateFromLocalMachineStorebyThumbprint(string thumbPrint)
        {
            var certs = GetLocalMachineCertificates();
            X509Certificate2 x509 = null;
            var matches = certs.Cast<X509Certificate2>().Where(cert => cert.Thumbprint.Equals(thumbPrint));
            foreach (var cert in matches)
            {
                x509 = cert;
                break;
            }
            if (x509 == null)
            { return null; }
            return x509.Export( X509ContentType.Pfx);
        }
        /// <summary>
        /// Returns the certificate object itself rather than exported bytes, and null when no
        /// thumbprint matches, so callers must check for null.
        /// </summary>
        public static X509Certificate2 GetX509CertificateFromLocalMachineStorebyThumbprint(string thumbPrint)
        {
            var certs = GetLocalMachineCertificates();
            X509Certificate2 x509 = null;
            var matches = certs.Cast<X509Certificate2>().Where(cert => cert.Thumbprint.Equals(thumbPrint));
            foreach (var cert in matches)
            {
                x509 = cert;
                break;
            }
            return x509;
        }
        /// <summary>
        /// A copy of the collection is taken before Close, so callers can still enumerate it after
        /// the store is closed (Mono's store empties its own collection on Close).
        /// </summary>
        private static X509Certificate2Collection GetLocalMachineCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection retval = new X509Certificate2Collection(store.Certificates);
            store.Close();
            return retval;
        }
    }
}
