/*
 * Turns level names from configuration or the command line into AdesLevel values. It tells callers
 * whether a level needs a timestamp or OCSP/CRL validation data, and gives each level a display
 * name that Parse reads back to the same value.
 */
using System;

namespace MiriVo.Pki.ades
{
    /// <summary>
    /// Mức chữ ký điện tử.
    ///
    /// Thứ tự leo thang của ETSI EN 319 122 (CAdES) / EN 319 142 (PAdES):
    /// B-B  → B-T  → B-LT → B-LTA
    ///
    /// Giá trị <see cref="LegacyC"/> giữ nguyên ý nghĩa cũ (chỉ có timestamp,
    /// không lưu OCSP/CRL).
    /// </summary>
    public enum AdesLevel
    {
        /// <summary>Không thêm timestamp hay validation data (Basic Electronic Signature).</summary>
        None,

        /// <summary>B-B — chữ ký cơ bản.</summary>
        BB,

        /// <summary>B-T — thêm RFC 3161 timestamp.</summary>
        BT,

        /// <summary>B-LT — thêm bằng chứng OCSP/CRL và certificate chain.</summary>
        BLT,

        /// <summary>B-LTA — thêm archive timestamp.</summary>
        BLTA,

        /// <summary>Mức cũ: có timestamp nhưng không có bằng chứng thu hồi.</summary>
        LegacyC
    }

    public static class AdesLevels
    {
        /// <summary>
        /// Chuyển chuỗi thành mức ký. Chấp nhận cả danh sách mới (B-T, B-LT...) lẫn giá trị
        /// cũ (C, T, LT...) để tool dòng lệnh hiện tại không bị vỡ.
        /// </summary>
        public static AdesLevel Parse(string value)
        {
            // Null becomes empty and so maps to None. Case and underscores are normalized, so
            // "pades_b_lt" becomes "PADES-B-LT".
            var v = (value ?? "").Trim().ToUpperInvariant().Replace("_", "-");
            // Only the first matching format prefix is removed; for example, "PADES-B-LT" leaves
            // "B-LT", which maps to BLT.
            foreach (var prefix in new[] { "CADES-", "XADES-", "PADES-" })
            {
                if (v.StartsWith(prefix, StringComparison.Ordinal))
                {
                    v = v[prefix.Length..];
                    break;
                }
            }
            // Unrecognized text throws ArgumentException quoting the caller's original value, not
            // the normalized one.
            return v switch
            {
                "NONE" or "" => AdesLevel.None,
                "B-B" or "BES" or "BB" => AdesLevel.BB,
                "B-T" or "BT" or "T" => AdesLevel.BT,
                "B-LT" or "BLT" or "LT" => AdesLevel.BLT,
                "B-LTA" or "BLTA" or "LTA" => AdesLevel.BLTA,
                "C" => AdesLevel.LegacyC,
                _ => throw new ArgumentException($"Mức chữ ký không hợp lệ: \"{value}\". Dùng B-B, B-T, B-LT hoặc B-LTA.")
            };
        }

        /// <summary>
        /// LegacyC counts as timestamped even though it gets no validation data.
        /// </summary>
        public static bool NeedsTimestamp(this AdesLevel level)
            => level is AdesLevel.BT or AdesLevel.BLT or AdesLevel.BLTA or AdesLevel.LegacyC;

        public static bool NeedsValidationData(this AdesLevel level)
            => level is AdesLevel.BLT or AdesLevel.BLTA;

        /// <summary>
        /// None, and any value without a case here, gives "none", which Parse maps back to None.
        /// </summary>
        public static string Name(this AdesLevel level) => level switch
        {
            AdesLevel.BB => "B-B",
            AdesLevel.BT => "B-T",
            AdesLevel.BLT => "B-LT",
            AdesLevel.BLTA => "B-LTA",
            AdesLevel.LegacyC => "C",
            _ => "none"
        };
    }
}
