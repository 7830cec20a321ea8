/*
 * The outcome of one online revocation check by SafeRevocationClient: which method ran, the
 * status (GOOD, REVOKED, UNKNOWN, STALE, INVALID, ERROR, NOT_AVAILABLE), a reason code and
 * message, the source URL and HTTP status, and the response's times as ISO-8601 text.
 */
namespace MiriVo.Pki
{
    public class RevocationProbeResult
    {
        public string Method { get; set; }
        public string Status { get; set; }
        public string ReasonCode { get; set; }
        public string Message { get; set; }
        public string SourceUrl { get; set; }
        public int? HttpStatus { get; set; }
        public string AttemptedAt { get; set; }
        public string RetrievedAt { get; set; }
        public string ProducedAt { get; set; }
        public string ThisUpdate { get; set; }
        public string NextUpdate { get; set; }
        public string RevokedAt { get; set; }
        public string RevocationReason { get; set; }
        public long DurationMs { get; set; }
    }
}
