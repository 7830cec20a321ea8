/*
 * The catalog of verification reason codes: a short Vietnamese title for each code the v2
 * validation and revocation checks produce. Annotate fills the missing titles of a report's
 * conclusion, signatures, paths, revocation checks, attempts and timestamps, and keeps the
 * verifyState / verifyErrorCode pair that older clients read in step with the conclusion: a
 * passing report carries "OK", any other state its reason code (or the state when none is set).
 */
using ZalvaRia.Models;

namespace ZalvaRia.Services
{
    /// <summary>
    /// Fills in the human-readable titles of verification reports from a fixed table keyed by
    /// reason code, and fills in the legacy verifyState / verifyErrorCode fields.
    /// </summary>
    public static class VerifyErrorCatalog
    {
        /// <summary>
        /// The comparer ignores case, so "cert_expired" and "CERT_EXPIRED" find the same title. The
        /// keys must stay the exact codes that the checks emit.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new(StringComparer.OrdinalIgnoreCase)
        {
            ["OK"] = "Hợp lệ",
            ["EMPTY_FILE"] = "Không có file để kiểm tra",
            ["FILE_TOO_LARGE"] = "Tệp vượt quá dung lượng cho phép",
            ["VALIDATION_TIMEOUT"] = "Kiểm tra quá thời gian cho phép",
            ["SYSTEM_ERROR"] = "Lỗi hệ thống khi kiểm tra",
            ["UNSUPPORTED_FORMAT"] = "Định dạng tệp không được hỗ trợ",
            ["NO_SIGNATURE"] = "Tài liệu không có chữ ký",
            ["SIGNATURE_VALID"] = "Chữ ký hợp lệ",
            ["SIGNATURE_INTEGRITY_FAILED"] = "Tài liệu đã bị thay đổi sau khi ký",
            ["PARTIAL_COVERAGE"] = "Chữ ký không bao phủ toàn bộ tài liệu",
            ["CERT_EXPIRED"] = "Chứng thư đã hết hạn",
            ["CERT_NOT_YET_VALID"] = "Chứng thư chưa đến ngày hiệu lực",
            ["CERT_REVOKED"] = "Chứng thư đã bị thu hồi",
            ["CHAIN_UNTRUSTED"] = "Chuỗi chứng thực chưa được tin cậy",
            ["CHAIN_TRUSTED"] = "Chuỗi chứng thực được tin cậy",
            ["CERT_VALID"] = "Chứng thư hợp lệ",
            ["CERT_UNREADABLE"] = "Không đọc được chứng thư",
            ["ISSUER_NOT_FOUND"] = "Không tìm thấy chứng thư CA phát hành",
            ["NO_TIMESTAMP"] = "Không có dấu thời gian",
            ["TIMESTAMP_VALID"] = "Dấu thời gian hợp lệ",
            ["TIMESTAMP_IMPRINT_MISMATCH"] = "Dấu thời gian không khớp với chữ ký",
            ["OCSP_GOOD"] = "OCSP: chứng thư chưa bị thu hồi",
            ["OCSP_REVOKED"] = "OCSP: chứng thư đã bị thu hồi",
            ["OCSP_NO_URL"] = "Chứng thư không khai báo OCSP",
            ["OCSP_POLICY_BLOCKED"] = "Địa chỉ OCSP/CRL bị chặn (mạng nội bộ)",
            ["OCSP_CONNECTION_TIMEOUT"] = "Máy chủ OCSP không phản hồi",
            ["OCSP_HTTP_ERROR"] = "Máy chủ OCSP trả lỗi HTTP",
            ["CRL_GOOD"] = "CRL: chứng thư chưa bị thu hồi",
            ["CRL_REVOKED"] = "CRL: chứng thư đã bị thu hồi",
            ["CRL_NO_URL"] = "Chứng thư không khai báo CRL",
        };

        /// <summary>
        /// Gives null both for a null code and for a code missing from the table, so callers can
        /// assign the result without checking it first.
        /// </summary>
        public static string? TitleOf(string? code) => code != null && Titles.TryGetValue(code, out var t) ? t : null;

        public static void Annotate(ValidationV2Response report)
        {
            // The ??= creates an empty conclusion when the report has none, so the report always
            // comes back with an Overall and the lines below never dereference null.
            var overall = report.Overall ??= new ValidationConclusion();
            // The ??= fills a title only where none is set, so a title already chosen upstream is
            // never overwritten. The same holds for every loop below.
            overall.ReasonTitle ??= TitleOf(overall.ReasonCode);
            report.VerifyState = overall.State;
            // For example, a Pass state gives "OK". A failing state with ReasonCode "CERT_REVOKED"
            // gives "CERT_REVOKED". A failing state with no reason code gives the state value
            // itself.
            report.VerifyErrorCode = overall.State == ValidationStates.Pass ? "OK" : overall.ReasonCode ?? overall.State;
            // These collections are enumerated without null checks, so the report must arrive with
            // each of them set, even if empty.
            foreach (var s in report.Signatures) s.ReasonTitle ??= TitleOf(s.ReasonCode);
            foreach (var p in report.CertificatePaths) p.ReasonTitle ??= TitleOf(p.ReasonCode);
            foreach (var t in report.Timestamps) t.ReasonTitle ??= TitleOf(t.ReasonCode);
            foreach (var rc in report.RevocationChecks)
            {
                rc.ReasonTitle ??= TitleOf(rc.ReasonCode);
                // Each revocation check holds its own attempts, so titles are filled at both
                // levels.
                foreach (var a in rc.Attempts) a.ReasonTitle ??= TitleOf(a.ReasonCode);
            }
        }

        public static void Annotate(RevocationCheckResponse response)
        {
            // A response without a Result is left unchanged.
            if (response.Result != null) response.Result.ReasonTitle ??= TitleOf(response.Result.ReasonCode);
        }
    }
}
