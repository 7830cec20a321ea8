/*
 * Pairs a token certificate's encoded bytes, which CertUtils parses, with the token's details and
 * a PIN.
 */
using System.Security;

namespace MiriVo.Pki
{
    public class TkCert
    {
        public SecureString tkPinSecure { get; set; }
        public byte[] cert { get; set; }
        public TkInfo tkInfo { get; set; }
    }
}
