/*
 * Finds signing certificates either in the current user's personal certificate store or on tokens
 * reached through TokenHandle, and decides whether a chosen certificate may sign. Token
 * certificates arrive as TkCert objects. Their raw bytes are parsed into X509Certificate2, then
 * matched by serial number or turned into CertificateInfo rows. Store certificates are searched by
 * serial number, optionally after TokenCertificateLoader has copied token certificates into the
 * store. checkCert runs the signing checks in a fixed order (key usage, validity dates, then
 * optionally issuer lookup and OCSP) and reports the first failure as a user-facing message with
 * ERROR, or returns SUCCESS.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvaRia.Models;

namespace MiriVo.Pki
{
    public class CertUtils
    {
        /// <summary>
        /// Return codes of checkCert: SUCCESS when every enabled check passes, ERROR at the first
        /// failure.
        /// </summary>
        public const int SUCCESS = 1;
        public const int ERROR = -1;

        /// <summary>
        /// Looks up a token certificate by serial number among the certificates TokenHandle
        /// reports. No path returns a value. An empty serial, an empty token list or no match each
        /// throw CertificateException, and a match throws NotSupportedException, so every call ends
        /// in an exception the caller must handle.
        /// </summary>
        public static P11CertExtend GetP11Cert(String serial)
        {
            if (string.IsNullOrEmpty(serial))
            {
                throw new CertificateException("Chưa chọn chứng thư số.");
            }

            List<TkCert> certs = GetP11Certificates();

            if (certs.Count == 0)
            {
                throw new CertificateException("Không tìm thấy chứng thư nào trên USB token. Hãy cắm token, kiểm tra driver rồi thử lại.");
            }

            // Matching compares the serial string of each parsed certificate exactly, case
            // included.
            TkCert tkCert = GetTkCertFromSerial(certs, serial);

            if (tkCert == null)
            {
                throw new CertificateException("Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");
            }

            throw new NotSupportedException("Chưa hỗ trợ ký bằng token PKCS#11 trên hệ điều hành này (chưa có nơi nhập PIN).");
        }

        public static bool HasDigitalSignature(X509Certificate2 cert)
        {
            X509KeyUsageExtension keyUsageExtension = cert.Extensions["2.5.29.15"] as X509KeyUsageExtension;

            if (keyUsageExtension == null)
            {
                LogFactory.Error("Certificate does not have Key Usage extension.");
                return false;
            }

            X509KeyUsageFlags keyUsages = keyUsageExtension.KeyUsages;
            // Only the DigitalSignature bit is tested; other bits such as NonRepudiation neither
            // help nor hurt.
            return (keyUsages & X509KeyUsageFlags.DigitalSignature) != 0;
        }

        
        /// <summary>
        /// Runs the pre-signing checks and stops at the first failure, setting mesg to a message
        /// that names the certificate. Key usage and the validity window are always checked. The
        /// issuer lookup and OCSP query, which may need the network, run only when
        /// checkIssuerAndRevocation is true. Unexpected exceptions inside the checks are caught,
        /// logged and turned into ERROR, so mesg is set on every return; an exception while reading
        /// the name, before the try, still propagates.
        /// </summary>
        public static int checkCert(X509Certificate2 cert, bool checkIssuerAndRevocation, out String mesg)
        {
            // Computed before the try so the outer catch can put the name in its message.
            string certName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);

            try
            {
                if (!HasDigitalSignature(cert))
                {
                    mesg = "Chứng thư \"" + certName + "\" không được phép dùng để ký số (thiếu mục đích Digital Signature trong Key Usage). Hãy chọn chứng thư ký số khác.";
                    LogFactory.Info(mesg);
                    return ERROR;
                }

                CertificateValidator validator = new CertificateValidator();

                CERTIFICATE_STATUS certStatus = validator.CheckValidTime(cert, null);
                LogFactory.Info($"certStatus={certStatus}");

                if (certStatus == CERTIFICATE_STATUS.EXPIRED)
                {
                    mesg = "Chứng thư \"" + certName + "\" đã hết hạn ngày " + cert.NotAfter.ToString("dd/MM/yyyy") + ". " +
                           "Hãy gia hạn chứng thư với nhà cung cấp hoặc chọn chứng thư khác.";
                    LogFactory.Info(mesg);
                    return ERROR;
                }
                if (certStatus == CERTIFICATE_STATUS.NOT_YET_VALID)
                {
                    mesg = "Chứng thư \"" + certName + "\" chưa đến ngày có hiệu lực (từ " + cert.NotBefore.ToString("dd/MM/yyyy HH:mm") + "). " +
                           "Hãy kiểm tra đồng hồ máy tính hoặc đợi đến ngày hiệu lực.";
                    LogFactory.Info(mesg);
                    return ERROR;
                }
                // Any status other than GOOD, EXPIRED or NOT_YET_VALID still fails, with the raw
                // status shown to the user.
                if (certStatus != CERTIFICATE_STATUS.GOOD)
                {
                    mesg = "Không kiểm tra được thời hạn của chứng thư \"" + certName + "\" (mã " + certStatus + "). Hãy thử lại hoặc chọn chứng thư khác.";
                    LogFactory.Info(mesg);
                    return ERROR;
                }

                // Without revocation checking the certificate passes here, self-signed ones
                // included.
                if (!checkIssuerAndRevocation)
                {
                    mesg = "Success";
                    LogFactory.Info(mesg);
                    return SUCCESS;
                }

                // An ordinal, case-sensitive match of the full subject and issuer strings marks
                // the certificate as self-signed. Such a certificate has no separate issuer to ask
                // about revocation, so it is rejected when revocation checking is on.
                if (string.Equals(cert.Subject, cert.Issuer, StringComparison.Ordinal))
                {
                    mesg = "Bạn đã bật tuỳ chọn LTV (nhúng thông tin thu hồi vào chữ ký), nên MiriVo phải tìm chứng thư của CA đã cấp và hỏi trạng thái thu hồi (OCSP) trước khi ký. " +
                           "Chứng thư \"" + certName + "\" là chứng thư tự ký (tự cấp cho chính nó), không có CA cấp nên không có thông tin thu hồi để nhúng. " +
                           "Cách xử lý: tắt tuỳ chọn LTV, hoặc dùng chứng thư do CA cấp.";
                    LogFactory.Info(mesg);
                    return ERROR;
                }

                // A null issuer ends the check with ERROR rather than skipping the OCSP step.
                X509Certificate2 issuerCert = validator.GetIssuerCert(cert);
                if (issuerCert == null)
                {
                    mesg = "Bạn đã bật tuỳ chọn LTV (nhúng thông tin thu hồi vào chữ ký), nên MiriVo phải tìm chứng thư của CA đã cấp và hỏi trạng thái thu hồi (OCSP) trước khi ký. " +
                           "Không tìm thấy chứng thư của CA cấp (" + cert.Issuer + ") trong kho chứng thư Windows hoặc qua đường dẫn tải của CA (AIA). " +
                           "Cách xử lý: tắt tuỳ chọn LTV nếu không cần chữ ký dài hạn; hoặc cài chứng thư CA (do nhà cung cấp chữ ký số phát hành) vào Windows; hoặc kiểm tra kết nối Internet rồi thử lại.";
                    LogFactory.Info(mesg);
                    return ERROR;
                }

                // The path holds exactly the leaf followed by its direct issuer; the issuer is
                // needed because an OCSP request identifies the certificate by its issuer's name
                // and key.
                List<X509Certificate2> certPath = new List<X509Certificate2> { cert, issuerCert };
                try
                {
                    // Only GOOD passes; REVOKED gets its own message, and every other status, such
                    // as an unknown answer, is rejected as well.
                    OcspCertStatus ocspStatus = validator.CheckOCSP(certPath, null, null);
                    if (ocspStatus == OcspCertStatus.REVOKED)
                    {
                        mesg = "Chứng thư \"" + certName + "\" đã bị CA thu hồi (OCSP trả về REVOKED), không thể dùng để ký. Hãy liên hệ nhà cung cấp chữ ký số để cấp chứng thư mới.";
                        LogFactory.Info(mesg);
                        return ERROR;
                    }
                    if (ocspStatus != OcspCertStatus.GOOD)
                    {
                        mesg = "Bạn đã bật tuỳ chọn LTV (nhúng thông tin thu hồi vào chữ ký), nên MiriVo phải tìm chứng thư của CA đã cấp và hỏi trạng thái thu hồi (OCSP) trước khi ký. " +
                               "Máy chủ OCSP của CA trả về trạng thái không xác định (" + ocspStatus + ") cho chứng thư \"" + certName + "\". " +
                               "Cách xử lý: thử lại sau; nếu vẫn lỗi, tắt tuỳ chọn LTV hoặc liên hệ nhà cung cấp chữ ký số.";
                        LogFactory.Info(mesg);
                        return ERROR;
                    }
                }
                catch (Exception e)
                {
                    // A failed OCSP query is reported here rather than in the outer catch, so the
                    // message carries the exception text and points at the revocation step.
                    LogFactory.Error("CheckOCSP Exception: " + e.Message);
                    mesg = "Bạn đã bật tuỳ chọn LTV (nhúng thông tin thu hồi vào chữ ký), nên MiriVo phải tìm chứng thư của CA đã cấp và hỏi trạng thái thu hồi (OCSP) trước khi ký. " +
                           "Không hỏi được trạng thái thu hồi (OCSP) của chứng thư \"" + certName + "\": " + e.Message + ". " +
                           "Cách xử lý: kiểm tra kết nối Internet rồi thử lại; nếu vẫn lỗi, tắt tuỳ chọn LTV hoặc liên hệ nhà cung cấp chữ ký số.";
                    LogFactory.Info(mesg);
                    return ERROR;
                }

                mesg = "Success";
                LogFactory.Info(mesg);
                return SUCCESS;
            }
            catch (Exception e)
            {
                // Reached for any failure in the checks not handled above, such as an exception
                // from CheckValidTime or GetIssuerCert.
                mesg = "Không kiểm tra được chứng thư \"" + certName + "\": " + e.Message + ". Hãy thử lại hoặc chọn chứng thư khác.";
                LogFactory.Error(mesg);
            }
            return ERROR;
        }

        /// <summary>
        /// Nếu được đặt, SelectCertificate sẽ gọi hook này để nạp chứng thư token vào kho chứng thư
        /// khi chứng thư không có sẵn trong store, rồi tìm lại.
        /// </summary>
        public static Func<bool> TokenCertificateLoader { get; set; }

        /// <summary>
        /// Returns the store certificate whose serial matches, or null. When the first search
        /// misses and TokenCertificateLoader is set, the loader runs once. An exception from the
        /// loader is logged and counted as not loaded, and only a true result triggers a second
        /// store search. An empty serial throws instead of returning null.
        /// </summary>
        public static X509Certificate2 SelectCertificate(string serialNumber = null)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new CertificateException("Chưa chọn chứng thư số.");
            }

            X509Certificate2 cert = FindInStore(serialNumber);

            if (cert == null && TokenCertificateLoader != null)
            {
                bool loaded = false;

                try
                {
                    loaded = TokenCertificateLoader();
                }
                catch (Exception e)
                {
                    LogFactory.Error("Loading token certificates into the store failed: " + e.Message);
                }

                if (loaded)
                {
                    cert = FindInStore(serialNumber);

                    if (cert != null)
                    {
                        LogFactory.Info("Certificate " + serialNumber + " loaded from the USB token into the Windows store for signing.");
                    }
                }
            }

            return cert;
        }

        /// <summary>
        /// Opens the current user's personal store read-only and returns the first certificate
        /// whose serial matches. validOnly is false, so expired or untrusted certificates are found
        /// too and left to checkCert. Returns null for an empty serial or no match.
        /// </summary>
        private static X509Certificate2 FindInStore(string serialNumber)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2 cert = null;

            X509Certificate2Collection certLst = store.Certificates;

            if (!string.IsNullOrEmpty(serialNumber))
            {
                X509Certificate2Collection result = certLst.Find(X509FindType.FindBySerialNumber, serialNumber, false);

                if (result.Count > 0)
                {
                    cert = result[0];
                }
            }

            store.Close();

            return cert;
        }

        /// <summary>
        /// Works like FindInStore, but when the serial is empty or not found it shows the Windows
        /// certificate picker over every certificate in the personal store. Cancelling the picker
        /// gives an empty selection, and the method returns null.
        /// </summary>
        public static X509Certificate2 SelectCertificateWithPicker(string serialNumber = null)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2 cert = null;

            X509Certificate2Collection certLst = store.Certificates;

            if (!string.IsNullOrEmpty(serialNumber))
            {
                X509Certificate2Collection result = certLst.Find(X509FindType.FindBySerialNumber, serialNumber, false);

                // if selected certificate still exists, skip certificate selection dialog
                if (result.Count > 0)
                {
                    cert = result[0];
                }
            }

            if (cert == null)
            {
                X509Certificate2Collection selects = X509Certificate2UI.SelectFromCollection(certLst, "Certificates List", "Choose certificate", X509SelectionFlag.SingleSelection);

                if (selects.Count > 0)
                {
                    cert = selects[0];
                }
            }

            store.Close();

            return cert;
        }

        /// <summary>
        /// Returns the first TkCert whose parsed certificate has a serial string exactly equal to
        /// serial, or null. Entries whose bytes cannot be parsed are written to the console and
        /// skipped, without stopping the search.
        /// </summary>
        public static TkCert GetTkCertFromSerial(List<TkCert> certificates, string serial)
        {
            foreach (TkCert tkCert in certificates)
            {
                try
                {
                    X509Certificate2 certificate = new X509Certificate2(tkCert.cert);

                    if (certificate.GetSerialNumberString().Equals(serial))
                    {
                        return tkCert;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
            }
            return null;
        }

        public static TkCert SelectP11Certificate()
        {
            TokenHandle handle = new TokenHandle();
            handle.GetCerts("");

            return null;
        }

        /// <summary>
        /// Creates a new TokenHandle on each call, so each call asks the tokens again instead of
        /// reusing an earlier list.
        /// </summary>
        public static List<TkCert> GetP11Certificates()
        {
            TokenHandle handle = new TokenHandle();
            return handle.GetCerts("");
        }

        /// <summary>
        /// Builds display strings of the form "CN - serial"; for example, CN Signer A with serial
        /// 0A1B gives "Signer A - 0A1B". A null list gives an empty list, and unparsable entries
        /// are skipped, so indexes here need not line up with p11Certs.
        /// </summary>
        public static List<string> GetCertListString(List<TkCert> p11Certs)
        {
            List<string> items = new List<string>();

            if (p11Certs == null)
            {
                LogFactory.Info("GetP11Certificates .Certs Null");
                return items;
            }

            LogFactory.Info("GetP11Certificates .Cert Count: " + p11Certs.Count);

            foreach (TkCert tkCert in p11Certs)
            {
                try
                {
                    X509Certificate2 certificate = new X509Certificate2(tkCert.cert);
                    string certName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                    LogFactory.Info("GetP11Certificates .certName: " + certName);
                    string serial = certificate.GetSerialNumberString();

                    items.Add($"{certName} - {serial}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
            }

            return items;
        }

        /// <summary>
        /// Converts token certificates into CertificateInfo rows holding the subject and issuer CN,
        /// the base64 DER bytes, and the validity dates as local-time "yyyy-MM-dd HH:mm:ss"
        /// strings. Entries that fail to parse are logged and dropped, so the result can be shorter
        /// than the input.
        /// </summary>
        public static List<CertificateInfo> ConvertFromP11Cert(List<TkCert> p11Certs)
        {
            List<CertificateInfo> certificates = new List<CertificateInfo>();

            foreach (TkCert tkCert in p11Certs)
            {
                try
                {
                    X509Certificate2 cert = new X509Certificate2(tkCert.cert);

                    certificates.Add(new CertificateInfo(cert.SerialNumber, Convert.ToBase64String(cert.RawData),

                            ExtractCN(cert.Subject), ExtractCN(cert.Issuer),
                            cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"),
                            cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss")));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    LogFactory.Error("ConvertFromP11Cert Error: " + ex.Message);
                }
            }

            return certificates;
        }

        /// <summary>
        /// Lists every certificate in the current user's personal store with the same fields as
        /// ConvertFromP11Cert, with no filtering by key usage or validity. When keyProvider is
        /// given, it is called once per certificate and its result is stored on the row; otherwise
        /// the row's keyProvider stays null.
        /// </summary>
        public static List<CertificateInfo> GetStoreCertificates(Func<X509Certificate2, string> keyProvider = null)
        {
            List<CertificateInfo> certificates = new List<CertificateInfo>();

            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in store.Certificates)
                {
                    certificates.Add(new CertificateInfo(cert.SerialNumber, Convert.ToBase64String(cert.RawData),
                        ExtractCN(cert.Subject), ExtractCN(cert.Issuer),
                        cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"),
                        cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"))
                    {
                        keyProvider = keyProvider != null ? keyProvider(cert) : null
                    });
                }

                store.Close();
            }

            return certificates;
        }

        /// <summary>
        /// Splits the name on commas and returns the value of the first CN= component; for example,
        /// "O=Org, CN=Signer A" gives "Signer A". A name with no CN is returned unchanged, and null
        /// or empty gives an empty string.
        /// </summary>
        public static string ExtractCN(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
                return string.Empty;

            string[] parts = distinguishedName.Split(',');
            foreach (string part in parts)
            {
                string trimmedPart = part.Trim();
                if (trimmedPart.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmedPart.Substring("CN=".Length);
                }
            }

            return distinguishedName;
        }
    }
}
