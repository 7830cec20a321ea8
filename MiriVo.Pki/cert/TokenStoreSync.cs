/*
 * TokenStoreSync pairs a TokenStoreDiscovery with a list of install results, one per certificate.
 * The discovery and its records are in TokenStoreModels.cs.
 */
using System.Collections.Generic;

namespace MiriVo.Pki.cert
{
    public sealed class TokenStoreSync
    {
        /// <summary>
        /// Both members are created on construction, so a new instance is already a complete, empty
        /// result.
        /// </summary>
        public TokenStoreDiscovery Discovery { get; set; } = new TokenStoreDiscovery();
        public List<TokenStoreInstallResult> Results { get; set; } = new List<TokenStoreInstallResult>();
    }
}
