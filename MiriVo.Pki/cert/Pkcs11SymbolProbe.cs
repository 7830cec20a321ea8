/*
 * Decides whether a PKCS#11 module file exports C_GetFunctionList, the entry through which the
 * module's functions are reached. On Linux the module is loaded with dlopen and the symbol looked
 * up with dlsym. On Windows the DLL is not loaded; its PE export name table is read from disk
 * instead. Other platforms answer true. Errors from the lookup machinery itself, or other I/O
 * errors on Windows, also answer true, while a module dlopen refuses or a truncated or malformed
 * PE answers false.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;

namespace MiriVo.Pki.cert
{
    /// <summary>
    /// Kiểm tra nhanh module PKCS#11 có công khai symbol C_GetFunctionList hay không.
    /// </summary>
    internal static class Pkcs11SymbolProbe
    {
        /// <summary>
        /// RTLD_LAZY defers binding of functions, so unresolved functions the probe never calls do
        /// not make dlopen fail.
        /// </summary>
        private const int RTLD_LAZY = 0x0001;
        private const string FunctionListSymbol = "C_GetFunctionList";

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string filename, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        public static bool ExportsFunctionList(string path)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return ExportsFunctionListWindows(path);
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return true;

            IntPtr handle = IntPtr.Zero;
            try
            {
                // A null handle means the loader refused the file, which counts as not exporting
                // the symbol.
                handle = dlopen(path, RTLD_LAZY);
                if (handle == IntPtr.Zero) return false;
                return dlsym(handle, FunctionListSymbol) != IntPtr.Zero;
            }
            catch
            {
                return true; // Không chặn cấu hình trên môi trường không tra được symbol
            }
            finally
            {
                // The handle is closed only after dlsym, since the symbol address is compared with
                // zero but never called.
                if (handle != IntPtr.Zero) dlclose(handle);
            }
        }

        private static bool ExportsFunctionListWindows(string path)
        {
            try
            {
                // Sharing read, write and delete lets the file be inspected while other processes
                // hold it open.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var reader = new BinaryReader(stream);
                // Files shorter than the 64-byte DOS header, or lacking the MZ signature, are
                // rejected.
                if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) return false; // MZ

                // Offset 0x3C holds e_lfanew, the file offset of the PE signature.
                stream.Position = 0x3C;
                uint peOffset = reader.ReadUInt32();
                // The 24 bytes cover the 4-byte PE signature plus the 20-byte COFF header read
                // next.
                if (peOffset + 24L > stream.Length) return false;
                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550) return false; // PE\0\0

                reader.ReadUInt16(); // Machine
                ushort sections = reader.ReadUInt16();
                stream.Position += 12; // TimeDateStamp, PointerToSymbolTable, NumberOfSymbols
                ushort optionalHeaderSize = reader.ReadUInt16();
                reader.ReadUInt16(); // Characteristics

                // The data directory and the section table are both located relative to this start
                // of the optional header.
                long optionalHeader = stream.Position;
                ushort magic = reader.ReadUInt16();
                // Both offsets point to data directory entry 0, the export table. PE32+ puts it 16
                // bytes later because of its wider 64-bit fields.
                int exportDirectoryOffset = magic switch
                {
                    0x10B => 96,   // PE32, export directory index 0
                    0x20B => 112,  // PE32+, export directory index 0
                    _ => -1
                };
                // The optional header must be long enough to contain the 8-byte export entry.
                if (exportDirectoryOffset < 0 || optionalHeaderSize < exportDirectoryOffset + 8) return false;

                // NumberOfRvaAndSizes sits just before the data directory, so zero entries means
                // there is no export entry at all.
                stream.Position = optionalHeader + exportDirectoryOffset - 4; // NumberOfRvaAndSizes
                if (reader.ReadUInt32() == 0) return false; // Không có export table
                uint exportRva = reader.ReadUInt32();
                uint exportSize = reader.ReadUInt32();
                if (exportRva == 0 || exportSize == 0) return false;

                // Section headers follow the optional header directly, 40 bytes each. Offset 8 in
                // each holds VirtualSize, then VirtualAddress, SizeOfRawData and PointerToRawData.
                long sectionTable = optionalHeader + optionalHeaderSize;
                (uint Virtual, uint Size, uint Raw)[] sectionMap = new (uint, uint, uint)[sections];
                for (int i = 0; i < sections; i++)
                {
                    stream.Position = sectionTable + i * 40L + 8;
                    uint virtualSize = reader.ReadUInt32();
                    uint rva = reader.ReadUInt32();
                    uint rawSize = reader.ReadUInt32();
                    uint raw = reader.ReadUInt32();
                    // The larger of virtual and raw size is taken as the section's extent for RVA
                    // lookup.
                    sectionMap[i] = (rva, Math.Max(virtualSize, rawSize), raw);
                }

                // Maps an RVA to a file offset through the section that contains it. E.g. RVA
                // 0x2010 in a section at VirtualAddress 0x2000 with PointerToRawData 0x800 gives
                // 0x810; an RVA outside every section gives null.
                long? RvaToOffset(uint rva)
                {
                    foreach (var section in sectionMap)
                        if (rva >= section.Virtual && rva < section.Virtual + section.Size)
                            return (long)(rva - section.Virtual) + section.Raw;
                    return null;
                }

                long? directory = RvaToOffset(exportRva);
                if (directory == null) return false;
                // In the export directory, NumberOfNames sits at +24 and AddressOfNames, the RVA
                // of the name pointer table, at +32.
                stream.Position = directory.Value + 24;
                uint names = reader.ReadUInt32();
                stream.Position = directory.Value + 32;
                long? namePtrs = RvaToOffset(reader.ReadUInt32());
                // More than 100,000 names is treated as a corrupt header and rejected.
                if (namePtrs == null || names > 100_000) return false;

                // Comparing the trailing NUL as well means a longer name such as
                // C_GetFunctionListEx does not match.
                byte[] expected = System.Text.Encoding.ASCII.GetBytes(FunctionListSymbol + "\0");
                byte[] buffer = new byte[expected.Length];
                for (uint i = 0; i < names; i++)
                {
                    // Each name pointer is a 4-byte RVA; names that cannot be mapped or run past
                    // the file end are skipped rather than ending the scan.
                    stream.Position = namePtrs.Value + i * 4L;
                    long? name = RvaToOffset(reader.ReadUInt32());
                    if (name == null || name.Value < 0 || name.Value + expected.Length > stream.Length) continue;
                    stream.Position = name.Value;
                    if (stream.Read(buffer, 0, buffer.Length) == buffer.Length && buffer.AsSpan().SequenceEqual(expected))
                        return true;
                }
                return false;
            }
            catch (Exception ex) when (ex is EndOfStreamException or ArgumentOutOfRangeException) { return false; }
            catch { return true; } // Không chặn khi không tra được metadata
        }
    }
}
