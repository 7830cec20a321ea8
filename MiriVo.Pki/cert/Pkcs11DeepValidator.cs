/*
 * Checks a PKCS#11 signing library in two ways, each loading the module at libraryPath through
 * Pkcs11Interop and counting the functional groups that succeed. CheckRobustness walks the slots
 * that hold a token and finds the X.509 certificate whose serial matches. It then logs in with the
 * PIN and signs random data with the private key that shares that certificate's CKA_ID, passing
 * once the count reaches 5. CheckRobustnessNoPin stays read-only on the first slot and passes at 5
 * of up to 7 groups. Neither method keeps state between calls, and every outcome is returned
 * through the out report text.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;

namespace MiriVo.Pki.cert
{
    public class Pkcs11DeepValidator
    {
        /// <summary>
        /// groupsTested counts the stages passed and doubles as the step number in the failure
        /// report. On each slot, library load, slot list, session and certificate match reach 4, so
        /// only a non-empty signature (+2, giving 6) lifts it past the threshold of 5 there.
        /// </summary>
        public bool CheckRobustness(string libraryPath, string pin, string serialNumber, out string report)
        {
            report = "";
            int groupsTested = 0;

            try
            {
                var factories = new Net.Pkcs11Interop.HighLevelAPI.Pkcs11InteropFactories();
                // The using block disposes the loaded library on every exit path, including the
                // early returns from inside the slot loop.
                using (var pkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
                {
                    groupsTested++;
                    // Only slots that currently hold a token are listed, so an unplugged token
                    // ends here with report text and false rather than an exception.
                    var slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent);
                    if (slots.Count == 0)
                    {
                        report = "No Token present for deep testing.";
                        return false;
                    }
                    groupsTested++;

                    foreach (var slot in slots)
                    {
                        // Each slot counts on from library load and slot list alone, so the groups
                        // of a skipped slot never add up toward the threshold of another.
                        groupsTested = 2;
                        // A read-write session is opened per slot; the login and signing below
                        // both happen in it.
                        using (var session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadWrite))
                        {
                            groupsTested++;

                            // Test Public Operations: Look for certificates
                            var findAttributes = new List<IObjectAttribute>
                            {
                                session.Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_CERTIFICATE),
                                session.Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_CERTIFICATE_TYPE, Net.Pkcs11Interop.Common.CKC.CKC_X_509)
                            };

                            // The certificate search needs no login and matches every X.509
                            // certificate object the session can see.
                            List<IObjectHandle> foundObjects = session.FindAllObjects(findAttributes);
                            byte[] certBytes = null;

                            foreach (var handle in foundObjects)
                            {
                                var attributeValues = new List<Net.Pkcs11Interop.Common.CKA>{
                                    Net.Pkcs11Interop.Common.CKA.CKA_VALUE,
                                    Net.Pkcs11Interop.Common.CKA.CKA_ID
                                };
                                // Values come back in the requested order, so index 0 is the DER
                                // certificate and index 1 the identifier used to find the key.
                                List<IObjectAttribute> attributes = session.GetAttributeValue(handle, attributeValues);

                                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(attributes[0].GetValueAsByteArray());
                                // Serials are compared as hex text with case ignored, e.g. "0a1b"
                                // matches "0A1B"; a null serialNumber throws here and is reported
                                // by the outer catch.
                                if (cert.GetSerialNumberString().ToUpper().Equals(serialNumber.ToUpper()))
                                {
                                    // certBytes receives the CKA_ID, not the certificate, and is
                                    // the link to the private key searched below.
                                    certBytes = attributes[1].GetValueAsByteArray();
                                    break;
                                }
                            }

                            // A slot without a matching certificate is skipped before login, so
                            // the PIN is sent only to a token holding the requested certificate.
                            if (certBytes == null) continue;
                            groupsTested++;

                            // Test Private Operations: Sign data
                            session.Login(CKU.CKU_USER, pin);
                            try
                            {
                                var privAttributes = new List<IObjectAttribute>
                                {
                                    session.Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_PRIVATE_KEY),
                                    session.Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_ID, certBytes)
                                };

                                List<IObjectHandle> privObjects = session.FindAllObjects(privAttributes);
                                if (privObjects.Count > 0)
                                {
                                    // The 32 random bytes are signed with CKM_RSA_PKCS, which pads
                                    // the data as given without hashing it. The signature is only
                                    // checked for being non-empty.
                                    byte[] dataToSign = new byte[32];
                                    new Random().NextBytes(dataToSign);

                                    using (IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                                    {
                                        byte[] signature = session.Sign(mechanism, privObjects[0], dataToSign);
                                        if (signature != null && signature.Length > 0)
                                        {
                                            groupsTested += 2; // Signing functional tested
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Logout runs even when Sign throws, so the session is logged out
                                // before the exception reaches the outer catch.
                                session.Logout();
                            }

                            // Success returns from inside the slot loop; below the threshold the
                            // loop moves on to the next slot.
                            if (groupsTested >= 5)
                            {
                                report = "Success: Passed " + groupsTested + " functional groups (Sign OK).";
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The step number is how many groups had passed before the exception. For a
                // single-slot token, 3 means load, slot list and session worked but the
                // certificate search, attribute read or certificate parse failed.
                report = "Failure at Step " + groupsTested + ": " + ex.Message;
                return false;
            }

            // Reached when every slot was tried without passing, e.g. no certificate with the
            // given serial, or no private key with its CKA_ID.
            report = "Could not complete all tests (Token/Cert not found).";
            return false;
        }

        /// <summary>
        /// Never logs in and looks only at the first slot with a token. It returns true at 5 or
        /// more of the 7 numbered groups, or when no token is present at all.
        /// </summary>
        public bool CheckRobustnessNoPin(string libraryPath, out string report)
        {
            report = "";
            int totalTests = 0;
            try
            {
                var factories = new Net.Pkcs11Interop.HighLevelAPI.Pkcs11InteropFactories();
                using (var pkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
                {
                    totalTests++; // 1: Library Load Success

                    var slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent);
                    if (slots.Count == 0)
                    {
                        report = "Library OK, but no Token present.";
                        return true; // Soft pass for library existing
                    }
                    totalTests++; // 2: Slot List Success

                    using (var session = slots[0].OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                    {
                        totalTests++; // 3: Open Session Success

                        // Thử tìm kiếm một object bất kỳ (không cần pin để tìm Public Cert)
                        var attr = new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_CERTIFICATE) };
                        var handles = session.FindAllObjects(attr);
                        if (handles != null) totalTests++; // 4: Find Objects Success

                        // Thử lấy giá trị attribute của object (ngay cả cert công khai)
                        if (handles.Count > 0)
                        {
                            var attrValues = new List<Net.Pkcs11Interop.Common.CKA> { Net.Pkcs11Interop.Common.CKA.CKA_CLASS };
                            session.GetAttributeValue(handles[0], attrValues);
                            totalTests++; // 5: Get Attribute Success (Call only, don't force check content)
                        }

                        // Kiểm tra thông tin session và slot như một chức năng cơ bản
                        var sessionInfo = session.GetSessionInfo();
                        if (sessionInfo != null) totalTests++; // 6: Session Info Retrieved

                        var slotInfo = slots[0];
                        // Group 7 needs CKM_RSA_PKCS in the slot's mechanism list with its sign
                        // flag set; a token without RSA signing just misses this group.
                        if (slotInfo.GetMechanismList().Contains(Net.Pkcs11Interop.Common.CKM.CKM_RSA_PKCS))
                        {
                            var mechInfo = slotInfo.GetMechanismInfo(Net.Pkcs11Interop.Common.CKM.CKM_RSA_PKCS);
                            if (mechInfo.MechanismFlags.Sign) totalTests++; // 7: Mechanism Supported
                        }
                    }
                }
                report = "Verified " + totalTests + " functional groups. Driver is healthy.";
                // Example: a token with no certificates but with session info and RSA signing
                // scores load, slots, session, find, session info and mechanism, which is 6, and
                // passes.
                return totalTests >= 5;
            }
            catch (Exception ex)
            {
                // Any failure, from loading the module through reading mechanism info, ends here
                // with false.
                report = "Incompatible Driver: " + ex.Message;
                return false;
            }
        }
    }
}
