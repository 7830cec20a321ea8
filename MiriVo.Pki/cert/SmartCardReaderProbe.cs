/*
 * Queries PC/SC directly to list card readers and whether each one holds a card, apart from any
 * PKCS#11 module. ListReaders opens a system-scope context and has PC/SC allocate the reader-name
 * multi-string. It splits that string with ReadMultiString and runs ProbeReader on each name with
 * the same context, then frees the buffer and releases the context. ProbeReader connects in shared
 * mode and reads the card's ATR. Outside Windows, the static constructor first redirects
 * winscard.dll imports to libpcsclite.so.1. Errors come back as text beside whatever readers were
 * collected instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MiriVo.Pki.cert
{
    /// <summary>Trạng thái một đầu đọc thẻ/token.</summary>
    public class ReaderStatus
    {
        /// <summary>Tên đầu đọc.</summary>
        public string Name { get; set; }
        /// <summary>Có thẻ/token trong đầu đọc hay không.</summary>
        public bool CardPresent { get; set; }
        /// <summary>ATR dạng hex (nếu có thẻ).</summary>
        public string AtrHex { get; set; }
        /// <summary>Thông điệp trạng thái.</summary>
        public string State { get; set; }
    }

    /// <summary>
    /// Kiểm tra trực tiếp đầu đọc thẻ/token qua PC/SC (winscard.dll).
    /// Độc lập với PKCS#11 — dùng để phân biệt "token chưa/ đã cắm" với "cấu hình PKCS#11 lỗi".
    /// </summary>
    public static class SmartCardReaderProbe
    {
        private const int SCARD_S_SUCCESS = 0;
        private const uint SCARD_SCOPE_SYSTEM = 2;
        private const uint SCARD_SHARE_SHARED = 2;
        private const uint SCARD_PROTOCOL_T0 = 0x0001;
        private const uint SCARD_PROTOCOL_T1 = 0x0002;
        private const uint SCARD_PROTOCOL_ANY = 0x0003;
        /// <summary>
        /// Passing SCARD_AUTOALLOCATE as the length makes PC/SC allocate the reader list itself and
        /// write its pointer into mszReaders; that memory must be returned through SCardFreeMemory.
        /// </summary>
        private const int SCARD_AUTOALLOCATE = -1;

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);
        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);
        /// <summary>
        /// The reader list parameter is declared as ref IntPtr rather than a string buffer so the
        /// auto-allocated pointer can be received.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReaders", CharSet = CharSet.Ansi)]
        private static extern int SCardListReadersAuto(IntPtr hContext, string mszGroups, ref IntPtr mszReaders, ref int pcchReaders);
        [DllImport("winscard.dll")]
        private static extern int SCardFreeMemory(IntPtr hContext, IntPtr pvMem);
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode,
            uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);
        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardStatus(IntPtr hCard, IntPtr szReaderName, ref int pcchReaderLen,
            out uint pdwState, out uint pdwProtocol, byte[] pbAtr, ref int pcbAtrLen);

        /// <summary>
        /// Runs before the first call into this class, so the resolver is in place before any
        /// winscard call. The resolver applies to the whole assembly, and returning IntPtr.Zero for
        /// other names falls back to default resolution. The empty catch ignores the error raised
        /// when the assembly already has a resolver, leaving the earlier one in effect.
        /// </summary>
        static SmartCardReaderProbe()
        {
            // Ngoài Windows, ánh xạ tên DllImport winscard.dll sang thư viện PC/SC libpcsclite.so.1.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    NativeLibrary.SetDllImportResolver(typeof(SmartCardReaderProbe).Assembly,
                        (name, _, __) => name == "winscard.dll"
                            ? NativeLibrary.Load("libpcsclite.so.1")
                            : IntPtr.Zero);
                }
                catch { }
            }
        }

        /// <summary>Liệt kê các đầu đọc thẻ/token và trạng thái thẻ hiện diện.</summary>
        public static (List<ReaderStatus> Readers, string Error) ListReaders()
        {
            List<ReaderStatus> list = new List<ReaderStatus>();
            IntPtr ctx = IntPtr.Zero;
            try
            {
                // ToString("X") shows the code in two's-complement hex, e.g. -1 as FFFFFFFF.
                int rc = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out ctx);
                if (rc != SCARD_S_SUCCESS)
                    return (list, "Không thể khởi tạo dịch vụ Smart Card (PC/SC) trên hệ thống. Mã lỗi: 0x" + rc.ToString("X"));

                IntPtr readersBuf = IntPtr.Zero;
                int len = SCARD_AUTOALLOCATE;
                try
                {
                    // Any failure of the listing call, not only an empty reader set, is reported
                    // as no readers and no error.
                    rc = SCardListReadersAuto(ctx, null, ref readersBuf, ref len);
                    if (rc != SCARD_S_SUCCESS || readersBuf == IntPtr.Zero)
                        return (list, null); // Không có đầu đọc nào

                    // The context stays open while each reader is probed, because ProbeReader
                    // connects through it.
                    foreach (string name in ReadMultiString(readersBuf))
                        list.Add(ProbeReader(ctx, name));
                }
                finally
                {
                    // Freed in the inner finally so the buffer is returned even if probing throws,
                    // and before the outer finally releases the context it came from.
                    if (readersBuf != IntPtr.Zero) SCardFreeMemory(ctx, readersBuf);
                }
                return (list, null);
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return (list, "Không thể truy vấn đầu đọc thẻ: " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early error return after a failed
                // SCardEstablishContext.
                if (ctx != IntPtr.Zero) SCardReleaseContext(ctx);
            }
        }

        /// <summary>
        /// Any failure to connect is reported as no card. CardPresent turns true only after
        /// SCardStatus succeeds.
        /// </summary>
        private static ReaderStatus ProbeReader(IntPtr ctx, string readerName)
        {
            ReaderStatus rs = new ReaderStatus { Name = readerName, CardPresent = false };
            IntPtr card = IntPtr.Zero;
            try
            {
                // Shared mode lets other applications keep using the card, and the mask accepts
                // T=0 or T=1, whichever the card negotiates.
                int rc = SCardConnect(ctx, readerName, SCARD_SHARE_SHARED,
                    SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1 | SCARD_PROTOCOL_ANY, out card, out _);
                if (rc != SCARD_S_SUCCESS)
                {
                    rs.State = "Không có thẻ/token trong đầu đọc";
                    return rs;
                }

                int pcchReaderLen = 0;
                byte[] atr = new byte[64];
                int atrLen = atr.Length;
                // The reader name is not requested (null pointer, zero length). atrLen goes in as
                // the 64-byte buffer size and comes back as the actual ATR length.
                rc = SCardStatus(card, IntPtr.Zero, ref pcchReaderLen, out _, out _, atr, ref atrLen);
                if (rc == SCARD_S_SUCCESS)
                {
                    rs.CardPresent = true;
                    rs.State = "Đã nhận thẻ/token";
                    // BitConverter gives "3B-8F-..." and removing the dashes yields "3B8F...".
                    if (atrLen > 0) rs.AtrHex = BitConverter.ToString(atr, 0, atrLen).Replace("-", "");
                }
                else rs.State = "Không xác định được trạng thái thẻ";
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                rs.State = "Lỗi khi kiểm tra đầu đọc: " + ex.Message;
            }
            finally
            {
                // Disposition 0 leaves the card as it is, without reset or power-down.
                if (card != IntPtr.Zero) SCardDisconnect(card, 0);
            }
            return rs;
        }

        /// <summary>
        /// Splits a PC/SC multi-string of NUL-terminated names that ends in an empty string. E.g.
        /// "A\0BC\0\0" reads at offsets 0 and 2, then finds an empty string at 5 and stops with
        /// ["A", "BC"].
        /// </summary>
        private static List<string> ReadMultiString(IntPtr ptr)
        {
            List<string> list = new List<string>();
            int offset = 0;
            while (true)
            {
                string s = Marshal.PtrToStringAnsi(IntPtr.Add(ptr, offset));
                if (string.IsNullOrEmpty(s)) break;
                list.Add(s);
                // The offset moves by the name's bytes, which a multibyte encoding makes more
                // than its characters.
                while (Marshal.ReadByte(ptr, offset) != 0) offset++;
                offset++; // + null terminator
            }
            return list;
        }
    }
}
