/*
 * Both entry points first pick a certificate through SignerCore; when none qualifies, signing
 * returns "CANCEL" and the name lookup returns its argument unchanged.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace SignerAddonCore
{
    public static class Signer
    {
        public static string signhash(string hash)
        {
            var certificate = SignerCore.SelectCertificate();
            return certificate == "CANCEL" ? certificate : SignerCore.SignDocumentHash(certificate, hash);
        }

        public static string getSignerFullName(string fullname)
        {
            var certificate = SignerCore.SelectCertificate();
            // Rebuilds the certificate from its base64 DER text only to read its simple name.
            return certificate == "CANCEL" ? fullname : new X509Certificate2(Convert.FromBase64String(certificate)).GetNameInfo(X509NameType.SimpleName, false);
        }
    }
}
