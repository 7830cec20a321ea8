/*
 * Checks the byte-level layout of a PDF. It first fixes an effective version from the header and
 * the optional catalog version. It then takes the last startxref before %%EOF and walks up to
 * MaxXrefDepth cross-reference sections reachable through /Prev. A section is treated as a classic
 * table when it begins with the xref keyword and as a cross-reference stream otherwise. Entries
 * marked in use are checked against the object headers they point to. Findings go into one shared
 * result, either as coded violations, which make the result invalid, or as diagnostics, which do
 * not. The walk depends on offsets in the Latin-1 string being equal to byte offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MiriVo.Pki
{
    /// <summary>
    /// Structural validation đặc tả cho cross-reference table/stream, startxref, /Prev và revision chain.
    /// </summary>
    public sealed class PdfStructureViolation
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public long? Offset { get; set; }
    }

    /// <summary>
    /// Collects the findings of one run. IsValid and PrimaryViolation look only at Violations, so
    /// diagnostics never make a file invalid, and the primary violation is the first one recorded
    /// in walk order.
    /// </summary>
    public sealed class PdfStructureValidationResult
    {
        public List<PdfStructureViolation> Violations { get; } = new();
        public List<string> Diagnostics { get; } = new();
        public bool IsValid => Violations.Count == 0;
        public PdfStructureViolation? PrimaryViolation => Violations.FirstOrDefault();
    }

    public static class PdfStructureValidator
    {
        /// <summary>
        /// Caps how many offsets one chain walk will pop, so a long or cyclic /Prev chain ends with
        /// a violation instead of running on. ValidateObjectOffset also uses it as the length of
        /// its object-header probe.
        /// </summary>
        private const int MaxXrefDepth = 128;
        /// <summary>
        /// Upper bound, in characters and so in bytes, on how far dictionary and trailer text is
        /// scanned from a starting offset.
        /// </summary>
        private const int MaxDictionaryProbeBytes = 256 * 1024;
        /// <summary>
        /// The offset digits must sit between startxref and %%EOF with only whitespace around them;
        /// any other token in between means that footer is not counted.
        /// </summary>
        private static readonly Regex StartXrefRegex = new("startxref\\s+(\\d+)\\s+%%EOF", RegexOptions.CultureInvariant);
        private static readonly Regex ObjectHeaderRegex = new(@"^\s*(\d+)\s+(\d+)\s+obj\b", RegexOptions.CultureInvariant);

        /// <summary>
        /// One decoded cross-reference stream row. Type is the first column; for type 1 rows,
        /// ValidateXrefStream reads Field2 as the byte offset and Field3 as the generation.
        /// </summary>
        private sealed class XrefEntry
        {
            public int ObjectNumber { get; set; }
            public long Type { get; set; }
            public long Field2 { get; set; }
            public long Field3 { get; set; }
        }

        /// <summary>
        /// Entry point when a PdfItool reader is at hand: it takes the optional catalog /Version
        /// and the reader's rebuilt flag and passes both, with the raw bytes, to ValidateRaw.
        /// </summary>
        public static PdfStructureValidationResult Validate(
            byte[] pdfBytes,
            PdfReader reader)
        {
            string? catalogVersion = null;
            try
            {
                // Any exception while reading the catalog is swallowed, which leaves
                // catalogVersion null so the header version alone decides the effective version.
                catalogVersion = reader.Catalog?
                    .GetAsName(PdfName.Version)?
                    .ToString();
            }
            catch
            {
            }
            return ValidateRaw(pdfBytes, catalogVersion, reader.IsRebuilt());
        }

        /// <summary>
        /// Runs every check against raw bytes and collects findings instead of throwing. The
        /// version is fixed before the chain walk because stream sections are judged against it.
        /// </summary>
        public static PdfStructureValidationResult ValidateRaw(
            byte[] pdfBytes,
            string? catalogVersion = null,
            bool parserRebuilt = false)
        {
            var result = new PdfStructureValidationResult();
            if (pdfBytes == null || pdfBytes.Length == 0)
            {
                // Null or empty input yields this single violation and skips the header and chain
                // checks.
                AddViolation(result, "PDF_STRUCTURE_EMPTY", "File PDF rỗng.", 0);
                return result;
            }

            // Latin-1 maps each byte to exactly one char, so a string index equals a byte offset,
            // and offsets read from the file are used directly as indices into text.
            string text = Encoding.Latin1.GetString(pdfBytes);
            Version effectiveVersion = DetermineEffectiveVersion(text, catalogVersion, result);

            var startMatches = StartXrefRegex.Matches(text);
            if (startMatches.Count == 0)
            {
                AddViolation(result, "PDF_STARTXREF_MISSING", "Không tìm thấy startxref/%%EOF hợp lệ trong chuỗi revision PDF.");
            }
            else
            {
                // Mỗi lần lưu có chữ ký mới sẽ append một bản sao startxref/%%EOF. Bản cuối cùng
                // phải là điểm bắt đầu của cross-reference chain; bản trước chỉ là footer của
                // revision trước đó (ISO 32000-1 §7.5.5, §7.5.6).
                var match = startMatches[startMatches.Count - 1];
                // A digit run too long for long, or an offset at or past the end of the file, is
                // rejected here instead of being handed to the chain walk.
                if (!long.TryParse(match.Groups[1].Value, out long startOffset) ||
                    startOffset < 0 || startOffset >= pdfBytes.Length)
                {
                    AddViolation(result, "PDF_STARTXREF_INVALID", "startxref không trỏ tới offset hợp lệ trong file PDF.");
                }
                else
                {
                    ValidateXrefChain(pdfBytes, text, startOffset, effectiveVersion, result);
                }
            }

            // This is added even when the structure checks pass: a parser that had to rebuild the
            // table marks the file invalid in strict mode.
            if (parserRebuilt)
            {
                AddViolation(
                    result,
                    "PDF_XREF_REBUILT",
                    "PDF parser đã phải rebuild cross-reference để đọc file; cấu trúc gốc không hợp lệ ở chế độ strict.");
            }

            return result;
        }

        /// <summary>
        /// Walks the revision chain depth-first with an explicit stack. Each popped offset is
        /// range-checked, marked visited and sent to the table or stream checker, and the /Prev
        /// offsets that checker returns are pushed.
        /// </summary>
        private static void ValidateXrefChain(
            byte[] pdfBytes,
            string text,
            long startOffset,
            Version effectiveVersion,
            PdfStructureValidationResult result)
        {
            var prevQueue = new Stack<long>();
            var visited = new HashSet<long>();
            prevQueue.Push(startOffset);

            int depth = 0;
            while (prevQueue.Count > 0)
            {
                // depth counts every pop, including out-of-range and repeated offsets, so at most
                // MaxXrefDepth offsets are examined before the walk stops.
                depth++;
                if (depth > MaxXrefDepth)
                {
                    AddViolation(result, "PDF_XREF_CHAIN_TOO_DEEP", $"Chuỗi cross-reference vượt quá {MaxXrefDepth} revision.");
                    return;
                }

                long offset = prevQueue.Pop();
                if (offset < 0 || offset >= pdfBytes.Length)
                {
                    AddViolation(result, "PDF_XREF_OFFSET_OUT_OF_RANGE", $"Cross-reference offset {offset} nằm ngoài file.", offset);
                    continue;
                }

                // Visited offsets are not pushed again below, so this fires only when an offset
                // was pushed twice before its first visit. A /Prev pointing back to a visited
                // section is reported as a loop below.
                if (!visited.Add(offset))
                {
                    AddViolation(result, "PDF_XREF_CHAIN_LOOP", $"Phát hiện vòng lặp /Prev tại offset {offset}.", offset);
                    continue;
                }

                // The cast cannot overflow because offset is already below pdfBytes.Length.
                // Skipping leading PDF whitespace lets a pointer that lands just before the
                // keyword or object header still work.
                int offsetIndex = SkipWhitespace(text, checked((int)offset));
                // Only the exact keyword xref followed by a delimiter or the end of text selects
                // the classic path; anything else goes to the stream checker, which reports a bad
                // target.
                IEnumerable<long> previousOffsets = StartsWithKeyword(text, offsetIndex, "xref")
                    ? ValidateClassicXref(text, offsetIndex, result)
                    : ValidateXrefStream(pdfBytes, text, offsetIndex, effectiveVersion, result);

                foreach (long previous in previousOffsets)
                {
                    if (!visited.Contains(previous))
                    {
                        prevQueue.Push(previous);
                    }
                    else
                    {
                        AddViolation(result, "PDF_XREF_CHAIN_LOOP", $"Phát hiện vòng lặp /Prev tại offset {previous}.", previous);
                    }
                }
            }
        }

        /// <summary>
        /// Checks a classic table from xref up to the next standalone trailer keyword. Each
        /// subsection header "first count" is followed by count entry lines, and in-use entries are
        /// matched against their objects. It returns the trailer's /Prev, if there is one.
        /// </summary>
        private static IEnumerable<long> ValidateClassicXref(
            string text,
            int offset,
            PdfStructureValidationResult result)
        {
            var previousOffsets = new List<long>();
            int trailerIndex = IndexOfKeyword(text, "trailer", offset + 4);
            if (trailerIndex < 0)
            {
                AddViolation(result, "PDF_XREF_TABLE_INVALID", "Cross-reference table không có trailer dictionary.", offset);
                return previousOffsets;
            }

            string body = text.Substring(offset + 4, trailerIndex - (offset + 4));
            // Normalising CRLF and a lone CR to LF lets one split handle all three PDF end-of-line
            // forms.
            string[] lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int lineIndex = 0;
            while (lineIndex < lines.Length)
            {
                // Blank lines between subsections are skipped and do not count as entries.
                if (string.IsNullOrWhiteSpace(lines[lineIndex]))
                {
                    lineIndex++;
                    continue;
                }

                var sectionMatch = Regex.Match(lines[lineIndex], @"^\s*(\d+)\s+(\d+)\s*$", RegexOptions.CultureInvariant);
                if (!sectionMatch.Success ||
                    !int.TryParse(sectionMatch.Groups[1].Value, out int firstObject) ||
                    !int.TryParse(sectionMatch.Groups[2].Value, out int count) ||
                    count < 0)
                {
                    AddViolation(result, "PDF_XREF_TABLE_INVALID", $"Không đọc được subsection header của xref table tại offset {offset}.", offset);
                    // An unreadable subsection header stops parsing of the rest of the table, but
                    // the trailer below is still read so the chain can continue.
                    break;
                }
                lineIndex++;

                // Example: the header "0 3" makes the next three lines the entries for objects 0,
                // 1 and 2. If the text ends after two of them, one truncation violation is added
                // and the outer loop then ends.
                for (int entryIndex = 0; entryIndex < count; entryIndex++)
                {
                    if (lineIndex >= lines.Length)
                    {
                        AddViolation(result, "PDF_XREF_TABLE_TRUNCATED", "Xref table kết thúc trước khi đủ số entry đã khai báo.", offset);
                        break;
                    }

                    var entryMatch = Regex.Match(
                        lines[lineIndex],
                        @"^\s*(\d{1,20})\s+(\d{1,10})\s+([nf])\b",
                        RegexOptions.CultureInvariant);
                    if (!entryMatch.Success)
                    {
                        // A malformed line still uses up one entry slot, so the object numbers of
                        // the following lines stay aligned with the header.
                        AddViolation(result, "PDF_XREF_TABLE_INVALID", $"Entry xref table không hợp lệ cho object {firstObject + entryIndex}.", offset);
                        lineIndex++;
                        continue;
                    }

                    // Free (f) entries are not checked. An offset with more digits than a long can
                    // hold fails TryParse, and that entry is skipped without a finding.
                    if (entryMatch.Groups[3].Value == "n" &&
                        long.TryParse(entryMatch.Groups[1].Value, out long entryOffset) &&
                        int.TryParse(entryMatch.Groups[2].Value, out int expectedGeneration))
                    {
                        ValidateObjectOffset(text, entryOffset, firstObject + entryIndex, expectedGeneration, result);
                    }
                    lineIndex++;
                }
            }

            // The trailer dictionary is taken as the text up to the next startxref, or at most
            // MaxDictionaryProbeBytes past trailer when there is none.
            int startxrefIndex = IndexOfKeyword(text, "startxref", trailerIndex + "trailer".Length);
            if (startxrefIndex < 0)
            {
                startxrefIndex = Math.Min(text.Length, trailerIndex + MaxDictionaryProbeBytes);
            }
            string trailerText = text.Substring(trailerIndex, startxrefIndex - trailerIndex);
            // The first /Prev in the trailer text becomes the next section for the chain walk.
            if (TryReadLong(trailerText, "Prev", out long prev))
            {
                previousOffsets.Add(prev);
            }
            if (TryReadLong(trailerText, "XRefStm", out long xrefStm))
            {
                // Hybrid-reference supplemental stream chưa được kiểm tra strict; chỉ ghi diagnostic,
                // không hard-fail.
                result.Diagnostics.Add($"Hybrid-reference /XRefStm tại offset {xrefStm} được phát hiện; supplemental stream chưa được hard-fail kiểm tra trong validator hiện tại.");
            }

            return previousOffsets;
        }

        /// <summary>
        /// Checks a cross-reference stream object at offset: its header, dictionary, /Prev, /Size,
        /// /W and /Index. When the filter allows, it decodes the rows and verifies the self-entry
        /// and each in-use row. /Prev is returned even when later checks fail, so the chain
        /// continues.
        /// </summary>
        private static IEnumerable<long> ValidateXrefStream(
            byte[] pdfBytes,
            string text,
            int offset,
            Version effectiveVersion,
            PdfStructureValidationResult result)
        {
            var previousOffsets = new List<long>();
            int probeLimit = Math.Min(MaxDictionaryProbeBytes, text.Length - offset);
            // A probeLimit of zero or less means offset is at the end of the text, so there is
            // nothing to parse.
            if (probeLimit <= 0)
            {
                AddViolation(
                    result,
                    "PDF_STARTXREF_TARGET_INVALID",
                    "startxref không trỏ tới xref table/xref stream hợp lệ.",
                    offset);
                return previousOffsets;
            }
            string probe = text.Substring(offset, probeLimit);
            var headerMatch = ObjectHeaderRegex.Match(probe);
            if (!headerMatch.Success ||
                !int.TryParse(headerMatch.Groups[1].Value, out int xrefObjectNumber) ||
                !int.TryParse(headerMatch.Groups[2].Value, out int xrefGeneration))
            {
                AddViolation(
                    result,
                    "PDF_STARTXREF_TARGET_INVALID",
                    $"Offset {offset} không bắt đầu bằng xref table hoặc indirect xref stream object.",
                    offset);
                return previousOffsets;
            }

            // Because the keyword must stand between delimiters, the search skips endstream and
            // other words that merely contain "stream".
            int streamIndex = IndexOfKeyword(probe, "stream", headerMatch.Length);
            if (streamIndex < 0)
            {
                AddViolation(result, "PDF_XREF_STREAM_INVALID", $"Object {xrefObjectNumber} {xrefGeneration} không có stream data.", offset);
                return previousOffsets;
            }

            string dictText = probe.Substring(headerMatch.Length, streamIndex - headerMatch.Length);
            if (!Regex.IsMatch(dictText, @"/Type\s*/XRef\b", RegexOptions.CultureInvariant))
            {
                AddViolation(
                    result,
                    "PDF_STARTXREF_TARGET_INVALID",
                    $"startxref trỏ tới object {xrefObjectNumber} {xrefGeneration}, nhưng object không phải /Type /XRef.",
                    offset);
                return previousOffsets;
            }

            // /Prev trỏ tới cross-reference của revision trước (ISO 32000-1 §7.5.8.4).
            if (TryReadLong(dictText, "Prev", out long prev))
            {
                previousOffsets.Add(prev);
            }

            // /Size must be a direct positive integer and /W exactly three non-negative widths;
            // all later row checks need both.
            if (!TryReadDirectInt(dictText, "Size", out int size) || size <= 0 ||
                !TryReadIntArray(dictText, "W", out var widths) ||
                widths.Count != 3 ||
                widths.Any(x => x < 0))
            {
                AddViolation(
                    result,
                    "PDF_XREF_STREAM_DICTIONARY_INVALID",
                    $"Xref stream object {xrefObjectNumber} thiếu hoặc có /Size, /W không hợp lệ.",
                    offset);
                return previousOffsets;
            }

            if (!TryReadIntArray(dictText, "Index", out var index))
            {
                // Without /Index the stream covers objects 0 through Size-1 as the single pair [0
                // Size].
                index = new List<int> { 0, size };
            }
            // An empty or odd-length /Index cannot form start/count pairs.
            if (index.Count == 0 || index.Count % 2 != 0)
            {
                AddViolation(result, "PDF_XREF_STREAM_INDEX_INVALID", $"Xref stream object {xrefObjectNumber} có /Index không hợp lệ.", offset);
                return previousOffsets;
            }

            // Example: /Index [0 10 20 5] declares 10 + 5 = 15 rows. With /W [1 2 1] each row is 4
            // bytes, so 60 decoded bytes are required.
            long declaredEntryCount = 0;
            for (int i = 0; i < index.Count; i += 2)
            {
                if (index[i] < 0 || index[i + 1] < 0)
                {
                    AddViolation(result, "PDF_XREF_STREAM_INDEX_INVALID", $"Xref stream object {xrefObjectNumber} có /Index chứa giá trị âm.", offset);
                    return previousOffsets;
                }
                declaredEntryCount += index[i + 1];
            }

            long entrySize = widths.Sum(w => (long)w);
            if (entrySize <= 0)
            {
                AddViolation(result, "PDF_XREF_STREAM_W_INVALID", $"Xref stream object {xrefObjectNumber} có /W với tổng độ rộng bằng 0.", offset);
                return previousOffsets;
            }
            // Widths up to 7 bytes keep each field below 2^56, so ReadBigEndian never reaches the
            // sign bit of long. Wider fields end strict decoding with only a diagnostic.
            if (widths.Any(w => w > 7))
            {
                result.Diagnostics.Add($"Xref stream object {xrefObjectNumber}: /W có field > 7 byte; bỏ qua strict entry decoding.");
                AddVersionViolationIfNeeded(result, effectiveVersion, xrefObjectNumber, offset);
                return previousOffsets;
            }
            // An indirect /Length such as "12 0 R" is not resolved here, so decoding is skipped
            // instead of guessed.
            if (!TryReadDirectInt(dictText, "Length", out int encodedLength) || encodedLength < 0)
            {
                result.Diagnostics.Add($"Xref stream object {xrefObjectNumber}: /Length không phải direct integer; bỏ qua strict entry decoding.");
                AddVersionViolationIfNeeded(result, effectiveVersion, xrefObjectNumber, offset);
                return previousOffsets;
            }

            // streamStart is absolute because streamIndex is relative to probe, which begins at
            // offset. The end-of-line after the stream keyword may be CRLF, CR or LF and is
            // stepped over.
            int streamStart = offset + streamIndex + "stream".Length;
            if (streamStart < text.Length && text[streamStart] == '\r')
            {
                streamStart++;
                if (streamStart < text.Length && text[streamStart] == '\n') streamStart++;
            }
            else if (streamStart < text.Length && text[streamStart] == '\n')
            {
                streamStart++;
            }

            // The comparison is done in long so a large /Length cannot overflow the bound check
            // before the copy.
            if (streamStart < 0 || (long)encodedLength > pdfBytes.Length - streamStart)
            {
                AddViolation(result, "PDF_XREF_STREAM_TRUNCATED", $"Xref stream object {xrefObjectNumber} có /Length vượt ngoài file.", offset);
                AddVersionViolationIfNeeded(result, effectiveVersion, xrefObjectNumber, offset);
                return previousOffsets;
            }

            byte[] encoded = new byte[encodedLength];
            Buffer.BlockCopy(pdfBytes, streamStart, encoded, 0, encodedLength);

            long requiredDecodedLength;
            try
            {
                // checked turns a row count times width that overflows into a violation instead of
                // a wrapped value.
                requiredDecodedLength = checked(declaredEntryCount * entrySize);
            }
            catch (OverflowException)
            {
                AddViolation(result, "PDF_XREF_STREAM_INDEX_INVALID", $"Xref stream object {xrefObjectNumber} khai báo số entry quá lớn.", offset);
                AddVersionViolationIfNeeded(result, effectiveVersion, xrefObjectNumber, offset);
                return previousOffsets;
            }

            // Chỉ dùng decoder có sẵn của .NET; predictor/filter không hỗ trợ chỉ giảm phạm vi
            // entry decoding, không giảm strictness đối với các tính chất còn xác thực được.
            if (!TryDecodeXrefStream(dictText, encoded, requiredDecodedLength, out byte[] decoded, out string decodeError))
            {
                result.Diagnostics.Add($"Xref stream object {xrefObjectNumber}: {decodeError} Bỏ qua strict entry decoding.");
                AddVersionViolationIfNeeded(result, effectiveVersion, xrefObjectNumber, offset);
                return previousOffsets;
            }

            // Raw streams may carry extra bytes, which are ignored; only a shortfall below the
            // declared rows is an error.
            if (decoded.Length < requiredDecodedLength)
            {
                AddViolation(
                    result,
                    "PDF_XREF_STREAM_TRUNCATED",
                    $"Xref stream object {xrefObjectNumber} có {decoded.Length} byte sau decode nhưng /Index và /W yêu cầu ít nhất {requiredDecodedLength} byte.",
                    offset);
                AddVersionViolationIfNeeded(result, effectiveVersion, xrefObjectNumber, offset);
                return previousOffsets;
            }

            var entries = DecodeEntries(decoded, widths, index);
            // Only the first row carrying the stream's own object number is checked.
            var self = entries.FirstOrDefault(e => e.ObjectNumber == xrefObjectNumber);
            if (self == null)
            {
                AddViolation(result, "PDF_XREF_STREAM_SELF_ENTRY_MISSING", $"Xref stream object {xrefObjectNumber} không có cross-reference entry cho chính nó.", offset);
            }
            else if (self.Type == 0 && effectiveVersion.CompareTo(new Version(1, 5)) >= 0)
            {
                // Với PDF 1.5+, entry của chính xref stream object có thể được đánh dấu là free
                // (type=0) thay vì in-use (type=1). Stream vẫn được định vị qua startxref//Prev
                // nên chỉ ghi diagnostic thay vì tạo structure violation.
                result.Diagnostics.Add(
                    $"Xref stream object {xrefObjectNumber} tự khai báo là free entry (type=0, " +
                    $"generation={self.Field3}) thay vì type=1, offset={offset}; chấp nhận vì " +
                    "stream vẫn được định vị qua startxref//Prev.");
            }
            else if (self.Type != 1 || self.Field2 != offset || self.Field3 != xrefGeneration)
            {
                // Reached for type 0 under a version below 1.5, or for any type other than 1. The
                // expected offset is the position after skipped whitespace, so the self-entry must
                // point at the object header itself.
                AddViolation(
                    result,
                    "PDF_XREF_STREAM_SELF_ENTRY_INVALID",
                    $"Self-entry của xref stream object {xrefObjectNumber} không khớp: type={self.Type}, offset={self.Field2}, generation={self.Field3}; expected type=1, offset={offset}, generation={xrefGeneration}.",
                    offset);
            }

            // Only type 1 rows are checked against object headers; other types are not.
            foreach (var entry in entries.Where(e => e.Type == 1))
            {
                // Reporting a generation wider than int here keeps the checked cast below from
                // throwing.
                if (entry.Field3 > int.MaxValue)
                {
                    AddViolation(
                        result,
                        "PDF_XREF_ENTRY_GENERATION_INVALID",
                        $"Generation number của object {entry.ObjectNumber} vượt phạm vi hỗ trợ.",
                        entry.Field2);
                    continue;
                }
                ValidateObjectOffset(text, entry.Field2, entry.ObjectNumber, checked((int)entry.Field3), result);
            }

            // The version rule runs on this exit and on each exit from the decoding stage, but not
            // on the returns caused by a bad /Size, /W or /Index.
            AddVersionViolationIfNeeded(result, effectiveVersion, xrefObjectNumber, offset);
            return previousOffsets;
        }
        /// <summary>
        /// Reports a cross-reference stream in a file whose effective version is below 1.5.
        /// AddViolation drops an identical repeat for the same object and offset.
        /// </summary>
        private static void AddVersionViolationIfNeeded(
            PdfStructureValidationResult result,
            Version effectiveVersion,
            int xrefObjectNumber,
            long offset)
        {
            if (effectiveVersion.CompareTo(new Version(1, 5)) < 0)
            {
                AddViolation(
                    result,
                    "PDF_XREF_STREAM_REQUIRES_1_5",
                    $"Effective PDF version là {effectiveVersion.Major}.{effectiveVersion.Minor} nhưng file sử dụng cross-reference stream tại object {xrefObjectNumber}; feature này yêu cầu PDF 1.5 trở lên.",
                    offset);
            }
        }

        /// <summary>
        /// Reads rows in /Index order. Each pair (start, count) assigns object numbers start
        /// through start+count-1, and the cursor runs on through decoded across all pairs.
        /// </summary>
        private static List<XrefEntry> DecodeEntries(byte[] decoded, List<int> widths, List<int> index)
        {
            var entries = new List<XrefEntry>();
            int cursor = 0;
            for (int i = 0; i < index.Count; i += 2)
            {
                int start = index[i];
                int count = index[i + 1];
                for (int entryIndex = 0; entryIndex < count; entryIndex++)
                {
                    // A zero width means the field is absent: type defaults to 1 and the other two
                    // fields to 0, and no bytes are consumed.
                    long type = widths[0] == 0 ? 1 : ReadBigEndian(decoded, ref cursor, widths[0]);
                    long f2 = widths[1] == 0 ? 0 : ReadBigEndian(decoded, ref cursor, widths[1]);
                    long f3 = widths[2] == 0 ? 0 : ReadBigEndian(decoded, ref cursor, widths[2]);
                    entries.Add(new XrefEntry { ObjectNumber = start + entryIndex, Type = type, Field2 = f2, Field3 = f3 });
                }
            }
            return entries;
        }

        /// <summary>
        /// Example: width 2 over the bytes 0x01 0x02 gives 0x0102 = 258 and advances cursor by 2.
        /// Callers have already checked that enough bytes remain.
        /// </summary>
        private static long ReadBigEndian(byte[] bytes, ref int cursor, int width)
        {
            long value = 0;
            for (int i = 0; i < width; i++)
            {
                value = (value << 8) | bytes[cursor++];
            }
            return value;
        }

        /// <summary>
        /// Returns the stream unchanged when there is no /Filter. A lone FlateDecode, or its short
        /// name Fl, is inflated up to maxDecodedLength bytes. Otherwise it returns false with a
        /// message for the diagnostic.
        /// </summary>
        private static bool TryDecodeXrefStream(string dictText, byte[] encoded, long maxDecodedLength, out byte[] decoded, out string message)
        {
            decoded = encoded;
            message = "";
            var filterMatch = Regex.Match(
                dictText,
                @"/Filter\s*(?<value>/[-A-Za-z0-9]+|\[(?<filters>[^\]]*)\])",
                RegexOptions.CultureInvariant | RegexOptions.Singleline);
            if (!filterMatch.Success)
            {
                return true;
            }

            // The predictor is searched anywhere in the dictionary text, and any value above 1
            // stops decoding.
            var decodeParmsMatch = Regex.Match(dictText, @"/Predictor\s+(\d+)", RegexOptions.CultureInvariant);
            if (decodeParmsMatch.Success &&
                int.TryParse(decodeParmsMatch.Groups[1].Value, out int predictor) &&
                predictor > 1)
            {
                // Không tự suy đoán hoặc xử lý predictor; strict validator skip entry decoding.
                message = $"DecodeParms Predictor={predictor} chưa được strict validator hỗ trợ.";
                return false;
            }

            // For a filter array, the value group holds the bracketed text, so every name inside
            // is collected; an empty array leaves the list empty.
            var filters = Regex.Matches(filterMatch.Groups["value"].Value, @"/([-A-Za-z0-9]+)", RegexOptions.CultureInvariant)
                .Cast<Match>()
                .Select(m => m.Groups[1].Value)
                .ToList();

            // Two or more filters, even when one of them is Flate, fall through to the unsupported
            // message.
            if (filters.Count == 1 && (filters[0].Equals("FlateDecode", StringComparison.Ordinal) || filters[0].Equals("Fl", StringComparison.Ordinal)))
            {
                try
                {
                    using var input = new System.IO.MemoryStream(encoded, writable: false);
                    using var inflater = new System.IO.Compression.ZLibStream(input, System.IO.Compression.CompressionMode.Decompress);
                    using var output = new System.IO.MemoryStream();
                    // Chỉ giải nén tới số byte mà /Index và /W cần cho entry decoding.
                    var buffer = new byte[81920];
                    // Reading stops once the required row bytes are out, so a large or highly
                    // compressed stream is never fully inflated.
                    while (output.Length < maxDecodedLength)
                    {
                        int toRead = (int)Math.Min(buffer.Length, maxDecodedLength - output.Length);
                        int read = inflater.Read(buffer, 0, toRead);
                        if (read <= 0) break;
                        output.Write(buffer, 0, read);
                    }
                    decoded = output.ToArray();
                    return true;
                }
                catch (Exception ex)
                {
                    message = "không giải nén được /FlateDecode (" + ex.Message + ").";
                    return false;
                }
            }

            message = filters.Count == 0
                ? "không xác định được /Filter."
                : "filter '" + string.Join(", ", filters) + "' chưa được strict validator hỗ trợ.";
            return false;
        }

        /// <summary>
        /// Confirms that an in-use entry points at the header "N G obj" with the same object number
        /// and generation. Example: object 5 generation 0 at offset 1234 needs "5 0 obj",
        /// optionally after whitespace, at 1234.
        /// </summary>
        private static void ValidateObjectOffset(
            string text,
            long objectOffset,
            int expectedObjectNumber,
            int expectedGeneration,
            PdfStructureValidationResult result)
        {
            if (objectOffset == 0)
            {
                // Theo ISO 32000-1 §7.3.10, entry với byte offset 0 mang nghĩa
                // "object không tồn tại" và được xem như null; chỉ ghi diagnostic.
                result.Diagnostics.Add(
                    $"Xref entry của object {expectedObjectNumber} {expectedGeneration} được đánh dấu đang dùng nhưng offset 0 " +
                    $"(object không tồn tại) — được coi là null theo ISO 32000-1 §7.3.10.");
                return;
            }
            if (objectOffset < 0 || objectOffset >= text.Length)
            {
                AddViolation(result, "PDF_XREF_ENTRY_OFFSET_MISMATCH", $"Xref entry của object {expectedObjectNumber} {expectedGeneration} trỏ ra ngoài file (offset {objectOffset}).", objectOffset);
                return;
            }

            // Only the first MaxXrefDepth characters from the offset are searched for the header;
            // the cast is in range after the check above.
            int probeLimit = Math.Min(MaxXrefDepth, text.Length - checked((int)objectOffset));
            string probe = text.Substring(checked((int)objectOffset), probeLimit);
            var match = ObjectHeaderRegex.Match(probe);
            if (!match.Success ||
                !int.TryParse(match.Groups[1].Value, out int actualObjectNumber) ||
                !int.TryParse(match.Groups[2].Value, out int actualGeneration) ||
                actualObjectNumber != expectedObjectNumber ||
                actualGeneration != expectedGeneration)
            {
                AddViolation(result, "PDF_XREF_ENTRY_OFFSET_MISMATCH", $"Xref entry của object {expectedObjectNumber} {expectedGeneration} trỏ tới offset {objectOffset}, nhưng tại đó không có đúng indirect object tương ứng.", objectOffset);
            }
        }

        /// <summary>
        /// The header's %PDF-x.y within the first 1024 characters is raised, never lowered, by the
        /// catalog version. Header 1.4 with catalog /1.7 gives 1.7; with catalog /1.3 it stays 1.4.
        /// </summary>
        private static Version DetermineEffectiveVersion(string text, string? catalogVersion, PdfStructureValidationResult result)
        {
            Version headerVersion;
            var headerMatch = Regex.Match(
                text.Substring(0, Math.Min(text.Length, 1024)),
                @"%PDF-(\d+)\.(\d+)",
                RegexOptions.CultureInvariant);
            if (headerMatch.Success &&
                int.TryParse(headerMatch.Groups[1].Value, out int major) &&
                int.TryParse(headerMatch.Groups[2].Value, out int minor))
            {
                headerVersion = new Version(major, minor);
            }
            else
            {
                AddViolation(result, "PDF_HEADER_VERSION_INVALID", "Không đọc được PDF version từ file header.", 0);
                // Falling back to 1.0 means any cross-reference stream also fails the 1.5 rule
                // unless the catalog raises the version.
                headerVersion = new Version(1, 0);
            }

            if (TryParseVersionName(catalogVersion, out Version catalogV) &&
                catalogV.CompareTo(headerVersion) > 0)
            {
                headerVersion = catalogV;
            }
            return headerVersion;
        }

        /// <summary>
        /// Accepts a name with or without the leading slash, such as "/1.7" or "1.7"; anything else
        /// returns false with version 0.0.
        /// </summary>
        private static bool TryParseVersionName(string? value, out Version version)
        {
            version = new Version(0, 0);
            if (string.IsNullOrWhiteSpace(value)) return false;
            var match = Regex.Match(value.Trim().TrimStart('/'), @"^(\d+)\.(\d+)$", RegexOptions.CultureInvariant);
            if (!match.Success ||
                !int.TryParse(match.Groups[1].Value, out int major) ||
                !int.TryParse(match.Groups[2].Value, out int minor))
            {
                return false;
            }
            version = new Version(major, minor);
            return true;
        }

        /// <summary>
        /// Reads "/Key digits" only when the number does not start an indirect reference. (?![0-9])
        /// blocks backtracking: for "/Length 120 0 R" the match cannot shrink to "12", so the
        /// reference lookahead rejects it.
        /// </summary>
        private static bool TryReadDirectInt(string dictText, string key, out int value)
        {
            value = 0;
            var reference = @"(?!\s+[0-9]+\s+R)";
            var match = Regex.Match(dictText, "/" + Regex.Escape(key) + @"\s+([0-9]+)(?![0-9])" + reference, RegexOptions.CultureInvariant);
            return match.Success && int.TryParse(match.Groups[1].Value, out value);
        }

        /// <summary>
        /// Takes the first "/Key digits" in the text, with no check for indirect references; digits
        /// too long for long return false.
        /// </summary>
        private static bool TryReadLong(string text, string key, out long value)
        {
            value = 0;
            var match = Regex.Match(text, "/" + Regex.Escape(key) + @"\s+([0-9]+)", RegexOptions.CultureInvariant);
            return match.Success && long.TryParse(match.Groups[1].Value, out value);
        }

        /// <summary>
        /// Collects the signed integers between the first brackets after /Key and ignores other
        /// tokens; an integer outside int range makes the whole read fail.
        /// </summary>
        private static bool TryReadIntArray(string dictText, string key, out List<int> values)
        {
            values = new List<int>();
            var match = Regex.Match(dictText, "/" + Regex.Escape(key) + @"\s*\[(?<body>[^\]]*)\]", RegexOptions.CultureInvariant | RegexOptions.Singleline);
            if (!match.Success) return false;
            foreach (var token in Regex.Matches(match.Groups["body"].Value, @"-?\d+", RegexOptions.CultureInvariant))
            {
                if (!int.TryParse(((Match)token).Value, out int value)) return false;
                values.Add(value);
            }
            return true;
        }

        /// <summary>
        /// Skips the six PDF whitespace characters; a negative start is clamped to 0.
        /// </summary>
        private static int SkipWhitespace(string text, int offset)
        {
            int i = Math.Max(0, offset);
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\0' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || c == ' ')
                {
                    i++;
                    continue;
                }
                break;
            }
            return i;
        }

        /// <summary>
        /// Matches keyword at offset only when it is followed by a delimiter, whitespace or the end
        /// of text, so "xrefx" does not count as xref.
        /// </summary>
        private static bool StartsWithKeyword(string text, int offset, string keyword)
        {
            if (offset < 0 || offset + keyword.Length > text.Length) return false;
            if (!text.AsSpan(offset, keyword.Length).SequenceEqual(keyword.AsSpan())) return false;
            int end = offset + keyword.Length;
            return end >= text.Length || IsDelimiterOrWhitespace(text[end]);
        }

        /// <summary>
        /// Finds the next occurrence of keyword with a delimiter, whitespace or text edge on both
        /// sides. A rejected hit resumes the search just past it.
        /// </summary>
        private static int IndexOfKeyword(string text, string keyword, int startIndex)
        {
            int search = Math.Max(0, startIndex);
            while (search < text.Length)
            {
                int index = text.IndexOf(keyword, search, StringComparison.Ordinal);
                if (index < 0) return -1;
                bool leftOk = index == 0 || IsDelimiterOrWhitespace(text[index - 1]);
                int end = index + keyword.Length;
                bool rightOk = end >= text.Length || IsDelimiterOrWhitespace(text[end]);
                if (leftOk && rightOk) return index;
                search = index + keyword.Length;
            }
            return -1;
        }

        private static bool IsDelimiterOrWhitespace(char c)
        {
            return c == '\0' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || c == ' ' ||
                   c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
        }

        /// <summary>
        /// A finding with the same code, offset and message as an existing one is dropped, so
        /// repeated hits do not create duplicate entries.
        /// </summary>
        private static void AddViolation(PdfStructureValidationResult result, string code, string message, long? offset = null)
        {
            if (result.Violations.Any(v => v.Code == code && v.Offset == offset && v.Message == message))
            {
                return;
            }
            result.Violations.Add(new PdfStructureViolation
            {
                Code = code,
                Message = message,
                Offset = offset
            });
        }
    }
}
