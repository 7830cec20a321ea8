using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MiriVo.Pki
{
    /// <summary>
    /// Abstraction over the ways a signing key can be reached.
    /// </summary>
    public interface ICryptoProvider
    {
        /// <summary>List of X.509 certificates available through this provider.</summary>
        IEnumerable<X509Certificate2> GetCertificates();

        /// <summary>
        /// Sign a pre-computed digest. <paramref name="hash"/> is the raw message digest.
        /// </summary>
        byte[] SignHash(byte[] hash, string hashAlgoOid, SecureString pin = null);

        /// <summary>
        /// Human-readable name of the provider.
        /// </summary>
        string ProviderName { get; }
    }
}
