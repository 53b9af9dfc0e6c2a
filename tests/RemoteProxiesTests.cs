/*
 * Checks that the server certificate callback accepts only when SslPolicyErrors is None.
 */
using System.Net.Security;
using RemoteProxies;
using Xunit;

namespace Tests
{
    public class RemoteProxiesTests
    {
        [Theory]
        [InlineData(SslPolicyErrors.None, true)]
        [InlineData(SslPolicyErrors.RemoteCertificateNameMismatch, false)]
        public void CertificateValidation_AcceptsOnlyNoErrors(SslPolicyErrors errors, bool accepted)
        {
            // The certificate is null, so the result here rests on the policy errors alone.
            Assert.Equal(accepted, ServerCertificateValidation.CertificateValidationSucceeded(errors, null));
        }
    }
}
