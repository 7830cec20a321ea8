/*
 * Finds certificates on plugged-in tokens and registers them with their keys in the current user's
 * My store. Discover lists PC/SC readers, maps each card's ATR to Windows card names and then to
 * KSP and CSP providers, and reads each key's certificate through NCrypt or CryptoAPI.
 * CollectDirectTokens adds tokens whose own CSP is registered on the machine without a minidriver.
 * MarkStoreState then checks each certificate against the store and lists stray hardware-bound
 * entries. SyncToStore and InstallOne call Discover again before Install, so installing always
 * works from a fresh scan.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace MiriVo.Pki.cert;

/// <summary>
/// Đưa chứng thư có khóa trên token vào kho chứng thư WINDOWS-MY của người dùng hiện tại,
/// gắn với provider CSP/KSP của token, để các ứng dụng Windows ký trực tiếp bằng token.
/// Đối soát trạng thái từng chứng thư trong kho (ok / broken / unbound / missing) và báo
/// các chứng thư trong kho gắn provider phần cứng nhưng không có trên token đang cắm.
/// Phạm vi: Windows, WINDOWS-MY của người dùng hiện tại.
/// </summary>
public static class TokenStoreBridge
{
  #region winscard (PC/SC)

  private const uint SCARD_SCOPE_USER = 0;
  /// <summary>
  /// Asks winscard to allocate the output buffer itself. The buffer pointer then comes back through
  /// the ref argument and must be released with SCardFreeMemory, which ListCards and ProviderName
  /// do in finally blocks.
  /// </summary>
  private const int SCARD_AUTOALLOCATE = unchecked((int) 0xFFFFFFFF);

  [DllImport("winscard.dll")]
  private static extern int SCardEstablishContext(uint dwScope, nint r1, nint r2, out nint phContext);

  [DllImport("winscard.dll")]
  private static extern int SCardReleaseContext(nint hContext);

  [DllImport("winscard.dll")]
  private static extern int SCardFreeMemory(nint hContext, nint pvMem);

  /// <summary>
  /// SCardListCards: danh sách loại thẻ mà Windows đã đăng ký (minidriver) cho một ATR.
  /// </summary>
  [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
  private static extern int SCardListCards(nint hContext, byte[] pbAtr,
    nint rgguidInterfaces, uint cguidInterfaceCount,
    ref nint mszCards, ref int pcchCards);

  [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
  private static extern int SCardGetCardTypeProviderName(nint hContext, string szCardName,
    uint dwProviderId, ref nint szProvider, ref int pcchProvider);

  private const uint SCARD_PROVIDER_CSP = 2;
  private const uint SCARD_PROVIDER_KSP = 3;

  #endregion

  #region CSP (advapi32)

  private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
  private const uint CRYPT_SILENT = 0x40;
  private const uint PP_ENUMCONTAINERS = 2;
  private const uint CRYPT_FIRST = 1;
  private const uint CRYPT_NEXT = 2;
  private const uint CRYPT_FQCN = 0x10;
  private const uint KP_CERTIFICATE = 26;
  private const int AT_KEYEXCHANGE = 1;
  private const int AT_SIGNATURE = 2;

  [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CryptAcquireContext(out nint phProv, string? pszContainer,
    string? pszProvider, uint dwProvType, uint dwFlags);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool CryptReleaseContext(nint hProv, uint dwFlags);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool CryptGetProvParam(nint hProv, uint dwParam, byte[]? pbData,
    ref uint pdwDataLen, uint dwFlags);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool CryptGetUserKey(nint hProv, int dwKeySpec, out nint phUserKey);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool CryptGetKeyParam(nint hKey, uint dwParam, byte[]? pbData,
    ref uint pdwDataLen, uint dwFlags);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool CryptDestroyKey(nint hKey);

  #endregion

  #region NCrypt (KSP)

  private const uint NCRYPT_SILENT_FLAG = 0x40;
  private const int NTE_NO_MORE_ITEMS = unchecked((int) 0x8009002A);

  /// <summary>
  /// Copied out of the buffer that NCryptEnumKeys returns. The field order and the Unicode string
  /// pointers must match the native layout, or PtrToStructure reads the wrong fields.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct NCryptKeyName
  {
    public string pszName;
    public string pszAlgid;
    public int dwLegacyKeySpec;
    public int dwFlags;
  }

  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  private static extern int NCryptOpenStorageProvider(out nint phProvider, string pszProviderName, uint dwFlags);

  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  private static extern int NCryptEnumKeys(nint hProvider, string? pszScope,
    out nint ppKeyName, ref nint ppEnumState, uint dwFlags);

  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  private static extern int NCryptOpenKey(nint hProvider, out nint phKey, string pszKeyName,
    uint dwLegacyKeySpec, uint dwFlags);

  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  private static extern int NCryptGetProperty(nint hObject, string pszProperty,
    byte[]? pbOutput, int cbOutput, out int pcbResult, uint dwFlags);

  [DllImport("ncrypt.dll")]
  private static extern int NCryptFreeBuffer(nint pvInput);

  [DllImport("ncrypt.dll")]
  private static extern int NCryptFreeObject(nint hObject);

  #endregion

  #region Gắn chứng thư-khóa vào sổ MY hiện tại

  private const int CERT_KEY_PROV_INFO_PROP_ID = 2;

  /// <summary>
  /// Passed by ref to CertSetCertificateContextProperty. The container and provider names are
  /// marshalled as UTF-16 pointers for the call, and no provider parameters are passed, so
  /// cProvParam and rgProvParam stay zero.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct CRYPT_KEY_PROV_INFO
  {
    public string pwszContainerName;
    public string pwszProvName;
    public int dwProvType;
    public int dwFlags;
    public int cProvParam;
    public nint rgProvParam;
    public int dwKeySpec;
  }

  [DllImport("crypt32.dll", SetLastError = true)]
  private static extern bool CertSetCertificateContextProperty(nint pCertContext,
    int dwPropId, uint dwFlags, ref CRYPT_KEY_PROV_INFO pvData);

  [DllImport("crypt32.dll", SetLastError = true)]
  private static extern bool CryptAcquireCertificatePrivateKey(nint pCert, uint dwFlags,
    nint pvParameters, out nint phCryptProvOrNCryptKey, out int pdwKeySpec,
    out bool pfCallerFreeProvOrNCryptKey);

  private const uint CRYPT_ACQUIRE_SILENT_FLAG = 0x40;
  private const uint CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 0x10000;
  /// <summary>
  /// A keySpec of -1 marks an NCrypt key handle. CanOpenKeySilently uses it to pick the matching
  /// release call, and Install writes it for KSP keys whose legacy key spec is 0.
  /// </summary>
  private const int CERT_NCRYPT_KEY_SPEC = -1;

  /// <summary>
  /// Thử mở khóa riêng của chứng thư trong kho mà không hiện giao diện (như khi một ứng
  /// dụng ký). Khóa nhánh CNG đóng bằng NCryptFreeObject, nhánh CAPI bằng CryptReleaseContext.
  /// </summary>
  private static bool CanOpenKeySilently(X509Certificate2 cert, out string error)
  {
    error = "";
    // ALLOW_NCRYPT lets both CNG and CAPI keys be returned. SILENT makes the call fail rather than
    // prompt, so a key that needs a PIN or UI counts as not opening, and the error keeps the last
    // Win32 code as 8-digit hex.
    var acquired = CryptAcquireCertificatePrivateKey(cert.Handle,
      CRYPT_ACQUIRE_SILENT_FLAG | CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG,
      0, out var hKey, out var keySpec, out var freeKey);
    if (!acquired)
    {
      error = $"0x{Marshal.GetLastWin32Error():X8}";
      return false;
    }
    // The handle is released only when Windows hands ownership to the caller, and the release call
    // must match the handle type the returned keySpec reports.
    if (freeKey)
    {
      if (keySpec == CERT_NCRYPT_KEY_SPEC) NCryptFreeObject(hKey);
      else CryptReleaseContext(hKey, 0);
    }
    return true;
  }

  #endregion

  #region Discover

  /// <summary>Mọi chứng thư có khóa trên token trong các reader đang cắm thẻ.</summary>
  public static TokenStoreDiscovery Discover()
  {
    var result = new TokenStoreDiscovery();
    if (!OperatingSystem.IsWindows())
    {
      result.Error = "Chỉ hỗ trợ Windows.";
      return result;
    }

    // If the reader probe fails, PC/SC is skipped but direct-CSP tokens are still listed.
    var (probe, probeError) = SmartCardReaderProbe.ListReaders();
    if (probeError is not null)
    {
      result.Error = probeError;
      return WithoutPcsc(result);
    }
    nint ctx = 0;
    // A single user-scope context serves every ListCards and ProviderName call in the loop and is
    // released in the finally block below.
    if (SCardEstablishContext(SCARD_SCOPE_USER, 0, 0, out ctx) != 0)
    {
      result.Error = "Không khởi tạo được dịch vụ Smart Card (PC/SC).";
      return WithoutPcsc(result);
    }
    try
    {
      // Only readers with a card and an ATR are examined. Empty readers never reach Readers here.
      foreach (var reader in probe.Where(r => r.CardPresent && !string.IsNullOrEmpty(r.AtrHex)))
      {
        var reader_info = new TokenStoreReader { Reader = reader.Name, Atr = reader.AtrHex! };
        result.Readers.Add(reader_info);
        var atr = Convert.FromHexString(reader.AtrHex!);
        reader_info.CardNames = ListCards(ctx, atr);
        if (reader_info.CardNames.Count == 0)
        {
          reader_info.Errors.Add("Windows chưa đăng ký loại thẻ cho ATR này (chưa cài driver/minidriver Windows của token).");
          continue;
        }
        foreach (var card in reader_info.CardNames)
        {
          // KSP is tried before CSP. Because of the per-reader check, a card reachable through
          // both ends up with KSP keys when the KSP yields any.
          foreach (var (kind, pid) in new[] { ("KSP", SCARD_PROVIDER_KSP), ("CSP", SCARD_PROVIDER_CSP) })
          {
            var provider = ProviderName(ctx, card, pid);
            if (provider is null) continue;
            reader_info.Providers.Add($"{card}: {kind} {provider}");
            // Mỗi reader chỉ liệt kê khóa một lần, dù có nhiều tên thẻ/provider
            if (result.Keys.Any(k => k.Reader == reader.Name)) continue;
            // The check above only skips once keys exist, so a provider that throws or yields
            // nothing does not stop the next provider or card name from being tried. Its error
            // stays in reader_info.Errors.
            Collect(result.Keys, reader_info,
              () => kind == "KSP" ? EnumerateKsp(reader.Name, provider) : EnumerateCsp(reader.Name, provider), card);
          }
        }
      }
    }
    finally
    {
      // The PC/SC context is released before the direct-CSP scan, which uses only CryptoAPI and
      // the registry.
      SCardReleaseContext(ctx);
    }

    // This runs after the PC/SC loop so that the providers and thumbprints already found can be
    // excluded from the direct scan.
    CollectDirectTokens(result);
    MarkStoreState(result);
    return result;
  }

  /// <summary>
  /// PC/SC không dùng được: vẫn liệt kê chứng thư của token đọc trực tiếp qua CSP riêng
  /// (CollectDirectTokens) và đối soát kho, nhưng bỏ danh sách orphan.
  /// </summary>
  private static TokenStoreDiscovery WithoutPcsc(TokenStoreDiscovery result)
  {
    // The same direct scan and store check as Discover, run on whatever Readers and Keys hold,
    // which is empty on this path.
    CollectDirectTokens(result);
    MarkStoreState(result);
    // Without PC/SC, certificates on minidriver tokens are missing from Keys, so every store entry
    // bound to them would otherwise show up as an orphan.
    result.Orphans.Clear();
    return result;
  }

  /// <summary>
  /// Token có CSP riêng đăng ký trên máy (DLL kèm bản _s), không qua minidriver: liệt kê
  /// chứng thư trực tiếp qua CSP. Bỏ qua provider đã thấy qua PC/SC và chứng thư trùng thumbprint.
  /// </summary>
  private static void CollectDirectTokens(TokenStoreDiscovery result)
  {
    if (!OperatingSystem.IsWindows()) return;

    // Provider đã thấy qua PC/SC (bỏ tiền tố "<thẻ>: CSP|KSP ")
    var pcsc_providers = new HashSet<string>(
      result.Readers.SelectMany(r => r.Providers)
        .Select(p => Regex.Replace(p, @"^.*?: (CSP|KSP) ", "")),
      StringComparer.OrdinalIgnoreCase);

    // This set is shared across all CSP groups below. A certificate already found through PC/SC,
    // or through an earlier group, is dropped from later groups.
    var seen_thumbprints = new HashSet<string>(
      result.Keys.Where(k => k.Thumbprint is not null).Select(k => k.Thumbprint!),
      StringComparer.OrdinalIgnoreCase);

    var store_providers = StoreCertificateProviders();
    // Registry entries are grouped by their expanded DLL path, so several CSP names that load one
    // DLL are scanned once.
    foreach (var group in DirectTokenCsps().GroupBy(c => c.Provider, StringComparer.OrdinalIgnoreCase))
    {
      var names = group.Select(c => c.Name).ToList();
      // If any name in the group was already seen as a PC/SC provider, the whole DLL is skipped,
      // since the token was reached through its minidriver.
      if (names.Any(pcsc_providers.Contains)) continue;
      var provider = names.FirstOrDefault(store_providers.Contains) ?? names.OrderBy(n => n, StringComparer.Ordinal).First();
      // Nhiều tên CSP cùng một DLL: ưu tiên tên đã có chứng thư trong kho, không thì tên đầu theo thứ tự.
      var reader_info = new TokenStoreReader
      {
        Reader = provider,
        Direct = true,
        Providers = { $"CSP {provider}" },
      };
      var provider_keys = new List<TokenStoreKey>();
      Collect(provider_keys, reader_info, () => EnumerateCsp(provider, provider, scoped: false), provider);
      // HashSet.Add returns false for a thumbprint already seen, which filters out duplicates.
      // Keys whose certificate did not parse have no thumbprint and are always kept.
      var fresh = provider_keys.Where(k => k.Thumbprint is null || seen_thumbprints.Add(k.Thumbprint)).ToList();
      if (fresh.Count == 0) continue;
      // A group that yields no new certificate is not added at all, together with any errors
      // Collect recorded for it.
      result.Readers.Add(reader_info);
      result.Keys.AddRange(fresh);
    }
  }

  /// <summary>CSP đăng ký trên máy có DLL dạng &lt;tên&gt;_s.dll kèm &lt;tên&gt;.dll cùng thư mục.</summary>
  private static List<(string Name, string Provider)> DirectTokenCsps()
  {
    var result = new List<(string Name, string Provider)>();
    if (!OperatingSystem.IsWindows()) return result;
    // HKLM lists every registered CSP, with its DLL under "Image Path".
    using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider");
    if (root is null) return result;
    foreach (var name in root.GetSubKeyNames())
    {
      using var key = root.OpenSubKey(name);
      if (key?.GetValue("Image Path") is not string image) continue;
      var provider = Environment.ExpandEnvironmentVariables(image);
      var file = Path.GetFileNameWithoutExtension(provider);
      if (!file.EndsWith("_s", StringComparison.OrdinalIgnoreCase)) continue;
      // The "_s" suffix is cut from the file name to find the sibling DLL. For example,
      // %SystemRoot%\abc_s.dll expands to C:\Windows\abc_s.dll and requires C:\Windows\abc.dll.
      // The Provider value returned is this expanded path, not the CSP name.
      var real = Path.Combine(Path.GetDirectoryName(provider) ?? "",
        file[..^2] + ".dll");
      // Both files must exist on disk. A registry entry with a missing DLL is ignored.
      if (File.Exists(provider) && File.Exists(real)) result.Add((name, provider));
    }
    return result;
  }

  /// <summary>Provider của các chứng thư trong kho CurrentUser\My.</summary>
  private static HashSet<string> StoreCertificateProviders()
  {
    var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadOnly);
    // This is used only to pick among CSP names sharing one DLL, so each name is looked up
    // case-insensitively.
    foreach (var cert in store.Certificates)
    {
      var provider = KeyProviderInfo.GetProviderName(cert);
      if (!string.IsNullOrEmpty(provider)) result.Add(provider);
    }
    return result;
  }

  private static void Collect(List<TokenStoreKey> keys, TokenStoreReader info, Func<List<TokenStoreKey>> enumerate, string card)
  {
    try
    {
      // Atr and CardName are set here rather than in NewKey. For direct tokens Atr stays null,
      // because their TokenStoreReader has no ATR.
      foreach (var k in enumerate())
      {
        k.Atr = info.Atr;
        k.CardName = card;
        keys.Add(k);
      }
    }
    catch (Exception ex) { info.Errors.Add($"{card}: {ex.Message}"); }
  }

  private static List<string> ListCards(nint ctx, byte[] atr)
  {
    nint mszCards = 0;
    var chars = SCARD_AUTOALLOCATE;
    // A nonzero status or a null buffer both mean no registered card type, which Discover reports
    // as a missing driver.
    if (SCardListCards(ctx, atr, 0, 0, ref mszCards, ref chars) != 0 || mszCards == 0) return [];
    try
    {
      return ReadMultiStringW(mszCards);
    }
    finally
    {
      SCardFreeMemory(ctx, mszCards);
    }
  }

  private static string? ProviderName(nint ctx, string card, uint providerId)
  {
    nint sz = 0;
    var chars = SCARD_AUTOALLOCATE;
    // No provider of this kind registered for the card, or a blank name, both return null, so the
    // caller skips that kind.
    if (SCardGetCardTypeProviderName(ctx, card, providerId, ref sz, ref chars) != 0 || sz == 0) return null;
    try
    {
      var name = Marshal.PtrToStringUni(sz);
      return string.IsNullOrWhiteSpace(name) ? null : name;
    }
    finally
    {
      SCardFreeMemory(ctx, sz);
    }
  }

  private static int CspType(string provider)
  {
    // Type 1 is also used off Windows and when the registry value is missing or not a DWORD.
    if (!OperatingSystem.IsWindows()) return 1;
    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
      @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\" + provider);
    return key?.GetValue("Type") is int t ? t : 1; // PROV_RSA_FULL
  }

  private static List<TokenStoreKey> EnumerateCsp(string reader, string provider, bool scoped = true)
  {
    var keys = new List<TokenStoreKey>();
    var type = CspType(provider);
    // Phạm vi theo reader: "\\.\<reader>\". Không mở được theo reader (hoặc !scoped) thì mở chung provider.
    var scope = @"\\.\" + reader + @"\";
    // A verify-only context is enough to list containers. With scoped false, or if the
    // reader-scoped open fails, the whole provider is opened instead, and if that also fails the
    // exception reaches Collect.
    if (!scoped || !CryptAcquireContext(out var prov, scope, provider, (uint) type, CRYPT_VERIFYCONTEXT | CRYPT_SILENT))
    {
      if (!CryptAcquireContext(out prov, null, provider, (uint) type, CRYPT_VERIFYCONTEXT | CRYPT_SILENT))
        throw new InvalidOperationException($"CSP \"{provider}\" không mở được token (0x{Marshal.GetLastWin32Error():X8}).");
    }
    var containers = new List<(string Fqcn, string Name)>();
    try
    {
      var first = true; // liệt kê kèm CRYPT_FQCN trước
      var flags = CRYPT_FIRST | (first ? CRYPT_FQCN : 0u);
      // At most 64 enumeration calls are made per provider. When the first call is retried without
      // FQCN, that retry uses one of the 64, leaving 63 containers.
      for (var i = 0; i < 64; i++)
      {
        var len = 0u;
        if (!CryptGetProvParam(prov, PP_ENUMCONTAINERS, null, ref len, flags) || len == 0)
        {
          // Có provider không nhận CRYPT_FQCN: thử lại một lần không có cờ này
          if (first && i == 0)
          {
            first = false;
            flags = CRYPT_FIRST;
            continue;
          }
          break;
        }
        var buf = new byte[len];
        // PP_ENUMCONTAINERS uses two calls: the first gets the length and the second fills the
        // buffer. The name is null-terminated, so trailing NULs are trimmed.
        if (!CryptGetProvParam(prov, PP_ENUMCONTAINERS, buf, ref len, flags)) break;
        var name = System.Text.Encoding.Default.GetString(buf, 0, (int) len).TrimEnd('\0');
        if (name.Length > 0)
        {
          // Một số CSP vẫn trả về tên trần dù có cờ FQCN
          var simple = name.StartsWith(scope, StringComparison.OrdinalIgnoreCase) ? name[scope.Length..] : name;
          // The full name is kept to reopen the container below. The short name becomes Container,
          // which Install later writes into the store.
          containers.Add((name, simple));
        }
        // Once the first call succeeds, later calls switch to CRYPT_NEXT and keep whichever FQCN
        // choice worked.
        flags = CRYPT_NEXT | (first ? CRYPT_FQCN : 0u);
      }
    }
    finally
    {
      CryptReleaseContext(prov, 0);
    }

    foreach (var (fqcn, simple) in containers)
    {
      // The container is reopened without VERIFYCONTEXT so its user keys can be read. CRYPT_SILENT
      // makes a container that needs UI fail, and it is skipped.
      if (!CryptAcquireContext(out var cprov, fqcn, provider, (uint) type, CRYPT_SILENT)) continue;
      try
      {
        // Both key slots are read, so one container can yield two TokenStoreKey entries, one per
        // KeySpec, each with its own certificate.
        foreach (var spec in new[] { AT_KEYEXCHANGE, AT_SIGNATURE })
        {
          if (!CryptGetUserKey(cprov, spec, out var key)) continue;
          try
          {
            var dLen = 0u;
            if (!CryptGetKeyParam(key, KP_CERTIFICATE, null, ref dLen, 0) || dLen == 0) continue;
            var cert = new byte[dLen];
            if (!CryptGetKeyParam(key, KP_CERTIFICATE, cert, ref dLen, 0)) continue;
            // ProviderType is the registry CSP type from CspType, which Install passes on as
            // dwProvType.
            keys.Add(NewKey(reader, "CSP", provider, type, simple, spec, cert));
          }
          finally
          {
            CryptDestroyKey(key);
          }
        }
      }
      finally
      {
        CryptReleaseContext(cprov, 0);
      }
    }
    return keys;
  }

  private static List<TokenStoreKey> EnumerateKsp(string reader, string provider)
  {
    var keys = new List<TokenStoreKey>();
    int hr;
    nint prov;
    hr = NCryptOpenStorageProvider(out prov, provider, 0);
    // An open failure throws, and Collect turns it into a reader error.
    if (hr != 0) throw new InvalidOperationException($"KSP \"{provider}\" không mở được (0x{hr:X8}).");
    nint state = 0;
    try
    {
      for (var i = 0; i < 64; i++)
      {
        // The reader scope limits enumeration to keys on this reader's card. state carries the
        // position between calls and is allocated by NCrypt.
        hr = NCryptEnumKeys(prov, @"\\.\" + reader + @"\", out var nameInfo, ref state, NCRYPT_SILENT_FLAG);
        if (hr == NTE_NO_MORE_ITEMS) break;
        if (hr != 0) throw new InvalidOperationException($"KSP \"{provider}\" không liệt kê được khóa trên token (0x{hr:X8}).");
        NCryptKeyName name;
        try
        {
          // PtrToStructure copies the strings into managed memory, so the native buffer can be
          // freed right away and name stays valid.
          name = Marshal.PtrToStructure<NCryptKeyName>(nameInfo);
        }
        finally
        {
          NCryptFreeBuffer(nameInfo);
        }
        // A key that cannot be opened silently is skipped, not reported.
        if (NCryptOpenKey(prov, out var key, name.pszName, (uint) name.dwLegacyKeySpec, NCRYPT_SILENT_FLAG) != 0) continue;
        try
        {
          // The certificate is read with the size-then-fill pattern of NCryptGetProperty. A key
          // with no certificate property, or a zero length, yields no entry.
          if (NCryptGetProperty(key, "SmartCardKeyCertificate", null, 0, out var len, NCRYPT_SILENT_FLAG) != 0 || len == 0)
            continue;
          var cert = new byte[len];
          if (NCryptGetProperty(key, "SmartCardKeyCertificate", cert, len, out len, NCRYPT_SILENT_FLAG) != 0) continue;
          keys.Add(NewKey(reader, "KSP", provider, 0, name.pszName, name.dwLegacyKeySpec, cert));
        }
        finally
        {
          NCryptFreeObject(key);
        }
      }
    }
    finally
    {
      // The enumeration state exists only once NCryptEnumKeys has run, and it must be freed before
      // the provider handle.
      if (state != 0) NCryptFreeBuffer(state);
      NCryptFreeObject(prov);
    }
    return keys;
  }

  private static TokenStoreKey NewKey(string reader, string kind, string provider, int provType,
    string container, int keySpec, byte[] der)
  {
    var key = new TokenStoreKey
    {
      Reader = reader,
      ProviderKind = kind,
      Provider = provider,
      ProviderType = provType,
      Container = container,
      KeySpec = keySpec,
      CertBase64 = Convert.ToBase64String(der),
    };
    try
    {
      using var cert = new X509Certificate2(der);
      key.Thumbprint = cert.Thumbprint;
      key.Subject = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
      key.Issuer = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
      // NotAfter is formatted from the local-time value X509Certificate2 exposes. If parsing
      // fails, Thumbprint stays null, and MarkStoreState then gives the key no StoreState.
      key.NotAfter = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss");
    }
    catch { /* chứng thư không đọc được — vẫn liệt kê */ }
    return key;
  }

  /// <summary>Toàn bộ chứng thư kèm khóa của token đang cắm đưa vào WINDOWS-MY.</summary>
  public static TokenStoreSync SyncToStore()
  {
    var result = new TokenStoreSync { Discovery = Discover() };
    // Grouping by thumbprint installs a certificate found on several providers or readers only
    // once, using the first key found, which is the KSP one when both exist.
    foreach (var k in result.Discovery.Keys.Where(k => k.CertBase64 is not null).GroupBy(k => k.Thumbprint).Select(g => g.First()))
    {
      // Only "ok" is skipped. broken, unbound and missing entries, and keys with no state, all go
      // through Install, which rebinds existing entries.
      if (k.StoreState == "ok")
      {
        result.Results.Add(new TokenStoreInstallResult { Thumbprint = k.Thumbprint, Subject = k.Subject, Status = "already", Provider = k.StoreProvider });
        continue;
      }
      result.Results.Add(Install(k));
    }
    return result;
  }

  /// <summary>Một chứng thư-khóa vào WINDOWS-MY của user hiện tại.</summary>
  public static TokenStoreInstallResult Install(TokenStoreKey key)
  {
    var result = new TokenStoreInstallResult { Thumbprint = key.Thumbprint, Subject = key.Subject, Provider = key.Provider };
    try
    {
      using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadWrite);
      // The store is searched again by thumbprint so the key property is set on the store's own
      // context, not on the temporary object just added.
      using (var cert = new X509Certificate2(Convert.FromBase64String(key.CertBase64!))) store.Add(cert);

      var found = store.Certificates.Find(X509FindType.FindByThumbprint, key.Thumbprint!, false);
      if (found.Count == 0) throw new InvalidOperationException("Không thêm được chứng thư vào kho Windows.");
      var installed = found[0];

      // KSP: dwProvType = 0, keySpec 0 thành CERT_NCRYPT_KEY_SPEC
      var info = new CRYPT_KEY_PROV_INFO
      {
        pwszContainerName = key.Container,
        pwszProvName = key.Provider,
        dwProvType = key.ProviderKind == "KSP" ? 0 : key.ProviderType,
        dwKeySpec = key.ProviderKind == "KSP" && key.KeySpec == 0 ? CERT_NCRYPT_KEY_SPEC : key.KeySpec,
      };
      // Binding the property is what links the store certificate to the token key. Without it the
      // entry is what the classifier calls "unbound".
      if (!CertSetCertificateContextProperty(installed.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0, ref info))
        throw new InvalidOperationException($"Không gắn được khóa của token vào chứng thư (0x{Marshal.GetLastWin32Error():X8}).");
      // The key is checked the same way an application would open it. If it cannot open silently,
      // the entry is removed, even if it was in the store before Install ran, and the result is
      // "failed".
      if (!CanOpenKeySilently(installed, out var reason))
      {
        store.Remove(installed);
        throw new InvalidOperationException($"Đã gắn khóa nhưng Windows không mở được khóa trên token ({reason}); đã gỡ lại.");
      }

      result.Status = "installed";
    }
    catch (Exception ex)
    {
      result.Status = "failed";
      result.Error = ex.Message;
    }
    return result;
  }

  #endregion

  #region Đối soát

  /// <summary>
  /// ok = có trong kho, có provider, mở được khóa; broken = có trong kho, có provider nhưng
  /// không mở được khóa; unbound = có trong kho nhưng không gắn provider; missing = không có trong kho.
  /// </summary>
  public static string ClassifyStoreEntry(bool inStore, string? storeProvider, bool keyOpens)
  {
    // For example, inStore=true, storeProvider="X", keyOpens=false returns "broken". When the
    // certificate is not in the store, the provider and keyOpens are ignored.
    if (inStore) return string.IsNullOrEmpty(storeProvider) ? "unbound" : keyOpens ? "ok" : "broken";
    return "missing";
  }

  /// <summary>Tra WINDOWS-MY (chỉ đọc) cho từng chứng thư: ok / broken / unbound / missing.</summary>
  private static void MarkStoreState(TokenStoreDiscovery result)
  {
    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadOnly);
    var thumbprints = new HashSet<string>(
      result.Keys.Where(k => k.Thumbprint is not null).Select(k => k.Thumbprint!),
      StringComparer.OrdinalIgnoreCase);

    // Keys without a thumbprint get no StoreState. For each store match, the key is opened
    // silently, which may contact the token.
    foreach (var k in result.Keys.Where(k => k.Thumbprint is not null))
    {
      var found = store.Certificates.Find(X509FindType.FindByThumbprint, k.Thumbprint!, false);
      var resolves = false;
      if (found.Count > 0)
      {
        k.InStore = true;
        k.StoreProvider = KeyProviderInfo.GetProviderName(found[0]);
        if (!string.IsNullOrEmpty(k.StoreProvider))
        {
          // The silent open is tried only when a provider is bound. An unbound entry keeps
          // resolves=false and no StoreError.
          resolves = CanOpenKeySilently(found[0], out var err);
          if (!resolves) k.StoreError = err;
        }
      }
      k.StoreState = ClassifyStoreEntry(k.InStore, k.StoreProvider, resolves);
    }

    // Orphan: chứng thư trong kho gắn provider phần cứng cục bộ nhưng không khớp chứng thư nào trên token đang cắm.
    foreach (var cert in store.Certificates)
    {
      var provider = KeyProviderInfo.GetProviderName(cert);
      // KeyProviderInfo decides what counts as hardware and remote. Only local hardware providers
      // are compared against the token thumbprints, case-insensitively.
      if (!KeyProviderInfo.IsHardwareProvider(provider) || KeyProviderInfo.IsRemoteProvider(provider)) continue;
      if (thumbprints.Contains(cert.Thumbprint)) continue;
      result.Orphans.Add(new TokenStoreOrphan
      {
        Thumbprint = cert.Thumbprint,
        Subject = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
        Issuer = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
        NotAfter = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
        Provider = provider,
      });
    }
  }

  /// <summary>Gắn một chứng thư của token đang cắm theo thumbprint.</summary>
  public static TokenStoreInstallResult InstallOne(string thumbprint)
  {
    var discovery = Discover();
    // The match ignores case. If the same thumbprint appears under several providers, the first
    // key found is installed.
    var key = discovery.Keys.FirstOrDefault(k => string.Equals(k.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
    if (key is null)
      return new TokenStoreInstallResult
      {
        Thumbprint = thumbprint,
        Status = "failed",
        Error = "Chứng thư này không có trên token nào đang cắm (hoặc không đọc được qua driver Windows của token).",
      };
    return Install(key);
  }

  #endregion

  #region Helpers

  private static List<string> ReadMultiStringW(nint ptr)
  {
    var list = new List<string>();
    var offset = 0;
    while (true)
    {
      // The buffer holds consecutive null-terminated UTF-16 strings and ends with an empty one.
      // The offset advances in bytes, two per character plus the terminator: "A\0BC\0\0" reads
      // "A", moves to byte 4, reads "BC", moves to byte 10 and stops on the empty string.
      var s = Marshal.PtrToStringUni(ptr + offset);
      if (string.IsNullOrEmpty(s)) break;
      list.Add(s);
      offset += (s.Length + 1) * 2;
    }
    return list;
  }

  #endregion
}
