/*
 * Decides whether a server TLS certificate is accepted: it passes only when no SSL policy errors
 * are reported, and otherwise logs the error flags with the certificate's verbose details and
 * rejects it.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace RemoteProxies
{
    public static class ServerCertificateValidation
    {
        public static bool CertificateValidationSucceeded(SslPolicyErrors errors, X509Certificate certificate )
        {
            if( errors == SslPolicyErrors.None )
                return true ;
            // A null certificate only leaves the details empty, because the null-conditional call
            // skips ToString.
            LogManager.GetCurrentClassLogger().Error(
                $"Found [{errors}] error(s) while validating server certificate. Certificate details:" + System.Environment.NewLine
                + $"{certificate?.ToString(true)}");
            return false;
        }
    }
}
