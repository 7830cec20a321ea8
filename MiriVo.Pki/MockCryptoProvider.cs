using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace MiriVo.Pki
{
    // Concrete implementation of the provider interface
    public class MockCryptoProvider : ICryptoProvider
    {
        public string ProviderName => "Mock Provider (Test Only)";

        public IEnumerable<X509Certificate2> GetCertificates()
        {
            return new List<X509Certificate2>();
        }

        public byte[] SignHash(byte[] hash, string hashAlgoOid, SecureString? pin = null)
        {
            // Returns 256 bytes of random data to emulate a RSA signature block
            byte[] mockSignature = new byte[256];
            // The hash, algorithm OID and PIN are ignored, so the output has no relation to the
            // input and differs on each call.
            new Random().NextBytes(mockSignature);
            return mockSignature;
        }
    }
}
