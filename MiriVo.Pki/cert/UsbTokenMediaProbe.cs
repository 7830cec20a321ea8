/*
 * Finds USB devices that Windows presents as CD drives and that look like security-token installer
 * media, and reports where each one's setup program is. Find walks every ready CD-ROM drive and
 * hands it to Inspect. Inspect asks the storage driver for the bus type and vendor/product strings
 * through QueryStorageDevice, then matches keywords against those strings, the volume label,
 * autorun.inf values and root file names. A match becomes a TokenInstallerMedia whose installer
 * path ResolveInstaller takes from autorun.inf's open entry or from root executable names. Nothing
 * is cached, so each Find call queries the drives again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MiriVo.Pki.cert
{
    /// <summary>
    /// Result for one matched drive. VendorId and ProductId hold the trimmed ASCII strings from the
    /// device descriptor and may be null. InstallerPath is null when no installer file was found.
    /// </summary>
    public class TokenInstallerMedia
    {
        public string Drive { get; set; }
        public string VendorId { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string InstallerPath { get; set; }
    }

    public static class UsbTokenMediaProbe
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const int BusTypeUsb = 7;
        /// <summary>
        /// These are matched as lowercase substrings, so a short entry such as "csp" also hits
        /// inside longer words or file names.
        /// </summary>
        private static readonly string[] TokenKeywords =
        {
            "token", "pkcs", "p11", "epass", "etoken", "safenet", "smartcard", "smart card", "csp"
        };

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, nint overlapped);

        public static List<TokenInstallerMedia> Find()
        {
            var result = new List<TokenInstallerMedia>();
            // Non-Windows hosts get an empty list, since the drive query relies on kernel32 calls.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return result;
            foreach (var drive in DriveInfo.GetDrives())
            {
                // A failure on one drive is logged and skipped, so the remaining drives are still
                // probed.
                try
                {
                    if (drive.DriveType != DriveType.CDRom || !drive.IsReady) continue;
                    var media = Inspect(drive);
                    if (media != null) result.Add(media);
                }
                catch (Exception ex)
                {
                    LogFactory.Error("UsbTokenMediaProbe " + drive.Name + ": " + ex.Message);
                }
            }
            return result;
        }

        private static TokenInstallerMedia Inspect(DriveInfo drive)
        {
            var root = drive.RootDirectory.FullName;
            // A root such as "E:\" becomes "E:", which QueryStorageDevice turns into the device
            // path of that volume.
            var (usb, vendor, product) = QueryStorageDevice(root.TrimEnd('\\'));
            if (!usb) return null;

            var autorun = ReadAutorun(Path.Combine(root, "autorun.inf"));
            var rootFiles = SafeRootFiles(root);

            // Null vendor or product strings join as empty text. Everything is lowercased once so
            // the keyword test ignores case; for example, a volume label "ePass2003" becomes
            // "epass2003" and matches "epass".
            var searchable = string.Join("\n", new[] { vendor, product, drive.VolumeLabel }
                .Concat(autorun.Values)
                .Concat(rootFiles.Select(Path.GetFileName)))
                .ToLowerInvariant();
            if (!TokenKeywords.Any(searchable.Contains)) return null;

            return new TokenInstallerMedia
            {
                Drive = root,
                VendorId = vendor,
                ProductId = product,
                ProductName = FirstNonEmpty(Get(autorun, "product"), Get(autorun, "label"), drive.VolumeLabel, product),
                InstallerPath = ResolveInstaller(root, autorun, rootFiles)
            };
        }

        private static string ResolveInstaller(string root, Dictionary<string, string> autorun, List<string> rootFiles)
        {
            var open = Get(autorun, "open");
            if (!string.IsNullOrWhiteSpace(open))
            {
                var token = open.Trim();
                // Keeps only the program part of the open command: "\"setup.exe\" /s" yields
                // setup.exe, and setup.exe /s also yields setup.exe.
                token = token.StartsWith("\"") ? token.Substring(1).Split('"')[0] : token.Split(' ')[0];
                // Only the file name is kept, so any folder in the command is dropped and the file
                // is looked for in the drive root.
                var path = Path.Combine(root, Path.GetFileName(token));
                if (File.Exists(path)) return path;
            }

            // This is the fallback when open is missing or its file is absent. It takes the first
            // root .exe whose name contains setup or install, or is autorun.exe, and gives null if
            // none qualify.
            return rootFiles.FirstOrDefault(f =>
                f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                (Path.GetFileName(f).Contains("setup", StringComparison.OrdinalIgnoreCase) ||
                 Path.GetFileName(f).Contains("install", StringComparison.OrdinalIgnoreCase) ||
                 Path.GetFileName(f).Equals("autorun.exe", StringComparison.OrdinalIgnoreCase)));
        }

        private static List<string> SafeRootFiles(string root)
        {
            // An unreadable root yields an empty list instead of failing the whole drive.
            try { return Directory.GetFiles(root).ToList(); }
            catch { return new List<string>(); }
        }

        private static Dictionary<string, string> ReadAutorun(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing file, or one over 64 KiB, gives no values.
                if (!File.Exists(path) || new FileInfo(path).Length > 65536) return values;
                bool inAutorun = false;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    // Any section header turns reading on only when it is [autorun], so keys from
                    // other sections are ignored.
                    if (line.StartsWith("["))
                    {
                        inAutorun = line.Equals("[autorun]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    var idx = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped. A repeated key keeps its
                    // last value, and keys compare without regard to case.
                    if (inAutorun && idx > 0) values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                }
            }
            catch { }
            return values;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            return values.TryGetValue(key, out var value) ? value : null;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
        }

        private static (bool usb, string vendor, string product) QueryStorageDevice(string driveLetter)
        {
            // Opens the volume with zero access rights, which is enough for a property query. A
            // handle that cannot be opened counts as non-USB.
            using var handle = CreateFile(@"\\.\" + driveLetter, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid) return (false, null, null);

            var query = new byte[12]; // STORAGE_PROPERTY_QUERY / StorageDeviceProperty / PropertyStandardQuery
            var output = new byte[1024];
            // Fewer than 32 returned bytes means the descriptor is too short to hold the bus type
            // field read at offset 28.
            if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, query, query.Length, output, output.Length, out int returned, IntPtr.Zero) || returned < 32)
                return (false, null, null);

            // The values at offsets 12 and 16 are positions of the vendor and product strings
            // inside the same buffer. The bus type read at offset 28 is compared with BusTypeUsb.
            int busType = BitConverter.ToInt32(output, 28);
            int vendorOffset = BitConverter.ToInt32(output, 12);
            int productOffset = BitConverter.ToInt32(output, 16);
            return (busType == BusTypeUsb, ReadAnsi(output, vendorOffset, returned), ReadAnsi(output, productOffset, returned));
        }

        private static string ReadAnsi(byte[] buffer, int offset, int length)
        {
            // An offset of zero means the string is absent, and offsets past the returned bytes
            // are also treated as absent.
            if (offset <= 0 || offset >= length) return null;
            // The string ends at the first zero byte within the returned data, or at the end of
            // that data if there is none.
            var end = Array.IndexOf(buffer, (byte)0, offset, length - offset);
            if (end < 0) end = length;
            var text = Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
            return text.Length == 0 ? null : text;
        }
    }
}
