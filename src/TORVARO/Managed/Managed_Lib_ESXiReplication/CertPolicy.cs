/*
 * A TLS certificate validation callback that accepts a server certificate only when
 * SslPolicyErrors reports no error of any kind.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace Managed
{
    public class CertPolicy
    {
        public CertPolicy()
        {
        }

        public static Boolean ValidateRemoteCertificate(object sender, X509Certificate certificate,
                                           X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }
    }
}
