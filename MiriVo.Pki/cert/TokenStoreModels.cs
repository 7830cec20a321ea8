/*
 * Data objects that Discover, SyncToStore and Install fill and return. TokenStoreDiscovery holds
 * readers, keys and orphans. Each TokenStoreKey carries both what was read from the token and the
 * store state that MarkStoreState sets later.
 */
namespace MiriVo.Pki.cert;

/// <summary>
/// Kết quả dò chứng thư-khóa trên token đang cắm và trạng thái của chúng trong WINDOWS-MY.
/// </summary>
public sealed class TokenStoreDiscovery
{
  /// <summary>Có reader nào có thẻ không.</summary>
  public bool HasCard => Readers.Any(r => r.CardPresent);

  /// <summary>Có chứng thư-khóa nào dùng được không.</summary>
  public bool HasKeys => Keys.Count > 0;

  /// <summary>Lỗi cấp cao (PC/SC chết, Smart Card Service không chạy...).</summary>
  public string? Error { get; set; }

  /// <summary>Từng reader.</summary>
  public List<TokenStoreReader> Readers { get; } = [];

  /// <summary>Mọi chứng thư có khóa trên token đang cắm.</summary>
  public List<TokenStoreKey> Keys { get; } = [];

  /// <summary>
  /// Chứng thư trong WINDOWS-MY gắn provider phần cứng cục bộ nhưng không khớp chứng thư
  /// nào trên token đang cắm. Chỉ báo.
  /// </summary>
  public List<TokenStoreOrphan> Orphans { get; } = [];
}

/// <summary>
/// For direct-CSP entries Reader holds the CSP name and Atr stays null, so CardPresent is false and
/// HasCard does not count them.
/// </summary>
public sealed class TokenStoreReader
{
  /// <summary>Tên reader PC/SC (hoặc tên CSP với token đọc trực tiếp).</summary>
  public string Reader { get; init; } = "";

  /// <summary>ATR, hex.</summary>
  public string? Atr { get; init; }

  /// <summary>Thẻ có trong reader hay chưa.</summary>
  public bool CardPresent => Atr is not null;

  /// <summary>Loại thẻ Windows đăng ký được cho ATR này.</summary>
  public List<string> CardNames { get; set; } = [];

  /// <summary>Provider CSP/KSP Windows đăng ký cho loại thẻ.</summary>
  public List<string> Providers { get; } = [];

  /// <summary>Lỗi khi đọc thẻ/liệt kê khóa.</summary>
  public List<string> Errors { get; } = [];

  /// <summary>
  /// Token đọc trực tiếp qua CSP riêng, không qua PC/SC.
  /// </summary>
  public bool Direct { get; init; }
}

/// <summary>
/// Fields with init are set when the key is read from the token. The certificate fields are set by
/// NewKey, Atr and CardName by Collect, and the store fields by MarkStoreState.
/// </summary>
public sealed class TokenStoreKey
{
  /// <summary>Reader chứa khóa.</summary>
  public string Reader { get; init; } = "";

  /// <summary>CSP hay KSP.</summary>
  public string ProviderKind { get; init; } = "";

  /// <summary>Tên provider Windows.</summary>
  public string Provider { get; init; } = "";

  /// <summary>dwProvType của CSP; KSP là 0.</summary>
  public int ProviderType { get; init; }

  /// <summary>Tên container.</summary>
  public string Container { get; init; } = "";

  /// <summary>KeySpec: AT_KEYEXCHANGE=1 / AT_SIGNATURE=2 với CSP, dwLegacyKeySpec với KSP.</summary>
  public int KeySpec { get; init; }

  /// <summary>Chứng thư của khóa, Base64 DER.</summary>
  public string? CertBase64 { get; set; }

  /// <summary>Thumbprint chứng thư.</summary>
  public string? Thumbprint { get; set; }

  /// <summary>Subject (tên đơn giản).</summary>
  public string? Subject { get; set; }

  /// <summary>Issuer (tên đơn giản).</summary>
  public string? Issuer { get; set; }

  /// <summary>NotAfter.</summary>
  public string? NotAfter { get; set; }

  /// <summary>ATR thẻ.</summary>
  public string? Atr { get; set; }

  /// <summary>Tên thẻ Windows.</summary>
  public string? CardName { get; set; }

  /// <summary>Có trong WINDOWS-MY của user hiện tại.</summary>
  public bool InStore { get; set; }

  /// <summary>Provider gắn với chứng thư này trong WINDOWS-MY.</summary>
  public string? StoreProvider { get; set; }

  /// <summary>ok / broken / unbound / missing (xem TokenStoreBridge.ClassifyStoreEntry).</summary>
  public string? StoreState { get; set; }

  /// <summary>
  /// The hex Win32 code from a failed silent key open. It is set only when the entry is bound to a
  /// provider but its key did not open.
  /// </summary>
  public string? StoreError { get; set; }
}

/// <summary>
/// Status is "already" for entries that SyncToStore found to be "ok". Provider is then the bound
/// store provider instead of the token provider.
/// </summary>
public sealed class TokenStoreInstallResult
{
  public string? Thumbprint { get; set; }

  public string? Subject { get; set; }

  public string? Provider { get; set; }

  /// <summary>installed / already / failed.</summary>
  public string Status { get; set; } = "";

  /// <summary>
  /// The exception message when Status is "failed", or the reason given when the certificate is not
  /// on any plugged-in token.
  /// </summary>
  public string? Error { get; set; }
}

/// <summary>
/// Chứng thư trong kho Windows gắn provider phần cứng nhưng không có trên token đang cắm (<see cref="TokenStoreDiscovery.Orphans"/>).
/// </summary>
public sealed class TokenStoreOrphan
{
  /// <summary>
  /// The thumbprint as the store reports it. Discover matches it case-insensitively against token
  /// certificates.
  /// </summary>
  public string Thumbprint { get; init; } = "";

  public string? Subject { get; init; }

  public string? Issuer { get; init; }

  public string? NotAfter { get; init; }

  /// <summary>Provider gắn với chứng thư.</summary>
  public string? Provider { get; init; }
}
