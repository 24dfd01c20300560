/*
 * Picks a usable certificate from the current user's personal store and signs base64 hashes with
 * its private key. SelectCertificate hands out only the base64 DER bytes, which carry no key, so
 * SignDocumentHash searches the store again by thumbprint to reach it; FindCertificate performs
 * both store scans.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SignerAddonCore
{
    public static class SignerCore
    {
        public static string SelectCertificate()
        {
            // Keeps certificates that have a private key, are inside their validity window, use
            // the fixed key algorithm identifier, allow digital signature or non-repudiation in
            // every key-usage extension (a certificate with none passes) and build a chain; the
            // first match in store order wins.
            var certificate = FindCertificate(c => c.HasPrivateKey && c.NotBefore <= DateTime.Now && DateTime.Now <= c.NotAfter
                && c.GetKeyAlgorithm() == "1.2.840.113549.1.1.1"
                && c.Extensions.OfType<X509KeyUsageExtension>().All(e => (e.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0)
                && new X509Chain().Build(c));
            return certificate == null ? "CANCEL" : Convert.ToBase64String(certificate.RawData);
        }

        public static string SignDocumentHash(string certificate, string hash)
        {
            var thumbprint = new X509Certificate2(Convert.FromBase64String(certificate)).Thumbprint;
            var signer = FindCertificate(c => c.Thumbprint == thumbprint);
            // The hash is signed as given and not hashed again, so it must already be a SHA-256
            // digest, e.g. 32 bytes sent as 44 base64 characters.
            var signature = signer.GetRSAPrivateKey().SignHash(Convert.FromBase64String(hash), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(signature);
        }

        private static X509Certificate2 FindCertificate(Func<X509Certificate2, bool> match)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Yields null when nothing matches.
            var certificate = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(match);
            store.Close();
            return certificate;
        }
    }
}
