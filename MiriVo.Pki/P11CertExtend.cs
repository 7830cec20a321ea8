/*
 * Plain holder that groups the token-side certificate object from Pkcs11Interop, its
 * X509Certificate2 form, the user PIN as a SecureString, and a serial string. It has no
 * constructor and no logic. Each property stays null until a caller assigns it, and nothing checks
 * that the four belong to the same certificate. It does not dispose the SecureString or the
 * certificate; whoever creates them keeps that responsibility.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X500;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security;
using System.Security.Authentication;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Tsp;
using System.Net.Http;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509.Store;
namespace MiriVo.Pki
{
    /// <summary>
    /// Ánh xạ một chứng thư ký ĐÃ liệt kê từ thiết bị HSM sang các thành phần thư viện `Pkcs11Interop` bọc thao tác PKCS#11 với phần mềm PKA vật lý
    /// </summary>
    public class P11CertExtend
    {
        // Object thao tác mã hóa thông qua phần cứng thẻ Token đang đề cập
        public TkCert p11Cert { get; set; }
        
        // Object X509 dùng để lưu chứng thư điện tử chứa trong thông điệp (Để hiển thị tên, hạn sử dụng, ...)
        public X509Certificate2 x509Cert { get; set; }
        
        // Chuỗi PIN Token dưới dạng SecureString
        public SecureString userPin { get; set; }
        
        /// <summary>
        /// Free text assigned by the caller. Nothing here derives it from x509Cert's serial number
        /// or keeps the two in step.
        /// </summary>
        public string serial { get; set; }
    }
}
