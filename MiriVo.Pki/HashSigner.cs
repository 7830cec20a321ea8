/*
 * Produces RSA PKCS#1 v1.5 signatures over a SHA-256 hash, either on a PKCS#11 token or through a
 * Windows store certificate, and checks such signatures. The token SignHash loads the module and
 * opens a session on the first slot reporting a token. It finds the certificate whose serial
 * matches, logs in, finds the RSA private key with the same CKA_ID, wraps the hash with
 * CreateDigestInfo and signs with CKM_RSA_PKCS. Keys flagged CKA_ALWAYS_AUTHENTICATE go through
 * the low-level API, so a context-specific login can sit between C_SignInit and C_Sign. The store
 * SignHash returns Base64, which VerifyHash decodes.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Net.Pkcs11Interop.HighLevelAPI;
using MiriVo.Pki;
using System.IO;
using Org.BouncyCastle.Asn1.Utilities;
using Net.Pkcs11Interop.HighLevelAPI80;
using System.Reflection;
using System.Security.Cryptography;
using System.Security;
using MiriVo.Pki.Security;

namespace MiriVo.Pki
{
    public class HashSigner
    {
        public byte[] SignHash(
            string Pkcs11LibraryPath,
            SecureString pin,
            string serialNumber,
            byte[] hashValue,
            string hashOid = null)
        {
            try
            {
                // The path is checked before loading, so a missing module fails with a message
                // that names the path.
                if (!File.Exists(Pkcs11LibraryPath))
                {
                    throw new Exception("PKCS#11 library not found .dll: " + Pkcs11LibraryPath);
                }

                // The library is disposed when this block ends, after every token call and the
                // session's logout have finished.
                using (IPkcs11Library pkcs11Lib = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Settings.Factories, Pkcs11LibraryPath, Settings.AppType))
                {
                    // Only the first slot reporting a token is ever used, because its body either
                    // returns a signature or throws. Later slots are never tried, and null comes
                    // back only when no slot has a token.
                    foreach (ISlot slot in pkcs11Lib.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        if (slot.GetSlotInfo().SlotFlags.TokenPresent)
                        {
                            slot.GetTokenInfo();


                            // The read-write session is closed when this block ends, after the
                            // finally below has attempted logout.
                            using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                            {

                                {
                                    // The certificate search runs before login, so by PKCS#11
                                    // rules it sees only objects readable without authentication.
                                    List<IObjectAttribute> searchTemplateCer = new List<IObjectAttribute>()
                        {
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                        };

                                    List<IObjectHandle> foundObjectsCer = session.FindAllObjects(searchTemplateCer);

                                    // Order matters here: attributes[0] is read below as the DER
                                    // certificate and attributes[1] as its CKA_ID.
                                    List<CKA> getAttributes =
                                    [
                                                    CKA.CKA_VALUE,
                                                    CKA.CKA_ID
                                    ];

                                    byte[] CKA_ID = null;
                                    foreach (IObjectHandle objectHandle in foundObjectsCer)
                                    {
                                        List<IObjectAttribute> attributes = session.GetAttributeValue(objectHandle, getAttributes);
                                        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(attributes[0].GetValueAsByteArray());

                                        // Both serial strings are uppercased, so a caller value of
                                        // 0a1b matches 0A1B. Any other formatting difference, such
                                        // as spaces, makes the match fail.
                                        if (cert.GetSerialNumberString().ToUpper().Equals(serialNumber.ToUpper()))
                                        {
                                            // CKA_ID links the certificate to its private key, and
                                            // the first certificate that matches ends the search.
                                            CKA_ID = attributes[1].GetValueAsByteArray();
                                            break;
                                        }
                                    }
                                    // Without the certificate there is no CKA_ID to find its key by.
                                    if (CKA_ID == null)
                                        throw new Exception("Certificate with serial " + serialNumber + " not found on the token.");

                                    if (pin is not null)
                                        SafePIN.WithSafeByteArray(pin, pinBytes =>
                                        {
                                            session.Login(CKU.CKU_USER, pinBytes);
                                            return true;
                                        });
                                    try
                                    {
                                        // The key search runs after login, because private PKCS#11
                                        // objects are visible only to a logged-in user. It asks
                                        // for an RSA private key whose CKA_ID equals the
                                        // certificate's.
                                        List<IObjectAttribute> searchTemplatePri = new List<IObjectAttribute>() {
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA), session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, CKA_ID)};


                                        // Only the first found key, foundObjectsPri[0], is used
                                        // below.
                                        List<IObjectHandle> foundObjectsPri = session.FindAllObjects(searchTemplatePri);

                                        // CKM_RSA_PKCS only pads and signs, without hashing or
                                        // adding an algorithm identifier, so the DigestInfo for
                                        // hashOid (SHA-256 when none is given) is built here. The
                                        // resulting signature matches an ordinary RSA PKCS#1 v1.5
                                        // signature when hashValue is a digest of that algorithm.
                                        byte[] baDigestInfo = CreateDigestInfo(hashValue, string.IsNullOrEmpty(hashOid) ? "2.16.840.1.101.3.4.2.1" : hashOid);


                                        // Assuming you have a list of attributes you want to retrieve
                                        List<CKA> attributesToGet = new List<CKA>() { CKA.CKA_ALWAYS_AUTHENTICATE };

                                        // Retrieve the values of the specified attributes
                                        List<IObjectAttribute> attributeValues = session.GetAttributeValue(foundObjectsPri[0], attributesToGet);

                                        // If the attribute cannot be read as a bool, the value
                                        // stays true and the context-specific login path below is
                                        // taken.
                                        bool alwaysAuthenticate = true; // Default to true for safety
                                        try
                                        {
                                            // Check if we can get the value.
                                            // If the attribute doesn't exist, this will throw or return null/0.
                                            alwaysAuthenticate = attributeValues[0].GetValueAsBool();
                                        }
                                        catch (Exception ex)
                                        {
                                            LogFactory.Error("Error retrieving CKA_ALWAYS_AUTHENTICATE: " + ex.Message);
                                        }

                                        if (alwaysAuthenticate)
                                        {
                                            LogFactory.Info("The private key requires always authenticate. Will perform context-specific login before signing.");

                                            // Get access to low-level API via reflection
                                            Pkcs11Library high = (Pkcs11Library)pkcs11Lib;
                                            // The high-level session offers no point between
                                            // sign-init and sign, so reflection takes the wrapped
                                            // low-level library from the private _pkcs11Library
                                            // field. The cast only works when that field holds the
                                            // LowLevelAPI80 library type.
                                            Net.Pkcs11Interop.LowLevelAPI80.Pkcs11Library lowLevel = (Net.Pkcs11Interop.LowLevelAPI80.Pkcs11Library)high.GetType().GetField("_pkcs11Library", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(high);
                                            // The low-level calls take raw numeric handles, so
                                            // these are taken from the high-level session and key
                                            // objects.
                                            ulong sessionHandle = session.SessionId;
                                            ulong privKeyHandle = foundObjectsPri[0].ObjectId;

                                            LogFactory.Info($"privKeyHandle = {privKeyHandle}");
                                            LogFactory.Info($"sessionHandle = {sessionHandle}");

                                            // CKM_RSA_PKCS takes no mechanism parameter, so only
                                            // the mechanism type is set.
                                            Net.Pkcs11Interop.LowLevelAPI80.CK_MECHANISM mechanism = new Net.Pkcs11Interop.LowLevelAPI80.CK_MECHANISM
                                            {
                                                Mechanism = (ulong)CKM.CKM_RSA_PKCS
                                            };
                                            foreach (var prop in foundObjectsPri[0].GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                                            {
                                                LogFactory.Info($"ObjField: {prop.Name} | Value: {prop.GetValue(foundObjectsPri[0])}");
                                            }
                                            // C_SignInit is called first to start the sign operation
                                            CKR rv = lowLevel.C_SignInit(sessionHandle, ref mechanism, privKeyHandle);
                                            LogFactory.Info($"C_SignInit rv = {rv}");
                                            if (rv != CKR.CKR_OK)
                                                throw new Pkcs11Exception("C_SignInit", rv);

                                            // NOW do the Context Specific login
                                            // The login must be done AFTER SignInit but BEFORE C_Sign
                                            SafePIN.WithSafeByteArray(pin, pinBytes =>
                                            {
                                                try
                                                {
                                                    // Under PKCS#11, a key with CKA_ALWAYS_AUTHENTICATE
                                                    // needs a CKU_CONTEXT_SPECIFIC login for each
                                                    // signing operation. The raw call takes the PIN
                                                    // length explicitly.
                                                    rv = lowLevel.C_Login(sessionHandle, CKU.CKU_CONTEXT_SPECIFIC, pinBytes, (ulong)pinBytes.Length);
                                                    if (rv != CKR.CKR_OK)
                                                        throw new Pkcs11Exception("C_Login ContextSpecific", rv);
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogFactory.Error("Exception during C_Login: " + ex.Message);
                                                    // Fallback to normal login
                                                    try
                                                    {
                                                        rv = lowLevel.C_Login(sessionHandle, CKU.CKU_USER, pinBytes, (ulong)pinBytes.Length);
                                                        if (rv != CKR.CKR_OK)
                                                            throw new Pkcs11Exception("C_Login User", rv);
                                                    }
                                                    catch { }
                                                }
                                                return true;
                                            });

                                            // Now call C_Sign with the context-specific session
                                            ulong pulSignatureLen = 0;
                                            // This uses the standard two-call form. The first call
                                            // passes a null buffer and only writes the required
                                            // length into pulSignatureLen, such as 256 for a
                                            // 2048-bit RSA key. The second call fills a buffer of
                                            // that size.
                                            rv = lowLevel.C_Sign(sessionHandle, baDigestInfo, (ulong)baDigestInfo.Length, null, ref pulSignatureLen);
                                            if (rv != CKR.CKR_OK)
                                                throw new Pkcs11Exception("C_Sign get length", rv);

                                            byte[] pSignature = new byte[(int)pulSignatureLen];
                                            rv = lowLevel.C_Sign(sessionHandle, baDigestInfo, (ulong)baDigestInfo.Length, pSignature, ref pulSignatureLen);
                                            if (rv != CKR.CKR_OK)
                                                throw new Pkcs11Exception("C_Sign", rv);

                                            // The result is the raw RSA signature, the form the
                                            // CmsSignerWithHash builders take as signatureValue.
                                            return pSignature;
                                        }
                                        else
                                        {
                                            LogFactory.Info("The private key does not require always authenticate. Will sign without additional login.");

                                            // The high-level Sign performs init and sign in one
                                            // call. That works here because this key needs no
                                            // login between them.
                                            using (IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                                            {
                                                return session.Sign(mechanism, foundObjectsPri[0], baDigestInfo);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                    finally
                                    {
                                        try
                                        {
                                            // Logout runs after either branch and after an
                                            // exception. Its own failure, as when no login
                                            // happened because pin was null, is ignored, so it
                                            // cannot replace the signature or the original error.
                                            session.Logout();
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                }
                // This is reached only when no listed slot reported a token.
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        private byte[] CreateDigestInfo(byte[] hash, string hashOid)
        {
            // The AlgorithmIdentifier carries the NULL parameters that PKCS#1 v1.5 requires. For a
            // 32-byte SHA-256 hash the DigestInfo is 51 bytes: a 15-byte identifier sequence, a
            // 34-byte octet string and a 2-byte outer header.
            DigestInfo digestInfo = new DigestInfo(
                new AlgorithmIdentifier(new DerObjectIdentifier(hashOid), DerNull.Instance), hash);
            return digestInfo.GetDerEncoded();
        }


        public string SignHash(byte[] hashData, X509Certificate2 certificate)
        {
            // A null or empty hash is rejected before the store key is used.
            if (hashData == null || hashData.Length == 0)
                throw new ArgumentException("Hash data cannot be empty.");

            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // SHA-256 and PKCS#1 v1.5 must stay the same as in VerifyHash, or that check returns
            // false for every signature made here.
            byte[] signatureBytes = StoreKeySigning.SignHashRsa(
                certificate,
                hashData,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // Base64 is the form VerifyHash expects as its base64Signature argument.
            return Convert.ToBase64String(signatureBytes);
        }

        public bool VerifyHash(
            byte[] hashData,
          string base64Signature,
          X509Certificate2 certificate)
        {
            try
            {
                // Invalid Base64 throws here, and the catch below turns that into false.
                byte[] signatureBytes = Convert.FromBase64String(base64Signature);

                // GetRSAPublicKey returns null for a non-RSA certificate, and the exception that
                // follows is caught as false. The key is disposed after the check.
                using (RSA rsaKey = certificate.GetRSAPublicKey())
                {
                    return rsaKey.VerifyHash(
                        hashData,
                        signatureBytes,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                // Any failure, including a null certificate, is reported as false rather than
                // thrown.
                return false;
            }
        }
    }
}
