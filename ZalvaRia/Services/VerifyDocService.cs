/*
 * Verifies signed documents and standalone certificates, and turns the results into report
 * objects. VerifyDocDetailed passes the document to VerifyService as base64. For each signer it
 * then maps certificate details, runs a live revocation check, and derives a validity flag, a
 * message and a line-by-line breakdown. VerifyCertDetailedAsync parses PEM, PKCS#7 or DER bytes,
 * treats the first certificate as the subject, and runs a chain revocation check, a CRL download,
 * or both, depending on the method string. Certificates with no raw bytes are looked up by serial
 * in the current-user and local-machine X509 stores.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MiriVo.Pki;
using ZalvaRia.Models;

namespace ZalvaRia.Services;

/// <summary>
/// Has no fields, so calls share no state; each method works only on its arguments, the certificate
/// stores and the network.
/// </summary>
public static class VerifyDocService
{
    // ───────────────────────────────── VERIFY DOCUMENT ─────────────────────────────────

    public static DocVerifyReport VerifyDocDetailed(byte[] fileBytes, string docType, string fileName)
    {
        // VerifyService takes base64 input, so the raw bytes are encoded once here for all three
        // formats.
        string base64 = Convert.ToBase64String(fileBytes);
        DocVerifyResult result;

        try
        {
            // Any docType other than "xml" or "cms", including null or an unknown value, is
            // verified as PDF.
            result = docType switch
            {
                "xml" => VerifyService.VerifyXml(base64, true),
                "cms" => VerifyService.VerifyCms(base64, true),
                _     => VerifyService.VerifyPdf(base64, true)
            };
        }
        catch (Exception ex)
        {
            // A verifier exception yields a Status 0 report with no signatures, so TotalSigs and
            // AllValid keep their defaults.
            return new DocVerifyReport
            {
                Status   = 0,
                Message  = ex.Message,
                DocType  = docType,
                FileName = fileName
            };
        }

        // Uses the same fallback as the dispatch above: anything that is not xml or cms is
        // labelled PAdES.
        string standard = docType switch
        {
            "xml" => "XAdES",
            "cms" => "CMS/CAdES",
            _     => "PAdES"
        };

        var sigs = new List<SignatureDetail>();
        // Index is zero-based and follows the order in which VerifyService returns the signers.
        int idx = 0;

        foreach (var s in result.Signers)
        {
            // Map cert
            var certDetail = BuildCertDetail(s);

            // Revocation result — dùng kết quả OCSP đã check trong VerifyService
            var revResult = CheckRevocationFromSigner(s);

            // ByteRangeCoversFull is set only for byte-range signatures. A null value counts as
            // full coverage, so XML and CMS signers are not failed on this check.
            bool isFullCoverage = s.ByteRangeCoversFull ?? true;

            // Checks run in priority order and only the first failure is reported. For example, a
            // tampered signature with an expired certificate reports tampering, not expiry.
            // Unreachable or unknown revocation and a weak hash only add a warning to a valid
            // message.
            string validMsg;
            if (!s.IntegrityOk)
                validMsg = "Tài liệu đã bị thay đổi sau khi ký";
            else if (s.ByteRangeCoversFull == false)
                validMsg = "Chữ ký không bao phủ toàn bộ tài liệu (nội dung có thể bị sửa sau khi ký)";
            else if (s.CertExpired)
                validMsg = "Chứng thư đã hết hạn";
            else if (!s.CertValid)
                validMsg = "Chứng thư không hợp lệ";
            else if (revResult?.Status == "revoked")
                validMsg = "Chứng thư đã bị thu hồi";
            else if (revResult?.Status == "unreachable" || revResult?.Status == "unknown")
                validMsg = $"Chữ ký hợp lệ (cảnh báo: {revResult.Message})";
            else if (s.IsWeakAlgorithm)
                validMsg = $"Chữ ký hợp lệ (cảnh báo: thuật toán {s.HashAlgorithm} không còn an toàn)";
            else
                validMsg = "Chữ ký hợp lệ";

            // Warnings do not fail validity. Unreachable or unknown revocation, a weak hash, or a
            // missing timestamp still leave isValid true. Of the revocation results, only
            // "revoked" makes it false.
            bool isValid = s.IntegrityOk
                && s.CertValid
                && !s.CertExpired
                && revResult?.Status != "revoked"
                && isFullCoverage;

            var sig = new SignatureDetail
            {
                Index                 = idx++,
                FieldName             = s.FieldName,
                SigningStandard       = standard,
                SignedAt              = s.SignedAt,
                Reason                = s.Reason,
                Location              = s.Location,
                IntegrityOk           = s.IntegrityOk,
                IsValid               = isValid,
                ValidationMessage     = validMsg,
                Cert                  = certDetail,
                RevocationAtSigningTime = revResult,
                HashAlgorithm         = s.HashAlgorithm,
                IsWeakAlgorithm       = s.IsWeakAlgorithm,
                HasTimestamp          = s.HasTimestamp,
                TimestampSignedAt     = s.TimestampSignedAt,
                ByteRangeCoversFull   = s.ByteRangeCoversFull,
                IntegrityBreakdown    = BuildIntegrityBreakdown(s, revResult)
            };

            sigs.Add(sig);
        }

        // AllValid needs at least one signature, so a document with no signers is never all-valid,
        // even when Status is 1. VerifiedAt is local time in round-trip "o" format.
        return new DocVerifyReport
        {
            Status    = result.Success ? 1 : 0,
            Message   = result.Message,
            DocType   = docType,
            FileName  = fileName,
            TotalSigs = sigs.Count,
            AllValid  = sigs.Count > 0 && sigs.All(s => s.IsValid),
            Signatures = sigs,
            VerifiedAt = DateTime.Now.ToString("o")
        };
    }

    /// <summary>
    /// Produces one readable line per check, marked ✓ for a pass, ✗ for a failure and ⚠ for a
    /// warning, plus boolean flags for the same checks.
    /// </summary>
    private static IntegrityBreakdown BuildIntegrityBreakdown(DocSignerDetail s, RevocationInfo? rev)
    {
        var details = new List<string>();
        details.Add(s.IntegrityOk
            ? "✓ Chữ ký mật mã hợp lệ — dữ liệu chưa bị thay đổi"
            : "✗ Chữ ký mật mã không hợp lệ — tài liệu có thể đã bị sửa đổi");

        // The coverage line appears only when the verifier reported coverage, which is for
        // byte-range signatures.
        if (s.ByteRangeCoversFull.HasValue)
            details.Add(s.ByteRangeCoversFull.Value
                ? "✓ Vùng ký bao phủ toàn bộ file PDF"
                : "✗ Vùng ký KHÔNG bao phủ toàn bộ file — có thể có nội dung bị thêm sau khi ký");

        details.Add(!s.IsWeakAlgorithm
            ? $"✓ Thuật toán hash: {s.HashAlgorithm ?? "Unknown"} (an toàn)"
            : $"⚠ Thuật toán hash: {s.HashAlgorithm ?? "Unknown"} — không còn phù hợp cho chữ ký mới");

        // A missing timestamp is only a warning line here; it never affects IsValid.
        details.Add(s.HasTimestamp
            ? $"✓ Có timestamp hợp lệ tại: {s.TimestampSignedAt}"
            : "⚠ Không có timestamp — không thể xác minh chính xác thời điểm ký");

        // The status strings come from CheckRevocationFromSigner. "invalid" and "unknown" both
        // reach the last arm and are shown as undetermined.
        if (rev != null)
            details.Add(rev.Status switch
            {
                "good"        => "✓ Chứng thư chưa bị thu hồi (OCSP: good)",
                "revoked"     => "✗ Chứng thư đã bị thu hồi",
                "expired"     => "✗ Chứng thư đã hết hạn",
                "unreachable" => $"⚠ Không kết nối được máy chủ OCSP (soft-fail): {rev.Message}",
                _             => $"⚠ Trạng thái thu hồi không xác định: {rev.Message}"
            });

        return new IntegrityBreakdown
        {
            SignatureCryptoOk    = s.IntegrityOk,
            ByteRangeCoversFull  = s.ByteRangeCoversFull,
            HashAlgorithmOk      = !s.IsWeakAlgorithm,
            HasTimestamp         = s.HasTimestamp,
            Details              = details
        };
    }

    // ───────────────────────────────── VERIFY CERTIFICATE ─────────────────────────────────

    public static async Task<CertVerifyReport> VerifyCertDetailedAsync(byte[] certBytes, string method)
    {
        // If none of the three parsers accepts the input, the empty list short-circuits to a
        // Status 0 report.
        var certs = ParseCertBytes(certBytes);
        if (certs.Count == 0)
            return new CertVerifyReport { Status = 0, Message = "Không thể đọc dữ liệu chứng thư. Hãy kiểm tra lại định dạng file." };

        // The parser's order decides the subject: only the first certificate is checked, and the
        // rest are only described.
        var mainCert = certs[0];
        var chainCerts = certs.Skip(1).ToList();

        var certDetail = MapCertToDetail(mainCert);
        var chainDetails = chainCerts.Select(MapCertToDetail).ToList();

        // Revocation check — dùng logic trực tiếp thay vì gọi VerifyService.VerifyCertOcsp
        // (VerifyService.VerifyCertOcsp đọc từ store, không nhận bytes)
        RevocationInfo? ocspResult = null;
        RevocationInfo? crlResult  = null;

        // method is compared case-sensitively. Any other value, such as "none" or "OCSP", skips
        // both checks and leaves both results null.
        if (method == "ocsp" || method == "both")
        {
            var (ocspStatus, ocspMsg) = CheckOcsp(mainCert);
            ocspResult = new RevocationInfo { Method = "ocsp", Status = ocspStatus, Message = ocspMsg, CheckedAt = DateTime.Now.ToString("o") };
        }

        if (method == "crl" || method == "both")
        {
            var (crlStatus, crlMsg) = await CheckCrlAsync(mainCert);
            crlResult = new RevocationInfo { Method = "crl", Status = crlStatus, Message = crlMsg, CheckedAt = DateTime.Now.ToString("o") };
        }

        // Xác định OverallValid
        bool isExpired   = DateTime.Now > mainCert.NotAfter;
        bool notYetValid = DateTime.Now < mainCert.NotBefore;
        bool isRevoked   = ocspResult?.Status == "revoked" || crlResult?.Status == "revoked";
        // A revocation status of "invalid" makes overallValid false without setting isRevoked. An
        // in-date certificate whose chain fails to build therefore gets the undetermined message.
        // "unknown" and "unreachable" are tolerated as soft failures.
        bool overallValid = !isExpired && !notYetValid && !isRevoked
                            && (ocspResult == null || ocspResult.Status is "good" or "unknown" or "unreachable")
                            && (crlResult == null   || crlResult.Status  is "good" or "unknown" or "unreachable");

        // Date problems take priority over revocation in the message, so a certificate that is
        // both revoked and expired is reported as expired.
        string msg = isExpired  ? "Chứng thư đã hết hạn"
                   : notYetValid ? "Chứng thư chưa có hiệu lực"
                   : isRevoked   ? "Chứng thư đã bị thu hồi"
                   : overallValid ? "Chứng thư hợp lệ"
                   : "Không xác định được trạng thái chứng thư";

        // OCSP/CRL kết quả gắn vào cert detail
        certDetail.Revocation = ocspResult ?? crlResult;

        // Status 1 only means the bytes were parsed and checked; the verdict on the certificate is
        // in OverallValid and Message.
        return new CertVerifyReport
        {
            Status      = 1, // verify bản thân thành công, trạng thái cert xem overallValid
            Message     = msg,
            Cert        = certDetail,
            ChainCerts  = chainDetails,
            OcspResult  = ocspResult,
            CrlResult   = crlResult,
            OverallValid = overallValid,
            VerifiedAt  = DateTime.Now.ToString("o")
        };
    }

    // Parse cert bytes: PEM, P7B/CMS hoặc DER
    public static List<X509Certificate2> ParseCertBytes(byte[] data)
    {
        // Tries PEM first, then the collection importer, then the single-certificate constructor,
        // and returns at the first that yields anything. When nothing parses, the result is an
        // empty list, not null.
        var list = new List<X509Certificate2>();

        // Thử PEM
        try
        {
            string text = Encoding.UTF8.GetString(data);
            // Only text that contains a PEM armour header is sent to ImportFromPem; other input
            // falls through to the binary parsers.
            if (text.Contains("-----BEGIN"))
            {
                var col = new X509Certificate2Collection();
                col.ImportFromPem(text);
                list.AddRange(col.Cast<X509Certificate2>());
                // If the PEM import finds no certificates, the list stays empty and the binary
                // parsers are tried next.
                if (list.Count > 0) return list;
            }
        }
        catch { /* ignore */ }

        // Thử PKCS7/CMS (.p7b)
        try
        {
            var col = new X509Certificate2Collection();
            // X509Certificate2Collection.Import also accepts a single DER certificate, so the DER
            // step is reached only when this call throws or yields nothing.
            col.Import(data);
            list.AddRange(col.Cast<X509Certificate2>());
            if (list.Count > 0) return list;
        }
        catch { /* ignore */ }

        // Thử DER
        try
        {
            var cert = new X509Certificate2(data);
            list.Add(cert);
            return list;
        }
        catch { /* ignore */ }

        return list;
    }

    // ───────────────────────────────── HELPERS ─────────────────────────────────

    public static CertDetail MapCertToDetail(X509Certificate2 cert)
    {
        // Lấy OCSP URLs từ CertExtention
        List<string> ocspUrls;
        // Missing or unreadable authority-information-access data gives an empty OCSP URL list
        // instead of an exception.
        try { ocspUrls = MiriVo.Pki.CertExtention.GetAuthorityInformationAccessOcspUrl(cert); }
        catch { ocspUrls = new List<string>(); }

        // CRL URLs từ extension 2.5.29.31
        var crlUrls = ExtractUrls(cert, "2.5.29.31");

        // Build chain
        var chainNames = new List<string>();
        try
        {
            // The chain is built with no revocation lookup. Names are kept only if Build succeeds,
            // so an untrusted or incomplete chain leaves Chain empty.
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (chain.Build(cert))
            {
                foreach (var el in chain.ChainElements)
                    chainNames.Add(el.Certificate.GetNameInfo(X509NameType.SimpleName, false));
            }
        }
        catch { /* ignore */ }

        // Key size
        int keySize = 0;
        try
        {
            // KeySize stays 0 for keys that are neither RSA nor ECDSA.
            var rsa = cert.GetRSAPublicKey();
            if (rsa != null) keySize = rsa.KeySize;
            else { var ecdsa = cert.GetECDsaPublicKey(); if (ecdsa != null) keySize = ecdsa.KeySize; }
        }
        catch { /* ignore */ }

        // IsCa
        bool isCa = false;
        try
        {
            // isCa is false both when the basic-constraints extension is absent and when it marks
            // an end-entity certificate.
            var bc = cert.Extensions["2.5.29.19"] as X509BasicConstraintsExtension;
            if (bc != null) isCa = bc.CertificateAuthority;
        }
        catch { /* ignore */ }

        // NotBefore and NotAfter are local times formatted without an offset. IsExpired is
        // computed against local time when the mapping runs.
        return new CertDetail
        {
            Subject      = cert.Subject,
            SubjectCN    = cert.GetNameInfo(X509NameType.SimpleName, false),
            Issuer       = cert.Issuer,
            IssuerCN     = cert.GetNameInfo(X509NameType.SimpleName, true),
            Serial       = cert.SerialNumber,
            NotBefore    = cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"),
            NotAfter     = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
            Thumbprint   = cert.Thumbprint,
            Algorithm    = cert.SignatureAlgorithm?.FriendlyName ?? "Unknown",
            KeySize      = keySize,
            IsExpired    = DateTime.Now > cert.NotAfter,
            IsCa         = isCa,
            OcspUrls     = ocspUrls,
            CrlUrls      = crlUrls,
            Chain        = chainNames
        };
    }

    /// <summary>
    /// Starts from the signer's own fields. If a store certificate with the same serial is found,
    /// the whole object is replaced, so values such as IsExpired are then recomputed from that
    /// certificate.
    /// </summary>
    private static CertDetail BuildCertDetail(DocSignerDetail s)
    {
        // Fallback: tạo từ DocSignerDetail
        var detail = new CertDetail
        {
            SubjectCN = s.Name,
            IssuerCN  = s.Issuer,
            Serial    = s.Serial,
            IsExpired = s.CertExpired
        };

        // Cố gắng tìm cert từ store theo serial number
        try
        {
            var cert = FindCertBySerial(s.Serial);
            if (cert != null) detail = MapCertToDetail(cert);
        }
        catch { /* ignore */ }

        return detail;
    }

    /// <summary>
    /// Always returns a RevocationInfo with Method "ocsp". A certificate that cannot be found, or
    /// any exception, gives status "unknown" instead of null.
    /// </summary>
    private static RevocationInfo? CheckRevocationFromSigner(DocSignerDetail s)
    {
        try
        {
            // Ưu tiên dùng raw cert DER bytes nếu có (an toàn nhất)
            X509Certificate2? cert = null;
            // RawCert is tried first because the serial search below ignores the issuer and takes
            // the first store match.
            if (s.RawCert != null && s.RawCert.Length > 0)
            {
                try { cert = new X509Certificate2(s.RawCert); }
                catch { /* fall back to serial search */ }
            }

            // Raw bytes that are missing and raw bytes that fail to parse both end up in the
            // serial search.
            cert ??= FindCertBySerial(s.Serial);
            if (cert == null)
                return new RevocationInfo { Method = "ocsp", Status = "unknown", Message = "Không tìm thấy chứng thư để kiểm tra thu hồi", CheckedAt = DateTime.Now.ToString("o") };

            var (status, message) = CheckOcsp(cert);
            return new RevocationInfo { Method = "ocsp", Status = status, Message = message, CheckedAt = DateTime.Now.ToString("o") };
        }
        catch (Exception ex)
        {
            return new RevocationInfo { Method = "ocsp", Status = "unknown", Message = ex.Message, CheckedAt = DateTime.Now.ToString("o") };
        }
    }

    /// <summary>
    /// Returns null for an empty serial without opening any store. Otherwise it searches
    /// CurrentUser before LocalMachine, and within each searches My, CertificateAuthority, then
    /// Root. It returns the first certificate whose serial matches case-insensitively and skips
    /// stores that cannot be opened.
    /// </summary>
    private static X509Certificate2? FindCertBySerial(string serial)
    {
        if (string.IsNullOrEmpty(serial)) return null;

        var storeNames = new[] { StoreName.My, StoreName.CertificateAuthority, StoreName.Root };
        var storeLocs  = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };

        foreach (var loc in storeLocs)
            foreach (var name in storeNames)
            {
                try
                {
                    // The using declaration disposes the store even if the search throws before
                    // Close.
                    using var store = new X509Store(name, loc);
                    store.Open(OpenFlags.ReadOnly);
                    var cert = store.Certificates.Cast<X509Certificate2>()
                        .FirstOrDefault(c => string.Equals(c.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));
                    store.Close();
                    if (cert != null) return cert;
                }
                catch { /* store permission or unavailable */ }
            }
        return null;
    }

    // ── Private OCSP/CRL helpers (copy-lite từ VerifyService priv) ──

    private static (string status, string message) CheckOcsp(X509Certificate2 cert)
    {
        // Checks revocation by building the chain with online revocation for the end certificate
        // only, with each URL fetch limited to 5 seconds. An expired certificate returns before
        // any network work.
        try
        {
            if (DateTime.Now > cert.NotAfter) return ("expired", "Chứng thư đã hết hạn");

            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);

            // A successful build returns "good". Otherwise a Revoked flag anywhere in ChainStatus
            // gives "revoked", and any other failure gives "invalid" with the first status text.
            bool valid = chain.Build(cert);
            if (valid)
                return ("good", "Chứng thư hợp lệ");

            bool revoked = chain.ChainStatus.Any(s => s.Status.HasFlag(X509ChainStatusFlags.Revoked));
            if (revoked)
                return ("revoked", "Chứng thư đã bị thu hồi");

            // If ChainStatus is empty, FirstOrDefault yields a default element whose
            // StatusInformation is null, so the generic fallback text is used.
            return ("invalid", chain.ChainStatus.FirstOrDefault().StatusInformation?.Trim() ?? "Chain không hợp lệ");
        }
        catch
        {
            // Soft-fail: không kết nối được OCSP
            return ("unreachable", "Không kết nối được máy chủ OCSP (soft-fail)");
        }
    }

    /// <summary>
    /// Downloads only the first HTTP CRL URL and looks the serial up in it. Expiry is checked
    /// first, so an expired certificate never triggers a download.
    /// </summary>
    private static async Task<(string status, string message)> CheckCrlAsync(X509Certificate2 cert)
    {
        try
        {
            if (DateTime.Now > cert.NotAfter) return ("expired", "Chứng thư đã hết hạn");

            // Lấy CRL URL
            var crlUrls = ExtractUrls(cert, "2.5.29.31");
            if (crlUrls.Count == 0)
                return ("unknown", "Chứng thư không có CRL Distribution Point");

            using var http = new HttpClient();
            // With HttpClient, a timeout surfaces as TaskCanceledException, which is handled
            // separately below.
            http.Timeout = TimeSpan.FromSeconds(8);
            byte[] crlBytes = await http.GetByteArrayAsync(crlUrls[0]);

            // Kiểm tra serial có trong CRL hay không
            bool isRevoked = IsSerialInCrl(crlBytes, cert.SerialNumber);
            return isRevoked
                ? ("revoked", "Chứng thư đã bị thu hồi (CRL)")
                : ("good", "Chứng thư hợp lệ (CRL)");
        }
        catch (TaskCanceledException)
        {
            return ("unreachable", "Hết thời gian tải CRL (timeout)");
        }
        catch (Exception ex)
        {
            // This also catches the InvalidDataException thrown by IsSerialInCrl, so a CRL that
            // cannot be parsed is reported as "unreachable" with only the first line of its
            // message.
            return ("unreachable", $"Lỗi tải CRL: {ex.Message.Split('\n')[0]}");
        }
    }

    /// <summary>
    /// The oid is used only to check that the extension exists. The URLs always come from
    /// GetCRLDistributionPoint, filtered to http and https. Any error gives an empty list.
    /// </summary>
    private static List<string> ExtractUrls(X509Certificate2 cert, string oid)
    {
        var results = new List<string>();
        try
        {
            var ext = cert.Extensions[oid];
            if (ext == null) return results;

            // The distribution points are read as ASN.1, so the DER bytes after a URL never join it.
            results.AddRange(MiriVo.Pki.CertExtention.GetCRLDistributionPoint(cert)
                .Where(url => url.StartsWith("http", StringComparison.OrdinalIgnoreCase)));
        }
        catch { /* ignore */ }
        return results;
    }

    /// <summary>
    /// Walks TBSCertList by hand: optional version, signature algorithm, issuer, thisUpdate,
    /// optional nextUpdate, then the optional revoked-certificates SEQUENCE. A CRL with no revoked
    /// list returns false.
    /// </summary>
    private static bool IsSerialInCrl(byte[] crlBytes, string certSerial)
    {
        try
        {
            // Parse CRL as ASN.1 DER và tìm serial number entries
            var reader = new AsnReader(crlBytes, AsnEncodingRules.DER);
            var seq = reader.ReadSequence(); // SEQUENCE { TBSCertList, AlgorithmIdentifier, signatureValue }
            var tbsSeq = seq.ReadSequence(); // TBSCertList

            // TBSCertList: version, signature(AlgID), issuer, thisUpdate, nextUpdate, revokedCertificates?
            // Skip version (INTEGER)
            if (tbsSeq.HasData && tbsSeq.PeekTag().TagClass == TagClass.Universal)
            {
                // version is optional — if first element is an INTEGER it's version
                if (tbsSeq.PeekTag().TagValue == (int)UniversalTagNumber.Integer) tbsSeq.ReadEncodedValue();
            }
            tbsSeq.ReadEncodedValue(); // signature algorithm
            tbsSeq.ReadEncodedValue(); // issuer DN
            tbsSeq.ReadEncodedValue(); // thisUpdate

            // nextUpdate may be absent
            if (tbsSeq.HasData)
            {
                // nextUpdate is recognised only by its time tag, so a CRL without it goes straight
                // to the revoked-list check.
                var tag = tbsSeq.PeekTag();
                if (tag.TagClass == TagClass.Universal && (tag.TagValue == (int)UniversalTagNumber.UtcTime ||
                    tag.TagValue == (int)UniversalTagNumber.GeneralizedTime))
                {
                    tbsSeq.ReadEncodedValue(); // nextUpdate
                }
            }

            if (!tbsSeq.HasData) return false;
            var revokedTag = tbsSeq.PeekTag();
            // When revokedCertificates is absent, the next element is the context-tagged
            // extensions block. It fails this check, so the method returns false.
            if (revokedTag.TagClass != TagClass.Universal || revokedTag.TagValue != (int)UniversalTagNumber.Sequence)
                return false; // no revoked list

            var revokedSeq = tbsSeq.ReadSequence(); // SEQUENCE OF RevokedCertificate
            while (revokedSeq.HasData)
            {
                // Only the serial of each entry is read. The revocation date and entry extensions
                // stay unread inside the entry's own reader, which does not affect revokedSeq.
                var entry = revokedSeq.ReadSequence();
                var serialInt = entry.ReadIntegerBytes();
                // Leading zeros are trimmed on both sides so that DER sign padding does not block
                // a match. For example, INTEGER bytes 00 8A 3F give "008A3F", then "8A3F", which
                // equals SerialNumber "008A3F" or "8A3F" after the same trim.
                string serialHex = Convert.ToHexString(serialInt.Span).TrimStart('0');
                if (string.Equals(serialHex, certSerial.TrimStart('0'), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (Exception ex)
        {
            // A body that does not read as a CRL tells nothing about the serial.
            throw new InvalidDataException("CRL không đọc được: " + ex.Message, ex);
        }
        // Reached only when the whole revoked list has been scanned without a match.
        return false;
    }
}
