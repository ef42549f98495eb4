using System;

namespace Lleap.Common.CertificateManager
{
    /// <summary>
    /// Checks a signed file's Authenticode signer against the machine's certificate chain.
    /// </summary>
    public static class CertificateManager
    {
        public static bool IsTrusted(string fileName)
        {
            throw new NotImplementedException("Comes with the [packages] issue");
        }
    }
}
