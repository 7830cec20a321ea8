/*
 * Builds a Vietnamese PDF summary of a signature validation response in memory and returns its
 * bytes. Render opens an A4 document over a MemoryStream and passes the report to
 * VerifyErrorCatalog.Annotate. It then writes the header, verdict, signatures, certificate chains,
 * revocation checks, timestamps, warnings and footer in that order, skipping list sections that
 * are empty. Static fields hold colors and two embedded fonts shared by every call. Certificate
 * ids collected from signatures and timestamps decide whether each chain or revocation check is
 * labelled and ordered as signer, TSA or other. Small switch helpers turn state, role, method and
 * result codes into Vietnamese labels.
 */
using System.Text;
using ZalvaRia.Models;
using pdfitool.text.pdf;

namespace ZalvaRia.Services;

/// <summary>
/// Renders a validation report into a PDF summary: the overall verdict, signatures, certificate chains
/// and trust, revocation checks, RFC 3161 timestamps, and warnings/notices.
/// </summary>
public static class PdfReportService
{
    /// <summary>
    /// Text colors: HeadingColor for headings and most body text, MutedColor for secondary lines;
    /// the next three are chosen by verdict state or chain trust.
    /// </summary>
    private static readonly BaseColor HeadingColor = new(15, 23, 42);
    private static readonly BaseColor MutedColor = new(100, 116, 139);
    private static readonly BaseColor PassColor = new(6, 95, 70);
    private static readonly BaseColor FailColor = new(153, 27, 27);
    private static readonly BaseColor IndeterminateColor = new(146, 64, 14);
    /// <summary>
    /// Static initializers run in textual order, so this field makes RegisterCodePages run before
    /// VnFont and VnFontBold are created; the stored value only serves to trigger that call.
    /// </summary>
    private static readonly bool _codePagesRegistered = RegisterCodePages();
    /// <summary>
    /// Loads the TrueType file from a fonts folder beside the app binaries, with Identity-H
    /// encoding and embedding on so Vietnamese diacritics render in any viewer; if the file is
    /// missing, the type initializer throws and every call into the class fails.
    /// </summary>
    private static readonly BaseFont VnFont = BaseFont.CreateFont(Path.Combine(AppContext.BaseDirectory, "fonts", "be-vietnam-pro-regular.ttf"), "Identity-H", true);
    private static readonly BaseFont VnFontBold = BaseFont.CreateFont(Path.Combine(AppContext.BaseDirectory, "fonts", "be-vietnam-pro-bold.ttf"), "Identity-H", true);

    /// <summary>
    /// Formats a timestamp string as UTC followed by Vietnam local time at a fixed +7 hours;
    /// callers append their own fallback with ?? because null input comes back null.
    /// </summary>
    internal static string? UtcAndVietnamTime(string? value)
    {
        // Blank values and values without a 'T' date-time separator are returned unchanged, so
        // plain text or date-only strings print as given.
        if (string.IsNullOrWhiteSpace(value) || !value.Contains('T'))
            return value;
        // AssumeUniversal reads a string without an offset as UTC; an unparseable string is
        // returned as is rather than throwing.
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            return value;
        // Normalizes any explicit offset first, so a value ending in 10:00:00Z prints 10:00:00 UTC
        // and 17:00:00 Vietnam time, and any UTC time after 17:00 shows the next calendar day on
        // the Vietnam side.
        var utc = parsed.ToUniversalTime();
        var vietnam = utc.ToOffset(TimeSpan.FromHours(7));
        return $"{utc:dd/MM/yyyy HH:mm:ss} UTC ({vietnam:dd/MM/yyyy HH:mm:ss} giờ Việt Nam, UTC+7)";
    }

    // Registers the legacy code pages before the fonts are created.
    private static bool RegisterCodePages()
    {
        // Makes legacy code-page encodings available, which .NET does not include by default; an
        // exception is swallowed and true still returned so type initialization goes on to load
        // the fonts.
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// Writes the whole report in one pass and returns the finished file bytes; the header, verdict
    /// and footer always appear, while list-driven sections appear only when their lists are
    /// non-empty.
    /// </summary>
    public static byte[] Render(ValidationV2Response report)
    {
        using var ms = new MemoryStream();
        // A4 page with margins of 42 points left, 42 right, 48 top and 42 bottom.
        var doc = new Document(PageSize.A4, 42, 42, 48, 42);
        // The writer must be bound to the document before Open so that everything added afterwards
        // is written into ms.
        var writer = PdfWriter.GetInstance(doc, ms);
        doc.Open();

        var titleFont = new Font(VnFontBold, 18, Font.NORMAL, HeadingColor);
        var sectionFont = new Font(VnFontBold, 12, Font.NORMAL, HeadingColor);
        var bodyFont = new Font(VnFont, 10, Font.NORMAL, HeadingColor);
        var mutedFont = new Font(VnFont, 9, Font.NORMAL, MutedColor);

        // Runs before any section is written, so every section below reads the report as it stands
        // after this call.
        VerifyErrorCatalog.Annotate(report);

        // ---- Header --------------------------------------------------------
        doc.Add(new Paragraph("Báo cáo kiểm tra chữ ký số – MiriVo", titleFont));
        doc.Add(Spacer(6));
        doc.Add(new Paragraph("Mã báo cáo (report ID): " + report.ReportId, mutedFont));
        doc.Add(new Paragraph("Thời điểm kiểm tra: " + report.VerificationTime, mutedFont));
        doc.Add(new Paragraph("Chính sách kiểm tra (policy): " + report.ValidationPolicyId, mutedFont));
        doc.Add(new Paragraph($"Danh sách CA tin cậy (trust store): {report.TrustStoreVersion} ({report.TrustSource})", mutedFont));
        // File name and SHA-256 lines are optional; the size prints as a raw byte count with no
        // unit scaling.
        if (!string.IsNullOrWhiteSpace(report.Document.FileName))
            doc.Add(new Paragraph($"Tệp: {report.Document.FileName} ({report.Document.Size} byte)", mutedFont));
        if (!string.IsNullOrWhiteSpace(report.Document.Sha256))
            doc.Add(new Paragraph("Mã băm tệp (SHA-256): " + report.Document.Sha256, mutedFont));
        doc.Add(Spacer(14));

        // ---- Overall verdict -----------------------------------------------
        var verdictColor = report.Overall.State switch
        {
            ValidationStates.Pass => PassColor,
            ValidationStates.Fail => FailColor,
            _ => IndeterminateColor
        };
        // Any state other than PASS or FAIL, including null and error states such as NO_SIGNATURE,
        // is drawn in the indeterminate color.
        var verdictFont = new Font(VnFontBold, 14, Font.NORMAL, verdictColor);
        doc.Add(new Paragraph("Kết luận: " + StateText(report.Overall.State), verdictFont));
        if (!string.IsNullOrWhiteSpace(report.Overall.ReasonCode))
            doc.Add(new Paragraph(CodeLine(report.Overall.ReasonCode, report.Overall.ReasonTitle, report.Overall.HelpUrl), new Font(VnFont, 9, Font.NORMAL, verdictColor)));
        if (!string.IsNullOrWhiteSpace(report.Overall.Headline))
            doc.Add(new Paragraph(report.Overall.Headline, sectionFont));
        if (!string.IsNullOrWhiteSpace(report.Overall.Summary))
            doc.Add(new Paragraph(report.Overall.Summary, bodyFont));
        if (!string.IsNullOrWhiteSpace(report.Overall.Impact))
            doc.Add(new Paragraph("Ảnh hưởng: " + report.Overall.Impact, bodyFont));
        foreach (var note in report.Overall.Notices)
        {
            // Only severity "info" gets the milder label; every other severity, null included, is
            // labelled as a warning.
            var prefix = note.Severity == "info" ? "Lưu ý" : "Cảnh báo";
            doc.Add(Spacer(6));
            doc.Add(new Paragraph($"{prefix}: {note.Title ?? note.Code}", new Font(VnFontBold, 11, Font.NORMAL, IndeterminateColor)));
            if (!string.IsNullOrWhiteSpace(note.Message))
                doc.Add(new Paragraph(note.Message, bodyFont));
            // No title is passed to CodeLine because the notice heading above already shows the
            // title, or the code when the title is null.
            doc.Add(new Paragraph(CodeLine(note.Code, null, note.HelpUrl), mutedFont));
        }
        // Actions are joined on one line with middle dots, for example two actions A and B print
        // as "A · B".
        if (report.Overall.RecommendedActions.Count > 0)
            doc.Add(new Paragraph("Hành động tiếp theo: " + string.Join(" · ", report.Overall.RecommendedActions), bodyFont));

        doc.Add(Spacer(14));

        // ---- Signatures -----------------------------------------------------
        var certById = report.Certificates.GroupBy(c => c.CertificateId).ToDictionary(g => g.Key, g => g.First());
        // Classify each certificate by the operation that used it: signer certs come from the signatures,
        // TSA certs from the timestamps and the document-timestamp signatures.
        var tsaCertIds = new HashSet<string>(
            report.Timestamps.Select(t => t.TsaCertificateId)
                .Concat(report.Signatures.Where(IsDocumentTimestamp).Select(s => s.SignerCertificateId))
                .Where(id => !string.IsNullOrEmpty(id))!);
        // Document-timestamp signatures are left out because their signing certificate belongs to
        // a TSA; an id in both sets counts as signer, since KindOf checks signerCertIds first.
        var signerCertIds = new HashSet<string>(
            report.Signatures.Where(s => !IsDocumentTimestamp(s)).Select(s => s.SignerCertificateId)
                .Where(id => !string.IsNullOrEmpty(id))!);
        // Both lookups go through certById, which keeps the first certificate for a duplicated
        // CertificateId; CaName reads the issuer and SubjectName the subject, and a null or
        // unknown id, or a name with neither display name nor DN, prints "-".
        string CaName(string? id) => id is not null && certById.TryGetValue(id, out var c) ? c.IssuedBy.DisplayName ?? c.IssuedBy.Dn ?? "-" : "-";
        string SubjectName(string? id) => id is not null && certById.TryGetValue(id, out var c) ? c.IssuedTo.DisplayName ?? c.IssuedTo.Dn ?? "-" : "-";
        // Returns 0 for signer, 1 for TSA and 2 otherwise; used both as a label selector and as an
        // OrderBy key, and since OrderBy is stable, report order is kept inside each group.
        int KindOf(string? leafId)
        {
            if (leafId is not null && signerCertIds.Contains(leafId)) return 0; // signer
            if (leafId is not null && tsaCertIds.Contains(leafId)) return 1;    // TSA
            return 2;
        }

        if (report.Signatures.Count > 0)
        {
            doc.Add(new Paragraph("Chữ ký", sectionFont));
            foreach (var sig in report.Signatures)
            {
                var isTs = IsDocumentTimestamp(sig);
                doc.Add(Spacer(4));
                // Heading shows the field name or signature id, then either the document-timestamp
                // label or the format, then the state text.
                doc.Add(new Paragraph($"{sig.FieldName ?? sig.SignatureId} — {(isTs ? "Dấu thời gian tài liệu" : sig.Format ?? "Chữ ký")} — {StateText(sig.State)}", new Font(VnFontBold, 10, Font.NORMAL, HeadingColor)));
                if (sig.SignerCertificateId is not null)
                    doc.Add(new Paragraph($"{(isTs ? "Đơn vị cấp dấu thời gian (TSA)" : "Người ký")}: {SubjectName(sig.SignerCertificateId)} · cấp bởi {CaName(sig.SignerCertificateId)}", bodyFont));
                if (!string.IsNullOrWhiteSpace(sig.HumanMessage))
                    doc.Add(new Paragraph(sig.HumanMessage, mutedFont));
                if (!string.IsNullOrWhiteSpace(sig.ReasonCode))
                    doc.Add(new Paragraph(CodeLine(sig.ReasonCode, sig.ReasonTitle, sig.HelpUrl), mutedFont));
                // The integrity and signing-time line is skipped for document timestamps; the
                // claimed time prints as supplied, while the trusted time goes through
                // UtcAndVietnamTime and prints "không có" when null.
                if (!isTs)
                    doc.Add(new Paragraph($"Toàn vẹn mật mã: {(sig.CryptographicIntegrity ? "khớp" : "không khớp")} · " +
                                          $"Thời điểm ký (người ký tự khai): {sig.ClaimedSigningTime ?? "-"} · " +
                                          $"Dấu thời gian tin cậy: {UtcAndVietnamTime(sig.TrustedTimestampTime) ?? "không có"}", mutedFont));
                var crypto = CryptoLine(sig);
                if (crypto is not null)
                    doc.Add(new Paragraph(crypto, mutedFont));
            }
            doc.Add(Spacer(10));
        }

        // Certificate paths: signer chains first, then TSA chains, each with its trust verdict and reason code.
        if (report.CertificatePaths.Count > 0)
        {
            doc.Add(new Paragraph("Chuỗi chứng thực (certificate path)", sectionFont));
            // Collects every certificate id shown in any chain so the leftovers can be listed once
            // afterwards.
            var printed = new HashSet<string>();
            // Chains are ordered by the kind of their first node, taken as the leaf; an empty
            // Nodes list gives a null leaf, kind 2 and a "-" name.
            foreach (var path in report.CertificatePaths.OrderBy(p => KindOf(p.Nodes.FirstOrDefault()?.CertificateId)))
            {
                var leafId = path.Nodes.FirstOrDefault()?.CertificateId;
                var kind = KindOf(leafId);
                var kindLabel = kind switch { 0 => "Chuỗi chứng thực của người ký", 1 => "Chuỗi chứng thực của đơn vị cấp dấu thời gian (TSA)", _ => "Chuỗi chứng thực" };
                doc.Add(Spacer(4));
                doc.Add(new Paragraph($"{kindLabel} — {SubjectName(leafId)}", new Font(VnFontBold, 10, Font.NORMAL, HeadingColor)));
                // Three columns at relative widths 1.3 : 3 : 3, so the role column takes about 1.3
                // / 7.3, roughly 18% of the text width.
                var pt = new PdfPTable(3) { WidthPercentage = 100, SpacingBefore = 3 };
                pt.SetWidths(new float[] { 1.3f, 3f, 3f });
                AddHeaderCell(pt, "Vai trò", bodyFont);
                AddHeaderCell(pt, "Cấp cho", bodyFont);
                AddHeaderCell(pt, "Cấp bởi", bodyFont);
                foreach (var node in path.Nodes)
                {
                    printed.Add(node.CertificateId);
                    // The TSA wording for an end-entity role is used only when this chain's leaf
                    // was classified as TSA.
                    pt.AddCell(new PdfPCell(new Phrase(RoleText(node.Role, kind == 1), bodyFont)));
                    pt.AddCell(new PdfPCell(new Phrase(SubjectName(node.CertificateId), bodyFont)));
                    pt.AddCell(new PdfPCell(new Phrase(CaName(node.CertificateId), bodyFont)));
                }
                doc.Add(pt);
                var trustColor = path.Trusted ? PassColor : IndeterminateColor;
                // An untrusted chain uses the indeterminate color, not the fail color, and the
                // wording says only that it is not yet trusted.
                doc.Add(new Paragraph(path.Trusted ? "Được tin cậy" : "Chưa được tin cậy", new Font(VnFont, 10, Font.NORMAL, trustColor)));
                if (!string.IsNullOrWhiteSpace(path.ReasonMessage))
                    doc.Add(new Paragraph(path.ReasonMessage, mutedFont));
                if (!string.IsNullOrWhiteSpace(path.ReasonCode))
                    doc.Add(new Paragraph(CodeLine(path.ReasonCode, path.ReasonTitle, path.HelpUrl), mutedFont));
            }

            // Keeps report order; any certificate whose id appeared in a chain is dropped, so
            // duplicates of a printed id are dropped too.
            var extras = report.Certificates.Where(c => !printed.Contains(c.CertificateId)).ToList();
            if (extras.Count > 0)
            {
                doc.Add(Spacer(4));
                doc.Add(new Paragraph("Chứng thư khác trong tệp", new Font(VnFontBold, 10, Font.NORMAL, HeadingColor)));
                // No SetWidths call here, so the two columns share the width equally.
                var et = new PdfPTable(2) { WidthPercentage = 100, SpacingBefore = 3 };
                AddHeaderCell(et, "Cấp cho", bodyFont);
                AddHeaderCell(et, "Cấp bởi", bodyFont);
                foreach (var cert in extras)
                {
                    et.AddCell(new PdfPCell(new Phrase(cert.IssuedTo.DisplayName ?? cert.IssuedTo.Dn ?? "-", bodyFont)));
                    et.AddCell(new PdfPCell(new Phrase(cert.IssuedBy.DisplayName ?? cert.IssuedBy.Dn ?? "-", bodyFont)));
                }
                doc.Add(et);
            }
            doc.Add(Spacer(10));
        }
        else if (report.Certificates.Count > 0)
        {
            // Reached only when no chains were reported: a flat table of every certificate, where
            // the end-entity wording depends on tsaCertIds membership alone.
            doc.Add(new Paragraph("Chứng thư", sectionFont));
            var t = new PdfPTable(3) { WidthPercentage = 100 };
            t.SetWidths(new float[] { 1.3f, 3f, 3f });
            AddHeaderCell(t, "Vai trò", bodyFont);
            AddHeaderCell(t, "Cấp cho", bodyFont);
            AddHeaderCell(t, "Cấp bởi", bodyFont);
            foreach (var cert in report.Certificates)
            {
                t.AddCell(new PdfPCell(new Phrase(RoleText(cert.Role, tsaCertIds.Contains(cert.CertificateId)), bodyFont)));
                t.AddCell(new PdfPCell(new Phrase(cert.IssuedTo.DisplayName ?? cert.IssuedTo.Dn ?? "-", bodyFont)));
                t.AddCell(new PdfPCell(new Phrase(cert.IssuedBy.DisplayName ?? cert.IssuedBy.Dn ?? "-", bodyFont)));
            }
            doc.Add(t);
            doc.Add(Spacer(10));
        }

        // Revocation -----------------------------------------------------------
        if (report.RevocationChecks.Count > 0)
        {
            doc.Add(new Paragraph("Trạng thái thu hồi (OCSP/CRL)", sectionFont));
            // Same signer, TSA, other ordering as the chains, keyed on the checked certificate's
            // id.
            foreach (var rc in report.RevocationChecks.OrderBy(r => KindOf(r.CertificateId)))
            {
                var kind = KindOf(rc.CertificateId);
                var kindLabel = kind switch { 0 => "Chứng thư người ký", 1 => "Chứng thư của TSA", _ => "Chứng thư" };
                doc.Add(Spacer(4));
                doc.Add(new Paragraph($"{kindLabel} — {SubjectName(rc.CertificateId)}: {RevocationStateText(rc.State)}", new Font(VnFontBold, 10, Font.NORMAL, HeadingColor)));
                if (!string.IsNullOrWhiteSpace(rc.ReasonMessage))
                    doc.Add(new Paragraph(rc.ReasonMessage, mutedFont));
                if (!string.IsNullOrWhiteSpace(rc.ReasonCode))
                    doc.Add(new Paragraph(CodeLine(rc.ReasonCode, rc.ReasonTitle, rc.HelpUrl), mutedFont));
                // One indented line per attempt; the reason code is appended only when the result
                // is not GOOD, and unrecognized results print as "không xác định" instead of the
                // raw code.
                foreach (var a in rc.Attempts)
                    doc.Add(new Paragraph($"  · {MethodText(a.Method)}: {ResultText(a.Result)}" +
                        (a.ReasonMessage != null ? " — " + a.ReasonMessage : "") +
                        (a.ReasonCode != null && a.Result != "GOOD" ? " [mã lỗi " + a.ReasonCode + "]" : ""), mutedFont));
            }
            doc.Add(Spacer(10));
        }

        // ---- Timestamps -----------------------------------------------------
        if (report.Timestamps.Count > 0)
        {
            doc.Add(new Paragraph("Dấu thời gian (RFC 3161)", sectionFont));
            foreach (var ts in report.Timestamps)
            {
                // Finds the signature with the same id to show its field name; falls back to the
                // timestamp's own SignatureId, then to "-". The search runs once per timestamp.
                var sigName = report.Signatures.FirstOrDefault(s => s.SignatureId == ts.SignatureId)?.FieldName ?? ts.SignatureId ?? "-";
                doc.Add(Spacer(4));
                doc.Add(new Paragraph($"Dấu thời gian của {sigName}: {StateText(ts.Status)}", new Font(VnFontBold, 10, Font.NORMAL, HeadingColor)));
                doc.Add(new Paragraph("Thời điểm (genTime): " + (UtcAndVietnamTime(ts.GenTime) ?? "-"), bodyFont));
                // The detailed TSA certificate line is written only when the id resolves in
                // certById; its validity bounds go through UtcAndVietnamTime.
                if (ts.TsaCertificateId is not null && certById.TryGetValue(ts.TsaCertificateId, out var tsaCert))
                    doc.Add(new Paragraph($"Chứng thư TSA: {SubjectName(ts.TsaCertificateId)} · cấp bởi {CaName(ts.TsaCertificateId)} · " +
                                          $"serial {tsaCert.SerialNumber ?? "-"} · hiệu lực {UtcAndVietnamTime(tsaCert.NotBefore) ?? "-"} → {UtcAndVietnamTime(tsaCert.NotAfter) ?? "-"}", mutedFont));
                // MessageImprintMatch is three-valued: null prints "not yet compared", true
                // "match", false "no match"; the algorithm is appended only when known.
                doc.Add(new Paragraph($"TSA: {SubjectName(ts.TsaCertificateId)} · " +
                                      $"Message imprint: {(ts.MessageImprintMatch is null ? "chưa đối chiếu được" : ts.MessageImprintMatch.Value ? "khớp" : "không khớp")}" +
                                      (ts.MessageImprintAlgorithm is not null ? " (" + ts.MessageImprintAlgorithm + ")" : ""), bodyFont));
                if (!string.IsNullOrWhiteSpace(ts.ReasonMessage))
                    doc.Add(new Paragraph(ts.ReasonMessage, mutedFont));
                if (!string.IsNullOrWhiteSpace(ts.ReasonCode))
                    doc.Add(new Paragraph(CodeLine(ts.ReasonCode, ts.ReasonTitle, ts.HelpUrl), mutedFont));
            }
            doc.Add(Spacer(10));
        }

        // ---- Warnings -------------------------------------------------------
        if (report.Warnings.Count > 0)
        {
            doc.Add(new Paragraph("Ghi chú", sectionFont));
            foreach (var w in report.Warnings)
                doc.Add(new Paragraph(w, mutedFont));
            doc.Add(Spacer(10));
        }

        // ---- Disclaimer -----------------------------------------------------
        doc.Add(Spacer(16));
        // Fixed disclaimer: online revocation results reflect the moment of checking, not the
        // signing time.
        doc.Add(new Paragraph("Báo cáo này ghi lại đúng kết luận và bằng chứng MiriVo hiển thị tại thời điểm kiểm tra. Kết quả kiểm tra thu hồi trực tuyến (OCSP/CRL) phản ánh trạng thái lúc kiểm tra, không tự động chứng minh trạng thái tại thời điểm ký. Tra cứu mã lỗi tại https://signcheck.example/knowledge/ma-loi", new Font(VnFont, 8, Font.ITALIC, MutedColor)));

        // Brand text becomes a clickable link by setting an anchor on the chunk.
        var brand = new Chunk("signcheck.example", new Font(VnFontBold, 9, Font.NORMAL, HeadingColor));
        brand.SetAnchor("https://signcheck.example");
        var footer = new Paragraph { Alignment = Element.ALIGN_CENTER, SpacingBefore = 8 };
        footer.Add(new Chunk("Kiểm tra chữ ký số & chứng thư số | ", new Font(VnFont, 9, Font.NORMAL, MutedColor)));
        footer.Add(brand);
        doc.Add(footer);

        // Close finishes the PDF and must run before ToArray, or the returned bytes would be
        // incomplete; MemoryStream.ToArray still works if the stream has been closed.
        doc.Close();
        return ms.ToArray();
    }

    /// <summary>
    /// A one-space paragraph whose font size sets the height of the gap, so Spacer(14) leaves about
    /// one 14-point line; zero SpacingAfter keeps it from adding more.
    /// </summary>
    private static Paragraph Spacer(float size)
    {
        var p = new Paragraph(" ");
        p.SpacingAfter = 0;
        p.Font = new Font(VnFont, size);
        return p;
    }

    private static void AddHeaderCell(PdfPTable table, string text, Font baseFont)
    {
        // Only the size is taken from baseFont; the family is always the bold font and no color is
        // passed.
        var cell = new PdfPCell(new Phrase(text, new Font(VnFontBold, baseFont.Size, Font.NORMAL)));
        cell.BackgroundColor = new BaseColor(241, 245, 249);
        table.AddCell(cell);
    }

    /// <summary>
    /// Known states get Vietnamese text with the code in parentheses; unknown states pass through
    /// raw and null prints "-".
    /// </summary>
    private static string StateText(string? state) =>
        state switch
        {
            ValidationStates.Pass => "Hợp lệ (PASS)",
            ValidationStates.Fail => "Không hợp lệ (FAIL)",
            ValidationStates.Indeterminate => "Chưa đủ thông tin để kết luận (INDETERMINATE)",
            ValidationStates.NoSignature => "Không có chữ ký số (NO_SIGNATURE)",
            ValidationStates.UnsupportedFormat => "Định dạng chưa hỗ trợ (UNSUPPORTED_FORMAT)",
            ValidationStates.MalformedFile => "Tệp bị lỗi (MALFORMED_FILE)",
            ValidationStates.ValidationError => "Lỗi khi kiểm tra (VALIDATION_ERROR)",
            _ => state ?? "-"
        };

    /// <summary>
    /// The three core states are reworded for revocation as not revoked, revoked and undetermined;
    /// everything else falls back to StateText.
    /// </summary>
    private static string RevocationStateText(string? state) =>
        state switch
        {
            ValidationStates.Pass => "Chưa bị thu hồi",
            ValidationStates.Fail => "Đã bị thu hồi",
            ValidationStates.Indeterminate => "Chưa xác định được trạng thái thu hồi",
            _ => StateText(state)
        };

    /// <summary>
    /// TSA wording applies only to END_ENTITY; unknown roles print raw and null prints "-".
    /// </summary>
    private static string RoleText(string? role, bool tsaChain = false) =>
        role switch
        {
            "END_ENTITY" => tsaChain ? "Chứng thư TSA" : "Chứng thư người ký",
            "INTERMEDIATE_CA" => "CA trung gian",
            "TRUST_ANCHOR" => "Chứng thư gốc (Root CA)",
            _ => role ?? "-"
        };

    /// <summary>
    /// Maps signature format identifiers to short labels for CryptoLine; an unmapped format prints
    /// as the raw identifier.
    /// </summary>
    private static readonly Dictionary<string, string> FormatNames = new()
    {
        ["ETSI.CAdES.detached"] = "PAdES",
        ["adbe.pkcs7.detached"] = "PDF PKCS#7",
        ["ETSI.RFC3161"] = "Dấu thời gian RFC 3161"
    };

    /// <summary>
    /// Matches the exact Kind string, so any other value, null included, is treated as an ordinary
    /// signature.
    /// </summary>
    private static bool IsDocumentTimestamp(ValidationSignature sig) => sig.Kind == "DOCUMENT_TIMESTAMP";

    // Summary of the signature's algorithms, key size and format.
    private static string? CryptoLine(ValidationSignature sig)
    {
        // Each part is added only when its data exists, so the line shrinks to what the signature
        // provides.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(sig.SignatureAlgorithm))
            parts.Add("Thuật toán ký: " + sig.SignatureAlgorithm + (sig.SignatureAlgorithmOid is not null ? " (" + sig.SignatureAlgorithmOid + ")" : ""));
        // A hash algorithm reported as "Unknown" is skipped like a missing one.
        if (!string.IsNullOrWhiteSpace(sig.HashAlgorithm) && sig.HashAlgorithm != "Unknown")
            parts.Add("Thuật toán băm: " + sig.HashAlgorithm);
        // The property pattern excludes both null and zero key sizes.
        if (sig.SigningKeySize is > 0)
            parts.Add($"Khóa ký: {sig.SigningKeyAlgorithm} {sig.SigningKeySize} bit");
        if (!string.IsNullOrWhiteSpace(sig.SignatureFormat))
            parts.Add("Định dạng: " + (FormatNames.TryGetValue(sig.SignatureFormat, out var fn) ? fn + " (" + sig.SignatureFormat + ")" : sig.SignatureFormat));
        // Returning null lets Render skip the paragraph entirely when nothing is known.
        if (parts.Count == 0) return null;
        // Only one suffix is shown and the weak-hash flag wins over the short-key flag; with two
        // parts A and B and neither flag the result is "A · B — không dùng thuật toán yếu".
        var tail = sig.WeakAlgorithm ? " — thuật toán băm yếu" : sig.WeakKey ? " — khóa ký quá ngắn" : " — không dùng thuật toán yếu";
        return string.Join(" · ", parts) + tail;
    }

    /// <summary>
    /// Accepts both word orders of each method code; other methods print raw and null prints "-".
    /// </summary>
    private static string MethodText(string? method) =>
        method switch
        {
            "ONLINE_OCSP" or "OCSP_ONLINE" => "Kiểm tra trực tuyến (OCSP)",
            "ONLINE_CRL" or "CRL_ONLINE" => "Danh sách thu hồi (CRL)",
            _ => method ?? "-"
        };

    /// <summary>
    /// Every unrecognized or null result prints as "không xác định".
    /// </summary>
    private static string ResultText(string? result) =>
        result switch
        {
            "GOOD" => "chưa bị thu hồi",
            "REVOKED" => "đã bị thu hồi",
            "NOT_AVAILABLE" => "không có nguồn kiểm tra",
            "STALE" => "dữ liệu đã cũ",
            "INVALID" => "phản hồi không hợp lệ",
            "ERROR" => "lỗi kết nối",
            _ => "không xác định"
        };

    /// <summary>Readable code + title line, followed by the help URL when one is given.</summary>
    private static string CodeLine(string code, string? title, string? helpUrl) =>
        "Mã lỗi: " + code + (string.IsNullOrWhiteSpace(title) ? "" : " – " + title) +
        (string.IsNullOrWhiteSpace(helpUrl) ? "" : ". Tra cứu: " + helpUrl);
}
