/*
 * Plain data records for a token certificate inventory. TokenStoreSync pairs a TokenStoreDiscovery
 * with a list of install results, one per certificate. The discovery holds the readers seen, the
 * keys found on them and the orphan certificates. The types hold no logic, and the list properties
 * and several strings start non-null so callers can add to or compare them without null checks.
 */
using System.Collections.Generic;

namespace MiriVo.Pki.cert
{
    public sealed class TokenStoreKey
    {
        public string Reader { get; set; } = "";
        public string Atr { get; set; }
        public string ProviderKind { get; set; } = "";
        public string Provider { get; set; } = "";
        public string Container { get; set; } = "";
        public string CardName { get; set; }
        public int ProviderType { get; set; }
        public int KeySpec { get; set; }
        public string Thumbprint { get; set; }
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string NotAfter { get; set; }
        public string CertBase64 { get; set; }
        /// <summary>
        /// A key starts with StoreState "missing" and InStore false; the two are separate
        /// properties, and nothing here keeps them in step.
        /// </summary>
        public string StoreState { get; set; } = "missing";
        public bool InStore { get; set; }
        public string StoreProvider { get; set; }
        public string StoreError { get; set; }
    }

    public sealed class TokenStoreOrphan
    {
        public string Thumbprint { get; set; } = "";
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string NotAfter { get; set; }
        public string Provider { get; set; }
    }

    public sealed class TokenStoreReader
    {
        public string Reader { get; set; } = "";
        public string Atr { get; set; }
        public bool Direct { get; set; }
        /// <summary>
        /// The lists start empty so several card names, providers and errors can be gathered for
        /// one reader.
        /// </summary>
        public List<string> CardNames { get; set; } = new List<string>();
        public List<string> Providers { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    public sealed class TokenStoreInstallResult
    {
        public string Thumbprint { get; set; }
        public string Subject { get; set; }
        public string Provider { get; set; }
        public string Status { get; set; } = "";
        public string Error { get; set; }
    }

    public sealed class TokenStoreSync
    {
        /// <summary>
        /// Both members are created on construction, so a new instance is already a complete, empty
        /// result.
        /// </summary>
        public TokenStoreDiscovery Discovery { get; set; } = new TokenStoreDiscovery();
        public List<TokenStoreInstallResult> Results { get; set; } = new List<TokenStoreInstallResult>();
    }

    public sealed class TokenStoreDiscovery
    {
        public string Error { get; set; }
        public List<TokenStoreReader> Readers { get; set; } = new List<TokenStoreReader>();
        public List<TokenStoreKey> Keys { get; set; } = new List<TokenStoreKey>();
        public List<TokenStoreOrphan> Orphans { get; set; } = new List<TokenStoreOrphan>();
    }
}
