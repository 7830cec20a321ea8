/*
 * Finds PKCS#11 driver libraries in the system library folder, loads each one through
 * Pkcs11Interop, and works on the first slot that reports a token present. GetCerts and
 * GetListTokenInfo hold Pkcs11ScanGate so only one caller at a time loads libraries through them.
 * When they get no explicit name, both fall back to GetPkcs11DriverNames, which caches its scan
 * under DriverCacheGate. Each per-token operation that takes a TkInfo or TkCert resolves a path
 * from DllName, then opens a fresh library and session and disposes both before returning. PINs
 * are unwrapped only inside SafePIN.WithSafeByteArray callbacks, and most failures are logged and
 * returned as false, an empty list or a failed PinOpResult.
 */
using MiriVo.Pki.cert;
using MiriVo.Pki.Security;
using Microsoft.Win32;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI41.MechanismParams;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
namespace MiriVo.Pki
{
    public class TokenHandle
    {
        /// <summary>
        /// Last driver-name list built by GetPkcs11DriverNames, null until the first full scan.
        /// Callers get copies, so changes they make never reach the cache.
        /// </summary>
        private static List<string>? _cachedDrivers;
        /// <summary>
        /// Key for the cached scan: the library folder's last write time paired with the number of
        /// files that matched the extension. The scan is reused only when both values match the
        /// current folder.
        /// </summary>
        private static (DateTime, int) _cachedDriversKey;

        /// <summary>
        /// Each new instance registers the native import resolver again; see FixLibdlDependency for
        /// what happens on the second and later registrations.
        /// </summary>
        public TokenHandle()
        {
            FixLibdlDependency();
        }

        private void FixLibdlDependency()
        {
            try
            {
                // The runtime allows one resolver per assembly, so a second TokenHandle makes this
                // call throw InvalidOperationException. The catch below logs it as a warning, and
                // the first resolver stays in place.
                NativeLibrary.SetDllImportResolver(
                    typeof(Pkcs11InteropFactories).Assembly,
                    (name, assembly, path) =>
                    {
                        // This is a substring test, so any import name containing "dl" (for
                        // example "libdl") is redirected to libdl.so.2. Returning IntPtr.Zero for
                        // every other name lets the runtime's normal probing continue.
                        if (name.Contains("dl"))
                        {
                            return NativeLibrary.Load("libdl.so.2");
                        }
                        return IntPtr.Zero;
                    });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FixLibdlDependency] Warning: " + ex.Message);
                LogFactory.Error("[FixLibdlDependency] Warning: " + ex.Message);
            }
        }
        /// <summary>
        /// Opens a read-only session on the given slot and finds every X.509 certificate object. It
        /// then reads each object's CKA_VALUE, which holds the encoded certificate bytes. An
        /// exception stops the scan, and the certificates collected up to that point are returned,
        /// possibly none. The session is disposed even on failure.
        /// </summary>
        public List<byte[]> GetCertsInToken(ISlot slot)
        {
            List<byte[]> certList = new List<byte[]>();
            try
            {
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                    };
                    List<CKA> certAttributes = new List<CKA>
                    {
                        CKA.CKA_VALUE
                    };
                    foreach (IObjectHandle handle in session.FindAllObjects(objectAttributes))
                    {
                        List<IObjectAttribute> certAttributeData = session.GetAttributeValue(handle, certAttributes);
                        // Only CKA_VALUE was requested, so index 0 is that attribute.
                        if (certAttributeData != null && certAttributeData.Count > 0)
                        {
                            certList.Add(certAttributeData[0].GetValueAsByteArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                LogFactory.Error(ex);
            }
            return certList;
        }
        /// <summary>
        /// Check nếu chứng thư số của thuê bao (End-User Certificate - Person's Identification)
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool IsEndUserCertificate(X509Certificate2 certificate)
        {
            // The first basic-constraints extension decides the result: a CA flag of true means
            // the certificate is not an end-user one. Without that extension, a certificate whose
            // subject string equals its issuer string is treated as self-issued and rejected. A
            // null certificate, or any exception, gives false.
            try
            {
                if (certificate == null)
                {
                    return false;
                }
                foreach (var ext in certificate.Extensions)
                {
                    if (ext is X509BasicConstraintsExtension basicConstraints)
                    {
                        return !basicConstraints.CertificateAuthority;
                    }
                }
                // Plain ordinal string comparison of the two distinguished names. Equal names mean
                // self-issued, so the method returns false.
                return !certificate.Subject.Equals(certificate.Issuer);
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Bytes that X509Certificate2 cannot parse are logged and give false, so GetCerts drops
        /// such entries without adding them.
        /// </summary>
        public static bool IsEndUserCertificate(byte[] certificate)
        {
            try
            {
                X509Certificate2 cert = new X509Certificate2(certificate);
                return IsEndUserCertificate(cert);
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Pass a driver name without its extension to scan only that library; an empty name scans
        /// every driver from GetPkcs11DriverNames. For each library, the method takes the first
        /// slot with a token and reads its certificates. It keeps only the end-user ones, each
        /// tagged with the token's info and driver name. An error in one library is logged, and the
        /// loop moves on to the next.
        /// </summary>
        public List<TkCert> GetCerts(string dllName = "")
        {
            List<TkCert> certList = new List<TkCert>();
            HashSet<string> seenSerials = new HashSet<string>();

            // Serialize Pkcs11 library activation across parallel callers.
            lock (Pkcs11ScanGate)
            {
                List<string> listDllName;
                if (!String.IsNullOrEmpty(dllName))
                {
                    listDllName = new List<string>();
                    listDllName.Add(dllName);
                }
                else
                {
                    listDllName = GetPkcs11DriverNames();
                }
                foreach (var item in listDllName)
                {
                    try
                    {
                        var tkInfo = new TkInfo { DllName = item };
                        var fileName = ResolveLibraryPath(tkInfo);
                        // A name whose resolved file is missing is skipped without logging.
                        if (!File.Exists(fileName))
                        {
                            continue;
                        }

                        using (IPkcs11Library pkcs11Library = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                            Settings.Factories,
                            fileName, Settings.AppType))
                        {
                            // Only the first slot with a token is read. Other tokens on the same
                            // library are not listed here, unlike GetListTokenInfo, which reports
                            // every slot.
                            ISlot? slot = GetUsableSlot(pkcs11Library);
                            if (slot == null)
                            {
                                continue;
                            }

                            TkInfo tokenInfo = ConvertToTkInfo(slot.GetTokenInfo());
                            tokenInfo.DllName = item;

                            // The same token seen through a second driver is skipped: if drivers A
                            // and B both report serial "X", only A's certificates are added. A
                            // null serial maps to "", so all tokens without a serial collapse into
                            // the first one.
                            if (!seenSerials.Add(tokenInfo.SerialNumber ?? ""))
                            {
                                // Avoid reading the same cert set twice.
                                continue;
                            }

                            LogFactory.Info("Load PKCS#11 Library: " + fileName + " .Token: " + tokenInfo.SerialNumber);

                            List<byte[]> listCerts = GetCertsInToken(slot);
                            foreach (var c in listCerts)
                            {
                                if (IsEndUserCertificate(c))
                                {
                                    certList.Add(new TkCert
                                    {
                                        cert = c,
                                        tkInfo = tokenInfo
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFactory.Error(item + ".er: " + ex.Message);
                    }
                }
            }
            return certList;
        }
        /// <summary>
        /// Asks the library for slots with a token present and checks the TokenPresent flag again.
        /// It returns the first match, or null when none are found. Exceptions from GetSlotList are
        /// not caught here. Per-token operations use this slot rather than the SlotId stored in
        /// TkInfo.
        /// </summary>
        public ISlot? GetUsableSlot(IPkcs11Library pkcs11Library)
        {
            ISlot? result = null;

            var slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);

            foreach (var slot in slots)
            {
                if (slot.GetSlotInfo().SlotFlags.TokenPresent)
                {
                    ITokenInfo slotTokenInfo = slot.GetTokenInfo();
                    return slot;
                }
            }
            return result;
        }

        /// <summary>
        /// Folder where bare driver names are resolved and scanned: System32 on Windows, /usr/lib
        /// otherwise. It is public and mutable, and ResolveLibraryPath and both scan methods read
        /// it on every call.
        /// </summary>
        public static string _lib_folder = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"C:\Windows\System32" : "/usr/lib";
        /// <summary>
        /// Extension added to a DllName by ResolveLibraryPath and removed by GetPkcs11DriverNames.
        /// For example, /usr/lib/libabc.so becomes "libabc", which resolves back to
        /// /usr/lib/libabc.so.
        /// </summary>
        public static string _lib_type = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".dll" : ".so";

        // Static gates shared across all TokenHandle instances.
        // Pkcs11ScanGate: serializes PKCS#11 library activation.
        private static readonly object Pkcs11ScanGate = new object();

        // DriverCacheGate: guards the driver scan and the _cachedDrivers cache.
        private static readonly object DriverCacheGate = new object();

        /// <summary>
        /// Returns true only when the folder's files can be listed; any exception, including access
        /// denial, gives false.
        /// </summary>
        private bool HasDirectoryAccess(string path)
        {
            try
            {
                Directory.GetFiles(path);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Linux only; on every other platform it returns an empty list. It returns full paths of
        /// files in the library folder whose lowercase name contains any entry of knownVendors,
        /// compared case-insensitively. Unlike GetPkcs11DriverNames, it does not probe exports and
        /// does not use the cache.
        /// </summary>
        public static List<string> GetDetectedDrivers()
        {
            List<string> driverList = new List<string>();
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return driverList;
            }

            string currentDir = _lib_folder;
            string[] knownVendors = new[]
            {
                "SignatureP11", "InnaITPKCS11driver", "bit4xpki", "eps2003csp11",
                "Eps2003csp1164", "BkavCAv2S", "eToken", "eps2003csp11v2",
                "CryptolDA_pkcs11", "Crypt32", "CryptolDA", "eps2003csp11_s",
                "eps2003csp11v2_s", "TokenMgr", "TokenBroker"
            };

            try
            {
                // The "*.so*" pattern also matches versioned files such as libabc.so.2.
                var soFiles = Directory.GetFiles(currentDir, "*.so*");
                LogFactory.Info("Search count: " + soFiles.Length);
                foreach (var file in soFiles)
                {
                    string fileName = Path.GetFileName(file).ToLower();
                    Console.WriteLine(fileName);
                    // Substring match: a file named libabc_x64.so.1 is kept if any list entry
                    // lowercases to "abc".
                    if (knownVendors.Any(name => fileName.Contains(name.ToLower())))
                    {
                        driverList.Add(file);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Finder] Error: " + ex.Message);
            }

            // Distinct removes any path added more than once, and the result is a new list.
            return driverList.Distinct().ToList();
        }

        /// <summary>
        /// Lists the files in _lib_folder ending with _lib_type, skips any whose name contains
        /// "libsacui", and probes the rest for a C_GetFunctionList export. It returns the base
        /// names of files that pass, plus one extra module kept outside the folder. When the folder
        /// cannot be listed, it logs the error and returns an empty list, and the cache is left
        /// unchanged.
        /// </summary>
        public static List<string> GetPkcs11DriverNames()
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(_lib_folder);
            FileInfo[] fileInfos;
            try
            {
                // On Windows this lists every .dll in System32, so each full scan probes many
                // files. That cost is why the result is cached.
                fileInfos = directoryInfo.GetFiles("*" + _lib_type);
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return new List<string>();
            }

            // Cache key: (LastWriteTimeUtc of lib dir, file count).
            // This recipe catches added/removed driver plugins.
            var cacheKey = (
                Directory.GetLastWriteTimeUtc(_lib_folder),
                fileInfos.Length);

            // The key is computed before taking the lock. Inside it, a matching key returns a copy
            // of the cached names without probing again. Adding or removing a file changes the
            // count, and usually the write time too.
            lock (DriverCacheGate)
            {
                if (_cachedDrivers != null && _cachedDriversKey == cacheKey)
                {
                    return new List<string>(_cachedDrivers);
                }

                List<FileInfo> fileList = new List<FileInfo>();
                foreach (FileInfo item in fileInfos)
                {
                    fileList.Add(item);
                }

                List<string> fileNames = new List<string>();
                foreach (var file in fileList)
                {
                    // Excluded by name before any probing, so this file is never opened.
                    if (file.Name.ToLower().Contains("libsacui"))
                    {
                        continue;
                    }
                    try
                    {
                        // A probe that throws affects only this file: the error is logged and the
                        // loop continues with the next one.
                        if (!Pkcs11SymbolProbe.ExportsFunctionList(file.FullName))
                        {
                            continue;
                        }
                        // Stored without the extension; ResolveLibraryPath adds _lib_type back on.
                        fileNames.Add(Path.GetFileNameWithoutExtension(file.Name));
                    }
                    catch (Exception ex)
                    {
                        LogFactory.Error(file.FullName + " - Ex: " + ex.Message);
                    }
                }

                // ProxKey ships its module outside /usr/lib.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    && File.Exists("/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so"))
                {
                    // Added after the folder scan. ResolveLibraryPath maps this name to its fixed
                    // path. The file is checked only when a full scan runs, not on cache hits,
                    // because the cache key covers only _lib_folder.
                    fileNames.Add("libwdpkcs_SignatureP11");
                }

                LogFactory.Info("PKCS#11 drivers detected: " + String.Join(",", fileNames));

                // Key and list are written together under the lock, so a reader never pairs a new
                // key with an old list.
                _cachedDrivers = fileNames;
                _cachedDriversKey = cacheKey;
                return new List<string>(fileNames);
            }
        }
        /// <summary>
        /// Loads each library and returns one TkInfo per slot that has a token. Serial numbers are
        /// de-duplicated across all libraries, and the first library seen keeps the token. Pass a
        /// single name without its extension to limit the scan, or an empty string for all drivers
        /// from GetPkcs11DriverNames. A library that fails is logged and skipped.
        /// </summary>
        public List<TkInfo> GetListTokenInfo(string dllList)
        {
            List<TkInfo> result = new List<TkInfo>();

            // Serialize against concurrent GetCerts calls, see GetCerts().
            lock (Pkcs11ScanGate)
            {
                List<string> listDllName;
                if (!string.IsNullOrEmpty(dllList))
                {
                    listDllName = new List<string> { dllList };
                }
                else
                {
                    listDllName = GetPkcs11DriverNames();
                }

                foreach (var item in listDllName)
                {
                    var tokenInfo = new TkInfo { DllName = item };
                    var fileName = ResolveLibraryPath(tokenInfo);
                    // Names whose file is missing are skipped without logging.
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            using (IPkcs11Library pkcs11Library = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                                Settings.Factories,
                                fileName, Settings.AppType))
                            {
                                List<ISlot> slotList = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent); // Only the ones associated with the token.

                                foreach (ISlot slot in slotList)
                                {
                                    if (!slot.GetSlotInfo().SlotFlags.TokenPresent)
                                    {
                                        LogFactory.Info(item + " .No token present");
                                        continue;
                                    }
                                    var ti = ConvertToTkInfo(slot.GetTokenInfo());
                                    // The first occurrence of a serial wins, so DllName stays the
                                    // first library that reported it.
                                    if (CheckTokenInList(result, ti.SerialNumber))
                                    {
                                        LogFactory.Info("has serial: " + ti.SerialNumber);
                                        continue;
                                    }
                                    ti.DllName = item;
                                    // When a library has more than one slot with a token, each
                                    // kept token's label gets its slot id appended. For example,
                                    // label "Token" in slot 2 becomes "Token_2", so labels from
                                    // one library stay distinct.
                                    if (slotList.Count > 1)
                                    {
                                        ti.Label = ti.Label + "_" + slot.SlotId;
                                        LogFactory.Info(item + " .tkInfo.Label=" + ti.Label);
                                    }
                                    result.Add(ti);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogFactory.Error(fileName + " - Ex: " + ex.Message);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when any entry's SerialNumber equals tokenSerial. Any exception raised
        /// during the comparison is swallowed, and the method returns false.
        /// </summary>
        private static bool CheckTokenInList(List<TkInfo> tkList, string tokenSerial)
        {
            try
            {
                if (tkList.Where(t => t.SerialNumber.Equals(tokenSerial)).ToList().Count > 0)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Copies the token's descriptive fields and flags into a TkInfo and strips padding from
        /// its text fields. When TokenFlags is null, every flag property is set to false. SlotId is
        /// the token's own slot, and DllName is left for the caller to set.
        /// </summary>
        public static TkInfo ConvertToTkInfo(ITokenInfo tokenInfo)
        {
            ITokenFlags flags = tokenInfo.TokenFlags;
            var tkInfo = new TkInfo
            {
                SlotId = tokenInfo.SlotId,
                FirmwareVersion = tokenInfo.FirmwareVersion,
                HardwareVersion = tokenInfo.HardwareVersion,
                Label = CleanTokenString(tokenInfo.Label),
                ManufacturerId = CleanTokenString(tokenInfo.ManufacturerId),
                MaxPinLen = tokenInfo.MaxPinLen,
                MinPinLen = tokenInfo.MinPinLen,
                Model = CleanTokenString(tokenInfo.Model),
                SerialNumber = CleanTokenString(tokenInfo.SerialNumber),
                TokenInitialized = flags?.TokenInitialized ?? false,
                LoginRequired = flags?.LoginRequired ?? false,
                ProtectedAuthenticationPath = flags?.ProtectedAuthenticationPath ?? false,
                UserPinInitialized = flags?.UserPinInitialized ?? false,
                UserPinLocked = flags?.UserPinLocked ?? false,
                UserPinCountLow = flags?.UserPinCountLow ?? false,
                UserPinFinalTry = flags?.UserPinFinalTry ?? false,
                UserPinToBeChanged = flags?.UserPinToBeChanged ?? false,
                SoPinLocked = flags?.SoPinLocked ?? false,
                SoPinCountLow = flags?.SoPinCountLow ?? false,
                SoPinFinalTry = flags?.SoPinFinalTry ?? false,
                SoPinToBeChanged = flags?.SoPinToBeChanged ?? false
            };
            return tkInfo;
        }

        /// <summary>
        /// Removes leading and trailing NUL and space characters, which pad PKCS#11 fixed-width
        /// text fields. For example, "ABC123" followed by spaces becomes "ABC123", and null stays
        /// null.
        /// </summary>
        private static string? CleanTokenString(string? value) => value?.Trim('\0', ' ');

        /// <summary>
        /// dllName is a base name without extension and is resolved under _lib_folder. A cheap
        /// export probe runs first, and the deep validator runs only when the probe passes. Any
        /// exception is logged and gives false.
        /// </summary>
        public static bool CheckIsPkcs11Driver(string dllName)
        {
            var fileName = Path.Combine(_lib_folder, dllName + _lib_type);
            try
            {
                LogFactory.Info("Pkcs#11. Check file: " + fileName);

                // Step 1: Byte-level probe. Bail out before we ever touch
                // the Pkcs11Interop factory.
                if (!Pkcs11SymbolProbe.ExportsFunctionList(fileName))
                {
                    LogFactory.Info("File: " + fileName + " .Skipped: no C_GetFunctionList export (not a PKCS#11 module)");
                    return false;
                }

                // Step 2: Validation without PIN via Pkcs11DeepValidator.
                bool result = pkcs11DeepValidator.CheckRobustnessNoPin(fileName, out string deepValidationDetail);

                // deepValidationDetail is logged alongside the result.
                LogFactory.Info("File: " + fileName + " .Pkcs#11. Result: " + result + " - " + deepValidationDetail);
                return result;
            }
            catch (Exception ex)
            {
                LogFactory.Error(fileName + " - Ex: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Verify that the provided user PIN is correct for the certificate's token.
        /// </summary>
        /// <param name="userPin">User PIN as SecureString.</param>
        /// <param name="tkCert">The token/certificate to check against.</param>
        /// <returns>True if the PIN is correct; otherwise false.</returns>
        public bool CheckUserPIN(SecureString userPin, TkCert tkCert)
        {
            // Loads the token's library, opens a read-write session on the first slot with a
            // token, logs in as user, then logs out. It returns true only when the login succeeds.
            // A rejected PIN throws inside the callback and gives false. The token may count each
            // failed login against its retry limit.
            try
            {
                var dllPath = ResolveLibraryPath(tkCert.tkInfo);
                using (IPkcs11Library pkcs11 = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                    Settings.Factories, dllPath, Settings.AppType))
                {
                    ISlot? slot = GetUsableSlot(pkcs11);
                    using (var session = slot.OpenSession(SessionType.ReadWrite))
                    {
                        // The PIN bytes exist only for the duration of this callback; the session
                        // is used and released inside it.
                        return SafePIN.WithSafeByteArray(userPin, pinBytes =>
                        {
                            try
                            {
                                session.Login(CKU.CKU_USER, pinBytes);
                                session.Logout();
                                return true;
                            }
                            catch (Exception ex)
                            {
                                LogFactory.Error(ex);
                                return false;
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// A DllName containing that module name maps to a fixed absolute path; any other name
        /// resolves to _lib_folder + name + _lib_type. A null DllName becomes just the extension,
        /// for example /usr/lib/.so.
        /// </summary>
        private string ResolveLibraryPath(TkInfo tkInfo)
        {
            if (tkInfo.DllName != null && tkInfo.DllName.Contains("libwdpkcs_SignatureP11"))
            {
                return "/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so";
            }
            return Path.Combine(_lib_folder, tkInfo.DllName + _lib_type);
        }

        /// <summary>
        /// Builds one row for an object. ClassName is the CKO enum name. Label and ID are read in
        /// one call, with the ID rendered as uppercase hex without separators, for example bytes 0A
        /// 1B become "0A1B". Key classes also get KeyType and certificates get CertificateType.
        /// Each read is guarded separately, so a failing attribute leaves only its own field unset.
        /// </summary>
        private static Pkcs11ObjectInfo ToObjectInfo(ISession session, IObjectHandle handle, CKO cko)
        {
            var info = new Pkcs11ObjectInfo { ClassName = cko.ToString() };
            try
            {
                var attrs = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_ID });
                // The attributes come back in the order requested: index 0 is CKA_LABEL and index
                // 1 is CKA_ID.
                if (attrs != null && attrs.Count >= 2)
                {
                    // Try/catch per attribute: don't lose the whole row over one unreadable attribute.
                    try { if (!attrs[0].CannotBeRead) info.Label = attrs[0].GetValueAsString(); } catch { }
                    try { if (!attrs[1].CannotBeRead) info.IdHex = BitConverter.ToString(attrs[1].GetValueAsByteArray() ?? Array.Empty<byte>()).Replace("-", ""); } catch { }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
            }

            if (cko == CKO.CKO_PRIVATE_KEY || cko == CKO.CKO_PUBLIC_KEY || cko == CKO.CKO_SECRET_KEY)
            {
                try
                {
                    var attrs = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_KEY_TYPE });
                    if (attrs != null && attrs.Count > 0 && !attrs[0].CannotBeRead)
                    {
                        // A value is turned into its enum name; a value outside the enum, such as
                        // a vendor-defined type, prints as a plain number.
                        info.KeyType = ((CKK)(uint)attrs[0].GetValueAsUlong()).ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogFactory.Error(ex);
                }
            }
            else if (cko == CKO.CKO_CERTIFICATE)
            {
                try
                {
                    var attrs = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CERTIFICATE_TYPE });
                    if (attrs != null && attrs.Count > 0 && !attrs[0].CannotBeRead)
                    {
                        info.CertificateType = ((CKC)(uint)attrs[0].GetValueAsUlong()).ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogFactory.Error(ex);
                }
            }
            return info;
        }

        /// <summary>
        /// Runs one search per class in the order given, so results are grouped by class. When the
        /// search for one class throws, the error is logged and the remaining classes are still
        /// searched.
        /// </summary>
        private List<Pkcs11ObjectInfo> FindObjectsByClass(ISession session, IEnumerable<CKO> classes)
        {
            var result = new List<Pkcs11ObjectInfo>();
            foreach (var cko in classes)
            {
                try
                {
                    var filter = new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, cko)
                    };
                    foreach (var handle in session.FindAllObjects(filter))
                    {
                        result.Add(ToObjectInfo(session, handle, cko));
                    }
                }
                catch (Exception ex)
                {
                    LogFactory.Error(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Lists certificate, public-key and data objects without logging in. Under PKCS#11,
        /// objects marked private are not visible in such a session. A missing token or any failure
        /// gives an empty list.
        /// </summary>
        public List<Pkcs11ObjectInfo> ListPublicObjects(TkInfo tkInfo)
        {
            try
            {
                var libPath = ResolveLibraryPath(tkInfo);
                using (IPkcs11Library pkcs11 = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                    Settings.Factories, libPath, Settings.AppType))
                {
                    ISlot? slot = GetUsableSlot(pkcs11);
                    if (slot == null) return new List<Pkcs11ObjectInfo>();
                    using (var session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        return FindObjectsByClass(session, new[]
                        {
                            CKO.CKO_CERTIFICATE,
                            CKO.CKO_PUBLIC_KEY,
                            CKO.CKO_DATA
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return new List<Pkcs11ObjectInfo>();
            }
        }

        /// <summary>
        /// Logs in as user inside a read-only session, which PKCS#11 allows, and lists private-key
        /// and secret-key objects. A rejected PIN throws out of the callback to the outer catch.
        /// That returns an empty list, so it looks the same as a token with no such objects.
        /// </summary>
        public List<Pkcs11ObjectInfo> ListPrivateObjects(TkInfo tkInfo, SecureString userPin)
        {
            try
            {
                var libPath = ResolveLibraryPath(tkInfo);
                using (IPkcs11Library pkcs11 = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                    Settings.Factories, libPath, Settings.AppType))
                {
                    ISlot? slot = GetUsableSlot(pkcs11);
                    if (slot == null) return new List<Pkcs11ObjectInfo>();
                    using (var session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        return SafePIN.WithSafeByteArray(userPin, pinBytes =>
                        {
                            try
                            {
                                session.Login(CKU.CKU_USER, pinBytes);
                                return FindObjectsByClass(session, new[]
                                {
                                    CKO.CKO_PRIVATE_KEY,
                                    CKO.CKO_SECRET_KEY
                                });
                            }
                            finally
                            {
                                // Logout runs whether or not the search succeeded, and its own
                                // errors are ignored so they cannot hide the result.
                                try { session.Logout(); } catch { }
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return new List<Pkcs11ObjectInfo>();
            }
        }

        /// <summary>
        /// Logs in with the old PIN, then calls SetPin with old and new in the same session. Both
        /// PINs are unwrapped only inside the nested callbacks. Failures come back as
        /// PinOpResult.Fail with the exception message rather than as exceptions.
        /// </summary>
        public PinOpResult ChangeUserPin(TkInfo tkInfo, SecureString oldPin, SecureString newPin)
        {
            try
            {
                var libPath = ResolveLibraryPath(tkInfo);
                using (IPkcs11Library pkcs11 = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                    Settings.Factories, libPath, Settings.AppType))
                {
                    ISlot? slot = GetUsableSlot(pkcs11);
                    if (slot == null) return PinOpResult.Fail("Không tìm thấy token trong khe cắm.");

                    using (var session = slot.OpenSession(SessionType.ReadWrite))
                    {
                        return SafePIN.WithSafeByteArray(oldPin, oldBytes =>
                        {
                            return SafePIN.WithSafeByteArray(newPin, newBytes =>
                            {
                                try
                                {
                                    // Logging in first makes a wrong old PIN fail here, before
                                    // SetPin is attempted.
                                    session.Login(CKU.CKU_USER, oldBytes);
                                    try
                                    {
                                        session.SetPin(oldBytes, newBytes);
                                        return PinOpResult.Ok("Đổi mã PIN thành công.");
                                    }
                                    finally
                                    {
                                        try { session.Logout(); } catch { }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogFactory.Error(ex);
                                    return PinOpResult.Fail("Đổi mã PIN thất bại: " + ex.Message);
                                }
                            });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return PinOpResult.Fail("Đổi mã PIN thất bại: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a read-write session, which PKCS#11 requires for a security-officer login. It logs
        /// in as SO and calls InitPin, which PKCS#11 permits only in an SO session, to set the user
        /// PIN to newUserPin. A rejected SO PIN or a failed InitPin returns PinOpResult.Fail with
        /// the exception message.
        /// </summary>
        public PinOpResult UnlockWithSoPin(TkInfo tkInfo, SecureString soPin, SecureString newUserPin)
        {
            try
            {
                var libPath = ResolveLibraryPath(tkInfo);
                using (IPkcs11Library pkcs11 = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                    Settings.Factories, libPath, Settings.AppType))
                {
                    ISlot? slot = GetUsableSlot(pkcs11);
                    if (slot == null) return PinOpResult.Fail("Không tìm thấy token trong khe cắm.");

                    using (var session = slot.OpenSession(SessionType.ReadWrite))
                    {
                        return SafePIN.WithSafeByteArray(soPin, soBytes =>
                        {
                            return SafePIN.WithSafeByteArray(newUserPin, newBytes =>
                            {
                                try
                                {
                                    session.Login(CKU.CKU_SO, soBytes);
                                    try
                                    {
                                        session.InitPin(newBytes);
                                        return PinOpResult.Ok("Mở khóa token và đặt lại User PIN thành công.");
                                    }
                                    finally
                                    {
                                        // The SO logout runs after InitPin whatever its outcome,
                                        // and errors from the logout itself are ignored.
                                        try { session.Logout(); } catch { }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogFactory.Error(ex);
                                    return PinOpResult.Fail("Mở khóa token thất bại: " + ex.Message);
                                }
                            });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return PinOpResult.Fail("Mở khóa token thất bại: " + ex.Message);
            }
        }

        /// <summary>
        /// One validator instance is shared by every CheckIsPkcs11Driver call across all
        /// TokenHandle instances, and it is created when the type is initialized.
        /// </summary>
        private static MiriVo.Pki.cert.Pkcs11DeepValidator pkcs11DeepValidator = new();
    }
}
