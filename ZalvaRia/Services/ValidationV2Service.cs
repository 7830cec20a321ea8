/*
 * The v2 verification engine behind /api/v2. ValidateAsync tells a signed PDF, XML or CMS from a
 * certificate file, verifies signatures through VerifyService and turns each signer into a
 * signature entry, certificates, a path and a timestamp. ValidateCertificateFileAsync builds the
 * certificate's chain and asks OCSP (then CRL) through SafeRevocationClient. The OCSP-only and
 * CRL-only checks, the embedded-timestamp inspection, the field-by-field certificate comparison
 * and the trust store listing (the machine's Root and CA stores) complete the surface.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MiriVo.Pki;
using ZalvaRia.Models;

namespace ZalvaRia.Services
{
    /// <summary>
    /// Stateless: each call builds its own report from the input bytes, and the methods share only
    /// the private helpers below.
    /// </summary>
    public static class ValidationV2Service
    {
        /// <summary>
        /// The format test runs in a fixed order: PDF, XML, CMS with signers, then certificates. A
        /// certificates-only .p7b therefore fails the CMS test and reaches the certificate branch
        /// instead of being read as a signed document.
        /// </summary>
        public static async Task<ValidationV2Response> ValidateAsync(byte[] bytes, string fileName, CancellationToken cancellationToken)
        {
            // Math.Min keeps short files from throwing; ASCII decoding is enough because only
            // ASCII markers are searched.
            var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
            // Contains rather than StartsWith, so a PDF with stray bytes before "%PDF-" within the
            // first kilobyte is still recognised.
            if (head.Contains("%PDF-")) return FromDocument(VerifyService.VerifyPdf(Convert.ToBase64String(bytes), true), "PAdES", bytes, fileName);
            // Leading whitespace is trimmed first, so an XML file that begins with a line break
            // still counts as XML.
            if (head.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("<")) return FromDocument(VerifyService.VerifyXml(Convert.ToBase64String(bytes), true), "XAdES", bytes, fileName);
            if (LooksLikeSignedData(bytes)) return FromDocument(VerifyService.VerifyCms(Convert.ToBase64String(bytes), true), "CAdES", bytes, fileName);
            if (VerifyDocService.ParseCertBytes(bytes).Count > 0)
                return await ValidateCertificateFileAsync(bytes, fileName, cancellationToken);

            // Reached only when none of the four format tests matched.
            var unsupported = NewReport(bytes, fileName);
            unsupported.Overall = Conclusion(ValidationStates.UnsupportedFormat, "UNSUPPORTED_FORMAT", "Định dạng tệp không được hỗ trợ",
                "Hãy chọn một PDF, XML hoặc CMS đã ký, hoặc một chứng thư X.509.");
            return unsupported;
        }

        /// <summary>
        /// Takes the first certificate in the file as the leaf and the rest as chain helpers. It
        /// builds the path, finds an issuer, probes revocation and then picks one overall
        /// conclusion.
        /// </summary>
        public static async Task<ValidationV2Response> ValidateCertificateFileAsync(byte[] bytes, string fileName, CancellationToken cancellationToken)
        {
            var report = NewReport(bytes, fileName);
            var certs = VerifyDocService.ParseCertBytes(bytes);
            if (certs.Count == 0)
            {
                report.Overall = Conclusion(ValidationStates.MalformedFile, "CERT_UNREADABLE", "Không đọc được chứng thư", "Tệp không phải chứng thư X.509 (DER/PEM/P7B).");
                return report;
            }
            var leaf = certs[0];
            var (path, chainCerts) = BuildPath(leaf, certs.Skip(1), report);
            // The second element of the built chain is the issuer when there is one; for a lone or
            // self-signed leaf the chain has one element, so FindIssuer searches further.
            var issuer = chainCerts.Count > 1 ? chainCerts[1] : FindIssuer(leaf, certs);
            // A single revocation check per report, so its id is fixed.
            var check = new ValidationRevocationCheck { RevocationCheckId = "rc-1", CertificateId = AddCertificate(report, leaf, "SIGNER") };
            // Without an issuer no probe runs, Attempts stays empty and the state later falls to
            // Indeterminate with ISSUER_NOT_FOUND.
            if (issuer != null)
            {
                var ocsp = await SafeRevocationClient.CheckOcspAsync(leaf, issuer, cancellationToken);
                check.Attempts.Add(ToAttempt(ocsp));
                // CRL is tried only when OCSP gave neither GOOD nor REVOKED; an OCSP timeout or an
                // UNKNOWN answer therefore adds a CRL attempt.
                if (ocsp.Status is not ("GOOD" or "REVOKED"))
                    check.Attempts.Add(ToAttempt(await SafeRevocationClient.CheckCrlAsync(leaf, issuer, cancellationToken)));
            }
            // The first decisive attempt wins; for example, OCSP "UNKNOWN" followed by CRL "GOOD"
            // gives Pass with the CRL's reason code and message.
            var decisive = check.Attempts.FirstOrDefault(a => a.Result is "GOOD" or "REVOKED");
            check.State = decisive?.Result == "REVOKED" ? ValidationStates.Fail : decisive != null ? ValidationStates.Pass : ValidationStates.Indeterminate;
            // Falls back to the last attempt's reason, then to ISSUER_NOT_FOUND when there were no
            // attempts.
            check.ReasonCode = decisive?.ReasonCode ?? check.Attempts.LastOrDefault()?.ReasonCode ?? "ISSUER_NOT_FOUND";
            check.ReasonMessage = decisive?.ReasonMessage ?? check.Attempts.LastOrDefault()?.ReasonMessage;
            report.RevocationChecks.Add(check);

            // Conclusions are ranked: the validity dates come first, then revocation, then trust,
            // then undetermined revocation, so an expired certificate that is also revoked is
            // reported as expired. NotBefore and NotAfter are local times, which is why the local
            // clock is used.
            var now = DateTime.Now;
            if (now > leaf.NotAfter) report.Overall = Conclusion(ValidationStates.Fail, "CERT_EXPIRED", "Chứng thư đã hết hạn", $"Hết hạn ngày {leaf.NotAfter:dd/MM/yyyy}.");
            else if (now < leaf.NotBefore) report.Overall = Conclusion(ValidationStates.Fail, "CERT_NOT_YET_VALID", "Chứng thư chưa đến ngày hiệu lực", $"Hiệu lực từ {leaf.NotBefore:dd/MM/yyyy}.");
            else if (check.State == ValidationStates.Fail) report.Overall = Conclusion(ValidationStates.Fail, "CERT_REVOKED", "Chứng thư đã bị thu hồi", check.ReasonMessage);
            else if (!path.Trusted) report.Overall = Conclusion(ValidationStates.Indeterminate, "CHAIN_UNTRUSTED", "Chuỗi chứng thực chưa được tin cậy", path.ReasonMessage);
            else if (check.State != ValidationStates.Pass) report.Overall = Conclusion(ValidationStates.Indeterminate, check.ReasonCode, "Không xác định được trạng thái thu hồi", check.ReasonMessage);
            else report.Overall = Conclusion(ValidationStates.Pass, "CERT_VALID", "Chứng thư hợp lệ", "Chứng thư còn hiệu lực, chuỗi tin cậy và chưa bị thu hồi.");
            return report;
        }

        /// <summary>
        /// Runs only the OCSP probe; the token is captured in the lambda handed to the shared
        /// helper.
        /// </summary>
        public static Task<RevocationCheckResponse> CheckOcspOnlyAsync(byte[] bytes, string fileName, CancellationToken cancellationToken)
            => CheckRevocationAsync(bytes, fileName, (c, i) => SafeRevocationClient.CheckOcspAsync(c, i, cancellationToken));

        /// <summary>
        /// Runs only the CRL probe, through the same helper as the OCSP-only check.
        /// </summary>
        public static Task<RevocationCheckResponse> CheckCrlOnlyAsync(byte[] bytes, string fileName, CancellationToken cancellationToken)
            => CheckRevocationAsync(bytes, fileName, (c, i) => SafeRevocationClient.CheckCrlAsync(c, i, cancellationToken));

        /// <summary>
        /// Builds no path and no overall conclusion; on a failure it returns early with a warning
        /// and leaves Result unset.
        /// </summary>
        private static async Task<RevocationCheckResponse> CheckRevocationAsync(byte[] bytes, string fileName, Func<X509Certificate2, X509Certificate2, Task<RevocationProbeResult>> probe)
        {
            var response = new RevocationCheckResponse { Document = DocumentInfo(bytes, fileName) };
            var certs = VerifyDocService.ParseCertBytes(bytes);
            if (certs.Count == 0)
            {
                response.Warnings.Add("Không đọc được chứng thư X.509 (DER/PEM/P7B) trong tệp.");
                return response;
            }
            var leaf = certs[0];
            response.CertificateId = CertificateId(leaf);
            // All parsed certificates are candidates; FindIssuer itself excludes the leaf.
            var issuer = FindIssuer(leaf, certs);
            response.IssuerResolved = issuer != null;
            if (issuer == null)
            {
                response.Warnings.Add("Không tìm thấy chứng thư CA phát hành (" + leaf.Issuer + ").");
                return response;
            }
            response.Result = ToAttempt(await probe(leaf, issuer));
            return response;
        }

        /// <summary>
        /// Runs synchronously and wraps the report in a completed task. A failing PDF verification
        /// is turned into a result that carries only the message, so FromDocument classifies it as
        /// missing signature or unreadable.
        /// </summary>
        public static Task<ValidationV2Response> InspectTimestampAsync(byte[] bytes, string fileName, CancellationToken cancellationToken)
        {
            DocVerifyResult result;
            try { result = VerifyService.VerifyPdf(Convert.ToBase64String(bytes), false); }
            catch (Exception ex) { result = new DocVerifyResult { Message = ex.Message }; }
            var report = FromDocument(result, "PAdES", bytes, fileName);
            // With no timestamps, any conclusion except MalformedFile is replaced by
            // Indeterminate/NO_TIMESTAMP, including a NoSignature one.
            if (report.Timestamps.Count == 0 && report.Overall.State != ValidationStates.MalformedFile)
                report.Overall = Conclusion(ValidationStates.Indeterminate, "NO_TIMESTAMP", "Không có dấu thời gian",
                    "Tài liệu không có dấu thời gian (timestamp) nhúng trong chữ ký.");
            else if (report.Timestamps.Count > 0)
            {
                // The first timestamp that is not Pass sets the overall state and reason; Pass is
                // reported only when every timestamp passed.
                var bad = report.Timestamps.FirstOrDefault(t => t.Status != ValidationStates.Pass);
                report.Overall = bad == null
                    ? Conclusion(ValidationStates.Pass, "TIMESTAMP_VALID", "Dấu thời gian hợp lệ", $"{report.Timestamps.Count} dấu thời gian khớp với chữ ký.")
                    : Conclusion(bad.Status, bad.ReasonCode, "Dấu thời gian có vấn đề", bad.ReasonMessage);
            }
            return Task.FromResult(report);
        }

        /// <summary>
        /// Compares only the first certificate of each input; if either input cannot be read, the
        /// response carries warnings and no fields.
        /// </summary>
        public static CertificateCompareResponse CompareCertificates(byte[] bytesA, string fileNameA, byte[] bytesB, string fileNameB)
        {
            var response = new CertificateCompareResponse();
            var a = VerifyDocService.ParseCertBytes(bytesA).FirstOrDefault();
            var b = VerifyDocService.ParseCertBytes(bytesB).FirstOrDefault();
            if (a == null) response.Warnings.Add("Không đọc được chứng thư trong " + fileNameA + ".");
            if (b == null) response.Warnings.Add("Không đọc được chứng thư trong " + fileNameB + ".");
            if (a == null || b == null) return response;

            response.CertificateA = ToCertificate(a, null);
            response.CertificateB = ToCertificate(b, null);
            // Matches by ordinal string equality, so two null values count as a match.
            void Field(string name, Func<X509Certificate2, string?> value)
            {
                var va = value(a);
                var vb = value(b);
                response.Fields.Add(new CertificateFieldDiff { Field = name, ValueA = va, ValueB = vb, Match = va == vb });
            }
            Field("subject", c => c.Subject);
            Field("issuer", c => c.Issuer);
            Field("serialNumber", c => c.SerialNumber);
            // Both dates are converted to UTC ISO 8601 text, so the same instant compares equal
            // regardless of the local time zone.
            Field("notBefore", c => c.NotBefore.ToUniversalTime().ToString("O"));
            Field("notAfter", c => c.NotAfter.ToUniversalTime().ToString("O"));
            // Falls back to the OID when the algorithm has no friendly name.
            Field("signatureAlgorithm", c => c.SignatureAlgorithm.FriendlyName ?? c.SignatureAlgorithm.Value);
            Field("publicKey", c => Convert.ToHexString(c.GetPublicKey()));
            Field("thumbprintSha256", c => c.GetCertHashString(HashAlgorithmName.SHA256));
            // OverallMatch is true only when all eight compared fields match.
            response.OverallMatch = response.Fields.All(f => f.Match);
            return response;
        }

        /// <summary>
        /// Opens four stores read-only: Root and CertificateAuthority, each for the current user
        /// and the local machine. Root entries go to Anchors and CA entries to Intermediates, and a
        /// certificate present in both locations is listed twice.
        /// </summary>
        public static TrustStoreResponse ListTrustStore()
        {
            var response = new TrustStoreResponse
            {
                TrustSource = "X509Store Root/CA",
                GeneratedAt = DateTimeOffset.UtcNow.ToString("O"),
            };
            foreach (var (name, list) in new[] { (StoreName.Root, response.Anchors), (StoreName.CertificateAuthority, response.Intermediates) })
                foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
                {
                    using var store = new X509Store(name, location);
                    store.Open(OpenFlags.ReadOnly);
                    foreach (var c in store.Certificates)
                        list.Add(new TrustStoreEntry
                        {
                            Certificate = ToCertificate(c, name == StoreName.Root ? "TRUST_ANCHOR" : "INTERMEDIATE"),
                            SourceFile = location + "/" + name,
                            SelfSigned = c.SubjectName.RawData.SequenceEqual(c.IssuerName.RawData),
                            DerBase64 = Convert.ToBase64String(c.RawData),
                        });
                }
            // Thumbprints are sorted before hashing, so the version value does not depend on store
            // enumeration order, though duplicate entries still change it.
            var all = response.Anchors.Concat(response.Intermediates).Select(e => e.Certificate.ThumbprintSha256).OrderBy(t => t);
            // The version is the first 16 hex characters of the SHA-256 of the comma-joined
            // thumbprints.
            response.TrustStoreVersion = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(string.Join(",", all))))[..16];
            return response;
        }

        /// <summary>
        /// Turns a verification result into a report: one signature entry per signer, with its
        /// certificate and path, plus a timestamp entry for each signer that has a timestamp, and
        /// then the overall conclusion.
        /// </summary>
        private static ValidationV2Response FromDocument(DocVerifyResult result, string format, byte[] bytes, string fileName)
        {
            var report = NewReport(bytes, fileName);
            // A failed result with no signers is classified by its message text: a Vietnamese or
            // English "no signature" phrase gives NoSignature, and anything else gives
            // MalformedFile.
            if (!result.Success && result.Signers.Count == 0)
            {
                var noSig = result.Message?.Contains("không có chữ ký", StringComparison.OrdinalIgnoreCase) == true
                            || result.Message?.Contains("no signature", StringComparison.OrdinalIgnoreCase) == true;
                report.Overall = noSig
                    ? Conclusion(ValidationStates.NoSignature, "NO_SIGNATURE", "Tài liệu không có chữ ký", result.Message)
                    : Conclusion(ValidationStates.MalformedFile, "UNSUPPORTED_FORMAT", "Không đọc được tài liệu", result.Message);
                return report;
            }
            // Signature ids are 1-based and follow signer order: sig-1, sig-2, and so on.
            int index = 0;
            foreach (var s in result.Signers)
            {
                index++;
                var sigId = "sig-" + index;
                string? signerId = null;
                // The signer certificate is optional; when present, each signer adds its own
                // certificate path to the report.
                if (s.RawCert != null)
                {
                    var cert = new X509Certificate2(s.RawCert);
                    signerId = AddCertificate(report, cert, "SIGNER");
                    BuildPath(cert, s.RawChainCerts.Select(r => new X509Certificate2(r)), report);
                }
                // State priority: integrity failure, then an explicit false byte-range coverage
                // (null passes), then an expired certificate without a timestamp, then an
                // untrusted certificate, else Pass. An expired certificate that has a timestamp
                // falls through to the trust test.
                var sig = new ValidationSignature
                {
                    SignatureId = sigId,
                    FieldName = s.FieldName,
                    Kind = s.IsDocumentTimestamp ? "DOCUMENT_TIMESTAMP" : "SIGNATURE",
                    Format = format,
                    SignatureFormat = s.SignatureFormat,
                    CryptographicIntegrity = s.IntegrityOk,
                    ClaimedSigningTime = s.SignedAt,
                    TrustedTimestampTime = s.TimestampGenTimeUtc,
                    SignerCertificateId = signerId,
                    HashAlgorithm = s.HashAlgorithm,
                    SignatureAlgorithm = s.SignatureAlgorithm,
                    SignatureAlgorithmOid = s.SignatureAlgorithmOid,
                    WeakAlgorithm = s.IsWeakAlgorithm,
                };
                (sig.State, sig.ReasonCode, sig.HumanMessage) =
                    !s.IntegrityOk ? (ValidationStates.Fail, "SIGNATURE_INTEGRITY_FAILED", "Tài liệu đã bị thay đổi sau khi ký")
                    : s.ByteRangeCoversFull == false ? (ValidationStates.Fail, "PARTIAL_COVERAGE", "Chữ ký không bao phủ toàn bộ tài liệu")
                    : s.CertExpired && !s.HasTimestamp ? (ValidationStates.Indeterminate, "CERT_EXPIRED", "Chứng thư đã hết hạn")
                    : !s.CertValid ? (ValidationStates.Indeterminate, "CHAIN_UNTRUSTED", "Chứng thư chưa được xác thực là tin cậy")
                    : (ValidationStates.Pass, "SIGNATURE_VALID", "Chữ ký hợp lệ");
                report.Signatures.Add(sig);

                // Timestamp ids count across all signatures. Status is Fail only when the imprint
                // match is explicitly false, so a null match is reported as Pass, and GenTime
                // prefers the UTC generation time.
                if (s.HasTimestamp)
                {
                    string? tsaId = s.TsaCertificateRaw != null ? AddCertificate(report, new X509Certificate2(s.TsaCertificateRaw), "TSA") : null;
                    report.Timestamps.Add(new ValidationTimestamp
                    {
                        TimestampId = "ts-" + (report.Timestamps.Count + 1),
                        SignatureId = sigId,
                        Type = s.IsDocumentTimestamp ? "DOCUMENT_TIMESTAMP" : "SIGNATURE_TIMESTAMP",
                        Status = s.TimestampMessageImprintMatch == false ? ValidationStates.Fail : ValidationStates.Pass,
                        ReasonCode = s.TimestampMessageImprintMatch == false ? "TIMESTAMP_IMPRINT_MISMATCH" : "TIMESTAMP_VALID",
                        GenTime = s.TimestampGenTimeUtc ?? s.TimestampSignedAt,
                        MessageImprintAlgorithm = s.TimestampMessageImprintAlgorithm,
                        MessageImprintMatch = s.TimestampMessageImprintMatch,
                        TsaCertificateId = tsaId,
                    });
                }
            }
            // Picks the first Fail in signer order, or failing that the first non-Pass; for states
            // [Pass, Indeterminate, Fail] the Fail one decides.
            var worst = report.Signatures.FirstOrDefault(x => x.State == ValidationStates.Fail)
                        ?? report.Signatures.FirstOrDefault(x => x.State != ValidationStates.Pass);
            // Zero signatures can still occur here when the result reported success without
            // signers.
            report.Overall = report.Signatures.Count == 0
                ? Conclusion(ValidationStates.NoSignature, "NO_SIGNATURE", "Tài liệu không có chữ ký", result.Message)
                : worst == null
                    ? Conclusion(ValidationStates.Pass, "SIGNATURE_VALID", "Tất cả chữ ký hợp lệ", $"{report.Signatures.Count} chữ ký hợp lệ.")
                    : Conclusion(worst.State, worst.ReasonCode, worst.HumanMessage ?? "Chữ ký có vấn đề", result.Message);
            return report;
        }

        /// <summary>
        /// Revocation is switched off here because it is probed separately. The ExtraStore supplies
        /// the certificates carried in the file or the signature, and Build returns false for any
        /// chain status error, whose distinct messages are joined into ReasonMessage.
        /// </summary>
        private static (ValidationCertificatePath Path, List<X509Certificate2> Chain) BuildPath(X509Certificate2 leaf, IEnumerable<X509Certificate2> extra, ValidationV2Response report)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(extra.ToArray());
            bool trusted = chain.Build(leaf);
            var certs = chain.ChainElements.Select(e => e.Certificate).ToList();
            var path = new ValidationCertificatePath
            {
                Trusted = trusted,
                ReasonCode = trusted ? "CHAIN_TRUSTED" : "CHAIN_UNTRUSTED",
                ReasonMessage = trusted ? null : string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Distinct()),
            };
            for (int i = 0; i < certs.Count; i++)
            {
                // The first element is SIGNER, the last is TRUST_ANCHOR only when the chain is
                // trusted, and the rest are INTERMEDIATE; an untrusted three-element chain gives
                // SIGNER, INTERMEDIATE, INTERMEDIATE.
                var role = i == 0 ? "SIGNER" : i == certs.Count - 1 && trusted ? "TRUST_ANCHOR" : "INTERMEDIATE";
                path.Nodes.Add(new ValidationPathNode { CertificateId = AddCertificate(report, certs[i], role), Role = role });
            }
            report.CertificatePaths.Add(path);
            return (path, certs);
        }

        /// <summary>
        /// Looks in three places in turn: a candidate whose subject bytes equal the leaf's issuer
        /// bytes, then a chain built with the candidates and the system stores, then
        /// CertificateValidator, where any exception becomes null.
        /// </summary>
        private static X509Certificate2? FindIssuer(X509Certificate2 leaf, IEnumerable<X509Certificate2> candidates)
        {
            // The reference comparison excludes the leaf object itself, so a self-signed leaf is
            // not returned as its own issuer from the file.
            var inFile = candidates.FirstOrDefault(c => c != leaf && c.SubjectName.RawData.SequenceEqual(leaf.IssuerName.RawData));
            if (inFile != null) return inFile;
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(candidates.ToArray());
            chain.Build(leaf);
            if (chain.ChainElements.Count > 1) return chain.ChainElements[1].Certificate;
            try { return new CertificateValidator().GetIssuerCert(leaf); } catch { return null; }
        }

        /// <summary>
        /// When the probe recorded no attempt time, the time of conversion is used.
        /// </summary>
        private static ValidationRevocationAttempt ToAttempt(RevocationProbeResult r) => new()
        {
            SourceUrl = r.SourceUrl,
            Method = r.Method,
            Result = r.Status,
            ReasonCode = r.ReasonCode,
            ReasonMessage = r.Message,
            AttemptedAt = r.AttemptedAt ?? DateTimeOffset.UtcNow.ToString("O"),
            DurationMs = r.DurationMs,
        };

        /// <summary>
        /// Deduplicates by certificate id, and the first role recorded wins; a certificate first
        /// added as INTERMEDIATE keeps that role even if it is later passed as SIGNER.
        /// </summary>
        private static string AddCertificate(ValidationV2Response report, X509Certificate2 cert, string role)
        {
            var id = CertificateId(cert);
            if (!report.Certificates.Any(c => c.CertificateId == id)) report.Certificates.Add(ToCertificate(cert, role));
            return id;
        }

        /// <summary>
        /// The id is "cert-" plus the first 16 lowercase hex characters of the SHA-256 thumbprint,
        /// so the same certificate gets the same id in every report.
        /// </summary>
        private static string CertificateId(X509Certificate2 cert) => "cert-" + cert.GetCertHashString(HashAlgorithmName.SHA256)[..16].ToLowerInvariant();

        /// <summary>
        /// The boolean argument of GetNameInfo picks the subject's simple name or the issuer's.
        /// </summary>
        private static ValidationCertificate ToCertificate(X509Certificate2 cert, string? role) => new()
        {
            CertificateId = CertificateId(cert),
            Role = role,
            IssuedTo = new ValidationName { DisplayName = cert.GetNameInfo(X509NameType.SimpleName, false), Dn = cert.Subject },
            IssuedBy = new ValidationName { DisplayName = cert.GetNameInfo(X509NameType.SimpleName, true), Dn = cert.Issuer },
            SerialNumber = cert.SerialNumber,
            NotBefore = cert.NotBefore.ToUniversalTime().ToString("O"),
            NotAfter = cert.NotAfter.ToUniversalTime().ToString("O"),
            ThumbprintSha256 = cert.GetCertHashString(HashAlgorithmName.SHA256),
        };

        private static ValidationV2Response NewReport(byte[] bytes, string fileName)
            => new() { Document = DocumentInfo(bytes, fileName), TrustSource = "X509Store Root/CA" };

        /// <summary>
        /// Hashes the whole input as lowercase hex SHA-256.
        /// </summary>
        private static ValidationDocumentInfo DocumentInfo(byte[] bytes, string fileName)
            => new() { FileName = fileName, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };

        private static ValidationConclusion Conclusion(string state, string? code, string headline, string? summary)
            => new() { State = state, ReasonCode = code, Headline = headline, Summary = summary };

        /// <summary>True for CMS SignedData with at least one signer; a certificates-only .p7b is a certificate file.</summary>
        private static bool LooksLikeSignedData(byte[] bytes)
        {
            // Decode throws on input that is not CMS, and that case is reported as false.
            try
            {
                var cms = new System.Security.Cryptography.Pkcs.SignedCms();
                cms.Decode(bytes);
                return cms.SignerInfos.Count > 0;
            }
            catch { return false; }
        }
    }
}
