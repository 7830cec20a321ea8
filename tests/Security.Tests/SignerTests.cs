/*
 * Calls the library's signers in-process with the test signer: TokenCryptoProvider on the PKCS#11
 * token, StoreCryptoProvider from the user store, XMLSigner external signing and verifying, and
 * CMSSigner at CAdES-C level. Signatures are checked with .NET RSA verification, or by parsing
 * their ASN.1 structures with BouncyCastle.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MiriVo.Pki;
using Org.BouncyCastle.Asn1;

namespace Security.Tests;

// The library's signers with the test signer: on the SoftHSM2 token, from the user's store, and as
// XML and CAdES-C signatures.
public class SignerTests
{
    [Fact]
    public void Token_and_store_signatures_are_ordinary_pkcs1_signatures_of_the_named_hash()
    {
        _ = new TokenHandle();
        using var cert = Hosts.Signer();
        var pin = new SecureString();
        foreach (var ch in Hosts.Get("MIRIVO_TOKEN_PIN")) pin.AppendChar(ch);
        // The module path is TokenHandle's folder, then the library name from hosts.env, then
        // TokenHandle's file suffix.
        var library = Path.Combine(TokenHandle._lib_folder, Hosts.Get("MIRIVO_TOKEN_LIBRARY") + TokenHandle._lib_type);
        var token = new TokenCryptoProvider(library, cert.GetSerialNumberString());
        var hash = SHA256.HashData("token"u8.ToArray());
        // The OID passed with the hash names its digest. The token's answer must verify as a
        // PKCS#1 SHA-256 signature under the signer's public key.
        Assert.True(cert.GetRSAPublicKey()!.VerifyHash(hash, token.SignHash(hash, "2.16.840.1.101.3.4.2.1", pin), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Any exception counts when a serial matches nothing on the token.
        Assert.ThrowsAny<Exception>(() => new TokenCryptoProvider(library, "ABCDEF").SignHash(hash, null, pin));

        var hash384 = SHA384.HashData("store"u8.ToArray());
        // The store provider finds the certificate by serial and signs a SHA-384 digest given with
        // its own OID.
        var signature = new StoreCryptoProvider(Hosts.Get("MIRIVO_SIGNER_SERIAL")).SignHash(hash384, "2.16.840.1.101.3.4.2.2");
        Assert.True(cert.GetRSAPublicKey()!.VerifyHash(hash384, signature, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void Xml_external_signing_verifies_only_for_a_trusted_signer()
    {
        // SignExternal leaves the raw signing to the callback, which signs the data with RSA
        // PKCS#1 SHA-256.
        static byte[] SignWith(X509Certificate2 cert) => Convert.FromBase64String(new XMLSigner().SignExternal("<a><b>1</b></a>"u8.ToArray(), cert,
            data => cert.GetRSAPrivateKey()!.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        using var signer = Hosts.Signer();
        Assert.True(new XMLSigner().Verify(SignWith(signer)));
        using var key = RSA.Create(2048);
        using var self = new CertificateRequest("CN=MiriVo Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // A self-signed certificate with the same subject name must fail verification, so a
        // matching name alone does not pass.
        Assert.False(new XMLSigner().Verify(SignWith(self)));
    }

    [Fact]
    public void Cades_c_references_read_as_their_standard_structures()
    {
        using var cert = Hosts.Signer();
        var options = new ZalvaRia.Models.CmsOptions { CadesLevel = "C", EnableTimeStamp = true, TsaUrl = Hosts.Get("MIRIVO_TSA_URL"), IncludeRevocationRefs = true };
        var cms = new Org.BouncyCastle.Cms.CmsSignedData(Convert.FromBase64String(new CMSSigner().SignCades("data"u8.ToArray(), cert, options)));
        var unsigned = cms.GetSignerInfos().GetSigners().Single().UnsignedAttributes;
        // Reads the first value of the unsigned attribute with the given OID as an ASN.1 sequence.
        Asn1Sequence Refs(string oid) => Asn1Sequence.GetInstance(unsigned[new DerObjectIdentifier(oid)].AttrValues[0]);
        Assert.All(Refs("1.2.840.113549.1.9.16.2.21"), r => Org.BouncyCastle.Asn1.Esf.OtherCertID.GetInstance(r));
        // Every entry of one reference attribute must parse as OtherCertID. The first entry of the
        // other must be a CrlOcspRef holding exactly one CRL ID with an identifier.
        var crlRef = Org.BouncyCastle.Asn1.Esf.CrlOcspRef.GetInstance(Refs("1.2.840.113549.1.9.16.2.22").Cast<Asn1Encodable>().First());
        Assert.NotNull(crlRef.CrlIDs.GetCrls().Single().CrlIdentifier);
    }
}
